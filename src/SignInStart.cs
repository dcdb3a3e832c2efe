using Microsoft.Win32;

namespace SpeakerSync;

/// <summary>
/// Whether SpeakerSync opens when the person signs in to Windows: the app's value under the Run key,
/// and Windows' own switch for it, which its Settings and Task Manager turn off.
/// </summary>
public static class SignInStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Name = "SpeakerSync";

    /// <summary>The entry is there and Windows hasn't switched it off.</summary>
    public static bool IsOn
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(Name) is string && !BlockedByUser;
        }
    }

    /// <summary>Windows has the entry switched off: an odd first byte, such as 03, is off; 02 is on.</summary>
    public static bool BlockedByUser
    {
        get
        {
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            return approved?.GetValue(Name) is byte[] { Length: > 0 } state && (state[0] & 1) == 1;
        }
    }

    /// <summary>Adds or removes the entry; Windows' own switch is left to the person.</summary>
    public static void Set(bool on)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on)
            run.SetValue(Name, $"\"{Environment.ProcessPath}\"");
        else
            run.DeleteValue(Name, false);
    }
}
