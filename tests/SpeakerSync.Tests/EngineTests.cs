using NAudio.CoreAudioApi;
using SpeakerSync.Audio;
using SpeakerSync.Sync;

namespace SpeakerSync.Tests;

/// <summary>The engine as MainViewModel drives it, on the device stand-in.</summary>
public sealed class EngineTests : IDisposable
{
    readonly Engine engine = new();
    readonly Endpoint source, near, far;
    /// <summary>A chirp the other program plays on the source, from a frame the test picks.</summary>
    readonly float[] chirp = Chirp.Make(48000);
    long chirpAt = long.MaxValue;

    public EngineTests()
    {
        Endpoints.Clear();
        source = Endpoints.AddOutput("source");
        near = Endpoints.AddOutput("near");
        far = Endpoints.AddOutput("far");
        source.AppSound = frame => frame >= chirpAt && frame - chirpAt < chirp.Length ? chirp[frame - chirpAt] : 0;
        engine.SetEqualizer([0, 0, 0, 0, 0]);
        // Both delays outlast the 50 ms a render primes at its start, so both lines start alike; at
        // 0 the line jumps once and plays about 50 ms later than it started until its drift catches up.
        engine.SetSpeaker("near", true, 100, 1f);
        engine.SetSpeaker("far", true, 300, 1f);
        engine.Start("source");
    }

    public void Dispose()
    {
        engine.Dispose();
        Endpoints.Clear();
    }

    /// <summary>Plays the chirp on the source soon, and returns where each speaker played it, in frames.</summary>
    (long Near, long Far, Arrival NearHeard) PlayChirp()
    {
        Thread.Sleep(300);
        var from = source.FrameNow;
        chirpAt = from + 4800;
        Thread.Sleep(900);
        var nearHeard = Correlator.Find(near.Played(from, 48000), 0, 48000 - chirp.Length, chirp)!.Value;
        var farHeard = Correlator.Find(far.Played(from, 48000), 0, 48000 - chirp.Length, chirp)!.Value;
        return (from + nearHeard.Index, from + farHeard.Index, nearHeard);
    }

    [Fact]
    public void PlaysTheSourceOnEverySpeakerWithItsDelay()
    {
        var (nearAt, farAt, heard) = PlayChirp();
        Assert.True(heard.Clarity >= Correlator.MinClarity);
        Assert.True(nearAt > chirpAt);
        // 200 ms at 48000 Hz is 9600 frames; a few ms either way is 240 frames.
        Assert.InRange(farAt - nearAt, 9600 - 240, 9600 + 240);
        Assert.Equal(SpeakerStatus.Playing, engine.StateOf("near").Status);
        Assert.Equal(SpeakerStatus.IsSource, engine.StateOf("source").Status);
    }

    [Fact]
    public void VolumeAndEqualizerShapeWhatASpeakerPlays()
    {
        engine.SetSpeaker("near", true, 100, 0.5f);
        engine.SetEqualizer(null!, "far", [-12, -12, -12, -12, -12]);
        var (nearAt, farAt, _) = PlayChirp();
        // The chirp plays at 0.7: half of it on near, about a quarter of it (-12 dB) on far.
        Assert.InRange(near.Played(nearAt, chirp.Length).Max(), 0.3f, 0.4f);
        Assert.InRange(far.Played(farAt, chirp.Length).Max(), 0.1f, 0.25f);
    }

    /// <summary>How many ticks (bursts above 0.2, apart by more than 50 ms) were played.</summary>
    static int Ticks(float[] played)
    {
        int count = 0, last = -2400;
        for (int i = 0; i < played.Length; i++)
        {
            if (Math.Abs(played[i]) <= 0.2f)
                continue;
            if (i - last > 2400)
                count++;
            last = i;
        }
        return count;
    }

    [Fact]
    public void IdentifyTicksThreeTimesOnThatSpeakerAlone()
    {
        Thread.Sleep(200);
        var from = near.FrameNow;
        engine.Identify("near");
        Thread.Sleep(1200);
        Assert.Equal(Tick.IdentifyCount, Ticks(near.Played(from, 48000)));
        Assert.Equal(0, Ticks(far.Played(from, 48000)));
    }

    [Fact]
    public void TestTicksTickOnceASecond()
    {
        engine.TestTicks = true;
        Thread.Sleep(2300);
        Assert.Equal(2, Ticks(near.Played(near.FrameNow - 96000, 96000)));
    }

    [Fact]
    public void HushHissesOnTheNamedSpeakerAlone()
    {
        source.AppSound = frame => 0.5f * MathF.Sin(frame * 0.1f);
        engine.Hush = true;
        engine.HissOn("near");
        Thread.Sleep(500);
        Assert.InRange(near.Played(near.FrameNow - 4800, 4800).Max(), 0.001f, 0.02f);
        Assert.Equal(0, far.Played(far.FrameNow - 4800, 4800).Max());
        // The level meters still read the source as it plays.
        var recent = new float[4096];
        Assert.True(engine.ReadRecent(recent));
        Assert.InRange(recent.Max(), 0.45f, 0.55f);

        engine.Hush = false;
        Thread.Sleep(500);
        Assert.True(far.Played(far.FrameNow - 4800, 4800).Max() > 0.3f);
    }

    [Fact]
    public void ASpeakerThatGoesAwayComesBackByItself()
    {
        source.AppSound = frame => 0.5f * MathF.Sin(frame * 0.1f);
        Thread.Sleep(200);
        far.Unplug();
        Thread.Sleep(200);
        engine.Maintain();
        Assert.Equal(SpeakerStatus.NotConnected, engine.StateOf("far").Status);

        far.Plug();
        engine.Maintain();
        Assert.Equal(SpeakerStatus.Playing, engine.StateOf("far").Status);
        // Far has its 200 ms delay to play out first.
        Thread.Sleep(600);
        Assert.True(far.Played(far.FrameNow - 4800, 4800).Max() > 0.3f);
    }

    [Fact]
    public void ASourceThatGoesAwayIsAProblem()
    {
        Assert.Null(engine.SourceProblem);
        source.Unplug();
        Thread.Sleep(200);
        engine.Maintain();
        Assert.NotNull(engine.SourceProblem);
        Assert.Equal(SpeakerStatus.Off, engine.StateOf("near").Status);
    }
}
