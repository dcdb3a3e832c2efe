namespace SpeakerSync.Audio;

/// <summary>
/// Holds what was captured and plays it back on one speaker a set delay later. Capture and
/// playback run on different clocks, so the distance between what was written and what is read
/// drifts. It is measured once per buffer, smoothed, and closed by playing very slightly faster
/// or slower.
///
/// <para>The rate is repaired slowly, because the difference between the clocks is measured one
/// buffer at a time and the buffers arrive irregularly. Taken at face value, the repair chases the
/// noise.</para>
///
/// <para>A gap too large to close that way, or a read that has caught up with the writes, is
/// handled by fading the line out, jumping to the target and fading back in. When there is not
/// yet enough behind the read position, the line plays silence until there is.</para>
/// </summary>
public sealed class DelayLine
{
    /// <summary>
    /// Three seconds holds the longest target, 2040 ms, plus the 150 ms the read may stray before a
    /// jump. At 48000 Hz that is 144000 frames.
    /// </summary>
    const double RingSeconds = 3;
    public const int MarginMs = 40;
    public const int MaxDelayMs = 2000;
    const int ResyncMs = 150;
    const int FadeMs = 5;
    const double DriftSmoothing = 0.02;
    const double DriftGain = 0.05;

    /// <summary>The most the line runs faster or slower to close a gap.</summary>
    const double MaxCorrection = 0.002;
    const float VolumeSmoothing = 0.002f;

    readonly object gate = new();
    readonly float[] ring;
    readonly int ringFrames;
    readonly int fadeFrames;
    readonly int resyncFrames;
    /// <summary>A sound mixed into this line from <see cref="soundFrom"/> on. Null when there is nothing.</summary>
    float[]? sound;
    long soundFrom;

    long written;
    double readPos;
    bool started;
    double drift;
    double ratio = 1.0;
    int targetFrames;

    /// <summary>
    /// How close the end of a buffer's read may come to what was last written before the line
    /// jumps back to its target rather than reading past the writes.
    /// </summary>
    const int UnderrunFrames = 3;

    int fadeOutLeft;
    bool holding;
    int fadeInDone;

    float volume = 1.0f;
    float gain = 1.0f;

    public DelayLine(int channels, int sampleRate, int delayMs = 0)
    {
        Channels = channels;
        SampleRate = sampleRate;
        ringFrames = (int)(sampleRate * RingSeconds);
        ring = new float[ringFrames * channels];
        // At 48000 Hz a fade lasts 240 frames. It is at least one frame, because the fades divide
        // by it.
        fadeFrames = Math.Max(1, sampleRate * FadeMs / 1000);
        fadeInDone = fadeFrames;
        resyncFrames = sampleRate * ResyncMs / 1000;
        targetFrames = FramesFor(delayMs);
    }

    public int Channels { get; }
    public int SampleRate { get; }

    /// <summary>How far the clocks are apart: positive when the source's is ahead.</summary>
    public double Error
    {
        get
        {
            lock (gate)
                return written - readPos - targetFrames;
        }
    }

    /// <summary>The peak of what was played to a speaker, for the level meter.</summary>
    public float Peak { get; private set; }

    /// <summary>How many times the line has faded out and jumped back to its target.</summary>
    public int Resyncs { get; private set; }

    /// <summary>How fast this line currently plays: 1 is speed, above it is fast.</summary>
    public double Ratio
    {
        get { lock (gate) return ratio; }
    }

    int FramesFor(int delayMs)
    {
        // The margin is always added, so even a delay of 0 keeps the read behind the writes. At
        // 48000 Hz, 100 ms gives 48000 * 140 / 1000 = 6720 frames.
        return SampleRate * (MarginMs + Math.Clamp(delayMs, 0, MaxDelayMs)) / 1000;
    }

    public void SetDelay(int delayMs)
    {
        lock(gate)
        {
            int frames = FramesFor(delayMs);
            // An unchanged delay stops here, so it causes no fade and jump.
            if(frames == targetFrames)
                return;
            targetFrames = frames;
            // Before the first read there is nothing to jump from, and that read places the
            // position itself.
            if(started)
                StartJump();
        }
    }

    public void SetVolume(float value)
    {
        lock(gate)
            volume = Math.Max(0f, value);
    }

    public void Identify()
    {
        Play(Tick.Identify(SampleRate));
    }

    /// <summary>Mixes a mono sound into everything written from now on, until it has run out.</summary>
    public void Play(float[] mono)
    {
        lock(gate)
        {
            sound = mono;
            // The sound starts with the next frame written and replaces any sound still being
            // mixed.
            soundFrom = written;
        }
    }

