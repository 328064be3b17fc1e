using Avalonia;
using Velopack;

namespace SukiyakiLauncher;

/// <summary>The launcher's entry point.</summary>
public static class Program
{
    /// <summary>Runs Velopack's install hooks, then the desktop app.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's install/update hooks start the process with their own arguments and
        // must run before anything else, including Avalonia.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>The app's configuration; also used by the designer and the headless tests.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
