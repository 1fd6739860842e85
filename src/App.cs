/*
 * Builds the app-wide services once in Initialize and exposes them as static properties: the
 * settings file under the user's application-data folder, then the account, API and favourites on
 * top of it, and the session that combines them. After the framework is up, it opens the main
 * window on the desktop and starts a session refresh. The theme comes from the stored `theme`
 * setting.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook;

/// The application: one settings file, account, API, favourites and session for the whole app.
public sealed class App : Application
{
    /// <summary>
    /// These are null until Initialize assigns them, so nothing may read them before it runs.
    /// `null!` only hides the nullable warning.
    /// </summary>
    public static Settings Settings { get; private set; } = null!;
    public static Account Account { get; private set; } = null!;
    public static CookbookApi Api { get; private set; } = null!;
    public static Favourites Favourites { get; private set; } = null!;
    public static CookbookSession Session { get; private set; } = null!;

    /// The cookbook, account and update server: `COOKBOOK_SERVER`, else the public one.
    public static string Server => Environment.GetEnvironmentVariable("COOKBOOK_SERVER") ?? "https://cookbook.zaldadex.com";

    public override void Initialize()
    {
        // Server is read once, so every service gets the same address even if the environment
        // variable changes later.
        var server = Server;
        Settings = new Settings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "cookbook", "settings.json"));
        // The order matters here: each constructor takes services that were built before it.
        Account = new Account(Settings, server, Ui.Open);
        Api = new CookbookApi(Account, server);
        Favourites = new Favourites(Settings);
        Session = new CookbookSession(Account, Api, Favourites);
        Styles.Add(new FluentTheme());
        ApplyTheme();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        // The refresh is not awaited, so startup goes on while the cookbook loads in the
        // background.
        _ = Session.RefreshAsync();
        base.OnFrameworkInitializationCompleted();
    }

    /// The stored theme: none follows the system, else `light` or `dark`.
    public static void ApplyTheme() => Current!.RequestedThemeVariant = Settings.Get("theme") switch
    {
        "light" => ThemeVariant.Light,
        "dark" => ThemeVariant.Dark,
        _ => ThemeVariant.Default,
    };
}
