/*
 * Checks the device layer against the stub endpoints: how outputs and microphones are listed with
 * their state and Windows' choice, which devices fail to open, how mute is read and set, and that
 * quieting other programs restores only the mutes it made.
 */
using NAudio.CoreAudioApi;
using SpeakerSync.Audio;

namespace SpeakerSync.Tests;

public sealed class AudioDevicesTests : IDisposable
{
    /// <summary>
    /// Endpoints is static and shared by every test, so each test starts and ends with it cleared.
    /// </summary>
    public AudioDevicesTests() => Endpoints.Clear();

    public void Dispose() => Endpoints.Clear();

    [Fact]
    public void ListsTheOutputsWithTheirStateAndWindowsChoice()
    {
        Endpoints.AddOutput("speakers", name: "Speakers");
        Endpoints.AddOutput("tv", display: true, name: "LG TV");
        Endpoints.AddOutput("headset", name: "Headset").Unplug();
        Endpoints.AddMicrophone("mic");
        Endpoints.DefaultOutput = "speakers";

        // The display's speakers are listed as Spare, and the unplugged headset as not active.
        Assert.Equal([new("speakers", "Speakers", true), new("tv", "LG TV", true, Spare: true), new("headset", "Headset", false)], AudioDevices.Outputs());
        Assert.Equal("mic", AudioDevices.Microphones().Single().Id);
        Assert.Equal("speakers", AudioDevices.WindowsOutput());
        // No default microphone was set, so none is reported.
        Assert.Null(AudioDevices.WindowsMicrophone());
        // Unplugged or unknown, a device doesn't open, and its mute is unknown.
        Assert.Null(AudioDevices.Open("headset"));
        Assert.Null(AudioDevices.Open("gone"));
        Assert.Null(AudioDevices.IsMuted("headset"));
        AudioDevices.SetMuted("tv", true);
        Assert.True(AudioDevices.IsMuted("tv"));
    }

    [Fact]
    public void QuietingOtherAppsGivesBackOnlyWhatItMuted()
    {
        Endpoints.AddOutput("a");
        Endpoints.AddOutput("b");
        SimpleAudioVolume Session(string id, int index) => AudioDevices.Open(id)!.AudioSessionManager.Sessions[index].SimpleAudioVolume;
        // Session 0 is SpeakerSync's own, 1 another program's; b's the person had muted.
        Session("b", 1).Mute = true;

        using (AudioDevices.QuietOtherApps())
        {
            Assert.True(Session("a", 1).Mute);
            Assert.False(Session("a", 0).Mute);
        }
        // The quieting muted only a's second session, so only that one is unmuted; b's stays muted
        // as it was set.
        Assert.False(Session("a", 1).Mute);
        Assert.True(Session("b", 1).Mute);
    }
}
