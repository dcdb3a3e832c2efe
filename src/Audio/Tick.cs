namespace SpeakerSync.Audio;

/// <summary>
/// The synchronization token: a 6 ms Hann-windowed 1500 Hz burst.
/// </summary>
public static class Tick
{
    const double Frequency = 1500, LengthSeconds = 0.006;
    const float Loudness = 0.5f;

    /// <summary>
    /// At 48000 Hz this gives 288 frames.
    /// </summary>
    public static int Frames(int sampleRate) => (int)(sampleRate * LengthSeconds);

    /// <summary>Number of ticks in the identification signal.</summary>
    public const int IdentifyCount = 3;
    const double IdentifySpacingSeconds = 0.25;

    /// <summary>
    /// The identification signal: three ticks a quarter second apart, returned as
    /// a buffer holding just those ticks and silence where they don't fall.
    /// </summary>
    public static float[] Identify(int sampleRate)
    {
        // At 48000 Hz, spacing is 12000 frames and the buffer holds 36000.
        int spacing = (int)(sampleRate * IdentifySpacingSeconds);
        var buf = new float[spacing * IdentifyCount];
        for (int k = 0; k < buf.Length; k++)
            buf[k] = Sample(k % spacing, sampleRate);
        return buf;
    }

    /// <summary>
    /// The token, point-sampled at frame <paramref name="n"/>; zero outside the burst.
    /// </summary>
    public static float Sample(int n, int sampleRate)
    {
        int frames = Frames(sampleRate);
        if (n < 0 || n >= frames) return 0;
        // Dividing by frames-1 puts the Hann window at zero on both the first and last frame.
        double window = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (frames - 1));
        return (float)(Loudness * window * Math.Sin(2 * Math.PI * Frequency * n / sampleRate));
    }
}
