/*
 * Builds the scrollable detail page for one recipe: a header with photo or icon and a favourite
 * heart, action buttons that depend on ownership, a sharing card for the user's own recipes,
 * ingredients for a chosen serving count, then allergens, nutrition, tips and numbered steps. The
 * page is never updated in place. The heart and the servings box call rebuild with a serving count
 * so the caller can build a fresh page. Edits, deletes, copies and link changes refresh the
 * session and then call changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Pages;

public static class RecipeDetail
{
    /// <summary>
    /// servings is the count the ingredient lines are shown for, while r.Servings is the recipe's
    /// own base count; rebuild takes the new serving count to show.
    /// </summary>
    public static Control Build(MainWindow window, Recipe r, int servings, Action<int> rebuild, Action changed)
    {
        var catalog = Catalog.Shared;
        var imperial = App.Favourites.Imperial;
        var own = App.Session.OwnOf(r.Id);
        // Shared is true only when the recipe is not the user's own but appears in the session's
        // shared list, so an owned recipe never gets the shared-by line.
        var shared = own is null && App.Session.Shared.Any(x => x.Id == r.Id);
        // Local means the catalog knows the recipe id; together with shared it decides whether a
        // signed-in user is offered a copy.
        var local = catalog.Recipe(r.Id) is not null;

        // Glyph and tooltip read the favourite state once at build time, so the click rebuilds the
        // page with the same servings to show the toggled state.
        var fav = new Button { Content = App.Favourites.Has(r.Id) ? "♥" : "♡", FontSize = 20 };
        ToolTip.SetTip(fav, L10n.L(App.Favourites.Has(r.Id) ? "favourite_remove" : "favourite_add"));
        fav.Click += async (_, _) =>
        {
            await App.Session.ToggleFavouriteAsync(r.Id);
            rebuild(servings);
            changed();
        };

        var cook = Ui.Accent(L10n.L("start_cooking"), (_, _) => window.StartCooking(r, servings));
        // With no steps there is nothing to cook through, so the button stays disabled.
        cook.IsEnabled = r.Steps.Count > 0;
        cook.HorizontalAlignment = HorizontalAlignment.Left;

        // The " · " after the cuisine appears only when the localised cuisine is non-empty, so an
        // empty cuisine makes the line start with the prep time.
        var header = Ui.Stack(2,
            Ui.Title(r.Title.For(L10n.Language)),
            Ui.Body($"{r.Cuisine.For(L10n.Language)}{(r.Cuisine.For(L10n.Language).Length > 0 ? " · " : "")}{L10n.L("prep_time")} {L10n.L("minutes_short", r.PrepMin)} · {L10n.L("cook_time")} {L10n.L("minutes_short", r.CookMin)} · {catalog.Level(r.Difficulty, L10n.Language)}", muted: true));

        // With a photo, the photo header sits above the title row; without one, the recipe icon at
        // size 40 stands left of the title instead.
        var page = r.Photo is not null
            ? Ui.Stack(12, Photos.Header(r), Ui.Row(12, header, fav))
            : Ui.Stack(12, Ui.Row(12, new TextBlock { Text = r.Icon, FontSize = 40, VerticalAlignment = VerticalAlignment.Center }, header, fav));

        if (shared)
        {
            // State may be null, and the author line is added only for a non-empty owner name.
            var author = App.Session.State?.Shared.FirstOrDefault(x => x.Id == r.Id)?.OwnerName;
            if (!string.IsNullOrEmpty(author))
                page.Children.Add(Ui.Body(L10n.L("shared_by", author), muted: true));
        }
        if (r.Intro.For(L10n.Language).Length > 0) page.Children.Add(Ui.Body(r.Intro.For(L10n.Language)));
        if (r.Tags.Count > 0)
            page.Children.Add(Ui.Body(string.Join(" · ", r.Tags.Select(t => catalog.Tag(t, L10n.Language))), muted: true));

        var actions = Ui.Row(8, cook);
        if (own is not null)
        {
            actions.Children.Add(Ui.Plain(L10n.L("edit_recipe"), async (_, _) =>
            {
                // changed runs only when the editor returns true.
                if (await RecipeEditor.ShowAsync(window, own)) changed();
            }));
            actions.Children.Add(Ui.Plain(L10n.L("delete_recipe"), async (_, _) =>
            {
                // Nothing is sent unless the user confirms, and the session is refreshed only when
                // Said returns true for the API result.
                if (!await Dialogs.ConfirmAsync(window, L10n.L("delete_recipe_confirm"), L10n.L("delete_recipe"))) return;
                if (window.Said(await App.Api.DeleteAsync(own.Id), L10n.L("deleted")))
                {
                    await App.Session.RefreshAsync();
                    changed();
                }
            }));
        }
        else if (App.Session.SignedIn && (local || shared))
        {
            actions.Children.Add(Ui.Plain(L10n.L("make_my_own"), async (_, _) =>
            {
                if (!window.Said(await App.Api.CopyAsync(r.Id), L10n.L("copy_done"))) return;
                await App.Session.RefreshAsync();
                changed();
            }));
        }
        page.Children.Add(actions);

        // Only the user's own recipes get a sharing card.
        if (own is not null) page.Children.Add(ShareCard(window, own, changed));

        NumericUpDown box = new NumericUpDown { Value = servings, Minimum = 1, Maximum = 24, Increment = 1, FormatString = "0", Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
        // The bounds keep the count between 1 and 24.
        box.ValueChanged += (_, e) =>
        {
            // Comparing with servings skips events that carry the current count; Post queues the
            // rebuild so the box is not replaced while its own ValueChanged handler is still
            // running.
            if (e.NewValue is { } v && (int)v != servings)
                Dispatcher.UIThread.Post(() => rebuild((int)v));
        };

        page.Children.Add(Ui.Subtitle(L10n.L("ingredients_title")));
        page.Children.Add(Ui.Body(L10n.L("servings"), muted: true));
        page.Children.Add(box);
        // Each line is built by Quantities.Line from the base servings, the chosen servings, the
        // language, culture and imperial preference.
        page.Children.Add(Ui.Card(Ui.Stack(4,
            r.Ingredients.Select(i => Ui.Body(Quantities.Line(catalog, i, r.Servings, servings, L10n.Language, L10n.Culture, imperial))).ToArray())));

        if (r.Allergens.Count > 0)
        {
            page.Children.Add(Ui.Subtitle(L10n.L("allergens_title")));
            page.Children.Add(Ui.Body(string.Join(", ", r.Allergens.Select(a => catalog.Allergen(a, L10n.Language)))));
        }

        if (r.Nutrition is { } n)
        {
            page.Children.Add(Ui.Subtitle(L10n.L("nutrition_title")));
            page.Children.Add(Ui.Card(Ui.Stack(2,
                Ui.Line(Ui.Body(catalog.Nutrient("kcal", L10n.Language)), Ui.Body($"{n.Kcal} kcal")),
                Ui.Line(Ui.Body(catalog.Nutrient("protein", L10n.Language)), Ui.Body(n.Protein.ToString("0.#", L10n.Culture) + " g")),
                Ui.Line(Ui.Body(catalog.Nutrient("carbs", L10n.Language)), Ui.Body(n.Carbs.ToString("0.#", L10n.Culture) + " g")),
                Ui.Line(Ui.Body(catalog.Nutrient("fat", L10n.Language)), Ui.Body(n.Fat.ToString("0.#", L10n.Culture) + " g")),
                Ui.Line(Ui.Body(catalog.Nutrient("fibre", L10n.Language)), Ui.Body(n.Fibre.ToString("0.#", L10n.Culture) + " g")),
                Ui.Line(Ui.Body(catalog.Nutrient("salt", L10n.Language)), Ui.Body(n.Salt.ToString("0.#", L10n.Culture) + " g"))))
            );
        }

        if (r.Tips is { } tips && tips.For(L10n.Language).Length > 0)
        {
            page.Children.Add(Ui.Subtitle(L10n.L("tips_title")));
            page.Children.Add(Ui.Body(tips.For(L10n.Language)));
        }

        page.Children.Add(Ui.Subtitle(L10n.L("steps_title")));
        int step = 1;
        foreach (var s in r.Steps)
        {
            var body = Ui.Stack(2, Ui.Body(s.Text.For(L10n.Language)));
            // Seconds are rounded up to whole minutes: 61 gives (61 + 59) / 60 = 2, 60 gives 1,
            // and 0 gives 0.
            if (s.TimerSec is { } sec) body.Children.Add(Ui.Body(L10n.L("minutes_short", (sec + 59) / 60), muted: true));

            // The Auto column fits the step number and the star column gives the text the
            // remaining width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
            // Post-increment makes the first step read 1.
            grid.Children.Add(Ui.Strong((step++).ToString()));
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);
            page.Children.Add(Ui.Card(grid));
        }

        // Disabling horizontal scrolling keeps content to the viewport width, and the padding
        // leaves room on the right and bottom.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(0, 0, 16, 16), Child = page }
        };
    }

    /// <summary>
    /// Shows one of two states based on PublicCode: with a non-empty code, the link with copy and
    /// stop buttons; otherwise a hint and a button to create a link. After each server change the
    /// session is refreshed and changed is called so the page is rebuilt in the other state.
    /// </summary>
    private static Control ShareCard(MainWindow window, OwnRecipe own, Action changed)
    {
        if (own.PublicCode is { Length: > 0 } code)
        {
            var url = OwnModel.PublicUrl(code);
            var copy = Ui.Plain(L10n.L("copy_link"), async (_, _) =>
            {
                var clipboard = TopLevel.GetTopLevel(window)?.Clipboard;
                if (clipboard is not null) await clipboard.SetTextAsync(url);
                window.Say(L10n.L("link_copied"));
            });
            var stop = Ui.Plain(L10n.L("stop_sharing"), async (_, _) =>
            {
                if (!window.Said(await App.Api.StopPublicLinkAsync(own.Id))) return;
                await App.Session.RefreshAsync();
                changed();
            });
            // The read-only box shows the full URL so it can still be selected by hand.
            var box = new TextBox { Text = url, IsReadOnly = true };
            return Ui.Card(Ui.Stack(8, Ui.Strong(L10n.L("share_link")), box, Ui.Row(8, copy, stop)));
        }

        var share = Ui.Accent(L10n.L("share_link"), async (_, _) =>
        {
            if (!window.Said(await App.Api.MakePublicLinkAsync(own.Id))) return;
            await App.Session.RefreshAsync();
            changed();
        });
        share.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Card(Ui.Stack(8, Ui.Body(L10n.L("share_link_hint"), muted: true), share));
    }
}
