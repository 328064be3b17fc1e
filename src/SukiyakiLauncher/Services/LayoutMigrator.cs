using System.IO;

namespace SukiyakiLauncher.Services;

/// <summary>
/// One-time moves of older on-disk layouts into the current one. Each is idempotent and
/// best-effort: a move that fails is noted and the launcher starts anyway.
/// </summary>
public static class LayoutMigrator
{
    // The launcher's earlier name, and its data folder.
    private const string OldDataFolder = "delta-launcher";

    /// <summary>Moves the older launcher's data folder to the current data root while the
    /// new one doesn't exist yet.</summary>
    public static void RunDataRoot()
    {
        try
        {
            var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), OldDataFolder);
            var current = LauncherPaths.DataRoot;
            if (!Directory.Exists(old) || Directory.Exists(current)) return;
            Directory.Move(old, current);
            ErrorReport.Note($"moved the old data folder {old} to {current}");
        }
        catch (Exception ex)
        {
            ErrorReport.Note($"data folder migration skipped: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Moves single-game installs (<c>&lt;game root&gt;/&lt;channel&gt;</c>) under the
    /// default game's own folder (<c>&lt;game root&gt;/&lt;game id&gt;/&lt;channel&gt;</c>).</summary>
    public static void RunGameRoot(LauncherConfig config)
    {
        var root = config.InstallRoot ?? LauncherPaths.DefaultGameRoot();
        var game = GameRegistry.Get(null);
        foreach (var channel in game.Channels)
        {
            try
            {
                var old = Path.Combine(root, channel);
                var current = Path.Combine(root, game.Id, channel);
                if (!Directory.Exists(old) || Directory.Exists(current)) continue;
                Directory.CreateDirectory(Path.Combine(root, game.Id));
                Directory.Move(old, current);
                ErrorReport.Note($"moved the {channel} install {old} to {current}");
            }
            catch (Exception ex)
            {
                ErrorReport.Note($"install migration of {channel} skipped: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
