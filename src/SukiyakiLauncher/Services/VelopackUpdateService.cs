using Velopack;
using Velopack.Sources;

namespace SukiyakiLauncher.Services;

/// <summary>Velopack-backed self-update for the .NET launcher binary, fed from the site.</summary>
public sealed class VelopackUpdateService
{
    private readonly string _feedUrl;
    private readonly string _channel;

    public VelopackUpdateService(string feedBaseUrl, string channel = "stable")
    {
        _channel = channel;
        // For example, channel "stable" on Windows reads {feedBase}/launcher/win/stable.
        _feedUrl = $"{feedBaseUrl.TrimEnd('/')}/launcher/{VpkOs()}/{channel}";
    }

    /// <summary>
    /// A fresh manager is made per call. The property probes below swallow its failures as "not
    /// managed".
    /// </summary>
    private UpdateManager CreateManager() =>
        new(new SimpleWebSource(_feedUrl), new UpdateOptions { ExplicitChannel = _channel });

    /// <summary>True when running as an installed (updateable) Velopack app. False in a dev
    /// checkout or a portable first-run copy — both are normal, not errors.</summary>
    public bool IsManagedInstall
    {
        get { try { return CreateManager().IsInstalled; } catch { return false; } }
    }

    /// <summary>The installed launcher version, or null when not managed.</summary>
    public string? CurrentVersion
    {
        get { try { return CreateManager().CurrentVersion?.ToString(); } catch { return null; } }
    }

    /// <summary>Checks the feed. Null when there's nothing newer or this isn't a managed install.</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        var mgr = CreateManager();
        // Outside a managed install there is nothing to update, so the feed is never contacted.
        if (!mgr.IsInstalled) return null;
        return await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
    }

    /// <summary>Downloads the update, then applies it and restarts the launcher.
    /// Progress is 0-100.</summary>
    public async Task DownloadAndApplyAsync(UpdateInfo info, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var mgr = CreateManager();
        await mgr.DownloadUpdatesAsync(info, progress is null ? null : p => progress.Report(p), ct).ConfigureAwait(false);
        // Velopack ends this process to restart into the new version, so this has to be the last
        // step.
        mgr.ApplyUpdatesAndRestart(info);
    }

    public static string VpkOs()
    {
        if (OperatingSystem.IsWindows()) return "win";
        if (OperatingSystem.IsMacOS()) return "osx";
        // Any OS other than Windows or macOS falls back to "linux".
        return "linux";
    }
}
