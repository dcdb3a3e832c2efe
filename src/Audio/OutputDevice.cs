namespace SpeakerSync.Audio;

/// <summary>An audio output — a speaker, a headset, a display monitor's speakers.</summary>
public sealed record OutputDevice(string Id, string Name, bool Connected, bool Spare = false);
