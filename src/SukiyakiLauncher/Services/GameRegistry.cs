using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Services;

/// <summary>The games the launcher manages, in card order; the first is the default.</summary>
public static class GameRegistry
{
    public static IReadOnlyList<GameDefinition> All { get; } =
    [
        new GameDefinition
        {
            Id = "shplong",
            DisplayName = "Shplong",
            Tagline = "Ships, plunder and a very long sea.",
            Badge = "Early access",
            Accent = "#008FEC",
            FeedGamePath = "shplong",
            ExeCandidates = ["Shplong.exe", "shplong.x86_64"],
            Channels = ["release", "beta"],
            OsTokens = ["windows", "linux"],
            HasChangelog = true,
            SupportsDeltas = true,
        },
        // A Godot export: one channel, and on Windows a console wrapper that carries the output.
        new GameDefinition
        {
            Id = "tidepool",
            DisplayName = "Tidepool",
            Tagline = "A small puzzle by the shore.",
            Accent = "#2BB673",
            FeedGamePath = "tidepool",
            ExeCandidates = ["Tidepool.exe", "Tidepool.x86_64"],
            Channels = ["release"],
            OsTokens = ["windows", "linux"],
            UsesConsoleWrapper = true,
            ExeHeuristicFallback = true,
        },
    ];

    /// <summary>The game with this id; an unknown id falls back to the first game.</summary>
    public static GameDefinition Get(string? id) =>
        All.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.Ordinal)) ?? All[0];
}
