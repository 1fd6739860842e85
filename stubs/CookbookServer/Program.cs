// Stand-in for the cookbook server, the account (sign-in) service and the update feed, which
// cannot be had here: a small in-memory server that answers the app's calls as DESIGN.md says.
// Start it with `dotnet run --project stubs/CookbookServer --urls http://localhost:5080`.
using System.Text.Json.Nodes;

StandIn.Build(args).Run();

public static class StandIn
{
    private sealed record Stored(string Owner, JsonObject Recipe);

    private sealed class State
    {
        public readonly Dictionary<string, JsonObject> Accounts = [];            // by e-mail
        public readonly Dictionary<string, string> Tokens = [];                  // token → e-mail
        public readonly Dictionary<string, List<string>> Favourites = [];        // e-mail → ids
        public readonly List<Stored> Recipes = [];
        public readonly Dictionary<string, (byte[] Photo, byte[] Thumb)> Photos = [];
    }

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var state = new State();
        var files = AppContext.BaseDirectory;

        app.MapGet("/account/signin", (HttpRequest request, bool signup, string? email, string redirect) =>
        {
            email = (email ?? "").Trim().ToLowerInvariant();
            lock (state)
            {
                var known = state.Accounts.ContainsKey(email);
                string? error = email.Split('@')[0].Length == 0 ? "no_email" : signup && known ? "account_exists" : !signup && !known ? "unknown_account" : null;
                if (error != null) return Results.Redirect(redirect + "?error=" + error);
                var language = request.Headers.AcceptLanguage.ToString().StartsWith("de") ? "de" : "en";
                if (!known)
                {
                    var name = email.Split('@')[0];
                    state.Accounts[email] = new JsonObject { ["name"] = char.ToUpperInvariant(name[0]) + name[1..], ["email"] = email, ["theme"] = "automatic" };
                    state.Favourites[email] = [];
                }
                state.Accounts[email]["language"] = language;
                var token = Guid.NewGuid().ToString("N");
                state.Tokens[token] = email;
                return Results.Redirect(redirect + "?token=" + token);
            }
        });

        app.MapGet("/account/me", (HttpRequest request) => Signed(request, email => Results.Json(state.Accounts[email])));
        app.MapPost("/account/signout", (HttpRequest request) =>
        {
            lock (state) state.Tokens.Remove(Token(request));
            return Results.Json(new { });
        });

        app.MapGet("/api/cookbook", (HttpRequest request) => Signed(request, email => Results.Json(new JsonObject
        {
            ["format"] = 1,
            ["recipes"] = List(state.Recipes.Where(r => r.Owner == email)),
            ["shared"] = List(state.Recipes.Where(r => r.Owner != email)),
            ["favourites"] = new JsonArray(state.Favourites[email].Select(f => (JsonNode?)f).ToArray()),
        })));

        app.MapPut("/api/cookbook/favourites/{id}", (HttpRequest request, string id) => Signed(request, email =>
        {
            if (!state.Favourites[email].Contains(id)) state.Favourites[email].Add(id);
            return Results.Json(new { });
        }));
        app.MapDelete("/api/cookbook/favourites/{id}", (HttpRequest request, string id) => Signed(request, email =>
        {
            state.Favourites[email].Remove(id);
            return Results.Json(new { });
        }));

        app.MapPost("/api/cookbook/recipes", async (HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<JsonObject>();
            return Signed(request, email =>
            {
                if (Content(body) is not { } recipe) return Refuse(400, "A recipe needs a title.");
                var id = Guid.NewGuid().ToString("N")[..12];
                recipe["id"] = id;
                state.Recipes.Add(new Stored(email, recipe));
                return Results.Json(new { id });
            });
        });

        app.MapPut("/api/cookbook/recipes/{id}", async (HttpRequest request, string id) =>
        {
            var body = await request.ReadFromJsonAsync<JsonObject>();
            return Own(request, id, (_, stored) =>
            {
                if (Content(body) is not { } recipe) return Refuse(400, "A recipe needs a title.");
                foreach (var key in new[] { "id", "isPublic", "publicCode", "photo" }) recipe[key] = stored.Recipe[key]?.DeepClone();
                state.Recipes[state.Recipes.IndexOf(stored)] = stored with { Recipe = recipe };
                return Results.Json(new { id });
            });
        });

        app.MapDelete("/api/cookbook/recipes/{id}", (HttpRequest request, string id) => Own(request, id, (_, stored) =>
        {
            state.Recipes.Remove(stored);
            state.Photos.Remove(id);
            return Results.Json(new { id });
        }));

        app.MapPost("/api/cookbook/recipes/{id}/copy", (HttpRequest request, string id) => Signed(request, email =>
        {
            var recipe = state.Recipes.FirstOrDefault(r => r.Id() == id && r.Owner != email)?.Recipe.DeepClone().AsObject()
                ?? FromCatalog(files, id, state.Accounts[email]["language"]!.GetValue<string>());
            if (recipe == null) return Refuse(404, "No such recipe.");
            var copy = Guid.NewGuid().ToString("N")[..12];
            recipe["id"] = copy;
            recipe["isPublic"] = false;
            recipe["publicCode"] = null;
            recipe["photo"] = null;
            state.Recipes.Add(new Stored(email, recipe));
            return Results.Json(new { id = copy });
        }));

