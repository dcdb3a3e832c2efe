using System.Windows;

namespace BravoTra.Diagnostics;

/// <summary>
/// Asks whether to send a report to support, or says one was sent. ShowDialog is true when the
/// person chose Send.
/// </summary>
public partial class CrashPrompt : Window
{
    /// <param name="id">The number support gave the report, for <see cref="CrashPromptMode.CrashAlreadySent"/>.</param>
    public CrashPrompt(CrashPromptMode mode, int id = 0)
    {
        InitializeComponent();
        Message.Text = mode switch
        {
            CrashPromptMode.Crash => "SpeakerSync ran into a problem and has to close. Send a report to support, so it can be fixed? It holds the error and SpeakerSync's recent log, nothing else.",
            CrashPromptMode.Pending => "Last time, SpeakerSync closed because of a problem. Send the report to support now? It holds the error and SpeakerSync's log, nothing else.",
            CrashPromptMode.SendLogs => "Send SpeakerSync's recent log to support? You can add a note saying what happened (optional).",
            _ => $"SpeakerSync ran into a problem and has to close. A report went to support (report #{id}); we'll look into it.",
        };
        // The note is only for logs sent from Help; the "always send" box only for a crash as it happens.
        NoteBox.Visibility = mode == CrashPromptMode.SendLogs ? Visibility.Visible : Visibility.Collapsed;
        AlwaysBox.Visibility = mode == CrashPromptMode.Crash ? Visibility.Visible : Visibility.Collapsed;
        if (mode == CrashPromptMode.SendLogs)
            CloseButton.Content = "Cancel";
        if (mode == CrashPromptMode.CrashAlreadySent)
        {
            SendButton.Visibility = Visibility.Collapsed;
            CloseButton.Content = "Close";
        }
    }

    /// <summary>The person's note, or null when there is none.</summary>
    public string? Note => string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

    /// <summary>Whether the person ticked "Always send".</summary>
    public bool AlwaysSend => AlwaysBox.IsChecked == true;

    private void SendClicked(object sender, RoutedEventArgs e) => DialogResult = true;
}
