/*
 * Keeps the favourite ids as a JSON list and the units choice in the shared settings, raising
 * Changed after each write.
 */
using System.Text.Json;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Data;

/// The local favourite ids and the units choice, kept in the settings.
public sealed class Favourites
{
    private readonly Settings settings;

    public Favourites(Settings settings) => this.settings = settings;

    public event Action? Changed;

    /// <summary>
    /// Read afresh from the settings on each access; a missing key gives an empty list.
    /// </summary>
    public IReadOnlyList<string> All =>
        settings.Get("favourites") is { } json ? JsonSerializer.Deserialize<List<string>>(json) ?? [] : [];

    public bool Has(string id) => All.Contains(id);

    public void Toggle(string id) => ReplaceAll(Has(id) ? All.Where(f => f != id) : All.Append(id));

    public void ReplaceAll(IEnumerable<string> ids)
    {
        // Distinct drops repeated ids before the list is stored.
        settings.Set("favourites", JsonSerializer.Serialize(ids.Distinct()));
        Changed?.Invoke();
    }

    /// Amounts in imperial units instead of metric.
    public bool Imperial
    {
        get => settings.Get("units") == "imperial";
        set
        {
            // Metric removes the key, so an unset value reads as metric.
            settings.Set("units", value ? "imperial" : null);
            Changed?.Invoke();
        }
    }
}
