using BravoTra.Diagnostics;
using SpeakerSync.Audio;

namespace SpeakerSync.Sync;

/// <summary>
/// Measures each device's delay on its own: every device plays a chirp
/// several times, the microphone hears each one, and where the chirp lands
/// in the recording after it was sent is the device's latency. The delays
/// that line the devices up are calculated from those latencies.
/// </summary>
public static class AutoSync
{
    /// <summary>Chirps per device.</summary>
    public const int Rounds = 3;
    /// <summary>
    /// Longer than MaxLatencySeconds, so one chirp's search window has closed before the next chirp
    /// is sent.
    /// </summary>
    public const double SpacingSeconds = 2.1;

    /// <summary>How long a device's hiss plays before its chirp, so a
    /// speaker that outputs nothing until it is woken is awake in time.</summary>
    public const double WakeSeconds = 1;

    /// <summary>How far past the moment a chirp was sent the recording is
    /// searched for it.</summary>
    private const double MaxLatencySeconds = 2;

    /// <summary>
    /// Lets capture packets arrive before the first chirp, so its send time has a packet at or
    /// before it and IndexAt can place it.
    /// </summary>
    private const int LeadInMs = 400;
    /// <summary>
    /// Keeps recording after the last chirp for its 2 s search window plus the 0.4 s chirp. Find
    /// shortens any window that runs past the recording's end.
    /// </summary>
    private const int TailMs = 2700;

    /// <summary>How far the source's own recording is searched for its
    /// chirp, from the moment it was asked to play.</summary>
    private const double SourceStartSeconds = 0.5;

    private const double AgreeMs = 5;

    /// <summary>The span within which crisp measurements have to agree to
    /// count as one group.</summary>
    private const double ClearAgreeMs = 40;

    /// <summary>
    /// One clock runs the whole measurement: the chirps are found on the
    /// recording itself, through its own timeline and its own rate.
    /// </summary>
    /// <param name="speakerIds">Open speakers in round order.</param>
    /// <param name="source">The present source, when there is one: its chirp
    /// runs at the head of every round and is found on its own recorder.</param>
    public static async Task<List<Measurement>> MeasureAsync(
        Engine engine,
        Recorder microphone,
        IReadOnlyList<string> speakerIds,
        Action<int, int> progress,
        CancellationToken cancel,
        (string Id, Recorder Rec)? source = null)
    {
        // The engine plays at its own rate, while the template is matched at the microphone's
        // rate. The two rates can differ.
        var chirp = Chirp.Make(engine.SampleRate);
        var template = Chirp.Make(microphone.SampleRate);
        var sent = new List<(string Id, long At)>();
        var sourceAsked = new List<long>();

        microphone.Start();
        source?.Rec.Start();
        await Task.Delay(LeadInMs, cancel);

        var total = (speakerIds.Count + (source is null ? 0 : 1)) * Rounds;
        var done = 0;
        for (var round = 0; round < Rounds; round++)
        {
            if (source is not null)
            {
                progress(++done, total);
                engine.HissOn(null);
                // Only the moment the chirp was asked for. The real send time is found later on
                // the source's own recorder.
                sourceAsked.Add(Clock.Now);
                engine.PlayOnSource(chirp);
                await Task.Delay(TimeSpan.FromSeconds(SpacingSeconds), cancel);
            }
            foreach (var id in speakerIds)
            {
                progress(++done, total);
                engine.HissOn(id);
                await Task.Delay(TimeSpan.FromSeconds(WakeSeconds), cancel);
                var play = engine.Play(id, chirp);
                // A play that returns null records no send, so that device just gets fewer
                // measurements this round.
                if (play is not null)
                    sent.Add((id, await play.WaitAsync(cancel)));
                await Task.Delay(TimeSpan.FromSeconds(SpacingSeconds), cancel);
                engine.HissOn(null);
            }
        }
        await Task.Delay(TailMs, cancel);

        // The source's own chirps come back through its own recorder - its
        // timeline and its own rate - and are recorded as sent when found.
        if (source is { } sharing)
        {
            var heard = sharing.Rec.Samples();
            var sourceTemplate = Chirp.Make(sharing.Rec.SampleRate);
            // The search length: 0.5 s past the ask, e.g. 24 000 samples at 48 kHz.
            var searchLength = (int)(SourceStartSeconds * sharing.Rec.SampleRate);
            foreach (var asked in sourceAsked)
            {
                var index = sharing.Rec.IndexAt(asked);
                if (index is not { } i) continue;
                var arrival = Correlator.Find(heard, i, searchLength, sourceTemplate);
                // Only clearly heard source chirps count. Their time goes back onto the shared
                // clock, so the microphone can place them like any other send.
                if (arrival is { Clarity: >= Correlator.MinClarity } a
                    && sharing.Rec.TimeAt(a.Index) is { } at)
                    sent.Add((sharing.Id, at));
            }
        }

        var recording = microphone.Samples();
        KeepForDiagnosis(recording, microphone, sent, speakerIds, source?.Id);

        // The search window past each send, e.g. 96 000 samples at 48 kHz.
        var length = (int)(MaxLatencySeconds * microphone.SampleRate);
        var list = new List<Measurement>();
        // The source comes first, matching the numbering in the diagnostic file.
        foreach (var id in source is null ? speakerIds : [source.Value.Id, .. speakerIds])
        {
            var heard = new List<(double Ms, double Clarity)>();
            var report = new List<string>();
            foreach (var (_, at) in sent.Where(x => x.Id == id))
            {
                var asked = microphone.IndexAt(at);
                // A send before the microphone's first packet can't be placed in the recording.
                if (asked is not { } from)
                { report.Add("not recorded"); continue; }
                var arrival = Correlator.Find(recording, from, length, template);
                // Every chirp is logged, including those too faint to count.
                report.Add(arrival is { } a
                    ? $"{(a.Index - from) * 1000.0 / microphone.SampleRate:F0} ms clarity {a.Clarity:F1}"
                    : "nothing");
                // Faint arrivals are kept too. Settle decides whether they are enough. Example: 4
                // 800 samples past the send at 48 kHz is 100 ms.
                if (arrival is { Clarity: >= Correlator.FaintClarity } counted)
                    heard.Add(((counted.Index - from) * 1000.0 / microphone.SampleRate, counted.Clarity));
            }
            // One measurement is added per device, so list.Count + 1 is this device's position.
            AppLog.Info($"Sync, device {list.Count + 1} (in the order of Sync heard), {report.Count} chirps: {string.Join("; ", report)}");
            // With no agreeing group the latency is null, and Delays leaves the device out.
            var (latency, count) = Settle(heard);
            list.Add(new Measurement(id, latency, count));
        }
        return list;
    }

