using System.Text.Json;

namespace ZaldaDex.Cookbook.Data;

public sealed record Nutrition(int Kcal, double Protein, double Carbs,
                               double Fat, double Fibre, double Salt);

public sealed record Recipe(string Id, string Icon, Texts Title, Texts Intro, Texts Tips,
    Texts Cuisine, int Servings, int PrepMin, int CookMin, string Difficulty,
    List<string> Tags, List<string> Allergens, Nutrition Nutrition,
    List<Ingredient> Ingredients, List<Step> Steps, long? Photo = null)
{
    /// <summary>
    /// Total time in minutes, e.g. 15 prep plus 30 cook gives 45.
    /// </summary>
    public int Minutes => PrepMin + CookMin;
}

public sealed class Catalog
{
    /// <summary>
    /// Fixes the display order of filter tags independently of the order they appear in recipes.
    /// </summary>
    public static readonly string[] TagOrder =
    [ "vegetarian", "vegan", "pescatarian", "gluten-free", "lactose-free",
      "mediterranean", "dash", "high-protein", "lower-carb",
      "quick", "budget", "breakfast" ];

    public required List<Recipe> Recipes { get; init; }
    public Dictionary<string, Dictionary<string, string>> Tags { get; init; } = [];
    public Dictionary<string, Dictionary<string, string>> Allergens { get; init; } = [];
    public Dictionary<string, Dictionary<string, string>> Units { get; init; } = [];
    public Dictionary<string, Dictionary<string, string>> Difficulty { get; init; } = [];
    public Dictionary<string, Dictionary<string, string>> Nutrients { get; init; } = [];
    public Dictionary<string, Dictionary<string, string>> Stages { get; init; } = [];

    /// <summary>
    /// Case-insensitive, so "recipes" or "Recipes" in the file both fill the required property.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Lazy with default thread safety, so the file is read and parsed at most once even with
    /// concurrent first callers; a failed load rethrows on every access.
    /// </summary>
    private static readonly Lazy<Catalog> shared = new(Load);

    /// The spine, read from Resources/next to the binary.
    public static Catalog Shared => shared.Value;

    /// Both languages, every native name. Fails loud on a stray comma —
    /// the test wants the build, not a quietly empty cookbook.
    private static Catalog Load() =>
        Parse(File.ReadAllText(Path.Combine(
            AppContext.BaseDirectory, "Resources", "cookbook-catalog.json")));

    /// Parses a catalogue document. Separate from Load so tests can feed
    /// it the other language's bytes and watch it fail the right way.
    public static Catalog Parse(string json) =>
        JsonSerializer.Deserialize<Catalog>(json, Options) ?? throw new InvalidOperationException("bad catalogue");

    /// A single recipe by id.
    private Dictionary<string, Recipe>? byId;
    /// <summary>
    /// Returns null for an unknown id rather than throwing.
    /// </summary>
    public Recipe? Recipe(string id)
    {
        // Built once on first lookup and never rebuilt, so Recipes must not change afterwards; a
        // duplicate Id throws ArgumentException here.
        byId ??= Recipes.ToDictionary(r => r.Id);
        return byId.GetValueOrDefault(id);
    }

    /// <summary>
    /// Falls back to the English table when the language has none, then to the key itself, so a
    /// missing label shows the raw key, never null.
    /// </summary>
    public static string Label(Dictionary<string, Dictionary<string, string>> kind,
                               string key, string language) =>
        (kind.GetValueOrDefault(language) ?? kind.GetValueOrDefault("en"))
        ?.GetValueOrDefault(key) ?? key;

    public string Tag(string key, string language) => Label(Tags, key, language);
    public string Allergen(string key, string language) => Label(Allergens, key, language);
    public string Unit(string key, string language) => Label(Units, key, language);
    public string Level(string key, string language) => Label(Difficulty, key, language);
    public string Nutrient(string key, string language) => Label(Nutrients, key, language);
    public string Stage(string key, string language) => Label(Stages, key, language);

    /// Cuisine keys only travel in English; the filter sheet still shows
    /// the native spellings, ordered by their folded form.
    public List<(string Key, string Native)> Cuisines(string language) =>
        Recipes.Select(r => (r.Cuisine.For("en"), r.Cuisine.For(language)))
               .Distinct()
               .OrderBy(c => Quantities.Fold(c.Item2), StringComparer.Ordinal)
               .ToList();

    /// Every declared tag at least one recipe carries, in TagOrder.
    /// A shelf labelled "breakfast" that holds nothing would make every
    /// visitor suspect a mistake; so tags nobody carries stay out of the
    /// filter bar.
    public List<string> TagsInUse()
    {
        // Tags outside TagOrder are dropped and duplicates collapse; with no recipes the list is
        // empty.
        var used = Recipes.SelectMany(r => r.Tags).ToHashSet();
        return TagOrder.Where(used.Contains).ToList();
    }
}
