// A stand-in for NAudio.Wasapi's audio client, for the tests build only: a render client's
// frames play as time passes, and a capture client hears them, in packets of about 10 ms.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NAudio.Wave;
using SpeakerSync.Audio;

namespace NAudio.CoreAudioApi;

public enum AudioClientShareMode { Shared, Exclusive }

[Flags]
public enum AudioClientStreamFlags
{
    None = 0,
    Loopback = 0x20000,
    EventCallback = 0x40000,
    SrcDefaultQuality = 0x8000000,
    AutoConvertPcm = unchecked((int)0x80000000),
}

[Flags]
public enum AudioClientBufferFlags { None = 0, DataDiscontinuity = 1, Silent = 2, TimestampError = 4 }

public sealed class AudioClient : IDisposable
{
    const int SignalMs = 10;

    readonly Endpoint endpoint;
    readonly int generation;
    readonly object signalGate = new();
    int channels, bufferFrames;
    bool loopback;
    EventWaitHandle? signal;
    Timer? timer;
    nint memory;
    int memoryFloats;
    /// <summary>The device frame the next frame written plays at, or the next frame captured.</summary>
    long next;

    internal AudioClient(Endpoint endpoint)
    {
        this.endpoint = endpoint;
        generation = endpoint.Generation;
    }

    public WaveFormat MixFormat => WaveFormat.CreateIeeeFloatWaveFormat(endpoint.SampleRate, endpoint.Channels);

    /// <summary>
    /// Share mode, periodicity and session are ignored and any format is accepted here, whereas
    /// WASAPI rejects a format the device can't play unless asked to convert, and fails a second
    /// Initialize.
    /// </summary>
    public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration,
        long periodicity, WaveFormat waveFormat, Guid audioSessionGuid)
    {
        Check();
        channels = waveFormat.Channels;
        loopback = (streamFlags & AudioClientStreamFlags.Loopback) != 0;
        // 50 ms at 48000 Hz is 2400 frames.
        bufferFrames = (int)(bufferDuration * waveFormat.SampleRate / 10_000_000);
    }

    public void SetEventHandle(IntPtr eventWaitHandle) =>
        signal = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle(eventWaitHandle, false) };

    public int BufferSize => bufferFrames;

    /// <summary>Frames written that haven't played yet.</summary>
    public int CurrentPadding
    {
        get
        {
            lock (Endpoints.Gate)
            {
                Check();
                return (int)Math.Clamp(next - endpoint.FrameNow, 0, bufferFrames);
            }
        }
    }

    public AudioRenderClient AudioRenderClient => new(this);
    public AudioCaptureClient AudioCaptureClient => new(this);

    public void Start()
    {
        lock (Endpoints.Gate)
        {
            Check();
            if (endpoint.Flow == DataFlow.Capture || loopback)
                next = endpoint.FrameNow;
        }
        timer = new Timer(_ => { lock (signalGate) signal?.Set(); }, null, SignalMs, SignalMs);
    }

    /// <summary>Stops the signal before its owner closes the handle.</summary>
    public void Stop()
    {
        lock (signalGate)
        {
            timer?.Dispose();
            timer = null;
            signal = null;
        }
    }

    public void Dispose()
    {
        Stop();
        if (memory != 0)
            Marshal.FreeHGlobal(memory);
        memory = 0;
    }

    void Check()
    {
        if (endpoint.State != DeviceState.Active || endpoint.Generation != generation)
            throw Endpoints.Gone();
    }

    internal nint Buffer(int frames)
    {
        Check();
        if (memoryFloats < frames * channels)
        {
            if (memory != 0)
                Marshal.FreeHGlobal(memory);
            memoryFloats = frames * channels;
            memory = Marshal.AllocHGlobal(memoryFloats * sizeof(float));
        }
        return memory;
    }

    /// <summary>The frames written into the buffer play after those already queued, or now after an underrun.</summary>
    internal void Rendered(int frames, AudioClientBufferFlags flags)
    {
        var samples = new float[frames * channels];
        Marshal.Copy(memory, samples, 0, samples.Length);
        lock (Endpoints.Gate)
        {
            Check();
            next = Math.Max(next, endpoint.FrameNow);
            if ((flags & AudioClientBufferFlags.Silent) == 0)
                endpoint.Mix(next, samples, channels);
            next += frames;
        }
    }

    int PacketFrames => endpoint.SampleRate / (1000 / SignalMs);

    /// <summary>A packet once its last frame has been played or heard, else 0.</summary>
    internal int NextPacket()
    {
        lock (Endpoints.Gate)
        {
            Check();
            return endpoint.FrameNow - next >= PacketFrames ? PacketFrames : 0;
        }
    }

    internal nint Capture(out int frames, out long qpcPosition)
    {
        frames = PacketFrames;
        var samples = new float[frames * channels];
        lock (Endpoints.Gate)
        {
            Check();
            for (int i = 0; i < frames; i++)
            {
                float heard = loopback ? 0 : Endpoint.Heard(endpoint.TimeOf(next + i));
                for (int channel = 0; channel < channels; channel++)
                    samples[i * channels + channel] = loopback ? endpoint.Sample(next + i, Math.Min(channel, endpoint.Channels - 1)) : heard;
            }
            qpcPosition = endpoint.TimeOf(next);
        }
        var data = Buffer(frames);
        Marshal.Copy(samples, 0, data, samples.Length);
        return data;
    }

    internal void Captured(int frames)
    {
        lock (Endpoints.Gate)
        {
            Check();
            next += frames;
        }
    }
}

public sealed class AudioRenderClient(AudioClient client)
{
    /// <summary>
    /// This stub hands out a buffer for any frame count, while WASAPI fails a request for more
    /// frames than the buffer has free.
    /// </summary>
    public IntPtr GetBuffer(int numFramesRequested) => client.Buffer(numFramesRequested);

    public void ReleaseBuffer(int numFramesWritten, AudioClientBufferFlags bufferFlags) => client.Rendered(numFramesWritten, bufferFlags);
}

public sealed class AudioCaptureClient(AudioClient client)
{
    public int GetNextPacketSize() => client.NextPacket();

    public IntPtr GetBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags, out long devicePosition, out long qpcPosition)
    {
        // Flags are always None and the device position always 0 here, whereas WASAPI reports
        // silent or discontinuous packets and the device position of each packet.
        bufferFlags = AudioClientBufferFlags.None;
        var data = client.Capture(out numFramesToRead, out qpcPosition);
        devicePosition = 0;
        return data;
    }

    public void ReleaseBuffer(int numFramesRead) => client.Captured(numFramesRead);
}