    public void Write(ReadOnlySpan<float> samples)
    {
        int frames = samples.Length / Channels;
        lock(gate)
        {
            for(int frame = 0; frame < frames; frame++)
            {
                long at = written + frame;
                float added = SoundAt(at);
                int offset = (int)(at % ringFrames) * Channels;
                for(int channel = 0; channel < Channels; channel++)
                    ring[offset + channel] = samples[frame * Channels + channel] + added;
            }
            written += frames;
        }
    }

    float SoundAt(long frame)
    {
        if(sound is null)
            return 0;
        long index = frame - soundFrom;
        if(index < 0)
            return 0;
        if(index >= sound.Length)
        {
            sound = null;
            return 0;
        }
        return sound[index];
    }

    public void Read(Span<float> output)
    {
        int frames = output.Length / Channels;
        float peak = 0;
        lock(gate)
        {
            if(!started)
            {
                // This is negative while less than the target has been written. At gives 0 for
                // those frames, so the line starts with silence.
                readPos = written - targetFrames;
                started = true;
            }
            else if(!holding && fadeOutLeft == 0)
            {
                double error = written - readPos - targetFrames;
                // Beyond 150 ms either way (7200 frames at 48000 Hz), or with the read about to
                // pass the writes within this buffer, the line jumps instead of correcting its
                // rate. For example, 300 frames left before a 480-frame buffer fade out rather than
                // play 300 and then cut to silence.
                if(Math.Abs(error) > resyncFrames || written - readPos < frames * ratio + UnderrunFrames)
                    StartJump();
                else
                {
                    // Each buffer moves the smoothed error 2% of the way to the measured one, so
                    // one irregular buffer barely moves it.
                    drift += (error - drift) * DriftSmoothing;
                    // Positive drift plays faster to use up the surplus. At 48000 Hz a drift of
                    // 960 frames gives 960 * 0.05 / 48000 = 0.001, so a ratio of 1.001. The 0.002
                    // limit is reached at 1920 frames.
                    ratio = 1.0 + Math.Clamp(drift * DriftGain / SampleRate, -MaxCorrection, MaxCorrection);
                }
            }
            for(int frame = 0; frame < frames; frame++)
            {
                float fade = 1;
                if(fadeOutLeft > 0)
                {
                    fade = (float)fadeOutLeft / fadeFrames;
                    if(--fadeOutLeft == 0)
                    {
                        // With enough written, the read jumps to the target at once; otherwise it
                        // holds silence until there is. The smoothing is reset because it measured
                        // the position left behind.
                        if(written - readPos > targetFrames)
                            readPos = written - targetFrames;
                        else
                            holding = true;
                        drift = 0;
                        ratio = 1.0;
                        fadeInDone = 0;
                    }
                }
                else if(holding)
                {
                    // While holding, the position doesn't advance and the gain doesn't change.
                    if(written - readPos < targetFrames)
                    {
                        for(int channel = 0; channel < Channels; channel++)
                            output[frame * Channels + channel] = 0;
                        continue;
                    }
                    holding = false;
                    readPos = written - targetFrames;
                    fade = 0;
                    // This frame plays at zero, and the fade-in goes on from the next.
                    fadeInDone = 1;
                }
                else if(fadeInDone < fadeFrames)
                    fade = (float)fadeInDone++ / fadeFrames;

                // Volume changes are eased in per frame to avoid a click. The gap shrinks by about
                // 63% every 500 frames.
                gain += (volume - gain) * VolumeSmoothing;
                float scale = fade * gain;
                // Floor rather than a cast, because the position can be negative at the start.
                long whole = (long)Math.Floor(readPos);
                float fraction = (float)(readPos - whole);
                for(int channel = 0; channel < Channels; channel++)
                {
                    // The cubic needs one frame before the position and two after. Frames not yet
                    // written, or already overwritten, count as 0.
                    float sample = Interpolate(At(whole - 1, channel), At(whole, channel),
                                               At(whole + 1, channel), At(whole + 2, channel), fraction) * scale;
                    output[frame * Channels + channel] = sample;
                    peak = Math.Max(peak, Math.Abs(sample));
                }
                readPos += ratio;
            }
        }
        Peak = peak;
    }

    void StartJump()
    {
        fadeOutLeft = fadeFrames;
        Resyncs++;
    }

    float At(long frame, int channel)
    {
        if(frame < 0 || frame >= written || frame < written - ringFrames)
            return 0;
        return ring[(int)(frame % ringFrames) * Channels + channel];
    }

    static float Interpolate(float a, float b, float c, float d, float t)
    {
        // A Catmull-Rom cubic: it gives b at t = 0 and c at t = 1, and stays smooth from one frame
        // to the next.
        return b + 0.5f * t * (c - a + t * (2f * a - 5f * b + 4f * c - d + t * (3f * (b - c) + d - a)));
    }
}
