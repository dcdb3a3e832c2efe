using System.Collections.Concurrent;
using BravoTra.Diagnostics;

namespace SpeakerSync.Audio;

/// <summary>
/// Listens to one device and plays what it hears on the speakers that are enabled. The capture
/// is a loopback on the chosen device, so anything already handled there (Voicemeeter, a virtual
/// cable) stays unchanged, and whatever plays on the source device keeps playing there too.
/// </summary>
public sealed class Engine : IDisposable
{
    readonly Dictionary<string, Speaker> speakers = [];
    readonly ConcurrentQueue<Probe> probes = new();
    /// <summary>
    /// Started runs its continuations asynchronously, so code awaiting it doesn't run on the
    /// capture thread.
    /// </summary>
    sealed record Probe(DelayLine Line, float[] Sound, TaskCompletionSource<long> Started);
    /// <summary>
    /// The array is replaced whole and never edited in place. The capture thread loops over the
    /// array it read while speakers are added or removed.
    /// </summary>
    volatile DelayLine[] lines = [];

    CaptureStream? capture;
    RenderStream? keepAlive;
    volatile Exception? sourceFailure;
    long captured;
    int channels, sampleRate;
    /// <summary>The speaker, not its line, so a speaker started again hisses on its new line.</summary>
    volatile Speaker? hissSpeaker;

    /// <summary>How loud the hiss is that stands in for the sound while it is hushed.</summary>
    const float HissLevel = 0.01f;
    const int RecentFrames = 8192;

    float[] scratch = new float[4096];
    float[] hissed = new float[4096];

    public bool Running { get; private set; }
    public string? SourceId { get; private set; }
    public string? SourceProblem { get; private set; }

    public int SampleRate => sampleRate;

    /// <summary>
    /// Adds the built-in click train to what is played on the speakers, for checking the timing
    /// apart from how the source's speakers play.
    /// </summary>
    public bool TestTicks { get; set; }

    /// <summary>
    /// Silences the sound being forwarded, and plays a quiet hiss in its place on the named line
    /// alone: what the microphone's meter shows when two devices are put next to each other, since
    /// with everything silent they read the same whether or not they are running. False forwards
    /// the sound again.
    /// </summary>
    public bool Hush { get; set; }

    /// <summary>Which speaker plays the hiss, if any.</summary>
    public void HissOn(string? id) => hissSpeaker = id is not null && speakers.TryGetValue(id, out Speaker? speaker) ? speaker : null;

    /// <summary>
    /// Xorshift state. It must not be zero, since zero would stay zero and give no hiss.
    /// </summary>
    uint hissState = 2463534242;

    /// <summary>The most recent frames heard, in the order they were played.</summary>
    readonly float[] recent = new float[RecentFrames];
    readonly object recentGate = new();
    long recentWritten;

    /// <summary>Lets another thread read the most recent <paramref name="block"/>.Length frames, for something sent into this source.</summary>
    public bool ReadRecent(float[] block)
    {
        if(!Running || capture is null || block.Length > recent.Length)
            return false;
        lock(recentGate)
        {
            // Until that many frames have been heard, start is negative and those frames read as
            // 0.
            long start = recentWritten - block.Length;
            for(int frame = 0; frame < block.Length; frame++)
                block[frame] = start + frame < 0 ? 0 : recent[(start + frame) % recent.Length];
        }
        return true;
    }

    void KeepRecent(ReadOnlySpan<float> samples, int frames)
    {
        lock(recentGate)
            for(int frame = 0; frame < frames; frame++)
            {
                float sum = 0;
                for(int channel = 0; channel < channels; channel++)
                    sum += samples[frame * channels + channel];
                // The channels are averaged into one mono value per frame.
                recent[recentWritten++ % recent.Length] = sum / channels;
            }
    }

    /// <summary>The sound last written to the source device, played out across as many buffers as it takes.</summary>
    float[]? sourceSound;
    float[]? sourcePlaying;
    int sourceSoundAt;

    /// <summary>
    /// Plays a sound through a speaker. Resolves with the capture time of the packet it starts in,
    /// or is null when the speaker isn't playing.
    /// </summary>
    public Task<long>? Play(string id, float[] sound)
    {
        if(!speakers.TryGetValue(id, out Speaker? speaker) || speaker.Line is null)
            return null;
        var probe = new Probe(speaker.Line, sound, new(TaskCreationOptions.RunContinuationsAsynchronously));
        probes.Enqueue(probe);
        return probe.Started.Task;
    }

