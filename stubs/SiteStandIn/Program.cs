namespace SukiyakiLauncher.Stubs;

/// <summary>Runs <see cref="SiteStandIn"/> until Ctrl+C or the end of standard input.</summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 3 || !int.TryParse(args[1], out var port) || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: SiteStandIn <siteRoot> <port> <token> [uploadsDir]");
            return 2;
        }
        var uploads = args.Length > 3 ? args[3] : Path.GetFullPath(Path.Combine(args[0], "..", "uploads"));
        using var site = new SiteStandIn(args[0], port, args[2], uploads, Console.Out);
        site.Start();
        Console.WriteLine($"serving {args[0]} at {site.BaseUrl}, uploads into {uploads}");

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        new Thread(() => { while (Console.In.Read() >= 0) { } stop.TrySetResult(); }) { IsBackground = true }.Start();
        stop.Task.Wait();
        return 0;
    }
}
