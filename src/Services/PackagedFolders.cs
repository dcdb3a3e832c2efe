using SpeakerSync.Licensing;

namespace SpeakerSync.Services;

/// <summary>
/// A packaged app's writes to its local application data land in the
/// package's container. Explorer gets the matching folder inside the
/// container's LocalCache\Local when it exists, so it shows the files the
/// app actually wrote.
/// </summary>
public static class PackagedFolders
{
    public static string ForExplorer(string folder)
    {
        // Unpackaged, the app writes where it asks.
        if (!StoreLicence.IsPackaged) return folder;
        try
        {
            var relative = Path.GetRelativePath(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), folder);
            // A folder outside local application data isn't redirected.
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
                return folder;
            var cache = Path.Combine(Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path,
                "Local", relative);
            // Falls back when the container holds no such folder.
            return Directory.Exists(cache) ? cache : folder;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
            or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { return folder; }
    }
}
