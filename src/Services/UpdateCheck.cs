using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using BravoTra.Diagnostics;
using System.Windows.Threading;

namespace SpeakerSync.Services;

/// <summary>
/// Asks the publisher's site whether a newer SpeakerSync has been published.
/// It asks at most once every six hours, and only when the person wants that.
/// The desktop build reports the published version and says where to fetch
/// it, but never fetches or installs it. Under the Store package it never
/// asks, and the updating is left to Windows.
///
/// What it asks about is one small JSON file naming the version published,
/// and nothing else.
/// </summary>
public sealed class UpdateCheck
{
    /// <summary>Where the person goes to read and to fetch — the published page.</summary>
    public const string DownloadUrl = "https://vendor-site.example/speakersync/";

    /// <summary>The small file the site keeps naming the version published.</summary>
    public const string VersionUrl = "https://vendor-site.example/speakersync/downloads/version.json";

    // The page the version file names must live on this site; anything else
    // falls back to the page SpeakerSync already knows.
    private const string SiteHost = "vendor-site.example";
    private const string PagePath = "/speakersync/";

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Trimmed to three parts, so a missing entry assembly reads as 0.0.0 and the fourth part never
    /// counts.
    /// </summary>
    public static Version Running { get; } = Trim(Assembly.GetEntryAssembly()?.GetName().Version);

    public enum Status { Off, NotYet, Checking, Latest, Available, Unknown, Store }

    private readonly string _versionUrl;
    /// <summary>
    /// Keeps ticking while the check is off; those ticks only set Off, so turning the check back on
    /// needs no restart.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// Runs a single ask ten seconds after Start; its tick stops it before asking.
    /// </summary>
    private readonly DispatcherTimer _first = new() { Interval = TimeSpan.FromSeconds(10) };

    private bool _busy;
    private bool _enabled;

    /// <summary>
    /// False under the Store package, which never asks and offers no toggle.
    /// </summary>
    public bool IsOffered { get; } = !IsPackaged();

    public UpdateCheck(bool enabled, string? versionUrl = null)
    {
        // A Store install stays off whatever the caller passes.
        _enabled = enabled && IsOffered;
        _versionUrl = versionUrl ?? VersionUrl;
        State = !IsOffered ? Status.Store : enabled ? Status.NotYet : Status.Off;

        // Stopping before the await keeps this a one-shot even if the ask is slow.
        _first.Tick += async (_, _) => { _first.Stop(); await CheckAsync(); };
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    public event Action? Changed;

    public Status State { get; private set; }

    /// <summary>The published version, once one has been read.</summary>
    public Version? Newest { get; private set; }

    /// <summary>Where the published build is, and where "Available" sends the person.</summary>
    public string PageUrl { get; private set; } = DownloadUrl;

    /// <summary>Named when the last ask failed.</summary>
    public string Problem { get; private set; } = "";

    /// <summary>When an answer last came back, whatever it was.</summary>
    public DateTime? CheckedAt { get; private set; }

    public void Start()
    {
        if (!IsOffered)
            return;
        // Started even when disabled, so SetEnabledAsync never has to start it.
        _timer.Start();
        if (_enabled)
            _first.Start();
    }

    public void Stop()
    {
        _first.Stop();
        _timer.Stop();
    }

    /// <summary>Turns the check on or off. Turning it on asks at once.</summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        if (!IsOffered)
            return;
        _enabled = enabled;
        if (enabled)
            await CheckAsync();
        else
            Set(Status.Off);
    }

    /// <summary>
    /// Asks once. A timer tick only asks while the check is switched on; an
    /// explicit ask always does. A failed ask never repeats itself — the
    /// next, six hours on, tries again.
    /// </summary>
    public async Task CheckAsync(bool asked = false)
    {
        // No second ask while one is standing, and a Store build never asks.
        if (_busy || !IsOffered)
            return;

        // And nothing the person has not switched on or asked for.
        if (!asked && !_enabled)
        {
            Set(Status.Off);
            return;
        }

        // Set before the first await, so a tick that lands mid-request sees _busy and returns.
        _busy = true;
        Set(Status.Checking);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _versionUrl);
            request.Headers.UserAgent.ParseAdd($"SpeakerSync/{Running}");
            // Asks caches along the way not to serve an older copy of the version file.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var (version, page) = Read(await response.Content.ReadAsStringAsync());

            Newest = version;
            PageUrl = page;
            Problem = "";
            CheckedAt = DateTime.Now;
            // An equal version counts as Latest; only a strictly higher one is Available.
            Set(IsNewer(version, Running) ? Status.Available : Status.Latest);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or FormatException or InvalidOperationException)
        {
            // A 15-second timeout surfaces as TaskCanceledException with an unhelpful message, so
            // it gets a fixed one.
            Problem = ex is TaskCanceledException ? "vendor-site.example didn't answer in time" : ex.Message.TrimEnd('.');
            AppLog.Warn($"Update check failed: {Problem}");
            // Stamped on failure too, so CheckedAt means "last answer", not "last success".
            CheckedAt = DateTime.Now;
            Set(Status.Unknown);
        }
        finally
        {
            // Cleared in finally, so a throw cannot block every later ask.
            _busy = false;
        }
    }

    private void Set(Status state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>Reads the published version and page out of the version file's text.</summary>
    public static (Version Version, string Page) Read(string json)
    {
        using var document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        // A JSON number such as 0.2 is not accepted; the version must be a string.
        string? text = root.ValueKind == JsonValueKind.Object
                       && root.TryGetProperty("version", out JsonElement v)
                       && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
        // "v0.2.1" reads as 0.2.1. A single part such as "2" fails to parse and throws.
        if (string.IsNullOrWhiteSpace(text) || !Version.TryParse(text.Trim().TrimStart('v', 'V'), out Version? version))
            throw new FormatException($"The version file names no version SpeakerSync can read (\"{text}\").");

        // Only the site's own pages, over HTTPS. Anything else is ignored, and
        // the check still says something is available — the person gets the
        // page they already know rather than a link some file pointed them at.
        string page = DownloadUrl;
        // Needs HTTPS, this host or its www form, and a path under /speakersync/. Failing any of
        // these keeps DownloadUrl.
        if (root.TryGetProperty("page", out JsonElement p)
            && p.ValueKind == JsonValueKind.String
            && Uri.TryCreate(p.GetString(), UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals("www." + SiteHost, StringComparison.OrdinalIgnoreCase))
            && uri.AbsolutePath.StartsWith(PagePath, StringComparison.OrdinalIgnoreCase))
        {
            page = uri.ToString();
        }

        return (Trim(version), page);
    }

    /// <summary>Whether a published version is newer than the one running — both read the same "0.2.1" way.</summary>
    public static bool IsNewer(Version? published, Version? running) => Trim(published) > Trim(running);

    private static Version Trim(Version? version) =>
        version is null ? new Version(0, 0, 0) : new Version(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));

    /// <summary>
    /// True when this build runs under a Windows package identity — the
    /// Microsoft Store build. Every other build gets the "no package" answer,
    /// and so does any machine without the API at all.
    /// </summary>
    private static bool IsPackaged()
    {
        try
        {
            int length = 0;
            // A zero-length buffer makes a packaged process get a buffer-too-small result. Any
            // answer other than no-package counts as packaged.
            return GetCurrentPackageFullName(ref length, null) != 15700; // APPMODEL_ERROR_NO_PACKAGE
        }
        catch (EntryPointNotFoundException) // Windows without the packaging API
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);
}
