// Registration-surface pure rules: the client checks these shapes before sending, and the codec
// checks them again on decode. A rule given schemaOnly passes, as the codec's other semantic
// rules do in their schema-only pass.
namespace LordaRo.Control;

public static class RegistrationRules
{
    // A lowercase hex UUID: 8-4-4-4-12.
    public static bool IsSiteKey(string? text)
    {
        if (text is not { Length: 36 })
        {
            return false;
        }
        for (var i = 0; i < text.Length; i++)
        {
            var dash = i is 8 or 13 or 18 or 23;
            if (dash ? text[i] != '-' : !IsLowerHexDigit(text[i]))
            {
                return false;
            }
        }
        return true;
    }

    // 32 lowercase hex characters.
    public static bool IsChallenge(string? text) =>
        text is { Length: 32 } && text.All(IsLowerHexDigit);

    // Exactly six ASCII digits.
    public static bool IsCode(string? text) =>
        text is { Length: 6 } && text.All(char.IsAsciiDigit);

    // 8 to 128 characters, none of them a control character.
    public static bool Password(string? text, bool schemaOnly) =>
        schemaOnly || (text is { Length: >= 8 and <= 128 } && !text.Any(char.IsControl));

    // 20 to 8192 characters of ASCII letters, digits, '-', '_' and '.'.
    public static bool IsCaptchaToken(string? text) =>
        text is { Length: >= 20 and <= 8192 } &&
        text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');

    /// <summary>
    /// purpose "register" asks for a new account, "verify" for an existing account's e-mail.
    /// </summary>
    public static bool Register(string purpose, string email, string username, string password,
        string captcha, bool schemaOnly)
    {
        if (schemaOnly)
        {
            return true;
        }
        return purpose is "register" or "verify" && IsEmail(email) &&
            ControlProtocol2.ControlCodec.IsSafeText(username, 256) &&
            Password(password, false) && IsCaptchaToken(captcha);
    }

    // 3 to 254 characters, exactly one '@' with text on both sides, no white space or control.
    private static bool IsEmail(string email)
    {
        var at = email.IndexOf('@');
        return email.Length is >= 3 and <= 254 && at > 0 && at == email.LastIndexOf('@') &&
            at < email.Length - 1 && !email.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
    }

    private static bool IsLowerHexDigit(char c) => c is (>= '0' and <= '9') or (>= 'a' and <= 'f');
}
