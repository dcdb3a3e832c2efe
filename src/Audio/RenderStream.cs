/*
 * Drives one output device from a caller-supplied fill callback on its own high-priority thread.
 * The constructor opens the device in shared, event-driven mode with a 32-bit float format and
 * registers an auto-reset event. Start primes the buffer, starts the engine, then starts the
 * thread, which waits on that event and tops up whatever space is free. Failures on the thread go
 * out through Failed unless a stop is in progress, and Dispose wakes the thread before releasing
 * the client and device.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SpeakerSync.Audio;

/// <summary>
/// One endpoint rendering a generated signal in event-driven shared mode.
///
/// The endpoint buffer is 50 ms. On each buffer event, whatever space is free is
/// filled from the source.
/// </summary>
public sealed class RenderStream : IDisposable
{
    public event Action<Exception>? Failed;

    const int BufferMs = 50, WaitMs = 50;

    readonly EventWaitHandle ready = new(false, EventResetMode.AutoReset);
    readonly MMDevice device;
    readonly AudioClient client;
    readonly Action<Span<float>> fill;
    readonly int channels, sampleRate;
    readonly Thread thread;
    volatile bool stopping;

    /// <summary>How much audio the endpoint had queued at the last fill, in
    /// milliseconds.</summary>
    public double QueuedMs { get; private set; }

    public RenderStream(MMDevice device, int sampleRate, int channels, Action<Span<float>> fill, string name)
    {
        this.device = device;
        this.fill = fill;
        this.channels = channels;
        this.sampleRate = sampleRate;

        client = device.CreateAudioClient();
        var f = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        // The buffer duration is in 100-nanosecond units, so 50 × 10,000 requests 50 ms.
        client.Initialize(AudioClientShareMode.Shared,
            AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm
            | AudioClientStreamFlags.SrcDefaultQuality,
            (long)BufferMs * 10_000, 0, f, Guid.Empty);
        client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());

        thread = new Thread(Run) { IsBackground = true, Name = name, Priority = ThreadPriority.Highest };
    }

    public void Start()
    {
        Feed(client.AudioRenderClient);  // prime the buffer before the engine starts
        client.Start();
        thread.Start();
    }

    float[] block = new float[4096];
    void Run()
    {
        using var _ = AudioThread.Join();
        try
        {
            var render = client.AudioRenderClient;
            while (!stopping)
            {
                // The timeout keeps the loop rechecking stopping even when no buffer event
                // arrives.
                ready.WaitOne(WaitMs);
                if (stopping) break;
                Feed(render);
            }
        }
        catch (Exception e) when (!stopping) { Failed?.Invoke(e); }
    }

    void Feed(AudioRenderClient render)
    {
        int capacity = client.BufferSize;
        int pad = client.CurrentPadding;
        int free = capacity - pad;
        // Padding counts frames, so 480 queued frames at 48,000 Hz gives 10 ms.
        QueuedMs = pad * 1000.0 / sampleRate;
        if (free <= 0)
            return;
        // The block holds interleaved samples, so free frames times channels gives its length; it
        // only ever grows.
        int n = free * channels;
        if (block.Length < n)
            block = new float[n];
        fill(block.AsSpan(0, n));

        var data = render.GetBuffer(free);
        Marshal.Copy(block, 0, data, n);
        render.ReleaseBuffer(free, AudioClientBufferFlags.None);
    }

    public void Dispose()
    {
        stopping = true;
        // Wakes Run from its wait so it sees stopping at once, and the join below waits at most
        // 500 ms.
        ready.Set();
        if (thread.IsAlive)
            thread.Join(BufferMs * 10);
        try { client.Stop(); } catch (COMException) { } // already faulted — what Run reports
        client.Dispose(); ready.Dispose(); device.Dispose();
    }
}
