/*
 * Holds recipes entered as plain strings and turns them into Recipe objects whose texts are maps
 * keyed by "en"; CookState groups own recipes, shared recipes and favourite strings.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaldaDex.Cookbook.Data;

public sealed record OwnIngredient(string Name, double? Qty, string Unit, string Scaling, string? Note, string? FoodId);
public sealed record OwnStep(string Text, int? TimerSec, string? Stage);
public sealed record OwnRecipe(
    string Id, string Title, string Intro, string? Tips, string? Cuisine,
    int Servings, int PrepMin, int CookMin, string Difficulty,
    List<string>? Tags, List<string>? Allergens, string? Equipment,
    string? OwnerName, string? ShareCode, string? PublicCode, bool IsPublic,
    List<OwnIngredient> Ingredients, List<OwnStep> Steps, long? Photo = null)
{
    /// <summary>
    /// A null Tips stays null, but a null Cuisine becomes empty text; an ingredient's note is
    /// appended in brackets, so "Flour" with note "sifted" becomes "Flour (sifted)".
    /// </summary>
    public Recipe ToRecipe() => new(Id, "🍽\uFE0F", Texts(Title), Texts(Intro), Tips == null ? null : Texts(Tips), Texts(Cuisine ?? ""),
        Servings, PrepMin, CookMin, Difficulty, Tags, Allergens, null,
        Ingredients.Select(i => new Ingredient(Texts(i.Name + (string.IsNullOrEmpty(i.Note) ? "" : " (" + i.Note + ")")), i.Qty, i.Unit, i.Scaling)).ToList(),
        Steps.Select(s => new Step(Texts(s.Text), s.TimerSec, s.Stage)).ToList(), Photo);
    /// <summary>
    /// Stores the text only under the "en" key and turns null into an empty string.
    /// </summary>
    internal static Texts Texts(string text) => new() { ["en"] = text ?? "" };
}

public sealed record CookState(IReadOnlyList<OwnRecipe> Recipes, IReadOnlyList<OwnRecipe> Shared, IReadOnlyList<string> Favourites);