    /// <summary>Plays a <paramref name="sound"/> on the source device itself, which the source keeps playing anyway.</summary>
    public bool PlayOnSource(float[] sound)
    {
        if(keepAlive is null)
            return false;
        // The render thread picks up the new sound on its next buffer, which cuts off any sound
        // still playing.
        Interlocked.Exchange(ref sourceSound, sound);
        return true;
    }

    void FillSource(Span<float> destination)
    {
        destination.Clear();
        if(Volatile.Read(ref sourceSound) is not { } sound)
            return;
        // Compared by reference, so the same array set again while it plays carries on instead of
        // restarting.
        if(!ReferenceEquals(sound, sourcePlaying))
        {
            sourcePlaying = sound;
            sourceSoundAt = 0;
        }
        int frames = destination.Length / channels;
        // The mono sound goes to every channel, and the rest of the buffer stays silent.
        for(int frame = 0; frame < frames && sourceSoundAt < sound.Length; frame++, sourceSoundAt++)
            for(int channel = 0; channel < channels; channel++)
                destination[frame * channels + channel] = sound[sourceSoundAt];
        // Cleared only if no newer sound was set in the meantime.
        if(sourceSoundAt >= sound.Length)
        {
            Interlocked.CompareExchange(ref sourceSound, null, sound);
            sourcePlaying = null;
        }
    }

    public void Start(string sourceId)
    {
        // Stopping first disposes any earlier capture and its speakers.
        Stop();
        SourceId = sourceId;
        Running = true;
        StartSource();
        // Starts the enabled speakers. A source that failed to start is tried once more here.
        Maintain();
    }

    public void Stop()
    {
        Running = false;
        foreach(Speaker speaker in speakers.Values)
            StopSpeaker(speaker, SpeakerStatus.Off);
        StopSource();
        SourceProblem = null;
    }

    /// <summary>
    /// Turns a speaker on or off and gives it its delay and level; changes a running speaker takes
    /// without stopping it.
    /// </summary>
    public void SetSpeaker(string id, bool enabled, int delayMs, float volume)
    {
        if(!speakers.TryGetValue(id, out Speaker? speaker))
            speakers[id] = speaker = new(id);
        speaker.Enabled = enabled;
        speaker.DelayMs = delayMs;
        speaker.Volume = volume;
        // Line is null for a speaker that isn't playing; these values are used when it starts.
        speaker.Line?.SetDelay(delayMs);
        speaker.Line?.SetVolume(volume);
        if(!enabled)
            StopSpeaker(speaker, SpeakerStatus.Off);
        else if(Running)
            StartSpeaker(speaker);
    }

    /// <summary>The equalizer gains every speaker shares; each speaker's own are added to them.</summary>
    float[] sharedEq = [];

    public void SetEqualizer(float[] shared, string? id = null, float[]? own = null)
    {
        // A null keeps the shared gains already set.
        if(shared is not null)
            sharedEq = shared;
        if(id is not null)
        {
            if(!speakers.TryGetValue(id, out Speaker? speaker))
                speakers[id] = speaker = new(id);
            speaker.Eq = own ?? [];
        }
        // Every playing speaker is updated, since the shared gains are part of each total.
        foreach(Speaker speaker in speakers.Values)
            speaker.Equalizer?.SetGains(EqFor(speaker));
    }

    float[] EqFor(Speaker speaker)
    {
        float[] total = new float[Equalizer.Frequencies.Length];
        for(int i = 0; i < total.Length; i++)
            total[i] = (i < sharedEq.Length ? sharedEq[i] : 0) + (i < speaker.Eq.Length ? speaker.Eq[i] : 0);
        return total;
    }

    /// <summary>
    /// What a speaker is doing that the page should see, and the peak of what it last played.
    /// The device listened to is the source, so it gets its own status instead.
    /// </summary>
    public (SpeakerStatus Status, string? Problem, float Level) StateOf(string id)
    {
        // The source shows as such only while running; when stopped, it is listed like any other
        // speaker.
        if(id == SourceId && Running)
            return (SpeakerStatus.IsSource, null, 0);
        if(!speakers.TryGetValue(id, out Speaker? speaker))
            return (SpeakerStatus.Off, null, 0);
        return (speaker.Status, speaker.Problem, speaker.Line?.Peak ?? 0);
    }

