namespace SpeakerSync.ViewModels;

/// <summary>
/// Decides which Windows output device to remember, and whether to go back
/// to it. Each method returns null when there is nothing to go back to.
/// </summary>
public static class WindowsSoundReturn
{
    /// <summary>
    /// The first device remembered is kept, so later calls never replace it.
    /// </summary>
    public static string? Remember(string? remembered, string? windowsNow) => remembered ?? windowsNow;

    /// <summary>
    /// Goes back only while Windows still uses the device listened to, and only if that differs
    /// from the remembered one.
    /// </summary>
    public static string? GoBackTo(string? remembered, string? windowsNow, string listenedTo)
        => remembered != null && windowsNow != null && windowsNow == listenedTo && remembered != windowsNow ? remembered : null;

    public static string? AtStart(string? remembered, bool wasOn) => wasOn ? remembered : null;
}
