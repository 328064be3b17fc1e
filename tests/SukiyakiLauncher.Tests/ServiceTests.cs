/*
 * Unit tests for the launcher's services, run against in-memory HTTP handlers and real files
 * instead of the sample site. GameUpdaterTests builds one-file manifests for shplong's
 * data/world.dat. Its Setup gives each test a fresh data home, an optional installed file and
 * install state, and a GameUpdater wired to a recording Handler, so a test can assert exactly
 * which paths were requested. LauncherRulesTests covers config fallbacks, launch-flag splitting,
 * executable lookup, run-log rotation and line classification. LogShippingTests checks what a log
 * bundle holds and redacts, and when the uploader retries.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SukiyakiLauncher.Models;
using SukiyakiLauncher.Services;

namespace SukiyakiLauncher.Tests;

public class GameUpdaterTests
{
    private static readonly GameDefinition Shplong = GameRegistry.Get("shplong");
    /// <summary>
    /// The path prefix that requests for shplong's Linux release channel use, as the handlers' keys
    /// and recorded paths show.
    /// </summary>
    private const string Base = "/shplong/release/linux";

    /// <summary>
    /// Lower-case hex SHA-256, the form the manifests built here carry.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// A release manifest with one file, data/world.dat, whose size and hash come from content.
    /// Full files live under files/&lt;version&gt; and patches under deltas.
    /// </summary>
    private static GameManifest Manifest(string version, byte[] content, params ManifestDelta[] deltas) => new()
    {
        Channel = "release", Os = "linux", Latest = version, FullPath = "files/" + version, DeltaPath = "deltas",
        Files = [new ManifestFile { Path = "data/world.dat", Size = content.Length, Sha256 = Sha(content) }],
        Deltas = [.. deltas],
    };

    private static (GameUpdater, string target) Setup(HttpMessageHandler handler, byte[]? local, string? installed)
    {
        TestHome.New();
        var target = Path.Combine(LauncherPaths.InstallDir("shplong", "release"), "data", "world.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (local != null) File.WriteAllBytes(target, local);
        if (installed != null) InstallState.Write(Shplong, Manifest(installed, local ?? []));
        var http = new HttpClient(handler);
        return (new GameUpdater(http, new ManifestClient(http, "http://site"), new ZstdDelta()), target);
    }

    /// <summary>
    /// Progress reports are thrown away; the tests check only the files, the install state and the
    /// handler's recorded paths.
    /// </summary>
    private static Task Install(GameUpdater u, GameManifest m, CancellationToken ct = default) =>
        u.InstallAsync(Shplong, m, new Progress<UpdateProgress>(), ct);

    [Fact]
    public void Compare_tells_missing_older_and_current_installs_apart()
    {
        // Compare with no installed state gives NotInstalled. Installed version 1 against remote 2
        // gives UpdateAvailable, and equal versions give UpToDate.
        var (updater, _) = Setup(Handler.Files([]), [1], "1");
        var installed = InstallState.Read(Shplong, "release");
        Assert.Equal(UpdateStatus.NotInstalled, updater.Compare(Shplong, Manifest("2", [2]), null));
        Assert.Equal(UpdateStatus.UpdateAvailable, updater.Compare(Shplong, Manifest("2", [2]), installed));
        Assert.Equal(UpdateStatus.UpToDate, updater.Compare(Shplong, Manifest("1", [1]), installed));
    }

    [Fact]
    public async Task A_file_that_already_matches_is_kept_without_a_download()
    {
        // The local file already has the manifest's hash, so no request is made, yet the install
        // state still moves to version 2.
        var content = "same"u8.ToArray();
        var handler = Handler.Files([]);
        var (updater, _) = Setup(handler, content, null);
        await Install(updater, Manifest("2", content));
        Assert.Empty(handler.Paths);
        Assert.Equal("2", InstallState.Read(Shplong, "release")?.Version);
    }

    [Fact]
    public async Task A_patch_that_gives_the_wrong_file_falls_back_to_the_whole_file()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "old"), "old world\n");
        File.WriteAllText(Path.Combine(dir, "other"), "some other world\n");
        // Builds a real zstd patch from old to other. It applies cleanly to the local file but
        // yields bytes whose hash does not match the wanted file.
        TestHome.Run("zstd", "-q", "--long=31", "--patch-from=" + Path.Combine(dir, "old"), Path.Combine(dir, "other"), "-o", Path.Combine(dir, "p"));
        var patch = File.ReadAllBytes(Path.Combine(dir, "p"));
        var wanted = "new world\n"u8.ToArray();
        // The handler serves both the patch and the full file. The recorded order below shows the
        // patch is tried first and the full download follows.
        var handler = Handler.Files(new() { [$"{Base}/deltas/p.zst"] = patch, [$"{Base}/files/2/data/world.dat"] = wanted });
        var (updater, target) = Setup(handler, "old world\n"u8.ToArray(), "1");

        await Install(updater, Manifest("2", wanted, new ManifestDelta
            { From = "1", Path = "data/world.dat", Patch = "p.zst", Size = patch.Length, Sha256 = Sha(patch) }));

        Assert.Equal(wanted, File.ReadAllBytes(target));
        Assert.Equal([$"{Base}/deltas/p.zst", $"{Base}/files/2/data/world.dat"], handler.Paths);
        // Only world.dat is left, so no temporary or patched file stays beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public async Task A_download_with_the_wrong_sha256_is_refused_and_leaves_nothing()
    {
        // The served bytes do not match the hash of "good" that the manifest carries.
        var handler = Handler.Files(new() { [$"{Base}/files/2/data/world.dat"] = "evil"u8.ToArray() });
        var (updater, target) = Setup(handler, null, null);
        await Assert.ThrowsAsync<InvalidDataException>(() => Install(updater, Manifest("2", "good"u8.ToArray())));
        // A refused download leaves no file in the folder and no install state.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
        Assert.Null(InstallState.Read(Shplong, "release"));
    }

    [Fact]
    public async Task Cancelling_mid_download_keeps_the_old_install_state()
    {
        using var cts = new CancellationTokenSource();
        // The handler cancels the token while the request is in flight and still answers, so the
        // cancellation lands in the middle of the install.
        var handler = new Handler(_ =>
        {
            cts.Cancel();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent("new"u8.ToArray()) };
        });
        var (updater, target) = Setup(handler, "old"u8.ToArray(), "1");
        // ThrowsAnyAsync also accepts derived exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(updater, Manifest("2", "new"u8.ToArray()), cts.Token));
        Assert.Equal("1", InstallState.Read(Shplong, "release")?.Version);
        // The old file stays, with no partial download beside it.
        Assert.Equal(["world.dat"], Directory.GetFiles(Path.GetDirectoryName(target)!).Select(Path.GetFileName));
    }
}

public class LauncherRulesTests
{
    [Fact]
    public void Config_falls_back_to_the_default_channel_and_survives_a_broken_file()
    {
        TestHome.New();
        var shplong = GameRegistry.Get("shplong");
        var config = LauncherConfig.Load();
        // SetChannel stores the channel per game, and Save writes it so a fresh Load reads it
        // back.
        config.SetChannel(shplong, "beta");
        config.Save();
        Assert.Equal("beta", LauncherConfig.Load().ChannelFor(shplong));
        config.SetChannel(shplong, "nightly");   // no longer shipped
        // ChannelFor falls back to release when the stored channel is not one the game offers.
        Assert.Equal("release", config.ChannelFor(shplong));

        var machine = LauncherConfig.Load();   // MachineId's own copy stores its fallback id
        machine.MachineIdFallback = "id";
        machine.Save();
        // config was loaded before the fallback id was saved, yet the assertion requires the id to
        // survive config's later Save.
        config.Save();
        Assert.Equal("id", LauncherConfig.Load().MachineIdFallback);

        // Corrupt JSON must not throw: Load falls back to defaults, with shplong as the default
        // game.
        File.WriteAllText(LauncherConfig.FilePath, "{ not json");
        Assert.Equal("shplong", LauncherConfig.Load().SelectedGameIdOrDefault);
    }

    /// <summary>
    /// Worked case: the leading spaces are skipped, the quoted C:/My Games/save stays one argument,
    /// a" b" joins into "a b", and a bare "" gives an empty argument.
    /// </summary>
    [Fact]
    public void Launch_flags_split_on_spaces_and_keep_quoted_groups() =>
        Assert.Equal(["+screen_width", "1280", "C:/My Games/save", "a b", ""],
            LaunchArgs.Split("  +screen_width 1280 \"C:/My Games/save\" a\" b\" \"\""));

    [Fact]
    public void Executable_is_a_candidate_first_then_by_shape_only_where_the_game_allows()
    {
        TestHome.New();
        var launcher = new GameLauncher();
        // Both installs hold only data.pck and a renamed .x86_64 file, so neither has a file with
        // the expected name.
        foreach (var id in new[] { "shplong", "tidepool" })
        {
            var dir = LauncherPaths.InstallDir(id, "release");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "data.pck"), "");
            File.WriteAllText(Path.Combine(dir, "renamed.x86_64"), "");
        }
        // shplong finds nothing, while Tidepool falls back to the renamed file by its extension;
        // once Tidepool.x86_64 appears, that candidate name wins.
        Assert.Null(launcher.FindExecutablePath(GameRegistry.Get("shplong"), "release"));
        var tidepool = GameRegistry.Get("tidepool");
        Assert.EndsWith("renamed.x86_64", launcher.FindExecutablePath(tidepool, "release"));
        File.WriteAllText(Path.Combine(LauncherPaths.InstallDir("tidepool", "release"), "Tidepool.x86_64"), "");
        Assert.EndsWith("Tidepool.x86_64", launcher.FindExecutablePath(tidepool, "release"));
    }

    [Fact]
    public void Run_logs_rotate_per_game_and_the_latest_is_the_newest_of_that_game()
    {
        TestHome.New();
        var logs = Directory.CreateDirectory(LauncherPaths.LogsDir()).FullName;
        // Twelve release logs ending 000010 to 000021, one beta log and one tidepool log.
        for (var i = 10; i < 22; i++) File.WriteAllText(Path.Combine(logs, $"shplong-release-20260101-0000{i}.log"), "");
        File.WriteAllText(Path.Combine(logs, "shplong-beta-20260102-000000.log"), "");
        File.WriteAllText(Path.Combine(logs, "tidepool-release-20250101-000000.log"), "");

        // Keeps the newest 10 of shplong's 13 logs across both channels: the beta log and release
        // logs 000013 to 000021, so 000010 to 000012 are deleted and the tidepool log is left
        // untouched.
        RunLogStore.Rotate("shplong");

        Assert.Equal(10, Directory.GetFiles(logs, "shplong-*").Length);
        // The latest is picked by timestamp across channels, so the beta log dated 20260102 beats
        // every release log.
        Assert.EndsWith("shplong-beta-20260102-000000.log", RunLogStore.LatestRunLog("shplong"));
        Assert.False(File.Exists(Path.Combine(logs, "shplong-release-20260101-000012.log")));
        Assert.EndsWith("tidepool-release-20250101-000000.log", RunLogStore.LatestRunLog("tidepool"));
    }

    /// <summary>
    /// Game-specific phrasings are checked first, such as FAILED or REFUSED for shplong. Generic
    /// heads come next and are case-sensitive, so a lower-case "error:" stays Normal. Last comes
    /// the stream: an unmatched stderr line counts as a warning.
    /// </summary>
    [Theory]
    [InlineData("Unhandled exception in main", false, "shplong", LogSeverity.Error)]
    [InlineData("[VK] device init FAILED", false, "shplong", LogSeverity.Error)]
    [InlineData("server REFUSED the save", false, "shplong", LogSeverity.Error)]
    [InlineData("warn: low memory", false, "shplong", LogSeverity.Warning)]
    [InlineData("  SCRIPT ERROR: bad node", false, "tidepool", LogSeverity.Error)]
    [InlineData("USER WARNING: slow", false, null, LogSeverity.Warning)]
    [InlineData("error: lower-case is chatter", false, null, LogSeverity.Normal)]
    [InlineData("plain stderr line", true, null, LogSeverity.Warning)]
    public void Classifier_reads_game_phrasings_then_generic_heads_then_the_stream(string line, bool stderr, string? game, LogSeverity expected) =>
        Assert.Equal(expected, LogClassifier.Classify(line, stderr, game is null ? null : GameRegistry.Get(game)));
}

public class LogShippingTests
{
    [Fact]
    public void Bundle_holds_meta_run_log_error_log_and_screenshots_with_home_and_user_redacted()
    {
        var home = TestHome.New();
        var runLog = Path.Combine(home, "run.log");
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The run log holds the user's profile path and user name, which the bundle must redact to
        // ~ and <user>.
        File.WriteAllText(runLog, $"loading {profile}/save.dat for {Environment.UserName}\n");
        // Writes the launcher error log that the bundle adds as launcher-errors.log.
        ErrorReport.Note("something happened");
        var shot = Path.Combine(home, "shot.png");
        File.WriteAllBytes(shot, [1, 2, 3]);
        var meta = new LogUploadMeta("1.0", "0.9.0", "linux", "release", "now", "logs", null, null, "id", "shplong");

        var zipPath = LogBundle.Build(meta, [shot], runLog);

        using var zip = ZipFile.OpenRead(zipPath);
        // The entries keep a fixed order: meta, the run log under run/, the error log, then
        // screenshots numbered from 1.
        Assert.Equal(["meta.json", "run/run.log", "launcher-errors.log", "screenshots/1-shot.png"], zip.Entries.Select(e => e.FullName));
        using var reader = new StreamReader(zip.GetEntry("run/run.log")!.Open());
        Assert.Equal("loading ~/save.dat for <user>\n", reader.ReadToEnd());
        Assert.Contains("\"kind\": \"logs\"", new StreamReader(zip.GetEntry("meta.json")!.Open()).ReadToEnd());

        // A screenshot gone before the bundle is built leaves no half-written zip behind.
        var before = Directory.GetFiles(Path.GetTempPath(), "sukiyaki-logs-*.zip");
        // Checked by listing the temp folder before and after the failing Build; the two listings
        // must be equal.
        Assert.Throws<FileNotFoundException>(() => LogBundle.Build(meta, [Path.Combine(home, "gone.png")], runLog));
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "sukiyaki-logs-*.zip"));
    }

    /// <summary>
    /// Uploads an empty temp file. The handler hands out answers in order and repeats the last one,
    /// and n counts the requests. A success also has to carry ticket T-1; any exception is returned
    /// with the attempt count.
    /// </summary>
    private static async Task<(Exception? error, int attempts)> Upload(params HttpResponseMessage[] answers)
    {
        var zip = Path.GetTempFileName();
        var n = 0;
        var handler = new Handler(_ => answers[Math.Min(n++, answers.Length - 1)]);
        var uploader = new LogUploader(new HttpClient(handler), "http://site/api/logs");
        try
        {
            var result = await uploader.UploadAsync(zip, null, CancellationToken.None);
            Assert.Equal("T-1", result.Ticket);
            return (null, n);
        }
        catch (Exception ex) { return (ex, n); }
    }

    [Fact]
    public async Task Uploader_retries_server_errors_but_not_refusals_or_answers_without_a_ticket()
    {
        var ticket = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"ticket\":\"T-1\"}", Encoding.UTF8, "application/json") };
        // A 503 followed by a ticket means one retry, so two attempts in all.
        Assert.Equal((null, 2), await Upload(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable), ticket));

        var (refused, attempts) = await Upload(new HttpResponseMessage(HttpStatusCode.Unauthorized) { Content = new StringContent("bad token") });
        // A 401 is not retried, and its message carries the status code and the response body.
        Assert.Equal("Upload rejected (401): bad token", Assert.IsType<LogUploadException>(refused).Message);
        Assert.Equal(1, attempts);

        // A 200 without a ticket counts as a failure and is not retried.
        var (noTicket, tries) = await Upload(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}", Encoding.UTF8, "application/json") });
        Assert.IsType<LogUploadException>(noTicket);
        Assert.Equal(1, tries);
    }
}
