/*
 * Shared test plumbing: the headless Avalonia app that the UI tests run in, a fresh data home for
 * each test, a helper that runs an external tool and fails the test on a non-zero exit, and an
 * HttpMessageHandler that answers through a given function and records each requested path.
 */
using System.Diagnostics;
using System.Net;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using SukiyakiLauncher.Services;

[assembly: AvaloniaTestApplication(typeof(SukiyakiLauncher.Tests.TestApp))]
// The launcher's paths and config are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SukiyakiLauncher.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A fresh data home (XDG_DATA_HOME) for one test, with the default game root.</summary>
public static class TestHome
{
    public static string New()
    {
        var dir = Directory.CreateTempSubdirectory("sukiyaki-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        // Clears any game-root override so the default root under the new home is used.
        LauncherPaths.SetGameRootOverride(null);
        return dir;
    }

    public static void Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output from both streams goes into the failure message if the tool exits with anything
        // but 0.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} failed: {output}");
    }
}

/// <summary>Answers each request with what <c>respond</c> gives, and records the paths asked.</summary>
public sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<string> Paths { get; } = [];

    /// <summary>
    /// Serves each dictionary body at its exact URL path and answers 404 for any other path.
    /// </summary>
    public static Handler Files(Dictionary<string, byte[]> files) => new(r =>
        files.TryGetValue(r.RequestUri!.AbsolutePath, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Locked because requests may arrive on several threads at once.
        lock (Paths) Paths.Add(request.RequestUri!.AbsolutePath);
        return Task.FromResult(respond(request));
    }
}
