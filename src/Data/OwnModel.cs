using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZaldaDex.Cookbook.Data;

/// The user's own recipes, which the server stores as JSON.
/// This file covers reading the server's lists, the `POST`/`PUT` body for one recipe, and the
/// units, difficulties and quantity grammar the editor checks against. It needs no session.
public static class OwnModel {
    /// The cookbook's JSON format, the only one the server accepts.
    public const int AppFormat = 1;

    /// <summary>
    /// The JSON readers treat a missing node, a wrong-typed value or JSON null alike and give the
    /// fallback, so one malformed field never fails a whole recipe.
    /// </summary>
    static string Str(JsonNode? n, string fallback = "") => n is JsonValue v && v.TryGetValue(out string? s) ? s : fallback;
    static string? StrOrNull(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    /// <summary>
    /// Numbers are read as double and cut toward zero, so a server value of 2.9 servings reads as
    /// 2.
    /// </summary>
    static int Int(JsonNode? n, int fallback = 0) => n is JsonValue v && v.TryGetValue(out double d) ? (int)d : fallback;
    static int? IntOrNull(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? (int)d : null;
    static double? DoubleOrNull(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : null;
    static List<string> Strings(JsonNode? n) => n is JsonArray a ? a.Select(x => Str(x)).Where(s => s.Length > 0).ToList() : [];

    /// The units the editor offers, in picker order.
    public static readonly string[] Units = ["g", "kg", "ml", "l", "pcs", "tsp", "tbsp", "cup", "clove", "pinch", "slice", "can", "taste"];
    /// The difficulty levels the editor offers, in picker order.
    public static readonly string[] Difficulties = ["easy", "medium", "hard"];

    /// A recipe in the server's canonical shape. Missing fields fall back to defaults;
    /// every field, the share and publish fields included, is kept as the server sent it.
    public static OwnRecipe ParseRecipe(JsonObject r)
    {
        string id = Str(r["id"]), title = Str(r["title"]);
        // Ingredient entries that are not objects are skipped. An ingredient with no unit or
        // scaling reads as grams scaled linearly.
        var ingredients = (r["ingredients"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(i => new OwnIngredient(Str(i["name"]), DoubleOrNull(i["qty"]),
                Str(i["unit"], "g"), Str(i["scaling"], "linear"), StrOrNull(i["note"]), StrOrNull(i["foodId"]))).ToList();
        // A step without a stage counts as a cook step. A missing or non-numeric timerSec stays
        // null, meaning no timer.
        var steps = (r["steps"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(s => new OwnStep(Str(s["text"]), IntOrNull(s["timerSec"]), Str(s["stage"], "cook"))).ToList();
        return new OwnRecipe(id, title, StrOrNull(r["intro"]), StrOrNull(r["tips"]), StrOrNull(r["cuisine"]),
            Int(r["servings"], 4), Int(r["prepMin"]), Int(r["cookMin"]), Str(r["difficulty"], "easy"),
            Strings(r["tags"]), Strings(r["allergens"]), StrOrNull(r["equipment"]),
            StrOrNull(r["ownerName"]), StrOrNull(r["shareCode"]), StrOrNull(r["publicCode"]),
            r["isPublic"] is JsonValue jv && jv.TryGetValue(out bool p) && p,
            ingredients, steps, r["photo"] is JsonValue pj && pj.TryGetValue(out long ts) ? ts : null);
    }

    /// A [CookState] from the server's cookbook body; `null` for an unknown format.
    public static CookState? ParseState(JsonNode? json)
    {
        // Any body without format 1 is refused outright rather than half-read. A missing format
        // reads as 0, so it is refused too.
        if (json == null || Int(json["format"]) != AppFormat) return null;
        return new CookState(ParseList(json["recipes"]), ParseList(json["shared"]), Strings(json["favourites"]));
    }

    internal static IReadOnlyList<OwnRecipe> ParseList(JsonNode? n)
        => (n as JsonArray ?? []).OfType<JsonObject>().Select(ParseRecipe).ToList();

    /// The `POST`/`PUT` body for one recipe. Blank optional texts go to `null`; unnamed
    /// ingredients and textless steps are dropped; `taste` items carry no quantity; a step's
    /// `timerSec` seconds go out as `timerMin` minutes.
    public static JsonObject Body(OwnRecipe r) => new()
    {
        ["title"] = r.Title.Trim(),
        ["intro"] = Blank(r.Intro),
        ["tips"] = Blank(r.Tips),
        ["servings"] = r.Servings,
        ["prepMin"] = r.PrepMin,
        ["cookMin"] = r.CookMin,
        ["difficulty"] = r.Difficulty,
        ["cuisine"] = Blank(r.Cuisine),
        ["tags"] = new JsonArray(r.Tags.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
        ["allergens"] = new JsonArray(r.Allergens.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()),
        ["equipment"] = Blank(r.Equipment),
        ["ingredients"] = new JsonArray(r.Ingredients.Where(i => i.Name.Trim().Length > 0)
            .Select(i => (JsonNode?)new JsonObject
            {
                ["name"] = i.Name.Trim(),
                ["qty"] = i.Unit == "taste" ? null : i.Qty,
                ["unit"] = i.Unit,
                ["scaling"] = i.Scaling,
                ["note"] = Blank(i.Note),
                ["foodId"] = i.FoodId,
            }).ToArray()),
        ["steps"] = new JsonArray(r.Steps.Where(s => s.Text.Trim().Length > 0)
            .Select(s => (JsonNode?)new JsonObject
            {
                ["text"] = s.Text.Trim(),
                ["timerMin"] = s.TimerSec is { } sec ? Math.Round(sec / 60.0, 2) : null,
                ["stage"] = s.Stage,
            }).ToArray()),
    };

    /// <summary>
    /// Whitespace-only text counts as absent. Kept text is trimmed.
    /// </summary>
    static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// The rule a unit scales by: counted units are whole only (no half egg), `taste` items are
    /// unquantified (fixed), pinches are spices.
    public static string DefaultScaling(string unit) => unit switch
    {
        "taste" => "fixed",
        "pinch" => "spice",
        "pcs" or "clove" or "can" or "slice" => "whole",
        _ => "linear",
    };

    /// The editor's quantity entry: plain decimals ("150", "1.5", "2,5"), the vulgar fractions
    /// ½, ¼ and ¾, and typed fractions ("3/4", "1 1/2"). Empty text means "to taste" (`null`);
    /// anything unreadable, negative or with a zero denominator gives `NaN`.
    public static double? ParseQty(string? text)
    {
        // The decimal comma and the vulgar fractions are rewritten first, so "2,5" and "2½" both
        // reach the parser as "2.5".
        string t = (text ?? "").Trim().Replace(',', '.').Replace("½", ".5").Replace("¼", ".25").Replace("¾", ".75");
        if (t.Length == 0) return null;
        // Matches "3/4" or "1 1/2", with the whole part optional and separated by whitespace.
        // Signs and decimals inside a fraction don't match here.
        var m = Regex.Match(t, @"^(?:(\d+)\s+)?(\d+)/(\d+)$");
        if (m.Success)
        {
            // An absent whole part counts as 0, so "3/4" gives 0.75 and "1 1/2" gives 1.5.
            double whole = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            double den = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // A zero denominator gives NaN instead of an infinite quantity.
            return den == 0 ? double.NaN : whole + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) / den;
        }
        // The invariant culture keeps "." as the only decimal mark. Negative numbers and anything
        // unparsable give NaN, which the editor can tell apart from the null meaning "to taste".
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d >= 0 ? d : double.NaN;
    }

    /// The share link a published recipe answers on.
    public static string PublicUrl(string code) => "https://recipes-share.example/p/" + code;
}

/// A recipe's two photo renditions: the capped picture and its card-sized thumbnail.
public sealed record PhotoFiles(byte[] Photo, byte[] Thumb);
