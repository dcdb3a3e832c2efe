using NAudio.CoreAudioApi;
using SpeakerSync.Audio;

namespace SpeakerSync.Sync;

/// <summary>
/// Captures one device during a Sync, in the device's own shared format,
/// and remembers at which sample and clock time every capture packet began -
/// the sound's arrival time is found by cross-correlation afterwards, so
/// nothing about it depends on when the chirp's bytes were delivered.
/// </summary>
public sealed class Recorder : IDisposable
{
    private readonly CaptureStream capture;
    private readonly object gate = new();
    private readonly List<float> samples = [];
    private readonly List<(int Frame, long At)> packets = [];

    public Recorder(MMDevice device, bool loopback = false)
    {
        capture = new CaptureStream(device, loopback, !loopback);
        SampleRate = capture.SampleRate;
        var channels = capture.Channels;
        // Set from the capture's side. Nothing here checks it.
        capture.Failed += ex => Failure = ex;
        capture.Captured += (packet, at) =>
        {
            var data = packet.Span;
            lock (gate)
            {
                // Each packet keeps the sample index where it begins and its clock time, which
                // IndexAt and TimeAt interpolate between.
                packets.Add((samples.Count, at));
                for (var i = 0; i < data.Length; i += channels)
                    samples.Add(data[i]);   // channel 0
            }
        };
    }

    public int SampleRate { get; }
    public Exception? Failure { get; private set; }

    public void Start() => capture.Start();

    /// <summary>
    /// A copy taken under the lock, so capture can keep appending.
    /// </summary>
    public float[] Samples() { lock (gate) return [.. samples]; }

    /// <summary>
    /// Where a point in this device's clock lands, as an offset into the
    /// recording. Precise down to the clock's 100 ns, not the 10 ms a packet
    /// boundary would be. Null before the recording reached that point.
    /// </summary>
    public int? IndexAt(long at)
    {
        lock (gate)
            for (var i = packets.Count - 1; i >= 0; i--)
                if (packets[i].At <= at)
                    return packets[i].Frame + (int)((at - packets[i].At) * SampleRate / 10_000_000L);
        return null;
    }

    /// <summary>The inverse: this device's clock, where the recording is at
    /// this offset.</summary>
    public long? TimeAt(int index)
    {
        lock (gate)
            for (var i = packets.Count - 1; i >= 0; i--)
                if (packets[i].Frame <= index)
                    return packets[i].At + (index - packets[i].Frame) * 10_000_000L / SampleRate;
        return null;
    }

    public void Dispose() => capture.Dispose();
}
