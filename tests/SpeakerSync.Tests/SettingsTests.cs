/*
 * Checks that settings come back as defaults from a missing or unparsable settings.json, and that
 * saved values, including a speaker's entry, load back from the same folder.
 */
namespace SpeakerSync.Tests;

public sealed class SettingsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void AMissingOrDamagedFileLoadsAsDefaults()
    {
        var missing = Settings.Load(folder);
        Assert.False(missing.CheckForUpdates);
        // Defaults give an empty speaker map, not null.
        Assert.Empty(missing.Speakers);

        // Invalid JSON is read as defaults instead of throwing.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "[ damaged");
        var damaged = Settings.Load(folder);
        Assert.Null(damaged.SourceId);
        Assert.False(damaged.On);
    }

    [Fact]
    public void WhatIsSavedLoadsBack()
    {
        var settings = Settings.Load(folder);
        settings.SourceId = "source";
        settings.On = true;
        settings.Equalizer = [1, 2, 3, 4, 5];
        settings.Speakers["near"] = new SpeakerSettings { Name = "Near", Enabled = true, DelayMs = 120, Volume = 80 };
        // Save writes to the folder given to Load, so a fresh Load reads it back.
        settings.Save();

        var loaded = Settings.Load(folder);
        Assert.Equal("source", loaded.SourceId);
        Assert.True(loaded.On);
        Assert.Equal([1, 2, 3, 4, 5], loaded.Equalizer!);
        Assert.Equal(("Near", true, 120, 80), (loaded.Speakers["near"].Name, loaded.Speakers["near"].Enabled, loaded.Speakers["near"].DelayMs, loaded.Speakers["near"].Volume));
    }
}
