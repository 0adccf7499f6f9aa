/*
 * Drives EmailVerificationAttempt through sign-up against the StandIn service. A captcha result is
 * read, the send begins, the service's challenge is received, and then a code is confirmed. The
 * code comes from the service's CodeFor instead of a mailbox. Each service call sits between a
 * TryBegin step on the attempt and its EndOperation.
 */
using LordaRo.AppModel;
using LordaRo.Control;

namespace LordaRo.Tests;

/// <summary>
/// The path the registration window rests on: the attempt's steps with the stand-in service's
/// registration calls, the code read from the stand-in in place of the e-mail.
/// </summary>
public class RegistrationTests
{
    private const string CaptchaPage = "https://captcha.vendor.example/index.html";
    private const string Email = "ann@example.org";
    private static readonly SecretString Password = new("ann-password");

    private static async Task<EmailVerificationAttempt> ChallengedAsync(StandIn stand)
    {
        var attempt = new EmailVerificationAttempt(new RegistrationCooldown());
        // The registration config must carry a site key.
        Assert.NotNull((await stand.Client.RegistrationConfigAsync()).SiteKey);
        // The captcha token here is 32 characters, above the 20-character length that RuleTests
        // accepts.
        Assert.True(attempt.ReadCaptcha(CaptchaPage, "{\"kind\":\"token\",\"token\":\"" + new string('c', 32) + "\"}", out _));
        Assert.True(attempt.TryBeginSend(out var captcha));
        attempt.ReceiveChallenge(await stand.Client.StartEmailVerificationAsync(
            new StartEmailVerificationParams("register", Email, "ann", Password, captcha, "en")));
        // Ending the send operation leaves the attempt waiting for a code.
        attempt.EndOperation();
        Assert.Equal(EmailVerificationStep.Confirmation, attempt.Step);
        return attempt;
    }

    private static async Task ConfirmAsync(StandIn stand, EmailVerificationAttempt attempt, string code)
    {
        Assert.True(attempt.TryBeginConfirm(out var challenge));
        try
        {
            attempt.ReceiveConfirmation(await stand.Client.ConfirmEmailVerificationAsync(
                new ConfirmEmailVerificationParams(challenge, new SecretString(code), Password)));
        }
        finally
        {
            // EndOperation runs in finally, so a refused code still closes the operation and the
            // attempt stays usable.
            attempt.EndOperation();
        }
    }

    [Fact]
    public async Task FromCaptchaToVerified()
    {
        await using var stand = StandIn.Start();
        var attempt = await ChallengedAsync(stand);
        await ConfirmAsync(stand, attempt, stand.Service.CodeFor(Email)!);
        Assert.Equal((EmailVerificationStep.Complete, true), (attempt.Step, attempt.Verified));
        Assert.NotNull(await stand.Client.LoginAsync("ann", Password));
    }

    [Fact]
    public async Task AWrongCodeLeavesTheAttemptAbleToConfirmAgain()
    {
        await using var stand = StandIn.Start();
        var attempt = await ChallengedAsync(stand);
        var code = stand.Service.CodeFor(Email)!;
        // Picks a six-digit code that always differs from the real one.
        var wrong = await Assert.ThrowsAsync<ControlException>(() => ConfirmAsync(stand, attempt, code == "000000" ? "000001" : "000000"));
        Assert.Equal(ResponseCode.VerificationInvalid, wrong.ServerCode);
        Assert.True(attempt.CanConfirm);
        await ConfirmAsync(stand, attempt, code);
        Assert.True(attempt.Verified);
    }
}
