/*
 * Window-free tests of the rules under the catalogue screens: quantity scaling and formatting in
 * Quantities, metric-to-imperial conversion, RecipeFilter, L10n fallbacks and plurals,
 * OwnModel.ParseQty, PhotoForm.Fit, and label lookups. Most of them read Catalog.Shared, so they
 * depend on the shipped data, such as recipe ids, tag order and cuisine labels. The L10n test
 * changes global state and restores it in a finally block.
 */
using System.Globalization;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Tests;

/// The rules the catalogue jobs rest on.
public class RuleTests
{
    /// <summary>
    /// A fixed English culture keeps decimal points as dots, whatever the machine's culture is.
    /// </summary>
    static readonly CultureInfo En = CultureInfo.GetCultureInfo("en");

    /// <summary>
    /// The ingredient has only an English name. The scaling string picks the rule that Quantities
    /// applies.
    /// </summary>
    static Ingredient Item(double? qty, string unit, string scaling) => new(new Texts { ["en"] = "Item" }, qty, unit, scaling);

    /// <summary>
    /// from is the recipe's base servings and to is the servings wanted.
    /// </summary>
    static string Line(Ingredient item, int from, int to, bool imperial = false) =>
        Quantities.Line(Catalog.Shared, item, from, to, "en", En, imperial);

    [Fact]
    public void Quantities_scale_by_each_rule()
    {
        // Linear: 100 × 6 / 4 = 150.
        Assert.Equal("150 g Item", Line(Item(100, "g", "linear"), 4, 6));
        // Linear down: 1 × 1 / 3 = 0.333, shown with two decimals as 0.33.
        Assert.Equal("0.33 g Item", Line(Item(1, "g", "linear"), 3, 1));
        // Whole: 3 × 3 / 4 = 2.25, rounded to 2 pieces.
        Assert.Equal("2 pcs Item", Line(Item(3, "pcs", "whole"), 4, 3));
        // Whole: 1 × 1 / 4 = 0.25 would round to 0, yet 1 is shown, so a whole item stays at one
        // piece or more.
        Assert.Equal("1 pcs Item", Line(Item(1, "pcs", "whole"), 4, 1));
        // Spice up: 1 × 6 / 4 gives 1.5, the same as linear.
        Assert.Equal("1.5 pinch Item", Line(Item(1, "pinch", "spice"), 4, 6));
        // Spice down: a quarter of the servings gives 0.5, not the linear 0.25.
        Assert.Equal("0.5 pinch Item", Line(Item(1, "pinch", "spice"), 4, 1));
        // Fixed ignores servings: 1 slice stays 1 slice from 2 to 8.
        Assert.Equal("1 slice Item", Line(Item(1, "slice", "fixed"), 2, 8));
        // A null quantity with the unit "taste" drops the number and unit and writes "to taste"
        // after the name.
        Assert.Equal("Item, to taste", Line(Item(null, "taste", "fixed"), 2, 8));
        // Language and culture are separate arguments. German gives the unit label "Prise" and the
        // decimal comma.
        Assert.Equal("1,5 Prise Item", Quantities.Line(Catalog.Shared, Item(1, "pinch", "spice"), 4, 6, "de", CultureInfo.GetCultureInfo("de"), false));
    }

    [Fact]
    public void Quantities_show_metric_amounts_in_imperial_units()
    {
        // 100 g / 28.35 = 3.53 oz.
        Assert.Equal("3.53 oz Item", Line(Item(100, "g", "linear"), 1, 1, true));
        Assert.Equal("2.2 lb Item", Line(Item(1, "kg", "linear"), 1, 1, true));
        // 250 ml / 29.57 = 8.45 fl oz.
        Assert.Equal("8.45 fl oz Item", Line(Item(250, "ml", "linear"), 1, 1, true));
        // 0.5 l is 500 ml, and 500 / 236.6 = 2.11 cups.
        Assert.Equal("2.11 cup Item", Line(Item(0.5, "l", "linear"), 1, 1, true));
        // Units with no metric base, such as tbsp, pass through unchanged.
        Assert.Equal("2 tbsp Item", Line(Item(2, "tbsp", "linear"), 1, 1, true));
    }

