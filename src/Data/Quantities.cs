using System.Globalization;
using System.Text;

namespace ZaldaDex.Cookbook.Data;

/// Ingredient lines for a number of servings, and the folded text that search compares.
public static class Quantities
{
    /// Lower case without accents: "Crème" gives "creme".
    public static string Fold(string text) =>
        new string(text.ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());

    /// One ingredient line for `to` servings of a recipe written for `from`, its amount scaled by
    /// the ingredient's rule and, with `imperial`, a metric amount shown in imperial units.
    public static string Line(Catalog catalog, Ingredient ingredient, int from, int to, string language, CultureInfo culture, bool imperial)
    {
        var name = ingredient.Name.For(language);
        if (ingredient.Qty is not { } qty) return $"{name}, {catalog.Unit("taste", language)}";
        double scaled = qty * to / from;
        double amount = ingredient.Scaling switch
        {
            "whole" => Math.Max(1, Math.Round(scaled, MidpointRounding.AwayFromZero)),
            "spice" => Math.Max(0.5, Math.Round(scaled * 2, MidpointRounding.AwayFromZero) / 2),
            "fixed" => qty,
            _ => scaled,
        };
        var shown = imperial ? Imperial(amount, ingredient.Unit) : new Shown(amount, ingredient.Unit);
        return $"{shown.Qty.ToString("0.##", culture)} {catalog.Unit(shown.Unit, language)} {name}";
    }

    private static Shown Imperial(double qty, string unit) => unit switch
    {
        "g" => new Shown(qty / 28.3495, "oz"),
        "kg" => new Shown(qty * 2.20462, "lb"),
        "ml" => new Shown(qty / 29.5735, "fl_oz"),
        "l" => new Shown(qty * 4.22675, "cup"),
        _ => new Shown(qty, unit),
    };
}
