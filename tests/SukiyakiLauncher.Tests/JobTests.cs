/*
 * End-to-end tests that drive MainViewModel the way the window drives it, and in one test the
 * MainWindow itself, against a sample site served over loopback HTTP. Site builds that site once
 * for the whole test run: it runs the stubs script into a temp directory, picks a free loopback
 * port, and starts SiteStandIn, which logs each request into a shared writer so tests can check
 * which URLs were fetched. A test first calls Site.Home to get a fresh data home whose config
 * points at the site and whose live manifest is reset to build 1. UseBuild then swaps the live
 * manifest to publish a newer release. The helpers build on each other: Started initializes a view
 * model, Install confirms an install or update, Installed also saves launch flags, and Run plays
 * until the game exits.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using SukiyakiLauncher.Models;
using SukiyakiLauncher.Services;
using SukiyakiLauncher.Stubs;
using SukiyakiLauncher.ViewModels;

namespace SukiyakiLauncher.Tests;

/// <summary>The sample site of stubs/, served by the stand-in on a loopback port.</summary>
public sealed class Site
{
    /// <summary>
    /// Lazy builds the site and starts its server on first use, then every test shares it; tests
    /// run one at a time, so swapping the shared manifest.json never races.
    /// </summary>
    private static readonly Lazy<Site> Shared = new(() => new Site());
    /// <summary>
    /// The server writes its request log here through TextWriter.Synchronized, since it may log
    /// from other threads; Requests takes a snapshot of it as a string.
    /// </summary>
    private readonly StringWriter _log = new();

    private Site()
    {
        // The site and the uploads folder sit side by side under one new temp directory, so
        // nothing from an earlier run is reused.
        var dir = Directory.CreateTempSubdirectory("sukiyaki-site-").FullName;
        // Walks up from the test binary's directory one parent at a time until it reaches the
        // directory that holds stubs/, which serves as the repository root.
        var repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo)!;
        Root = Path.Combine(dir, "site");
        Uploads = Path.Combine(dir, "uploads");
        // The script fills Root with the sample site; TestHome.Run fails the setup if the script
        // exits with anything but 0.
        TestHome.Run("bash", Path.Combine(repo, "stubs", "make-sample-site.sh"), Root);
        // Binding port 0 lets the OS pick a free loopback port. The probe is stopped at once so
        // the server can bind that same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The server gets the upload token the launcher is built with and the Uploads directory.
        // UploadedEntries later reads each ticket's zip from that directory.
        Server = new SiteStandIn(Root, port, BuildSecrets.UploadToken, Uploads, TextWriter.Synchronized(_log));
        Server.Start();
    }

    public static Site Instance => Shared.Value;
    public string Root { get; }
    public string Uploads { get; }
    public SiteStandIn Server { get; }
    public string Requests => _log.ToString();

    /// <summary>
    /// Path of a numbered manifest in the sample site; for example, build 2 gives
    /// shplong/release/linux/manifest-2.json under Root.
    /// </summary>
    public string Manifest(int build) => Path.Combine(Root, "shplong", "release", "linux", $"manifest-{build}.json");

    /// <summary>
    /// Overwrites the live manifest.json with a numbered one. This is how a test publishes a new
    /// release to a launcher that already points at the site.
    /// </summary>
    public void UseBuild(int build) => File.Copy(Manifest(build), Path.Combine(Root, "shplong", "release", "linux", "manifest.json"), true);

    /// <summary>A fresh data home whose config points at this site, which is on build 1.</summary>
    public string Home(string? feed = null)
    {
        // Runs before the paths below are read, because it points XDG_DATA_HOME at the new
        // directory that DataRoot and FilePath resolve in.
        var home = TestHome.New();
        // Puts the live manifest back on build 1, since a test earlier in the run may have left it
        // on build 2.
        UseBuild(1);
        Directory.CreateDirectory(LauncherPaths.DataRoot);
        // The config is raw JSON with only the feed and upload URLs. The feed argument lets a test
        // aim the launcher at an address where nothing answers.
        File.WriteAllText(LauncherConfig.FilePath, JsonSerializer.Serialize(new { feedBaseUrl = feed ?? Server.BaseUrl, logUploadUrl = Server.UploadUrl }));
        return home;
    }
}

/// <summary>Each job, driven through MainViewModel as the window drives it.</summary>
public class JobTests
{
    /// <summary>
    /// Every test shares one Site. Each test is kept apart from the others by its own Site.Home
    /// call, not by a new server.
    /// </summary>
    private static Site Site => Site.Instance;
    /// <summary>
    /// A second game to switch to; shplong is the game the tests start on.
    /// </summary>
    private static readonly GameDefinition Tidepool = GameRegistry.Get("tidepool");

    /// <summary>
    /// InitializeAsync is awaited before any assertion, because it reads the feed that sets the
    /// status, version and buttons.
    /// </summary>
    private static async Task<MainViewModel> Started()
    {
        var vm = new MainViewModel();
        await vm.InitializeAsync();
        return vm;
    }

    /// <summary>
    /// Polls every 20 ms for up to 1000 tries, about 20 seconds, then asserts the condition, so a
    /// timeout fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 1000 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>
    /// UpdateCommand only opens the confirm panel. The download itself runs in
    /// ConfirmUpdateCommand, which is awaited until it finishes.
    /// </summary>
    private static async Task Install(MainViewModel vm)
    {
        vm.UpdateCommand.Execute(null);
        Assert.True(vm.ConfirmVisible);
        await vm.ConfirmUpdateCommand.ExecuteAsync(null);
    }

    // Shplong installed, with these launch flags saved in the settings.
    private static async Task<MainViewModel> Installed(string flags)
    {
        Site.Home();
        var vm = await Started();
        await Install(vm);
        // The flags go through the settings form and its save command, the same path the window
        // uses, rather than being written into the config directly.
        vm.OpenSettingsCommand.Execute(null);
        vm.SettingsLaunchFlags = flags;
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>
    /// PlayCommand returns at once while the game runs in the background. IsGameRunning must be
    /// true straight after, and the helper waits until it turns false again.
    /// </summary>
    private static async Task Run(MainViewModel vm)
    {
        vm.PlayCommand.Execute(null);
        Assert.True(vm.IsGameRunning);
        await Until(() => !vm.IsGameRunning);
    }

    /// <summary>
    /// The site stores each upload as &lt;ticket&gt;.zip in Uploads, so the ticket shown to the
    /// user leads to the archive.
    /// </summary>
    private static string[] UploadedEntries(string ticket)
    {
        using var zip = ZipFile.OpenRead(Path.Combine(Site.Uploads, ticket + ".zip"));
        return zip.Entries.Select(e => e.FullName).ToArray();
    }

    [AvaloniaFact]
    public async Task Start_lists_every_game_and_remembers_the_one_picked()
    {
        Site.Home();
        // Showing the window has to create and initialize its own view model; the wait below ends
        // once the first feed read has set the status.
        var window = new MainWindow();
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        await Until(() => vm.StatusText.StartsWith("Not installed"));
        // The game cards follow registry order.
        Assert.Equal(GameRegistry.All, vm.GameCards.Select(c => c.Game));
        vm.SelectGameCommand.Execute(Tidepool);
        Assert.Equal("Tidepool", vm.HeaderTitle);
        await Until(() => !vm.IsBusy);
        // A new view model reads only the saved config, so the game picked above must already be
        // on disk. Tidepool has no changelog, so the logs view is shown.
        var again = new MainViewModel();
        Assert.Same(Tidepool, again.SelectedGame);
        Assert.True(again.LogsViewActive);
    }

    [AvaloniaFact]
    public async Task A_channel_change_reads_that_channels_feed_and_is_remembered_per_game()
    {
        Site.Home();
        var vm = await Started();
        // Setting the channel starts a feed read in the background; IsBusy drops once that read
        // has finished.
        vm.SelectedChannel = "beta";
        await Until(() => !vm.IsBusy);
        Assert.Equal("1.1.0-beta.1", vm.VersionValue);
        var again = new MainViewModel();
        Assert.Equal("beta", again.SelectedChannel);
        await Until(() => !again.IsBusy);
        // Channels are stored per game: Tidepool reads back as release, while shplong still comes
        // back as beta.
        again.SelectGameCommand.Execute(Tidepool);
        Assert.Equal("release", again.SelectedChannel);
        await Until(() => !again.IsBusy);
        again.SelectGameCommand.Execute(GameRegistry.Get("shplong"));
        Assert.Equal("beta", again.SelectedChannel);
    }

    [AvaloniaFact]
    public async Task Check_for_updates_tells_not_installed_update_available_and_offline()
    {
        Site.Home();
        var vm = await Started();
        // Before any install, the live build 1 feed offers 0.9.0 and the button reads Install.
        Assert.Equal(("Install", "0.9.0", true), (vm.UpdateButtonText, vm.VersionValue, vm.UpdateEnabled));
        await Install(vm);
        // After publishing build 2, the refresh reports an update. Play still runs the installed
        // 0.9.0, and the card's tone marks the update.
        Site.UseBuild(2);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.StartsWith("Update available", vm.StatusText);
        Assert.Equal(("Play v0.9.0", true, CardTone.Update), (vm.PlayButtonText, vm.PlayEnabled, vm.SelectedCard!.Tone));

        // A fresh home whose feed is a loopback address where nothing is expected to answer, so
        // start-up must end in the offline error state.
        Site.Home(feed: "http://127.0.0.1:9");
        var offline = await Started();
        Assert.StartsWith("Couldn't reach", offline.StatusText);
        Assert.True(offline.HasError);
    }

    [AvaloniaFact]
    public async Task Changelog_lists_the_feeds_releases_and_a_game_without_one_shows_the_logs()
    {
        Site.Home();
        var vm = await Started();
        // The feed lists both releases, newest first, yet IsLatest marks 0.9.0 at index 1, the
        // version the live build 1 manifest offers.
        Assert.Equal(["1.0.0", "0.9.0"], vm.ChangelogReleases.Select(r => r.Version));
        Assert.True(vm.ChangelogReleases[1].IsLatest);
        Assert.False(vm.LogsViewActive);
        vm.SelectGameCommand.Execute(Tidepool);
        await Until(() => !vm.IsBusy);
        Assert.True(vm.LogsViewActive);
        Assert.Empty(vm.ChangelogReleases);
    }

    [AvaloniaFact]
    public async Task Install_goes_into_the_chosen_folder_and_a_cancel_leaves_nothing_installed()
    {
        var folder = Path.Combine(Site.Home(), "Games");
        var vm = await Started();
        // Replaces the folder picker dialog with a delegate that returns a fixed path.
        vm.PickInstallFolderAsync = _ => Task.FromResult(folder);
        vm.UpdateCommand.Execute(null);
        await vm.ChangeInstallPathCommand.ExecuteAsync(null);
        Assert.Equal(folder, vm.ConfirmInstallPath);
        await vm.ConfirmUpdateCommand.ExecuteAsync(null);
        // The install lands in <folder>/<game>/<channel>/, here
        // Games/shplong/release/shplong.x86_64.
        Assert.True(File.Exists(Path.Combine(folder, "shplong", "release", "shplong.x86_64")));
        Assert.Equal(("Installed v0.9.0.", true), (vm.StatusText, vm.PlayEnabled));

        vm.SelectGameCommand.Execute(Tidepool);
        await Until(() => !vm.IsBusy);
        vm.UpdateCommand.Execute(null);
        // The Tidepool install is started without awaiting, so the cancel below arrives while it
        // is still running; it is awaited afterwards to let it finish unwinding.
        var install = vm.ConfirmUpdateCommand.ExecuteAsync(null);
        vm.CancelUpdateCommand.Execute(null);
        await install;
        Assert.Equal("Update cancelled.", vm.StatusText);
        // A cancelled first install must leave no install state behind.
        Assert.Null(InstallState.Read(Tidepool, "release"));
    }

    [AvaloniaFact]
    public async Task Update_to_build_2_applies_the_zstd_patch_instead_of_the_whole_file()
    {
        Site.Home();
        var vm = await Started();
        await Install(vm);
        Site.UseBuild(2);
        await vm.RefreshCommand.ExecuteAsync(null);
        // Records the log length so that only the requests made by the update are checked below.
        var seen = Site.Requests.Length;
        await Install(vm);

        Assert.Equal("Installed v1.0.0.", vm.StatusText);
        // Checks the patched file against the SHA-256 that the build 2 manifest lists for
        // data/world.dat.
        var world = File.ReadAllBytes(Path.Combine(LauncherPaths.GameRoot(), "shplong", "release", "data", "world.dat"));
        var manifest = JsonSerializer.Deserialize<GameManifest>(File.ReadAllText(Site.Manifest(2)))!;
        Assert.Equal(manifest.Files.Single(f => f.Path == "data/world.dat").Sha256, Convert.ToHexString(SHA256.HashData(world)), ignoreCase: true);
        // The update must fetch the zstd delta for world.dat and must never fetch the full file.
        Assert.Contains("/deltas/1.0.0/world.dat.zst", Site.Requests[seen..]);
        Assert.DoesNotContain("/files/1.0.0/data/world.dat", Site.Requests[seen..]);
    }

    [AvaloniaFact]
    public async Task Play_runs_the_game_with_the_settings_flags_and_keeps_its_classified_lines()
    {
        // The flags are split like a shell line, so "two words" reaches the game as one argument,
        // and --exit 0 makes the sample game exit cleanly.
        var vm = await Installed("--exit 0 \"two words\"");
        await Run(vm);
        Assert.Contains(new LogLine("launch flags: --exit 0 two words", LogSeverity.Normal), vm.LogLines);
        Assert.Contains(new LogLine("WARNING: shader cache is cold, the first frames may stutter", LogSeverity.Warning), vm.LogLines);
        Assert.Contains(new LogLine("ERROR: could not reach the leaderboard, playing offline", LogSeverity.Error), vm.LogLines);
        // This line has no WARNING prefix yet is still expected as a warning; it must also appear
        // in the run log file on disk.
        Assert.Contains(new LogLine("no audio device, continuing without sound", LogSeverity.Warning), vm.LogLines);
        Assert.Contains("no audio device", File.ReadAllText(RunLogStore.LatestRunLog("shplong")!));
        Assert.Equal("Game exited.", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task Stop_ends_a_running_game_without_a_crash_panel()
    {
        // --sleep 60 keeps the sample game running. Waiting for its first log line makes sure it
        // has started before Stop is sent.
        var vm = await Installed("--sleep 60");
        vm.PlayCommand.Execute(null);
        await Until(() => vm.LogLines.Count > 0);
        vm.StopCommand.Execute(null);
        await Until(() => !vm.IsGameRunning);
        // A stop the user asked for must not count as a crash.
        Assert.False(vm.CrashVisible);
    }

    [AvaloniaFact]
    public async Task A_crash_shows_the_runs_error_lines_and_opens_a_prefilled_bug_report()
    {
        var vm = await Installed("--exit 3");
        await Run(vm);
        Assert.True(vm.CrashVisible);
        // The panel shows exit code 3 from --exit 3, and its text holds only the run's error line,
        // the leaderboard one.
        Assert.Equal((3, "ERROR: could not reach the leaderboard, playing offline"), (vm.CrashExitCode, vm.CrashText));
        vm.ReportCrashBugCommand.Execute(null);
        Assert.True(vm.BugReportVisible);
        Assert.Equal("Game crashed (code 3)", vm.BugTitle);
    }

    [AvaloniaFact]
    public async Task Upload_logs_yields_the_sites_ticket_for_a_zip_with_meta_and_the_run_log()
    {
        // With no flags the sample game exits on its own, which leaves a run log to upload.
        var vm = await Installed("");
        await Run(vm);
        Assert.True(vm.ShowUploadButton);
        // Upload asks for confirmation first; UploadLogsCommand then sends the logs and sets
        // TicketCode.
        vm.RequestUploadLogsCommand.Execute(null);
        Assert.True(vm.UploadConfirmPending);
        await vm.UploadLogsCommand.ExecuteAsync(null);
        var entries = UploadedEntries(vm.TicketCode);
        Assert.Contains("meta.json", entries);
        Assert.Contains(entries, e => e.StartsWith("run/shplong-release-"));
    }

    [AvaloniaFact]
    public async Task Bug_report_needs_a_title_skips_big_screenshots_and_sends_the_rest()
    {
        var home = Site.Home();
        var vm = await Started();
        var (small, big) = (Path.Combine(home, "shot.png"), Path.Combine(home, "big.png"));
        File.WriteAllBytes(small, [1]);
        // 5 << 20 is 5 MiB. The test expects this file to be left out as too big, while the
        // one-byte file is kept.
        File.WriteAllBytes(big, new byte[5 << 20]);
        vm.PickImageFilesAsync = _ => Task.FromResult<IReadOnlyList<string>>([big, small]);
        vm.ReportBugCommand.Execute(null);
        // With no title, submitting must neither validate the report nor produce a ticket.
        await vm.SubmitBugReportCommand.ExecuteAsync(null);
        Assert.False(vm.BugReportValid || vm.HasTicket);

        await vm.AddScreenshotCommand.ExecuteAsync(null);
        // The picker returned both files; only the small one is attached, and the note names the
        // one that was skipped.
        Assert.Equal([small], vm.ScreenshotPaths);
        Assert.Contains("big.png", vm.BugReportNote);
        vm.BugTitle = "The gull flies backwards";
        await vm.SubmitBugReportCommand.ExecuteAsync(null);
        // Screenshots go into the bundle numbered from 1 and keep their file name.
        Assert.Contains("screenshots/1-shot.png", UploadedEntries(vm.TicketCode));
    }

    [AvaloniaFact]
    public async Task Settings_move_the_install_folder_for_the_next_refresh_and_reset_to_the_default()
    {
        var home = Site.Home();
        var vm = await Started();
        await Install(vm);
        vm.OpenSettingsCommand.Execute(null);
        // Moving the install root away from the existing install makes the game count as not
        // installed, so the button goes back to Install.
        vm.SettingsInstallPath = Path.Combine(home, "elsewhere");
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        Assert.Equal("Install", vm.UpdateButtonText);
        Assert.Equal(Path.Combine(home, "elsewhere"), LauncherConfig.Load().InstallRoot);

        vm.OpenSettingsCommand.Execute(null);
        // Reset clears the custom path and closing the settings saves that, so the first install
        // is found again and InstallRoot is stored as null.
        vm.ResetSettingsPathCommand.Execute(null);
        await vm.CloseSettingsCommand.ExecuteAsync(null);
        Assert.StartsWith("Up to date", vm.StatusText);
        Assert.Null(LauncherConfig.Load().InstallRoot);
    }

    [AvaloniaFact]
    public async Task Applications_menu_entry_is_written_with_its_icon_and_shown_as_present()
    {
        var home = Site.Home();
        var appImage = Path.Combine(home, "Sukiyaki.AppImage");
        File.WriteAllText(appImage, "");
        // With APPIMAGE set, the menu is supported and its Exec line points at that file. The
        // variable is process-wide, so the finally block clears it for later tests.
        Environment.SetEnvironmentVariable("APPIMAGE", appImage);
        try
        {
            var vm = await Started();
            Assert.True(vm.DesktopMenuSupported);
            vm.AddToApplicationsMenuCommand.Execute(null);
            // The desktop entry and its icon are written under the data home, in applications/ and
            // icons/hicolor/256x256/apps/.
            Assert.Contains($"Exec=\"{appImage}\"", File.ReadAllText(Path.Combine(home, "applications", "sukiyaki-launcher.desktop")));
            Assert.True(File.Exists(Path.Combine(home, "icons", "hicolor", "256x256", "apps", "sukiyaki-launcher.png")));
            // A new view model checks for the entry when its settings open, which shows the entry
            // persists on disk.
            var again = new MainViewModel();
            again.OpenSettingsCommand.Execute(null);
            Assert.True(again.DesktopMenuHasEntry);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }

    [AvaloniaFact]
    public async Task A_failed_launch_shows_the_error_the_error_log_holds_and_copies_it()
    {
        Site.Home();
        var vm = await Started();
        string? copied = null;
        // Replaces the clipboard with a delegate that records the copied text.
        vm.CopyToClipboardAsync = text => Task.FromResult(copied = text);
        // Nothing is installed in this fresh home, so Play fails, and the error shown must also be
        // in the launcher's error log.
        vm.PlayCommand.Execute(null);
        Assert.True(vm.ErrorVisible);
        Assert.Contains(vm.ErrorText, File.ReadAllText(ErrorReport.LogPath()));
        await vm.CopyErrorCommand.ExecuteAsync(null);
        Assert.Equal(vm.ErrorText, copied);
    }

    [AvaloniaFact]
    public async Task Older_layouts_are_moved_into_the_current_one_on_start()
    {
        var home = Site.Home();
        await Install(await Started());
        var data = LauncherPaths.DataRoot;
        // Rebuilds an older layout: the channel folder moves up one level and the whole data root
        // is renamed to delta-launcher beside it. Start-up must move both back so the game is up
        // to date and playable again.
        Directory.Move(Path.Combine(data, "games", "shplong", "release"), Path.Combine(data, "games", "release"));
        Directory.Move(data, Path.Combine(home, "delta-launcher"));

        var vm = await Started();
        Assert.StartsWith("Up to date", vm.StatusText);
        Assert.True(vm.PlayEnabled);
    }
}
