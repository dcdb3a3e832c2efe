// A stand-in for the publisher's web services, which can't be had here: the update check's version
// file, the shop that checks product keys, and support, which takes reports. One HttpListener on
// 127.0.0.1; SPEAKERSYNC_SERVICE=http://127.0.0.1:PORT points SpeakerSync at it.
using System.Net;
using System.Text;
using System.Text.Json;

namespace VendorSite;

public sealed class Site : IDisposable
{
    /// <summary>The shop's word on every key: this stand-in sells none, so it accepts none.</summary>
    public const string Refusal = "This product key isn't one the shop sold.";

    readonly HttpListener listener = new();
    readonly string? versionFile;
    readonly string reports;
    readonly object numbering = new();

    /// <param name="versionFile">The JSON served as /speakersync/downloads/version.json; without one, that is 404.</param>
    /// <param name="reports">Where each support report is kept, as report-N.json.</param>
    public Site(int port, string? versionFile, string reports)
    {
        this.versionFile = versionFile;
        this.reports = reports;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            using var response = context.Response;
            var (status, body) = Answer(context.Request);
            response.StatusCode = status;
            response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await response.OutputStream.WriteAsync(bytes);
        }
    }

    (int Status, string Body) Answer(HttpListenerRequest request)
    {
        var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        return (request.HttpMethod, request.Url!.AbsolutePath) switch
        {
            ("GET", "/speakersync/downloads/version.json") when versionFile is not null && File.Exists(versionFile) =>
                (200, File.ReadAllText(versionFile)),
            // An activation or a start-up check: {"key": ..., "machine": ...}.
            ("POST", "/speakersync/licence") => (200, JsonSerializer.Serialize(new { ok = false, message = Refusal })),
            // A report: {"what": ..., "log": ..., "note": ...}, kept as it came.
            ("POST", "/speakersync/support") => (200, JsonSerializer.Serialize(new { id = Keep(body) })),
            _ => (404, "{}"),
        };
    }

    /// <summary>Keeps a report under the next number, counting from 1.</summary>
    int Keep(string report)
    {
        lock (numbering)
        {
            Directory.CreateDirectory(reports);
            int id = Directory.GetFiles(reports, "report-*.json").Length + 1;
            File.WriteAllText(Path.Combine(reports, $"report-{id}.json"), report);
            return id;
        }
    }

    public void Dispose() => listener.Close();
}