    /// <summary>Plays the identifying sound on a speaker, so the listener can tell which one it is.</summary>
    public void Identify(string id)
    {
        if(speakers.TryGetValue(id, out Speaker? speaker))
            speaker.Line?.Identify();
    }

    /// <summary>One pass of checking the devices still exist and playing on them if they should. Safe to call as often as wanted.</summary>
    public void Maintain()
    {
        if(!Running)
            return;
        // The stream threads only record a failure. The streams are torn down and reopened here,
        // on the thread calling this.
        if(sourceFailure is { } failure)
        {
            SourceProblem = $"Lost the sound from this device: {failure.Message}";
            AppLog.Warn("Lost the sound from the device listened to", failure);
            // Every line was fed by the lost capture, so each speaker stops and is started again
            // with the new one.
            foreach(Speaker speaker in speakers.Values)
                StopSpeaker(speaker, SpeakerStatus.Off);
            StopSource();
        }
        // If the source can't be reopened, the speakers stay off until a later pass.
        if(capture is null && !StartSource())
            return;
        foreach(Speaker speaker in speakers.Values)
        {
            if(speaker.Failure is { } deviceFailure)
            {
                AppLog.Info($"A speaker stopped: {deviceFailure.GetType().Name} {deviceFailure.Message}");
                // The stopped speaker, if still enabled, is started again just below in the same
                // pass.
                StopSpeaker(speaker, SpeakerStatus.NotConnected, deviceFailure.Message);
            }
            // Start whatever is enabled that isn't running - including a speaker that was asked for before
            // its device was listed, or that lost its render just now - so a line that isn't playing is
            // restarted rather than left silent until something else changes.
            if(speaker.Enabled && speaker.Stream is null)
                StartSpeaker(speaker);
        }
    }

    /// <summary>Starts the loopback capture, and a render on the source device itself so it keeps running.</summary>
    bool StartSource()
    {
        // Cleared first, so an old stream's failure doesn't make the next pass tear this one down.
        sourceFailure = null;
        NAudio.CoreAudioApi.MMDevice? device = AudioDevices.Open(SourceId);
        if(device is null)
        {
            SourceProblem = "This device isn't connected.";
            return false;
        }
        try
        {
            capture = new(device, loopback: true, applyEmphasis: false);
            // Every line and render takes its channel count and rate from the capture.
            channels = capture.Channels;
            sampleRate = capture.SampleRate;
            capture.Captured += OnCaptured;
            capture.Failed += ex => sourceFailure = ex;
            // The device is opened a second time for the render. If it is missing here, the catch
            // below handles it.
            keepAlive = new RenderStream(AudioDevices.Open(SourceId) ?? throw new InvalidOperationException("The device went away."),
                                         sampleRate, channels, FillSource, "Keep-alive");
            keepAlive.Failed += ex => sourceFailure = ex;
            // The render on the source device starts before the capture, so the device is already
            // playing when the loopback begins.
            keepAlive.Start();
            capture.Start();
            SourceProblem = null;
            return true;
        }
        catch(Exception ex) when(ex is System.Runtime.InteropServices.COMException or NotSupportedException or InvalidOperationException)
        {
            SourceProblem = "Can't listen to this device: " + ex.Message;
            AppLog.Warn("Can't listen to the device chosen", ex);
            // Disposes whatever was opened before the failure. Other exception types pass to the
            // caller.
            StopSource();
            return false;
        }
    }

    void StopSource()
    {
        capture?.Dispose();
        keepAlive?.Dispose();
        capture = null;
        keepAlive = null;
    }

