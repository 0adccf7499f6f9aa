/*
 * Defines catalog records for games and their regions, checks raw catalog ids and text, and turns
 * catalog ids and source strings into localized display text. The records derive availability
 * flags from their own fields. CatalogText looks up keys through L10n and falls back to the given
 * source string. Route splits a short trailing number off a route label, matches the rest to a
 * known route, and puts the number back after the localized name.
 */
using System;
using System.Collections.Generic;
using LordaRo.Control;

namespace LordaRo.AppModel;

public sealed record CatalogRegion(string Id, string Label, string Availability)
{
    /// <summary>
    /// Any availability value other than these two is not selectable.
    /// </summary>
    public bool Selectable => Availability is "unverified" or "publisher_listed";
}

public sealed record CatalogGame(
    string Id,
    string DisplayName,
    bool IsTitle,
    string SupportStatus,
    bool AccelerationEnabled,
    IReadOnlyList<CatalogRegion> Regions)
{
    /// <summary>
    /// A game needs acceleration enabled and must be a title or use the shared route.
    /// </summary>
    public bool Available => AccelerationEnabled && (IsTitle || SupportStatus == "shared_route");
    public string SupportCaption => Available ? L10n.T("s0221") : L10n.T("s0222");
}

internal static class CatalogInput
{
    internal static bool IsValidId(string value)
    {
        // Null, empty and over-64-character ids fail; only ASCII letters, digits, '-', '.' and '_'
        // pass.
        if (value is null || value.Length is > 64 or 0)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'))
            {
                return false;
            }
        }

        return true;
    }

    internal static bool IsValidText(string value)
    {
        if (value.Length == 0)
        {
            return false;
        }

        int byteCount;
        try
        {
            // With throwOnInvalidBytes set, a lone surrogate throws here, so malformed UTF-16 is
            // rejected.
            byteCount = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetByteCount(value);
        }
        catch (System.Text.EncoderFallbackException)
        {
            return false;
        }

        // The limit counts UTF-8 bytes: 86 CJK characters at 3 bytes each make 258 and fail.
        if (byteCount > 256)
        {
            return false;
        }

        foreach (var rune in value.EnumerateRunes())
        {
            // The replacement character and control or format runes are refused.
            if (rune.Value == 0xFFFD || System.Text.Rune.GetUnicodeCategory(rune) is
                System.Globalization.UnicodeCategory.Control or
                System.Globalization.UnicodeCategory.Format)
            {
                return false;
            }
        }

        return true;
    }
}

public static class CatalogText
{
    /// <summary>
    /// Lookups ignore case, and several spellings share one route code.
    /// </summary>
    private static readonly Dictionary<string, string> RouteIdentities = new(StringComparer.OrdinalIgnoreCase)
    {
        ["香港"] = "hk", ["Hong Kong"] = "hk",
        ["东京"] = "tyo", ["東京"] = "tyo", ["Tokyo"] = "tyo",
        ["美西"] = "usw", ["US West"] = "usw",
        ["新加坡"] = "sg", ["Singapore"] = "sg",
        ["首尔"] = "kr", ["首爾"] = "kr", ["Seoul"] = "kr",
        ["美国"] = "us", ["美國"] = "us", ["United States"] = "us",
        ["日本"] = "tyo", ["Japan"] = "tyo",
    };

    public static string Game(string id, string source) => Localize("game." + id, source);

    public static string Region(string id, string source) => Localize("region." + id, source);

    public static string? RegionHintKey(string regionId) => regionId switch
    {
        "us" => "s0560",
        "shared" => "s0561",
        _ => null,
    };

    public static string Route(string id, string source, string? locale = null)
    {
        var value = source.Trim();
        var suffixStart = value.Length;
        // Trace: "Tokyo-02" gives suffix "02" and routeOnly "Tokyo", then "tyo"; four or more
        // digits stay part of the name.
        while (suffixStart > 0 && char.IsAsciiDigit(value[suffixStart - 1]))
        {
            suffixStart--;
        }

        var numericSuffix = suffixStart < value.Length && value.Length - suffixStart <= 3
            ? value[suffixStart..]
            : "";
        var routeOnly = numericSuffix.Length > 0
            ? value[..suffixStart].TrimEnd(' ', '-', '_', '.')
            : value;
        if (!RouteIdentities.TryGetValue(routeOnly, out var identity))
        {
            // Unknown labels come back unchanged unless source equals id, in which case it is
            // tried as a short code.
            if (!string.Equals(source, id, StringComparison.OrdinalIgnoreCase))
            {
                return source;
            }

            identity = routeOnly.ToLowerInvariant() switch
            {
                "hk" => "hk",
                "jp" or "tyo" => "tyo",
                "usw" => "usw",
                "sg" => "sg",
                "kr" => "kr",
                "us" => "us",
                _ => null,
            };
            if (identity is null)
            {
                return source;
            }
        }

        var name = L10n.Text(locale ?? L10n.Locale, "route." + identity);
        return numericSuffix.Length == 0 ? name : name + " " + numericSuffix;
    }

    private static string Localize(string key, string fallback)
    {
        // Only the English table decides whether the key exists.
        return L10n.Resources("en").ContainsKey(key) ? L10n.T(key) : fallback;
    }
}
