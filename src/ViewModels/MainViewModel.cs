/*
 * Backs the main window. One output device is the source that Windows plays to, and the engine
 * forwards its sound to the other outputs, the speakers, each with its own delay, volume and
 * equalizer. Dispatcher timers drive the work: a 2 s device poll rebuilds the source, speaker and
 * microphone lists, a 50 ms tick refreshes statuses and the summary, a 1 s tick counts trial time,
 * and a delayed saver writes the settings. Turning on starts the engine, moves Windows' output to
 * the source and may mute it, and turning off undoes both. The loading flag marks changes the code
 * makes itself, so change handlers don't treat them as user choices.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravoTra.Diagnostics;
using SpeakerSync.Audio;
using SpeakerSync.Licensing;
using SpeakerSync.Sync;

namespace SpeakerSync.ViewModels;

/// <summary>Everything the window does.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// 1000 / 20 = 50 ms, so ShowStates runs twenty times a second.
    /// </summary>
    private static readonly TimeSpan MeterInterval = TimeSpan.FromMilliseconds(1000.0 / 20);
    /// <summary>
    /// Each device poll also re-reads the source's mute state and the microphone list.
    /// </summary>
    private static readonly TimeSpan DeviceInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Save restarts this delay on every call, so the settings are written 600 ms after the last
    /// change.
    /// </summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Each lesson tick tells the coach that 0.25 s has passed.
    /// </summary>
    private static readonly TimeSpan LessonInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan TrialTick = TimeSpan.FromSeconds(1);

    /// <summary>
    /// This settings object receives every user choice, and SaveNow writes it to disk.
    /// </summary>
    private readonly Settings settings;
    private readonly Engine engine = new();
    private readonly DispatcherTimer meters;
    private readonly DispatcherTimer devices;
    private readonly DispatcherTimer saver;
    private readonly Services.UpdateCheck updates;
    /// <summary>
    /// True while the code fills lists or selections itself. SpeakerChanged,
    /// OnSelectedSourceChanged, OnSourceMutedChanged and OnSelectedMicrophoneChanged then skip
    /// saving, or skip acting as if the user chose. Every setter stores the old value and restores
    /// it afterwards, so nested calls keep the outer true.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Together with IsOn, this decides whether the level meter timer runs.
    /// </summary>
    private bool windowShown;

    /// <summary>
    /// Null whenever no lesson is running, and every lesson method returns early on null.
    /// </summary>
    private Coach? coach;
    private DispatcherTimer? lessonTimer;
    /// <summary>
    /// Set by LessonSawSync once a sync really begins, and reset when a new lesson starts.
    /// </summary>
    private bool lessonSyncStarted;

    /// <summary>
    /// The most seconds one trial tick may count, so a stalled dispatcher can't use up the trial in
    /// one go.
    /// </summary>
    private const double MostCountedSeconds = 5;
    /// <summary>
    /// With this many minutes left or fewer, the trial strip turns "Low".
    /// </summary>
    private const int TrialWarnMinutes = 2;
    private DispatcherTimer? trialTimer;
    /// <summary>
    /// True from the moment a turn-on is refused until the queued switch-back has run. During that
    /// time TrialRefuses swallows every IsOn change.
    /// </summary>
    private bool refusingOn;
    /// <summary>
    /// Measures the real time between trial ticks, because DispatcherTimer ticks can come late.
    /// </summary>
    private readonly Stopwatch trialWatch = new();

    /// <summary>
    /// The pause after hushing the engine and before the microphone starts recording.
    /// </summary>
    private const int SettleMs = 800;
    /// <summary>
    /// When SpeakerSync was just turned on, the sync polls every 250 ms for at most 5000 ms,
    /// waiting for a ticked speaker to play.
    /// </summary>
    private const int SwitchWaitMs = 5000;
    private const int SwitchPollMs = 250;
    private const int RefuseBlinkMs = 150;
    /// <summary>
    /// Non-null only while RunSync is measuring. StopSync and turning off cancel it.
    /// </summary>
    private CancellationTokenSource? syncing;
    /// <summary>
    /// Returned by QuietOtherApps. Disposing it ends the quieting, and that happens after a sync or
    /// in Dispose.
    /// </summary>
    private IDisposable? quietApps;

    /// <summary>
    /// Holds the connected outputs in the order Windows lists them. A selected source that has
    /// disconnected stays at the end as a copy marked not connected.
    /// </summary>
    public ObservableCollection<OutputDevice> Sources { get; } = [];
    /// <summary>
    /// Holds every output except the source, plus saved speakers Windows no longer lists. They are
    /// kept in the order set by Before: connected first, then by name.
    /// </summary>
    public ObservableCollection<SpeakerViewModel> Speakers { get; } = [];
    /// <summary>
    /// MainSpeakers and OtherSpeakers split Speakers by their Other flag. RefreshGroups rebuilds
    /// them on every meter tick.
    /// </summary>
    public ObservableCollection<SpeakerViewModel> MainSpeakers { get; } = [];
    public ObservableCollection<SpeakerViewModel> OtherSpeakers { get; } = [];
    public ObservableCollection<OutputDevice> Microphones { get; } = [];

    /// <summary>
    /// The order matters. The shared gains reach the engine first. The device lists fill under
    /// loading, so choosing the source isn't saved as a user choice. The trial is set up before the
    /// switch is turned on, so a spent trial can refuse it.
    /// </summary>
    public MainViewModel(Settings settings)
    {
        this.settings = settings;
        // All three timers call back on the dispatcher that created them, so their handlers run on
        // the UI thread, as the bound collections need.
        meters = new DispatcherTimer(MeterInterval, DispatcherPriority.Background, (_, _) => ShowStates(), Dispatcher.CurrentDispatcher);
        devices = new DispatcherTimer(DeviceInterval, DispatcherPriority.Background, (_, _) => RefreshDevices(), Dispatcher.CurrentDispatcher);
        saver = new DispatcherTimer(SaveDelay, DispatcherPriority.Background, (_, _) => SaveNow(), Dispatcher.CurrentDispatcher);

        // SharedEqualizerShown is false, so the saved shared gains load only if it ever returns
        // true. The engine gets the current shared gains either way.
        if (SharedEqualizerShown)
        {
            Equalizer.Load(settings.Equalizer);
        }
        // A gains array with null id and null speaker gains sets the shared equalizer. Apply uses
        // the other form to set one speaker's gains.
        engine.SetEqualizer([.. Equalizer.Gains.Select(g => (float)g)], null, null);
        Equalizer.Changed += SharedEqualizerChanged;

        updates = new Services.UpdateCheck(settings.CheckForUpdates, App.UpdateService);
        updates.Changed += ShowUpdate;
        // ShowUpdate is called once here so the footer has text before the check raises its first
        // Changed.
        ShowUpdate();
        updates.Start();

        // Under loading, the source selection below runs OnSelectedSourceChanged without
        // overwriting settings.SourceId and without taking over Windows' sound.
        loading = true;
        RefreshDevices();
        RefreshMicrophones();
        // The choice falls back in order: the saved source, then the device Windows plays to (read
        // by RefreshDevices just above), then the first device. With no outputs at all, the result
        // is null.
        SelectedSource = Sources.FirstOrDefault(s => s.Id == settings.SourceId)
            ?? Sources.FirstOrDefault(s => s.Id == WindowsOutputId)
            ?? Sources.FirstOrDefault();
        // A source id is recorded only when none was saved yet. A saved id whose device is missing
        // is kept.
        settings.SourceId ??= SelectedSource?.Id;
        // The return device is worked out from the saved one and the saved on state before
        // anything switches Windows' output.
        settings.ReturnToId = WindowsSoundReturn.AtStart(settings.ReturnToId, settings.On);
        loading = false;

        // Owned and the trial state must be known before IsOn is set, because OnIsOnChanged asks
        // TrialRefuses first.
        StartTrial();
        if (settings.On && SelectedSource is not null)
        {
            // This runs OnIsOnChanged, which starts the engine on the source and takes over
            // Windows' sound.
            IsOn = true;
        }
        meters.Start();
        devices.Start();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SharedEqualizerTitle))]
    public partial OutputDevice? SelectedSource { get; set; }

    /// <summary>
    /// With a source selected, the title names it by the Device part that DeviceName.Split returns
    /// from its name.
    /// </summary>
    public string SharedEqualizerTitle =>
        SelectedSource is { } source ? "Every speaker except " + DeviceName.Split(source.Name).Device : "Every speaker";

    [ObservableProperty]
    public partial bool IsOn { get; set; }

    [ObservableProperty]
    public partial bool TestTicks { get; set; }

    /// <summary>
    /// Re-read on every device poll, and set directly after a successful switch.
    /// </summary>
    [ObservableProperty]
    public partial string? WindowsOutputId { get; set; }

    [ObservableProperty]
    public partial string? SourceNote { get; set; } = "";

    /// <summary>Whether SpeakerSync is on while Windows plays its sound on another device than the one listened to.</summary>
    [ObservableProperty]
    public partial bool SourceNotWindowsOutput { get; set; }

    /// <summary>
    /// Only the engine's complaint while it runs. ShowStates clears it to null when the engine is
    /// stopped.
    /// </summary>
    [ObservableProperty]
    public partial string? SourceProblem { get; set; }

    [ObservableProperty]
    public partial string Summary { get; set; } = "";

    /// <summary>Lets Windows play its sound on the device listened to, and remembers Windows' sound where it was.</summary>
    private void TakeOverWindowsSound()
    {
        // Does nothing for a missing or disconnected source. Otherwise it switches Windows to the
        // source, mutes a spare source, and saves.
        var source = SelectedSource;
        if (source is not { Connected: true })
        {
            return;
        }

        // The current Windows output is remembered before the switch, because afterwards
        // WindowsOutputId already names the source.
        settings.ReturnToId = WindowsSoundReturn.Remember(settings.ReturnToId, WindowsOutputId);

        if (WindowsOutputId != source.Id)
        {
            // The command method catches its own COM failures and shows them in SourceNote, so the
            // mute step below still runs.
            MakeWindowsOutput();
        }

        if (source.Spare)
        {
            // Only a definite false reading leads to muting. An already muted device, or one whose
            // state can't be read (null), is left as it is.
            var muted = AudioDevices.IsMuted(source.Id);
            if (muted == false)
            {
                try
                {
                    AudioDevices.SetMuted(source.Id, true);
                    // The id is recorded so that Unmute later undoes only a mute SpeakerSync made
                    // itself.
                    settings.AutoMutedId = source.Id;
                    AppLog.Info($"Muted {source.Name}, a spare device, so only the speakers are heard");
                }
                catch (COMException ex)
                {
                    AppLog.Warn("Couldn't mute the device listened to", ex);
                }
            }
        }

        Save();
    }

    /// <summary>Unmutes the device if SpeakerSync muted it; a device the user muted is left alone.</summary>
    private void Unmute(string id)
    {
        // Only the id recorded by TakeOverWindowsSound is unmuted. Any other id returns without
        // touching the device.
        if (settings.AutoMutedId != id)
        {
            return;
        }
        try
        {
            AudioDevices.SetMuted(id, false);
        }
        catch (COMException ex)
        {
            AppLog.Warn("Couldn't unmute a device SpeakerSync had muted", ex);
        }
        // The record is cleared even when unmuting failed, so the failed unmute is never tried
        // again.
        settings.AutoMutedId = null;
        Save();
    }

    /// <summary>Unmutes the device listened to and gives Windows' sound back where it was.</summary>
    private void GiveBackWindowsSound()
    {
        var source = SelectedSource;
        if (source is null)
        {
            return;
        }

        // The source is unmuted before Windows' output moves away from it.
        Unmute(source.Id);

        // GoBackTo picks the device to return to from the remembered id, the current output and
        // the source. The memory is cleared whatever the outcome, so it can't be used twice.
        var back = WindowsSoundReturn.GoBackTo(settings.ReturnToId, WindowsOutputId, source.Id);
        settings.ReturnToId = null;
        Save();

        if (back is not null)
        {
            // The device is opened only to check that it still exists, and is closed at once. A
            // missing device leaves Windows' output where it is.
            var device = AudioDevices.Open(back);
            if (device is not null)
            {
                device.Dispose();
                try
                {
                    AudioDevices.MakeWindowsOutput(back);
                    WindowsOutputId = back;
                    AppLog.Info("Windows' sound went back where it was");
                }
                catch (Exception ex) when (ex is COMException or InvalidCastException)
                {
                    AppLog.Warn("Couldn't give Windows' sound back", ex);
                }
            }
        }

        // The note is refreshed whether or not the switch back happened.
        ShowSourceNote();
    }

    /// <summary>Whether the window is shown; the level meters run only then.</summary>
    public bool WindowShown
    {
        get => windowShown;
        set
        {
            // Every change re-decides whether the level timer should run.
            windowShown = value;
            RefreshLevelMeters();
        }
    }

    /// <summary>
    /// LevelBlock: each meter update analyses the most recent 2048 samples.
    /// </summary>
    private const int LevelBlock = 2048;
    /// <summary>
    /// 33 ms gives about 30 meter updates a second.
    /// </summary>
    private static readonly TimeSpan LevelInterval = TimeSpan.FromMilliseconds(33);
    private readonly float[] levelSamples = new float[LevelBlock];
    private readonly Stopwatch levelClock = new();
    private DispatcherTimer? levelTimer;

    private void RefreshLevelMeters()
    {
        // The timer exists exactly when SpeakerSync is on and the window is shown. When the state
        // already matches, this returns early, so repeated calls never create a second timer.
        var showing = IsOn && windowShown;
        if (showing == (levelTimer is not null))
        {
            return;
        }

        if (showing)
        {
            levelTimer = new DispatcherTimer(LevelInterval, DispatcherPriority.Background, (_, _) => ShowLevels(), Dispatcher.CurrentDispatcher);
            // The clock restarts with the timer, so the first ShowLevels doesn't count time from
            // before the meters ran.
            levelClock.Restart();
        }
        else
        {
            levelTimer?.Stop();
            levelTimer = null;
            // Stopping clears every bar, so no stale level stays on screen.
            Equalizer.ClearLevels();
            foreach (var speaker in Speakers)
            {
                speaker.Equalizer.ClearLevels();
            }
        }
    }

    private void ShowLevels()
    {
        // This is the real time since the previous update, passed on with the levels.
        var seconds = levelClock.Elapsed.TotalSeconds;
        levelClock.Restart();
        // Without fresh samples or a known sample rate, the meters keep what they last showed.
        if (!engine.ReadRecent(levelSamples) || engine.SampleRate <= 0)
        {
            return;
        }

        // Band levels are computed once, from the source's samples, and shared by every speaker.
        // Each speaker's meter also gets the shared Equalizer to combine with its own gains.
        var sourceDb = BandMeter.BandLevels(levelSamples, engine.SampleRate, Audio.Equalizer.Frequencies);
        Equalizer.ShowLevels(sourceDb, seconds, null);

        foreach (var speaker in Speakers)
        {
            if (speaker.Playing)
            {
                speaker.Equalizer.ShowLevels(sourceDb, seconds, Equalizer);
            }
            else
            {
                speaker.Equalizer.ClearLevels();
            }
        }
    }

    /// <summary>Whether crash reports are sent without asking.</summary>
    public bool AutoSendReports
    {
        // A null AutoSend counts as off.
        get => CrashReporter.AutoSend == true;
        set
        {
            CrashReporter.AutoSend = value;
            AppLog.Info($"Send crash reports automatically: {(value ? "on" : "off")}");
            OnPropertyChanged(nameof(AutoSendReports));
        }
    }

    [ObservableProperty]
    public partial string? SupportNote { get; set; } = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendLogsCommand))]
    public partial bool SendingLogs { get; set; }

    private bool CanSendLogs() => !SendingLogs;

    /// <summary>Sends the support logs, only when the user asks for it with Help's Send logs to support button.</summary>
    [RelayCommand(CanExecute = nameof(CanSendLogs))]
    private async Task SendLogs()
    {
        // SendingLogs disables the command while a send is in flight. The finally block re-enables
        // it even if sending throws.
        AppLog.Info("Send logs to support");
        SendingLogs = true;
        SupportNote = "";
        try
        {
            var (outcome, id) = await CrashReporter.SendLogsAsync();
            // A report number is shown only when it is positive. Any other outcome leaves the note
            // blank.
            SupportNote = outcome switch
            {
                SendLogsOutcome.Sent => id > 0 ? $"Sent, thank you (report #{id}). We'll look into it." : "Sent, thank you. We'll look into it.",
                SendLogsOutcome.Failed => "They couldn't be sent right now. Open the log folder and email the newest file to support@vendor.example instead.",
                _ => ""
            };
        }
        finally
        {
            SendingLogs = false;
        }
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            // The log folder path goes through PackagedFolders.ForExplorer before Explorer opens
            // it. A failure to start Explorer is only logged.
            Process.Start("explorer.exe", Services.PackagedFolders.ForExplorer(AppLog.Folder));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn("Couldn't open the log folder", ex);
        }
    }

    public string AboutText =>
        $"Version {Services.UpdateCheck.Running}. © 2026 Sample Vendor";

    [RelayCommand]
    private void OpenNotices() => OpenInstalled("THIRD-PARTY-NOTICES.txt", "https://vendor.example/speakersync/");

    [RelayCommand]
    private void OpenLicense() => OpenInstalled("LICENSE.txt", "https://vendor.example/speakersync/license/");

    /// <summary>The notices and the licence ship with the app, so they open as the installed text; without a nearby
    /// copy, the page opens instead.</summary>
    private static void OpenInstalled(string name, string fallback)
    {
        // A file of that name next to the app opens first. Without one, the fallback address opens
        // instead, in either case with the shell's default handler.
        var here = Path.Combine(AppContext.BaseDirectory, name);
        var target = File.Exists(here) ? here : fallback;
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn($"Couldn't open {name}", ex);
        }
    }

    /// <summary>The theme follows Windows unless the user picked one.</summary>
    public bool ThemeSystem
    {
        // Any stored value other than "Light" or "Dark", null included, counts as following
        // Windows.
        get => settings.Theme is not ("Light" or "Dark");
        // The setters act only on true. A radio group sets the other buttons false, and those
        // calls must not change the theme.
        set { if (value) SetTheme("System"); }
    }

    public bool ThemeLight
    {
        get => settings.Theme == "Light";
        set { if (value) SetTheme("Light"); }
    }

    public bool ThemeDark
    {
        get => settings.Theme == "Dark";
        set { if (value) SetTheme("Dark"); }
    }

    private void SetTheme(string theme)
    {
        // Picking the current theme does nothing. Otherwise the theme is applied, all three radio
        // properties are raised so the group follows, and the choice is saved.
        if (settings.Theme == theme)
        {
            return;
        }
        settings.Theme = theme;
        App.ApplyTheme(theme);
        OnPropertyChanged(nameof(ThemeSystem));
        OnPropertyChanged(nameof(ThemeLight));
        OnPropertyChanged(nameof(ThemeDark));
        Save();
    }

    /// <summary>Whether SpeakerSync opens with Windows, following the app's start-up entry, which Windows' own
    /// Settings and Task Manager also control, so this reads and writes the one switch.</summary>
    public bool StartWithWindows
    {
        get
        {
            // If the start-up entry can't be read, it counts as off.
            try { return SignInStart.IsOn; }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return false; }
        }
        set
        {
            // Write failures are swallowed. Raising StartWithWindows afterwards makes the checkbox
            // re-read and show the real state.
            try { SignInStart.Set(value); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
            // Turning it on while Windows has the start-up entry turned off leaves it off: say so.
            StartupNote = value && SignInStart.BlockedByUser
                ? "Windows has SpeakerSync turned off in its startup apps. Turn it on in Settings > Apps > Startup (or Task Manager's Startup apps)."
                : "";
            OnPropertyChanged(nameof(StartWithWindows));
        }
    }

    /// <summary>Windows' own Settings can switch the start-up entry on or off while SpeakerSync is open, and nothing
    /// here watches for that, so the Startup tab re-reads it when shown.</summary>
    public void RefreshStartup() => OnPropertyChanged(nameof(StartWithWindows));

    [ObservableProperty]
    public partial string StartupNote { get; set; } = "";

    public bool CheckForUpdates
    {
        get => settings.CheckForUpdates;
        set
        {
            // Setting the same value does nothing. A change is saved, and the check is told
            // without waiting for it.
            if (settings.CheckForUpdates == value)
            {
                return;
            }
            settings.CheckForUpdates = value;
            AppLog.Info(value ? "Checking for new versions: on" : "Checking for new versions: off");
            OnPropertyChanged(nameof(CheckForUpdates));
            Save();
            _ = updates.SetEnabledAsync(value);
        }
    }

    public bool UpdatesOffered => updates.IsOffered;

    [ObservableProperty]
    public partial string VersionText { get; set; } = "";

    [ObservableProperty]
    public partial string VersionTip { get; set; } = "";

    [ObservableProperty]
    public partial string VersionTone { get; set; } = "";

    [ObservableProperty]
    public partial bool UpdateAvailable { get; set; }

    /// <summary>Puts the check's state on the About footer, whichever page the user is on.</summary>
    private void ShowUpdate()
    {
        var running = Services.UpdateCheck.Running;
        // "Checked at" appears only once a check has run, in short time format.
        var asked = updates.CheckedAt is { } when ? $" Checked at {when:t}." : "";
        UpdateAvailable = updates.State == Services.UpdateCheck.Status.Available;
        VersionText = UpdateAvailable ? "Update available" : $"v{running}";
        // Only the Available and Latest states get a colour tone. Every other state clears it.
        VersionTone = updates.State switch
        {
            Services.UpdateCheck.Status.Available => "Available",
            Services.UpdateCheck.Status.Latest => "Latest",
            _ => ""
        };
        // The last arm covers every other state, and its text speaks of a Store copy.
        VersionTip = updates.State switch
        {
            Services.UpdateCheck.Status.Available => $"SpeakerSync v{updates.Newest} is out; this is v{running}. Click to open SpeakerSync's page and download it. Installing it keeps your settings.",
            Services.UpdateCheck.Status.Latest => $"SpeakerSync v{running} is the newest version.{asked} Click to check again.",
            Services.UpdateCheck.Status.Checking => "Asking vendor.example whether there's a newer SpeakerSync...",
            Services.UpdateCheck.Status.NotYet => $"SpeakerSync v{running}. It will look for a newer version in a moment. Click to check now.",
            Services.UpdateCheck.Status.Unknown => $"SpeakerSync v{running}. Couldn't check for a newer version: {updates.Problem}.{asked} Click to try again.",
            Services.UpdateCheck.Status.Off => $"SpeakerSync v{running}. Looking for new versions is off (Settings). Click to check once now.",
            _ => $"SpeakerSync v{running}, from the Microsoft Store, which keeps it up to date.",
        };
    }

    /// <summary>A click on the version in the footer: the update's page when there's one to get, a fresh check otherwise.</summary>
    [RelayCommand]
    private async Task VersionClicked()
    {
        // With no update to fetch, the click starts a check. Otherwise it opens the update's page,
        // and if that fails, the tooltip shows the address.
        if (!UpdateAvailable)
        {
            await updates.CheckAsync(true);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(updates.PageUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn("Couldn't open SpeakerSync's page", ex);
            VersionTip = "Couldn't open the page. It's at " + updates.PageUrl;
        }
    }

    /// <summary>Whether closing the window hides SpeakerSync instead of quitting it.</summary>
    public bool CloseToTray
    {
        get => settings.CloseToTray;
        set
        {
            // Setting the same value does nothing. A change is raised and saved.
            if (settings.CloseToTray == value)
            {
                return;
            }
            settings.CloseToTray = value;
            OnPropertyChanged(nameof(CloseToTray));
            Save();
        }
    }

    /// <summary>True the first time only, so the tray tip is shown once.</summary>
    public bool TakeTrayTip()
    {
        // The flag is saved the first time, so the tray tip shows once in this app's whole life,
        // not once per run.
        if (settings.TrayTipShown)
        {
            return false;
        }
        settings.TrayTipShown = true;
        Save();
        return true;
    }

    [ObservableProperty]
    public partial bool SourceMuted { get; set; }

    private void ReadSourceMuted()
    {
        // loading is held so OnSourceMutedChanged doesn't write the mute it just read back to the
        // device. A null reading counts as unmuted.
        var wasLoading = loading;
        loading = true;
        SourceMuted = SelectedSource is not null && AudioDevices.IsMuted(SelectedSource.Id) == true;
        loading = wasLoading;
    }

    [RelayCommand]
    private void MakeWindowsOutput()
    {
        // Does nothing without a source. A refusal from Windows is logged and shown in SourceNote
        // instead of being thrown.
        if (SelectedSource is null)
        {
            return;
        }
        try
        {
            AudioDevices.MakeWindowsOutput(SelectedSource.Id);
            AppLog.Info("Windows' sound now plays on " + SelectedSource.Name);
            WindowsOutputId = SelectedSource.Id;
            ShowSourceNote();
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            AppLog.Warn("Windows wouldn't make the device listened to its output", ex);
            SourceNote = "Windows wouldn't switch: " + ex.Message + " Pick it in Windows' Sound settings instead.";
        }
    }

    /// <summary>Called by a speaker row when its settings change.</summary>
    internal void SpeakerChanged(SpeakerViewModel speaker)
    {
        // Changes made while loading, such as values filled in from settings in AddSpeaker, are
        // neither saved nor pushed to the engine here.
        if (loading)
        {
            return;
        }
        // SavedFor creates the entry if it is missing, so every speaker that changes gets saved.
        var saved = SavedFor(speaker);
        if (saved.Enabled != speaker.Enabled)
        {
            AppLog.Info((speaker.Enabled ? "Ticked" : "Unticked") + " " + speaker.Name);
        }
        saved.Name = speaker.Name;
        saved.Enabled = speaker.Enabled;
        saved.DelayMs = speaker.DelayMs;
        saved.Volume = speaker.Volume;
        saved.Equalizer = speaker.Equalizer.Gains;
        // The new values reach the engine straight away. The file write waits for the Save delay.
        Apply(speaker);
        Save();
    }

    internal void Identify(SpeakerViewModel speaker) => engine.Identify(speaker.Id);

    private void Apply(SpeakerViewModel speaker)
    {
        // Volume is a percentage, so 75 reaches the engine as 0.75.
        engine.SetEqualizer(null, speaker.Id, [.. speaker.Equalizer.Gains.Select(g => (float)g)]);
        engine.SetSpeaker(speaker.Id, speaker.Enabled, speaker.DelayMs, speaker.Volume / 100f);
    }

    // ---------- the equalizer ----------

    /// <summary>The one equalizer shared by every speaker without one of its own.</summary>
    public EqualizerViewModel Equalizer { get; } = new();

    /// <summary>Whether the window shows the one shared equalizer; it doesn't.</summary>
    public static bool SharedEqualizerShown => false;

    private void SharedEqualizerChanged(int[] gains)
    {
        settings.Equalizer = gains;
        engine.SetEqualizer([.. gains.Select(g => (float)g)]);
        AppLog.Info($"Equalizer for every speaker: {Equalizer.Summary} ({string.Join(", ", gains)} dB)");
        Save();
    }

    /// <summary>Called by a speaker row when its gains change.</summary>
    internal void SpeakerEqualizerChanged(string id)
    {
        // A row whose id isn't in Speakers is ignored.
        var speaker = Speakers.FirstOrDefault(s => s.Id == id);
        if (speaker is not null)
        {
            SpeakerChanged(speaker);
        }
    }

    private SpeakerSettings SavedFor(SpeakerViewModel speaker)
    {
        // The entry is created on first use and stays in settings from then on.
        if (!settings.Speakers.TryGetValue(speaker.Id, out var saved))
        {
            settings.Speakers[speaker.Id] = saved = new SpeakerSettings();
        }
        return saved;
    }

    // ---------- devices ----------

    private void RefreshDevices()
    {
        // Runs every 2 s. It reads Windows' outputs and current output, rebuilds Sources only when
        // the connected ids change, and updates or adds speaker rows. It then lets the engine
        // maintain itself and refreshes the note, the mute reading and the microphones.
        List<OutputDevice> outputs;
        try
        {
            outputs = AudioDevices.Outputs();
            WindowsOutputId = AudioDevices.WindowsOutput();
        }
        catch (COMException)
        {
            // A COM failure skips the whole poll, leaving every list as it was until the next one.
            return;
        }

        var connected = outputs.Where(o => o.Connected).ToList();
        // The list is rebuilt only when the connected ids or their order change, so the source
        // picker isn't reset every 2 s. The selected source kept below while not connected is left
        // out of the comparison, since it is never among the connected ones.
        if (!connected.Select(o => o.Id).SequenceEqual(Sources.Where(s => s.Connected || s.Id != SelectedSource?.Id).Select(s => s.Id)))
        {
            // The rebuild runs under loading, so the reselection below isn't saved as the user's
            // choice.
            var keep = SelectedSource;
            var wasLoading = loading;
            loading = true;
            Sources.Clear();
            foreach (var output in connected)
            {
                Sources.Add(output);
            }
            if (keep is not null && !Sources.Any(s => s.Id == keep.Id))
            {
                // The selected source stays selectable while it is away, as a copy marked not
                // connected.
                Sources.Add(keep with { Connected = false });
            }
            // The source is reselected as the fresh entry with the same id. The change handler
            // then rebuilds the speakers, and restarts the engine if on, without saving.
            SelectedSource = Sources.FirstOrDefault(s => s.Id == keep?.Id) ?? keep;
            loading = wasLoading;
        }

        // Existing rows take on the new connected, spare and name values. A rename also updates
        // the saved name. New outputs become speakers only when a source is selected and they
        // aren't it.
        foreach (var output in outputs)
        {
            var speaker = Speakers.FirstOrDefault(s => s.Id == output.Id);
            if (speaker is not null)
            {
                speaker.Connected = output.Connected;
                speaker.Spare = output.Spare;
                if (speaker.Name != output.Name && settings.Speakers.TryGetValue(output.Id, out var saved))
                {
                    saved.Name = output.Name;
                }
                speaker.Name = output.Name;
            }
            else if (output.Id != SelectedSource?.Id && SelectedSource is not null)
            {
                AddSpeaker(output.Id, output.Name, output.Connected, output.Spare);
            }
        }

        // Speakers Windows no longer lists stay in the list, marked disconnected, so their
        // settings and places are kept.
        foreach (var gone in Speakers.Where(s => !outputs.Any(o => o.Id == s.Id)))
        {
            gone.Connected = false;
        }

        engine.Maintain();
        ShowSourceNote();
        ReadSourceMuted();
        RefreshMicrophones();
    }

    private void RebuildSpeakers()
    {
        // Clears and refills Speakers from Windows' outputs other than the source. Saved speakers
        // Windows doesn't list are then added as disconnected, with their saved names.
        var wasLoading = loading;
        loading = true;
        Speakers.Clear();
        var outputs = AudioDevices.Outputs();
        foreach (var output in outputs.Where(o => o.Id != SelectedSource?.Id))
        {
            AddSpeaker(output.Id, output.Name, output.Connected, output.Spare);
        }
        foreach (var (id, saved) in settings.Speakers)
        {
            if (id != SelectedSource?.Id && !outputs.Any(o => o.Id == id))
            {
                AddSpeaker(id, saved.Name, false, false);
            }
        }
        // The source's own entry in the engine is switched off, with no delay and full volume.
        // With no source, the empty id is used.
        engine.SetSpeaker(SelectedSource?.Id ?? "", false, 0, 1f);
        loading = wasLoading;
    }

    private void AddSpeaker(string id, string name, bool connected, bool spare = false)
    {
        // Under loading, filling in the saved values doesn't call back into SpeakerChanged and
        // save them again.
        var wasLoading = loading;
        loading = true;
        var speaker = new SpeakerViewModel(id, name, this) { Connected = connected, Spare = spare };
        if (settings.Speakers.TryGetValue(id, out var saved))
        {
            speaker.Enabled = saved.Enabled;
            speaker.DelayMs = saved.DelayMs;
            speaker.Volume = saved.Volume;
            speaker.Equalizer.Load(saved.Equalizer);
        }
        // This finds the first row that doesn't sort before the new one. For example, adding
        // connected "Den" to [connected "Attic", connected "Kitchen", disconnected "Bar"] stops at
        // "Kitchen" and inserts at 1.
        var at = 0;
        while (at < Speakers.Count && Before(Speakers[at], speaker))
        {
            at++;
        }
        Speakers.Insert(at, speaker);
        // The engine gets the speaker's settings even while loading, so a new row is ready to play
        // at once.
        Apply(speaker);
        loading = wasLoading;
    }

    /// <summary>Connected speakers first, then by name.</summary>
    private static bool Before(SpeakerViewModel a, SpeakerViewModel b)
    {
        // Rows with the same connected state sort by name, ignoring case, in the current culture.
        // Otherwise the connected row comes first.
        if (a.Connected == b.Connected)
        {
            return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) < 0;
        }
        return a.Connected;
    }

    private void ShowStates()
    {
        // Runs 20 times a second. It copies each speaker's engine state into its row, then sets
        // the source problem, tone, groups and summary.
        foreach (var speaker in Speakers)
        {
            var (status, detail, level) = engine.StateOf(speaker.Id);
            speaker.Show(status, detail, level, engine.Running);
        }
        SourceProblem = engine.Running ? engine.SourceProblem : null;
        var playing = Speakers.Count(s => s.Playing);
        // Off shows "Off". A source problem, or no speaker playing, shows "Warn". Otherwise it
        // shows "Good".
        SummaryTone = !IsOn ? "Off" : SourceProblem != null || playing == 0 ? "Warn" : "Good";
        RefreshGroups();
        // For example, on with no source problem and 3 playing speakers gives "Playing on 3
        // speakers". Exactly 1 gives the singular line.
        Summary = !IsOn
            ? (TrialSpent ? "Off: today's free trial is used up" : "Off")
            : SourceProblem != null
                ? "Can't hear the source"
                : playing switch
                {
                    1 => "Playing on 1 speaker",
                    0 => "On, but no speakers are playing",
                    _ => $"Playing on {playing} speakers",
                };
    }

    [ObservableProperty]
    public partial string SummaryTone { get; set; } = "Off";

    private void RefreshGroups()
    {
        // Each group is rebuilt only when its members or their order differ. That keeps the bound
        // lists from being reset 20 times a second.
        Fill(MainSpeakers, Speakers.Where(s => !s.Other).ToList());
        Fill(OtherSpeakers, Speakers.Where(s => s.Other).ToList());

        static void Fill(ObservableCollection<SpeakerViewModel> list, List<SpeakerViewModel> want)
        {
            if (list.SequenceEqual(want))
            {
                return;
            }
            list.Clear();
            foreach (var speaker in want)
            {
                list.Add(speaker);
            }
        }
    }

    private void ShowSourceNote()
    {
        // This warning flag holds only while on, with both ids known and different.
        SourceNotWindowsOutput = IsOn && SelectedSource is not null && WindowsOutputId is not null && SelectedSource.Id != WindowsOutputId;
        // A null mute reading counts as unmuted here too.
        var muted = SelectedSource is not null && AudioDevices.IsMuted(SelectedSource.Id) == true;
        // The note is picked in order: no source, then off (worded by whether the source is
        // spare), then Windows playing elsewhere, then muted, then playing here.
        SourceNote = SelectedSource is null
            ? "No output devices found."
            : !IsOn
                ? (SelectedSource.Spare
                    ? "When SpeakerSync is on, Windows' sound goes here, muted, and SpeakerSync plays it on the speakers below."
                    : "When SpeakerSync is on, Windows' sound goes here, and SpeakerSync plays it on the speakers below too.")
                : SourceNotWindowsOutput
                    ? "Windows is playing its sound somewhere else, so SpeakerSync hears nothing here."
                    : muted
                        ? "Windows' sound goes here, muted, and SpeakerSync plays it on the speakers below."
                        : "Windows is playing its sound here.";
    }

    /// <summary>Saves a moment later, so a run of changes is saved once.</summary>
    private void Save()
    {
        // Stopping and restarting the timer pushes the write back, so a run of calls under 600 ms
        // apart ends in one save.
        saver.Stop();
        saver.Start();
    }

    private void SaveNow()
    {
        // The timer is stopped first, so each run of changes is written once. Disk and permission
        // errors are logged, and the settings stay in memory.
        saver.Stop();
        try
        {
            settings.Save();
        }
        catch (IOException ex)
        {
            AppLog.Warn("Couldn't save the settings", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLog.Warn("Couldn't save the settings", ex);
        }
    }

    public void Dispose()
    {
        // Timers and update checking stop first, so no tick runs during teardown, and the trial
        // time is saved.
        updates.Stop();
        trialTimer?.Stop();
        App.Trial?.Save();
        levelTimer?.Stop();
        meters.Stop();
        devices.Stop();
        lessonTimer?.Stop();
        quietApps?.Dispose();
        // Only while on is Windows' output moved back and any SpeakerSync mute undone.
        if (IsOn)
        {
            GiveBackWindowsSound();
        }
        // GiveBackWindowsSound itself calls Save, so this check also catches that change and
        // writes it at once, before the app goes away.
        if (saver.IsEnabled)
        {
            SaveNow();
        }
        // The engine is disposed last, after everything that might still talk to it.
        engine.Dispose();
    }

    // ---------- the lesson ----------

    [ObservableProperty]
    public partial CoachStep LessonStep { get; set; } = CoachStep.Done;

    /// <summary>
    /// LessonStep stays at Done whenever no lesson runs, which is the signal for the window to hide
    /// the lesson.
    /// </summary>
    [ObservableProperty]
    public partial string LessonText { get; set; } = "";

    [ObservableProperty]
    public partial string LessonProgress { get; set; } = "";

    public bool Onboarded => settings.Onboarded;

    /// <summary>
    /// Each call starts a fresh coach. The timer is made once and reused. AdvanceLesson(0) lets the
    /// coach move past steps already met before the first step is shown.
    /// </summary>
    [RelayCommand]
    public void ShowLesson()
    {
        AppLog.Info("Lesson started");
        coach = new Coach();
        lessonSyncStarted = false;
        lessonTimer ??= new DispatcherTimer(LessonInterval, DispatcherPriority.Background, (_, _) => AdvanceLesson(LessonInterval.TotalSeconds), Dispatcher.CurrentDispatcher);
        lessonTimer.Start();
        AdvanceLesson(0);
        ShowLessonStep();
    }

    [RelayCommand]
    private void SkipLesson()
    {
        // Does nothing when no lesson runs. Otherwise it logs the step, skips the lesson and
        // finishes it.
        if (coach is null)
        {
            return;
        }
        AppLog.Info($"Lesson skipped at {coach.Step}");
        coach.Skip();
        FinishLesson();
    }

    private void AdvanceLesson(double seconds)
    {
        if (coach is null)
        {
            return;
        }
        // Only ticked and connected speakers count as chosen for the lesson.
        var ticked = Speakers.Count(s => s.Enabled && s.Connected);
        // Update reports true only when the step changed. Only then is it logged and the text
        // redrawn.
        if (coach.Update(seconds, ticked, IsOn, lessonSyncStarted, SelectedMicrophone is not null))
        {
            AppLog.Info($"Lesson: {coach.Step}");
            if (coach.Finished)
            {
                FinishLesson();
                return;
            }
            ShowLessonStep();
        }
    }

    private void ShowLessonStep()
    {
        if (coach is null)
        {
            return;
        }
        // The progress is the step's numeric value plus one, out of three.
        LessonStep = coach.Step;
        LessonProgress = $"{(int)coach.Step + 1} of 3";
        LessonText = coach.Step switch
        {
            CoachStep.Speakers => SelectedSource is { } source
                ? source.Name + " already plays Windows' sound. Tick every other speaker you want to hear."
                : "Tick every speaker you want to hear.",
            CoachStep.TurnOn => "Turn SpeakerSync on.",
            CoachStep.Sync => SelectedMicrophone is not null
                ? "Put the microphone where you listen and press Sync now. Each speaker chirps in turn, then the slowest plays directly and the others wait for it. Other sound is muted while it listens."
                : "No microphone? Play test ticks, and give the speakers that tick first more delay until you hear one tick.",
            _ => "",
        };
    }

    private void FinishLesson()
    {
        // The timer stops and the coach goes. Onboarded is saved once, whether the lesson finished
        // or was skipped.
        lessonTimer?.Stop();
        coach = null;
        LessonStep = CoachStep.Done;
        LessonText = "";
        if (!settings.Onboarded)
        {
            settings.Onboarded = true;
            Save();
        }
    }

    private void LessonSawSync()
    {
        // Tells the coach at once that a sync has started, instead of waiting for the next 250 ms
        // tick.
        lessonSyncStarted = true;
        AdvanceLesson(0);
    }

    // ---------- the licence ----------

    /// <summary>Raised to bring up the unlock row: when a turn-on is refused, or when asked for.</summary>
    public event Action? LicenceRequested;

    /// <summary>Raised when today's free trial runs out while playing.</summary>
    public event Action? TrialRanOut;

    /// <summary>Whether the window has an unlock control at all: only the pay-once copies carry one.</summary>
    public bool LicenceShown => App.Licence is not null || App.Store is not null;

    /// <summary>Whether this is a copy from the Microsoft Store.</summary>
    public static bool InStore => App.Store is not null;

    /// <summary>
    /// Owned drives which unlock parts show. Every property built from it is raised when it
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TrialShown), nameof(KeyShown), nameof(StoreBuyShown), nameof(LicenceTitle), nameof(LicenceText))]
    public partial bool Owned { get; set; }

    /// <summary>This copy is not unlocked: it plays within the day's free time.</summary>
    public bool TrialShown => LicenceShown && !Owned;

    /// <summary>The key entry, shown only on a trial copy that isn't from the Store.</summary>
    public bool KeyShown => TrialShown && !InStore;

    /// <summary>The buy button, shown on a trial Store copy.</summary>
    public bool StoreBuyShown => TrialShown && InStore;

    /// <summary>
    /// The unlock tip depends only on whether this is a Store copy.
    /// </summary>
    public static string UnlockTip => InStore ? "Buy SpeakerSync in the Microsoft Store" : "Enter a product key, or buy one";

    /// <summary>The trial strip's line: today's free time left, or, used up, when SpeakerSync plays again; colours by
    /// how much is left. Only while the strip shows (<see cref="TrialShown"/>).</summary>
    [ObservableProperty] public partial string TrialText { get; set; } = "";
    /// <summary>
    /// TrialTone is one of "Plenty", "Low" or "Spent", set by ShowTrial.
    /// </summary>
    [ObservableProperty] public partial string TrialTone { get; set; } = "Plenty";
    /// <summary>
    /// TrialSpent also chooses the summary's "Off" wording in ShowStates.
    /// </summary>
    [ObservableProperty] public partial bool TrialSpent { get; set; }

    /// <summary>"Unlock SpeakerSync" on the trial copies, "SpeakerSync is unlocked" on a licensed one.</summary>
    public string LicenceTitle => Owned ? "SpeakerSync is unlocked" : "Unlock SpeakerSync";

    /// <summary>
    /// The text picks from four cases: owned or trial, crossed with Store or not.
    /// </summary>
    public string LicenceText => Owned
        ? (InStore ? "Bought in the Microsoft Store, with no daily limit. Thank you!" : "Your product key unlocks SpeakerSync on this PC, with no daily limit. Thank you!")
        : (InStore
            ? "The free trial plays for 10 minutes a day. Buy SpeakerSync once in the Microsoft Store and it plays as long as you like."
            : "The free trial plays for 10 minutes a day. A product key, bought once, unlocks SpeakerSync on this PC for good. Enter it here, or buy one at our shop.");

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BuyInStoreCommand))]
    public partial bool Buying { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateKeyCommand))]
    public partial string KeyEntry { get; set; } = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateKeyCommand))]
    public partial bool Activating { get; set; }

    [ObservableProperty]
    public partial string LicenceNote { get; set; } = "";

    private void StartTrial()
    {
        // Either an owned key licence or an owned Store licence counts.
        Owned = App.Licence?.IsOwned == true || App.Store?.IsOwned == true;
        // A Store purchase that arrives later stops trial counting and clears the note.
        App.StoreBought += () =>
        {
            trialTimer?.Stop();
            Owned = true;
            LicenceNote = "";
        };

        // The licence's notice is shown only when this copy isn't owned, followed by the line
        // saying it is the trial again.
        var shareNote = App.Licence?.Notice;
        if (shareNote is not null && !Owned)
        {
            LicenceNote = shareNote + " SpeakerSync is the free trial again; enter a key to unlock it.";
        }

        // Without a trial object, no trial timer is made and nothing is counted.
        if (App.Trial is null)
        {
            return;
        }
        ShowTrial();
        // The stopwatch starts just before the timer, so the first tick counts about one second.
        trialWatch.Start();
        trialTimer = new DispatcherTimer(TrialTick, DispatcherPriority.Background, (_, _) => CountTrial(), Dispatcher.CurrentDispatcher);
        trialTimer.Start();
    }

    /// <summary>Whether the switch-on is met by this day's free time being used up: the window is brought up for the
    /// unlock, and the switch goes back off. While <see cref="refusingOn"/> holds, every change is refused.</summary>
    private bool TrialRefuses(bool on)
    {
        // Called first by OnIsOnChanged. A turn-on with the day's time spent is refused, and
        // switching back off is queued on the dispatcher. That queued IsOn = false also passes
        // through here while refusingOn holds, so it skips the turn-off work, as nothing was
        // started.
        if (refusingOn)
        {
            return true;
        }
        // Turning off, a trial not yet spent, or no trial at all lets the change go ahead.
        if (!on || App.Trial is not { Spent: true })
        {
            return false;
        }
        AppLog.Info("Turning on refused: today's free trial is used up");
        refusingOn = true;
        Dispatcher.CurrentDispatcher.BeginInvoke(() =>
        {
            IsOn = false;
            refusingOn = false;
            ShowTrial();
            LicenceRequested?.Invoke();
        });
        return true;
    }

    /// <summary>One tick of trial accounting, counted only while SpeakerSync is on; a late tick counts at most
    /// <see cref="MostCountedSeconds"/>.</summary>
    private void CountTrial()
    {
        // A normal tick counts about 1 s. A 12 s stall counts only 5 s.
        var dt = Math.Min(trialWatch.Elapsed.TotalSeconds, MostCountedSeconds);
        trialWatch.Restart();
        var trial = App.Trial;
        if (trial is null)
        {
            trialTimer?.Stop();
            return;
        }
        // Time is counted only while on and not in the middle of a refusal.
        if (IsOn && !refusingOn)
        {
            trial.AddTime(dt);
            if (trial.Spent)
            {
                // The spent state is saved straight away, before turning off.
                trial.Save();
                AppLog.Info("Today's free trial ran out: turning off");
                IsOn = false;
                ShowTrial();
                TrialRanOut?.Invoke();
                return;
            }
        }
        ShowTrial();
    }

    private void ShowTrial()
    {
        if (App.Trial is not { } trial)
        {
            return;
        }
        TrialSpent = trial.Spent;
        var left = trial.MinutesLeft;
        // For example, 2 minutes left shows "Low", and 3 shows "Plenty".
        TrialTone = TrialSpent ? "Spent" : left <= TrialWarnMinutes ? "Low" : "Plenty";
        TrialText = TrialSpent
            ? $"Today's free 10 minutes are used up. SpeakerSync plays again tomorrow, or unlock it now {(InStore ? "in the Microsoft Store" : "with a product key")}."
            : "Free trial: " + (left == 1 ? "1 minute" : $"{left} minutes") + " of playing left today.";
    }

    /// <summary>
    /// Activation needs a non-blank key and no activation already running.
    /// </summary>
    private bool CanActivate() => !Activating && !string.IsNullOrWhiteSpace(KeyEntry);

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateKey()
    {
        // Without a key licence, this does nothing. The copy counts as unlocked only when the
        // result is Ok and the licence reports owned. Otherwise the result's message is shown, and
        // the key stays in the box.
        if (App.Licence is not { } licence)
        {
            return;
        }
        Activating = true;
        LicenceNote = "Checking the key with our shop...";
        try
        {
            var result = await licence.ActivateAsync(KeyEntry);
            if (result.Ok && licence.IsOwned)
            {
                App.Unlocked();
                trialTimer?.Stop();
                Owned = true;
                KeyEntry = "";
                LicenceNote = "";
            }
            else
            {
                LicenceNote = result.Message;
            }
        }
        finally
        {
            Activating = false;
        }
    }

    private bool CanBuyInStore() => !Buying;

    [RelayCommand(CanExecute = nameof(CanBuyInStore))]
    private async Task BuyInStore()
    {
        // A purchase needs both the Store object and the main window, which is passed to
        // PurchaseAsync. Only Purchased unlocks. The other outcomes leave a note.
        if (App.Store is not { } store || System.Windows.Application.Current.MainWindow is not { } window)
        {
            return;
        }
        Buying = true;
        LicenceNote = "";
        try
        {
            var outcome = await store.PurchaseAsync(window);
            AppLog.Info($"Buy in the Microsoft Store: {outcome}");
            if (outcome == PurchaseOutcome.Purchased)
            {
                App.Unlocked();
                trialTimer?.Stop();
                Owned = true;
                return;
            }
            LicenceNote = outcome switch
            {
                PurchaseOutcome.Pending =>
                    "The Store says it's bought, but its license hasn't arrived yet. It unlocks by itself once it does, or at the next start.",
                PurchaseOutcome.NotAvailable =>
                    "The Microsoft Store couldn't sell SpeakerSync just now. Try again later, or buy it from its page in the Store app.",
                PurchaseOutcome.Failed =>
                    "The purchase didn't go through. Try again, or buy it from its page in the Store app.",
                _ => "",
            };
        }
        finally
        {
            Buying = false;
        }
    }

    [RelayCommand]
    private void BuyKey() => OpenPage("https://vendor.example/speakersync/buy/");

    [RelayCommand]
    private void FindKey() => OpenPage("https://vendor.example/speakersync/key/");

    /// <summary>Brings up the unlock row.</summary>
    [RelayCommand]
    private void ShowLicence() => LicenceRequested?.Invoke();

    /// <summary>
    /// Used by both shop commands. If the page can't open, its address is shown in the licence
    /// note.
    /// </summary>
    private void OpenPage(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn("Couldn't open the shop's page", ex);
            LicenceNote = "Couldn't open the page. It's at " + url;
        }
    }

    // ------------------------------------------------------------ Sync now

    [ObservableProperty]
    public partial OutputDevice? SelectedMicrophone { get; set; }

    /// <summary>
    /// While Syncing is true, the Sync now command is disabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SyncNowCommand))]
    public partial bool Syncing { get; set; }

    [ObservableProperty]
    public partial string SyncStatus { get; set; } = "";

    /// <summary>Whether the last sync didn't finish: the label's colour says so; <see cref="SyncStatus"/> says why.</summary>
    [ObservableProperty]
    public partial bool SyncTrouble { get; set; }

    /// <summary>0..1 while syncing.</summary>
    [ObservableProperty]
    public partial double SyncProgress { get; set; }

    /// <summary>Sync now's tooltip.</summary>
    public string SyncHint =>
        $"Each speaker, and the device listened to (unless it's muted), plays a short chirp in turn while the microphone " +
        $"listens, then each speaker gets the delay that keeps it in step with the others. Other apps' sound is muted meanwhile. Put the microphone where you listen and have the speakers at their usual volume. " +
        $"It takes about {SecondsPerSpeaker} seconds a speaker.";

    /// <summary>
    /// Each round's wake and chirp spacing, 3 × (1 + 2.1) = 9.3 s, which Ceiling rounds up to 10.
    /// </summary>
    private static readonly int SecondsPerSpeaker = (int)Math.Ceiling(AutoSync.Rounds * (AutoSync.WakeSeconds + AutoSync.SpacingSeconds));

    private void RefreshMicrophones()
    {
        List<OutputDevice> found;
        try
        {
            // Called from the constructor and every device poll. A COM failure keeps the current
            // list.
            found = AudioDevices.Microphones();
        }
        catch (COMException)
        {
            return;
        }
        // An unchanged id list leaves the list and the selection alone.
        if (found.Select(m => m.Id).SequenceEqual(Microphones.Select(m => m.Id)))
        {
            return;
        }

        var wasLoading = loading;
        loading = true;
        // The selection falls back in order: the current choice, then the saved id, then Windows'
        // default microphone, then the first microphone.
        var keep = SelectedMicrophone?.Id ?? settings.MicrophoneId;
        Microphones.Clear();
        foreach (var microphone in found)
        {
            Microphones.Add(microphone);
        }
        string? windows = null;
        try
        {
            // If Windows' default microphone can't be read, that fallback is skipped.
            windows = AudioDevices.WindowsMicrophone();
        }
        catch (COMException)
        {
        }
        SelectedMicrophone = Microphones.FirstOrDefault(m => m.Id == keep)
            ?? Microphones.FirstOrDefault(m => m.Id == windows)
            ?? Microphones.FirstOrDefault();
        loading = wasLoading;
        // The command is refreshed because the list and selection just changed.
        SyncNowCommand.NotifyCanExecuteChanged();
    }

    private bool CanSyncNow() => !Syncing;

    [ObservableProperty]
    public partial string SourceSyncNote { get; set; } = "";

    /// <summary>Shows why a sync can't go ahead, after a short blank so a repeated reason still catches the eye.</summary>
    private async Task Refuse(string why)
    {
        // The status is blanked first and the reason appears 150 ms later, so pressing again with
        // the same problem still visibly flashes.
        SyncTrouble = true;
        SyncStatus = "";
        await Task.Delay(RefuseBlinkMs);
        SyncStatus = why;
    }

    [RelayCommand(CanExecute = nameof(CanSyncNow))]
    private Task SyncNow() => RunSync(false);

    /// <summary>
    /// Cancelling reaches RunSync's delays and the measurement. The field is null when no sync
    /// runs, and then nothing happens.
    /// </summary>
    [RelayCommand]
    private void StopSync() => syncing?.Cancel();

    /// <summary>
    /// Measures every playing speaker, and the source unless it is muted, with the chosen microphone, and
    /// gives each speaker the delay that lines it up.
    /// </summary>
    /// <param name="justTurnedOn">SpeakerSync was turned on just before, so the sync first waits for the speakers
    /// to play, as it does when it turns SpeakerSync on itself.</param>
    private async Task RunSync(bool justTurnedOn)
    {
        // The checks come in order: a microphone, at least one ticked connected speaker, the
        // switch on, then at least one ticked speaker actually playing.
        if (SelectedMicrophone is not { } microphone)
        {
            await Refuse("Choose a microphone first: Sync now listens with it.");
            return;
        }
        var ticked = Speakers.Where(s => s.Enabled && s.Connected).ToList();
        if (ticked.Count == 0)
        {
            await Refuse("Tick at least one connected speaker first.");
            return;
        }
        if (!IsOn)
        {
            // This runs OnIsOnChanged. With the trial spent, TrialRefuses holds the switch back
            // and sets refusingOn.
            IsOn = true;
            // A spent trial refuses the switch, and the sync stops there as the switch does.
            if (refusingOn || !IsOn)
            {
                return;
            }
            justTurnedOn = true;
        }
        // A speaker counts as playing when the engine reports that status for it at this moment.
        bool Plays(SpeakerViewModel speaker) => engine.StateOf(speaker.Id).Status == SpeakerStatus.Playing;
        // Every 250 ms for up to 5 s: 20 looks at most.
        for (var waited = 0; justTurnedOn && waited < SwitchWaitMs && !ticked.Any(Plays); waited += SwitchPollMs)
        {
            await Task.Delay(SwitchPollMs);
        }
        // Only speakers already playing are measured. Ticked ones that never started keep their
        // delays.
        var playing = ticked.Where(Plays).ToList();
        if (playing.Count == 0 || SelectedSource is not { } source)
        {
            await Refuse("None of the ticked speakers is playing, so there's nothing to sync.");
            return;
        }

        Syncing = true;
        SyncTrouble = false;
        LessonSawSync();
        // The source is kept in the field so that StopSync and turning off can cancel it, and
        // locally so the finally block disposes this one.
        var cancel = syncing = new CancellationTokenSource();
        SourceSyncNote = "";
        foreach (var speaker in Speakers)
        {
            speaker.SyncNote = "";
        }
        Recorder? heard = null, sourceHeard = null;
        try
        {
            // Other apps are quieted and the engine's forwarding is hushed, so the microphone
            // hears only the chirps.
            quietApps = AudioDevices.QuietOtherApps();
            engine.Hush = true;
            SyncStatus = "Getting quiet...";
            // Waits for the sound already forwarded to drain from the delay lines.
            await Task.Delay(SettleMs, cancel.Token);

            // An unopenable microphone throws COMException, which the catch below turns into
            // "Couldn't listen".
            heard = new Recorder(AudioDevices.Open(microphone.Id) ?? throw new COMException("The microphone isn't connected."));
            (string Id, Recorder Rec)? measuredSource = null;
            // A muted source wouldn't sound its chirp, so it is measured only when unmuted,
            // through a loopback recording of what it plays.
            if (!SourceMuted && AudioDevices.Open(source.Id) is { } sourceDevice)
            {
                sourceHeard = new Recorder(sourceDevice, loopback: true);
                measuredSource = (source.Id, sourceHeard);
            }
            var measured = await AutoSync.MeasureAsync(engine, heard, [.. playing.Select(s => s.Id)], (done, total) =>
            {
                // For example, the 3rd chirp of 9 shows as 1/3.
                SyncProgress = (double)done / total;
                SyncStatus = $"Listening to chirp {done} of {total}...";
            }, cancel.Token, measuredSource);

            // A speaker's chirp went through its delay line, so the delay it had is taken off its latency.
            // For example, 250 ms heard with a 100 ms delay is 150 ms.
            var latencies = measured.Select(m => playing.FirstOrDefault(s => s.Id == m.Id) is { } speaker && m.LatencyMs is { } ms
                ? m with { LatencyMs = ms - speaker.DelayMs }
                : m).ToList();
            // Delays returns new delays by speaker id and, for speakers behind the source, how far
            // behind.
            var (changes, negatives) = AutoSync.Delays(latencies, measuredSource?.Id);
            foreach (var measurement in latencies)
            {
                // The source's measurement only sets its own note. It gets no delay.
                if (measurement.Id == source.Id)
                {
                    SourceSyncNote = measurement.Settled ? "" : "The microphone didn't hear this device's chirp, so the speakers lined up among themselves.";
                    continue;
                }
                var speaker = playing.First(s => s.Id == measurement.Id);
                // A speaker the microphone didn't hear keeps its delay and gets a hint. A speaker
                // behind the source is told by how many milliseconds.
                speaker.SyncNote = !measurement.Settled
                    ? "Not heard: turn it up, or bring the microphone closer, and sync again."
                    : negatives.TryGetValue(measurement.Id, out var lag)
                        ? $"Plays {lag} ms behind {source.Name}, which can't wait. Mute {source.Name} so only the speakers play."
                        : "";
                if (changes.TryGetValue(measurement.Id, out var delay))
                {
                    // Saves it and reaches the engine through SpeakerChanged.
                    speaker.DelayMs = delay;
                }
            }
            // Every unheard measurement counts as missed, the source's included.
            var missed = latencies.Count(m => !m.Settled);
            // A microphone failure during recording is reported ahead of the missed count.
            SyncTrouble = missed > 0 || heard.Failure is not null;
            SyncStatus = heard.Failure is { } failure
                ? "The microphone stopped while listening: " + failure.Message
                : missed == 0
                    ? "Synced: every speaker now plays in step."
                    : $"Synced what was heard; {missed} {(missed == 1 ? "device wasn't" : "devices weren't")} heard (see the notes).";
            AppLog.Info($"Sync: {SyncStatus}");
        }
        catch (OperationCanceledException)
        {
            // Cancelling leaves the delays untouched, because they change only after measuring has
            // finished.
            SyncTrouble = true;
            SyncStatus = "Sync stopped before it finished; the delays are as they were.";
        }
        catch (COMException ex)
        {
            SyncTrouble = true;
            SyncStatus = "Couldn't listen: " + ex.Message;
            AppLog.Warn("Sync couldn't listen", ex);
        }
        finally
        {
            // Runs on success, cancel or failure. It ends the hush, turns the engine's HissOn off
            // with null, ends the quieting of other apps, releases both recorders and the token,
            // and resets the progress.
            engine.Hush = false;
            engine.HissOn(null);
            quietApps?.Dispose();
            quietApps = null;
            heard?.Dispose();
            sourceHeard?.Dispose();
            syncing = null;
            cancel.Dispose();
            Syncing = false;
            SyncProgress = 0;
        }
    }

    // ---------- property changes ----------

    partial void OnSelectedSourceChanged(OutputDevice? oldValue, OutputDevice? newValue)
    {
        // A null choice is ignored. A change while loading rebuilds the speakers and restarts the
        // engine, but isn't saved and doesn't touch Windows' sound. Only a user's choice, while
        // on, unmutes the old source and takes over with the new one.
        if (newValue is null)
        {
            return;
        }
        AppLog.Info("Listen to: " + newValue.Name);
        var chosen = !loading;
        if (chosen)
        {
            settings.SourceId = newValue.Id;
            Save();
        }
        // Speakers are rebuilt first, so the new source leaves the speaker list and the old one
        // joins it before the engine restarts.
        RebuildSpeakers();
        if (IsOn)
        {
            engine.Start(newValue.Id);
        }
        if (chosen && IsOn)
        {
            if (oldValue is not null)
            {
                Unmute(oldValue.Id);
            }
            TakeOverWindowsSound();
        }
        ShowSourceNote();
        ReadSourceMuted();
    }

    partial void OnIsOnChanged(bool value)
    {
        // A refused change stops here, and so does the queued switch-back. Neither does any other
        // work.
        if (TrialRefuses(value))
        {
            return;
        }
        RefreshLevelMeters();
        AppLog.Info(value ? "Turned on" : "Turned off");
        if (!value)
        {
            // Turning off cancels a running sync, which then reports it stopped.
            syncing?.Cancel();
        }
        if (value && SelectedSource is not null)
        {
            // Every speaker's settings are pushed again before the engine starts on the source.
            foreach (var speaker in Speakers)
            {
                Apply(speaker);
            }
            engine.Start(SelectedSource.Id);
            TakeOverWindowsSound();
        }
        else
        {
            engine.Stop();
            GiveBackWindowsSound();
        }
        ReadSourceMuted();
        ShowSourceNote();
        // The state is saved, so the next start turns on again if it was on.
        settings.On = value;
        Save();
    }

    partial void OnTestTicksChanged(bool value) => engine.TestTicks = value;

    partial void OnSourceMutedChanged(bool value)
    {
        // Skipped while loading, with no source, or when the device already has that mute state.
        // That keeps ReadSourceMuted's own update from echoing back.
        if (loading || SelectedSource is null || AudioDevices.IsMuted(SelectedSource.Id) == value)
        {
            return;
        }
        try
        {
            AudioDevices.SetMuted(SelectedSource.Id, value);
        }
        catch (COMException)
        {
        }
        // Once the user sets the source's mute by hand, SpeakerSync stops counting it as its own,
        // so Unmute won't undo it.
        if (settings.AutoMutedId == SelectedSource.Id)
        {
            settings.AutoMutedId = null;
        }
        ShowSourceNote();
        Save();
    }

    partial void OnSelectedMicrophoneChanged(OutputDevice? value)
    {
        // Only the user's choice is saved. Picks made while RefreshMicrophones fills the list are
        // not.
        if (loading || value is null)
        {
            return;
        }
        settings.MicrophoneId = value.Id;
        Save();
    }
}
