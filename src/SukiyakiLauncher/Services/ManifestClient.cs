using System.Net.Http.Json;
using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Services;

/// <summary>Fetches <see cref="GameManifest"/> and (optional) changelog JSON from one game's
/// slice of the site, given its path and the channel/os to read. One instance serves any
/// number of games — the base is the shared feed root, never per-game.</summary>
public sealed class ManifestClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ManifestClient(HttpClient http, string baseUrl)
    {
        _http = http;
        // The slash is trimmed once here, so every joined URL has exactly one slash after the
        // root.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>Where a game's manifest lives on the site, under the game's feed path.</summary>
    public string GameBaseUrl(GameDefinition game, string channel, string os) =>
        $"{_baseUrl}/{game.FeedGamePath}/{channel}/{os}";

    public async Task<GameManifest?> FetchManifestAsync(
        GameDefinition game, string channel, string os, CancellationToken ct = default)
    {
        // For example, feed path "p", channel "stable" and os "linux" give
        // {root}/p/stable/linux/manifest.json.
        var url = GameBaseUrl(game, channel, os) + "/manifest.json";
        // Unlike the changelog fetch, errors here propagate to the caller. A JSON null body yields
        // null.
        return await _http.GetFromJsonAsync<GameManifest>(url, ct).ConfigureAwait(false);
    }

    /// <summary>Fetches the change history referenced by the manifest. Best-effort: its URL
    /// is resolved by joining (see <see cref="ResolveChangelogUrl"/>) or read verbatim when
    /// absolute. Not reachable online means no changelog, not a failed update check.</summary>
    public async Task<Changelog?> FetchChangelogAsync(GameManifest manifest, CancellationToken ct = default)
    {
        var url = ResolveChangelogUrl(manifest.ChangelogUrl);
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            return await _http.GetFromJsonAsync<Changelog>(url, ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    // The changelog URL may arrive either absolute or relative to the feed root (the shared
    // base this client was constructed with). Join it to _baseUrl, which has already had any
    // trailing slash stripped.
    private string ResolveChangelogUrl(string changelogUrl)
    {
        if (string.IsNullOrEmpty(changelogUrl)) return "";
        // The prefix test covers both http and https. Anything else is treated as relative to the
        // feed root.
        if (changelogUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return changelogUrl;
        // "/notes/cl.json" and "notes/cl.json" both become {root}/notes/cl.json.
        return _baseUrl + "/" + changelogUrl.TrimStart('/');
    }
}
