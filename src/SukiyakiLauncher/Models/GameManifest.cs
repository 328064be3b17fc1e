/*
 * Per-game state stored as JSON, with lower-camel-case keys fixed by JsonPropertyName, so renaming
 * a property keeps the stored format. Strings default to empty and lists to new empty lists, so a
 * new manifest, or one read from JSON that lacks a key, has no null there.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SukiyakiLauncher.Models;

/// <summary>
/// On-disk state recorded for each installed game.
/// </summary>
public sealed class GameManifest
{
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [JsonPropertyName("os")]
    public string Os { get; set; } = "";

    [JsonPropertyName("latest")]
    public string Latest { get; set; } = "";

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new();

    [JsonPropertyName("deltas")]
    public List<ManifestDelta> Deltas { get; set; } = new();

    [JsonPropertyName("fullPath")]
    public string FullPath { get; set; } = "";

    [JsonPropertyName("deltaPath")]
    public string DeltaPath { get; set; } = "";

    [JsonPropertyName("changelogUrl")]
    public string ChangelogUrl { get; set; } = "";
}
