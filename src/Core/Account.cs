using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ZaldaDex.Core;

public sealed record Profile(string Name, string Email, string Theme, string Language);

/// The account on the sign-in server: the browser signs in, and the token and profile it
/// brings back are kept in the settings so a sign-in survives a restart.
public sealed class Account
{
    private static readonly HttpClient Http = new();
    private readonly Settings settings;
    private readonly string server;
    private readonly Action<string> open;

    public Account(Settings settings, string server, Action<string> open)
    {
        this.settings = settings;
        this.server = server;
        this.open = open;
        if (settings.Get("profile") is { } profile) Profile = JsonSerializer.Deserialize<Profile>(profile);
    }

    public string? Token => settings.Get("token");
    public bool SignedIn => Token != null;
    public Profile? Profile { get; private set; }

    /// Opens the server's sign-in page in the browser, waits for its redirect to a loopback port
    /// and answers it with a small page (an empty one unless it brought a token); true when a token came back and the profile was read.
    public async Task<bool> SignInAsync(bool signUp, string doneTitle, string doneText, string email)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        open($"{server}/account/signin?signup={(signUp ? "true" : "false")}&email={Uri.EscapeDataString(email)}"
            + $"&redirect={Uri.EscapeDataString($"http://localhost:{port}/")}");

        var context = await listener.GetContextAsync();
        string? token = context.Request.QueryString["token"], error = context.Request.QueryString["error"];
        bool brought = !string.IsNullOrEmpty(token) && error == null;
        var page = !brought ? [] : Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(doneTitle)}</title>"
            + $"<h1>{WebUtility.HtmlEncode(doneTitle)}</h1><p>{WebUtility.HtmlEncode(doneText)}</p>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();
        if (!brought) return false;

        try
        {
            using var response = await SendAsync(HttpMethod.Get, "/account/me", token);
            if (!response.IsSuccessStatusCode) return false;
            Profile = await response.Content.ReadFromJsonAsync<Profile>(JsonSerializerOptions.Web);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            return false;
        }
        if (Profile == null) return false;
        settings.Set("token", token);
        settings.Set("profile", JsonSerializer.Serialize(Profile));
        return true;
    }

    /// Tells the server, whatever it answers, then forgets the token and the profile.
    public async Task SignOutAsync()
    {
        try
        {
            using var _ = await SendAsync(HttpMethod.Post, "/account/signout", Token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        settings.Set("token", null);
        settings.Set("profile", null);
        Profile = null;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? token)
    {
        using var request = new HttpRequestMessage(method, server + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await Http.SendAsync(request);
    }
}
