using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torritia;

/// <summary>
/// The interface's words, and the rule for choosing a language. Every language other
/// than English is an embedded resource, i18n/&lt;code&gt;.json, keyed by the English string.
/// </summary>
public static class Lang
{
    public const string Source = "en";
    public const string System = "system";
    public const string Default = "en";
    public static string Code => current.Code;

    /// <summary>What one language stands for: the key is the English string itself.</summary>
    sealed record Catalog(string Code, IReadOnlyDictionary<string, string> Words);

    const string Prefix = "i18n/";
    static readonly Catalog English = new(Source, new Dictionary<string, string>());
    static volatile Catalog current = English;
    // The shipped catalogs are resources, so the codes are not a list anyone keeps:
    // whichever languages this build carries, in ordinal order, sit after English.
    static readonly Lazy<IReadOnlyList<string>> carried = new(() => typeof(Lang).Assembly
        .GetManifestResourceNames()
        .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)
            && n.EndsWith(".json", StringComparison.Ordinal))
        .Select(n => n[Prefix.Length..^".json".Length])
        .OrderBy(c => c, StringComparer.Ordinal)
        .ToList());
    static readonly Dictionary<string, Catalog> loaded = new(StringComparer.Ordinal);

    /// <summary>The catalogs this build carries, English first.</summary>
    public static IReadOnlyList<string> Codes => new[] { Source }.Concat(carried.Value).ToList();
    public static IReadOnlyDictionary<string, string> Words => current.Words;

    /// <summary>English when a word has no catalog — the untranslated fallback, and the
    /// only behavior until <see cref="Use"/> has been called.</summary>
    public static string T(string english) => current.Words.TryGetValue(english, out var word) ? word : english;

    /// <summary>Numbered slots (`{0}`, `{1}`) filled into the translated word.</summary>
    public static string T(string english, params object?[] slots) => Fill(T(english), slots);

    public static string Fill(string s, params object?[] slots)
        => Regex.Replace(s, @"\{(\d+)\}",
            m => int.TryParse(m.Groups[1].Value, out var i) && i < slots.Length
                ? (slots[i]?.ToString() ?? "") : m.Value);

    /// <summary>Switches to the given language; false when it is the one already in use.</summary>
    public static bool Use(string code)
    {
        var next = Load(code) ?? English;
        if (next.Code == current.Code) return false;
        current = next;
        return true;
    }

    /// <summary>The catalog for one code, or null when this build doesn't carry it or it
    /// can't be read. Only catalogs that were read are kept.</summary>
    static Catalog? Load(string code)
    {
        if (code == Source) return English;
        lock (loaded)
        {
            if (loaded.TryGetValue(code, out var cached)) return cached;
            if (!carried.Value.Contains(code, StringComparer.Ordinal)) return null;
            using var stream = typeof(Lang).Assembly.GetManifestResourceStream(Prefix + code + ".json");
            if (stream == null) return null;
            try
            {
                var words = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
                    ?? new Dictionary<string, string>();
                return loaded[code] = new Catalog(code, words);
            }
            catch (JsonException) { return null; }
        }
    }

    // MARK: the choice rule

    /// <summary>The stored choice, kept: one that looks like a language tag, else
    /// <see cref="System"/>.</summary>
    public static string Choice(string? told)
    {
        var trimmed = (told ?? "").Trim();
        var n = trimmed.Length;
        return n >= 2 && n <= 35 && Regex.IsMatch(trimmed, @"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$") ? trimmed : System;
    }

    /// <summary>What the choice is followed as: this build's language when the choice
    /// names one, else the nearest match to the Windows language, else English.
    /// English too when there is no choice at all.</summary>
    public static string Resolve(string? choice, string windows)
    {
        if (string.IsNullOrWhiteSpace(choice)) return Default;
        var c = Choice(choice);
        if (c != System)
            if (Codes.FirstOrDefault(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase))
                is { } code)
                return code;
        return Match(windows) ?? Default;
    }

    /// <summary>Matching between a given tag and a catalog code: same primary subtag; a
    /// script on either side must agree when both have one. Null when nothing matches.</summary>
    public static string? Match(string? tag)
    {
        if (Parts(tag) is not (var wp, var ws)) return null;
        foreach (var code in Codes)
            if (Parts(code) is (var cp, var cs) && cp == wp
                && (cs == "" || ws == "" || cs == ws))
                return code;
        return null;
    }

    /// <summary>Primary subtag, lower-cased, plus a four-letter script subtag, title-cased;
    /// Chinese without one is settled as Simplified or Traditional from its region.</summary>
    static (string Primary, string Script)? Parts(string? tag)
    {
        var subtags = (tag ?? "").Trim().Replace('_', '-')
            .Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (subtags.Length == 0 || !subtags[0].All(char.IsAsciiLetter)
            || subtags[0].Length is < 2 or > 3)
            return null;
        var primary = subtags[0].ToLowerInvariant();
        var script = subtags.Skip(1).FirstOrDefault(x => x.Length == 4 && x.All(char.IsAsciiLetter)) ?? "";
        if (script.Length == 0 && primary == "zh")
            script = subtags.Skip(1).Select(x => x.ToUpperInvariant())
                .Any(x => x is "TW" or "HK" or "MO" or "CHT") ? "Hant" : "Hans";
        return (primary, script == "" ? "" : char.ToUpperInvariant(script[0]) + script[1..].ToLowerInvariant());
    }

    /// <summary>The catalog's tag in the form a browser sends as navigator.language, or
    /// null when the choice names no catalog this build carries.</summary>
    public static string? WebLocale(string? choice)
    {
        if (string.IsNullOrWhiteSpace(choice)) return null;
        var code = Codes.FirstOrDefault(x => string.Equals(x, Choice(choice), StringComparison.OrdinalIgnoreCase));
        if (code == null) return null;
        return code switch
        {
            "en" => "en-US",
            "zh-Hans" => "zh-CN",
            "zh-Hant" => "zh-TW",
            "ko" => "ko-KR",
            "ja" => "ja-JP",
            _ => code
        };
    }
}
