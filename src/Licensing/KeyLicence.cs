using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BravoTra.Diagnostics;

namespace SpeakerSync.Licensing;

/// <summary>
/// The product key licence of the copies not from the Microsoft Store. The shop decides every key:
/// a key is kept on this PC only after the shop accepted it, and is asked about again at each start.
/// </summary>
public sealed class KeyLicence
{
    /// <summary>How long the start-up check waits for the shop before starting as the trial.</summary>
    public static readonly TimeSpan StartWait = TimeSpan.FromSeconds(5);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string shopUrl;
    private readonly string path;

    /// <param name="shopUrl">Where keys are sent, such as https://vendor.example/speakersync/licence.</param>
    /// <param name="folder">Where the accepted key is kept; <see cref="Settings.Folder"/> by default.</param>
    public KeyLicence(string shopUrl, string? folder = null)
    {
        this.shopUrl = shopUrl;
        path = Path.Combine(folder ?? Settings.Folder, "licence.json");
    }

    /// <summary>The shop accepted this copy's key during this run.</summary>
    public bool IsOwned { get; private set; }

    /// <summary>Why a kept key doesn't unlock this run, in words for the person; null when there's nothing to say.</summary>
    public string? Notice { get; private set; }

    /// <summary>This PC's id, sent with the key: a hash of the computer's name, so the name itself isn't sent.</summary>
    private static string Machine => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16];

    /// <summary>Sends a key to the shop; a yes keeps it and unlocks, a no returns the shop's message.</summary>
    public async Task<ActivationResult> ActivateAsync(string key)
    {
        key = key.Trim();
        try
        {
            var answer = await AskAsync(key);
            AppLog.Info($"The shop {(answer.Ok ? "accepted" : "refused")} a product key");
            if (answer.Ok)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(new Kept(key)));
                IsOwned = true;
                Notice = null;
            }
            return answer;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            AppLog.Warn("Couldn't reach the shop to activate a key", ex);
            return new ActivationResult(false, "Couldn't reach our shop to check the key. Check the internet connection and try again.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Couldn't keep the product key", ex);
            return new ActivationResult(false, "The key is good, but it couldn't be kept on this PC: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the shop about the kept key, waiting at most <see cref="StartWait"/>: only a yes owns;
    /// a no forgets the key; no answer leaves this run as the trial.
    /// </summary>
    public void CheckOnStart()
    {
        string key;
        try
        {
            if (!File.Exists(path))
                return;
            key = JsonSerializer.Deserialize<Kept>(File.ReadAllText(path))?.Key ?? "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("The kept product key couldn't be read", ex);
            return;
        }

        // Run on the thread pool so the wait below can't stall on a continuation that needs this
        // thread. An answer that outlasts StartWait is dropped.
        var check = Task.Run(() => AskAsync(key));
        try
        {
            if (!check.Wait(StartWait))
            {
                Notice = "The shop didn't answer in time to check your product key, so this run is the free trial.";
                return;
            }
        }
        catch (AggregateException error)
        {
            AppLog.Warn("The kept product key couldn't be checked", error.InnerException ?? error);
            Notice = "The shop couldn't be reached to check your product key, so this run is the free trial.";
            return;
        }

        if (check.Result.Ok)
        {
            IsOwned = true;
            return;
        }
        AppLog.Info("The shop refused the kept product key; forgetting it");
        Notice = check.Result.Message;
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Warn("Couldn't forget the product key", ex); }
    }

    /// <summary>The shop's answer about a key: whether it unlocks this PC, and its message.</summary>
    private async Task<ActivationResult> AskAsync(string key)
    {
        using var response = await Http.PostAsJsonAsync(shopUrl, new { key, machine = Machine });
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<Answer>() ?? throw new JsonException("The shop's answer was empty.");
        return new ActivationResult(answer.Ok, answer.Message ?? "");
    }

    private sealed record Kept(string Key);

    private sealed record Answer(bool Ok, string? Message);
}
