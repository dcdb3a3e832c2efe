/*
 * Holds an activation's outcome as a success flag with a message.
 */
namespace SpeakerSync.Licensing;

/// <summary>
/// Being a record struct, two results are equal when both fields match.
/// </summary>
public readonly record struct ActivationResult(bool Ok, string Message);
