namespace SpeakerSync.Sync;

/// <summary>
/// The measurement sound: an exponential sine sweep from 700 Hz to 5 kHz,
/// played at a fixed level.
/// </summary>
public static class Chirp
{
    private const double StartHz = 700;
    private const double EndHz = 5000;
    private const double LengthSeconds = 0.4;
    // The length of the fade at either end of the sweep.
    private const double EdgeSeconds = 0.005;
    // Fixed, not tied to any volume setting.
    private const float Loudness = 0.7f;

    /// <summary>
    /// Both ends taper in as well as out, so the sweep's start and end don't
    /// make a click of their own.
    /// </summary>
    public static float[] Make(int sampleRate)
    {
        // E.g. 19 200 samples at 48 kHz. The edge is 240.
        var count = (int)(sampleRate * LengthSeconds);
        var edge = (int)(sampleRate * EdgeSeconds);
        var samples = new float[count];
        // The frequency is 700·e^(rate·t), reaching 5 kHz at 0.4 s. The phase is its integral.
        var rate = Math.Log(EndHz / StartHz) / LengthSeconds;
        for (var i = 0; i < count; i++)
        {
            var t = i / (double)sampleRate;
            var phase = 2 * Math.PI * StartHz * (Math.Exp(rate * t) - 1) / rate;
            // Ramps linearly from 0 over the first and last edge samples.
            var edging = Math.Min(1.0, (double)Math.Min(i, count - 1 - i) / edge);
            samples[i] = (float)(Loudness * edging * Math.Sin(phase));
        }
        return samples;
    }
}
