using System.Text.Json.Serialization;

namespace SukiyakiLauncher.Models;

/// <summary>The change history a game's manifest points at: a list of releases.</summary>
public sealed class Changelog
{
    /// <summary>
    /// Missing keys keep these initializers, so a sparse changelog gives empty strings and lists
    /// instead of nulls.
    /// </summary>
    [JsonPropertyName("releases")]
    public List<ChangelogRelease> Releases { get; set; } = new();
}

/// <summary>One release entry in the change history.</summary>
public sealed class ChangelogRelease
{
    /// <summary>
    /// Date is the only member left null when the key is absent.
    /// </summary>
    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";

    // What is new in this release.
    [JsonPropertyName("new")]
    public List<string> New { get; set; } = new();

    // What this release fixes.
    [JsonPropertyName("fixes")]
    public List<string> Fixes { get; set; } = new();
}
