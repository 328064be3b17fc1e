using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.ViewModels;

/// <summary>One release of the changelog as the view shows it: a heading (date, version,
/// latest/installed marks), the summary and the "new" and "fixes" notes.</summary>
public sealed class ChangelogReleaseVm
{
    public ChangelogReleaseVm(ChangelogRelease release, string? latest, string? installed)
    {
        Version = release.Version;
        Date = release.Date ?? "";
        Summary = release.Summary;
        NewItems = release.New;
        FixItems = release.Fixes;
        IsLatest = !string.IsNullOrEmpty(latest) && release.Version == latest;
        IsInstalled = !string.IsNullOrEmpty(installed) && release.Version == installed;
    }

    public string Version { get; }
    public string VersionDisplay => MainViewModel.ShowVersion(Version);
    public string Date { get; }
    public bool HasDate => Date.Length > 0;
    public bool IsLatest { get; }
    public bool IsInstalled { get; }

    public string Summary { get; }
    public bool HasSummary => !string.IsNullOrWhiteSpace(Summary);
    public IReadOnlyList<string> NewItems { get; }
    public bool HasNew => NewItems.Count > 0;
    public IReadOnlyList<string> FixItems { get; }
    public bool HasFixes => FixItems.Count > 0;
}
