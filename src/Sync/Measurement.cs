namespace SpeakerSync.Sync;

/// <summary>
/// One speaker and what it did in a measurement.
/// </summary>
/// <param name="Id">the speaker's identifier</param>
/// <param name="LatencyMs">measured milliseconds, or null if it was not heard</param>
/// <param name="Heard">how many pulses this speaker was picked out of</param>
public sealed record Measurement(
    string Id,
    double? LatencyMs,
    int Heard)
{
    /// <summary>Whether a latency was settled on.</summary>
    public bool Settled => LatencyMs.HasValue;
}
