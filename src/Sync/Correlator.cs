using System.Numerics;

namespace SpeakerSync.Sync;

/// <summary>
/// Index is a position in the whole recording. Clarity is the correlation peak over its RMS.
/// </summary>
public readonly record struct Arrival(int Index, double Clarity);

/// <summary>
/// Finds a sound in a recording by cross-correlating the whole search range
/// in one pass - a match filter, done with an FFT. Clarity divides the
/// correlation's peak by its RMS level, so levels come out comparable across
/// recordings.
/// </summary>
public static class Correlator
{
    /// <summary>A clearly heard arrival reaches at least this clarity.</summary>
    public const double MinClarity = 9;

    /// <summary>A faintly heard arrival that still counts as a measurement
    /// reaches at least this clarity.</summary>
    public const double FaintClarity = 5;

    /// <summary>The arrival is the first correlation at least this share of
    /// the maximum, refined to the local peak right after it - a later echo
    /// can be louder than the direct sound.</summary>
    private const double FirstPeakShare = 0.5;

    /// <param name="recording">Everything the microphone heard, at its own rate.</param>
    /// <param name="from">Where the search starts - the device's chirp can't
    /// come before this point.</param>
    /// <param name="length">How far past <paramref name="from"/> to search.</param>
    /// <param name="sound">The wanted sound.</param>
    public static Arrival? Find(float[] recording, int from, int length, float[] sound)
    {
        from = Math.Max(0, from);
        // The last lag searched still leaves room for the whole sound inside the recording.
        length = Math.Min(length, recording.Length - sound.Length - from);
        if (length <= 0) return null;

        // A power of two for the radix-2 FFT, at least length + sound length so the circular
        // correlation never wraps into the searched lags.
        var size = 1;
        while (size < length + sound.Length) size <<= 1;
        var signal = new Complex[size];
        var template = new Complex[size];
        for (var i = 0; i < length + sound.Length - 1 && from + i < recording.Length; i++)
            signal[i] = recording[from + i];
        for (var i = 0; i < sound.Length; i++)
            template[i] = sound[i];

        Fft(signal, false);
        Fft(template, false);
        // Multiplying by the conjugate gives correlation rather than convolution.
        for (var i = 0; i < size; i++) signal[i] *= Complex.Conjugate(template[i]);
        Fft(signal, true);

        // correlation[i] pairs recording[from + i] with sound[0].
        var correlation = new double[length];
        var max = 0.0;
        double sumOfSquares = 0;
        for (var i = 0; i < length; i++)
        {
            // The absolute value lets a phase-inverted chirp still match.
            correlation[i] = Math.Abs(signal[i].Real);
            max = Math.Max(max, correlation[i]);
            sumOfSquares += correlation[i] * correlation[i];
        }
        var level = Math.Sqrt(sumOfSquares / length);
        // Silence returns clarity 0, which fails both thresholds. Its index carries no meaning.
        if (max == 0 || level == 0) return new Arrival(0, 0);

        // Example: max 100 and an earlier direct sound at 60 picks the direct sound over a louder
        // echo.
        var first = Array.FindIndex(correlation, v => v >= max * FirstPeakShare);
        var peak = first;
        // E.g. 96 samples for a 19 200-sample chirp, never fewer than 8.
        var window = Math.Max(8, sound.Length / 200);
        for (var i = first; i < Math.Min(length, first + window); i++)
            if (correlation[i] > correlation[peak]) peak = i;
        return new Arrival(from + peak, max / level);
    }

    /// <summary>
    /// In place. n must be a power of two. The inverse also divides by n.
    /// </summary>
    internal static void Fft(Complex[] data, bool inverse)
    {
        var n = data.Length;
        // Bit-reversal reordering, needed before the iterative butterflies.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j) (data[i], data[j]) = (data[j], data[i]);
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var angle = 2 * Math.PI / len * (inverse ? 1 : -1);
            var wLen = new Complex(Math.Cos(angle), Math.Sin(angle));
            for (var i = 0; i < n; i += len)
            {
                var w = Complex.One;
                for (var j = 0; j < len / 2; j++)
                {
                    var u = data[i + j];
                    var v = data[i + j + len / 2] * w;
                    data[i + j] = u + v;
                    data[i + j + len / 2] = u - v;
                    w *= wLen;
                }
            }
        }
        if (inverse)
            for (var i = 0; i < n; i++) data[i] /= n;
    }
}
