using System.Globalization;
using System.Text.Json;

namespace ZaldaDex.Core;

/// The UI texts of Resources/strings.json, by language: `{ "en": { key: text }, "de": { … } }`.
public static class L10n
{
    internal static readonly Dictionary<string, Dictionary<string, string>> Texts =
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "Resources", "strings.json"))) ?? [];

    /// The system's UI language when the file has it, else English.
    public static string Language { get; private set; } =
        Texts.ContainsKey(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : "en";

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language);

    /// The text in the current language, else the English one, else the key itself.
    public static string L(string key, params object[] args)
    {
        var text = Texts.GetValueOrDefault(Language)?.GetValueOrDefault(key)
            ?? Texts.GetValueOrDefault("en")?.GetValueOrDefault(key) ?? key;
        return args.Length == 0 ? text : string.Format(Culture, text, args);
    }

    /// The `key_one` text for a count of 1, else `key_other`, filled with the count.
    public static string P(string key, int count) => L(key + (count == 1 ? "_one" : "_other"), count);

    /// Switches to the language when the file has it; keeps the current one otherwise.
    public static void Use(string language)
    {
        if (Texts.ContainsKey(language)) Language = language;
    }
}
