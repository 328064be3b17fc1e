/*
 * Drives the launcher's main window: it picks a game and release channel, checks a remote manifest
 * against the local install, installs or updates through GameUpdater, runs the game in a
 * GameSession with its output streamed into a bounded log list, and uploads log bundles or bug
 * reports. Most actions are relay commands that share the IsBusy and IsGameRunning flags, and the
 * Enabled and IsAction properties are computed from those flags, so only one long operation runs
 * at a time. RefreshAsync is the central step: selection changes, closing settings and finished
 * installs all call it to recompute status text, card tone, version display and Play/Update state.
 * Game output arrives on background threads into a concurrent queue that a 100 ms UI timer drains,
 * and exit handling is posted back to the UI thread. InitializeAsync is not called from the
 * constructor; it runs the menu sync, the launcher update check and the first refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiyakiLauncher.Models;
using SukiyakiLauncher.Services;

namespace SukiyakiLauncher.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Loaded once in the constructor; game, channel, launch flag and install root changes are
    /// written back to it and saved right away.
    /// </summary>
    private readonly LauncherConfig _config;
    private readonly ManifestClient _manifestClient;
    private readonly GameUpdater _updater;
    private readonly GameLauncher _launcher;
    private readonly VelopackUpdateService _selfUpdate;

    private readonly LogUploader _uploader;
    /// <summary>
    /// Last manifest fetched by RefreshAsync; it is cleared when the selected game changes, and
    /// Update and ConfirmUpdateAsync do nothing while it is null.
    /// </summary>
    private GameManifest? _manifest;
    /// <summary>
    /// Result of comparing the manifest with the installed state; Update reads it to choose between
    /// install and update wording.
    /// </summary>
    private UpdateStatus _status = UpdateStatus.NotInstalled;
    /// <summary>
    /// Exists only while ConfirmUpdateAsync runs an install, so CancelUpdate has nothing to cancel
    /// at other times.
    /// </summary>
    private CancellationTokenSource? _installCts;
    // Non-null only while a launcher update is ready to apply.
    private Velopack.UpdateInfo? _pendingLauncherUpdate;

    /// <summary>
    /// Setting it through the property runs OnSelectedGameChanged; the header, channel selector and
    /// card properties are re-notified through the attributes below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChangelogToggle))]
    [NotifyPropertyChangedFor(nameof(ChannelSelectorVisible))]
    [NotifyPropertyChangedFor(nameof(HeaderTitle))]
    [NotifyPropertyChangedFor(nameof(SelectedCard))]
    private GameDefinition _selectedGame;

    public bool HasChangelogToggle => SelectedGame.HasChangelog;
    // Hide the selector for single-channel games.
    public bool ChannelSelectorVisible => SelectedGame.Channels.Count > 1;
    public string HeaderTitle => SelectedGame.DisplayName;

    /// <summary>
    /// Matched by reference against each card's Game, so SelectedGame has to be one of the
    /// instances the cards were built from.
    /// </summary>
    public GameCardVm? SelectedCard => GameCards.First(c => ReferenceEquals(c.Game, SelectedGame));

    /// <summary>
    /// False while VersionValue is empty, for example for a game not offered on this OS, or when
    /// offline without an install.
    /// </summary>
    public bool HasVersionInfo => VersionValue.Length > 0;

    [ObservableProperty]
    private string _selectedChannel = "release";

    /// <summary>The release channels of the selected game.</summary>
    public ObservableCollection<string> Channels { get; } = [];

    public ObservableCollection<ChangelogReleaseVm> ChangelogReleases { get; } = [];

    /// <summary>
    /// One card per registered game, built once; UpdateCards refreshes their selection, status line
    /// and tone in place.
    /// </summary>
    public ObservableCollection<GameCardVm> GameCards { get; } =
        new(GameRegistry.All.Select(g => new GameCardVm(g)));

    [ObservableProperty]
    private string _statusText = "Starting…";

    [ObservableProperty]
    private string _versionLabel = "VERSION";

    // Left empty until the status line resolves, then shows just the bare version (no build
    // hash or "v" prefix); a "current → latest" pair when an update exists.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVersionInfo))]
    private string _versionValue = "";

    [ObservableProperty]
    private string _updateButtonText = "Update";

    [ObservableProperty]
    private string _playButtonText = "Play";

    /// <summary>
    /// Status line and tone for the selected game's card, cached by RefreshAsync because
    /// UpdateCards replaces them with Running while a game is up.
    /// </summary>
    private string _selectedStatusLine = "…";
    private CardTone _selectedTone = CardTone.Neutral;
    /// <summary>
    /// Installed version read during the last refresh, or null when none is recorded.
    /// </summary>
    private string? _installedVersion;

    /// <summary>
    /// Set for the duration of a refresh, an install or a launcher update; every Enabled flag below
    /// is recomputed when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateEnabled))]
    [NotifyPropertyChangedFor(nameof(PlayEnabled))]
    [NotifyPropertyChangedFor(nameof(SettingsEnabled))]
    [NotifyPropertyChangedFor(nameof(ChannelEnabled))]
    [NotifyPropertyChangedFor(nameof(CardsEnabled))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayEnabled))]
    private bool _canPlay;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateEnabled))]
    [NotifyPropertyChangedFor(nameof(IsActionUpdate))]
    [NotifyPropertyChangedFor(nameof(IsActionPlay))]
    private bool _canUpdate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateEnabled))]
    [NotifyPropertyChangedFor(nameof(PlayEnabled))]
    [NotifyPropertyChangedFor(nameof(SettingsEnabled))]
    [NotifyPropertyChangedFor(nameof(ChannelEnabled))]
    [NotifyPropertyChangedFor(nameof(CardsEnabled))]
    [NotifyPropertyChangedFor(nameof(IsActionRunning))]
    [NotifyPropertyChangedFor(nameof(IsActionUpdate))]
    [NotifyPropertyChangedFor(nameof(IsActionPlay))]
    private bool _isGameRunning;

    public ObservableCollection<LogLine> LogLines { get; } = [];

    /// <summary>Fires after lines are appended so the view can autoscroll.</summary>
    public event Action? LogAppended;

    /// <summary>
    /// The single live game session; Play replaces it on each launch.
    /// </summary>
    private GameSession? _session;
    /// <summary>
    /// Created on first use and reused across sessions.
    /// </summary>
    private DispatcherTimer? _logPump;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so OnGameExited handles one exit per session
    /// even if Exited is raised more than once; Play resets it to 0.
    /// </summary>
    private int _exitHandled;

    /// <summary>
    /// Log of the run that last crashed, attached when that crash is reported as a bug.
    /// </summary>
    private string? _crashLogPath;
    /// <summary>
    /// Log to attach to the next bug report; set by RequestBugReport and null for a plain report.
    /// </summary>
    private string? _pendingReportLogPath;
    /// <summary>
    /// Cap on LogLines; DrainPendingLines trims the oldest entries beyond it.
    /// </summary>
    private const int MaxInMemoryLines = 5000;

    public bool UploadFeatureEnabled => _uploader.IsEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUploadButton))]
    private bool _logsViewActive;

    // Only relevant in the logs view — hide when the changelog is shown.
    public bool ShowUploadButton => LogsViewActive && UploadFeatureEnabled;

    [ObservableProperty]
    private bool _uploadVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BugFormVisible))]
    private bool _uploadBusy;

    // Set while the logs modal waits for the user to confirm the upload.
    [ObservableProperty]
    private bool _uploadConfirmPending;

    [ObservableProperty]
    private string _uploadStatus = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTicket))]
    [NotifyPropertyChangedFor(nameof(BugFormVisible))]
    private string _ticketCode = "";

    public bool HasTicket => !string.IsNullOrEmpty(TicketCode);

    /// <summary>
    /// Exists only while SendBundleAsync uploads; closing the upload or bug-report modal during
    /// that time cancels it.
    /// </summary>
    private CancellationTokenSource? _uploadCts;

    /// <summary>
    /// At most two screenshots per bug report, each at most 4 × 1024 × 1024 = 4,194,304 bytes;
    /// larger files are skipped with a note.
    /// </summary>
    private const int MaxScreenshots = 2;
    private const long MaxScreenshotBytes = 4L * 1024 * 1024;

    [ObservableProperty]
    private bool _bugReportVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BugReportValid))]
    private string _bugTitle = "";

    [ObservableProperty]
    private string _bugDescription = "";

    [ObservableProperty]
    private string _bugReportNote = "";

    public bool BugReportValid => !string.IsNullOrWhiteSpace(BugTitle);

    /// <summary>
    /// Hidden while uploading and once a ticket has come back, so the form gives way to progress
    /// and then to the ticket.
    /// </summary>
    public bool BugFormVisible => !UploadBusy && !HasTicket;

    /// <summary>
    /// Re-notified from the ScreenshotPaths CollectionChanged handler set in the constructor, since
    /// the count is not an observable property.
    /// </summary>
    public bool CanAddScreenshot => ScreenshotPaths.Count < MaxScreenshots;

    public ObservableCollection<string> ScreenshotPaths { get; } = [];

    [ObservableProperty]
    private bool _crashVisible;

    [ObservableProperty]
    private string _crashText = "";

    [ObservableProperty]
    private int _crashExitCode;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActionProgress))]
    [NotifyPropertyChangedFor(nameof(IsActionRunning))]
    [NotifyPropertyChangedFor(nameof(IsActionUpdate))]
    [NotifyPropertyChangedFor(nameof(IsActionPlay))]
    private bool _progressVisible;

    /// <summary>
    /// Exactly one of these four is true: progress wins over running, running wins over update, and
    /// the rest splits on CanUpdate. A finished refresh with an update pending and no game running
    /// gives IsActionUpdate.
    /// </summary>
    public bool IsActionProgress => ProgressVisible;
    public bool IsActionRunning => !ProgressVisible && IsGameRunning;
    public bool IsActionUpdate => !ProgressVisible && !IsGameRunning && CanUpdate;
    public bool IsActionPlay => !ProgressVisible && !IsGameRunning && !CanUpdate;

    [ObservableProperty]
    private bool _confirmVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConfirmRelease))]
    private ChangelogReleaseVm? _confirmRelease;

    public bool HasConfirmRelease => ConfirmRelease != null;

    [ObservableProperty]
    private string _confirmTitle = "";

    [ObservableProperty]
    private bool _confirmShowPath;

    [ObservableProperty]
    private string _confirmInstallPath = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CardsEnabled))]
    private bool _settingsVisible;

    [ObservableProperty]
    private string _settingsInstallPath = "";

    /// <summary>Free-text extra launch flags (e.g. <c>+screen_width 1280</c>).</summary>
    [ObservableProperty]
    private string _settingsLaunchFlags = "";

    [ObservableProperty]
    private bool _launcherUpdateVisible;

    [ObservableProperty]
    private string _launcherUpdateText = "";

    /// <summary>
    /// A busy or running state disables every action; cards are also locked while settings are
    /// open, matching the guards in SelectGame.
    /// </summary>
    public bool UpdateEnabled => CanUpdate && !IsBusy && !IsGameRunning;
    public bool PlayEnabled => CanPlay && !IsBusy && !IsGameRunning;
    public bool SettingsEnabled => !IsBusy && !IsGameRunning;
    public bool ChannelEnabled => !IsBusy && !IsGameRunning;
    public bool CardsEnabled => !IsBusy && !IsGameRunning && !SettingsVisible;

    /// <summary>
    /// Supplied by the view; while null, the commands that use them return without doing anything.
    /// </summary>
    public Func<string, Task<string>>? PickInstallFolderAsync { get; set; }

    public Func<int, Task<IReadOnlyList<string>>>? PickImageFilesAsync { get; set; }

    public Func<string, Task>? CopyToClipboardAsync { get; set; }

    public MainViewModel()
    {
        // Data-root migration runs before the config is read, and the game-root migration runs
        // only after the configured install root has been applied to LauncherPaths.
        LayoutMigrator.RunDataRoot();
        _config = LauncherConfig.Load();
        LauncherPaths.SetGameRootOverride(_config.InstallRoot);
        LayoutMigrator.RunGameRoot(_config);

        // No global request timeout: large downloads on slow links can take arbitrarily long.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // This one client and user agent are shared by the manifest client, the updater and the
        // log uploader.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SukiyakiLauncher");
        _manifestClient = new ManifestClient(http, _config.FeedBaseUrl);
        _updater = new GameUpdater(http, _manifestClient, new ZstdDelta());
        _launcher = new GameLauncher();
        _selfUpdate = new VelopackUpdateService(_config.FeedBaseUrl, "stable");
        _uploader = new LogUploader(http, _config.LogUploadUrl);

        // Backing fields are written directly here, so the generated change handlers, which save
        // config and start a refresh, are bypassed for the game and logs view.
        _selectedGame = GameRegistry.Get(_config.SelectedGameIdOrDefault);
        // Games without a changelog open on the logs view, since there is no changelog to show.
        if (!_selectedGame.HasChangelog) _logsViewActive = true;
        PopulateChannels();
        _selectedChannel = _config.ChannelFor(_selectedGame);
        UpdateCards();

        // Falls back to ErrorReport.AppVersion when the self-update service reports no version.
        _launcherVersion = _selfUpdate.CurrentVersion ?? ErrorReport.AppVersion();

        ScreenshotPaths.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanAddScreenshot));
    }

    // Capture an error for report/copy while the window is up, so the user can copy it
    // directly instead of having to dig up the error log file.
    private void CaptureError(string context, Exception ex, bool popup)
    {
        // HasError stays true until the next RefreshAsync clears it; popup only decides whether
        // the dialog opens now or waits for ShowError.
        ErrorText = ErrorReport.Capture(context, ex, _launcherVersion);
        HasError = true;
        if (popup) ErrorVisible = true;
    }

    [ObservableProperty]
    private bool _errorVisible;

    [ObservableProperty]
    private string _errorText = "";

    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// Computed once at construction; the menu integration is offered only when CurrentAppImage
    /// returns a path.
    /// </summary>
    public bool DesktopMenuSupported { get; } = DesktopIntegration.CurrentAppImage() != null;

    /// <summary>Whether the applications menu has an entry for this AppImage.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DesktopMenuDescription))]
    private bool _desktopMenuHasEntry;

    public string DesktopMenuDescription =>
        DesktopMenuHasEntry
            ? "“Sukiyaki Launcher” is in your applications menu."
            : "Add the launcher to your applications menu so it starts like any other app.";

    private string _launcherVersion = "unknown";

    public string ErrorLogPath => ErrorReport.LogPath();

    public string LauncherVersionDisplay => $"Sukiyaki Launcher v{ShortVersion(_launcherVersion)}";

    /// <summary>"0.2.0-alpha.5" → "0.2"; keeps it short next to the wordmark.</summary>
    private static string ShortVersion(string raw)
    {
        // Everything from the first '+' or '-' is dropped, then only major.minor is kept:
        // "1.4+abc" gives "1.4", and "3" stays "3".
        var dash = raw.Split('+', '-')[0];
        var parts = dash.Split('.');
        return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : dash;
    }

    /// <summary>
    /// Reads the embedded icon asset into a byte array for the desktop-integration icon install.
    /// </summary>
    private static byte[] BrandIconPng()
    {
        using var s = AssetLoader.Open(new Uri("avares://SukiyakiLauncher/Assets/icon.png"));
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    // The entry is checked on dashboard startup so menu repairs happen quietly in the background.
    // Creation/removal stays explicit.
    private void SyncDesktopIntegration()
    {
        var appImage = DesktopIntegration.CurrentAppImage();
        // Nothing to sync outside an AppImage.
        if (appImage is null) return;

        try
        {
            var dataHome = DesktopIntegration.DataHome();
            var icon = DesktopIntegration.InstallIcon(dataHome, BrandIconPng());
            var appsDir = DesktopIntegration.ApplicationsDir(dataHome);
            // Each entry FixExistingEntries reports as changed is noted in the error log.
            foreach (var fixedEntry in DesktopIntegration.FixExistingEntries(appsDir, appImage, icon, _launcherVersion))
                ErrorReport.Note("menu entry updated to \"Sukiyaki Launcher\": " + fixedEntry);

            var hasEntry = DesktopIntegration.HasEntry(appsDir, appImage);
            // Runs on a thread pool thread started from InitializeAsync, so the property is set
            // through the UI dispatcher.
            Dispatcher.UIThread.Post(() => DesktopMenuHasEntry = hasEntry);
        }
        catch (Exception ex)
        {
            // Don't let menu-entry trouble disturb the launcher itself.
            ErrorReport.Note($"menu-entry sync skipped: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on the UI thread when settings open; any failure keeps the previous DesktopMenuHasEntry
    /// value.
    /// </summary>
    private void RefreshDesktopMenuState()
    {
        var appImage = DesktopIntegration.CurrentAppImage();
        if (appImage is null) return;
        try
        {
            DesktopMenuHasEntry = DesktopIntegration.HasEntry(
                DesktopIntegration.ApplicationsDir(DesktopIntegration.DataHome()), appImage);
        }
        catch { }
    }

    [RelayCommand]
    private void AddToApplicationsMenu()
    {
        var appImage = DesktopIntegration.CurrentAppImage();
        if (appImage is null) return;
        try
        {
            var dataHome = DesktopIntegration.DataHome();
            var iconTheme = DesktopIntegration.InstallIcon(dataHome, BrandIconPng());
            var entry = DesktopIntegration.CreateEntry(
                DesktopIntegration.ApplicationsDir(dataHome), appImage, iconTheme);
            ErrorReport.Note("menu entry created: " + entry);
            DesktopMenuHasEntry = true;
        }
        catch (Exception ex)
        {
            CaptureError("adding the launcher to the applications menu", ex, popup: true);
        }
    }

    [RelayCommand]
    private void ShowError()
    {
        if (HasError) ErrorVisible = true;
    }

    [RelayCommand]
    private void CloseError() => ErrorVisible = false;

    [RelayCommand]
    private async Task CopyErrorAsync()
    {
        if (CopyToClipboardAsync != null && !string.IsNullOrEmpty(ErrorText))
            await CopyToClipboardAsync(ErrorText);
    }

    public async Task InitializeAsync()
    {
        // Menu sync is started without being awaited; the launcher update check finishes before
        // the first refresh.
        if (DesktopMenuSupported)
            _ = Task.Run(SyncDesktopIntegration);
        await CheckLauncherUpdateAsync();
        await RefreshAsync();
    }

    private async Task CheckLauncherUpdateAsync()
    {
        try
        {
            // Only installs managed by the self-update service are checked; any exception leaves
            // the banner hidden.
            if (!_selfUpdate.IsManagedInstall) return;
            var update = await _selfUpdate.CheckAsync();
            if (update is null) return;
            _pendingLauncherUpdate = update;
            LauncherUpdateText = "A new launcher version is available.";
            LauncherUpdateVisible = true;
        }
        catch
        {
            // Launcher self-update is best-effort; game updates proceed regardless.
        }
    }

    [RelayCommand]
    private async Task ApplyLauncherUpdateAsync()
    {
        // The banner is hidden before the download so it can't be used twice, and IsBusy blocks
        // refreshes and installs in the meantime.
        if (_pendingLauncherUpdate is null || IsBusy) return;
        LauncherUpdateVisible = false;
        IsBusy = true;
        ProgressVisible = true;
        Progress = 0;
        ProgressText = "Updating launcher…";
        try
        {
            var progress = new Progress<int>(pct =>
            {
                // Percent arrives as 0–100 and the bar takes 0–1: 37 becomes 0.37.
                Progress = pct / 100.0;
                ProgressText = $"Updating launcher… {pct}%";
            });
            await _selfUpdate.DownloadAndApplyAsync(_pendingLauncherUpdate, progress);
        }
        catch (Exception ex)
        {
            StatusText = $"Launcher update failed: {ex.Message}";
            CaptureError("updating the launcher", ex, popup: true);
        }
        finally
        {
            ProgressVisible = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only hides the banner; the pending update stays recorded.
    /// </summary>
    [RelayCommand]
    private void DismissLauncherUpdate() => LauncherUpdateVisible = false;

    // A dashboard card was clicked; swap the active game.
    [RelayCommand]
    private void SelectGame(GameDefinition game)
    {
        // Ignored while busy, while running, while in settings, and for the game already selected,
        // so the change handler never runs for a no-op.
        if (game is null || IsBusy || IsGameRunning || SettingsVisible || ReferenceEquals(game, SelectedGame)) return;
        SelectedGame = game;
    }

    partial void OnSelectedGameChanged(GameDefinition value)
    {
        // Persists the choice, drops the old manifest so Update can't act on another game's
        // release, closes any open confirm dialog, reloads the channel list and refreshes when
        // idle.
        _config.SelectedGameId = value.Id;
        _config.Save();
        _manifest = null;
        ConfirmVisible = false;
        // PopulateChannels sets SelectedChannel, which runs OnSelectedChannelChanged whenever the
        // stored channel differs from the current one.
        PopulateChannels();
        if (!value.HasChangelog) LogsViewActive = true;
        UpdateCards();
        if (!IsBusy && !IsGameRunning) _ = RefreshAsync();
    }

    partial void OnSelectedChannelChanged(string value)
    {
        // Null or empty values are ignored, so no empty channel is persisted.
        if (string.IsNullOrEmpty(value)) return;
        _config.SetChannel(SelectedGame, value);
        _config.Save();
        UpdateCards();
        if (!IsBusy && !IsGameRunning) _ = RefreshAsync();
    }

    partial void OnIsGameRunningChanged(bool value) => UpdateCards();

    // Fill the release selector from the registry and restore this game's persisted choice.
    private void PopulateChannels()
    {
        // Clears and refills the selector from the game definition before restoring the stored
        // channel.
        Channels.Clear();
        foreach (var channel in SelectedGame.Channels)
            Channels.Add(channel);
        SelectedChannel = _config.ChannelFor(SelectedGame);
    }

    // Refresh every card's tone/status line against the selected game's current state.
    private void UpdateCards()
    {
        // Only the selected card uses the refresh results; every other card reads its own install
        // state from disk for its own stored channel, with no network call.
        foreach (var card in GameCards)
        {
            card.IsSelected = ReferenceEquals(card.Game, SelectedGame);
            if (card.IsSelected)
            {
                card.StatusLine = IsGameRunning ? "Running" : _selectedStatusLine;
                card.Tone = IsGameRunning ? CardTone.Running : _selectedTone;
            }
            else
            {
                var installed = InstallState.Read(card.Game, _config.ChannelFor(card.Game));
                card.StatusLine = installed != null
                    ? $"Installed · {ShowVersion(installed.Version)}"
                    : "Not installed";
                card.Tone = CardTone.Neutral;
            }
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // A refresh already in progress makes this call return at once instead of queueing.
        if (IsBusy) return;
        IsBusy = true;
        ProgressVisible = false;
        // Each attempt starts with a clean error state and captures anew.
        HasError = false;
        // The game is captured once so every status in this run refers to the same game.
        var game = SelectedGame;
        try
        {
            // A game that doesn't ship for this OS can't be checked or played.
            var os = LauncherPaths.GameOs();
            // A null OS token, or one the game does not list, ends the check here without any
            // network request.
            if (os is null || !game.OsTokens.Contains(os))
            {
                _selectedStatusLine = "Not on this OS";
                _selectedTone = CardTone.Neutral;
                StatusText = $"{game.DisplayName} isn't available for this operating system yet.";
                CanPlay = CanUpdate = false;
                VersionValue = "";
                PopulateChangelog(null, null, null);
                return;
            }

            StatusText = "Checking for updates…";
            // One 30-second budget covers both the manifest and the changelog request.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // A null manifest is turned into an exception so it takes the offline path below.
            var manifest = await _manifestClient.FetchManifestAsync(game, SelectedChannel, os, cts.Token)
                           ?? throw new InvalidDataException("Empty manifest.");
            _manifest = manifest;
            var changelog = game.HasChangelog
                ? await _manifestClient.FetchChangelogAsync(manifest, cts.Token)
                : null;
            var installed = InstallState.Read(game, SelectedChannel);
            _status = _updater.Compare(game, manifest, installed);

            var installedVersion = installed?.Version;
            _installedVersion = installedVersion;
            PopulateChangelog(changelog, manifest.Latest, installedVersion);

            PlayButtonText = "Play";
            // Each case sets the full group of status, card, version and button values, so nothing
            // from the previous state leaks through.
            switch (_status)
            {
                case UpdateStatus.NotInstalled:
                    StatusText = $"Not installed yet. Latest is {ShowVersion(manifest.Latest)}.";
                    _selectedStatusLine = "Not installed";
                    _selectedTone = CardTone.Neutral;
                    VersionLabel = "LATEST";
                    VersionValue = BareVersion(manifest.Latest);
                    UpdateButtonText = "Install";
                    CanUpdate = true;
                    CanPlay = false;
                    break;
                case UpdateStatus.UpdateAvailable:
                    StatusText = $"Update available: {ShowVersion(installedVersion)} → {ShowVersion(manifest.Latest)}.";
                    _selectedStatusLine = $"Update · {ShowVersion(manifest.Latest)}";
                    _selectedTone = CardTone.Update;
                    VersionLabel = "VERSION";
                    VersionValue = $"{BareVersion(installedVersion)}  →  {BareVersion(manifest.Latest)}";
                    UpdateButtonText = "Update";
                    CanUpdate = true;
                    // Play stays available for the installed version until the update runs.
                    CanPlay = HasPlayableInstall();
                    if (installedVersion != null)
                        PlayButtonText = $"Play {ShowVersion(installedVersion)}";
                    break;
                case UpdateStatus.UpToDate:
                    StatusText = $"Up to date ({ShowVersion(manifest.Latest)}).";
                    _selectedStatusLine = $"Up to date · {ShowVersion(manifest.Latest)}";
                    _selectedTone = CardTone.Neutral;
                    VersionLabel = "VERSION";
                    VersionValue = BareVersion(manifest.Latest);
                    UpdateButtonText = "Update";
                    CanUpdate = false;
                    CanPlay = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure lands here, including the 30-second timeout: Update is disabled, Play
            // depends on an executable being on disk, and the version shows the recorded install
            // only if it is playable.
            StatusText = $"Couldn't reach the update server: {ex.Message}";
            CanUpdate = false;
            CanPlay = HasPlayableInstall();
            var installed = InstallState.Read(game, SelectedChannel);
            var v = installed?.Version;
            _installedVersion = v;
            _selectedStatusLine = CanPlay ? $"Offline · {ShowVersion(v)}" : "Offline";
            _selectedTone = CardTone.Neutral;
            VersionLabel = "INSTALLED";
            VersionValue = CanPlay && v != null ? BareVersion(v) : "";
            PlayButtonText = "Play";
            // No popup: the offline state is shown in the status line, and the error stays
            // reachable through ShowError.
            CaptureError("checking for updates", ex, popup: false);
        }
        finally
        {
            // Cards are refreshed on every path, and IsBusy is released last so callers awaiting
            // this method find it free.
            UpdateCards();
            IsBusy = false;
        }
    }

    // Always ask for confirmation before touching game files.
    [RelayCommand]
    private void Update()
    {
        // Needs a manifest from a successful refresh. The confirm release falls back to the first
        // listed entry, then to none, which hides the release section through HasConfirmRelease.
        if (_manifest is null || IsBusy) return;
        ConfirmRelease = ChangelogReleases.FirstOrDefault(r => r.Version == _manifest.Latest)
                         ?? ChangelogReleases.FirstOrDefault();
        ConfirmTitle = _status == UpdateStatus.NotInstalled
            ? $"Install v{_manifest.Latest}?"
            : $"Update to v{_manifest.Latest}?";
        // The install path is shown only for a fresh install.
        ConfirmShowPath = _status == UpdateStatus.NotInstalled;
        ConfirmInstallPath = LauncherPaths.GameRoot();
        ConfirmVisible = true;
    }

    [RelayCommand]
    private void CancelConfirm() => ConfirmVisible = false;

    [RelayCommand]
    private async Task ConfirmUpdateAsync()
    {
        // The dialog is closed before the guards, so it never stays open when the command returns
        // early.
        ConfirmVisible = false;
        if (_manifest is null || IsBusy) return;
        IsBusy = true;
        ProgressVisible = true;
        Progress = 0;
        ProgressText = "Starting…";
        _installCts = new CancellationTokenSource();

        // The progress bar and status line are reset in every exit path so a cancelled
        // or failed update can't leave them stuck.
        string? outcome = null;   // null = success (message set after the refresh below)
        Exception? failure = null;
        var ok = false;
        try
        {
            // Fraction goes straight to the bar and the text is "phase: detail".
            var reporter = new Progress<UpdateProgress>(p =>
            {
                Progress = p.Fraction;
                ProgressText = $"{p.Phase}: {p.Detail}";
            });
            await _updater.InstallAsync(SelectedGame, _manifest, reporter, _installCts.Token);
            ok = true;
        }
        catch (OperationCanceledException)
        {
            outcome = "Update cancelled.";
        }
        catch (Exception ex)
        {
            outcome = $"Update failed: {ex.Message}";
            failure = ex;
        }
        finally
        {
            ProgressVisible = false;
            _installCts?.Dispose();
            _installCts = null;
            // IsBusy has to be false before the refresh below, or RefreshAsync would return
            // immediately.
            IsBusy = false;
        }
        await RefreshAsync();   // re-reads state; may report "Update available" for the failed path
        // Set after the refresh because RefreshAsync overwrites StatusText; on failure the cancel
        // or error outcome replaces the refresh text.
        StatusText = ok ? $"Installed v{_manifest.Latest}." : (outcome ?? StatusText);
        // Captured after the refresh as well, since RefreshAsync clears HasError when it starts.
        if (failure != null) CaptureError($"installing/updating the game (v{_manifest.Latest}, {SelectedChannel})", failure, popup: true);
    }

    [RelayCommand]
    private void CancelUpdate() => _installCts?.Cancel();

    [RelayCommand]
    private void OpenSettings()
    {
        if (IsBusy) return;
        // Shows the configured root, or the default when none is stored, along with this game's
        // launch flags.
        SettingsInstallPath = _config.InstallRoot ?? LauncherPaths.DefaultGameRoot();
        SettingsLaunchFlags = _config.FlagsFor(SelectedGame);
        RefreshDesktopMenuState();
        SettingsVisible = true;
    }

    [RelayCommand]
    private async Task CloseSettingsAsync()
    {
        SettingsVisible = false;
        // The install folder may have changed — the selected game's card and status
        // should reflect the (possibly relocated) install right away.
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task BrowseSettingsPathAsync()
    {
        // An empty or cancelled pick changes nothing; while busy, only the field is updated.
        if (PickInstallFolderAsync is null) return;
        var picked = await PickInstallFolderAsync(SettingsInstallPath);
        if (string.IsNullOrWhiteSpace(picked)) return;
        SettingsInstallPath = picked;
        // Apply the chosen location immediately rather than deferring to Save or close.
        if (!IsBusy) ApplyInstallRoot(picked);
    }

    [RelayCommand]
    private void ResetSettingsPath()
    {
        SettingsInstallPath = LauncherPaths.DefaultGameRoot();
        if (!IsBusy) ApplyInstallRoot(null);
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        if (IsBusy) return;
        // Flags are trimmed and stored per game before the install root is applied and the config
        // saved.
        _config.SetLaunchFlags(SelectedGame, (SettingsLaunchFlags ?? "").Trim());
        ApplyInstallRoot(SettingsInstallPath);
        SettingsVisible = false;
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ChangeInstallPathAsync()
    {
        if (PickInstallFolderAsync is null) return;
        var picked = await PickInstallFolderAsync(LauncherPaths.GameRoot());
        if (string.IsNullOrWhiteSpace(picked)) return;

        // The displayed path is re-read from LauncherPaths, so picking the default shows the
        // resolved default root.
        ApplyInstallRoot(picked);
        ConfirmInstallPath = LauncherPaths.GameRoot();
    }

    // Persists the install root and applies it in-process right away.
    private void ApplyInstallRoot(string? path)
    {
        // Blank input means default. A path equal to the default root (ordinal, after trimming) is
        // stored as null too: " C:\Games " is kept as "C:\Games", but the default root itself is
        // never written.
        var normalized = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        if (normalized is not null && string.Equals(normalized, LauncherPaths.DefaultGameRoot(), StringComparison.Ordinal))
            normalized = null;   // "Default" is just the built-in root — never persist a dead switch for it

        _config.InstallRoot = normalized;
        _config.Save();
        LauncherPaths.SetGameRootOverride(normalized);
    }

    [RelayCommand]
    private void ViewChangelog() => LogsViewActive = false;

    [RelayCommand]
    private void ViewLogs() => LogsViewActive = true;

    // The game runs in a GameSession: output is captured from launch and the spawn is
    // async, so the click turns into "Running" right away. The launcher stays open for
    // the session.
    [RelayCommand]
    private void Play()
    {
        // Ignored while a game runs.
        if (IsGameRunning) return;
        try
        {
            var channel = SelectedChannel;
            // On Windows prefer the console build, whose output carries the debug info;
            // fall back to the regular build when none ships.
            var exe = LauncherPaths.GameOs() == "windows"
                ? _launcher.FindConsoleExecutablePath(SelectedGame, channel) ?? _launcher.FindExecutablePath(SelectedGame, channel)
                : _launcher.FindExecutablePath(SelectedGame, channel);
            // Thrown into the catch below, so a missing install is reported through the error
            // dialog like any other launch failure.
            if (exe is null) throw new FileNotFoundException("No game executable found — install the build first.");
            // Drop any prior session before opening a new log stream — only one session
            // instance exists at a time.
            if (_session != null)
            {
                // The old session is disposed without being awaited.
                _ = _session.DisposeAsync();
                _session = null;
            }

            // Logs describe the run in front of the user, so each start owns the console.
            RunLogStore.Rotate(SelectedGame.Id);
            LogLines.Clear();
            // Lines still queued from the previous run are discarded, and the exit flag is reset
            // so this session's exit is handled.
            while (_pendingLines.TryDequeue(out _)) { }
            Interlocked.Exchange(ref _exitHandled, 0);

            // Extra launch flags from the settings.
            var launchFlags = LaunchArgs.Split(_config.FlagsFor(SelectedGame));

            var s = GameSession.Create(exe, SelectedGame, channel, launchFlags);
            // Handlers are attached and the pump is started before Begin is called.
            s.LineWritten += OnGameLine;
            s.Exited += OnGameExited;
            _session = s;
            IsGameRunning = true;
            LogsViewActive = true;   // show the logs while the game runs
            StatusText = "Game running…";
            StartLogPump();
            s.Begin();   // async — the launcher stays interactive and the click feels instant
        }
        catch (Exception ex)
        {
            // Rolls back the running state and stops the pump so the buttons return to Play.
            IsGameRunning = false;
            StopLogPump();
            StatusText = $"Couldn't launch: {ex.Message}";
            CaptureError($"launching the game ({SelectedChannel})", ex, popup: true);
        }
    }

    [RelayCommand]
    private void Stop()
    {
        try
        {
            _session?.Stop();
            StatusText = "Stopping the game…";
        }
        catch (Exception ex)
        {
            // A stop failure is recorded without a popup.
            CaptureError("stopping the game", ex, popup: false);
        }
    }

    // ---- Output processing: background threads only enqueue ---------------
    private readonly ConcurrentQueue<LogLine> _pendingLines = new();

    private void OnGameLine(LogLine line)
    {
        // Reader-thread context; the pump timer drains on the UI thread.
        _pendingLines.Enqueue(line);
    }

    /// <summary>
    /// May run off the UI thread; session values are read before posting, and the UI changes happen
    /// in the posted callback.
    /// </summary>
    private void OnGameExited(int code)
    {
        if (Interlocked.Exchange(ref _exitHandled, 1) == 1) return;   // handle each exit once
        var userStopped = _session?.StopWasRequested == true;
        var logPath = _session?.LogFilePath;
        var game = _session?.Game ?? SelectedGame;
        Dispatcher.UIThread.Post(() =>
        {
            IsGameRunning = false;
            StopLogPump();
            StatusText = code == 0
                ? "Game exited."
                : $"Game exited (code {code}).";
            CanPlay = HasPlayableInstall();
            // The crash dialog opens only for a non-zero code the user did not ask for; exit 0 or
            // a requested stop just updates the status.
            if (code != 0 && !userStopped)
            {
                _crashLogPath = logPath;
                CrashExitCode = code;
                CrashText = ExtractCrashErrors(code, logPath, game);
                CrashVisible = true;
            }
        });
    }

    // Distinct error lines from this run's captured game log — an empty capture says so
    // honestly and lets the reader decide whether to send the full logs.
    private static string ExtractCrashErrors(int code, string? logPath, GameDefinition game)
    {
        var empty = $"The game exited abnormally (code {code}); no error lines were captured.";
        try
        {
            // Prefers this run's log path and falls back to the latest stored run log for the
            // game.
            var path = logPath != null && File.Exists(logPath) ? logPath
                : RunLogStore.LatestRunLog(game.Id);
            if (path is null || !File.Exists(path)) return empty;
            string text;
            // Opened with ReadWrite sharing so a log still held open by a writer can be read.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Only the last 64 × 1024 = 65,536 bytes are read: a 100,000-byte log is read from
                // offset 34,464.
                if (fs.Length > 64 * 1024) fs.Seek(fs.Length - 64 * 1024, SeekOrigin.Begin);
                using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
                text = reader.ReadToEnd();
            }
            // Lines are split on '\n' with any trailing '\r' removed, so both line-ending styles
            // classify the same way.
            var errors = text.Split('\n')
                .Select(l => l.TrimEnd('\r'))
                .Where(l => LogClassifier.Classify(l, false, game) == LogSeverity.Error)
                .Distinct()
                .ToList();
            if (errors.Count == 0) return empty;
            // Keeps the last 30 distinct error lines; with 45 found, the first 15 are dropped.
            if (errors.Count > 30) errors = errors.Skip(errors.Count - 30).ToList();
            return string.Join(Environment.NewLine, errors);
        }
        catch
        {
            // Any read failure falls back to the generic message, so the crash dialog still has
            // text.
            return empty;
        }
    }

    [RelayCommand]
    private void CloseCrash() => CrashVisible = false;

    [RelayCommand]
    private async Task CopyCrashAsync()
    {
        if (CopyToClipboardAsync != null && !string.IsNullOrEmpty(CrashText))
            await CopyToClipboardAsync(CrashText);
    }

    // Open the bug report pre-filled with this crash and attach this run's log.
    [RelayCommand]
    private void ReportCrashBug()
    {
        // The crash details become the pre-filled title and description, and the crashed run's log
        // is pinned as the attachment.
        var title = $"Game crashed (code {CrashExitCode})";
        var description =
            $"The game exited with code {CrashExitCode}.{Environment.NewLine}{Environment.NewLine}" +
            $"{CrashText}{Environment.NewLine}{Environment.NewLine}" +
            "(Add any steps to reproduce here.)";
        CrashVisible = false;
        RequestBugReport(title, description, _crashLogPath);
    }

    private void StartLogPump()
    {
        _logPump ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Removing the handler before adding it keeps a single subscription when the pump is
        // restarted for a new session.
        _logPump.Tick -= OnLogPumpTick;
        _logPump.Tick += OnLogPumpTick;
        _logPump.Start();
    }

    private void StopLogPump()
    {
        _logPump?.Stop();
        if (_logPump != null) _logPump.Tick -= OnLogPumpTick;
        // Draining once more after stopping lets lines queued after the last tick still reach the
        // view.
        DrainPendingLines();
    }

    private void OnLogPumpTick(object? sender, EventArgs e) => DrainPendingLines();

    private void DrainPendingLines()
    {
        var added = false;
        while (_pendingLines.TryDequeue(out var line))
        {
            LogLines.Add(line);
            added = true;
        }
        // Trimmed from the front: 5,040 lines after a drain removes the oldest 40. LogAppended
        // fires for trims as well.
        if (LogLines.Count > MaxInMemoryLines)
        {
            var excess = LogLines.Count - MaxInMemoryLines;
            for (var i = 0; i < excess; i++) LogLines.RemoveAt(0);
            added = true;
        }
        if (added) LogAppended?.Invoke();
    }

    /// <summary>
    /// Playable means the regular executable is found for the selected game and channel.
    /// </summary>
    private bool HasPlayableInstall() =>
        _launcher.FindExecutablePath(SelectedGame, SelectedChannel) is not null;

    [RelayCommand]
    private void RequestUploadLogs()
    {
        // Opens the modal in its confirm state; the upload itself waits for UploadLogsAsync.
        if (UploadBusy) return;
        TicketCode = "";
        UploadStatus = "";
        UploadConfirmPending = true;
        UploadVisible = true;
    }

    [RelayCommand]
    private async Task UploadLogsAsync()
    {
        if (UploadBusy) return;
        UploadConfirmPending = false;
        UploadVisible = true;
        // Kind "logs" carries no title or description; CapturedAt uses the round-trip "o" format,
        // which includes the offset.
        var meta = new LogUploadMeta(
            LauncherVersion: _launcherVersion,
            GameVersion: InstallState.Read(SelectedGame, SelectedChannel)?.Version,
            Os: LauncherPaths.GameOs() ?? "unknown",
            Channel: SelectedChannel,
            CapturedAt: DateTimeOffset.Now.ToString("o"),
            Kind: "logs",
            Title: null,
            Description: null,
            MachineId: MachineId.Stable(),
            Game: SelectedGame.Id);
        // No screenshots and no pinned run log for a plain log upload.
        await SendBundleAsync(meta, []);
    }

    // Build the zip and post it; the kind selects the server-side pipeline and the response
    // carries the handle the user sends along.
    private async Task SendBundleAsync(LogUploadMeta meta, IReadOnlyList<string> screenshots, string? runLogPath = null)
    {
        // UploadBusy is set first, so the close commands of both modals cancel instead of closing.
        UploadBusy = true;
        TicketCode = "";
        UploadStatus = "Preparing logs…";
        string? zip = null;
        try
        {
            // The bundle zip is deleted in finally, whether the upload succeeded, failed or was
            // cancelled.
            zip = LogBundle.Build(meta, screenshots, runLogPath);
            _uploadCts = new CancellationTokenSource();
            // Upload progress messages replace UploadStatus directly.
            var progress = new Progress<string>(s => UploadStatus = s);
            var result = await _uploader.UploadAsync(zip, progress, _uploadCts.Token);
            TicketCode = result.Ticket;
            UploadStatus = "Uploaded. Send this code to the developer:";
        }
        catch (OperationCanceledException)
        {
            UploadStatus = "Upload cancelled.";
        }
        catch (Exception ex)
        {
            UploadStatus = $"Upload failed: {ex.Message}";
            CaptureError("uploading logs", ex, popup: false);
        }
        finally
        {
            _uploadCts?.Dispose();
            _uploadCts = null;
            UploadBusy = false;
            if (zip != null) { try { File.Delete(zip); } catch { /* best effort */ } }
        }
    }

    [RelayCommand]
    private void CloseUpload()
    {
        // While uploading, the first close only cancels; the modal stays until a later close after
        // UploadBusy clears.
        if (UploadBusy)
        {
            _uploadCts?.Cancel();
            return;
        }
        UploadConfirmPending = false;
        UploadVisible = false;
    }

    [RelayCommand]
    private void ReportBug() => RequestBugReport();

    /// <summary>Opens the bug-report modal, optionally pre-filled and with a log attachment pinned.</summary>
    public void RequestBugReport(string? title = null, string? description = null, string? pinnedLogPath = null)
    {
        // Ignored while an upload runs; otherwise it clears the previous ticket, note and
        // screenshots and pins the given log, which may be null.
        if (UploadBusy) return;
        _pendingReportLogPath = pinnedLogPath;
        TicketCode = "";
        UploadStatus = "";
        BugReportNote = "";
        BugTitle = title ?? "";
        BugDescription = description ?? "";
        ScreenshotPaths.Clear();
        BugReportVisible = true;
    }

    [RelayCommand]
    private async Task AddScreenshotAsync()
    {
        // The picker is asked only for the free slots: with one screenshot attached, it is asked
        // for 1.
        if (!CanAddScreenshot || PickImageFilesAsync is null) return;
        IReadOnlyList<string> picked;
        // A failing picker simply ends the command.
        try { picked = await PickImageFilesAsync(MaxScreenshots - ScreenshotPaths.Count); }
        catch { return; }
        foreach (var p in picked)
        {
            if (ScreenshotPaths.Count >= MaxScreenshots) break;
            // Blank, duplicate, unreadable and empty files are skipped silently; only an oversized
            // file leaves a note, and a later note replaces an earlier one.
            if (string.IsNullOrWhiteSpace(p) || ScreenshotPaths.Contains(p)) continue;
            long size;
            try { size = new FileInfo(p).Length; }
            catch { continue; }
            if (size == 0) continue;
            if (size > MaxScreenshotBytes)
            {
                BugReportNote = $"\"{Path.GetFileName(p)}\" is larger than 4 MB and was skipped.";
                continue;
            }
            ScreenshotPaths.Add(p);
        }
    }

    [RelayCommand]
    private void RemoveScreenshot(string path)
    {
        if (path != null) ScreenshotPaths.Remove(path);
    }

    [RelayCommand]
    private async Task SubmitBugReportAsync()
    {
        // Needs a non-blank title; the title is trimmed, and a whitespace-only description is sent
        // as null.
        if (UploadBusy || !BugReportValid) return;
        var meta = new LogUploadMeta(
            LauncherVersion: _launcherVersion,
            GameVersion: InstallState.Read(SelectedGame, SelectedChannel)?.Version,
            Os: LauncherPaths.GameOs() ?? "unknown",
            Channel: SelectedChannel,
            CapturedAt: DateTimeOffset.Now.ToString("o"),
            Kind: "bugreport",
            Title: BugTitle.Trim(),
            Description: string.IsNullOrWhiteSpace(BugDescription) ? null : BugDescription,
            MachineId: MachineId.Stable(),
            Game: SelectedGame.Id);
        // ToList snapshots the screenshots, so later edits to the collection don't change this
        // upload.
        await SendBundleAsync(meta, ScreenshotPaths.ToList(), _pendingReportLogPath);
    }

    [RelayCommand]
    private void CloseBugReport()
    {
        // The same cancel-first rule as CloseUpload applies; closing resets every form field so
        // the next report starts empty.
        if (UploadBusy)
        {
            _uploadCts?.Cancel();
            return;
        }
        BugReportVisible = false;
        BugTitle = "";
        BugDescription = "";
        BugReportNote = "";
        ScreenshotPaths.Clear();
        TicketCode = "";
        UploadStatus = "";
    }

    // "2026-07-01_abc123" → "2026-07-01"; non-dated builds pass through.
    internal static string BareVersion(string? v)
    {
        // Null or empty becomes a dash; a dated build keeps only its leading date part.
        if (string.IsNullOrEmpty(v)) return "—";
        var m = DatedBuild.Match(v);
        return m.Success ? m.Value : v;
    }

    /// <summary>
    /// Non-dated versions get a "v" prefix: "1.2.0" shows as "v1.2.0", a dated build shows bare,
    /// and null shows as a dash.
    /// </summary>
    internal static string ShowVersion(string? v) =>
        string.IsNullOrEmpty(v) ? "—" : (DatedBuild.IsMatch(v) ? BareVersion(v) : "v" + v);

    private void PopulateChangelog(Changelog? changelog, string? latest, string? installed)
    {
        // A null changelog leaves the list empty; each release view model is given the latest and
        // installed versions.
        ChangelogReleases.Clear();
        if (changelog is null) return;
        foreach (var release in changelog.Releases)
            ChangelogReleases.Add(new ChangelogReleaseVm(release, latest, installed));
    }

    /// <summary>
    /// Anchored only at the start, so anything after the four-two-two digit group is ignored by
    /// BareVersion's match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DatedBuild =
        new(@"^\d{4}-\d{2}-\d{2}", System.Text.RegularExpressions.RegexOptions.Compiled);

    [RelayCommand]
    private async Task CopyTicketAsync()
    {
        // Copies only when the view supplied a clipboard callback and a ticket exists.
        if (CopyToClipboardAsync != null && HasTicket)
            await CopyToClipboardAsync(TicketCode);
    }
}
