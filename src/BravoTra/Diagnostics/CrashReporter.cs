using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace BravoTra.Diagnostics;

/// <summary>
/// Crash reports: catches what nothing else caught, keeps it as a pending report, and sends it to
/// support when the person says so or has chosen to always send; also sends the logs from Help.
/// </summary>
public static class CrashReporter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string supportUrl = "";
    private static int crashed;

    private static string AutoSendFile => Path.Combine(AppLog.BaseFolder, "crash-autosend.txt");
    private static string PendingFile => Path.Combine(AppLog.BaseFolder, "crash-pending.json");

    /// <summary>Whether reports are sent without asking, kept across runs; null, never chosen, counts as off.</summary>
    public static bool? AutoSend
    {
        get
        {
            try { return File.Exists(AutoSendFile) ? bool.Parse(File.ReadAllText(AutoSendFile).Trim()) : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { return null; }
        }
        set
        {
            try
            {
                Directory.CreateDirectory(AppLog.BaseFolder);
                File.WriteAllText(AutoSendFile, value?.ToString() ?? "");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Warn("Couldn't keep the crash report choice", ex); }
        }
    }

    /// <summary>
    /// Catches unhandled exceptions from here on, and offers a report still pending from the last run.
    /// Call it first thing, once the application exists.
    /// </summary>
    /// <param name="supportUrl">Where reports are sent, such as https://vendor.example/speakersync/support.</param>
    public static void Install(string supportUrl)
    {
        CrashReporter.supportUrl = supportUrl;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Crashed(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()), "An unhandled exception");
        // Nothing closes over a task's unobserved exception, such as a licence check that fails after start-up has
        // stopped waiting for it, so it is handled rather than reported as a crash.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            e.SetObserved();
            Handled(e.Exception, "A task's unobserved exception");
        };
        Application.Current.DispatcherUnhandledException += (_, e) =>
        {
            // The window's thread is left in an unknown state, so SpeakerSync closes once the report is dealt with.
            e.Handled = true;
            Crashed(e.Exception, "An unhandled exception on the window's thread");
            Application.Current.Shutdown();
        };
        OfferPending();
    }

    /// <summary>An error that was caught and dealt with: logged, and sent as a report when reports go without asking.</summary>
    public static void Handled(Exception error, string what)
    {
        AppLog.Error(what, error);
        if (AutoSend == true)
            _ = UploadAsync(new Report(what, error + Environment.NewLine + Environment.NewLine + AppLog.Tail(), null));
    }

    /// <summary>Help's "Send logs to support": the prompt confirms and takes a note, then the recent log is sent.</summary>
    public static async Task<(SendLogsOutcome Outcome, int Id)> SendLogsAsync()
    {
        var prompt = new CrashPrompt(CrashPromptMode.SendLogs) { Owner = Application.Current?.MainWindow };
        if (prompt.ShowDialog() != true)
            return (SendLogsOutcome.Canceled, 0);
        var id = await UploadAsync(new Report("Logs sent from Help", AppLog.Tail(), prompt.Note));
        return id is { } sent ? (SendLogsOutcome.Sent, sent) : (SendLogsOutcome.Failed, 0);
    }

    private static void Crashed(Exception error, string what)
    {
        // Only the first crash is reported; what follows from it would repeat it.
        if (Interlocked.Exchange(ref crashed, 1) == 1)
            return;
        AppLog.Error("SpeakerSync crashed: " + what, error);
        var report = new Report(what, error + Environment.NewLine + Environment.NewLine + AppLog.Tail(), null);
        Keep(report);
        OnWindowThread(() =>
        {
            if (AutoSend == true)
            {
                // Sent at once; one that fails stays pending and is offered at the next start.
                if (Send(report) is { } id)
                    new CrashPrompt(CrashPromptMode.CrashAlreadySent, id).ShowDialog();
                return;
            }
            var prompt = new CrashPrompt(CrashPromptMode.Crash);
            if (prompt.ShowDialog() != true)
            {
                Forget();
                return;
            }
            if (prompt.AlwaysSend)
                AutoSend = true;
            Send(report);
        });
    }

    /// <summary>A report left from a crash in an earlier run: sent when reports go without asking, offered otherwise.</summary>
    private static void OfferPending()
    {
        Report? report;
        try { report = File.Exists(PendingFile) ? JsonSerializer.Deserialize<Report>(File.ReadAllText(PendingFile)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { report = null; }
        if (report is null)
            return;
        if (AutoSend != true && new CrashPrompt(CrashPromptMode.Pending).ShowDialog() != true)
        {
            Forget();
            return;
        }
        _ = Task.Run(() => Send(report));
    }

    /// <summary>Uploads a pending report and forgets it once support has it; the report's number, or null.</summary>
    private static int? Send(Report report)
    {
        var id = Task.Run(() => UploadAsync(report)).Result;
        if (id is not null)
            Forget();
        return id;
    }

    private static void Keep(Report report)
    {
        try
        {
            Directory.CreateDirectory(AppLog.BaseFolder);
            File.WriteAllText(PendingFile, JsonSerializer.Serialize(report));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Warn("Couldn't keep the crash report", ex); }
    }

    private static void Forget()
    {
        try { File.Delete(PendingFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Warn("Couldn't drop the crash report", ex); }
    }

    /// <summary>Sends a report to support; the number support gives it, or null when it couldn't be sent.</summary>
    private static async Task<int?> UploadAsync(Report report)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(supportUrl, report);
            response.EnsureSuccessStatusCode();
            var answer = await response.Content.ReadFromJsonAsync<Answer>();
            AppLog.Info($"Sent a report to support (#{answer?.Id})");
            return answer?.Id;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or InvalidOperationException)
        {
            AppLog.Warn("Couldn't send a report to support", ex);
            return null;
        }
    }

    /// <summary>Runs on the window's thread, waiting for it; where the window's thread has ended, the report stays pending.</summary>
    private static void OnWindowThread(Action action)
    {
        try
        {
            if (Application.Current?.Dispatcher is { HasShutdownStarted: false } dispatcher)
                dispatcher.Invoke(action);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
        {
            AppLog.Warn("Couldn't show the crash prompt", ex);
        }
    }

    /// <summary>A report: what happened, the log, and the person's note.</summary>
    private sealed record Report(string What, string Log, string? Note);

    private sealed record Answer(int Id);
}
