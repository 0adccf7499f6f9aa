using System;
using ControlProtocol2;

namespace LordaRo.Control;

/// <summary>
/// Reply payload for a `login` command. Carries the session token
/// and its expiry.
/// </summary>
public sealed record LoginResult(
    AccountToken Token,
    DateTime? ExpiresAt)
{
    /// <summary>
    /// The token is never rendered; only its expiry is shown.
    /// </summary>
    public override string ToString()
    {
        // The token member is never read here, only a fixed placeholder is shown, so no value of
        // Token can reach a log. ExpiresAt uses the round-trip "O" format, which keeps its full
        // precision and Kind, and a missing expiry prints as the word null.
        return $"LoginResult {{ Token = {Labels.Placeholder}, ExpiresAt = {ExpiresAt?.ToString("O") ?? "null"} }}";
    }
}

/// <summary>
/// Reply payload for mutating control-verb commands. Carries the
/// generation and the status snapshot after the call.
/// </summary>
public sealed record CommandResult(
    ulong Generation,
    StatusSnapshot Status);

/// <summary>
/// Reply payload for `report_event`. `Accepted` tells whether the
/// reported batch was accepted.
/// </summary>
public sealed record ReportEventResult(bool Accepted);

/// <summary>
/// Account-info reply for `account_info`.
///
/// `ExpiresAtMs` is the count of milliseconds since the UNIX epoch
/// at which the account expires.
///
/// `SessionToken` is the session token held by this instance, or
/// null when there is none. `SessionExpiresAt` is the time attached
/// to that session.
/// </summary>
public sealed record AccountInfoResult(
    string UidLast4,
    string Plan,
    string Status,
    ulong ExpiresAtMs,
    ulong Devices,
    ulong DeviceLimit,
    AccountToken? SessionToken,
    DateTime? SessionExpiresAt)
{
    /// <summary>
    /// View of <see cref="ExpiresAtMs"/> as a UTC <see cref="DateTime"/>.
    /// Returns <c>null</c> for zero or for a value beyond the largest
    /// representable date.
    /// </summary>
    public DateTime? ExpiresAt =>
        (ExpiresAtMs is 0 or > 253402300799999UL)
            ? null
            : DateTimeOffset.FromUnixTimeMilliseconds((long)ExpiresAtMs).UtcDateTime;

    /// <summary>
    /// <see cref="SessionToken"/> is excluded from the rendered output
    /// so that logging the result cannot leak it.
    /// </summary>
    public override string ToString()
    {
        // This override replaces the record's generated text, so new members never appear unless
        // added here. UidLast4 and SessionExpiresAt are left out, and the expiry is printed as raw
        // milliseconds rather than through the ExpiresAt view.
        return $"AccountInfoResult {{ Plan = {Plan}, Status = {Status}, " +
            $"ExpiresAtMs = {ExpiresAtMs}, Devices = {Devices}/{DeviceLimit}, " +
            $"SessionToken = {(SessionToken is null ? "null" : Labels.Placeholder)} }}";
    }
}

/// <summary>
/// Reply payload for `panel_pay_ticket`. The <see cref="Url"/> is
/// the payment URL returned for the ticket; <see cref="ExpiresAtMs"/>
/// is its expiry in milliseconds since the UNIX epoch.
/// </summary>
public sealed record PayTicketResult(
    string Url,
    ulong ExpiresAtMs)
{
    /// <summary>
    /// <see cref="Url"/> is excluded from the rendered output so that
    /// logging the result cannot leak the ticket.
    /// </summary>
    public override string ToString()
    {
        // Only the fixed placeholder stands in for Url, so the payment link never reaches a log.
        // The expiry stays in raw epoch milliseconds.
        return $"PayTicketResult {{ Url = {Labels.Placeholder}, ExpiresAtMs = {ExpiresAtMs} }}";
    }
}

/// <summary>Reply payload for `registration_config`: the captcha provider, its site key and origin.</summary>
public sealed record RegistrationConfigResult(string Provider, string SiteKey, string Origin);

/// <summary>
/// Reply payload for `start_email_verification`: the challenge to confirm, when it expires in
/// milliseconds since the UNIX epoch, and how many milliseconds to wait before a new code may be
/// asked for.
/// </summary>
public sealed record StartEmailVerificationResult(AccountToken ChallengeId, ulong ExpiresAtMs, ulong ResendAfterMs);

/// <summary>Reply payload for `confirm_email_verification`.</summary>
public sealed record ConfirmEmailVerificationResult(bool Verified);
