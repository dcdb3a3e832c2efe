/*
 * Keeps an application log that writes timestamped entries both to a bounded in-memory queue and
 * to daily text files under the local application data folder. Init sets the folders and prunes
 * old log files; before it runs, entries stay only in memory. Each Write splits its entry into
 * lines for the queue, then appends it to the file CurrentFile chooses, which rolls over by day
 * and by size. Tail reads back the newest lines from disk and falls back to the queue. One lock
 * serializes all of this.
 */
namespace BravoTra.Diagnostics;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class AppLog
{
    /// <summary>
    /// A new numbered file starts once this size is reached; the size is checked before appending,
    /// so a file can exceed it by one entry.
    /// </summary>
    const long MostFileBytes = 5_000_000;
    const int KeepFiles = 10;
    const int KeepLines = 300;
    const int MostTailChars = 150_000;

    /// <summary>
    /// Guards Recent, _file and the appends, so Tail and Write never run at once within this
    /// process.
    /// </summary>
    static readonly object Gate = new();
    static readonly Queue<string> Recent = new();
    static string _file;

    public static string BaseFolder { get; private set; } = "";
    public static string Folder { get; private set; } = "";

    public static void Init(string appFolderName)
    {
        BaseFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName);
        Folder = Path.Combine(BaseFolder, "Logs");
        try
        {
            Directory.CreateDirectory(Folder);
            var old = new DirectoryInfo(Folder).GetFiles("log-*.txt")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles);
            foreach (var f in old)
                try { f.Delete(); } catch (Exception) { } // a file some helper still holds is kept until next launch
        }
        catch (Exception) { }
    }

    public static void Info(string message)              => Write("INFO", message, null);
    public static void Warn(string message, Exception ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

    public static string Tail()
    {
        lock (Gate)
        {
            try
            {
                if (Folder.Length > 0 && Directory.Exists(Folder))
                {
                    var newest = new DirectoryInfo(Folder).GetFiles("log-*.txt")
                        .OrderBy(f => f.LastWriteTimeUtc).TakeLast(3);
                    var collected = new Queue<string>();
                    foreach (var f in newest)
                    {
                        using var stream = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete); // permitted by the process that logs into the file
                        using var reader = new StreamReader(stream, Encoding.UTF8);
                        for (string line; (line = reader.ReadLine()) != null;)
                        {
                            collected.Enqueue(line);
                            if (collected.Count > KeepLines)
                                collected.Dequeue();
                        }
                    }
                    if (collected.Count > 0)
                    {
                        var text = string.Join(Environment.NewLine, collected);
                        // Cuts from the front so the newest text survives; a 200,000-char join
                        // keeps its last 150,000 chars.
                        return text.Length <= MostTailChars ? text : text.Substring(text.Length - MostTailChars);
                    }
                }
            }
            catch (Exception) { }
            return string.Join(Environment.NewLine, Recent); // no file could be read, the memory serves for the moment
        }
    }

    static void Write(string level, string message, Exception ex)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] ({Environment.CurrentManagedThreadId}) {message}";
            if (ex != null)
                line += Environment.NewLine + ex;
            lock (Gate)
            {
                // Each stack trace line counts separately toward the 300 kept, with any trailing
                // '\r' removed.
                foreach (var part in line.Split('\n'))
                {
                    Recent.Enqueue(part.TrimEnd('\r'));
                    if (Recent.Count > KeepLines)
                        Recent.Dequeue();
                }
                // Before Init, Folder is empty and entries stay in memory only.
                if (Folder.Length == 0)
                    return;
                File.AppendAllText(CurrentFile(), line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (Exception) { } // the log never disturbs other work, so a failed write is dropped silently
    }

    static string CurrentFile()
    {
        var day = $"log-{DateTime.Now:yyyyMMdd}";
        // The cached file is reused only on the same day and while it is under the limit or has
        // been deleted.
        if (_file != null && Path.GetFileName(_file).StartsWith(day))
            if (!File.Exists(_file) || new FileInfo(_file).Length < MostFileBytes)
                return _file;
        // Probes log-yyyyMMdd.txt, then -2, -3 and so on, taking the first file that is missing or
        // under the limit; if the first two are full, it takes -3.
        for (int n = 1; ; n++)
        {
            var name = n == 1 ? day + ".txt" : $"{day}-{n}.txt";
            var candidate = Path.Combine(Folder, name);
            if (!File.Exists(candidate) || new FileInfo(candidate).Length < MostFileBytes)
                return _file = candidate;
        }
    }
}
