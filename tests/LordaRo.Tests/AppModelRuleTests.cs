/*
 * Checks the app model's pure rules one at a time, with no service involved. It covers how a
 * status snapshot becomes a presentation kind and primary action, and how error and membership
 * codes become text keys. It also covers how a locale preference resolves, which payment URLs
 * pass, how a diagnostics report is sealed and opened, the order in which an e-mail verification
 * attempt allows its steps, and how catalog routes are named. The helpers at the top build the
 * smallest inputs these rules read, so each case differs from its neighbour only in the field
 * under test.
 */
using System.Security.Cryptography;
using LordaRo.AppModel;
using LordaRo.Control;

namespace LordaRo.Tests;

/// <summary>
/// The rules the session's jobs rest on. The text tables hold no wording, so a text reads as its
/// key.
/// </summary>
public class AppModelRuleTests
{
    /// <summary>
    /// Resolves every id to itself, so presentation built through it shows raw ids and no name
    /// tables are needed.
    /// </summary>
    private sealed class Names : INameResolver
    {
        public string GameName(string gameId) => gameId;
        public string GameRegionLabel(string gameId, string gameRegionId) => gameRegionId;
        public string NodeName(string nodeId) => nodeId;
    }

    /// <summary>
    /// Builds a snapshot that varies only in state, owner and conditions. Every other field is
    /// fixed, and the null-forgiven arguments pass null where the record expects a value, so a rule
    /// under test reaches those fields only if a test supplies them.
    /// </summary>
    private static StatusSnapshot Status(ControlState state, LineageOwner owner = LineageOwner.Self, ControlConditions? conditions = null) =>
        new("0123456789abcdef0123456789abcdef", 1, 1, state, DateTime.UtcNow, owner, true, 0, null!,
            null, conditions!, Reachability.Unknown, null!);

    /// <summary>
    /// Builds a context in which only the blocker code and the busy flag vary. The idle cases below
    /// show the blocker either disabling the primary action or replacing it.
    /// </summary>
    private static PresentationContext Context(string? blocker = null, bool busy = false) =>
        new(true, null, busy, blocker, DateTimeOffset.UtcNow, TimeSpan.FromSeconds(10), new Names());

    [Fact]
    public void StatusPresenterKindsAndActions()
    {
        // All four conditions true is what lets Connected count as Accelerating. The next case
        // clears only Health, and the kind drops to ConnectedWithoutEvidence.
        var all = new ControlConditions(true, true, true, true);
        Assert.Equal(PresentationKind.Starting, StatusPresenter.KindOf(Status(ControlState.Handshaking)));
        Assert.Equal(PresentationKind.Accelerating, StatusPresenter.KindOf(Status(ControlState.Connected, conditions: all)));
        Assert.Equal(PresentationKind.ConnectedWithoutEvidence, StatusPresenter.KindOf(Status(ControlState.Connected, conditions: all with { Health = false })));
        // A connection owned by another user reads as OtherUser even with no conditions given.
        Assert.Equal(PresentationKind.OtherUser, StatusPresenter.KindOf(Status(ControlState.Connected, LineageOwner.Other)));

        var idle = Status(ControlState.Idle);
        // With no blocker, an idle session offers an enabled Start. A node_required blocker keeps
        // Start but disables it, while membership_purchase_required swaps the action for an
        // enabled Purchase.
        Assert.Equal((PrimaryAction.Start, true), Action(StatusPresenter.Present(idle, null, Context())));
        Assert.Equal((PrimaryAction.Start, false), Action(StatusPresenter.Present(idle, null, Context("node_required"))));
        Assert.Equal((PrimaryAction.Purchase, true), Action(StatusPresenter.Present(idle, null, Context("membership_purchase_required"))));
        // A busy context disables the action without changing which action is offered.
        Assert.Equal((PrimaryAction.Stop, false), Action(StatusPresenter.Present(Status(ControlState.Connected, conditions: all), null, Context(busy: true))));
        // NeedsRepair offers an enabled Repair even when no one owns the lineage.
        Assert.Equal((PrimaryAction.Repair, true), Action(StatusPresenter.Present(Status(ControlState.NeedsRepair, LineageOwner.None), null, Context())));
        // An idle service owned by another user cannot be started from here, and a stopping one
        // cannot be stopped again.
        Assert.False(StatusPresenter.CanStartFrom(Status(ControlState.Idle, LineageOwner.Other)));
        Assert.False(StatusPresenter.CanStopFrom(Status(ControlState.Stopping)));
    }

    /// <summary>
    /// Pairs the action with its enabled flag so each case checks both in one assertion.
    /// </summary>
    private static (PrimaryAction, bool) Action(StatusPresentation presentation) => (presentation.Action, presentation.ActionEnabled);

