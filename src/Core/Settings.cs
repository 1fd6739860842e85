using System.Text.Json;

namespace ZaldaDex.Core;

/// String values by key, kept in one JSON file that every change rewrites at once.
public sealed class Settings
{
    private readonly string path;
    private readonly Dictionary<string, string> values;

    public Settings(string path)
    {
        this.path = path;
        values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];
    }

    public string? Get(string key) => values.GetValueOrDefault(key);

    /// A null value removes the key.
    public void Set(string key, string? value)
    {
        if (value == null) values.Remove(key);
        else values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(values));
    }
}