        app.MapPost("/api/cookbook/recipes/{id}/public", (HttpRequest request, string id) => Own(request, id, (_, stored) =>
        {
            stored.Recipe["publicCode"] ??= Guid.NewGuid().ToString("N")[..8];
            stored.Recipe["isPublic"] = true;
            return Results.Json(new { id });
        }));
        app.MapDelete("/api/cookbook/recipes/{id}/public", (HttpRequest request, string id) => Own(request, id, (_, stored) =>
        {
            stored.Recipe["publicCode"] = null;
            stored.Recipe["isPublic"] = false;
            return Results.Json(new { id });
        }));

        app.MapPost("/api/cookbook/recipes/{id}/photo", async (HttpRequest request, string id) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            if (form?.Files["photo"] is not { } photo || form.Files["thumb"] is not { } thumb) return Refuse(400, "A photo and a thumbnail are needed.");
            byte[] photoBytes = await Bytes(photo), thumbBytes = await Bytes(thumb);
            return Own(request, id, (_, stored) =>
            {
                state.Photos[id] = (photoBytes, thumbBytes);
                stored.Recipe["photo"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return Results.Json(new { id });
            });
        });
        app.MapDelete("/api/cookbook/recipes/{id}/photo", (HttpRequest request, string id) => Own(request, id, (_, stored) =>
        {
            state.Photos.Remove(id);
            stored.Recipe["photo"] = null;
            return Results.Json(new { id });
        }));
        // The household (every account) may see a recipe's photo.
        app.MapGet("/api/cookbook/recipes/{id}/photo", (HttpRequest request, string id, bool thumb) => Signed(request, _ =>
            state.Photos.TryGetValue(id, out var photo) ? Results.Bytes(thumb ? photo.Thumb : photo.Photo, "image/jpeg") : Refuse(404, "No photo.")));

        app.MapGet("/updates/cookbook", () => Results.Text(File.ReadAllText(Path.Combine(files, "releases.json")), "application/json"));
        return app;

        // Runs `act` for the account of the request's token; 401 without a known token.
        IResult Signed(HttpRequest request, Func<string, IResult> act)
        {
            lock (state)
                return state.Tokens.TryGetValue(Token(request), out var email) ? act(email) : Refuse(401, "Please sign in again.");
        }

        // Runs `act` on one of the caller's own recipes; 404 for any other.
        IResult Own(HttpRequest request, string id, Func<string, Stored, IResult> act) => Signed(request, email =>
            state.Recipes.FirstOrDefault(r => r.Id() == id && r.Owner == email) is { } stored ? act(email, stored) : Refuse(404, "Not one of your recipes."));

        JsonArray List(IEnumerable<Stored> recipes) => new(recipes.Select(r =>
        {
            var recipe = r.Recipe.DeepClone();
            recipe["ownerName"] = state.Accounts[r.Owner]["name"]!.DeepClone();
            return (JsonNode?)recipe;
        }).ToArray());
    }

    private static string Id(this Stored stored) => stored.Recipe["id"]!.GetValue<string>();

    private static string Token(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";

    private static IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);

    private static async Task<byte[]> Bytes(IFormFile file)
    {
        using var memory = new MemoryStream();
        await file.CopyToAsync(memory);
        return memory.ToArray();
    }

    /// The stored shape of a create or update body: a title is required, a step's `timerMin`
    /// is kept as `timerSec`.
    private static JsonObject? Content(JsonObject? body)
    {
        if (body?["title"] is not JsonValue title || title.GetValue<string>().Trim().Length == 0) return null;
        var recipe = body.DeepClone().AsObject();
        foreach (var step in recipe["steps"] as JsonArray ?? [])
            if (step is JsonObject s && s["timerMin"] is JsonValue minutes)
            {
                s["timerSec"] = (int)Math.Round(minutes.GetValue<double>() * 60);
                s.Remove("timerMin");
            }
        recipe["isPublic"] = false;
        recipe["publicCode"] = null;
        recipe["photo"] = null;
        return recipe;
    }

    /// A catalogue recipe in the account's language, in the stored shape.
    private static JsonObject? FromCatalog(string files, string id, string language)
    {
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(files, "Resources", "cookbook-catalog.json")))!;
        if ((catalog["recipes"] as JsonArray)?.FirstOrDefault(r => r?["id"]?.GetValue<string>() == id) is not JsonObject r) return null;
        string? Text(JsonNode? texts) => (texts?[language] ?? texts?["en"])?.GetValue<string>();
        var recipe = new JsonObject
        {
            ["title"] = Text(r["title"]), ["intro"] = Text(r["intro"]), ["tips"] = Text(r["tips"]), ["cuisine"] = Text(r["cuisine"]),
            ["ingredients"] = new JsonArray((r["ingredients"] as JsonArray ?? []).Select(i => (JsonNode?)new JsonObject
            {
                ["name"] = Text(i?["name"]), ["qty"] = i?["qty"]?.DeepClone(), ["unit"] = i?["unit"]?.DeepClone(), ["scaling"] = i?["scaling"]?.DeepClone(),
            }).ToArray()),
            ["steps"] = new JsonArray((r["steps"] as JsonArray ?? []).Select(s => (JsonNode?)new JsonObject
            {
                ["text"] = Text(s?["text"]), ["timerSec"] = s?["timerSec"]?.DeepClone(), ["stage"] = s?["stage"]?.DeepClone(),
            }).ToArray()),
        };
        foreach (var key in new[] { "servings", "prepMin", "cookMin", "difficulty", "tags", "allergens" }) recipe[key] = r[key]?.DeepClone();
        return recipe;
    }
}
