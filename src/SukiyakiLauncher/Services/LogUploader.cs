using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Services;

/// <summary>
/// The server's answer to a successful upload. A one-member record so the extension can grow
/// without breaking old launchers — every reader ignores what it doesn't know.
/// </summary>
public sealed record UploadResult(string Ticket);

/// <summary>A failure the caller should show verbatim — the server said no, and why.</summary>
public sealed class LogUploadException : Exception
{
    public LogUploadException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Ships a redacted log bundle to the site and returns the short ticket the server handed
/// back. POST application/zip to the configured upload URL, authenticated with
/// <see cref="BuildSecrets.UploadToken"/>.
///
/// Transient failures (5xx, timeouts, connection drops) are retried with exponential backoff;
/// 4xx never is — a rejected upload isn't going to succeed on attempt two, and the status text
/// it returns is the whole point of the exercise.
/// </summary>
public sealed class LogUploader
{
    private const int MaxAttempts = 4;
    private const int PerAttemptTimeoutSeconds = 60;

    private readonly HttpClient _http;
    private readonly string _uploadUrl;

    public LogUploader(HttpClient http, string uploadUrl)
    {
        _http = http;
        _uploadUrl = uploadUrl;
    }

    /// <summary>True only when a token was baked in (a release build) — the UI's "can I
    /// upload?" switch.</summary>
    public bool IsEnabled => BuildSecrets.HasUploadToken;

    /// <summary>
    /// Uploads <paramref name="zipPath"/>, reporting short status lines through
    /// <paramref name="progress"/>. Throws <see cref="OperationCanceledException"/> when
    /// <paramref name="ct"/> fires, and <see cref="LogUploadException"/> when the upload can't
    /// succeed or the last retry also failed (wrapping that transport error).
    /// </summary>
    public async Task<UploadResult> UploadAsync(string zipPath, IProgress<string>? progress, CancellationToken ct)
    {
        // Only the latest transient failure is kept. It becomes the message and inner exception of
        // the final error.
        Exception? transient = null;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(attempt == 1 ? "Uploading…" : $"Retrying… (attempt {attempt}/{MaxAttempts})");

            try
            {
                // AttemptAsync reopens the file every time, so each retry sends the bundle from
                // its first byte.
                return await AttemptAsync(zipPath, ct).ConfigureAwait(false);
            }
            catch (LogUploadException)
            {
                throw; // a definitive server answer — retrying changes nothing
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller's own token fired, so the cancel propagates instead of counting as a
                // retryable timeout.
                throw;
            }
            catch (OperationCanceledException ex) // our per-attempt timeout, not the user's cancel
            {
                transient = new IOException("Upload timed out.", ex);
            }
            catch (HttpRequestException ex)
            {
                transient = ex;
            }
            catch (IOException ex)
            {
                transient = ex;
            }

            if (attempt < MaxAttempts)
            {
                // There are only MaxAttempts - 1 waits: after attempts 1, 2 and 3, doubling from
                // 1s. Nothing waits after the last attempt.
                var wait = TimeSpan.FromSeconds(1 << (attempt - 1)); // 1s, 2s, 4s
                progress?.Report($"Upload failed; retrying in {wait.TotalSeconds:0}s…");
                // This is outside the try, so a cancel during the wait surfaces as
                // OperationCanceledException rather than another retry.
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }

        throw new LogUploadException(
            $"Upload failed after {MaxAttempts} attempts: {transient?.Message ?? "unknown error"}", transient);
    }

    private async Task<UploadResult> AttemptAsync(string zipPath, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each attempt gets its own 60-second budget, linked to the caller's token so either one
        // cancels it.
        linked.CancelAfter(TimeSpan.FromSeconds(PerAttemptTimeoutSeconds));

        using var content = new StreamContent(File.OpenRead(zipPath));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

        using var req = new HttpRequestMessage(HttpMethod.Post, _uploadUrl) { Content = content };
        req.Headers.TryAddWithoutValidation("X-Upload-Token", BuildSecrets.UploadToken);

        // ResponseHeadersRead returns once the headers arrive, and the body reads below still run
        // under the per-attempt token.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                                    .ConfigureAwait(false);

        var code = (int)resp.StatusCode;
        // Any 4xx ends the whole upload. Other non-2xx codes fall through to
        // EnsureSuccessStatusCode and are retried.
        if (code is >= 400 and < 500)
        {
            var body = await SafeReadError(resp, linked.Token).ConfigureAwait(false);
            throw new LogUploadException($"Upload rejected ({code}): {body}");
        }

        resp.EnsureSuccessStatusCode(); // 5xx → HttpRequestException, which the caller retries

        var result = await resp.Content.ReadFromJsonAsync<UploadResult>(linked.Token).ConfigureAwait(false);
        // A 2xx with a missing or blank answer is treated as definitive and is not retried.
        if (result is null || string.IsNullOrWhiteSpace(result.Ticket))
            throw new LogUploadException("The server accepted the upload but returned no ticket.");
        return result;
    }

    // Best effort: never let reading the error body of a 4xx turn into a *different* failure.
    private static async Task<string> SafeReadError(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var body = (await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            // For example, a 1,000-char body is cut to its first 300 chars, and an all-whitespace
            // body shows the reason phrase instead.
            return body.Length == 0 ? (resp.ReasonPhrase ?? "rejected") : body.Length > 300 ? body[..300] : body;
        }
        catch
        {
            return resp.ReasonPhrase ?? "rejected";
        }
    }
}
