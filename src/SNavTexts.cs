using System.Globalization;
using System.Resources;

namespace Dratarel.SNav;

/// <summary>
/// The navigation texts, translated into
/// the nav language: an announcement and a label say the same thing wherever they are spoken.
/// </summary>
public sealed class SNavTexts
{
    /// <summary>
    /// All instances share one resource set, and each lookup passes that instance's culture.
    /// </summary>
    private static readonly ResourceManager Resources = new("Dratarel.SNav.Resources.Strings", typeof(SNavTexts).Assembly);

    /// <summary>The culture the texts are in.</summary>
    public CultureInfo Culture { get; }

    private SNavTexts(CultureInfo culture) => Culture = culture;

    /// <summary>The texts for nav's language.</summary>
    public static SNavTexts For(string? navLanguage) => new(CultureFor(navLanguage));

    /// <summary>Read the texts from the current culture.</summary>
    public static SNavTexts ForCurrentCulture() => For(CultureInfo.CurrentUICulture.Name);

    internal static CultureInfo CultureFor(string? navLanguage)
    {
        // Tags such as "pt_BR" become "pt-br", so the prefix checks below see one form.
        var tag = (navLanguage ?? "").Replace('_', '-').ToLowerInvariant();
        // Every Portuguese tag, pt-BR included, maps to pt-PT, and every Serbian tag maps to
        // sr-Latn. Other tags keep only the language, so "de-AT" gives "de".
        string name;
        // Chinese picks a script: Traditional for a hant script or a tw, hk or mo region,
        // otherwise Simplified. So "zh_TW" gives zh-Hant and "zh-CN" gives zh-Hans.
        if (tag.StartsWith("zh", StringComparison.Ordinal))
            name = tag.Contains("hant") || tag.EndsWith("-tw", StringComparison.Ordinal) || tag.EndsWith("-hk", StringComparison.Ordinal) || tag.EndsWith("-mo", StringComparison.Ordinal) ? "zh-Hant" : "zh-Hans";
        else if (tag.StartsWith("pt", StringComparison.Ordinal)) name = "pt-PT";
        else if (tag.StartsWith("sr", StringComparison.Ordinal)) name = "sr-Latn";
        else name = tag.Split('-')[0];
        // A null or empty language, or a name the platform rejects, falls back to English.
        try { return CultureInfo.GetCultureInfo(name.Length == 0 ? "en" : name); }
        catch (CultureNotFoundException) { return CultureInfo.GetCultureInfo("en"); }
    }

    /// <summary>
    /// A key with no text comes back as the key itself, so a label is never null.
    /// </summary>
    private string T(string key) => Resources.GetString(key, Culture) ?? key;
    /// <summary>
    /// Arguments are formatted with Culture, so numbers inside the text use the language's
    /// separators.
    /// </summary>
    private string F(string key, params object[] args) => string.Format(Culture, T(key), args);

    /// <summary>Nav is calculating.</summary>
    public string Loading => T("Loading");
    /// <summary>The route had to change.</summary>
    public string Rerouting => T("Rerouting");
    /// <summary>Nav could not start or hit a problem.</summary>
    public string Failed => T("Failed");
    public string Arriving => T("Arriving");
    public string AllStopsReached => T("AllStopsReached");
    public string EndOfRun => T("EndOfRun");
    public string Take => T("Take");
    public string Keep => T("Keep");
    public string Mute => T("Mute");
    public string Unmute => T("Unmute");
    public string Exit => T("Exit");
    /// <summary>Step back.</summary>
    public string GoBack => T("GoBack");
    public string Complete => T("Complete");
    public string SkipStop => T("SkipStop");
    /// <summary>Alias kept for apps and tests.</summary>
    public string Done => Complete;
    /// <summary>Alias kept for apps and tests.</summary>
    public string Skip => SkipStop;

    public string Expand => T("Expand");
    public string Collapse => T("Collapse");
    /// <summary>Nav has no connection.</summary>
    public string Offline => T("Offline");
    public string ReturnToRoute => T("ReturnToRoute");
    public string SpeedLimit => T("SpeedLimit");
    public string SpeedLimitSign => T("SpeedLimitSign");
    public string FreeDrive => T("FreeDrive");
    public string Avoid(NavAvoid a) => T(a switch
    {
        NavAvoid.Tolls => "AvoidTolls",
        NavAvoid.Highways => "AvoidHighways",
        NavAvoid.Ferries => "AvoidFerries",
        _ => "AvoidUnpaved"
    });
    /// <summary>
    /// Zero counts as slower. A faster alternative passes the positive minutes, so -5 formats
    /// AlternativeFaster with 5.
    /// </summary>
    public string AlternativeDelta(int minutes) =>
        minutes >= 0 ? F("AlternativeSlower", minutes) : F("AlternativeFaster", -minutes);
    public string StopNumber(long number) => F("StopNumber", number);
    public string ApproachingStop(string stop) => F("ApproachingStop", stop);
    public string ArrivedAtStop(string stop) => F("ArrivedAtStop", stop);
    public string LeftUnfinished(string stop) => F("LeftUnfinished", stop);
    public string Orders(int count) => F("Orders", count);
    public string StopsLeft(int count) => F("StopsLeft", count);
    public string FasterRoute(TimeSpan saves) => F("FasterRoute", Duration(saves));
    /// <summary>A distance a voice can say, in <paramref name="miles" /> or metric units.</summary>
    public string Distance(double metres, bool miles)
    {
        if (miles)
        {
            // Below 0.1 mi the distance is given in feet rounded to 50, so 100 m is 328 ft and is
            // shown as 350. Under 10 mi one decimal is kept.
            var mi = metres / 1609.344;
            return mi < 0.1 ? F("Feet", (Math.Round(metres * 3.28084 / 50) * 50).ToString("0", Culture))
                : F("Miles", mi.ToString(mi < 10 ? "0.0" : "0", Culture));
        }
        // Under 1000 m the distance is rounded to 10, so 347 m says 350. Under 10 km one decimal
        // is kept, so 2345 m says 2.3.
        return metres < 1000 ? F("Metres", (Math.Round(metres / 10) * 10).ToString("0", Culture))
            : F("Kilometres", (metres / 1000).ToString(metres < 10000 ? "0.0" : "0", Culture));
    }
    public string Duration(TimeSpan d)
    {
        // Minutes are rounded before splitting into hours, so 59.6 minutes reads as 1 hour 0
        // minutes and 135 minutes as 2 and 15.
        var totalMinutes = (int)Math.Round(d.TotalMinutes);
        return totalMinutes < 60 ? F("Minutes", totalMinutes) : F("HoursMinutes", totalMinutes / 60, totalMinutes % 60);
    }
    /// <summary>The arrival time a board shows.</summary>
    public string Clock(DateTime t) => t.ToString("t", Culture);
}