    [Fact]
    public void ErrorTextLooksUpLocalReasonsThenResponsesThenFailuresThenStatuses()
    {
        Assert.Equal("s0335", ErrorText.Code("service_unreachable"));
        // service_unavailable is both a response code and a failure: the response wins.
        Assert.Equal("s0292", ErrorText.Code("service_unavailable"));
        // not_logged_in is both a response code and a status code.
        Assert.Equal("s0280", ErrorText.Code("not_logged_in"));
        Assert.Equal("s0261", ErrorText.Code("timeout"));
        Assert.Equal("s0294", ErrorText.Code("authorization_denied"));
        // A code found in no table yields UnknownCode instead of throwing, which is what lets the
        // loops below use UnknownCode to detect a missing entry.
        Assert.Equal(ErrorText.UnknownCode, ErrorText.Code("no_such_code"));
        // Every member of each protocol enum has its own text.
        Assert.All(Enum.GetValues<ResponseCode>(), code => Assert.NotEqual(ErrorText.UnknownCode, ErrorText.Response(code)));
        Assert.All(Enum.GetValues<StatusCode>(), code => Assert.NotEqual(ErrorText.UnknownCode, ErrorText.Status(code)));
        Assert.All(Enum.GetValues<ControlState>(), state => Assert.NotEqual(ErrorText.UnknownCode, ErrorText.StateName(state)));
    }

    /// <summary>
    /// Each row is preference, system culture, expected locale. A system or empty preference
    /// follows the system culture, so both the Hong Kong and the Macau culture give zh-TW. An
    /// explicit zh gives zh-CN whatever the system is, and an unlisted system culture such as de-DE
    /// falls back to en.
    /// </summary>
    [Theory]
    [InlineData("system", "zh_Hant_HK", "zh-TW")]
    [InlineData("", "zh-MO", "zh-TW")]
    [InlineData("zh", "en-US", "zh-CN")]
    [InlineData("ja", "en-US", "ja")]
    [InlineData("system", "de-DE", "en")]
    public void L10nResolve(string preference, string system, string locale) =>
        Assert.Equal(locale, L10n.Resolve(preference, system));

    /// <summary>
    /// With no wording for the key in any table, Text returns the key itself.
    /// </summary>
    [Fact]
    public void L10nFallsBackToTheKey() => Assert.Equal("registration.send_code", L10n.Text("ja", "registration.send_code"));

    /// <summary>
    /// Defaults to one device used of a limit of two, with expiry zero; the cases below vary plan,
    /// status, device count or expiry.
    /// </summary>
    private static AccountInfoResult Account(string plan, string status, ulong devices = 1, ulong limit = 2, ulong expires = 0) =>
        new("0042", plan, status, expires, devices, limit, null, null);

