using System.Text.Json.Serialization;

namespace SukiyakiLauncher.Models;

/// <summary>One file of the latest build, relative to the install folder.</summary>
public sealed record ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>Lower- or upper-case hex; compared case-insensitively.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";
}

/// <summary>A zstd patch that turns file <see cref="Path"/> of build <see cref="From"/> into
/// the latest build's file.</summary>
public sealed record ManifestDelta
{
    [JsonPropertyName("from")]
    public string From { get; init; } = "";

    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    /// <summary>The patch's file name under the manifest's delta path.</summary>
    [JsonPropertyName("patch")]
    public string Patch { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";
}
