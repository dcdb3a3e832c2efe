using System.Runtime.InteropServices;

namespace SpeakerSync.Audio;

/// <summary>
/// Registers an audio thread with Windows' multimedia class scheduler, so it is scheduled ahead of
/// ordinary work and the sound doesn't break up while the computer is busy.
/// </summary>
public static class AudioThread
{
    [DllImport("avrt.dll", CharSet = CharSet.Unicode)]
    private static extern nint AvSetMmThreadCharacteristics(string taskName, ref int taskIndex);

    [DllImport("avrt.dll")]
    private static extern bool AvRevertMmThreadCharacteristics(nint handle);

    /// <summary>Joins the calling thread to the "Pro Audio" task; disposing reverts it. Where avrt.dll is missing, nothing changes.</summary>
    public static IDisposable Join()
    {
        try
        {
            int taskIndex = 0;
            var handle = AvSetMmThreadCharacteristics("Pro Audio", ref taskIndex);
            return new Registration(handle);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new Registration(0);
        }
    }

    private sealed class Registration(nint handle) : IDisposable
    {
        public void Dispose()
        {
            // A zero handle means the thread was never registered.
            if (handle != 0)
                AvRevertMmThreadCharacteristics(handle);
        }
    }
}
