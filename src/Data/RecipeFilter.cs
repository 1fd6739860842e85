namespace ZaldaDex.Cookbook.Data;

/// The search text and the filter choices of the recipe list; null parts are not applied.
public sealed record RecipeFilter(string Query, string? Cuisine, string? Tag, string? Difficulty, int? MaxMinutes)
{
    public bool Active => !string.IsNullOrWhiteSpace(Query) || Cuisine != null || Tag != null || Difficulty != null || MaxMinutes != null;

    /// The recipes that match, in the pool's order; the query is found in the folded title or
    /// an ingredient's name, and the cuisine is compared in English.
    public List<Recipe> Apply(IEnumerable<Recipe> recipes, string language)
    {
        var query = Quantities.Fold(Query.Trim());
        return recipes.Where(r =>
            (query.Length == 0 || Quantities.Fold(r.Title.For(language)).Contains(query)
                || r.Ingredients.Any(i => Quantities.Fold(i.Name.For(language)).Contains(query)))
            && (Cuisine == null || r.Cuisine.For("en") == Cuisine)
            && (Tag == null || r.Tags.Contains(Tag))
            && (Difficulty == null || r.Difficulty == Difficulty)
            && (MaxMinutes == null || r.Minutes <= MaxMinutes)).ToList();
    }
}
