using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratarel.SNav
{
    /// <summary>
    /// One voice this device offers, reduced to the fields every platform can answer.
    /// </summary>
    /// <param name="Id">The platform's own identifier for the voice.</param>
    /// <param name="Name">The voice's display name.</param>
    /// <param name="Language">The language tag as the platform reports it, e.g. "zh-CN", "es_ES", "zh".</param>
    /// <param name="Engine">The synthesizer behind the voice; empty when unknown.</param>
    public sealed record NavVoiceInfo(string Id, string Name, string Language, string Engine = "");

    /// <summary>
    /// The voice-picking rule: language settles it, the voice's quality tier breaks the tie, and a
    /// voice in the wrong language is never chosen.
    /// </summary>
    public static class NavVoicePicker
    {
        /// <summary>
        /// The voice that speaks `navLanguage`, or null when none does.
        ///
        /// Equal scores are ordered by name, ordinally.
        /// </summary>
        public static NavVoiceInfo? Choose(IEnumerable<NavVoiceInfo> voices, string navLanguage)
        {
            ArgumentNullException.ThrowIfNull(voices);
            // Zero-scored voices are dropped, so the result is null rather than a wrong-language
            // voice. The ordinal name tie-break makes the pick independent of the order the
            // platform lists voices in.
            return voices
                .Select(v => (v, w: Score(v, navLanguage)))
                .Where(x => x.w > 0)
                .OrderByDescending(x => x.w)
                .ThenBy(x => x.v.Name, StringComparer.Ordinal)
                .Select(x => x.v)
                .FirstOrDefault();
        }

        /// <summary>
        /// How closely a voice fits a route, 0 when it can't be used at all. Exposed so a settings
        /// screen can rank a list with the same rule the picker uses.
        /// </summary>
        public static int Score(NavVoiceInfo voice, string navLanguage)
        {
            ArgumentNullException.ThrowIfNull(voice);

            // A null route language splits to an empty language, which no voice matches, so every
            // voice scores 0.
            var fit = LanguageFit(voice.Language, navLanguage ?? "");
            if (fit == 0) return 0; // the wrong language is 0, not merely much less

            // Quality markers found in the voice's name or id.
            var labels = $"{voice.Name} {voice.Id}";
            var w = 0;
            // Bonuses total at most 80. So a plain same-language fit of 100 never reaches a bare
            // exact match (180 < 200), while a 140 fit with 60 or more ties or passes it. Matching
            // is a case-insensitive substring search over name and id.
            if (Has(labels, "Neural") || Has(labels, "Natural")) w += 40;
            if (Has(labels, "Online"))                           w += 20;
            if (Has(labels, "Premium") || Has(labels, "Enhanced")) w += 15;
            if (Has(labels, "OneCore") || Has(labels, "MSTTS_V110"))
                w += 5; // Windows's newer speech stack
            if (Has(labels, "Desktop")) w -= 5;             // older desktop voices

            return fit + w;
        }

        /// <summary>
        /// 200 for an exact match, 140 for a closely related region or script, 100 for the same
        /// language otherwise, 0 for a different language.
        /// </summary>
        internal static int LanguageFit(string voiceTag, string navLanguage)
        {
            var (vLang, vSub) = Split(voiceTag);
            var (nLang, nSub) = Split(navLanguage);
            // A voice with no language never matches, even when the route language is empty too.
            if (vLang.Length == 0 || vLang != nLang) return 0;
            if (vSub == nSub) return 200;

            // Taiwan routes take Hong Kong, Macau or Traditional voices; mainland routes take
            // Singapore or Simplified ones; Serbian takes its regional and Latin-script variants.
            if (nLang == "zh" && nSub == "tw" && (vSub == "hk" || vSub == "mo" || vSub == "hant")) return 140;
            if (nLang == "zh" && nSub == "cn" && (vSub == "sg" || vSub == "hans"))                 return 140;
            if (nLang == "sr" && (vSub == "rs" || vSub == "latn" || vSub == "me" || vSub == "ba"))  return 140;
            return 100;
        }

        /// <summary>Splits a tag such as "zh_CN", "zh-Hans-CN" or "en-GB" into its lower-cased language
        /// and its region, falling back to the script when there is no region.</summary>
        private static (string lang, string region) Split(string tag)
        {
            // Underscores become hyphens and case is dropped, so "zh_CN" and "zh-cn" compare
            // equal.
            var parts = (tag ?? "").Replace('_', '-').ToLowerInvariant().Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return ("", "");

            var lang = parts[0];
            // A region is two letters, or three characters starting with a digit; a script is
            // four.
            var region = parts.Skip(1).FirstOrDefault(p => p.Length == 2 || (p.Length == 3 && char.IsDigit(p[0])));
            var script = parts.Skip(1).FirstOrDefault(p => p.Length == 4);

            if (lang == "zh")
                return (lang, region ?? (script == "hant" ? "hant" : script == "hans" ? "hans" : ""));
            // Latin-script Serbian reports "latn" even when a region follows, so "sr-Latn-RS" fits
            // an "sr-Latn" voice exactly.
            if (lang == "sr" && script == "latn")
                return (lang, "latn");
            return (lang, region ?? script ?? "");
        }

        private static bool Has(string s, string word) => s.Contains(word, StringComparison.OrdinalIgnoreCase);
    }
}
