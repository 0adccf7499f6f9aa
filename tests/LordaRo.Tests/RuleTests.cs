/*
 * Checks the input shape rules for accounts, registration, tokens, secrets and client events,
 * mostly by pairing an accepted value with a refused one. The rule classes carry a Control. prefix
 * because the two test methods share their names, and a bare name would resolve to the method.
 */
using ControlProtocol2;
using LordaRo.Control;

namespace LordaRo.Tests;

public class RuleTests
{
    [Fact]
    public void AccountRules()
    {
        Assert.True(Control.AccountRules.IsLocale("zh-TW"));
        // A trailing single-letter subtag and an all-capitals language tag are both refused.
        Assert.False(Control.AccountRules.IsLocale("en-Latn-US-x"));
        Assert.False(Control.AccountRules.IsLocale("EN"));
        Assert.True(Control.AccountRules.IsTicketUrl("https://account.example/pay/t1"));
        // Plain http is refused, and so is a space in the path.
        Assert.False(Control.AccountRules.IsTicketUrl("http://account.example/pay"));
        Assert.False(Control.AccountRules.IsTicketUrl("https://account.example/a b"));
        Assert.True(Control.AccountRules.IsUidLast4("0042"));
        // Exactly four digits are required, so five fail.
        Assert.False(Control.AccountRules.IsUidLast4("12345"));
    }

    [Fact]
    public void RegistrationRules()
    {
        Assert.True(Control.RegistrationRules.IsSiteKey("0a1b2c3d-0000-4000-8000-00000000abcd"));
        // Only lowercase hex is accepted, so the same key in capitals fails.
        Assert.False(Control.RegistrationRules.IsSiteKey("0A1B2C3D-0000-4000-8000-00000000ABCD"));
        Assert.True(Control.RegistrationRules.IsChallenge(new string('a', 32)));
        // The letter g isn't a hex digit, so 32 of them fail.
        Assert.False(Control.RegistrationRules.IsChallenge(new string('g', 32)));
        Assert.True(Control.RegistrationRules.IsCode("012345"));
        Assert.False(Control.RegistrationRules.IsCode("01234"));
        // Short passwords and passwords containing a tab are refused. Setting the second argument
        // to true lets short pass.
        Assert.False(Control.RegistrationRules.Password("short", false));
        Assert.False(Control.RegistrationRules.Password("pass\tword", false));
        Assert.True(Control.RegistrationRules.Password("short", true));
        Assert.False(Control.RegistrationRules.IsCaptchaToken(new string('c', 19)));

        var captcha = new string('c', 20);
        // Both verify and register pass with every field filled. Delete fails with those fields,
        // but it passes with every field empty when the last flag is set.
        Assert.True(Control.RegistrationRules.Register("verify", "ann@example.org", "ann", "password1", captcha, false));
        Assert.False(Control.RegistrationRules.Register("delete", "ann@example.org", "ann", "password1", captcha, false));
        Assert.False(Control.RegistrationRules.Register("register", "ann@@example.org", "ann", "password1", captcha, false));
        Assert.False(Control.RegistrationRules.Register("register", "ann@example.org", "", "password1", captcha, false));
        Assert.True(Control.RegistrationRules.Register("delete", "", "", "", "", true));
    }

    [Fact]
    public void TokensAndSecretsKeepTheirShapeAndStayOutOfText()
    {
        Assert.True(AccountToken.TryCreate(new string('t', 32), out var token));
        // A 32-character token is accepted but prints as Labels.Placeholder, and a SecretString
        // prints the same way.
        Assert.Equal(Labels.Placeholder, token.ToString());
        Assert.False(AccountToken.TryCreate(new string('t', 31), out _));
        // The slash makes the 32-character value the wrong shape.
        Assert.False(AccountToken.IsShape(new string('t', 31) + "/"));
        Assert.Equal(Labels.Placeholder, new SecretString("hunter22").ToString());
    }

    [Fact]
    public void ClientEventFieldsAreChecked()
    {
        Assert.True(ClientEvents.IsValidFieldValue("where", "login"));
        Assert.False(ClientEvents.IsValidFieldValue("where", "Login"));
        // A client_version may contain plus and hyphen, but not a path-like value.
        Assert.True(ClientEvents.IsValidFieldValue("client_version", "1.1.0+dev-a1b2c3d"));
        Assert.False(ClientEvents.IsValidFieldValue("client_version", "C:/1.0"));
        Assert.True(ClientEvents.IsValidFieldValue("exception_type", "List`1"));
        // An uppercase stack_hash is refused, and so is a bare number as os_build.
        Assert.False(ClientEvents.IsValidFieldValue("stack_hash", "0123456789ABCDEF"));
        Assert.False(ClientEvents.IsValidFieldValue("os_build", "19045"));
    }
}
