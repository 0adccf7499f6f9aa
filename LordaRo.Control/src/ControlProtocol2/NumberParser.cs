/*
 * Converts number text to integers using the invariant culture. The two TryParse wrappers accept
 * only plain integer text: one unsigned with an upper bound, one signed. TryParseBigInteger also
 * reads decimal and exponent notation and succeeds only when the value is whole.
 */
using System.Globalization;
using System.Numerics;

namespace ControlProtocol2;

internal static class NumberParser
{
    /// <summary>
    /// True when the text has no decimal point or exponent marker, so "2.0" or "1e3" fail the
    /// integer wrappers.
    /// </summary>
    internal static bool IsPlainInteger(string text) => text.IndexOfAny(new char[] { '.', 'e', 'E' }) < 0;

    internal static bool TryParseUInt64Bounded(string text, ulong max, out ulong value)
    {
        value = 0;
        if (text.Length <= 0 || text[0] == '-' || !IsPlainInteger(text)) return false;
        // NumberStyles.None allows digits only, so signs and spaces fail.
        return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value <= max;
    }

    internal static bool TryParseInt64(string text, out long value)
    {
        value = 0;
        return IsPlainInteger(text) && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
    }

    private static readonly BigInteger OverflowValue = BigInteger.Pow(10, 21);

    internal static bool TryParseBigInteger(string text, out BigInteger value)
    {
        value = BigInteger.Zero;
        int pos = 0;
        bool negative = text.StartsWith('-');
        if (negative) pos++;

        int start = pos;
        while (pos < text.Length && char.IsAsciiDigit(text[pos])) pos++;
        string intDigits = text.Substring(start, pos - start);

        string fracDigits = "";
        if (pos < text.Length && text[pos] == '.')
        {
            start = ++pos;
            while (pos < text.Length && char.IsAsciiDigit(text[pos])) pos++;
            fracDigits = text.Substring(start, pos - start);
        }

        long exponent = 0;
        if (pos < text.Length && (text[pos] == 'E' || text[pos] == 'e'))
        {
            pos++;
            bool expNegative = false;
            if (pos < text.Length && (text[pos] == '+' || text[pos] == '-')) expNegative = text[pos++] == '-';
            while (pos < text.Length && char.IsAsciiDigit(text[pos]))
            {
                // Digits stop accumulating once the exponent reaches a million, so the long never
                // overflows yet still far exceeds the 20-digit limit.
                if (exponent < 1_000_000) exponent = exponent * 10 + (text[pos] - '0');
                pos++;
            }
            if (expNegative) exponent = -exponent;
        }

        string digits = (intDigits + fracDigits).TrimStart('0');
        if (digits.Length == 0) return true;
        string trimmed = digits.TrimEnd('0');
        // Trailing zeros move into the power of ten. For "1.50e2" the digits are 150, trimmed is
        // 15 and the scale is 2-2+1=1, giving 150. A negative scale means a fraction, which fails.
        long scale = exponent - fracDigits.Length + (digits.Length - trimmed.Length);
        if (scale < 0) return false;
        // A result longer than 20 digits is clamped to 10^21 instead of being built.
        value = trimmed.Length + scale > 20
            ? OverflowValue
            : BigInteger.Parse(trimmed, CultureInfo.InvariantCulture) * BigInteger.Pow(10, (int)scale);
        if (negative) value = -value;
        return true;
    }
}
