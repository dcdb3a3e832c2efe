// A stand-in for Windows' audio endpoints, for the tests build only: the program itself uses
// NAudio.Wasapi. A test adds outputs and microphones here; they run in real time on
// SpeakerSync.Audio.Clock.Now's scale.
using System.Runtime.InteropServices;
using SpeakerSync.Audio;

namespace NAudio.CoreAudioApi;

/// <summary>The devices a test has set up, and Windows' default output and microphone.</summary>
public static class Endpoints
{
    /// <summary>One lock for every device and client, so what is played and what is heard agree.</summary>
    internal static readonly object Gate = new();

    /// <summary>Frame 0 of every device falls here.</summary>
    internal static readonly long Origin = Clock.Now;

    internal static readonly List<Endpoint> All = [];

    public static string? DefaultOutput { get; set; }
    public static string? DefaultMicrophone { get; set; }

    /// <summary>An output whose sound reaches the microphones <paramref name="latencyMs"/> after it plays.</summary>
    public static Endpoint AddOutput(string id, double latencyMs = 0, bool display = false, string? name = null) =>
        Add(new Endpoint(id, name ?? "Speakers (" + id + ")", DataFlow.Render, 48000, 2) { LatencyMs = latencyMs, Display = display });

    public static Endpoint AddMicrophone(string id, int sampleRate = 44100) =>
        Add(new Endpoint(id, "Microphone (" + id + ")", DataFlow.Capture, sampleRate, 1));

    static Endpoint Add(Endpoint endpoint)
    {
        lock (Gate)
            All.Add(endpoint);
        return endpoint;
    }

    /// <summary>Takes every device away, as at the start of a test.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            foreach (var endpoint in All)
                endpoint.Invalidate(DeviceState.NotPresent);
            All.Clear();
            DefaultOutput = DefaultMicrophone = null;
        }
    }

    internal static Endpoint? Find(string id)
    {
        lock (Gate)
            return All.FirstOrDefault(e => e.Id == id);
    }

    /// <summary>The error Windows gives a client whose device went away (AUDCLNT_E_DEVICE_INVALIDATED).</summary>
    internal static COMException Gone() => new("The audio device went away.", unchecked((int)0x88890004));
}

/// <summary>One device: an output keeps what it played, frame by frame; a microphone hears the outputs.</summary>
public sealed class Endpoint
{
    const int RingSeconds = 10;

    /// <summary>The process id given to the other program that plays on an output.</summary>
    internal const uint AppProcessId = 4;

    readonly float[] ring;
    readonly long[] tags;
    readonly int ringFrames;

    internal Endpoint(string id, string name, DataFlow flow, int sampleRate, int channels)
    {
        Id = id;
        Name = name;
        Flow = flow;
        SampleRate = sampleRate;
        Channels = channels;
        ringFrames = sampleRate * RingSeconds;
        ring = new float[ringFrames * channels];
        tags = new long[ringFrames];
        Array.Fill(tags, -1);
        Sessions = [new AudioSessionControl((uint)Environment.ProcessId), new AudioSessionControl(AppProcessId)];
    }

    public string Id { get; }
    public string Name { get; }
    public DataFlow Flow { get; }
    public int SampleRate { get; }
    public int Channels { get; }
    public DeviceState State { get; private set; } = DeviceState.Active;
    public bool Muted { get; set; }
    public bool Display { get; init; }

    /// <summary>How long this output's sound takes to reach a microphone.</summary>
    public double LatencyMs { get; set; }

    /// <summary>What another program plays on this output, by frame; silent while its session is muted.</summary>
    public Func<long, float>? AppSound { get; set; }

    /// <summary>This program's session, then the other program's.</summary>
    internal AudioSessionControl[] Sessions { get; }

    /// <summary>Counts the times the device went away; a client made before then fails.</summary>
    internal int Generation { get; private set; }

    /// <summary>The frame playing, or being heard, at this moment.</summary>
    public long FrameNow => FrameAt(Clock.Now);

    internal long FrameAt(long time) => (long)((Int128)(time - Endpoints.Origin) * SampleRate / 10_000_000);

    internal long TimeOf(long frame) => Endpoints.Origin + (long)((Int128)frame * 10_000_000 / SampleRate);

    /// <summary>Takes the device away; its clients' next calls throw.</summary>
    public void Unplug() => Invalidate(DeviceState.Unplugged);

    public void Plug()
    {
        lock (Endpoints.Gate)
            State = DeviceState.Active;
    }

    internal void Invalidate(DeviceState state)
    {
        lock (Endpoints.Gate)
        {
            State = state;
            Generation++;
        }
    }

    /// <summary>Channel 0 of what this output played from <paramref name="from"/> on, with 0 where it played nothing.</summary>
    public float[] Played(long from, int frames)
    {
        lock (Endpoints.Gate)
        {
            var played = new float[frames];
            for (int i = 0; i < frames; i++)
                played[i] = Sample(from + i, 0);
            return played;
        }
    }

    /// <summary>Mixes a client's interleaved frames into what plays from <paramref name="frame"/> on.</summary>
    internal void Mix(long frame, ReadOnlySpan<float> samples, int channels)
    {
        if (Sessions[0].SimpleAudioVolume.Mute)
            return;
        for (int i = 0; i < samples.Length / channels; i++)
        {
            long at = frame + i;
            int slot = (int)(at % ringFrames);
            // A slot last used a ring ago starts again from silence.
            if (tags[slot] != at)
            {
                tags[slot] = at;
                Array.Clear(ring, slot * Channels, Channels);
            }
            for (int channel = 0; channel < Channels; channel++)
                ring[slot * Channels + channel] += samples[i * channels + Math.Min(channel, channels - 1)];
        }
    }

    /// <summary>What plays on one channel at a frame: this program's sound and the other program's.</summary>
    internal float Sample(long frame, int channel)
    {
        int slot = (int)(frame % ringFrames);
        float own = frame >= 0 && tags[slot] == frame ? ring[slot * Channels + channel] : 0;
        float app = AppSound is { } sound && !Sessions[1].SimpleAudioVolume.Mute ? sound(frame) : 0;
        return own + app;
    }

    /// <summary>What a microphone hears at a moment: every output that is on and not muted, each after its own latency.</summary>
    internal static float Heard(long time)
    {
        float sum = 0;
        foreach (var output in Endpoints.All.Where(e => e.Flow == DataFlow.Render && e.State == DeviceState.Active && !e.Muted))
        {
            // The output's frame at that moment, between two frames: 44100 Hz against 48000 lands between them.
            double position = (double)(time - (long)(output.LatencyMs * 10_000) - Endpoints.Origin) * output.SampleRate / 10_000_000;
            long whole = (long)Math.Floor(position);
            float fraction = (float)(position - whole);
            sum += output.Mono(whole) * (1 - fraction) + output.Mono(whole + 1) * fraction;
        }
        return sum;
    }

    float Mono(long frame)
    {
        float sum = 0;
        for (int channel = 0; channel < Channels; channel++)
            sum += Sample(frame, channel);
        return sum / Channels;
    }
}
