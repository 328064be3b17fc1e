using System.IO;

namespace SukiyakiLauncher.Services;

/// <summary>
/// Per-run log files in the launcher's logs folder. Every launch tees its game output into one
/// timestamped file, so an early crash — which is exactly when the in-memory pane is lost —
/// still leaves evidence behind. <see cref="Rotate"/> keeps the most recent runs and prunes
/// the rest, so the folder can't grow without bound.
///
/// Each file's name carries the game id so <see cref="LatestRunLog"/> can find one game's
/// newest run and never points at another game's log.
/// </summary>
public static class RunLogStore
{
    /// <summary>How many runs to keep; older files are deleted by <see cref="Rotate"/>.</summary>
    private const int KeepRuns = 10;

    private const string Suffix = ".log";

    private const string StampFormat = "yyyyMMdd-HHmmss";

    /// <summary>A fresh timestamped path for this run's log file. The caller owns only the
    /// path — the file is opened (and created) by whoever writes to it.</summary>
    public static string NewRunLogPath(string gameId, string channel)
    {
        // This uses local time. The fixed-width stamp sorts as text in time order, and two
        // launches within the same second get the same path.
        var stamp = DateTime.Now.ToString(StampFormat);
        return Path.Combine(LauncherPaths.LogsDir(), $"{Prefix(gameId)}{Sanitize(channel)}-{stamp}{Suffix}");
    }

    /// <summary>Newest run log for <paramref name="gameId"/> (logs without a game id are
    /// filed under "unknown"); null if there isn't one.</summary>
    public static string? LatestRunLog(string? gameId = null)
    {
        try
        {
            // A null id searches the "unknown" files, matching how NewRunLogPath names them.
            return RunLogs(gameId).OrderByDescending(Stamp, StringComparer.Ordinal).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Keep the most recent <see cref="KeepRuns"/> of this game's run logs, delete
    /// the rest. Best-effort: a file that won't delete (still open, permissions) is skipped.</summary>
    public static void Rotate(string gameId)
    {
        try
        {
            // ToList takes the whole listing before any delete. Everything past the ten newest by
            // stamp is removed, whatever its channel.
            foreach (var old in RunLogs(gameId).OrderByDescending(Stamp, StringComparer.Ordinal).Skip(KeepRuns).ToList())
            {
                try { File.Delete(old); } catch { /* still open / locked — try next time */ }
            }
        }
        catch
        {
            // Listing failed — nothing to prune; the current run's log is still written.
        }
    }

    // Run files are `<gameId>-<channel>-<stamp>.log`; a missing game id becomes "unknown".
    private static string Prefix(string? gameId) => Sanitize(gameId) + "-";

    private static IEnumerable<string> RunLogs(string? gameId)
    {
        var dir = LauncherPaths.LogsDir();
        // If the folder doesn't exist yet, this returns nothing, so early calls neither prune nor
        // find anything.
        if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
        return Directory.EnumerateFiles(dir, Prefix(gameId) + "*" + Suffix);
    }

    // Runs sort by their stamp, whichever channel comes before it in the name.
    private static string Stamp(string path) => path[^(StampFormat.Length + Suffix.Length)..];

    // Defensive for a game id *or* a channel: only letters/digits/-/_ survive.
    private static string Sanitize(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return "unknown";
        // For example, "beta/1" becomes "beta1", and a token with nothing allowed left, like "//",
        // becomes "unknown".
        var clean = new string(token.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return clean.Length == 0 ? "unknown" : clean;
    }
}