    /// <summary>
    /// Diagnosis only: the measurement's recording and what was asked of it,
    /// so the run can be analyzed without another round with the speakers.
    /// Only done when the environment variable is set.
    /// </summary>
    private static void KeepForDiagnosis(
        float[] recording, Recorder microphone,
        List<(string Id, long At)> sent, IReadOnlyList<string> speakerIds,
        string? sourceId)
    {
        if (Environment.GetEnvironmentVariable("SPEAKERSYNC_KEEP_SYNC_RECORDING") != "1")
            return;
        try
        {
            var folder = AppLog.Folder;
            // Raw 32-bit floats, little-endian as BinaryWriter always writes.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "sync-recording.f32"))))
                foreach (var sample in recording)
                    writer.Write(sample);
            List<string> order = sourceId is null ? speakerIds.ToList() : [sourceId, .. speakerIds];
            // One line per send: the device's 1-based position and the send's index in the
            // recording, or "-" when unplaced.
            var asked = sent.Select(x =>
                $"{order.IndexOf(x.Id) + 1} {microphone.IndexAt(x.At)?.ToString() ?? "-"}");
            File.WriteAllLines(Path.Combine(folder, "sync-recording.txt"),
                new[] { $"rate {microphone.SampleRate}" }.Concat(asked));
            WriteWav(Path.Combine(folder, "sync-recording.wav"), recording, microphone.SampleRate);
            AppLog.Info("Kept the sync's recording for diagnosis");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { AppLog.Warn("Couldn't keep the sync's recording", ex); }
    }

    /// <summary>Normalized to 90 percent, so a recording Windows captured soft
    /// is as audible here as one played back loud.</summary>
    private static void WriteWav(string file, float[] samples, int rate)
    {
        // Silence or an empty recording keeps gain 1 rather than dividing by zero. A peak of 0.3
        // gives gain 3.
        var peak = samples.Length == 0 ? 0f : samples.Max(Math.Abs);
        var gain = peak > 0 ? 0.9f / peak : 1f;
        using var writer = new BinaryWriter(File.Create(file));
        // Mono, 16-bit: two bytes per sample.
        var data = samples.Length * 2;
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 36 header bytes plus the data.
        writer.Write(36 + data);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        // Byte rate and block align for one 16-bit channel.
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(data);
        foreach (var sample in samples)
            writer.Write((short)Math.Clamp(sample * gain * 32767, -32768, 32767));
    }

    /// <summary>
    /// A device's latency, from what it heard. Crisp measurements that agree
    /// within ClearAgreeMs decide it when there are at least two of them.
    /// Otherwise the largest group agreeing within AgreeMs decides, if it
    /// holds three measurements, or two with a crisp one among them.
    /// </summary>
    public static (double? Latency, int Count) Settle(
        IReadOnlyList<(double Ms, double Clarity)> heard)
    {
        // Crisp measurements may spread over the wider 40 ms span. Fainter ones must agree within
        // 5 ms.
        var crisp = Largest(heard.Where(h => h.Clarity >= Correlator.MinClarity).ToList(), ClearAgreeMs);
        if (crisp.Count >= 2) return (Middle(crisp), crisp.Count);
        var group = Largest(heard, AgreeMs);
        var enough = (group.Count >= 2 && group.Any(h => h.Clarity >= Correlator.MinClarity))
                  || group.Count >= 3;
        // The count is returned even when too few agree, so the caller can report it.
        return (enough ? Middle(group) : null, group.Count);
    }

    /// <summary>
    /// Tries each measurement as the low end of a span. The first largest group wins ties, and
    /// empty input gives an empty group.
    /// </summary>
    private static List<(double Ms, double Clarity)> Largest(
        IReadOnlyList<(double Ms, double Clarity)> heard, double spanMs)
    {
        var best = new List<(double Ms, double Clarity)>();
        foreach (var h in heard)
        {
            var start = h.Ms;
            var group = heard.Where(x => x.Ms >= start && x.Ms <= start + spanMs).ToList();
            if (group.Count > best.Count) best = group;
        }
        return best;
    }

    /// <summary>
    /// The median. Example: 10, 12, 20, 30 gives 16.
    /// </summary>
    private static double Middle(List<(double Ms, double Clarity)> group)
    {
        var times = group.Select(h => h.Ms).Order().ToList();
        var count = times.Count;
        return count % 2 == 1
            ? times[count / 2]
            : (times[count / 2 - 1] + times[count / 2]) / 2;
    }

    /// <summary>
    /// Each device's delay is the difference between the largest latency and
    /// its own, so every device's sound arrives at the same moment.
    /// <paramref name="fixedId"/> is set when one device's delay can't change:
    /// the rest line up to its latency instead, and a device that needs more
    /// than that gets no delay and is returned in the second dictionary with
    /// how much it lags.
    /// </summary>
    public static (Dictionary<string, int> Changes, Dictionary<string, int> Negatives) Delays(
        IEnumerable<Measurement> measurements, string? fixedId = null)
    {
        var settled = measurements.Where(m => m.Settled).ToList();
        var changes = new Dictionary<string, int>();
        var negatives = new Dictionary<string, int>();
        // With no fixedId, or a fixed device that didn't settle, the others line up to the largest
        // latency among themselves.
        var fixedM = settled.FirstOrDefault(m => m.Id == fixedId);
        var free = settled.Where(m => m.Id != fixedId).ToList();
        // No device left whose delay can change.
        if (free.Count == 0) return (changes, negatives);
        var largest = fixedM?.LatencyMs ?? free.Max(m => m.LatencyMs!.Value);
        foreach (var m in free)
        {
            var surplus = largest - m.LatencyMs!.Value;
            // Only possible with a fixed device. Example: fixed at 50 ms, device at 80 ms gives a
            // 30 ms lag and no delay.
            if (surplus < 0) negatives[m.Id] = (int)Math.Round(-surplus);
            // Example: largest 120 ms, device 45 ms gives 75 ms. Capped at 2000.
            changes[m.Id] = Math.Clamp((int)Math.Round(surplus), 0, DelayLine.MaxDelayMs);
        }
        return (changes, negatives);
    }
}
