using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace ZaldaDex.Cookbook;

public static class Program {
    /// Owns the exit status via `Environment.Exit` instead of returning. Unobserved task
    /// exceptions are swallowed, and an unhandled exception ends the process with status 1.
    [STAThread]
    public static int Main(string[] args) {
        TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => Environment.Exit(1);
        // The lifetime's return value becomes the process exit status below.
        var code = BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        // Exits explicitly with the lifetime's code, so the return after it is never reached.
        Environment.Exit(code);
        return code;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect();
}
