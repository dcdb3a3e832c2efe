namespace SpeakerSync.Audio;

/// <summary>
/// Per-speaker state as shown in the panel.
/// </summary>
public enum SpeakerStatus { Off, Playing, NotConnected, Failed, IsSource }
