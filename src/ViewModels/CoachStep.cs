namespace SpeakerSync.ViewModels;

/// <summary>
/// The steps the coach panel walks the user through, in order.
/// </summary>
public enum CoachStep
{
    /// <summary>Choose the speakers.</summary>
    Speakers,
    /// <summary>Turn the speakers on.</summary>
    TurnOn,
    /// <summary>Synchronize the speakers.</summary>
    Sync,
    /// <summary>Done.</summary>
    Done
}