    void StartSpeaker(Speaker speaker)
    {
        if(speaker.Stream is not null || capture is null)
            return;
        // Playing on the device listened to would feed the forwarded sound back into the capture.
        if(speaker.Id == SourceId)
        {
            speaker.Status = SpeakerStatus.IsSource;
            return;
        }
        NAudio.CoreAudioApi.MMDevice? device = AudioDevices.Open(speaker.Id);
        if(device is null)
        {
            speaker.Status = SpeakerStatus.NotConnected;
            speaker.Problem = null;
            return;
        }
        try
        {
            DelayLine line = new(channels, sampleRate, speaker.DelayMs);
            line.SetVolume(speaker.Volume);
            Equalizer equalizer = new(channels, sampleRate);
            equalizer.SetGains(EqFor(speaker));
            speaker.Equalizer = equalizer;
            // Runs on the render thread: the delay line fills the buffer, then the equalizer works
            // on it in place.
            var stream = new RenderStream(device, sampleRate, channels, buffer =>
            {
                line.Read(buffer);
                equalizer.Process(buffer);
            }, "Speaker");
            speaker.Failure = null;
            stream.Failed += ex => speaker.Failure = ex;
            speaker.Line = line;
            speaker.Stream = stream;
            // The line joins the array before its stream starts, so the capture writes to it from
            // the next packet.
            lines = [.. lines, line];
            stream.Start();
            speaker.Status = SpeakerStatus.Playing;
            speaker.Problem = null;
        }
        catch(Exception ex) when(ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            AppLog.Warn("Can't play on a speaker", ex);
            StopSpeaker(speaker, SpeakerStatus.Failed, ex.Message);
        }
    }

    void StopSpeaker(Speaker speaker, SpeakerStatus status, string? problem = null)
    {
        if(speaker.Line is { } line)
            lines = [.. lines.Where(l => !ReferenceEquals(l, line))];
        speaker.Stream?.Dispose();
        speaker.Stream = null;
        speaker.Line = null;
        speaker.Equalizer = null;
        speaker.Failure = null;
        speaker.Status = status;
        speaker.Problem = problem;
    }

    void OnCaptured(ReadOnlyMemory<float> packet, long recordedAt)
    {
        ReadOnlySpan<float> samples = packet.Span;
        int frames = samples.Length / channels;
        // What is kept is the sound as captured, before any hush or test ticks.
        KeepRecent(samples, frames);
        // Probes are taken on the capture thread, so each sound starts with this packet, and the
        // task resolves with this packet's time.
        while(probes.TryDequeue(out Probe? probe))
        {
            probe.Line.Play(probe.Sound);
            probe.Started.TrySetResult(recordedAt);
        }
        if(Hush)
        {
            // The buffers only grow, and are reused for every packet.
            if(scratch.Length < samples.Length)
                scratch = new float[samples.Length];
            if(hissed.Length < samples.Length)
                hissed = new float[samples.Length];
            Array.Clear(scratch, 0, samples.Length);
            // A quiet hiss is heard only on the named line; every other line gets silence.
            for(int frame = 0; frame < frames; frame++)
            {
                hissState ^= hissState << 13;
                hissState ^= hissState >> 17;
                hissState ^= hissState << 5;
                float sample = ((hissState / 4294967296f) * 2 - 1) * HissLevel;
                for(int channel = 0; channel < channels; channel++)
                    hissed[frame * channels + channel] = sample;
            }
            // The count still advances while hushed, so the ticks stay in step once the hush ends.
            captured += frames;
            // Read once, so every line agrees on which one gets the hiss for this packet.
            var on = hissSpeaker?.Line;
            foreach(DelayLine line in lines)
                line.Write(ReferenceEquals(line, on) ? hissed.AsSpan(0, samples.Length) : scratch.AsSpan(0, samples.Length));
            return;
        }
        if(TestTicks)
        {
            if(scratch.Length < samples.Length)
                scratch = new float[samples.Length];
            for(int frame = 0; frame < frames; frame++)
            {
                // The tick train repeats every second of captured frames.
                float tick = Tick.Sample((int)((captured + frame) % sampleRate), sampleRate);
                for(int channel = 0; channel < channels; channel++)
                    scratch[frame * channels + channel] = samples[frame * channels + channel] + tick;
            }
            // The packet itself stays as captured; the lines get the copy with ticks added.
            samples = scratch.AsSpan(0, samples.Length);
        }
        captured += frames;
        foreach(DelayLine line in lines)
            line.Write(samples);
    }

    public void Dispose() => Stop();

    sealed class Speaker(string id)
    {
        public string Id { get; } = id;
        public bool Enabled;
        public int DelayMs;
        public float Volume = 1f;
        public float[] Eq = [];
        public Equalizer? Equalizer;
        public DelayLine? Line;
        public RenderStream? Stream;
        public SpeakerStatus Status;
        public string? Problem;
        /// <summary>
        /// Set on the render stream's thread and read by Maintain.
        /// </summary>
        public volatile Exception? Failure;
    }
}
