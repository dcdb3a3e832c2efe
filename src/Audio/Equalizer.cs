using System.Numerics;

namespace SpeakerSync.Audio;

/// <summary>
/// A five-band graphic equalizer sitting on the speaker render stream.
///
/// Each band is a biquad and the cascade is their product. The lowest band is a
/// low shelf, the highest a high shelf, and the three between are peaking filters.
///
/// When any band boosts, a soft limiter catches what would otherwise go past full
/// scale. With every gain back at zero the equalizer is skipped outright, so it
/// is an exact no-op.
///
/// Settings are applied with one volatile write, so the audio thread never
/// locks. Filter memory is per channel.
/// </summary>
public sealed class Equalizer
{
    /// <summary>Band centres in Hz.</summary>
    public static readonly int[] Frequencies = { 60, 250, 1000, 4000, 12000 };

    public const int MaxGainDb = 12;
    private const double PeakQ = 0.9;

    private readonly int channels, sampleRate;
    private volatile Biquad[]? bands;

    /// <summary>
    /// Whether any band is currently boosted. Only then does the limiter run.
    /// </summary>
    private volatile bool boosted;

    // Two delays per channel per band, transposed direct form II.
    private readonly float[] state;

    public Equalizer(int channels, int sampleRate)
    {
        this.channels = channels;
        this.sampleRate = sampleRate;
        state = new float[Frequencies.Length * channels * 2];
    }

    /// <param name="gainsDb">One gain per <see cref="Frequencies"/>.</param>
    public void SetGains(IReadOnlyList<float> gainsDb)
    {
        var b = new Biquad[Frequencies.Length];
        bool any = false, up = false;
        for (int k = 0; k < Frequencies.Length; k++)
        {
            // Missing entries count as 0 dB and extra entries are ignored. Values are clamped to
            // ±12 dB, so 20 becomes 12.
            float db = k < gainsDb.Count ? Math.Clamp(gainsDb[k], -MaxGainDb, MaxGainDb) : 0;
            any |= db != 0;
            up |= db > 0;
            b[k] = Design(k, db);
        }
        boosted = up;
        // A fresh array replaces the old one, so Process sees either the whole old set or the
        // whole new set, never a mix. Null means every gain is zero, and then Process leaves the
        // audio untouched.
        bands = any ? b : null;
    }

    /// <summary>
    /// Audio EQ cookbook. Interior bands are peaking with a Q of 0.9; the lowest
    /// band is a low shelf and the highest a high shelf, both with unit slope.
    /// </summary>
    private Biquad Design(int band, double db)
    {
        // The centre is kept below Nyquist.
        double A = Math.Pow(10, db / 40), w = 2 * Math.PI *
            Math.Min(Frequencies[band], sampleRate * 0.45) / sampleRate;
        double cos = Math.Cos(w), sin = Math.Sin(w);
        double b0, b1, b2, a0, a1, a2;
        if (band == 0 || band == Frequencies.Length - 1)
        {
            // With unit slope, the shelf's square-root term reduces to sqrt(2).
            double al = sin / 2 * Math.Sqrt(2);
            double beta = 2 * Math.Sqrt(A) * al;
            if (band == 0)
            {
                b0 = A * (A + 1 - (A - 1) * cos + beta);
                b1 = 2 * A * (A - 1 - (A + 1) * cos);
                b2 = A * (A + 1 - (A - 1) * cos - beta);
                a0 = A + 1 + (A - 1) * cos + beta;
                a1 = -2 * (A - 1 + (A + 1) * cos);
                a2 = A + 1 + (A - 1) * cos - beta;
            }
            else
            {
                b0 = A * (A + 1 + (A - 1) * cos + beta);
                b1 = -2 * A * (A - 1 + (A + 1) * cos);
                b2 = A * (A + 1 + (A - 1) * cos - beta);
                a0 = A + 1 - (A - 1) * cos + beta;
                a1 = 2 * (A - 1 - (A + 1) * cos);
                a2 = A + 1 - (A - 1) * cos - beta;
            }
        }
        else
        {
            // The peaking bandwidth term is sin(w)/(2Q), with Q fixed at 0.9.
            double al = sin / (2 * PeakQ);
            b0 = 1 + al * A; b1 = -2 * cos; b2 = 1 - al * A;
            a0 = 1 + al / A; a1 = -2 * cos; a2 = 1 - al / A;
        }
        // Every coefficient is divided by a0, so Process and ResponseDb can treat the leading
        // feedback coefficient as 1.
        return new Biquad(
            (float)(b0 / a0), (float)(b1 / a0), (float)(b2 / a0),
            (float)(a1 / a0), (float)(a2 / a0));
    }

    public void Process(Span<float> audio)
    {
        var b = bands;
        if (b is null)
            return;
        // Read once per block, so the limiter is either on or off for the whole block.
        bool limit = boosted;
        // Any samples past the last whole frame are left as they are.
        int frames = audio.Length / channels;
        for (int t = 0; t < frames; t++)
            for (int c = 0; c < channels; c++)
            {
                // Band 0's output becomes band 1's input in the same pass, so
                // the whole cascade costs one walk over the block, not five.
                float x = audio[t * channels + c];
                for (int k = 0; k < b.Length; k++)
                {
                    ref var p = ref b[k];
                    // Filter memory is laid out by band, then channel, then delay. For band 2,
                    // channel 1 of stereo: (2*2+1)*2 = 10.
                    int s = (k * channels + c) * 2;
                    // Transposed direct form II. The two delays feed the next sample, so state
                    // must persist across blocks.
                    float y = p.B0 * x + state[s];
                    state[s] = p.B1 * x - p.A1 * y + state[s + 1];
                    state[s + 1] = p.B2 * x - p.A2 * y;
                    x = y;
                }
                audio[t * channels + c] = limit ? Limit(x) : x;
            }
    }

    /// <summary>
    /// Identity up to 0.9. Above it the magnitude approaches full scale
    /// asymptotically, so a boosted peak is rounded off rather than clipped.
    /// </summary>
    private static float Limit(float x)
    {
        float a = Math.Abs(x);
        if (a <= LimitFrom)
            return x;
        const float span = 1 - LimitFrom; // the approach is concave and never reaches full scale
        float over = a - LimitFrom;
        // Example values: 1.0 maps to 0.9 + 0.1*0.1/0.2 = 0.95, and 2.0 maps to about 0.992.
        return Math.Sign(x) * (LimitFrom + span * over / (over + span));
    }

    const float LimitFrom = 0.9f;

    /// <summary>
    /// Magnitude response in dB at one frequency, evaluated from the same
    /// coefficients that <see cref="Process"/> uses.
    /// </summary>
    public double ResponseDb(double hz)
    {
        var b = bands;
        // This reports 0 dB when the equalizer is skipped, matching its no-op.
        if (b is null)
            return 0;
        // Unlike Design, hz is not capped below Nyquist.
        double w = 2 * Math.PI * hz / sampleRate;
        var z = Complex.FromPolarCoordinates(1, -w);
        var z2 = z * z;
        var sum = Complex.One;
        foreach (var f in b)
            sum *= (f.B0 + f.B1 * z + f.B2 * z2) / (1 + f.A1 * z + f.A2 * z2);
        return 20 * Math.Log10(sum.Magnitude);
    }

    private readonly record struct Biquad(float B0, float B1, float B2, float A1, float A2);
}
