// Account-surface pure rules: the client checks these shapes before sending.
using System;

namespace LordaRo.Control;

public static class AccountRules
{
    // BCP47-like: ^[a-z]{2,3}(-[A-Za-z0-9]{2,8}){0,2}$, at most 32 chars.
    public static bool IsLocale(string? text)
    {
        if (text == null || text.Length > 32)
        {
            return false;
        }
        // An empty, leading, trailing or doubled dash leaves an empty part, which fails the length
        // checks; "" splits to one empty part and fails too.
        var parts = text.Split('-');
        // At most a language part and two subtags, so "en-Latn-US-x" is rejected.
        if (parts.Length > 3 || parts[0].Length is < 2 or > 3)
        {
            return false;
        }
        foreach (var c in parts[0])
        {
            if (c is < 'a' or > 'z')
            {
                return false;
            }
        }
        for (var i = 1; i < parts.Length; i++)
        {
            if (parts[i].Length is < 2 or > 8)
            {
                return false;
            }
            foreach (var c in parts[i])
            {
                if (!char.IsAsciiLetterOrDigit(c))
                {
                    return false;
                }
            }
        }
        return true;
    }

    // A ticket URL the client will navigate: https, at most 2048 chars, and no
    // whitespace, control characters, or quote/angle/backslash/backtick chars
    // anywhere in it.
    public static bool IsTicketUrl(string? text)
    {
        if (text == null || text.Length > 2048 || text.Length <= "https://".Length
            || !text.StartsWith("https://", StringComparison.Ordinal))
        {
            return false;
        }
        foreach (var c in text)
        {
            // Only printable ASCII from '!' to '~' passes, so spaces, tabs, controls and every
            // non-ASCII character fail.
            if (c is '"' or '<' or '>' or '`' or '\\' || c <= ' ' || c > '~')
            {
                return false;
            }
        }
        return true;
    }

    // One to four ASCII digits.
    public static bool IsUidLast4(string? text)
    {
        // Null, empty or more than four characters fail.
        if (text is not { Length: >= 1 and <= 4 })
        {
            return false;
        }
        foreach (var c in text)
        {
            // Only '0' to '9'; other Unicode digits fail.
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }
        return true;
    }
}
