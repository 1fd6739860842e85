/*
 * Builds a two-pane recipe browser, with a searchable, filterable list on the left and the
 * selected recipe's detail on the right. The mode picks which recipes go in: catalog recipes only,
 * the session's own and shared recipes, or favourites drawn from all three sources. The search box
 * and each combo box replace the filter value through a with-expression, then Fill rebuilds the
 * list and selects the recipe that was open before. Favourite and session changes post Fill to the
 * UI thread, and those subscriptions are dropped when the page leaves the visual tree. In Mine
 * mode with no signed-in session, a sign-in panel stands in for the whole page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Pages;

// The three list pages share one screen: the filterable list on the left and
// the open recipe on the right. What differs is which recipes go in.
public sealed class RecipesPage : UserControl
{
    readonly MainWindow window;
    readonly RecipesMode mode;
    readonly Catalog catalog = Catalog.Shared;
    readonly ListBox list = new();
    readonly ContentControl detail = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly TextBox search = new() { Watermark = L10n.L("search_recipes") };
    readonly TextBlock count = new() { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
    readonly Button clear = new() { Content = L10n.L("clear_filters"), IsVisible = false };
    readonly List<ComboBox> combos = [];
    RecipeFilter filter = new("", null, null, null, null);
    /// <summary>
    /// While true, the search and combo handlers skip their updates, so clearing every control
    /// costs one Fill instead of one per control.
    /// </summary>
    bool resetting;
    /// <summary>
    /// The filtered recipes in list order; Fill searches it by id to put the earlier selection
    /// back.
    /// </summary>
    List<Recipe> shown = [];

    public RecipesPage(MainWindow window, RecipesMode mode)
    {
        this.window = window;
        this.mode = mode;

        // Returning here attaches no handlers and never calls Fill, so this instance stays a
        // sign-in prompt. AfterSignInAsync later asks the window to show "mine".
        if (mode == RecipesMode.Mine && !App.Session.SignedIn)
        {
            Content = SignInPage();
            return;
        }

        // A null text becomes "", so the filter query is never null.
        search.TextChanged += (_, _) => { if (!resetting) { filter = filter with { Query = search.Text ?? "" }; Fill(); } };

        var filters = new WrapPanel();
        if (mode != RecipesMode.Mine)
        {
            AddCombo(filters, L10n.L("filter_cuisine"),
                catalog.Cuisines(L10n.Language),
                v => filter = filter with { Cuisine = v });
            AddCombo(filters, L10n.L("filter_diet"),
                catalog.TagsInUse().Select(t => (t, catalog.Tag(t, L10n.Language))),
                v => filter = filter with { Tag = v });
            AddCombo(filters, L10n.L("filter_level"),
                new[] { "easy", "medium", "hard" }.Select(d => (d, catalog.Level(d, L10n.Language))),
                v => filter = filter with { Difficulty = v });
            // Tags are minute limits held as strings: "30" parses to 30, and the "all" entry's
            // null tag removes the limit.
            AddCombo(filters, L10n.L("filter_time"),
                [("30", L10n.L("time_30")), ("60", L10n.L("time_60"))],
                v => filter = filter with { MaxMinutes = v is null ? null : int.Parse(v) });
        }

        // Each control is reset while resetting is set, then the filter is replaced with an empty
        // one and the list is filled once.
        clear.Click += (_, _) =>
        {
            resetting = true;
            search.Text = "";
            foreach (var box in combos) box.SelectedIndex = 0;
            resetting = false;
            filter = new RecipeFilter("", null, null, null, null);
            Fill();
        };

        list.SelectionChanged += (_, _) =>
        {
            // A recipe opens at its own servings. Changing servings in the detail calls ShowDetail
            // again with the new count.
            if (list.SelectedItem is ListBoxItem { Tag: Recipe r }) ShowDetail(r, r.Servings);
        };

        var left = Ui.Stack(8);
        if (mode == RecipesMode.Mine)
            left.Children.Add(Ui.Accent("+ " + L10n.L("new_recipe"), async (_, _) => { if (await RecipeEditor.ShowAsync(window)) Fill(); }));
        left.Children.Add(search);
        if (mode != RecipesMode.Mine)
            left.Children.Add(filters);
        left.Children.Add(Ui.Row(12, count, clear));

        var leftPane = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Width = 400 };
        leftPane.Children.Add(left);
        Grid.SetRow(list, 1);
        leftPane.Children.Add(list);

        var page = new Grid { Margin = new Thickness(24), ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 24 };
        page.Children.Add(leftPane);
        Grid.SetColumn(detail, 1);
        page.Children.Add(detail);
        Content = page;

        App.Favourites.Changed += OnChanged;
        App.Session.Changed += OnChanged;
        // Unsubscribing keeps the app-wide events from refilling a page that is no longer shown.
        DetachedFromVisualTree += (_, _) => { App.Favourites.Changed -= OnChanged; App.Session.Changed -= OnChanged; };
        Fill();
    }

    Control SignInPage()
    {
        var slot = SignInPanel.Create(App.Account, async (signUp, email) =>
            await AfterSignInAsync(await App.Account.SignInAsync(signUp, L10n.L("account_browser_done_title"), L10n.L("account_browser_done_text"), email)),
            () => AfterSignInAsync(true));

        return Ui.Page(Ui.Stack(12, Ui.Title(L10n.L("tab_mine")), Ui.Body(L10n.L("sign_in_to_create")), slot));
    }

    async Task AfterSignInAsync(bool ok)
    {
        if (ok && App.Account.Profile is { } profile)
        {
            // The profile value "automatic" is stored as a null setting, and any other theme name
            // is stored as given.
            App.Settings.Set("theme", profile.Theme == "automatic" ? null : profile.Theme);
            L10n.Use(profile.Language);
            App.ApplyTheme();
        }
        window.Say(ok ? L10n.L("account_signed_in", App.Account.Profile?.Name ?? "") : L10n.L("account_sign_in_failed"), !ok);
        // The session is refreshed before switching to "mine", so its lists belong to the
        // signed-in account.
        await App.Session.RefreshAsync();
        window.Show("mine");
    }

    /// <summary>
    /// Posting makes Fill run on the UI thread, whichever thread raised the event.
    /// </summary>
    void OnChanged() => Dispatcher.UIThread.Post(Fill);

    IEnumerable<Recipe> Pool() => mode switch
    {
        RecipesMode.Mine => App.Session.Mine.Concat(App.Session.Shared),
        RecipesMode.Favourites => catalog.Recipes.Concat(App.Session.Mine).Concat(App.Session.Shared).Where(r => App.Favourites.Has(r.Id)),
        _ => catalog.Recipes
    };

    void AddCombo(Panel into, string label, IEnumerable<(string value, string label)> options, Action<string?> set)
    {
        var box = new ComboBox { MinWidth = 150 };
        // The first entry has a null tag meaning "any", so index 0 clears this combo's part of the
        // filter.
        box.Items.Add(new ComboBoxItem { Content = L10n.L("filter_all"), Tag = null });
        foreach (var (value, text) in options) box.Items.Add(new ComboBoxItem { Content = text, Tag = value });
        box.SelectedIndex = 0;
        box.SelectionChanged += (_, _) =>
        {
            if (resetting) return;
            set((box.SelectedItem as ComboBoxItem)?.Tag as string);
            Fill();
        };
        combos.Add(box);

        into.Children.Add(new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 12, 8), Children = { Ui.Body(label, muted: true), box } });
    }

    void Fill()
    {
        // The selection is captured before Items.Clear() removes it.
        var selected = (list.SelectedItem as ListBoxItem)?.Tag as Recipe;
        shown = filter.Apply(Pool(), L10n.Language);
        count.Text = L10n.P("recipes_count", shown.Count);
        clear.IsVisible = filter.Active;

        list.Items.Clear();
        foreach (var r in shown)
        {
            // Only in Mine mode are recipes from the shared list labelled as shared with the user.
            var sharedWithMe = mode == RecipesMode.Mine && App.Session.Shared.Any(x => x.Id == r.Id);
            // The separator after the cuisine is added only when the cuisine text is not empty,
            // giving "Thai · 30 min · Easy" or just "30 min · Easy".
            var sub = $"{r.Cuisine.For(L10n.Language)}{(r.Cuisine.For(L10n.Language).Length > 0 ? " · " : "")}{L10n.L("minutes_short", r.Minutes)} · {catalog.Level(r.Difficulty, L10n.Language)}";
            var text = Ui.Stack(2,
                Ui.Strong(r.Title.For(L10n.Language)),
                Ui.Body(sharedWithMe ? L10n.L("shared_with_me") + " · " + sub : sub, muted: true));
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12, Margin = new Thickness(0, 6) };
            row.Children.Add(Photos.Thumb(r, 48));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            list.Items.Add(new ListBoxItem { Content = row, Tag = r });
        }

        // With nothing to show, the detail pane gets a message. In Mine mode with no filter, a
        // non-empty refusal text from the session is shown as it is. Otherwise the key picks
        // between a load failure, an empty collection and no matches.
        if (shown.Count == 0)
        {
            var key = mode switch
            {
                RecipesMode.Mine => filter.Active ? "no_recipes" : App.Session.Failed || App.Session.Refused != null ? "load_failed" : "my_recipes_empty",
                RecipesMode.Favourites => filter.Active ? "no_recipes" : "favourites_empty",
                _ => "no_recipes"
            };
            var reason = mode == RecipesMode.Mine && !filter.Active ? App.Session.Refused : null;
            detail.Content = Ui.Body(string.IsNullOrEmpty(reason) ? L10n.L(key) : reason, muted: true);
            return;
        }

        // The earlier recipe is selected again by id. If it was filtered out (FindIndex gives -1)
        // or nothing was selected, the first row is used, and the SelectionChanged handler redraws
        // the detail.
        list.SelectedIndex = selected is null ? 0 : Math.Max(0, shown.FindIndex(r => r.Id == selected.Id));
    }

    public void Select(string id)
    {
        // Only recipes that pass the current filter have items, so an id with no match leaves the
        // selection as it was.
        foreach (var item in list.Items.OfType<ListBoxItem>())
            if (item.Tag is Recipe r && r.Id == id) list.SelectedItem = item;
    }

    /// <summary>
    /// Fill is handed to the detail view so it can rebuild this list after it changes a recipe.
    /// </summary>
    void ShowDetail(Recipe r, int servings) => detail.Content = RecipeDetail.Build(window, r, servings, s => ShowDetail(r, s), Fill);
}
