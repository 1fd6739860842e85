/*
 * Per-language text and the ingredient and step records built on it; For tries the language, then
 * "en", then returns an empty string.
 */
using System.Collections.Generic;

namespace ZaldaDex.Cookbook.Data;

public sealed class Texts : Dictionary<string, string> {
    public string For(string language) => TryGetValue(language, out var value) ? value : TryGetValue("en", out var fallback) ? fallback : "";
}

public sealed record Ingredient(Texts Name, double? Qty, string Unit, string Scaling);

public sealed record Step(Texts Text, int? TimerSec, string Stage);
