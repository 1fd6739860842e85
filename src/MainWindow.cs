using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Cookbook.Pages;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook;

/// The tab bar over the page area, and a message line under it.
public sealed class MainWindow : Window
{
    private static readonly string[] Tabs = ["library", "mine", "favourites", "settings"];
    private readonly TabStrip tabs = new();
    private readonly ContentControl area = new();
    private readonly TextBlock message = new() { Margin = new Thickness(24, 8), TextWrapping = TextWrapping.Wrap };
    private string current = "";

    public MainWindow()
    {
        Width = 1200;
        Height = 820;
        foreach (var _ in Tabs) tabs.Items.Add(new TabStripItem());
        tabs.SelectionChanged += (_, _) =>
        {
            if (tabs.SelectedIndex >= 0 && Tabs[tabs.SelectedIndex] != current) Show(Tabs[tabs.SelectedIndex]);
        };
        var root = new DockPanel();
        DockPanel.SetDock(tabs, Dock.Top);
        root.Children.Add(tabs);
        DockPanel.SetDock(message, Dock.Bottom);
        root.Children.Add(message);
        root.Children.Add(area);
        Content = root;
        Show("library");
        Opened += async (_, _) =>
        {
            if (await UpdateInfo.CheckAsync(App.Server, typeof(App).Assembly.GetName().Version!.ToString(3)) is { } info)
                await UpdateWindow.ShowAsync(this, info);
        };
    }

    /// Builds the named page afresh: `library`, `mine`, `favourites` or `settings`.
    public void Show(string name)
    {
        current = name;
        Title = L10n.L("app_title");
        for (int i = 0; i < Tabs.Length; i++) ((TabStripItem)tabs.Items[i]!).Content = L10n.L("tab_" + Tabs[i]);
        tabs.SelectedIndex = Array.IndexOf(Tabs, name);
        area.Content = name switch
        {
            "mine" => new RecipesPage(this, RecipesMode.Mine),
            "favourites" => new RecipesPage(this, RecipesMode.Favourites),
            "settings" => new SettingsPage(this),
            _ => new RecipesPage(this, RecipesMode.Library),
        };
    }

    public void Say(string text, bool error = false)
    {
        message.Text = text;
        if (error) message.Foreground = Brushes.Firebrick;
        else message.ClearValue(TextBlock.ForegroundProperty);
    }

    /// Says `done` (or clears the line) when the call worked, else its error or a generic failure; true when it worked.
    public bool Said(CookbookApi.Result result, string? done = null)
    {
        if (result.Ok)
        {
            Say(done ?? "");
            return true;
        }
        Say(result.Error ?? L10n.L("failed"), true);
        return false;
    }

    /// Cooking mode; closing it shows the page it came from with the recipe selected.
    public void StartCooking(Recipe recipe, int servings)
    {
        var from = current;
        area.Content = new CookPage(recipe, servings, () =>
        {
            Show(from);
            (area.Content as RecipesPage)?.Select(recipe.Id);
        });
    }
}
