using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SukiyakiLauncher.Services;

/// <summary>
/// The launcher's error log: dated reports of what went wrong, and one-line notes of what the
/// launcher did on its own (migrations, menu repairs). Writing is best-effort — a log that
/// can't be written must never become a second failure.
/// </summary>
public static class ErrorReport
{
    private static readonly object Lock = new();

    public static string LogPath() => Path.Combine(LauncherPaths.LogsDir(), "launcher-errors.log");

    /// <summary>Appends a report of <paramref name="ex"/> and returns its text, for the
    /// error overlay and the clipboard.</summary>
    public static string Capture(string context, Exception ex, string launcherVersion)
    {
        var text =
            $"[{Stamp()}] Error while {context}{Environment.NewLine}" +
            $"Launcher: {launcherVersion}{Environment.NewLine}" +
            $"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}){Environment.NewLine}" +
            ex;
        Append(text + Environment.NewLine + Environment.NewLine);
        return text;
    }

    public static void Note(string line) => Append($"[{Stamp()}] {line}{Environment.NewLine}");

    /// <summary>The assembly's informational version (what the build was stamped with).</summary>
    public static string AppVersion() =>
        typeof(ErrorReport).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "unknown";

    private static string Stamp() => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");

    private static void Append(string text)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(LauncherPaths.LogsDir());
                File.AppendAllText(LogPath(), text);
            }
        }
        catch
        {
            // Nowhere left to report to.
        }
    }
}
