/*
 * Fetches the release feed and keeps the releases whose version is above the running one, newest
 * first. Any network, JSON or version-format error counts as no update.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaldaDex.Core;

/// The releases newer than the running version, newest first.
public sealed record UpdateInfo(bool Required, IReadOnlyList<UpdateInfo.Release> NewEntries, UpdateInfo.Release Latest)
{
    public sealed record Release(string Version, List<string> Notes, string Url, bool Required);

    private sealed record Feed(List<Release> Releases);

    private static readonly HttpClient Http = new();

    /// Reads `{server}/updates/cookbook`; null when nothing is newer or the feed cannot be read.
    public static async Task<UpdateInfo?> CheckAsync(string server, string running)
    {
        try
        {
            var feed = await Http.GetFromJsonAsync<Feed>(server + "/updates/cookbook", JsonSerializerOptions.Web);
            var current = Version.Parse(running);
            // Versions compare numerically. With a running version of "1.2.0", a feed entry
            // "1.10.0" is newer and "1.2.0" is not.
            var newer = (feed?.Releases ?? []).Where(r => Version.Parse(r.Version) > current)
                .OrderByDescending(r => Version.Parse(r.Version)).ToList();
            // The update is required when any of the newer releases requires it, not only the
            // latest. Latest is newer[0], the highest version.
            return newer.Count == 0 ? null : new UpdateInfo(newer.Any(r => r.Required), newer, newer[0]);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
