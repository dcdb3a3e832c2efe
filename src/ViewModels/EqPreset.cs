namespace SpeakerSync.ViewModels;

/// <summary>A named set of band gains, in dB.</summary>
public sealed record EqPreset(string Name, int[] Gains)
{
    /// <summary>
    /// Lists and combo boxes bound to presets show the name.
    /// </summary>
    public override string ToString() => Name;
}
