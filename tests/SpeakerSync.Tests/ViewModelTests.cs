/*
 * Checks view-model logic with no window: the coach's steps driven by elapsed seconds, ticked
 * speakers, on, syncing and microphone state; which device Windows sound goes back to; and the
 * equalizer view's presets, announcements and level bars.
 */
using SpeakerSync.ViewModels;

namespace SpeakerSync.Tests;

public sealed class CoachTests
{
    [Fact]
    public void StepsAdvanceOnWhatHappened()
    {
        var coach = new Coach();
        // Sixty seconds with no speaker ticked leave the first step, while two ticked speakers
        // pass it at once.
        Assert.False(coach.Update(60, 0, false, false, true));
        Assert.True(coach.Update(0, 2, false, false, true));
        Assert.Equal(CoachStep.TurnOn, coach.Step);
        // Already on and already syncing: the later steps are met at once.
        Assert.True(coach.Update(0, 2, true, true, true));
        Assert.True(coach.Finished);
    }

    [Fact]
    public void OneTickedSpeakerWaitsEightSeconds()
    {
        var coach = new Coach();
        Assert.False(coach.Update(7.9, 1, false, false, true));
        // 7.9 s and then 0.2 s make 8.1 s, which is past the eight-second wait.
        Assert.True(coach.Update(0.2, 1, false, false, true));
        Assert.Equal(CoachStep.TurnOn, coach.Step);
    }

    [Fact]
    public void WithoutAMicrophoneTheLessonEndsAfterTenSeconds()
    {
        var coach = new Coach();
        coach.Update(0, 2, true, false, false);
        Assert.Equal(CoachStep.Sync, coach.Step);
        Assert.False(coach.Update(9.9, 2, true, false, false));
        // At the Sync step, 9.9 s plus 0.2 s make 10.1 s, just past ten seconds.
        Assert.True(coach.Update(0.2, 2, true, false, false));
        Assert.True(coach.Finished);
    }
}

public sealed class WindowsSoundReturnTests
{
    [Fact]
    public void RemembersTheFirstDeviceAndGoesBackOnlyFromTheSource()
    {
        // Remember keeps the first device it saw, and GoBackTo returns it only while Windows is on
        // the source and that device isn't the source itself.
        Assert.Equal("speakers", WindowsSoundReturn.Remember(null, "speakers"));
        Assert.Equal("speakers", WindowsSoundReturn.Remember("speakers", "source"));
        Assert.Equal("speakers", WindowsSoundReturn.GoBackTo("speakers", "source", "source"));
        // Windows moved elsewhere meanwhile, or was there all along: nothing to go back to.
        Assert.Null(WindowsSoundReturn.GoBackTo("speakers", "headset", "source"));
        Assert.Null(WindowsSoundReturn.GoBackTo("source", "source", "source"));
        Assert.Null(WindowsSoundReturn.AtStart("speakers", false));
        // AtStart returns the remembered device only when its flag is true.
        Assert.Equal("speakers", WindowsSoundReturn.AtStart("speakers", true));
    }
}

public sealed class EqualizerViewModelTests
{
    [Fact]
    public void PresetsAnnounceTheirGainsAndOtherBandsShowCustom()
    {
        var equalizer = new EqualizerViewModel();
        var announced = new List<int[]>();
        equalizer.Changed += announced.Add;

        equalizer.Preset = EqualizerViewModel.Presets.First(p => p.Name == "More bass");
        // More bass is +6 and +3 dB on the two lowest bands.
        Assert.Equal([6, 3, 0, 0, 0], announced.Single());

        equalizer.Bands[4].Gain = 2;
        Assert.Equal("Custom", equalizer.Summary);
        Assert.Equal(2, announced.Count);

        equalizer.Load([0, 0, 0, 3, 6]);
        Assert.Equal("More treble", equalizer.Summary);
        // Loading gains that match a preset shows the preset's name but announces nothing.
        Assert.Equal(2, announced.Count);
    }

    [Fact]
    public void AToneReadsLoudestInItsBandAndTheBarsFallAfterIt()
    {
        var equalizer = new EqualizerViewModel();
        var tone = Enumerable.Range(0, 2048).Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * 1000 * i / 48000)).ToArray();
        // A 1 kHz tone falls in the third band, so that band must read loudest and near the top.
        equalizer.ShowLevels(BandMeter.BandLevels(tone, 48000, Audio.Equalizer.Frequencies), 0.033);
        var mids = equalizer.Bands[2];
        Assert.Equal(mids.Level, equalizer.Bands.Max(b => b.Level));
        Assert.True(mids.Level > 0.8);

        var silence = BandMeter.BandLevels(new float[2048], 48000, Audio.Equalizer.Frequencies);
        Assert.All(silence, level => Assert.Equal(BandMeter.FloorDb, level));
        var was = mids.Level;
        equalizer.ShowLevels(silence, 0.2);
        // After 0.2 s of silence, the bar has dropped by at least 0.1 but not to the bottom.
        Assert.InRange(mids.Level, 0.01, was - 0.1);
        // The peak holds a moment before it falls too.
        Assert.Equal(was, mids.Peak);
        equalizer.ShowLevels(silence, 1);
        // A further second lets the held peak fall too.
        Assert.True(mids.Peak < was);
    }
}
