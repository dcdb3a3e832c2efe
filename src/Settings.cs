using System.Text.Json;
using BravoTra.Diagnostics;

namespace SpeakerSync;

/// <summary>What SpeakerSync remembers between runs, kept as settings.json in <see cref="Folder"/>.</summary>
public sealed class Settings
{
    /// <summary>%LocalAppData%\SpeakerSync, where the settings, the trial and the licence are kept.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpeakerSync");

    private string path = "";

    /// <summary>The device listened to.</summary>
    public string? SourceId { get; set; }

    /// <summary>Where Windows' sound was before SpeakerSync moved it to the source.</summary>
    public string? ReturnToId { get; set; }

    /// <summary>The device SpeakerSync muted itself, so only that muting is undone.</summary>
    public string? AutoMutedId { get; set; }

    public string? MicrophoneId { get; set; }

    /// <summary>"System", "Light" or "Dark"; null follows Windows.</summary>
    public string? Theme { get; set; }

    /// <summary>Whether SpeakerSync was on when it closed.</summary>
    public bool On { get; set; }

    /// <summary>Off until the person switches it on.</summary>
    public bool CheckForUpdates { get; set; }

    public bool CloseToTray { get; set; }

    public bool TrayTipShown { get; set; }

    /// <summary>Whether the lesson has been finished or skipped.</summary>
    public bool Onboarded { get; set; }

    /// <summary>The shared equalizer's gains, in dB.</summary>
    public int[]? Equalizer { get; set; }

    /// <summary>Each speaker's settings, by device id.</summary>
    public Dictionary<string, SpeakerSettings> Speakers { get; set; } = [];

    /// <summary>Reads the settings. A missing or damaged file reads as the defaults.</summary>
    public static Settings Load(string? folder = null)
    {
        var path = Path.Combine(folder ?? Folder, "settings.json");
        Settings? saved = null;
        try
        {
            if (File.Exists(path))
                saved = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("The settings couldn't be read; starting with the defaults", error);
        }
        saved ??= new Settings();
        saved.path = path;
        return saved;
    }

    /// <summary>Writes the settings. IO errors pass to the caller.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Indented));
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}

/// <summary>One speaker's settings.</summary>
public sealed class SpeakerSettings
{
    /// <summary>The device's name when last seen, so a speaker that isn't connected is still listed by name.</summary>
    public string Name { get; set; } = "";

    public bool Enabled { get; set; }

    public int DelayMs { get; set; }

    /// <summary>0..100.</summary>
    public int Volume { get; set; } = 100;

    /// <summary>The speaker's own equalizer gains, in dB.</summary>
    public int[]? Equalizer { get; set; }
}
