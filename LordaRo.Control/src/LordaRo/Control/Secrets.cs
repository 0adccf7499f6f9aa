using ControlProtocol2;

namespace LordaRo.Control;

/// <summary>
/// Text that must never reach a log: only <see cref="Reveal"/> gives it back.
/// </summary>
public sealed class SecretString
{
    private readonly string text;

    public SecretString(string text) => this.text = text ?? "";

    public bool IsEmpty => text.Length == 0;

    public string Reveal() => text;

    public override string ToString() => Labels.Placeholder;
}

/// <summary>
/// An opaque account token (also a registration challenge id): 32 to 512 characters of ASCII
/// letters, digits, '-', '_' and '.'.
/// </summary>
public sealed class AccountToken
{
    private readonly string text;

    private AccountToken(string text) => this.text = text;

    public static bool IsShape(string? text)
    {
        if (text is not { Length: >= 32 and <= 512 })
        {
            return false;
        }
        foreach (var c in text)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            {
                return false;
            }
        }
        return true;
    }

    public static bool TryCreate(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out AccountToken? token)
    {
        token = IsShape(text) ? new AccountToken(text!) : null;
        return token is not null;
    }

    public string Reveal() => text;

    public override string ToString() => Labels.Placeholder;
}
