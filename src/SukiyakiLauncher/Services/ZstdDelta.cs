/*
 * Patches a file by running the zstd command-line tool rather than an in-process library.
 * ResolveZstdPath prefers a copy bundled under Assets/zstd/<rid> next to the app (any non-Windows
 * OS uses the linux folder), and ApplyPatchAsync starts it with the patch arguments, collects
 * stderr, and throws InvalidOperationException on a start failure or a nonzero exit.
 */
using System.Diagnostics;
using System.IO;

namespace SukiyakiLauncher.Services;

/// <summary>Applies a zstd --patch-from delta by shelling out to the zstd CLI.
/// Long window 31 = 2 GiB match-window so patches over the big archives
/// match against multi-gigabyte basis files.</summary>
public sealed class ZstdDelta
{
    public int LongWindowLog { get; init; } = 31;

    public string ResolveZstdPath()
    {
        var binName = OperatingSystem.IsWindows() ? "zstd.exe" : "zstd";
        var rid = OperatingSystem.IsWindows() ? "win" : "linux";
        var relative = Path.Combine(AppContext.BaseDirectory, "Assets", "zstd", rid, binName);
        // Otherwise the bare name is handed to Process.Start, which looks it up on PATH.
        return File.Exists(relative) ? relative : binName;
    }

    public async Task ApplyPatchAsync(string baseFile, string patchFile, string outFile, CancellationToken ct)
    {
        var zstdPath = ResolveZstdPath();
        var psi = new ProcessStartInfo
        {
            FileName = zstdPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-d");
        psi.ArgumentList.Add($"--long={LongWindowLog}");
        psi.ArgumentList.Add("--patch-from");
        psi.ArgumentList.Add(baseFile);
        psi.ArgumentList.Add(patchFile);
        psi.ArgumentList.Add("-o");
        psi.ArgumentList.Add(outFile);
        // -f lets zstd overwrite an outFile that already exists.
        psi.ArgumentList.Add("-f");

        Process proc;
        try
        {
            proc = Process.Start(psi) ?? throw new InvalidOperationException("could not start '" + zstdPath + "'");
        }
        catch (Exception ex)
        {
            // A missing binary and a null process both surface as the same exception type, naming
            // the path that was tried.
            throw new InvalidOperationException("zstd not available ('" + zstdPath + "'): " + ex.Message, ex);
        }

        using (proc)
        // A cancelled update must not leave zstd writing in the background.
        using (ct.Register(() => proc.Kill()))
        {
            // stderr is drained to the end before waiting, so a full pipe cannot stall zstd before
            // it exits.
            var stderr = await proc.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            if (proc.ExitCode != 0)
            {
                throw new InvalidOperationException($"zstd exited {proc.ExitCode}: {stderr.Trim()}");
            }
        }
    }
}