    [Fact]
    public void Filter_applies_each_part_and_knows_when_it_is_active()
    {
        var all = Catalog.Shared.Recipes;
        string[] Ids(RecipeFilter f, string language = "en") => f.Apply(all, language).Select(r => r.Id).ToArray();
        var none = new RecipeFilter("", null, null, null, null);
        // An empty or whitespace-only query with every other part null counts as inactive.
        Assert.False(none.Active);
        Assert.False((none with { Query = "  " }).Active);
        Assert.Equal(all.Select(r => r.Id), Ids(none));
        // Query matching ignores case.
        Assert.Equal(["creme-brulee"], Ids(none with { Query = "CREME" }));
        // The ids are compared in order, so Apply must keep a fixed order for its results.
        Assert.Equal(["spaghetti-aglio-olio", "chana-masala", "salmon-traybake"], Ids(none with { Query = "oil" }));
        // The language argument selects which texts the query is matched against.
        Assert.Equal(["salmon-traybake"], Ids(none with { Query = "ofengemuse" }, "de"));
        Assert.Equal(["creme-brulee"], Ids(none with { Cuisine = "French" }));
        Assert.Equal(["salmon-traybake"], Ids(none with { Tag = "pescatarian" }));
        Assert.Equal(["creme-brulee"], Ids(none with { Difficulty = "hard" }));
        Assert.Equal(["spaghetti-aglio-olio", "chicken-tacos"], Ids(none with { MaxMinutes = 30 }));
        // Parts combine with AND: vegan alone and 30 minutes alone each match more than this
        // single recipe.
        Assert.Equal(["spaghetti-aglio-olio"], Ids(none with { Tag = "vegan", MaxMinutes = 30 }));
        // Any single part set, here only a time limit, makes the filter active.
        Assert.True((none with { MaxMinutes = 60 }).Active);
    }

    [Fact]
    public void L10n_falls_back_to_english_then_to_the_key_and_picks_plurals()
    {
        try
        {
            // A key that exists only in English. It is removed in finally because Texts is shared
            // by every test.
            L10n.Texts["en"]["only_in_english"] = "English {0}";
            L10n.Use("de");
            Assert.Equal("Abbrechen", L10n.L("cancel"));
            // The English template is used, but the argument is formatted in the current German
            // culture, giving 1,5.
            Assert.Equal("English 1,5", L10n.L("only_in_english", 1.5));
            // A key found in neither language comes back as the key itself.
            Assert.Equal("no_such_key", L10n.L("no_such_key"));
            Assert.Equal("1 Rezept", L10n.P("recipes_count", 1));
            // German uses the plural for zero.
            Assert.Equal("0 Rezepte", L10n.P("recipes_count", 0));
            // An unknown language code leaves the current language in place.
            L10n.Use("xx");
            Assert.Equal("de", L10n.Language);
        }
        finally
        {
            L10n.Texts["en"].Remove("only_in_english");
            L10n.Use("en");
        }
        Assert.Equal("2 recipes", L10n.P("recipes_count", 2));
    }

    [Fact]
    public void ParseQty_reads_decimals_and_fractions()
    {
        // ParseQty accepts a decimal comma, trims spaces, and reads vulgar fractions, mixed
        // numbers and slash fractions.
        Assert.Equal(150, OwnModel.ParseQty("150"));
        Assert.Equal(2.5, OwnModel.ParseQty(" 2,5 "));
        Assert.Equal(0.5, OwnModel.ParseQty("½"));
        Assert.Equal(2.75, OwnModel.ParseQty("2¾"));
        Assert.Equal(0.75, OwnModel.ParseQty("3/4"));
        Assert.Equal(1.5, OwnModel.ParseQty("1 1/2"));
        // An empty or null input gives null, meaning no quantity.
        Assert.Null(OwnModel.ParseQty(""));
        Assert.Null(OwnModel.ParseQty(null));
        // Text that cannot be read, a negative number, division by zero and a double slash give
        // NaN instead of null. This lets callers tell a bad quantity from a missing one, as the
        // editor test relies on.
        foreach (var bad in new[] { "abc", "-1", "1/0", "1/2/3" })
            Assert.True(double.IsNaN(OwnModel.ParseQty(bad)!.Value), bad);
    }

