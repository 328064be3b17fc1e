using System.IO;

namespace SukiyakiLauncher.Services;

/// <summary>
/// Where the launcher keeps its things: its data root (config, logs) under the user's local
/// application data, and the game root that holds one folder per game and channel.
/// </summary>
public static class LauncherPaths
{
    private static string? _gameRootOverride;

    /// <summary><c>SukiyakiLauncher</c> under local application data (on Linux that honours
    /// <c>XDG_DATA_HOME</c>).</summary>
    public static string DataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SukiyakiLauncher");

    public static string LogsDir() => Path.Combine(DataRoot, "logs");

    public static string DefaultGameRoot() => Path.Combine(DataRoot, "games");

    /// <summary>The install root the user picked; null goes back to the default.</summary>
    public static void SetGameRootOverride(string? path) =>
        _gameRootOverride = string.IsNullOrWhiteSpace(path) ? null : path;

    public static string GameRoot() => _gameRootOverride ?? DefaultGameRoot();

    /// <summary>One game's install folder for one channel.</summary>
    public static string InstallDir(string gameId, string channel) => Path.Combine(GameRoot(), gameId, channel);

    /// <summary>The OS token of the feed; null where no game ships.</summary>
    public static string? GameOs()
    {
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsLinux()) return "linux";
        return null;
    }
}
