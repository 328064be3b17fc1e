using System.IO;

namespace SukiyakiLauncher.Services;

/// <summary>
/// The applications-menu entry of the Linux AppImage: a <c>.desktop</c> file under the user's
/// data home that runs this AppImage, with the launcher's icon in the hicolor theme.
/// </summary>
public static class DesktopIntegration
{
    private const string EntryName = "Sukiyaki Launcher";
    private const string FileStem = "sukiyaki-launcher";

    /// <summary>The AppImage this process runs from, or null outside an AppImage.</summary>
    public static string? CurrentAppImage()
    {
        var path = Environment.GetEnvironmentVariable("APPIMAGE");
        return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : null;
    }

    public static string DataHome()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return !string.IsNullOrEmpty(xdg)
            ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
    }

    public static string ApplicationsDir(string dataHome) => Path.Combine(dataHome, "applications");

    /// <summary>Writes the icon into the hicolor theme; returns the name an entry uses.</summary>
    public static string InstallIcon(string dataHome, byte[] png)
    {
        var dir = Path.Combine(dataHome, "icons", "hicolor", "256x256", "apps");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, FileStem + ".png"), png);
        return FileStem;
    }

    /// <summary>Writes the entry that runs <paramref name="appImage"/>; returns its path.</summary>
    public static string CreateEntry(string appsDir, string appImage, string icon)
    {
        Directory.CreateDirectory(appsDir);
        var path = Path.Combine(appsDir, FileStem + ".desktop");
        File.WriteAllText(path, Render(appImage, icon, ErrorReport.AppVersion()));
        return path;
    }

    public static bool HasEntry(string appsDir, string appImage) => EntriesFor(appsDir, appImage).Any();

    /// <summary>Rewrites the entries that run this AppImage but carry another name, icon or
    /// version (left by an older build); returns their paths.</summary>
    public static IReadOnlyList<string> FixExistingEntries(string appsDir, string appImage, string icon, string version)
    {
        var fixedEntries = new List<string>();
        foreach (var path in EntriesFor(appsDir, appImage).ToList())
        {
            var lines = File.ReadAllLines(path);
            if (lines.Contains("Name=" + EntryName) && lines.Contains("Icon=" + icon) && lines.Contains("X-AppImage-Version=" + version))
                continue;
            File.WriteAllText(path, Render(appImage, icon, version));
            fixedEntries.Add(path);
        }
        return fixedEntries;
    }

    private static IEnumerable<string> EntriesFor(string appsDir, string appImage)
    {
        if (!Directory.Exists(appsDir)) return [];
        return Directory.EnumerateFiles(appsDir, "*.desktop")
            .Where(p => File.ReadLines(p).Any(l => l.StartsWith("Exec=", StringComparison.Ordinal) && l.Contains(appImage, StringComparison.Ordinal)));
    }

    private static string Render(string appImage, string icon, string version) =>
        $"""
        [Desktop Entry]
        Type=Application
        Name={EntryName}
        Comment=Install, update and play the Sukiyaki games
        Exec="{appImage}" %U
        Icon={icon}
        Terminal=false
        Categories=Game;
        X-AppImage-Version={version}

        """;
}
