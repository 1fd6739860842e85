/*
 * Wraps the cookbook server's HTTP API. Every request goes through SendAsync, which attaches the
 * account's token as read at send time, so a sign-in or sign-out takes effect on the next call.
 * LoadAsync fetches the whole state and records a 401 or 403 in Refused, so callers can tell a
 * refused session from a failed request, since both return null. The write calls go through
 * CallAsync, which reduces any answer to a Result and turns network errors and timeouts into a
 * failed Result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Data;

/// The cookbook server's API; every call carries the account's bearer token.
public sealed class CookbookApi
{
    /// Ok on a 2xx answer; Id and Error are the answer's `id` and `error` fields.
    public sealed record Result(bool Ok, string? Id, string? Error);

    /// <summary>
    /// A single client is shared by all instances. The token goes on each request message, so the
    /// client itself holds no account state.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly Account account;
    private readonly string server;

    public CookbookApi(Account account, string server)
    {
        this.account = account;
        this.server = server;
    }

    /// After LoadAsync: the server's error text when it answered 401 or 403, else null.
    public string? Refused { get; private set; }

    public async Task<CookState?> LoadAsync()
    {
        // Cleared first, so a refusal from an earlier load does not outlive a later success or
        // network failure.
        Refused = null;
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "/api/cookbook");
            // The body is read before the status is checked, because a refusal's error text is in
            // it. A body that is not a JSON object gives null.
            var json = Parse(await response.Content.ReadAsStringAsync());
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Set to an empty string rather than null when the server gave no text, so that a
                // non-null Refused still marks the refusal.
                Refused = Text(json?["error"]) ?? "";
                return null;
            }
            // Any other non-2xx status also gives null, with Refused left null.
            return response.IsSuccessStatusCode ? OwnModel.ParseState(json) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// A PUT adds the favourite and a DELETE removes it.
    /// </summary>
    public Task<Result> FavouriteAsync(string id, bool on) =>
        CallAsync(on ? HttpMethod.Put : HttpMethod.Delete, $"/api/cookbook/favourites/{Uri.EscapeDataString(id)}");
    public Task<Result> CreateAsync(OwnRecipe own) =>
        CallAsync(HttpMethod.Post, "/api/cookbook/recipes", Json(OwnModel.Body(own)));
    public Task<Result> UpdateAsync(OwnRecipe own) =>
        CallAsync(HttpMethod.Put, Recipe(own.Id), Json(OwnModel.Body(own)));
    public Task<Result> DeleteAsync(string id) => CallAsync(HttpMethod.Delete, Recipe(id));
    public Task<Result> CopyAsync(string id) => CallAsync(HttpMethod.Post, Recipe(id) + "/copy");
    public Task<Result> MakePublicLinkAsync(string id) => CallAsync(HttpMethod.Post, Recipe(id) + "/public");
    public Task<Result> StopPublicLinkAsync(string id) => CallAsync(HttpMethod.Delete, Recipe(id) + "/public");
    public Task<Result> UploadPhotoAsync(string id, PhotoFiles files) => CallAsync(HttpMethod.Post, Recipe(id) + "/photo", PhotoForm.Form(files));
    public Task<Result> DeletePhotoAsync(string id) => CallAsync(HttpMethod.Delete, Recipe(id) + "/photo");

    /// The photo's bytes, or its thumbnail's; null on any failure.
    public async Task<byte[]?> PhotoAsync(Recipe recipe, bool thumb)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, Recipe(recipe.Id) + "/photo?thumb=" + (thumb ? "true" : "false"));
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The id is escaped so that a slash or question mark in it stays inside one path segment.
    /// </summary>
    private static string Recipe(string id) => "/api/cookbook/recipes/" + Uri.EscapeDataString(id);

    private static StringContent Json(JsonObject body) => new(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content = null)
    {
        // The caller owns the returned response and must dispose it. The request, and its content
        // with it, is disposed when this method returns.
        using var request = new HttpRequestMessage(method, server + path) { Content = content };
        // With a null token, the header carries the Bearer scheme alone.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.Token);
        return await Http.SendAsync(request);
    }

    private async Task<Result> CallAsync(HttpMethod method, string path, HttpContent? content = null)
    {
        try
        {
            using var response = await SendAsync(method, path, content);
            var json = Parse(await response.Content.ReadAsStringAsync());
            // Ok comes from the status alone. Id and Error are read from the body either way, so a
            // failed answer can still carry an error text.
            return new Result(response.IsSuccessStatusCode, Text(json?["id"]), Text(json?["error"]));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A network failure or timeout gives no error text, so MainWindow.Said falls back to
            // its generic failure message.
            return new Result(false, null, null);
        }
    }

    /// The answer as a JSON object, or null when it is none.
    private static JsonObject? Parse(string body)
    {
        // Valid JSON that is not an object, such as an array or a number, also gives null. An
        // empty body throws and so gives null as well.
        try { return JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only a JSON string gives text. A number, boolean, object or missing field gives null.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
