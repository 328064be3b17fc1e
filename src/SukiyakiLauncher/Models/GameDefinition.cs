using System.Collections.Generic;

namespace SukiyakiLauncher.Models;

/// <summary>
/// A game the launcher knows how to manage.
/// </summary>
public sealed record GameDefinition
{
    /// <summary>
    /// Required members must be set when constructing; Channels needs at least one entry, since
    /// DefaultChannel reads index zero and throws on an empty list.
    /// </summary>
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Optional text fields default to empty strings rather than null, so views can bind them
    /// without null checks.
    /// </summary>
    public string Tagline { get; init; } = "";
    public string Badge { get; init; } = "";
    /// <summary>
    /// Hex color string, used when a definition sets no accent.
    /// </summary>
    public string Accent { get; init; } = "#008FEC";

    /// <summary>Icon asset URI.</summary>
    public string? IconAsset { get; init; }

    /// <summary>Banner asset URI.</summary>
    public string? BannerAsset { get; init; }

    /// <summary>Game folder in the feed.</summary>
    public required string FeedGamePath { get; init; }

    /// <summary>Executable candidate names.</summary>
    public required IReadOnlyList<string> ExeCandidates { get; init; }

    /// <summary>Channels the game ships; Channels[0] is the default.</summary>
    public required IReadOnlyList<string> Channels { get; init; }

    /// <summary>OS path tokens found in feed download paths.</summary>
    public required IReadOnlyList<string> OsTokens { get; init; }

    public bool HasChangelog { get; init; }

    public bool SupportsDeltas { get; init; }

    public bool UsesConsoleWrapper { get; init; }

    public bool ExeHeuristicFallback { get; init; }

    /// <summary>First channel in the list.</summary>
    public string DefaultChannel => Channels[0];
}
