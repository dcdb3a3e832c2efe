using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SpeakerSync.ViewModels;

public sealed partial class SpeakerViewModel : ObservableObject
{
    private readonly MainViewModel owner;

    public SpeakerViewModel(string id, string name, MainViewModel owner)
    {
        this.owner = owner;
        Id = id;
        Equalizer = MakeEqualizer(owner, id);
        this.name = name;   // the field, not the generated property
    }

    /// <summary>
    /// The computer's identifier for this speaker.
    /// </summary>
    public string Id { get; }

    public EqualizerViewModel Equalizer { get; }

    /// <summary>
    /// Makes this speaker's equalizer and tells the owner whenever its curve
    /// changes.
    /// </summary>
    private static EqualizerViewModel MakeEqualizer(MainViewModel owner, string id)
    {
        var equalizer = new EqualizerViewModel();
        // The handler captures only the owner and the identifier, so the owner is told which
        // speaker's curve changed by its identifier.
        equalizer.Changed += (_) => owner.SpeakerEqualizerChanged(id);
        return equalizer;
    }

    /// <summary>
    /// The name Windows gives the speaker itself, which can be
    /// "JBL Flip 4 Stereo" rather than what the user calls it.
    /// Title and Subtitle split this into something readable.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle))]
    private string name;

    public string Title => Audio.DeviceName.Split(Name).Device;
    public string Subtitle => Audio.DeviceName.Split(Name).Driver;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph))]
    private bool spare;

    public string Glyph => Audio.DeviceName.Glyph(Spare);

    public bool Other => Spare || (!Connected && !Enabled);

    [ObservableProperty] private bool enabled;

    /// <summary>
    /// The toolkit calls these hooks only when the value actually changes, so setting the same
    /// value again does not reach the owner.
    /// </summary>
    partial void OnEnabledChanged(bool value) => owner.SpeakerChanged(this);

    [ObservableProperty] private int delayMs;

    partial void OnDelayMsChanged(int value) => owner.SpeakerChanged(this);

    /// <summary>
    /// This speaker's own volume; 100 by default.
    /// </summary>
    [ObservableProperty] private int volume = 100;

    partial void OnVolumeChanged(int value) => owner.SpeakerChanged(this);

    [ObservableProperty] private bool connected;
    [ObservableProperty] private string status = "";

    /// <summary>
    /// Set when playing here failed, or when an enabled speaker is not
    /// connected.
    /// </summary>
    [ObservableProperty] private bool hasProblem;

    /// <summary>
    /// Meter level from 0 to 1; each Show lets it fall by a fifth unless the
    /// new level is higher.
    /// </summary>
    [ObservableProperty] private double level;

    [ObservableProperty] private bool playing;

    [ObservableProperty] private string syncNote = "";

    /// <summary>Asks the owner to identify this speaker.</summary>
    [RelayCommand]
    private void Identify() => owner.Identify(this);

    /// <summary>
    /// Moves this speaker's delay by the given milliseconds, kept between
    /// 0 and 2000.
    /// </summary>
    [RelayCommand]
    private void Nudge(string ms) => DelayMs = Math.Clamp(DelayMs + int.Parse(ms), 0, Audio.DelayLine.MaxDelayMs);

    /// <param name="level">this speaker's current meter level</param>
    /// <param name="engineOn">whether the playback engine is running</param>
    public void Show(Audio.SpeakerStatus status, string? problem, float level, bool engineOn)
    {
        Playing = status == Audio.SpeakerStatus.Playing;
        // A missing speaker counts as a problem only while enabled, so an absent speaker that is
        // turned off is not flagged.
        HasProblem = status == Audio.SpeakerStatus.Failed
                     || (status == Audio.SpeakerStatus.NotConnected && Enabled);
        // At 0.5, a new level of 0.2 shows max(0.2, 0.4) = 0.4, and a new level of 1.3 is capped
        // at 1.
        Level = Math.Max(Math.Min(1f, level), Level * 0.8);
        // For a speaker that is not connected, a reported problem picks the waiting text over the
        // setup hint.
        Status = status switch
        {
            Audio.SpeakerStatus.Playing => "Playing",
            Audio.SpeakerStatus.NotConnected =>
                problem != null ? "Disconnected. Waiting for it to come back..."
                                : "Not connected. Turn it on or connect it in Bluetooth settings.",
            Audio.SpeakerStatus.Failed => "Can't play here: " + problem,
            // Connected: ready while enabled and the engine is off, otherwise off.
            _ => !Connected ? "Not connected" : Enabled && !engineOn ? "Ready" : "Off",
        };
    }
}
