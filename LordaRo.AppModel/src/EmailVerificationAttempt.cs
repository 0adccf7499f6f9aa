/*
 * Tracks one email verification attempt as a small state machine. ReadCaptcha stores a captcha
 * token, and TryBeginSend hands it out and marks a send as running. ReceiveChallenge then stores
 * the server's challenge and resend delay, and TryBeginConfirm and ReceiveConfirmation finish the
 * check. Only one operation runs at a time. The caller must call EndOperation after each send or
 * confirm, whatever the outcome, because neither Receive method clears the operation and both drop
 * results unless the matching operation is still open. Step moves from Identity to Confirmation to
 * Complete, and Close ends the attempt for good.
 */
using System.Text.Json;
using LordaRo.Control;

namespace LordaRo.AppModel;

public enum EmailVerificationStep { Identity, Confirmation, Complete }

public sealed class EmailVerificationAttempt(
    RegistrationCooldown resend, TimeProvider? time = null)
{
    private enum Operation { None, Send, Confirm }
    private readonly RegistrationCooldown resend = resend;
    private readonly TimeProvider time = time ?? TimeProvider.System;
    private Operation operation = Operation.None;
    private SecretString captchaToken = new("");
    /// <summary>
    /// These are monotonic TimeProvider timestamps taken when the token and the challenge arrived,
    /// so changes to the wall clock cannot stretch the captcha window or the challenge countdown.
    /// </summary>
    private long captchaObservedAt, challengeObservedAt;
    private double challengeRemainingAtObservation;
    private ulong challengeExpiresAtMs;
    private AccountToken? challengeId;
    public bool Closed { get; private set; }
    public bool Verified { get; private set; }
    public EmailVerificationStep Step { get; private set; }
    public bool Busy => operation != Operation.None;
    public bool HasChallenge => challengeId is not null;
    /// <summary>
    /// A token counts for 120 seconds after it was read; after that it stays stored until
    /// ExpireCaptcha or another clear removes it.
    /// </summary>
    public bool HasCaptcha => !captchaToken.IsEmpty
        && time.GetElapsedTime(captchaObservedAt) < TimeSpan.FromSeconds(120);
    public double ResendSeconds => resend.RemainingSeconds;
    /// <summary>
    /// Takes the smaller of the wall-clock and monotonic time left, in seconds, never below 0.
    /// Example: a challenge 60000 ms from expiry when received, read 10 s later, gives min(50000,
    /// 50000) / 1000 = 50. If the system clock is then set back an hour, the wall-clock term grows
    /// but the monotonic term still caps the result near 50.
    /// </summary>
    public double ExpirySeconds => challengeId is null
        ? 0
        : Math.Max(0, Math.Min((double)challengeExpiresAtMs - time.GetUtcNow()
              .ToUnixTimeMilliseconds(),
            challengeRemainingAtObservation
            - time.GetElapsedTime(challengeObservedAt).TotalMilliseconds) / 1000);
    public bool CanSend => !Closed && !Verified && !Busy && HasCaptcha && ResendSeconds <= 0;
    public bool CanConfirm => !Closed && !Verified && !Busy && HasChallenge && ExpirySeconds > 0;
    /// <summary>
    /// Accepts a message only from one fixed page address, at most 9000 characters and 9000 UTF-8
    /// bytes, holding exactly two string properties named kind and token; kind is set only when
    /// true is returned.
    /// </summary>
    public bool ReadCaptcha(string source, string json, out string kind)
    {
        kind = "";
        if (Closed || Verified || source != "https://captcha.vendor.example/index.html" ||
            json.Length > 9000 || System.Text.Encoding.UTF8.GetByteCount(json) > 9000)
            return false;
        try
        {
            // Nesting deeper than 4 throws JsonException, which the catch turns into false.
            using var document = JsonDocument.Parse(json, new() { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            var properties = root.EnumerateObject().ToArray();
            if (properties.Length != 2 ||
                properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != 2 ||
                !root.TryGetProperty("kind", out var kindElement) ||
                kindElement.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("token", out var tokenElement) ||
                tokenElement.ValueKind != JsonValueKind.String) return false;
            var token = tokenElement.GetString()!;
            var parsed = kindElement.GetString()!;
            // A token kind needs a value that passes RegistrationRules.IsCaptchaToken. The kinds
            // expired, error, ready and open need an empty token and clear any stored one, even
            // while busy. A close kind with an empty token is accepted with no state change, and
            // any other combination returns false.
            if (parsed == "token" && RegistrationRules.IsCaptchaToken(token))
            {
                // A new token is refused while a request runs, so the token handed to TryBeginSend
                // is not replaced mid-request.
                if (Busy) return false;
                captchaToken = new(token);
                captchaObservedAt = time.GetTimestamp();
            }
            else if ((parsed is "expired" or "error" or "ready" or "open") && token.Length == 0)
                ClearCaptcha();
            else if (parsed != "close" || token.Length != 0) return false;
            kind = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when a stored token has outlived its 120-second window, and clears it in
    /// that case.
    /// </summary>
    public bool ExpireCaptcha()
    {
        if (captchaToken.IsEmpty || HasCaptcha) return false;
        ClearCaptcha();
        return true;
    }
    public void ClearCaptcha() => captchaToken = new("");
    public void ClearChallenge()
    {
        challengeId = null;
        challengeExpiresAtMs = 0;
        challengeRemainingAtObservation = 0;
        Step = EmailVerificationStep.Identity;
    }

    /// <summary>
    /// Keeps the challenge but drops the old captcha, so a new token must be read before CanSend
    /// can turn true.
    /// </summary>
    public bool TryShowCaptchaForResend()
    {
        if (Closed || Verified || Busy || !HasChallenge || ResendSeconds > 0) return false;
        ClearCaptcha();
        Step = EmailVerificationStep.Identity;
        return true;
    }

    public bool TryShowConfirmation()
    {
        if (Closed || Verified || Busy || !HasChallenge || ExpirySeconds <= 0) return false;
        Step = EmailVerificationStep.Confirmation;
        return true;
    }

    /// <summary>
    /// Clearing the captcha means each token serves one send only; clearing the challenge also
    /// returns Step to Identity.
    /// </summary>
    public bool TryBeginSend(out SecretString captcha)
    {
        captcha = new("");
        if (!CanSend) return false;
        captcha = captchaToken;
        ClearCaptcha();
        ClearChallenge();
        operation = Operation.Send;
        return true;
    }

    public void ReceiveChallenge(StartEmailVerificationResult result)
    {
        if (Closed || operation != Operation.Send) return;
        challengeId = result.ChallengeId;
        challengeExpiresAtMs = result.ExpiresAtMs;
        challengeObservedAt = time.GetTimestamp();
        challengeRemainingAtObservation = Math.Max(0, (double)challengeExpiresAtMs
            - time.GetUtcNow().ToUnixTimeMilliseconds());
        resend.Set(result.ResendAfterMs);
        Step = EmailVerificationStep.Confirmation;
    }

    public bool TryBeginConfirm(out AccountToken id)
    {
        id = null!;
        if (!CanConfirm) return false;
        id = challengeId!;
        operation = Operation.Confirm;
        return true;
    }

    public void ReceiveConfirmation(ConfirmEmailVerificationResult result)
    {
        // An unverified result changes nothing, so the same challenge can be confirmed again while
        // it has not expired.
        if (Closed || operation != Operation.Confirm || !result.Verified) return;
        Verified = true;
        ClearCaptcha();
        ClearChallenge();
        Step = EmailVerificationStep.Complete;
    }
    public void EndOperation() => operation = Operation.None;
    /// <summary>
    /// Nothing resets Closed, so ReadCaptcha, every Can and Try check and both Receive methods
    /// refuse work from then on.
    /// </summary>
    public void Close() { Closed = true; EndOperation(); ClearCaptcha(); ClearChallenge(); }
}
