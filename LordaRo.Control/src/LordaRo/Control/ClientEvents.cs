using System;
using System.Collections.Generic;
using ControlProtocol2;

namespace LordaRo.Control;

/// <summary>
/// The report_event surface as data: the five names the client may report and, per
/// name, exactly the strings each must carry.
/// </summary>
public static class ClientEvents
{
    public const string AppStart = "app_start";
    public const string AppExit = "app_exit";
    /// <summary>
    /// Field names each event carries are listed in Fields below.
    /// </summary>
    public const string UiLoginResult = "ui_login_result";   // ok, code
    public const string UiError = "ui_error";                // code, where
    public const string ClientCrash = "client_crash";        // exception_type, stack_hash, fatal

    /// <summary>The event names the client may report.</summary>
    public static IReadOnlyList<string> Names { get; } = new ReadOnlyArray<string>(new[]
    {
        AppStart, AppExit, UiLoginResult, UiError, ClientCrash,
    });

    /// <summary>name -> its string fields in canonical order (this order is the JSON key order).</summary>
    public static IReadOnlyDictionary<string, string[]> Fields { get; } = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        [AppStart] = new[] { "client_version", "os_build" },
        [AppExit] = Array.Empty<string>(),
        [UiLoginResult] = new[] { "ok", "code" },
        [UiError] = new[] { "code", "where" },
        [ClientCrash] = new[] { "exception_type", "stack_hash", "fatal" },
    };

    /// <summary>The only values a `where` field may carry.</summary>
    public static IReadOnlyList<string> Wheres { get; } = new ReadOnlyArray<string>(new[] { "login", "library", "start", "stop", "export" });

    /// <summary>
    /// True for "ok" and for "fatal", the two fields read as flags and not as checked strings.
    /// </summary>
    internal static bool IsFlagField(string text) =>
        string.Equals(text, "ok", StringComparison.Ordinal) || string.Equals(text, "fatal", StringComparison.Ordinal);

    internal static bool IsOsBuildField(string text) =>
        string.Equals(text, "os_build", StringComparison.Ordinal);

    /// <summary>
    /// Fields not named here, os_build among them, fail, so their values need their own check.
    /// </summary>
    internal static bool IsValidFieldValue(string field, string text) => field switch
    {
        "client_version" => IsVersion(text),
        "code" => IsCode(text),
        "where" => ControlWire.IndexOf(Wheres, text) >= 0,
        "exception_type" => IsExceptionType(text),
        "stack_hash" => ControlCodec.IsLowerHex(text, 16),
        _ => false,
    };

    // App version incl. channel suffix ("1.1.0+dev-a1b2c3d"): tag chars, no
    // whitespace, drive letters, or slashes.
    public static bool IsVersion(string text)
    {
        // 1 to 64 characters, starting with a letter or digit, so a leading dot, dash or plus
        // fails.
        if (!(text.Length is > 0 and <= 64) || !char.IsAsciiLetterOrDigit(text[0]))
        {
            return false;
        }
        foreach (var c in text)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '+'))
            {
                return false;
            }
        }
        return true;
    }

    // UiErrc wire spelling ("dir_not_found") or an integrity_* class.
    public static bool IsCode(string text)
    {
        // 1 to 64 characters of lowercase letters, digits or underscore; no capitals, dashes or
        // dots.
        if (!(text.Length is > 0 and <= 64))
        {
            return false;
        }
        foreach (var c in text)
        {
            if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c is '_'))
            {
                return false;
            }
        }
        return true;
    }

    public static bool IsExceptionType(string text)
    {
        // 1 to 128 characters, starting with a letter or underscore; dots, plus and backtick allow
        // nested and generic type names such as "List`1".
        if (!(text.Length is > 0 and <= 128) || !(char.IsAsciiLetter(text[0]) || text[0] is '_'))
        {
            return false;
        }
        foreach (var c in text)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '+' or '`'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A build number above 4,294,967,295 fails.
    /// </summary>
    public const ulong MaxOsBuild = uint.MaxValue;
}
