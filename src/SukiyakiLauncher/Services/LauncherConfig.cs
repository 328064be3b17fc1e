using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Services;

/// <summary>
/// The launcher's settings, kept as <c>config.json</c> in the data root. A missing or
/// unreadable file gives the defaults; the file may point the feed and the log upload at
/// another site.
/// </summary>
public sealed class LauncherConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string FilePath => Path.Combine(LauncherPaths.DataRoot, "config.json");

    /// <summary>The install root the user chose; null is the default game root.</summary>
    [JsonPropertyName("installRoot")]
    public string? InstallRoot { get; set; }

    [JsonPropertyName("feedBaseUrl")]
    public string FeedBaseUrl { get; set; } = "https://sukiyaki.games/feed";

    [JsonPropertyName("logUploadUrl")]
    public string LogUploadUrl { get; set; } = "https://sukiyaki.games/api/logs";

    [JsonPropertyName("selectedGameId")]
    public string? SelectedGameId { get; set; }

    /// <summary>The chosen release channel, per game id.</summary>
    [JsonPropertyName("channels")]
    public Dictionary<string, string> Channels { get; set; } = new();

    /// <summary>Extra launch flags, per game id.</summary>
    [JsonPropertyName("launchFlags")]
    public Dictionary<string, string> LaunchFlags { get; set; } = new();

    [JsonPropertyName("machineIdFallback")]
    public string? MachineIdFallback { get; set; }

    [JsonIgnore]
    public string SelectedGameIdOrDefault => GameRegistry.Get(SelectedGameId).Id;

    public static LauncherConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(FilePath)) ?? new LauncherConfig();
        }
        catch (Exception ex)
        {
            ErrorReport.Note($"config unreadable, using defaults: {ex.GetType().Name}: {ex.Message}");
        }
        return new LauncherConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(LauncherPaths.DataRoot);
        // MachineId keeps its fallback through a config of its own; an older copy must not drop it.
        MachineIdFallback ??= Load().MachineIdFallback;
        // Write beside and swap, so a crash mid-write never leaves a torn config.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>The stored channel while the game still ships it, else its default.</summary>
    public string ChannelFor(GameDefinition game) =>
        Channels.TryGetValue(game.Id, out var channel) && game.Channels.Contains(channel)
            ? channel
            : game.DefaultChannel;

    public void SetChannel(GameDefinition game, string channel) => Channels[game.Id] = channel;

    public string FlagsFor(GameDefinition game) => LaunchFlags.GetValueOrDefault(game.Id, "");

    public void SetLaunchFlags(GameDefinition game, string flags)
    {
        if (string.IsNullOrWhiteSpace(flags)) LaunchFlags.Remove(game.Id);
        else LaunchFlags[game.Id] = flags;
    }
}
