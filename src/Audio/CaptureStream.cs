using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SpeakerSync.Audio;

/// <summary>
/// One endpoint captured in event-driven shared mode, in 32-bit float at the device's own mix
/// rate and channels; a render endpoint is captured by loopback, hearing what it plays.
///
/// Each packet is handed on with the performance-counter time of its first frame.
/// </summary>
public sealed class CaptureStream : IDisposable
{
    /// <summary>A packet's interleaved samples and its qpcPosition, on the capture thread.</summary>
    public event Action<ReadOnlyMemory<float>, long>? Captured;

    /// <summary>Raised on the capture thread when the capture stops working; never while stopping.</summary>
    public event Action<Exception>? Failed;

    const int BufferMs = 50, WaitMs = 20;

    /// <summary>How much of the previous sample the pre-emphasis takes off each sample.</summary>
    const float Emphasis = 0.97f;

    readonly EventWaitHandle ready = new(false, EventResetMode.AutoReset);
    readonly MMDevice device;
    readonly AudioClient client;
    readonly bool applyEmphasis;
    readonly float[] lastSample;
    readonly Thread thread;
    volatile bool stopping;
    float[] block = new float[4096];

    public int Channels { get; }
    public int SampleRate { get; }

    public CaptureStream(MMDevice device, bool loopback, bool applyEmphasis)
    {
        this.device = device;
        this.applyEmphasis = applyEmphasis;
        client = device.CreateAudioClient();
        var mix = client.MixFormat;
        Channels = mix.Channels;
        SampleRate = mix.SampleRate;
        lastSample = new float[Channels];
        client.Initialize(AudioClientShareMode.Shared,
            AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm
            | AudioClientStreamFlags.SrcDefaultQuality | (loopback ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None),
            (long)BufferMs * 10_000, 0, WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels), Guid.Empty);
        client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
        thread = new Thread(Run) { IsBackground = true, Name = loopback ? "Loopback" : "Microphone", Priority = ThreadPriority.Highest };
    }

    public void Start()
    {
        client.Start();
        thread.Start();
    }

    void Run()
    {
        using var _ = AudioThread.Join();
        try
        {
            var capture = client.AudioCaptureClient;
            while (!stopping)
            {
                // The timeout also drains a loopback whose endpoint signals nothing while silent.
                ready.WaitOne(WaitMs);
                if (stopping) break;
                Drain(capture);
            }
        }
        catch (Exception e) when (!stopping) { Failed?.Invoke(e); }
    }

    void Drain(AudioCaptureClient capture)
    {
        while (capture.GetNextPacketSize() > 0)
        {
            var data = capture.GetBuffer(out int frames, out var flags, out _, out long qpcPosition);
            // Interleaved samples: frames times channels.
            int n = frames * Channels;
            if (block.Length < n)
                block = new float[n];
            if ((flags & AudioClientBufferFlags.Silent) != 0)
                Array.Clear(block, 0, n);
            else
                Marshal.Copy(data, block, 0, n);
            capture.ReleaseBuffer(frames);
            if (applyEmphasis)
                Emphasize(block.AsSpan(0, n));
            Captured?.Invoke(block.AsMemory(0, n), qpcPosition);
        }
    }

    /// <summary>
    /// A first-order pre-emphasis, y[n] = x[n] - 0.97 x[n-1], carried across packets: at 48 kHz
    /// room rumble at 50 Hz drops by about 30 dB, a 3 kHz sweep by only about 8 dB.
    /// </summary>
    void Emphasize(Span<float> samples)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            int channel = i % Channels;
            float x = samples[i];
            samples[i] = x - Emphasis * lastSample[channel];
            lastSample[channel] = x;
        }
    }

    public void Dispose()
    {
        // Set stopping before waking the thread, so Run exits instead of draining once more.
        stopping = true;
        ready.Set();
        if (thread.IsAlive)
            thread.Join(BufferMs * 10);
        try { client.Stop(); } catch (COMException) { } // already faulted: what Run reported
        client.Dispose(); ready.Dispose(); device.Dispose();
    }
}
