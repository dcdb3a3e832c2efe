/*
 * Checks the audio pieces one at a time on fixed input: the delay line's timing, resync fade and
 * volume easing, the five-band equalizer's gains and limiter, the split of a device name into
 * device and driver, and the correlator finding a chirp in noise.
 */
using SpeakerSync.Audio;
using SpeakerSync.Sync;

namespace SpeakerSync.Tests;

public sealed class DelayLineTests
{
    // At 1000 Hz a frame is a millisecond: a 100 ms delay plus the 40 ms margin is 140 frames.
    static float[] Ramp(int from, int count) => Enumerable.Range(from, count).Select(i => (float)i).ToArray();

    [Fact]
    public void PlaysWhatWasWrittenAfterItsDelay()
    {
        var line = new DelayLine(1, 1000, 100);
        line.Write(Ramp(0, 300));
        var output = new float[10];
        line.Read(output);
        // Reading starts 140 frames behind the newest write, so 300 − 140 = 160.
        Assert.Equal(Ramp(160, 10), output);
    }

    [Fact]
    public void PlaysSilenceUntilEnoughIsWritten()
    {
        var line = new DelayLine(1, 1000, 100);
        line.Write(Ramp(1, 50));
        var output = new float[10];
        line.Read(output);
        // Fifty frames are fewer than the 140 the delay needs, so nothing plays yet.
        Assert.All(output, sample => Assert.Equal(0, sample));
    }

    [Fact]
    public void ANewDelayFadesOutJumpsAndFadesIn()
    {
        var line = new DelayLine(1, 1000, 100);
        line.Write(Ramp(0, 300));
        line.Read(new float[10]);
        line.SetDelay(0);
        var output = new float[20];
        line.Read(output);
        Assert.Equal(1, line.Resyncs);
        // Five frames fade out; the fifth lands on the new target, 40 frames behind the writes.
        Assert.Equal(260 * 0.2f, output[4], 3);
        Assert.Equal(0, output[5]);
        // After the jump, reading resumes at 261 with the fade-in starting from 0; by index 19 it
        // is at full level, and 261 + 14 = 275.
        Assert.Equal(275, output[19]);
    }

    [Fact]
    public void VolumeEasesToItsLevel()
    {
        var line = new DelayLine(1, 1000, 0);
        line.SetVolume(0.5f);
        var output = new float[10];
        // Three hundred blocks of ten frames are three seconds at 1000 Hz, which gives the volume
        // time to settle.
        for (int block = 0; block < 300; block++)
        {
            line.Write(Enumerable.Repeat(1f, 10).ToArray());
            line.Read(output);
        }
        Assert.InRange(output[^1], 0.49f, 0.51f);
    }
}

public sealed class EqualizerTests
{
    static float[] Tone(double hz, float level, int count = 4800) =>
        Enumerable.Range(0, count).Select(i => level * (float)Math.Sin(2 * Math.PI * hz * i / 48000)).ToArray();

    [Fact]
    public void FlatLeavesTheSoundUntouched()
    {
        var equalizer = new Equalizer(1, 48000);
        equalizer.SetGains([0, 0, 0, 0, 0]);
        var sound = Tone(1000, 0.5f);
        var processed = sound.ToArray();
        equalizer.Process(processed);
        // With every gain at 0 dB, the samples must come out exactly the same.
        Assert.Equal(sound, processed);
    }

    [Fact]
    public void ABoostShowsAtItsBand()
    {
        var equalizer = new Equalizer(1, 48000);
        equalizer.SetGains([0, 0, 6, 0, 0]);
        // 1000 Hz sits in the third band and takes its full 6 dB, while 60 Hz stays within half a
        // decibel.
        Assert.Equal(6, equalizer.ResponseDb(1000), 0.1);
        Assert.InRange(equalizer.ResponseDb(60), -0.5, 0.5);
    }

    [Fact]
    public void TheLimiterKeepsBoostedPeaksUnderFullScale()
    {
        var equalizer = new Equalizer(2, 48000);
        equalizer.SetGains([12, 12, 12, 12, 12]);
        var sound = Tone(1000, 0.9f, 9600);
        equalizer.Process(sound);
        Assert.All(sound, sample => Assert.True(Math.Abs(sample) < 1));
        // A 12 dB boost would lift the 0.9 tone to about 3.6, so the limiter must hold it under 1
        // without leaving it below its input peak.
        Assert.True(sound.Max() > 0.9f);
    }
}

public sealed class DeviceNameTests
{
    [Theory]
    [InlineData("Speakers (USB Audio) #2", "USB Audio #2", "Speakers")]
    [InlineData("Headset Earphone (Jabra Link 380)", "Jabra Link 380", "Headset Earphone")]
    [InlineData("JBL Flip 4 (2- Bluetooth Audio)", "JBL Flip 4", "Bluetooth Audio")]
    [InlineData("LG TV #3", "LG TV #3", "")]
    public void SplitsTheDeviceFromTheDriver(string name, string device, string driver) =>
        Assert.Equal((device, driver), DeviceName.Split(name));
}

public sealed class CorrelatorTests
{
    [Fact]
    public void FindsAChirpUnderNoise()
    {
        var chirp = Chirp.Make(48000);
        var random = new Random(7);
        var recording = new float[48000];
        for (int i = 0; i < recording.Length; i++)
            recording[i] = (float)(random.NextDouble() - 0.5) * 0.2f;
        for (int i = 0; i < chirp.Length; i++)
            recording[10000 + i] += 0.3f * chirp[i];

        var arrival = Correlator.Find(recording, 2000, 20000, chirp)!.Value;
        Assert.InRange(arrival.Index, 9998, 10002);
        Assert.True(arrival.Clarity >= Correlator.MinClarity);
    }

    [Fact]
    public void SilenceHasNoClarity() =>
        Assert.Equal(0, Correlator.Find(new float[48000], 0, 20000, Chirp.Make(48000))!.Value.Clarity);
}
