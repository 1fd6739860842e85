/*
 * Drives the cookbook window headlessly as a guest: each test opens a window through TestApp.Open,
 * finds controls by type or by their visible text, flushes the UI dispatcher so the pages catch
 * up, and then checks the window's text or the settings file. The Select and Check helpers both
 * call Dispatcher.UIThread.RunJobs after changing state, because the pages react through queued UI
 * work and a read taken earlier would still see the old view. Whether a choice was stored is
 * checked by reading the same settings.json back through new Settings and Favourites objects
 * instead of through the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Cookbook.Pages;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Tests;

/// The jobs of a signed-out user, through MainWindow and its pages.
public class CatalogueJobTests
{
    /// <summary>
    /// The settings file the app writes under the test folder. Tests open it again with new objects
    /// to check that a choice was written to disk and is not only held by the running window.
    /// </summary>
    static readonly string SettingsFile = Path.Combine(TestApp.Folder, "config", "cookbook", "settings.json");

    /// <summary>
    /// Single() throws unless the current page holds exactly one ListBox, so every use of this
    /// helper also asserts that.
    /// </summary>
    static ListBox List(MainWindow window) => window.All<ListBox>().Single();

    static void Select(MainWindow window, string id)
    {
        // Selecting goes through RecipesPage by recipe id rather than by clicking a row, and
        // RunJobs lets the detail pane rebuild before the caller reads the text.
        window.All<RecipesPage>().Single().Select(id);
        Dispatcher.UIThread.RunJobs();
    }

    static void Check(MainWindow window, string label)
    {
        // Matches on the radio's label text. First throws when no radio has that label, and if two
        // radios share a label, the earlier one in the tree is used.
        window.All<RadioButton>().First(r => r.Content as string == label).IsChecked = true;
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Start_opens_the_library_under_four_tabs()
    {
        var window = TestApp.Open();
        Assert.Equal(["Recipes", "My recipes", "Favourites", "Settings"], window.All<TabStripItem>().Select(t => t.Content as string));
        // The count text comes from the plural form for the six shipped recipes. The search test
        // below relies on the same count of 6.
        Assert.Contains("6 recipes", window.Text());
    }

    [AvaloniaFact]
    public void Browse_lists_every_recipe_and_shows_the_detail()
    {
        var window = TestApp.Open();
        // Compares against the catalogue's own count, so every recipe must get a row.
        Assert.Equal(Catalog.Shared.Recipes.Count, List(window).ItemCount);
        // This cuisine, time and difficulty line is already in the window text before any recipe
        // is selected.
        Assert.Contains("French · 70 min · Hard", window.Text());
        Select(window, "creme-brulee");
        var text = window.Text();
        foreach (var part in new[] { "A cool vanilla custard", "Vegetarian · Gluten-free", "500 ml Cream", "Milk, Eggs", "480 kcal", "Chill the custards", "45 min" })
            Assert.Contains(part, text);
        // A step's number and its text sit in separate text blocks, so the window text joins them
        // with a newline. This checks that step 3 is shown under its number.
        Assert.Contains("3\nBake the ramekins in a water bath.", text);
    }

    [AvaloniaFact]
    public void Search_and_filters_narrow_the_list_and_clear_again()
    {
        var window = TestApp.Open();
        var search = window.All<TextBox>().First();
        search.Text = "creme";
        Dispatcher.UIThread.RunJobs();
        // The trailing newline proves the singular form "1 recipe" is shown, not "1 recipes" or a
        // longer count.
        Assert.Contains("1 recipe\n", window.Text());
        // Each ListBoxItem carries its Recipe in Tag, so identity is checked by id and not by the
        // displayed title.
        Assert.Equal("creme-brulee", ((Recipe)((ListBoxItem)List(window).Items[0]!).Tag!).Id);
        window.Click("Clear filters");
        Assert.Equal(6, List(window).ItemCount);

        var combos = window.All<ComboBox>().ToList();
        // The second combo box lists only tags in use. Breakfast is absent because no shipped
        // recipe uses it, as RuleTests also checks through TagsInUse.
        Assert.DoesNotContain("Breakfast", combos[1].Items.Select(i => ((ComboBoxItem)i!).Content));
        combos[1].SelectedIndex = combos[1].Items.Cast<ComboBoxItem>().ToList().FindIndex(i => i.Content as string == "Pescatarian");
        // Asserted with no RunJobs in between, so a combo selection re-filters the list at once.
        Assert.Equal(1, List(window).ItemCount);
        // Index 1 on the fourth combo box, on top of the pescatarian tag, leaves nothing. The
        // empty-result message and Clear filters are then checked together.
        combos[3].SelectedIndex = 1;
        Assert.Contains("No recipes match your search.", window.Text());
        window.Click("Clear filters");
        Assert.Contains("6 recipes", window.Text());
    }

    [AvaloniaFact]
    public void Servings_rescale_every_ingredient_line()
    {
        var window = TestApp.Open();
        // The page's only NumericUpDown is the servings picker. At 2 servings the linear spaghetti
        // line halves from the 400 g checked in the units test to 200 g, while the whole, spice
        // and to-taste lines follow the rules checked in RuleTests.
        window.All<NumericUpDown>().Single().Value = 2;
        Dispatcher.UIThread.RunJobs();
        var text = window.Text();
        foreach (var line in new[] { "200 g Spaghetti", "2 clove Garlic", "40 ml Olive oil", "0.5 pinch Chilli flakes", "Salt, to taste" })
            Assert.Contains(line, text);
    }

    [AvaloniaFact]
    public void Units_switch_to_imperial_and_back_and_are_kept()
    {
        var window = TestApp.Open();
        window.Show("settings");
        Check(window, "Imperial (oz, cups)");
        // The choice is read back from disk through a new Favourites over new Settings, which
        // exposes the Imperial flag.
        Assert.True(new Favourites(new Settings(SettingsFile)).Imperial);
        window.Show("library");
        // 400 g is 14.11 oz (400 / 28.35), and 80 ml of oil is 2.71 fl oz (80 / 29.57). Both are
        // two-decimal conversions of the metric amounts.
        Assert.Contains("14.11 oz Spaghetti", window.Text());
        Assert.Contains("2.71 fl oz Olive oil", window.Text());
        window.Show("settings");
        Check(window, "Metric (g, ml)");
        window.Show("library");
        Assert.Contains("400 g Spaghetti", window.Text());
    }

    [AvaloniaFact]
    public void Favourites_star_and_unstar_and_are_kept()
    {
        var window = TestApp.Open();
        Select(window, "lentil-soup");
        // The outline heart is the unstarred button. Clicking it stores the selected recipe's id,
        // and the button then shows the filled heart used below.
        window.Click("♡");
        Assert.Equal(["lentil-soup"], new Favourites(new Settings(SettingsFile)).All);
        window.Show("favourites");
        Assert.Equal(1, List(window).ItemCount);
        window.Click("♥");
        // Unstarring from the favourites page removes the last entry, so the page falls back to
        // its empty message.
        Assert.Contains("No favourites yet.", window.Text());
    }

    [AvaloniaFact]
    public void Cook_mode_steps_through_and_returns_to_the_recipe()
    {
        var window = TestApp.Open();
        Select(window, "creme-brulee");
        // Servings are set before cooking starts, and the cook page uses them: the 500 ml of cream
        // in the detail becomes 250 ml at 2 servings.
        window.All<NumericUpDown>().Single().Value = 2;
        Dispatcher.UIThread.RunJobs();
        window.Click("Start cooking");
        Assert.Contains("Step 1 of 4 · Preparation", window.Text());
        var label = window.All<TextBlock>().Single(t => t.Text == "Step 1 of 4 · Preparation");
        // The current-step label is coloured with the theme's SystemAccentColorLight1 resource, so
        // its brush colour is compared with the looked-up resource.
        Assert.Equal(label.FindResource("SystemAccentColorLight1"), (label.Foreground as Avalonia.Media.ISolidColorBrush)?.Color);
        Assert.Contains("250 ml Cream", window.Text());
        // The progress bar holds the current step number, so it reads 1 on the first step, not 0.
        Assert.Equal(1, window.All<CookPage>().Single().All<ProgressBar>().Single().Value);
        window.Click("Next");
        window.Click("Next");
        // Two Next clicks reach step 3, whose 45 min timer is shown as 45:00.
        Assert.Contains("45:00", window.Text());
        window.Click("Next");
        Assert.Contains("Enjoy your meal!", window.Text());
        window.Click("Finish");
        // Finish removes the CookPage and returns to the library with the cooked recipe still
        // selected.
        Assert.Empty(window.All<CookPage>());
        Assert.Equal("creme-brulee", ((Recipe)((ListBoxItem)List(window).SelectedItem!).Tag!).Id);
    }

    [AvaloniaFact]
    public void Cook_timer_starts_pauses_resets_and_runs_out()
    {
        var window = TestApp.Open();
        // A one-step recipe with a 2-second timer keeps the test short. It is built with `with` on
        // a catalogue recipe and started directly through StartCooking at 6 servings.
        var step = new Step(new Texts { ["en"] = "Wait." }, 2, "cook");
        var recipe = Catalog.Shared.Recipe("lentil-soup")! with { Steps = [step] };
        window.StartCooking(recipe, 6);
        window.Click("Start");
        // The timer runs on real time, so the test polls until one second has passed.
        TestApp.Until(() => window.Text().Contains("0:01"));
        window.Click("Pause");
        window.Click("Reset");
        // Reset after Pause puts the full 0:02 back.
        Assert.Contains("0:02", window.Text());
        window.Click("Start");
        TestApp.Until(() => window.Text().Contains("Time is up!"));
        // Once time is up, Start is disabled, so the timer cannot be run again from zero.
        Assert.False(window.Button("Start").IsEnabled);
    }

    [AvaloniaFact]
    public void Theme_changes_at_once_and_is_kept()
    {
        var window = TestApp.Open();
        window.Show("settings");
        Check(window, "Dark");
        // The theme is applied to Application.Current at once, without a restart.
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        Assert.Equal("dark", new Settings(SettingsFile).Get("theme"));
        Check(window, "Light");
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        Check(window, "Automatic");
        Assert.Equal(ThemeVariant.Default, Application.Current!.RequestedThemeVariant);
        // Automatic maps to ThemeVariant.Default and removes the stored theme key instead of
        // writing a value for it.
        Assert.Null(new Settings(SettingsFile).Get("theme"));
    }

    [AvaloniaFact]
    public void Legal_windows_show_their_sections()
    {
        var window = TestApp.Open();
        window.Show("settings");
        foreach (var (button, section) in new[] { ("Privacy", "Who we are"), ("Terms of use", "As is") })
        {
            window.Click(button);
            // Each legal button opens a window titled like the button. Last picks the newest one
            // in case a hidden window from an earlier click remains.
            var dialog = TestApp.Windows.Last(w => w.Title == button);
            Assert.Contains(section, dialog.Text());
            dialog.Click("Done");
            // Done hides the dialog, which is checked through IsVisible.
            Assert.False(dialog.IsVisible);
        }
    }

    [AvaloniaFact]
    public void Links_open_the_browser_on_their_address()
    {
        var window = TestApp.Open();
        window.Show("settings");
        // TestApp records opened addresses in this log. It is deleted first so that the line count
        // below counts only this test's actions.
        File.Delete(TestApp.OpenedLog);
        window.Click("Help");
        window.Click("Visit the website");
        // Several buttons share the label "Open app", so each gets a ClickEvent of its own. The
        // list is copied before the loop so that the handlers do not run while the visual tree is
        // still being walked.
        foreach (var button in window.All<Button>().Where(b => b.Content as string == "Open app").ToList())
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Ui.Open is called directly with an address that contains a space, to check it is logged
        // unchanged.
        Ui.Open("https://cookbook.zaldadex.com/download/Cookbook 0.3.0.tar.gz");
        // The lines are written after the clicks return, so the test waits for six of them, one
        // for each action above.
        TestApp.Until(() => File.Exists(TestApp.OpenedLog) && File.ReadAllLines(TestApp.OpenedLog).Length == 6);
        var opened = File.ReadAllLines(TestApp.OpenedLog);
        // Links opened from settings carry query tags naming the app as the source and settings as
        // the medium.
        Assert.Contains("https://cookbook.zaldadex.com/help?utm_source=native-app&utm_medium=settings&utm_campaign=cookbook", opened);
        Assert.Contains("https://pets.zaldadex.com/?utm_source=native-app&utm_medium=settings&utm_campaign=cookbook", opened);
        Assert.Contains("https://cookbook.zaldadex.com/download/Cookbook 0.3.0.tar.gz", opened);
    }

    [AvaloniaFact]
    public void German_shows_the_ui_and_catalogue_in_german_with_decimal_commas()
    {
        var window = TestApp.Open();
        // L10n is process-wide, so the language is set back to English at the end for later tests.
        // Show refreshes the library in the new language.
        L10n.Use("de");
        window.Show("library");
        var text = window.Text();
        Assert.Equal("Rezepte", window.All<TabStripItem>().First().Content);
        Assert.Contains("Französisch · 70 Min. · Schwer", text);
        // German formatting writes 4.5 as 4,5.
        Assert.Contains("4,5 g", text);
        L10n.Use("en");
    }

    [AvaloniaFact]
    public void Signed_out_the_mine_tab_offers_sign_in_and_settings_show_the_guest()
    {
        var window = TestApp.Open();
        window.Show("mine");
        // Signed out, the My recipes tab holds a single text box, the e-mail field.
        Assert.Equal("E-mail address", window.All<TextBox>().Single().Watermark);
        Assert.NotNull(window.Button("Sign in"));
        Assert.NotNull(window.Button("Create account"));
        window.Show("settings");
        Assert.Contains("You are not signed in", window.Text());
    }
}
