using System.Diagnostics;

namespace SpeakerSync.Audio;

/// <summary>
/// The performance counter in 100 ns units: the scale of the qpcPosition that WASAPI gives every
/// capture packet, so a moment taken here can be placed in a recording.
/// </summary>
public static class Clock
{
    /// <summary>
    /// Now, in 100 ns units. With a 10 MHz counter a timestamp is already that; with a 1 GHz one,
    /// 1 500 000 000 ticks give 15 000 000.
    /// </summary>
    public static long Now => (long)((Int128)Stopwatch.GetTimestamp() * 10_000_000 / Stopwatch.Frequency);
}
