/*
 * Checks the daily trial allowance against a clock the test moves by hand, and the key licence
 * against a local shop site on a free port, including what the licence keeps on disk after an
 * activation and after the check at start.
 */
using SpeakerSync.Licensing;

namespace SpeakerSync.Tests;

public sealed class TrialAllowanceTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Load reads this field through the lambda, so moving it between loads changes the day that is
    /// seen.
    /// </summary>
    DateTime now = new(2026, 12, 15, 10, 0, 0);

    TrialAllowance Load() => TrialAllowance.Load(folder, () => now);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ANewDayStartsAfresh()
    {
        var trial = Load();
        // Time is added in seconds: 300 of the 10 daily minutes leaves 5.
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
        // Setting the clock back a day does not begin a new day, so the 5 minutes left stay.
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
        // An unreadable file gives the full allowance instead of an error.
        Assert.Equal(TrialAllowance.DailyMinutes, Load().MinutesLeft);
    }
}

/// <summary>The key licence against the stand-in for the shop, which refuses every key.</summary>
public sealed class KeyLicenceTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly VendorSite.Site shop;
    readonly string shopUrl;

    public KeyLicenceTests()
    {
        var port = FreePort();
        shop = new VendorSite.Site(port, null, Path.Combine(folder, "reports"));
        shopUrl = $"http://127.0.0.1:{port}/speakersync/licence";
    }

    public void Dispose()
    {
        shop.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Port 0 makes the system choose a free port, which is read and then released for the shop to
    /// use or left with nothing listening.
    /// </summary>
    static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    string Kept => Path.Combine(folder, "licence.json");

    [Fact]
    public async Task ARefusedKeyKeepsNothing()
    {
        var licence = new KeyLicence(shopUrl, folder);
        var result = await licence.ActivateAsync(" ABCD-EFGH ");
        Assert.False(result.Ok);
        Assert.Equal(VendorSite.Site.Refusal, result.Message);
        Assert.False(licence.IsOwned);
        Assert.False(File.Exists(Kept));
    }

    [Fact]
    public void AKeptKeyRefusedAtStartIsForgotten()
    {
        File.WriteAllText(Kept, """{"Key":"ABCD-EFGH"}""");
        var licence = new KeyLicence(shopUrl, folder);
        licence.CheckOnStart();
        Assert.False(licence.IsOwned);
        Assert.Equal(VendorSite.Site.Refusal, licence.Notice);
        Assert.False(File.Exists(Kept));
    }

    [Fact]
    public void AShopThatDoesNotAnswerLeavesTheTrial()
    {
        File.WriteAllText(Kept, """{"Key":"ABCD-EFGH"}""");
        // A new free port with nothing listening means the shop can't be reached, so the kept key
        // stays on disk and a notice is set.
        var licence = new KeyLicence($"http://127.0.0.1:{FreePort()}/speakersync/licence", folder);
        licence.CheckOnStart();
        Assert.False(licence.IsOwned);
        Assert.NotNull(licence.Notice);
        Assert.True(File.Exists(Kept));
    }
}
