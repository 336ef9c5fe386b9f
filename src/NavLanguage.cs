using Dratarel.SNav.Native;

namespace Dratarel.SNav;

/// <summary>Normalises locale tags and asks the native core for its reply language.</summary>
public static class NavLanguage
{
    /// <summary>Languages used when a host has no better supported-language catalog.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        "en-US",
        "zh-CN",
        "zh-TW",
        "de-DE",
        "es-ES",
        "fr-FR",
        "it-IT",
        "nl-NL",
        "pt-PT",
        "sr-Latn",
        "hu-HU",
        "pl-PL",
        "sk-SK",
        "cs-CZ",
    ];

    /// <summary>Maps a locale tag to the native language set; unknown languages become <c>en-US</c>.</summary>
    public static string For(string? localeTag)
    {
        // Underscores become hyphens and subtags are lowercased, so "pt_BR" and "PT-br" both split
        // to ["pt", "br"].
        var parts = (localeTag ?? "")
            .Replace('_', '-')
            .Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.ToLowerInvariant())
            .ToArray();
        // Null, empty, or separators only ("--") leave no parts and fall back to en-US.
        if (parts.Length == 0)
            return "en-US";
        var lang = parts[0];
        if (lang == "zh")
        {
            // Any later Traditional subtag picks zh-TW: "zh-Hant-CN" and "zh_HK" give zh-TW, while
            // "zh-SG" gives zh-CN.
            var traditional = parts.Skip(1).Any(p =>
                p is "hant" or "tw" or "hk" or "mo");
            return traditional ? "zh-TW" : "zh-CN";
        }
        if (lang == "sr") // shipped as Latin sr-Latn; Cyrillic folds by the same rule
            return "sr-Latn";
        // Only the primary language is compared and the first entry of All wins, so "de-AT" gives
        // de-DE and "pt-BR" gives pt-PT.
        foreach (var candidate in All)
            if (candidate.Split('-')[0].ToLowerInvariant() == lang)
                return candidate;
        return "en-US";
    }

    /// <summary>Uses the compiled native catalog for exact canonical tags.</summary>
    public static string ForCore(string? localeTag) =>
        SnavNative.LanguageFor(localeTag ?? "");

    /// <summary>Maps the platform UI culture with <see cref="For(string?)"/>.</summary>
    public static string ForCurrentCulture() =>
        For(System.Globalization.CultureInfo.CurrentUICulture.Name);

    /// <summary>The packaged native core's version.</summary>
    public static string CoreVersion => SnavNative.Version();
}
