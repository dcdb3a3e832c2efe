using System.Numerics;
using SpeakerSync.Sync;

namespace SpeakerSync.ViewModels;

/// <summary>
/// The meters under the equalizer's bands: each band's level in a block of sound, and bars that
/// rise at once and fall at a steady rate, with a peak mark that holds a moment before it falls.
/// </summary>
public sealed class BandMeter
{
    /// <summary>The quietest level shown; silence reads as this.</summary>
    public const double FloorDb = -120;

    /// <summary>The span a meter shows: -60 dBFS is empty, 0 dBFS is full.</summary>
    private const double RangeDb = 60;

    /// <summary>How much of the meter a bar or a falling peak drops each second.</summary>
    private const double FallPerSecond = 1.5;

    private const double PeakHoldSeconds = 1;

    private readonly double[] peakHeld;

    public BandMeter(int bands)
    {
        Bars = new double[bands];
        Peaks = new double[bands];
        peakHeld = new double[bands];
    }

    /// <summary>Each band's bar, 0..1.</summary>
    public double[] Bars { get; }

    /// <summary>Each band's peak mark, 0..1.</summary>
    public double[] Peaks { get; }

    /// <summary>
    /// Each band's level in dBFS, a full-scale sine reading 0. A band reaches halfway, on a log
    /// scale, to its neighbours' centres; the first starts at 0 Hz and the last ends at Nyquist.
    /// </summary>
    /// <param name="samples">A power-of-two count of mono samples.</param>
    public static double[] BandLevels(float[] samples, int sampleRate, int[] frequencies)
    {
        var n = samples.Length;
        var spectrum = new Complex[n];
        double windowSquares = 0;
        for (var i = 0; i < n; i++)
        {
            // A Hann window keeps a loud band from leaking into its neighbours.
            var w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
            spectrum[i] = samples[i] * w;
            windowSquares += w * w;
        }
        Correlator.Fft(spectrum, false);

        var levels = new double[frequencies.Length];
        for (var band = 0; band < frequencies.Length; band++)
        {
            // The edges are the geometric means of neighbouring centres: 250 and 1000 Hz meet at 500 Hz.
            var low = band == 0 ? 0 : Math.Sqrt(frequencies[band - 1] * (double)frequencies[band]);
            var high = band == frequencies.Length - 1 ? sampleRate / 2.0 : Math.Sqrt(frequencies[band] * (double)frequencies[band + 1]);
            double power = 0;
            for (var bin = (int)Math.Ceiling(low * n / sampleRate); bin < n / 2 && bin * (double)sampleRate / n < high; bin++)
                power += spectrum[bin].Real * spectrum[bin].Real + spectrum[bin].Imaginary * spectrum[bin].Imaginary;
            // Twice the one-sided power over n and the window's energy is the band's mean square; a
            // full-scale sine's is 0.5, so doubling it reads 0 dB.
            var meanSquare = 2 * power / (n * windowSquares);
            levels[band] = meanSquare > 0 ? Math.Max(FloorDb, 10 * Math.Log10(2 * meanSquare)) : FloorDb;
        }
        return levels;
    }

    /// <summary>Moves the bars and peaks toward new levels, <paramref name="seconds"/> after the last update.</summary>
    public void Update(IReadOnlyList<double> levelsDb, double seconds)
    {
        var fall = FallPerSecond * seconds;
        for (var i = 0; i < Bars.Length; i++)
        {
            // -60 dB and below is empty, -30 dB half full.
            var level = i < levelsDb.Count ? Math.Clamp(1 + levelsDb[i] / RangeDb, 0, 1) : 0;
            Bars[i] = Math.Max(level, Bars[i] - fall);
            peakHeld[i] += seconds;
            if (Bars[i] >= Peaks[i])
            {
                Peaks[i] = Bars[i];
                peakHeld[i] = 0;
            }
            else if (peakHeld[i] > PeakHoldSeconds)
                Peaks[i] = Math.Max(Bars[i], Peaks[i] - fall);
        }
    }

    /// <summary>Empties every bar and peak.</summary>
    public void Reset()
    {
        Array.Clear(Bars);
        Array.Clear(Peaks);
        Array.Clear(peakHeld);
    }
}
