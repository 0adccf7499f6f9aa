namespace LordaRo.AppModel;

/// <summary>
/// What the launcher may show in a payment window. Each surface is a fixed,
/// trusted web service and nothing else: the buy ticket it was handed, the
/// outcome pages that service redirects the payer to, and the pay pages
/// that service's own script loads (Stripe, PayPal, and Cloudflare's
/// verification challenge). Every gate is https on the default port with
/// no userinfo; the account service is the single fixed host.
/// </summary>
public static class PaymentPages
{
    private const string AccountHost = "account.example";

    /// <summary>
    /// True for the one URL the service window is handed: https on the
    /// account service, default port, no userinfo.
    /// </summary>
    public static bool IsTicketUrl(Uri? uri) => uri is not null && uri.IsAbsoluteUri &&
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 &&
        uri.Host == AccountHost;

    /// <summary>True for a top-level URL the payment window may visit.</summary>
    public static bool IsAllowed(Uri? uri)
    {
        // Each gate must hold before any host is looked at: plain http, an explicit non-default
        // port or a user:password part rejects even a listed host.
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps ||
            !uri.IsDefaultPort || uri.UserInfo.Length != 0)
        {
            return false;
        }

        var host = uri.Host;
        // Suffix matches include the leading dot, so a host such as evilstripe.com fails while any
        // subdomain of stripe.com or paypal.com passes.
        return IsAccountHost(host) || host == "checkout.stripe.com" ||
            host.EndsWith(".stripe.com", StringComparison.Ordinal) ||
            host.EndsWith(".paypal.com", StringComparison.Ordinal) ||
            host == "challenges.cloudflare.com";
    }

    /// <summary>
    /// What the given URL says happened to the payment, or null when it is
    /// not a payment return page. The path may carry one of the supported
    /// language segments (/en, /ja, ...) ahead of the payment route.
    /// </summary>
    public static PaymentOutcome? OutcomeOf(Uri? uri)
    {
        // IsAllowed has already rejected null, so the null-forgiving uri! is only reached with a
        // non-null absolute URI.
        if (!IsAllowed(uri) || !IsAccountHost(uri!.Host))
        {
            return null;
        }

        // TrimEnd lets "/payment/success/" match "/payment/success"; the leading slash leaves
        // segments[0] empty, so "/en/payment/success" splits to 4 parts.
        var segments = uri.AbsolutePath.TrimEnd('/').Split('/');
        // A language segment counts only when it is the first of exactly four parts and is one of
        // these exact, case-sensitive tags; any other first segment makes the path unlocalized.
        var localized = segments.Length == 4 && segments[1] is
            "en" or "ja" or "ko" or "zh-TW" or "zh-CN" or "vi";
        var root = localized ? 2 : 1;
        // Exactly two segments must follow the root, so "/payment/success/extra" and "/payment"
        // both yield null.
        if (segments.Length != root + 2 || segments[root] != "payment")
        {
            return null;
        }

        return segments[root + 1] switch
        {
            "success" => PaymentOutcome.Succeeded,
            "cancel" => PaymentOutcome.Cancelled,
            _ => null
        };
    }

    private static bool IsAccountHost(string host) =>
        host is AccountHost or "www.account.example";
}
