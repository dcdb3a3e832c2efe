namespace SpeakerSync.ViewModels;

/// <summary>
/// The first-run walkthrough.
/// </summary>
public sealed class Coach
{
    /// <summary>How long to watch for a second speaker before deciding there is only one.</summary>
    public const double OneSpeakerSeconds = 8.0;

    /// <summary>How long a sync waits for a tone that cannot arrive.</summary>
    public const double NoMicrophoneSeconds = 10.0;

    /// <summary>
    /// Seconds spent in the current step, reset whenever the step changes.
    /// </summary>
    private double inStep;

    public CoachStep Step { get; private set; }

    public bool Finished => Step == CoachStep.Done;

    /// <summary>
    /// Advances on what actually happened, so the coach cannot get ahead of
    /// the user. Returns whether the step changed.
    /// </summary>
    public bool Update(double seconds, int ticked, bool on, bool syncStarted, bool hasMicrophone)
    {
        // Done is final, so after Skip every update does nothing.
        if (Finished) return false;

        inStep += seconds;

        // With no tick at all, Speakers never advances on time alone.
        CoachStep next = Step switch
        {
            // Two is clear on its own. With one, wait a while before
            // concluding there is only one.
            CoachStep.Speakers => ticked >= 2 || (ticked == 1 && inStep >= OneSpeakerSeconds)
                ? CoachStep.TurnOn
                : Step,
            CoachStep.TurnOn => on ? CoachStep.Sync : Step,
            CoachStep.Sync => syncStarted || (!hasMicrophone && inStep >= NoMicrophoneSeconds)
                ? CoachStep.Done
                : Step,
            _ => Step,
        };

        if (next == Step) return false;

        // The recheck below can advance again, but only forward, so it ends at Done.
        Step = next;
        // Timeouts in the new step count from its start.
        inStep = 0;

        // A step can be satisfied by something that happened before it began,
        // such as a tick already showing. Do not wait for it to be repeated.
        Update(0, ticked, on, syncStarted, hasMicrophone);
        return true;
    }

    /// <summary>For someone who already knows what they are doing.</summary>
    public void Skip() => Step = CoachStep.Done;
}
