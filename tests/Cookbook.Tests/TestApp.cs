using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using ZaldaDex.Cookbook;
using ZaldaDex.Core;

[assembly: AvaloniaTestApplication(typeof(ZaldaDex.Cookbook.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaDex.Cookbook.Tests;

/// The program as App joins it, headless, with its settings in a temporary folder, the stand-in
/// server in-process on a free loopback port, and an `xdg-open` that logs each address and, for
/// a sign-in address, plays the browser with curl.
public static class TestApp
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("cookbook-tests").FullName;
    public static readonly string OpenedLog = Path.Combine(Folder, "opened.log");
    public static readonly List<Window> Windows = [];
    public static WebApplication Server = null!;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        File.WriteAllText(Path.Combine(Folder, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + OpenedLog + "\n"
            + "case \"$1\" in *account/signin*) curl -s -L -H \"Accept-Language: ${BROWSER_LANGUAGE:-en}\" \"$1\" > /dev/null;; esac\n");
        File.SetUnixFileMode(Path.Combine(Folder, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        StartServer();
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Windows.Add(window));
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// Starts the stand-in afresh (it forgets every account) and points the app at it.
    public static void StartServer()
    {
        // Started and stopped off the UI thread, whose context the blocked wait would hold.
        Task.Run(async () =>
        {
            if (Server != null) await Server.StopAsync();
            Server = StandIn.Build(["--Logging:LogLevel:Default=Warning", "--urls", Url]);
            await Server.StartAsync();
        }).Wait();
        Url = Server.Urls.First();
        Environment.SetEnvironmentVariable("COOKBOOK_SERVER", Url);
    }

    public static string Url = "http://127.0.0.1:0";

    public static IEnumerable<T> All<T>(this ILogical root) => root.GetLogicalDescendants().OfType<T>();

    /// Every text the control shows, in tree order, one a line.
    public static string Text(this ILogical root) => string.Join("\n", root.All<TextBlock>().Select(t => t.Text));

    public static Button Button(this ILogical root, string label) =>
        root.All<Button>().First(b => b.Content as string == label);

    public static void Click(this ILogical root, string label)
    {
        root.Button(label).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// Runs the UI's jobs until the condition holds, for at most ten seconds.
    public static void Until(Func<bool> condition)
    {
        for (var start = DateTime.UtcNow; !condition();)
        {
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(10), "timed out");
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(10).Token);
        }
    }

    /// Waits on the UI thread for the task.
    public static void Run(Task task)
    {
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// Waits on the UI thread for the task and gives its result.
    public static T Run<T>(Task<T> task)
    {
        Run((Task)task);
        return task.Result;
    }

    /// The update notice the last Open dismissed.
    public static Window UpdateNotice = null!;

    /// A main window, shown, in English, on its first page, signed out with no favourites and
    /// a stand-in that has no accounts yet.
    public static MainWindow Open()
    {
        StartServer();
        L10n.Use("en");
        if (App.Account.SignedIn) Run(App.Account.SignOutAsync());
        Run(App.Session.RefreshAsync());
        App.Favourites.ReplaceAll([]);
        App.Favourites.Imperial = false;
        var window = new MainWindow();
        window.Show();
        Until(() => Windows.Any(w => w.Title == "Update available" && w.IsVisible));
        UpdateNotice = Windows.Last(w => w.Title == "Update available");
        UpdateNotice.Close();
        return window;
    }
}
