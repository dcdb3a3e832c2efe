using BravoTra.Diagnostics;
using NAudio.CoreAudioApi;
using SpeakerSync.Audio;
using SpeakerSync.Sync;

namespace SpeakerSync.Tests;

public sealed class AutoSyncTests
{
    /// <summary>Sync now as MainViewModel runs it: other apps quiet, the engine hushed, the source on its own recorder.</summary>
    [Fact]
    public async Task MeasuresEveryDeviceAndLinesThemUp()
    {
        Endpoints.Clear();
        var source = Endpoints.AddOutput("source", latencyMs: 300);
        Endpoints.AddOutput("near", latencyMs: 60);
        Endpoints.AddOutput("far", latencyMs: 190);
        Endpoints.AddMicrophone("mic");
        // Other programs' sound, which the sync mutes.
        source.AppSound = frame => 0.3f * MathF.Sin(frame * 0.05f);
        using var engine = new Engine();
        engine.SetSpeaker("near", true, 100, 1f);
        engine.SetSpeaker("far", true, 100, 1f);
        engine.Start("source");
        using var quiet = AudioDevices.QuietOtherApps();
        engine.Hush = true;
        using var microphone = new Recorder(AudioDevices.Open("mic")!);
        using var loopback = new Recorder(AudioDevices.Open("source")!, loopback: true);

        AppLog.Init("SpeakerSync.Tests");
        Environment.SetEnvironmentVariable("SPEAKERSYNC_KEEP_SYNC_RECORDING", "1");
        List<Measurement> measured;
        try
        {
            measured = await AutoSync.MeasureAsync(engine, microphone, ["near", "far"], (_, _) => { }, CancellationToken.None, ("source", loopback));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SPEAKERSYNC_KEEP_SYNC_RECORDING", null);
        }
        // The recording is kept for diagnosis, with where each of the 9 chirps was sent.
        Assert.Equal(10, File.ReadAllLines(Path.Combine(AppLog.Folder, "sync-recording.txt")).Length);
        Assert.True(new FileInfo(Path.Combine(AppLog.Folder, "sync-recording.wav")).Length > 44100);

        Assert.All(measured, m => Assert.True(m.Settled, m.Id));
        var latency = measured.ToDictionary(m => m.Id, m => m.LatencyMs!.Value);
        // Just started, the lines still close their start-up gap at up to 0.2 %, so far, chirped 3.1 s
        // after near each round, can read up to 6.2 ms later: 130 ms comes out as 130 to about 137.
        Assert.InRange(latency["far"] - latency["near"], 125, 140);
        Assert.InRange(latency["source"], 295, 305);

        var (changes, _) = AutoSync.Delays(measured.Where(m => m.Id != "source"));
        Assert.InRange(changes["near"], 125, 140);
        Assert.Equal(0, changes["far"]);
        // The source can't wait: far, slower than it, is left at 0 and reported.
        var (fixedChanges, negatives) = AutoSync.Delays(measured, fixedId: "source");
        Assert.False(fixedChanges.ContainsKey("source"));
        Assert.True(negatives["far"] > 0);
        Assert.False(negatives.ContainsKey("near"));
        engine.Stop();
        Endpoints.Clear();
    }

    [Fact]
    public void SettleTakesCrispAgreementOrThreeFaintOnes()
    {
        // Two crisp ones within 40 ms: their median.
        Assert.Equal((110.0, 2), AutoSync.Settle([(100, 12), (120, 10), (400, 3)]));
        // Crisp ones too far apart, and no group: nothing.
        Assert.Null(AutoSync.Settle([(100, 12), (200, 10)]).Latency);
        // Two faint ones within 5 ms aren't enough; a third is.
        Assert.Null(AutoSync.Settle([(100, 6), (103, 6)]).Latency);
        Assert.Equal(103, AutoSync.Settle([(100, 6), (103, 6), (104, 6)]).Latency);
        // Two within 5 ms, one of them crisp, are.
        Assert.Equal(101.5, AutoSync.Settle([(100, 6), (103, 10)]).Latency);
    }

    [Fact]
    public void DelaysLineUpToTheSlowestOrTheFixedDevice()
    {
        Measurement[] measured = [new("a", 100, 3), new("b", 180, 3), new("c", null, 0), new("d", 2500, 3)];
        var (changes, negatives) = AutoSync.Delays(measured.Take(3));
        Assert.Equal(80, changes["a"]);
        Assert.Equal(0, changes["b"]);
        Assert.False(changes.ContainsKey("c"));
        Assert.Empty(negatives);

        (changes, negatives) = AutoSync.Delays(measured.Take(3), fixedId: "a");
        Assert.Equal(0, changes["b"]);
        Assert.Equal(80, negatives["b"]);

        // No delay goes past 2000 ms.
        (changes, _) = AutoSync.Delays(measured);
        Assert.Equal(2000, changes["a"]);
    }
}
