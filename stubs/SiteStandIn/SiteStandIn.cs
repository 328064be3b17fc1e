// Stands in for the game site: its static feed (files served from a folder) and its log-upload
// endpoint (POST /api/logs). Not the real site: loopback only, plain HTTP, uploads kept in a folder.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SukiyakiLauncher.Stubs;

/// <summary>Serves a folder over HTTP and takes log uploads, logging each request as one line.</summary>
public sealed class SiteStandIn : IDisposable
{
    private readonly string _root, _token, _uploads;
    private readonly TextWriter _log;
    private readonly HttpListener _listener = new();

    public SiteStandIn(string siteRoot, int port, string token, string uploadsDir, TextWriter log)
    {
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(siteRoot)) + Path.DirectorySeparatorChar;
        (_token, _uploads, _log) = (token, Path.GetFullPath(uploadsDir), log);
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public string UploadUrl => BaseUrl + "/api/logs";

    /// <summary>Binds the port and answers requests in the background until disposed.</summary>
    public void Start()
    {
        Directory.CreateDirectory(_uploads);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { continue; }
                // A task per request, so a long download doesn't hold up a manifest fetch.
                _ = Task.Run(() => HandleAsync(ctx));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var (method, path, resp) = (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Response);
        (int Status, long Bytes) r = (500, 0);
        try
        {
            r = (method, path) switch
            {
                ("POST", "/api/logs") => await UploadAsync(ctx.Request, resp),
                ("GET", _) => await ServeAsync(resp, path),
                _ => await SendAsync(resp, 405, "only GET, and POST to /api/logs"),
            };
        }
        catch (Exception ex)
        {
            path += $" ({ex.GetType().Name})";
            try { resp.StatusCode = 500; resp.Close(); } catch { /* client gone */ }
        }
        lock (_log) { _log.WriteLine($"{method} {path} -> {r.Status} ({r.Bytes} bytes)"); }
    }

    private async Task<(int, long)> ServeAsync(HttpListenerResponse resp, string path)
    {
        var full = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(path).TrimStart('/')));
        // Nothing outside the site folder, whatever the path says.
        if (!full.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(full))
            return await SendAsync(resp, 404, "not found: " + path);
        await using var file = File.OpenRead(full);
        resp.ContentType = full.EndsWith(".json") ? "application/json" : "application/octet-stream";
        resp.ContentLength64 = file.Length;
        await file.CopyToAsync(resp.OutputStream);
        resp.Close();
        return (200, file.Length);
    }

    private async Task<(int, long)> UploadAsync(HttpListenerRequest req, HttpListenerResponse resp)
    {
        // Read the body first: answering over an unread body can reset the connection, hiding the reason.
        using var body = new MemoryStream();
        await req.InputStream.CopyToAsync(body);
        var given = req.Headers["X-Upload-Token"];
        if (given != _token)
            return await SendAsync(resp, 401, given is null ? "missing X-Upload-Token header" : "wrong upload token");
        if (!IsZip(body)) return await SendAsync(resp, 400, "body is not a zip archive");

        string ticket;
        do ticket = "SK-" + RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        while (File.Exists(Path.Combine(_uploads, ticket + ".zip")));
        await File.WriteAllBytesAsync(Path.Combine(_uploads, ticket + ".zip"), body.ToArray());
        await SendAsync(resp, 200, $"{{\"ticket\":\"{ticket}\"}}", "application/json");
        return (200, body.Length);
    }

    private static bool IsZip(MemoryStream body)
    {
        body.Position = 0;
        // Listing the entries reads the central directory, so a truncated zip fails too.
        try { using var zip = new ZipArchive(body, ZipArchiveMode.Read, true); return zip.Entries.Count >= 0; }
        catch (InvalidDataException) { return false; }
    }

    private static async Task<(int, long)> SendAsync(HttpListenerResponse resp, int status, string text,
        string type = "text/plain; charset=utf-8")
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        (resp.StatusCode, resp.ContentType, resp.ContentLength64) = (status, type, bytes.Length);
        await resp.OutputStream.WriteAsync(bytes);
        resp.Close();
        return (status, bytes.Length);
    }
}
