/*
 * Builds the settings screen as one vertical stack of cards: account, theme, units, about and
 * legal, followed by promo cards for sibling sites. Radio and button handlers write straight into
 * shared app state held on App. A theme change is saved and then applied at once, while a units
 * change only sets a flag. Signing out asks for confirmation, then awaits the account sign-out and
 * a session refresh before showing settings again. The two static classes build modal windows in
 * code, for legal text and for update notes, and each awaits ShowDialog on its owner window.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Pages;

public sealed class SettingsPage : UserControl
{
    private readonly MainWindow window;

    public SettingsPage(MainWindow window)
    {
        this.window = window;
        // The cards read app state once, while they are built here. Radio buttons therefore show
        // the values current at construction.
        var stack = Ui.Stack(16,
            Ui.Title(L10n.L("settings_title")), AccountCard(),
            AppearanceCard(), UnitsCard(), AboutCard(), LegalCard());
        stack.Children.Add(Ui.Subtitle(L10n.L("promo_more_title")));
        stack.Children.Add(Ui.Body(L10n.L("promo_more_intro"), muted: true));
        // Each tuple holds translation keys for the title, the text and the button label, plus a
        // base URL. The URL gets the tracking query added only when the button is clicked.
        foreach (var (name, desc, action, url) in Promos)
        {
            var button = new Button { Content = L10n.L(action), Classes = { "accent" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            button.Click += (_, _) => Ui.Open(WithUtm(url));
            stack.Children.Add(Ui.Card(Ui.Stack(4, Ui.Strong(L10n.L(name)), Ui.Body(L10n.L(desc), muted: true), button)));
        }
        Content = Ui.Page(stack);
    }

    private static readonly (string name, string description, string action, string url)[] Promos =
    [
        ("promo_platform_title", "promo_platform_text", "promo_platform_action", "https://zaldadex.com/"),
        ("promo_shopping_title", "promo_shopping_text", "promo_open_app", "https://shopping.zaldadex.com/"),
        ("promo_family_title", "promo_family_text", "promo_open_app", "https://family.zaldadex.com/"),
        ("promo_pets_title", "promo_pets_text", "promo_open_app", "https://pets.zaldadex.com/"),
    ];

    /// <summary>
    /// Joins with "?", so a URL in Promos must not already carry a query string, or the result
    /// would hold two "?" marks.
    /// </summary>
    private static string WithUtm(string url) =>
        url + "?utm_source=native-app&utm_medium=settings&utm_campaign=cookbook";

    private Control AccountCard()
    {
        var account = App.Account;
        // Needs both a profile and SignedIn. If either is missing, the guest card is shown, and it
        // has no sign-in control.
        if (account.Profile is { } profile && account.SignedIn)
        {
            return Ui.Card(Ui.Stack(
                6,
                Ui.Subtitle(profile.Name),
                Ui.Body(profile.Email, muted: true),
                Ui.Plain(L10n.L("account_sign_out"), async (_, _) =>
                {
                    // A declined confirmation returns early, leaving the account and session
                    // untouched.
                    if (!await Dialogs.ConfirmAsync(window, L10n.L("account_sign_out_text"), L10n.L("account_sign_out")))
                    {
                        return;
                    }
                    // Sign-out, session refresh and re-showing settings run strictly in that
                    // order. Each step is awaited before the next starts.
                    await App.Account.SignOutAsync();
                    await App.Session.RefreshAsync();
                    window.Show("settings");
                })));
        }
        return Ui.Card(Ui.Stack(6,
            Ui.Strong(L10n.L("account_guest")),
            Ui.Body(L10n.L("sign_in_to_create"), muted: true)));
    }

    private Control AppearanceCard()
    {
        var panel = Ui.Stack(6, Ui.Strong(L10n.L("settings_appearance")));
        var current = App.Settings.Get("theme") ?? "automatic";
        foreach (var (key, translationKey) in new[] { ("automatic", "dq_theme_automatic"), ("light", "dq_theme_light"), ("dark", "dq_theme_dark") })
        {
            var radio = new RadioButton { Content = L10n.L(translationKey), GroupName = "theme", IsChecked = current == key };
            radio.IsCheckedChanged += (_, _) =>
            {
                // IsCheckedChanged also fires on the radio being unchecked, so that one returns
                // here. The stored-value check skips redundant saves. For example, moving from
                // light to dark: light fires with false and returns; dark fires with true, "light"
                // ≠ "dark", so it saves "dark" and calls ApplyTheme.
                if (radio.IsChecked != true || key == (App.Settings.Get("theme") ?? "automatic"))
                {
                    return;
                }
                App.Settings.Set("theme", key == "automatic" ? null : key);
                App.ApplyTheme();
            };
            panel.Children.Add(radio);
        }
        return Ui.Card(panel);
    }

    private Control UnitsCard()
    {
        var panel = Ui.Stack(6, Ui.Strong(L10n.L("settings_units")));
        // Pairs each label key with the Imperial value it selects: metric is false, imperial is
        // true.
        foreach (var (imperial, key) in new[] { (false, "units_metric"), (true, "units_imperial") })
        {
            var radio = new RadioButton
            {
                Content = L10n.L(key),
                GroupName = "units",
                IsChecked = App.Favourites.Imperial == imperial,
            };
            radio.IsCheckedChanged += (_, _) =>
            {
                // Only the newly checked radio writes. The one losing its check fires too and must
                // not overwrite the value.
                if (radio.IsChecked == true)
                {
                    App.Favourites.Imperial = imperial;
                }
            };
            panel.Children.Add(radio);
        }
        return Ui.Card(panel);
    }

    private Control AboutCard()
    {
        var help = new Button { Content = L10n.L("settings_help"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        // The help link carries the same tracking query written inline, instead of going through
        // WithUtm.
        help.Click += (_, _) => Ui.Open("https://cookbook.zaldadex.com/help?utm_source=native-app&utm_medium=settings&utm_campaign=cookbook");
        return Ui.Card(
            Ui.Stack(4,
                Ui.Strong(L10n.L("settings_version")),
                Ui.Body("0.2.0", muted: true),
                help));
    }

    private Control LegalCard()
    {
        var privacy = new Button { Content = L10n.L("legal_privacy"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        // Both buttons open a modal owned by the main window. The flag picks privacy or terms.
        privacy.Click += async (_, _) => await LegalWindow.ShowAsync(window, privacy: true);
        var terms = new Button { Content = L10n.L("legal_terms"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        terms.Click += async (_, _) => await LegalWindow.ShowAsync(window, privacy: false);
        return Ui.Card(Ui.Stack(6, Ui.Strong(L10n.L("legal_section")), privacy, terms));
    }
}

/// <summary>Privacy or terms, rendered from the shared translation keys.</summary>
public static class LegalWindow
{
    /// <summary>
    /// Section ids, in display order. ShowAsync builds keys from them as prefix_id_title and
    /// prefix_id_body.
    /// </summary>
    private static readonly string[] Privacy =
        ["who", "account", "sent", "reports", "phone", "calendar", "news", "promo", "cookbook", "rights"];

    private static readonly string[] Terms =
        ["apply", "source", "updates", "access", "asis", "cookbook"];

    public static async Task ShowAsync(Window owner, bool privacy)
    {
        var prefix = privacy ? "privacy" : "terms";
        var sections = Ui.Stack(12);
        foreach (var section in privacy ? Privacy : Terms)
        {
            var title = L10n.L($"{prefix}_{section}_title");
            // When L returns the key itself, taken as an untranslated key, the section is dropped
            // with its body. For example, an untranslated "terms_asis_title" adds neither heading
            // nor text.
            if (title == $"{prefix}_{section}_title") continue;
            sections.Children.Add(Ui.Strong(title));
            sections.Children.Add(Ui.Body(L10n.L($"{prefix}_{section}_body")));
        }
        var full = new Button { Content = L10n.L(privacy ? "legal_full_privacy" : "legal_full_terms"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        full.Click += (_, _) => Ui.Open(privacy ? "https://zaldadex.com/privacy" : "https://zaldadex.com/terms");
        sections.Children.Add(full);

        var done = new Button { Content = L10n.L("done"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(16) };

        var dialog = new Window { Title = L10n.L(privacy ? "legal_privacy" : "legal_terms"), Width = 720, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        done.Click += (_, _) => dialog.Close();
        // The scroll area takes the remaining height in row "*", and the button row sizes to its
        // content and sits below it.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        grid.Children.Add(new ScrollViewer { Content = new Border { Padding = new Avalonia.Thickness(24), Child = sections } });
        // Only the Done button needs a row set. The scroll viewer stays in row 0 by default.
        Grid.SetRow(done, 1);
        grid.Children.Add(done);
        dialog.Content = grid;

        // Completes only once the dialog is closed, by Done or by the window's own close.
        await dialog.ShowDialog(owner);
    }
}

/// <summary>Lists the changes of an update and how to get it.</summary>
public static class UpdateWindow
{
    public static async Task ShowAsync(Window owner, UpdateInfo info)
    {
        var panel = Ui.Stack(8);
        // A required update puts its notice above all release notes.
        if (info.Required)
        {
            panel.Children.Add(Ui.Strong(L10n.L("update_required")));
        }
        // Each new release adds a version heading followed by its notes as bullet lines, in the
        // order NewEntries yields them.
        foreach (var release in info.NewEntries)
        {
            panel.Children.Add(Ui.Strong(L10n.L("update_version", release.Version)));
            foreach (var note in release.Notes)
            {
                panel.Children.Add(Ui.Body("• " + note));
            }
        }
        panel.Children.Add(Ui.Body(L10n.L("update_how"), muted: true));

        var open = new Button { Content = L10n.L("update_now"), Classes = { "accent" } };
        var close = new Button { Content = L10n.L("done") };

        var dialog = new Window { Title = L10n.L("update_title"), Width = 560, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Opens the latest release's URL and then closes, which ends the awaited ShowDialog just
        // as Done does.
        open.Click += (_, _) => { Ui.Open(info.Latest.Url); dialog.Close(); };
        close.Click += (_, _) => dialog.Close();
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        grid.Children.Add(new ScrollViewer { Content = new Border { Padding = new Avalonia.Thickness(24), Child = panel } });
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(16) };
        buttons.Children.Add(open);
        buttons.Children.Add(close);
        Grid.SetRow(buttons, 1);
        grid.Children.Add(buttons);
        dialog.Content = grid;

        await dialog.ShowDialog(owner);
    }
}
