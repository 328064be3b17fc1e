using System.IO;
using System.Text.Json;
using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Services;

/// <summary>
/// What is recorded on disk for an installed game: the <see cref="GameManifest"/> it was
/// installed from, saved in its install folder as the last step of an install.
/// </summary>
public sealed class InstallState
{
    private const string FileName = "install-state.json";

    private InstallState(GameManifest manifest) => Manifest = manifest;

    public GameManifest Manifest { get; }

    public string Version => Manifest.Latest;

    private static string PathFor(GameDefinition game, string channel) =>
        Path.Combine(LauncherPaths.InstallDir(game.Id, channel), FileName);

    /// <summary>The recorded install, or null when nothing (readable) is installed.</summary>
    public static InstallState? Read(GameDefinition game, string channel)
    {
        try
        {
            var path = PathFor(game, channel);
            if (!File.Exists(path)) return null;
            var manifest = JsonSerializer.Deserialize<GameManifest>(File.ReadAllText(path));
            return manifest is null ? null : new InstallState(manifest);
        }
        catch
        {
            return null;
        }
    }

    public static void Write(GameDefinition game, GameManifest manifest)
    {
        var path = PathFor(game, manifest.Channel);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(manifest));
        File.Move(tmp, path, overwrite: true);
    }
}
