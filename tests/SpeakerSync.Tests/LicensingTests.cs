using SpeakerSync.Licensing;

namespace SpeakerSync.Tests;

public sealed class TrialAllowanceTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    DateTime now = new(2026, 12, 15, 10, 0, 0);

    TrialAllowance Load() => TrialAllowance.Load(folder, () => now);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ANewDayStartsAfresh()
    {
        var trial = Load();
        trial.AddTime(300);
        trial.Save();
        Assert.Equal(5, Load().MinutesLeft);
        now = now.AddDays(1);
        Assert.Equal(TrialAllowance.DailyMinutes, Load().MinutesLeft);
    }

    [Fact]
    public void AClockSetBackKeepsTheTimeUsed()
    {
        var trial = Load();
        trial.AddTime(300);
        trial.Save();
        now = now.AddDays(-1);
        Assert.Equal(5, Load().MinutesLeft);
    }

    [Fact]
    public void TenMinutesSpendTheDay()
    {
        var trial = Load();
        trial.AddTime(599);
        Assert.False(trial.Spent);
        trial.AddTime(1);
        Assert.True(trial.Spent);
    }

    [Fact]
    public void ADamagedFileReadsAsFresh()
    {
        File.WriteAllText(Path.Combine(folder, "trial.json"), "{ not json");
        Assert.Equal(TrialAllowance.DailyMinutes, Load().MinutesLeft);
    }
}
