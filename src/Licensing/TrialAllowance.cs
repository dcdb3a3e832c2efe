using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravoTra.Diagnostics;

namespace SpeakerSync.Licensing;

/// <summary>
/// The trial's daily allowance of processed audio: up to ten minutes a day, counted while
/// sound is processed and saved per calendar day.
/// </summary>
public sealed class TrialAllowance
{
    /// <summary>The time a run is served each day.</summary>
    public const int DailyMinutes = 10;

    /// <summary>How often the time already used is written down, so a crash loses at most
    /// this much.</summary>
    private const double SaveEverySeconds = 15;

    private string path = "";
    private Func<DateTime> now = () => DateTime.Now;

    /// <summary>The day the used time belongs to, as yyyy-MM-dd.</summary>
    public string? Day { get; set; }

    /// <summary>The seconds of processed audio used on that day.</summary>
    public double UsedSeconds { get; set; }

    /// <summary>The seconds left today — counted down while sound is processed.</summary>
    [JsonIgnore]
    public double SecondsLeft
    {
        get
        {
            // Reading the time left can start a new day's allowance and mark it for saving.
            CatchUpToToday();
            // A day holds 600 s. With 540.5 s used, 59.5 s are left and MinutesLeft shows 1.
            return Math.Max(0, DailyMinutes * 60 - UsedSeconds);
        }
    }

    /// <summary>The time left today, for showing — rounded up to whole minutes.</summary>
    [JsonIgnore]
    public int MinutesLeft => (int)Math.Ceiling(SecondsLeft / 60);

    /// <summary>Today's allowance is spent.</summary>
    [JsonIgnore]
    public bool Spent => SecondsLeft <= 0;

    private double unsavedSeconds;
    private bool changed;

    /// <summary>Reads what today has already used. A file that's damaged, or can't be
    /// read, reads as a fresh allowance.</summary>
    public static TrialAllowance Load(string? folder = null, Func<DateTime>? clock = null)
    {
        var path = Path.Combine(folder ?? Settings.Folder, "trial.json");
        TrialAllowance? saved = null;
        try
        {
            if (File.Exists(path))
                saved = JsonSerializer.Deserialize<TrialAllowance>(File.ReadAllText(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("The trial's time couldn't be read", error);
        }

        saved ??= new TrialAllowance();
        saved.path = path;
        // The clock isn't saved. Without one, the local clock decides the calendar day.
        saved.now = clock ?? saved.now;
        // A negative count in the file would add time, so it reads as zero.
        saved.UsedSeconds = Math.Max(0, saved.UsedSeconds);
        return saved;
    }

    /// <summary>Counts processed audio towards today's allowance, saving every
    /// <see cref="SaveEverySeconds"/> seconds.</summary>
    public void AddTime(double seconds)
    {
        // A fresh allowance has no day until time is first counted.
        Day ??= Today();
        CatchUpToToday();
        UsedSeconds += seconds;
        changed = true;

        unsavedSeconds += seconds;
        if (unsavedSeconds >= SaveEverySeconds)
            Save();
    }

    /// <summary>Writes the allowance down if anything has changed.</summary>
    public void Save()
    {
        if (!changed) return;

        // These are cleared before writing, so a failed write isn't tried again until more time is
        // added.
        changed = false;
        unsavedSeconds = 0;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A folder that can't be written loses the day's count between runs — never the audio.
        }
    }

    /// <summary>
    /// The invariant culture keeps the digits and calendar fixed, so a stored day compares the same
    /// under any culture.
    /// </summary>
    private string Today() => now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Starts a fresh allowance when the calendar has moved on — or, on a clock set
    /// back, moves a day written in the future to today without resetting the time used.</summary>
    private void CatchUpToToday()
    {
        if (Day == null) return;

        var today = Today();
        // Fixed-width year-month-day text sorts in calendar order, so an ordinal comparison orders
        // the days.
        var order = string.CompareOrdinal(today, Day);
        if (order == 0) return;
        // A later day starts afresh. An earlier one, from a clock set back, keeps the time used.
        if (order > 0) UsedSeconds = 0;

        Day = today;
        changed = true;
    }
}
