/*
 * Installs or updates one game channel from a manifest, file by file. For each file, InstallAsync
 * keeps a local copy whose sha256 already matches. Otherwise it tries a zstd delta from the
 * installed version through TryPatchAsync, and falls back to a full DownloadAsync into a ".part"
 * file. Both paths verify size and sha256 before anything replaces the target. The install state
 * is written only after every file is in place, so the previously recorded version governs delta
 * choice until then.
 */
using System.IO;
using System.Security.Cryptography;
using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Services;

/// <summary>
/// What Compare reports for an installed state against a manifest.
/// </summary>
public enum UpdateStatus
{
    NotInstalled,
    UpdateAvailable,
    UpToDate,
}

/// <summary>
/// Installs and updates a game from its manifest. A local file whose sha256 already matches is
/// kept; where the game ships deltas and one starts from the installed version, the zstd patch
/// is fetched and applied; otherwise (or when the patched file comes out wrong) the whole file
/// is downloaded. Every download is checked by size and sha256 in a temporary file before it
/// is moved into place, and the install state is written last, so an interrupted run keeps
/// the old one.
/// </summary>
public sealed class GameUpdater
{
    /// <summary>
    /// Progress is reported at most once per 262144 bytes downloaded, not on every buffer read.
    /// </summary>
    private const int ReportEveryBytes = 256 * 1024;

    private readonly HttpClient _http;
    private readonly ManifestClient _manifests;
    private readonly ZstdDelta _zstd;

    public GameUpdater(HttpClient http, ManifestClient manifests, ZstdDelta zstd)
    {
        _http = http;
        _manifests = manifests;
        _zstd = zstd;
    }

    /// <summary>
    /// Only exact string equality counts as up to date, so any other installed version, older or
    /// newer, gives UpdateAvailable.
    /// </summary>
    public UpdateStatus Compare(GameDefinition game, GameManifest manifest, InstallState? installed) =>
        installed is null ? UpdateStatus.NotInstalled
        : installed.Version == manifest.Latest ? UpdateStatus.UpToDate
        : UpdateStatus.UpdateAvailable;

    public async Task InstallAsync(GameDefinition game, GameManifest manifest, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var dir = LauncherPaths.InstallDir(game.Id, manifest.Channel);
        Directory.CreateDirectory(dir);
        // The running platform's OS token picks the feed folder; the manifest's own OS is used
        // only where the platform has none.
        var baseUrl = _manifests.GameBaseUrl(game, manifest.Channel, LauncherPaths.GameOs() ?? manifest.Os);
        // Read before any file changes; this is the version that deltas must start from.
        var installedVersion = InstallState.Read(game, manifest.Channel)?.Version;
        // At least 1, so an empty manifest never divides by zero in the progress fractions.
        long total = Math.Max(1, manifest.Files.Sum(f => f.Size));
        long done = 0;

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(dir, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            progress.Report(new UpdateProgress("Checking", (double)done / total, file.Path));

            // A target whose hash already matches needs no network work at all.
            if (!File.Exists(target) || !HashMatches(await HashFileAsync(target, ct), file.Sha256))
            {
                // A delta applies only to an existing file and only when it starts from the
                // installed version at the same path.
                var delta = game.SupportsDeltas && installedVersion != null && File.Exists(target)
                    ? manifest.Deltas.FirstOrDefault(d => d.From == installedVersion && d.Path == file.Path)
                    : null;
                if (delta is null || !await TryPatchAsync(baseUrl, manifest, delta, file, target, ct))
                {
                    // Captured so the callback adds this file's byte count to the bytes already
                    // done, e.g. at=1000000, n=262144, total=2000000 gives 0.631.
                    var at = done;
                    await DownloadAsync(Join(baseUrl, manifest.FullPath, file.Path), file.Size, file.Sha256, target + ".part",
                        n => progress.Report(new UpdateProgress("Downloading", (double)(at + n) / total, file.Path)), ct);
                    // Reached only after DownloadAsync has verified the size and hash, so the
                    // target is never replaced by a bad file.
                    File.Move(target + ".part", target, overwrite: true);
                }
            }

            // Executable bits are set on every pass, including files that were kept, so an
            // existing install regains them.
            if (!OperatingSystem.IsWindows() && IsExecutable(game, target))
                File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            // Advances by the manifest size whether the file was kept, patched or downloaded.
            done += file.Size;
        }

        // Written last, so an interrupted run leaves the old version recorded.
        InstallState.Write(game, manifest);
        progress.Report(new UpdateProgress("Done", 1, manifest.Latest));
    }

    // A patch that can't be had or comes out wrong is not fatal: the whole file follows.
    private async Task<bool> TryPatchAsync(string baseUrl, GameManifest manifest, ManifestDelta delta, ManifestFile file, string target, CancellationToken ct)
    {
        var patch = target + ".patch.part";
        var patched = target + ".new.part";
        try
        {
            // The patch download reports no progress.
            await DownloadAsync(Join(baseUrl, manifest.DeltaPath, delta.Patch), delta.Size, delta.Sha256, patch, _ => { }, ct);
            await _zstd.ApplyPatchAsync(target, patch, patched, ct);
            // The patched output must hash to the full file's sha256 before it may replace the
            // target.
            if (!HashMatches(await HashFileAsync(patched, ct), file.Sha256))
            {
                ErrorReport.Note($"delta for {file.Path} gave a wrong sha256; downloading the whole file");
                return false;
            }
            File.Move(patched, target, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorReport.Note($"delta for {file.Path} failed ({ex.Message}); downloading the whole file");
            return false;
        }
        finally
        {
            // Both temporary files are removed on success, failure and cancellation alike.
            File.Delete(patch);
            File.Delete(patched);
        }
    }

    // Streams url into tmp while hashing; a wrong size or sha256 deletes it and throws.
    private async Task DownloadAsync(string url, long size, string sha256, string tmp, Action<long> onBytes, CancellationToken ct)
    {
        try
        {
            // Headers only, so the body streams into the file instead of being buffered in memory.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long written = 0, reported = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    written += read;
                    // Aborts as soon as the stream exceeds the expected size.
                    if (written > size) throw new InvalidDataException($"{Path.GetFileName(url)} is larger than the manifest says.");
                    hash.AppendData(buffer, 0, read);
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    if (written - reported >= ReportEveryBytes) { reported = written; onBytes(written); }
                }
                // A short body is rejected too.
                if (written != size)
                    throw new InvalidDataException($"{Path.GetFileName(url)}: expected {size} bytes, got {written}.");
            }
            // ToHexString gives upper case, and the comparison ignores case.
            if (!HashMatches(Convert.ToHexString(hash.GetHashAndReset()), sha256))
                throw new InvalidDataException($"{Path.GetFileName(url)}: sha256 mismatch.");
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file before rethrowing.
            File.Delete(tmp);
            throw;
        }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
    }

    private static bool HashMatches(string actual, string expected) =>
        string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);

    private static bool IsExecutable(GameDefinition game, string path) =>
        game.ExeCandidates.Contains(Path.GetFileName(path)) || GameLauncher.LooksExecutable(path);

    private static string Join(params string[] parts) =>
        string.Join('/', parts.Where(p => p.Length > 0).Select(p => p.Trim('/')));
}
