/*
 * Runs the signed-in features end to end against the server TestApp runs: each test signs up a new
 * address through the My recipes tab, then drives editors, confirmation dialogs and buttons while
 * the app talks to the server through App.Account, App.Api and App.Session. Recipes are often
 * created straight through App.Api, followed by App.Session.RefreshAsync, so each UI test drives
 * only the step it is about. Async calls are run to the end with TestApp.Run, and UI effects are
 * awaited with TestApp.Until, because replies arrive after the click.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SkiaSharp;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Tests;

/// The jobs of a signed-in account, through MainWindow and its pages against the stand-in.
public class ServerJobTests
{
    /// <summary>
    /// Counter shared by the whole class. Each address takes a new value, so accounts made by
    /// different tests never share an address on the server.
    /// </summary>
    static int accounts;

    /// <summary>
    /// The counter makes the domain part unique. The tests expect the display name to be this name
    /// capitalised, for example "Anna".
    /// </summary>
    static string NewAddress(string name) => $"{name}@{++accounts}.example.org";

    /// Types the address into the "my recipes" sign-in panel and presses the button.
    static MainWindow SignIn(string email, bool signUp = true, MainWindow? window = null)
    {
        // Passing a window reuses it, so signing in as a second account keeps the same window and
        // App objects.
        window ??= TestApp.Open();
        // Clears the status line so the failure check below cannot match a message left by an
        // earlier attempt.
        window.Say("");
        window.Show("mine");
        window.All<TextBox>().Single().Text = email;
        window.Click(signUp ? "Create account" : "Sign in");
        // Waits for either outcome: a recipe list appears on success, and the failure text appears
        // otherwise.
        TestApp.Until(() => window.All<ListBox>().Any() || window.Text().Contains("Sign-in failed."));
        return window;
    }

    static Window Dialog(string title, string text)
    {
        // Confirmation dialogs have an empty title, so the body text is part of the match. Last
        // returns the newest visible window with that title.
        TestApp.Until(() => TestApp.Windows.Any(w => w.Title == title && w.IsVisible && w.Text().Contains(text)));
        return TestApp.Windows.Last(w => w.Title == title && w.IsVisible);
    }

    static string Create(string title, int? timerSec = 60)
    {
        // The smallest recipe the server takes: a title, 2 servings, one linear ingredient and one
        // step whose timer is in seconds.
        var own = new OwnRecipe("", title, "", null, null, 2, 5, 10, "easy", [], [], null, null, null, null, false,
            [new OwnIngredient("Oats", 100, "g", "linear", null, null)], [new OwnStep("Stir.", timerSec, "cook")]);
        // The create reply carries the new id, which later tests use to select or look up the
        // recipe.
        var id = TestApp.Run(App.Api.CreateAsync(own)).Id!;
        // Without a refresh, App.Session and the pages would not yet list the new recipe.
        TestApp.Run(App.Session.RefreshAsync());
        return id;
    }

    [AvaloniaFact]
    public void Create_account_then_sign_in_again_and_fail_with_unknown_or_nameless_addresses()
    {
        var email = NewAddress("anna");
        var window = SignIn(email);
        Assert.Contains("Signed in as Anna", window.Text());
        Assert.Contains("You have no recipes yet.", window.Text());
        TestApp.Run(App.Account.SignOutAsync());
        // The same address signs in again without creating a new account.
        Assert.Contains("Signed in as", SignIn(email, signUp: false, window).Text());
        TestApp.Run(App.Account.SignOutAsync());
        Assert.Contains("Sign-in failed.", SignIn(NewAddress("nobody"), signUp: false, window).Text());
        // An address with nothing before the @ fails even when creating an account.
        Assert.Contains("Sign-in failed.", SignIn("@example.org", window: window).Text());
        Assert.False(App.Account.SignedIn);
    }

    [AvaloniaFact]
    public void A_german_profile_switches_the_app_to_german()
    {
        // The variable is process-wide and is cleared in finally. The account made under it has a
        // German profile, which switches the whole app to German.
        Environment.SetEnvironmentVariable("BROWSER_LANGUAGE", "de-DE,de");
        try
        {
            var window = SignIn(NewAddress("greta"));
            Assert.Equal("de", L10n.Language);
            Assert.Contains("Angemeldet als Greta", window.Text());
            Assert.Contains("Meine Rezepte", window.All<Avalonia.Controls.Primitives.TabStripItem>().Select(t => t.Content));
        }
        finally { Environment.SetEnvironmentVariable("BROWSER_LANGUAGE", null); }
    }

    [AvaloniaFact]
    public void Sign_out_asks_first_and_then_shows_the_guest()
    {
        var email = NewAddress("otto");
        var window = SignIn(email);
        window.Show("settings");
        // Settings shows the profile name and the address on separate lines.
        Assert.Contains("Otto\n" + email, window.Text());
        window.Click("Sign out");
        // Cancel in the confirmation leaves the account signed in.
        Dialog("", "Sign out of this account?").Click("Cancel");
        Assert.True(App.Account.SignedIn);
        window.Click("Sign out");
        Dialog("", "Sign out of this account?").Click("Sign out");
        TestApp.Until(() => window.Text().Contains("You are not signed in"));
        window.Show("mine");
        Assert.NotNull(window.Button("Create account"));
    }

    [AvaloniaFact]
    public void A_kept_sign_in_loads_after_a_restart_until_the_server_forgets_it()
    {
        var window = SignIn(NewAddress("kim"));
        Create("Soup");
        // New Settings on the app's own file, with a new Account and Session over it, act like a
        // restart that loads the kept sign-in from disk.
        var settings = new Settings(Path.Combine(TestApp.Folder, "config", "cookbook", "settings.json"));
        // The browser callback does nothing, since no sign-in page is opened here.
        var account = new Account(settings, TestApp.Url, _ => { });
        var session = new CookbookSession(account, new CookbookApi(account, TestApp.Url), new Favourites(settings));
        TestApp.Run(session.RefreshAsync());
        Assert.Equal("Kim", account.Profile!.Name);
        Assert.Equal(["Soup"], session.Mine.Select(r => r.Title.For("en")));

        // After a server restart the kept sign-in is refused, and the My recipes tab asks for a
        // new sign-in.
        TestApp.StartServer();
        TestApp.Run(App.Session.RefreshAsync());
        window.Show("mine");
        Assert.Contains("Please sign in again.", window.Text());
    }

    [AvaloniaFact]
    public void A_new_recipe_is_checked_then_saved_and_shown()
    {
        var window = SignIn(NewAddress("nina"));
        window.Click("+ New recipe");
        var editor = Dialog("New recipe", "Ingredients");
        // boxes[0] is the title and boxes[1] the text shown under it. The Box helper finds fields
        // by watermark, with row picking among repeated ingredient rows.
        var boxes = editor.All<TextBox>().ToList();
        TextBox Box(string watermark, int row = 0) => editor.All<TextBox>().Where(b => b.Watermark == watermark).ElementAt(row);
        boxes[1].Text = "Warm oats.";
        Box("Qty").Text = "1 1/2";
        Box("Ingredient").Text = "Oats";
        Box("What to do").Text = "Simmer.";
        // The timer is typed in minutes: 1.5 is stored as 90 seconds.
        Box("Timer (min)").Text = "1.5";
        // Each bad value is tried on its own with the other fields valid, and each Save is
        // refused. The editor is looked up again after each attempt before the good value goes
        // back.
        foreach (var (box, bad, good) in new[] { (boxes[0], "", "Porridge"), (Box("Qty"), "lots", "1 1/2"), (Box("Timer (min)"), "0", "1.5") })
        {
            box.Text = bad;
            editor.Click("Save");
            Assert.Contains("A recipe needs a title", window.Text());
            editor = Dialog("New recipe", "Ingredients");
            box.Text = good;
        }
        editor.Click("+ Add ingredient");
        Box("Ingredient", 1).Text = "Salt";
        // The unit choices follow the order of OwnModel.Units, so the index of "taste" there
        // selects it in the new row's combo box.
        editor.All<ComboBox>().Last().SelectedIndex = Array.IndexOf(OwnModel.Units, "taste");
        editor.Click("Save");
        TestApp.Until(() => window.Text().Contains("Porridge"));
        Assert.DoesNotContain("A recipe needs a title", window.Text());
        var own = App.Session.State!.Recipes.Single();
        Assert.Equal(90, own.Steps.Single().TimerSec);
        // "1 1/2" was stored as 1.5, and the salt row with no quantity as null.
        Assert.Equal([1.5, null], own.Ingredients.Select(i => i.Qty));
        Assert.Contains("Warm oats.", window.Text());
        Assert.Contains("Salt, to taste", window.Text());
    }

    [AvaloniaFact]
    public void Edit_opens_filled_in_and_saves_the_changes()
    {
        var window = SignIn(NewAddress("emil"));
        Create("Tea", timerSec: 90);
        window.Show("mine");
        window.Click("Edit recipe");
        var editor = Dialog("Edit recipe", "Ingredients");
        // A stored 90-second timer reopens as 1.5 minutes.
        Assert.Equal("1.5", editor.All<TextBox>().Single(b => b.Watermark == "Timer (min)").Text);
        var title = editor.All<TextBox>().First();
        Assert.Equal("Tea", title.Text);
        title.Text = "Green tea";
        editor.Click("Save");
        TestApp.Until(() => window.Text().Contains("Green tea"));
        // Saving a changed title keeps the timer at 90 seconds.
        Assert.Equal(90, App.Session.State!.Recipes.Single().Steps.Single().TimerSec);
    }

    [AvaloniaFact]
    public void Delete_asks_first_and_the_recipe_leaves_the_list()
    {
        var window = SignIn(NewAddress("dora"));
        Create("Toast");
        window.Show("mine");
        window.Click("Delete recipe");
        // The confirming button has the same label as the button that opened the dialog.
        Dialog("", "Delete this recipe for good?").Click("Delete recipe");
        TestApp.Until(() => window.Text().Contains("You have no recipes yet."));
        Assert.Contains("Recipe deleted.", window.Text());
    }

    [AvaloniaFact]
    public void Make_my_own_copies_a_catalogue_recipe()
    {
        var window = SignIn(NewAddress("max"));
        window.Show("library");
        window.All<Pages.RecipesPage>().Single().Select("chana-masala");
        Dispatcher.UIThread.RunJobs();
        window.Click("Make my own");
        TestApp.Until(() => App.Session.Mine.Count == 1);
        Assert.Contains("The recipe is now among your recipes.", window.Text());
        Assert.Equal(["Chana masala"], App.Session.Mine.Select(r => r.Title.For("en")));
        // The copy keeps the catalogue step timers: the third step's 20 minutes arrive as 1200
        // seconds.
        Assert.Equal(1200, App.Session.Mine.Single().Steps[2].TimerSec);
    }

    [AvaloniaFact]
    public void Shared_recipes_show_their_owner_cannot_be_changed_and_can_be_copied()
    {
        var window = SignIn(NewAddress("bea"));
        // Bea's recipe then appears in Carl's My recipes as shared. Without ownership, the edit
        // and delete buttons are missing and only copying is offered.
        var id = Create("Bea's bread");
        TestApp.Run(App.Account.SignOutAsync());
        SignIn(NewAddress("carl"), window: window);
        window.Show("mine");
        window.All<Pages.RecipesPage>().Single().Select(id);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Shared with me · ", window.Text());
        Assert.Contains("Shared by Bea", window.Text());
        Assert.DoesNotContain(window.All<Button>(), b => b.Content as string is "Edit recipe" or "Delete recipe");
        window.Click("Make my own");
        TestApp.Until(() => App.Session.Mine.Count == 1);
        Assert.Equal("Bea's bread", App.Session.Mine.Single().Title.For("en"));
    }

    [AvaloniaFact]
    public void A_photo_shows_in_list_and_detail_until_it_is_removed()
    {
        var path = Path.Combine(TestApp.Folder, "photo.png");
        // Writes a real 640 × 480 PNG through SkiaSharp. A text file next to it shows that Prepare
        // returns null for a file that is not an image.
        using (var bitmap = new SKBitmap(640, 480))
        using (var file = File.Create(path))
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        File.WriteAllText(Path.Combine(TestApp.Folder, "photo.txt"), "not a photo");
        Assert.Null(Photos.Prepare(Path.Combine(TestApp.Folder, "photo.txt")));

        var window = SignIn(NewAddress("paul"));
        var id = Create("Salad");
        Assert.True(TestApp.Run(App.Api.UploadPhotoAsync(id, Photos.Prepare(path)!)).Ok);
        TestApp.Run(App.Session.RefreshAsync());
        window.Show("mine");
        // Two images appear, one in the list row and one in the detail.
        TestApp.Until(() => window.All<Image>().Count() == 2);

        window.Click("Edit recipe");
        var editor = Dialog("Edit recipe", "Ingredients");
        editor.Click("Remove photo");
        editor.Click("Save");
        // Remove photo takes effect only when Save is pressed, after which the stored Photo
        // becomes null.
        TestApp.Until(() => App.Session.OwnOf(id)!.Photo == null);
        window.Show("mine");
        Assert.Empty(window.All<Image>());
    }

    [AvaloniaFact]
    public void A_share_link_is_made_copied_and_stopped()
    {
        var window = SignIn(NewAddress("lea"));
        Create("Pie");
        window.Show("mine");
        window.Click("Share link");
        // The server makes the link. The test waits for the read-only box that holds it.
        TestApp.Until(() => window.All<TextBox>().Any(b => b.Text?.StartsWith("https://recipes-share.example/p/") == true));
        var link = window.All<TextBox>().Single(b => b.IsReadOnly).Text;
        window.Click("Copy link");
        // Copy link puts exactly the shown text on the clipboard.
        Assert.Equal(link, TestApp.Run(TopLevel.GetTopLevel(window)!.Clipboard!.GetTextAsync()));
        window.Click("Stop sharing");
        TestApp.Until(() => window.Text().Contains("Make a public link"));
        // Stopping clears the recipe's PublicCode, and the page offers to make a link again.
        Assert.Null(App.Session.State!.Recipes.Single().PublicCode);
    }

    [AvaloniaFact]
    public void Favourites_reach_the_server_and_local_ones_are_pushed_at_sign_in()
    {
        var window = TestApp.Open();
        // Starred while signed out, so the favourite is only local until sign-in pushes it. The
        // server list then holds it first, then the favourite starred afterwards.
        App.Favourites.Toggle("lentil-soup");
        SignIn(NewAddress("fred"), window: window);
        window.Show("library");
        window.All<Pages.RecipesPage>().Single().Select("chicken-tacos");
        Dispatcher.UIThread.RunJobs();
        window.Click("♡");
        TestApp.Until(() => window.All<Button>().Any(b => b.Content as string == "♥"));
        Assert.Equal(["lentil-soup", "chicken-tacos"], TestApp.Run(App.Api.LoadAsync())!.Favourites);
    }

    [AvaloniaFact]
    public void The_update_notice_lists_the_newer_release_and_opens_its_address()
    {
        TestApp.Open();
        // The notice is shown on opening. It lists the release newer than the app's version with
        // its notes, and leaves out the older 0.1.0.
        var text = TestApp.UpdateNotice.Text();
        Assert.Contains("Version 0.3.0", text);
        Assert.Contains("• Faster search.", text);
        Assert.DoesNotContain("0.1.0", text);
        File.Delete(TestApp.OpenedLog);
        TestApp.UpdateNotice.Click("Update now");
        TestApp.Until(() => File.Exists(TestApp.OpenedLog));
        // Update now opens the download page, which is the only line logged.
        Assert.Equal(["https://cookbook.zaldadex.com/download"], File.ReadAllLines(TestApp.OpenedLog));
    }
}