    [Fact]
    public void PhotoForm_fits_the_longer_side_without_enlarging()
    {
        // Scale 320 / 800 = 0.4, so 533 becomes 213.2, truncated to 213.
        Assert.Equal((320, 213), PhotoForm.Fit(800, 533, 320));
        // The longer side here is the height: 4000 → 1600 at 0.4, and 3000 → 1200.
        Assert.Equal((1200, 1600), PhotoForm.Fit(3000, 4000, 1600));
        // An image already within the limit is kept as it is and never enlarged.
        Assert.Equal((300, 200), PhotoForm.Fit(300, 200, 320));
        // 2 × 0.32 = 0.64 would round to zero, yet 1 is kept, so neither side drops below one
        // pixel.
        Assert.Equal((1600, 1), PhotoForm.Fit(5000, 2, 1600));
    }

    [Fact]
    public void The_shipped_catalogue_parses_with_every_kind_it_needs()
    {
        var catalog = Catalog.Shared;
        Assert.True(catalog.Recipes.Count >= 6);
        // The shipped data must cover every difficulty, the three time bands the filter offers,
        // every scaling rule, a to-taste ingredient, and unit labels in both languages, including
        // the imperial ones the conversion writes.
        Assert.Equal(["easy", "hard", "medium"], catalog.Recipes.Select(r => r.Difficulty).Distinct().Order());
        Assert.Contains(catalog.Recipes, r => r.Minutes <= 30);
        Assert.Contains(catalog.Recipes, r => r.Minutes is > 30 and <= 60);
        Assert.Contains(catalog.Recipes, r => r.Minutes > 60);
        Assert.Equal(["fixed", "linear", "spice", "whole"], catalog.Recipes.SelectMany(r => r.Ingredients).Select(i => i.Scaling).Distinct().Order());
        Assert.Contains(catalog.Recipes.SelectMany(r => r.Ingredients), i => i.Qty == null && i.Unit == "taste");
        foreach (var language in new[] { "en", "de" })
            foreach (var unit in OwnModel.Units.Concat(["oz", "lb", "fl_oz"]))
                Assert.True(catalog.Units[language].ContainsKey(unit), language + " " + unit);
        // Cuisines come as pairs of English key and localised label, ordered by the German label.
        Assert.Equal([("German", "Deutsch"), ("French", "Französisch"), ("Greek", "Griechisch")], catalog.Cuisines("de").Take(3));
    }

    [Fact]
    public void TagsInUse_keeps_tag_order_and_leaves_out_unused_tags()
    {
        var used = Catalog.Shared.TagsInUse();
        // TagsInUse is TagOrder filtered to the tags some recipe uses, keeping TagOrder's order.
        // The shipped data uses 11 of them.
        Assert.Equal(Catalog.TagOrder.Where(used.Contains), used);
        Assert.DoesNotContain("breakfast", used);
        Assert.Equal(11, used.Count);
    }

    [Fact]
    public void Label_falls_back_to_english_then_to_the_key()
    {
        var table = new Dictionary<string, Dictionary<string, string>> { ["en"] = new() { ["g"] = "gram" } };
        // A language missing from the table falls back to English, and a key missing everywhere
        // comes back unchanged.
        Assert.Equal("gram", Catalog.Label(table, "g", "de"));
        Assert.Equal("ml", Catalog.Label(table, "ml", "en"));
        Assert.Equal("Stk.", Catalog.Shared.Unit("pcs", "de"));
    }
}
