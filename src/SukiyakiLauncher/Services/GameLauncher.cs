using System.IO;
using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Services;

/// <summary>Finds the program to start in a game's install folder.</summary>
public sealed class GameLauncher
{
    /// <summary>The first of the game's executable candidates present in its install folder;
    /// else, where the game allows it, an executable found there by its shape. Null when none.</summary>
    public string? FindExecutablePath(GameDefinition game, string channel)
    {
        var dir = LauncherPaths.InstallDir(game.Id, channel);
        if (!Directory.Exists(dir)) return null;
        foreach (var name in game.ExeCandidates)
        {
            var path = Path.Combine(dir, name);
            if (File.Exists(path)) return path;
        }
        if (!game.ExeHeuristicFallback) return null;
        return Directory.EnumerateFiles(dir).Where(LooksExecutable).Order(StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>The <c>&lt;name&gt;.console.exe</c> beside the executable, for games whose
    /// console wrapper carries the output; null otherwise.</summary>
    public string? FindConsoleExecutablePath(GameDefinition game, string channel)
    {
        if (!game.UsesConsoleWrapper) return null;
        var exe = FindExecutablePath(game, channel);
        if (exe is null) return null;
        var console = Path.Combine(Path.GetDirectoryName(exe)!, Path.GetFileNameWithoutExtension(exe) + ".console.exe");
        return File.Exists(console) ? console : null;
    }

    internal static bool LooksExecutable(string path)
    {
        if (OperatingSystem.IsWindows())
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                   && !path.EndsWith(".console.exe", StringComparison.OrdinalIgnoreCase);
        if (path.EndsWith(".x86_64", StringComparison.Ordinal) || path.EndsWith(".arm64", StringComparison.Ordinal))
            return true;
        return (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0;
    }
}
