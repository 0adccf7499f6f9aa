/*
 * Picks a UI language, applies it as the process culture, and serves localized strings from JSON
 * resources embedded in the assembly. Resources loads each file and caches it under a lock. T and
 * F read the current Locale, and lookups fall back to English and then to the key itself.
 */
using System.Globalization;
using System.Text.Json;

namespace LordaRo.AppModel;

public static class L10n
{
    public static IReadOnlyList<string> Supported { get; } =
        ["en", "ja", "ko", "zh-TW", "zh-CN", "vi"];
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Loaded =
        new(StringComparer.Ordinal);
    public static string Locale { get; private set; } = "en";
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en");

    /// <summary>
    /// A blank or system preference defers to systemLanguage. Examples: zh_Hant_TW becomes
    /// zh-hant-tw and then zh-TW; zh-HK gives zh-TW; plain zh gives zh-CN; en-US gives en; fr-FR or
    /// an empty name gives en.
    /// </summary>
    public static string Resolve(string preference, string systemLanguage)
    {
        var value = string.IsNullOrWhiteSpace(preference) || preference == "system"
            ? systemLanguage : preference;
        var parts = value.Replace('_', '-').ToLowerInvariant().Split('-');
        return parts[0] switch
        {
            "zh" when parts.Contains("hans") => "zh-CN",
            "zh" when parts.Contains("hant") || parts.Any(part => part is "tw" or "hk" or "mo") => "zh-TW",
            "zh" => "zh-CN",
            "en" or "ja" or "ko" or "vi" => parts[0],
            _ => "en"
        };
    }
    public static void Initialize(string preference, string? systemLanguage = null)
    {
        Locale = Resolve(preference, systemLanguage ?? CultureInfo.CurrentUICulture.Name);
        Culture = CultureInfo.GetCultureInfo(Locale);
        // Sets both cultures for the current thread and the defaults for threads that set none, so
        // number and date formatting follow the UI language as well.
        CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.DefaultThreadCurrentCulture = Culture;
    }
    public static string T(string key) => Text(Locale, key);
    public static string F(string key, params object[] arguments) =>
        string.Format(Culture, T(key), arguments);

    public static string Text(string locale, string key) =>
        Resources(locale).TryGetValue(key, out var value) ? value
            : Resources("en").TryGetValue(key, out var fallback) ? fallback : key;
    /// <summary>
    /// An unsupported locale name loads the English file. A missing resource, or JSON that is the
    /// literal null, throws InvalidOperationException.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Resources(string locale)
    {
        lock (Loaded)
        {
            if (Loaded.TryGetValue(locale, out var cached)) return cached;
            if (!Supported.Contains(locale)) locale = "en";
            using var stream = typeof(L10n).Assembly
                .GetManifestResourceStream($"LordaRo.Strings.{locale}.json")
                ?? throw new InvalidOperationException($"Missing UI language resource: {locale}");
            return Loaded[locale] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
                ?? throw new InvalidOperationException($"Invalid UI language resource: {locale}");
        }
    }
}
