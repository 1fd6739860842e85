/*
 * Checks the account, API, session and update rules below the UI, building Settings, Account,
 * CookbookApi and CookbookSession directly against the server TestApp runs. Each Fresh call gets
 * its own settings file, so sign-ins and favourites from one test do not leak into another or into
 * the app's own settings. The sign-in browser is replaced by a callback that fetches the address
 * it is handed and keeps the resulting task in the static field page, which a test can await to
 * see the text the sign-in flow ended on.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Tests;

/// The rules the signed-in jobs rest on, on classes of their own against the stand-in.
public class ServerRuleTests
{
    /// <summary>
    /// Numbers both the settings files and the addresses, so every account here is new.
    /// </summary>
    static int accounts;
    /// <summary>
    /// Set only once a Fresh account opens a page. Awaiting it before that would fail.
    /// </summary>
    static Task<string> page = null!;

    /// Settings in a file of its own, and an account whose "browser" follows the sign-in redirects
    /// and keeps the page it ends on.
    static (Settings, Account) Fresh(string server)
    {
        var settings = new Settings(Path.Combine(TestApp.Folder, $"rules{++accounts}.json"));
        return (settings, new Account(settings, server, url => page = new HttpClient().GetStringAsync(url)));
    }

    static async Task<(Settings Settings, Account Account, CookbookApi Api)> SignedUp()
    {
        var (settings, account) = Fresh(TestApp.Url);
        // true signs up, as the Create account button does in the window tests.
        Assert.True(await account.SignInAsync(true, "Done", "Close this page.", $"rule@{accounts}.example.org"));
        return (settings, account, new CookbookApi(account, TestApp.Url));
    }

    [AvaloniaFact]
    public async Task A_sign_up_to_an_existing_address_fails_with_an_empty_page()
    {
        var (_, known, _) = await SignedUp();
        var (_, account) = Fresh(TestApp.Url);
        // Signing up with an address that already has an account fails, leaves the account signed
        // out, and ends on a page with no text.
        Assert.False(await account.SignInAsync(true, "Done", "", known.Profile!.Email));
        Assert.False(account.SignedIn);
        Assert.Equal("", await page);
    }

    [AvaloniaFact]
    public async Task Refresh_clears_when_signed_out_keeps_a_refusal_and_keeps_lists_on_failure()
    {
        var (settings, account, api) = await SignedUp();
        var session = new CookbookSession(account, api, new Favourites(settings));
        Assert.True((await api.CreateAsync(new OwnRecipe("", "Stew", "", null, null, 4, 5, 5, "easy", [], [], null, null, null, null, false,
            [new OwnIngredient("Beans", 1, "can", "whole", null, null)], [new OwnStep("Cook.", null, "cook")]))).Ok);
        await session.RefreshAsync();
        Assert.Single(session.Mine);

        // Port 1 has no listener, so the request fails: Failed is set, but Refused stays null
        // because nothing refused the sign-in.
        var offline = new CookbookSession(account, new CookbookApi(account, "http://127.0.0.1:1"), new Favourites(settings));
        await offline.RefreshAsync();
        Assert.True(offline.Failed);
        Assert.Null(offline.Refused);

        // With the server stopped, this session's refresh keeps its one recipe and reports no
        // failure.
        await TestApp.Server.StopAsync();
        await session.RefreshAsync();
        Assert.False(session.Failed);
        Assert.Single(session.Mine);
        TestApp.StartServer();

        // The restarted server no longer knows the sign-in, so the session gets the refusal text
        // and drops its State.
        await session.RefreshAsync();
        Assert.Equal("Please sign in again.", session.Refused);
        Assert.Null(session.State);

        // Once signed out, a refresh clears both the refusal and the failure flag.
        await account.SignOutAsync();
        await session.RefreshAsync();
        Assert.Null(session.Refused);
        Assert.False(session.Failed);
    }

    [AvaloniaFact]
    public async Task Refresh_pushes_local_favourites_and_keeps_the_merged_list()
    {
        var (settings, account, api) = await SignedUp();
        // The server already holds chana-masala. The local list adds lentil-soup and repeats
        // chana-masala, and the merge keeps server entries first, appends local extras and drops
        // the duplicate.
        Assert.True((await api.FavouriteAsync("chana-masala", true)).Ok);
        var favourites = new Favourites(settings);
        favourites.ReplaceAll(["lentil-soup", "chana-masala"]);
        await new CookbookSession(account, api, favourites).RefreshAsync();
        Assert.Equal(["chana-masala", "lentil-soup"], favourites.All);
        Assert.Equal(["chana-masala", "lentil-soup"], (await api.LoadAsync())!.Favourites);
    }

    [AvaloniaFact]
    public async Task Body_and_state_round_trip_through_the_server()
    {
        var (_, _, api) = await SignedUp();
        // Messy input: padded title, blank intro, padded note, a quantity on a to-taste item, a
        // nameless ingredient and an empty step.
        var own = new OwnRecipe("", " Curry ", "  ", "Serve hot.", "Thai", 2, 10, 20, "medium", ["vegan"], [], null, null, null, null, false,
            [new OwnIngredient("Rice", 150, "g", "linear", " rinsed ", null), new OwnIngredient("Salt", 3, "taste", "fixed", null, null), new OwnIngredient(" ", 1, "g", "linear", null, null)],
            [new OwnStep("Simmer.", 150, "cook"), new OwnStep("", null, "cook")]);
        var id = (await api.CreateAsync(own)).Id;
        var back = (await api.LoadAsync())!.Recipes.Single();
        // The title is trimmed and the blank intro becomes null.
        Assert.Equal((id, "Curry", null, "Thai", "medium"), (back.Id, back.Title, back.Intro, back.Cuisine, back.Difficulty));
        // The note is trimmed, the to-taste quantity is dropped to null, and the nameless row is
        // left out.
        Assert.Equal([("Rice", 150.0, "rinsed"), ("Salt", null, null)], back.Ingredients.Select(i => (i.Name, i.Qty, i.Note)));
        // The empty step is left out and the other keeps its 150-second timer.
        Assert.Equal(150, back.Steps.Single().TimerSec);
        // Updating an id the account does not own fails.
        Assert.False((await api.UpdateAsync(own with { Id = "someone-elses" })).Ok);
        // A title of only spaces is refused with this exact error.
        Assert.Equal("A recipe needs a title.", (await api.CreateAsync(own with { Title = " " })).Error);
        // A state with format 2, or with no format at all, is not read.
        Assert.Null(OwnModel.ParseState(JsonNode.Parse("""{ "format": 2, "recipes": [] }""")));
        Assert.Null(OwnModel.ParseState(JsonNode.Parse("""{ "recipes": [] }""")));
    }

    [AvaloniaFact]
    public async Task The_update_check_takes_only_newer_releases_newest_first()
    {
        // Given the app's version, only newer releases come back, newest first. An up-to-date
        // version or an unreachable server gives null.
        var info = await UpdateInfo.CheckAsync(TestApp.Url, "0.2.0");
        Assert.Equal(["0.3.0"], info!.NewEntries.Select(r => r.Version));
        Assert.False(info.Required);
        var older = await UpdateInfo.CheckAsync(TestApp.Url, "0.0.9");
        Assert.Equal(["0.3.0", "0.1.0"], older!.NewEntries.Select(r => r.Version));
        Assert.Equal("0.3.0", older.Latest.Version);
        Assert.Null(await UpdateInfo.CheckAsync(TestApp.Url, "0.3.0"));
        Assert.Null(await UpdateInfo.CheckAsync("http://127.0.0.1:1", "0.2.0"));
    }
}