    [Fact]
    public void MembershipText()
    {
        // Expiry is given in Unix milliseconds, the unit the account record carries.
        var expiry = (ulong)new DateTimeOffset(2027, 1, 31, 20, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        Assert.Equal("s0236", AppModel.MembershipText.Summary(Account("monthly", "active", expires: expiry), TimeZoneInfo.Utc));
        // The same active plan with expiry zero gives a different summary key from one with an
        // expiry set.
        Assert.Equal("s0237", AppModel.MembershipText.Summary(Account("monthly", "active"), TimeZoneInfo.Utc));
        Assert.Equal(AppModel.MembershipText.None, AppModel.MembershipText.Summary(Account("none", "none"), TimeZoneInfo.Utc));
        // A fixed nine-hour offset: 20:00 UTC plus nine hours is 05:00 on the next day, so
        // LocalDate shows the following date.
        var tokyo = TimeZoneInfo.CreateCustomTimeZone("UTC+9", TimeSpan.FromHours(9), "UTC+9", "UTC+9");
        Assert.Equal("2027-02-01", AppModel.MembershipText.LocalDate(new DateTime(2027, 1, 31, 20, 0, 0), tokyo));
        // An expired plan is refused with ExpiredRetry. An active one is refused only once devices
        // reach the limit, two of two here; one of two gives no reason.
        Assert.Equal(AppModel.MembershipText.ExpiredRetry, AppModel.MembershipText.DenialReason(Account("monthly", "expired")));
        Assert.Equal(AppModel.MembershipText.DeviceLimit, AppModel.MembershipText.DenialReason(Account("monthly", "active", devices: 2)));
        Assert.Null(AppModel.MembershipText.DenialReason(Account("monthly", "active")));
    }

    [Fact]
    public void PaymentPages()
    {
        // Only the first URL passes. The two refused ones differ from it by a non-default port and
        // by a www subdomain.
        Assert.True(AppModel.PaymentPages.IsTicketUrl(new Uri("https://account.example/pay/ticket/1")));
        Assert.False(AppModel.PaymentPages.IsTicketUrl(new Uri("https://account.example:8443/pay")));
        Assert.False(AppModel.PaymentPages.IsTicketUrl(new Uri("https://www.account.example/pay")));
        // IsAllowed accepts the external checkout host over https and refuses the account host
        // over plain http.
        Assert.True(AppModel.PaymentPages.IsAllowed(new Uri("https://checkout.stripe.com/c/pay")));
        Assert.False(AppModel.PaymentPages.IsAllowed(new Uri("http://account.example/")));
        // The outcome is read from the path on the account host, even behind a language segment
        // such as /ja; the same path on the checkout host gives null.
        Assert.Equal(PaymentOutcome.Succeeded, AppModel.PaymentPages.OutcomeOf(new Uri("https://account.example/ja/payment/success")));
        Assert.Equal(PaymentOutcome.Cancelled, AppModel.PaymentPages.OutcomeOf(new Uri("https://account.example/payment/cancel")));
        Assert.Null(AppModel.PaymentPages.OutcomeOf(new Uri("https://checkout.stripe.com/payment/success")));
    }

    [Fact]
    public void EncryptedReportRoundTripsAndRefuses()
    {
        // Sealing then opening with the same passphrase must give back the exact plaintext bytes.
        var sealedReport = EncryptedReport.Encrypt("{\"a\":1}"u8.ToArray(), "correct horse battery");
        Assert.Equal("{\"a\":1}"u8.ToArray(), EncryptedReport.Decrypt(sealedReport, "correct horse battery"));
        // A wrong passphrase and a single flipped bit in the last byte both fail as cryptographic
        // errors, so a changed report is refused rather than opened.
        Assert.ThrowsAny<CryptographicException>(() => EncryptedReport.Decrypt(sealedReport, "wrong horse battery"));
        sealedReport[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => EncryptedReport.Decrypt(sealedReport, "correct horse battery"));
        // Ten zero bytes fail as InvalidDataException, a format error kept apart from the
        // cryptographic failures above.
        Assert.Throws<InvalidDataException>(() => EncryptedReport.Decrypt(new byte[10], "correct horse battery"));
        // A short passphrase is an argument error, while an empty plaintext is refused as bad
        // data.
        Assert.Throws<ArgumentException>(() => EncryptedReport.Encrypt([1], "short"));
        Assert.Throws<InvalidDataException>(() => EncryptedReport.Encrypt([], "correct horse battery"));
    }

    /// <summary>
    /// The only page origin accepted in these cases; the first refusal below sends an otherwise
    /// valid message from another origin.
    /// </summary>
    private const string CaptchaPage = "https://captcha.vendor.example/index.html";

    [Fact]
    public void EmailVerificationAttemptRefusesOutOfTurn()
    {
        var attempt = new EmailVerificationAttempt(new RegistrationCooldown());
        // Refused in turn: a wrong origin, a token far shorter than the 24 characters of the
        // accepted one, and a message that repeats the kind key.
        Assert.False(attempt.ReadCaptcha("https://elsewhere.example/", "{\"kind\":\"token\",\"token\":\"" + new string('t', 24) + "\"}", out _));
        Assert.False(attempt.ReadCaptcha(CaptchaPage, "{\"kind\":\"token\",\"token\":\"short\"}", out _));
        Assert.False(attempt.ReadCaptcha(CaptchaPage, "{\"kind\":\"token\",\"token\":\"" + new string('t', 24) + "\",\"kind\":\"open\"}", out _));
        // After only refused messages there is no captcha, so sending stays off.
        Assert.False(attempt.CanSend);
        Assert.True(attempt.ReadCaptcha(CaptchaPage, "{\"kind\":\"token\",\"token\":\"" + new string('t', 24) + "\"}", out var kind));
        Assert.Equal("token", kind);

        // The token is spent by one send, and no second send starts while one runs.
        Assert.True(attempt.TryBeginSend(out var captcha));
        Assert.Equal(new string('t', 24), captcha.Reveal());
        Assert.False(attempt.TryBeginSend(out _));
        // A 32-character challenge id; the Boolean result of TryCreate is ignored, and the id is
        // passed on with the null-forgiving operator.
        AccountToken.TryCreate(new string('a', 32), out var challenge);
        // The result carries an expiry ten minutes ahead and a 60,000 ms resend wait, which is
        // what keeps ResendSeconds above zero after EndOperation.
        attempt.ReceiveChallenge(new StartEmailVerificationResult(challenge!, (ulong)DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds(), 60_000));
        attempt.EndOperation();
        // A new code waits for the resend cooldown.
        Assert.True(attempt.ResendSeconds > 0);
        Assert.False(attempt.TryShowCaptchaForResend());
        // After Close, confirming is refused even though a challenge was received.
        attempt.Close();
        Assert.False(attempt.CanConfirm);
    }

    [Fact]
    public void CatalogTextRoute()
    {
        // A known id prefix maps to a route key, and a trailing number in the display name is kept
        // after a space: jp with 2 gives route.tyo 2, hk with 3 gives route.hk 3.
        Assert.Equal("route.tyo 2", CatalogText.Route("jp-2", "Tokyo 2"));
        Assert.Equal("route.hk 3", CatalogText.Route("hk-3", "Hong Kong-3"));
        // With no trailing number in the name, only the key remains.
        Assert.Equal("route.tyo", CatalogText.Route("jp", "jp"));
        Assert.Equal("route.tyo", CatalogText.Route("jp", "Japan"));
        // An unrecognised id leaves the display name untouched, including a four-digit trailing
        // number.
        Assert.Equal("Tokyo 2024", CatalogText.Route("t", "Tokyo 2024"));
        Assert.Equal("Somewhere 1", CatalogText.Route("x", "Somewhere 1"));
    }
}
