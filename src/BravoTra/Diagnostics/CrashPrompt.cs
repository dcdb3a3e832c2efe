namespace BravoTra.Diagnostics;

/// <summary>What the crash prompt is shown for.</summary>
public enum CrashPromptMode
{
    Crash, Pending, SendLogs, CrashAlreadySent
}

/// <summary>How sending the logs ended.</summary>
public enum SendLogsOutcome
{
    /// <summary>
    /// Canceled is the zero member, so an unset value reads as canceled.
    /// </summary>
    Canceled, Sent, Failed
}
