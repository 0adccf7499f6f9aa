using System.Text.Json;
using LordaRo.AppModel;
using LordaRo.Control;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace LordaRo;

/// <summary>
/// A new account, or the e-mail of an existing one: a captcha, a code sent by e-mail, then the
/// code confirmed. The steps and their rules are the app model's EmailVerificationAttempt.
/// </summary>
public sealed partial class RegistrationWindow : Window
{
    /// <summary>The one source whose messages the attempt accepts.</summary>
    private const string CaptchaPage = "https://captcha.vendor.example/index.html";

    private readonly ControlClient client = new();
    private readonly EmailVerificationAttempt attempt;
    private readonly DispatcherQueueTimer ticker;
    private PrivateBrowserProfile? profile;
    private string? siteKey;
    /// <summary>
    /// Set once the window is closing; late results and handlers check it so nothing touches a
    /// closed view.
    /// </summary>
    private bool closing;

    public RegistrationWindow(bool existingAccount, RegistrationCooldown cooldown, string username)
    {
        ExistingAccount = existingAccount;
        attempt = new EmailVerificationAttempt(cooldown);
        InitializeComponent();
        Title = L10n.T(existingAccount ? "registration.verify_title" : "registration.register_title");
        RegistrationHeader.Text = Title;
        UsernameBox.Text = username;
        WindowAppearance.Apply(this, 560, 760);
        // The countdowns and the captcha's lifetime move with the clock.
        ticker = DispatcherQueue.CreateTimer();
        ticker.Interval = TimeSpan.FromSeconds(1);
        ticker.Tick += (_, _) => Render();
        ticker.Start();
        Closed += Window_Closed;
        Render();
        _ = StartCaptchaAsync();
    }

    /// <summary>True when the window verifies the e-mail of an existing account.</summary>
    public bool ExistingAccount { get; }

    private async Task StartCaptchaAsync()
    {
        try
        {
            siteKey = (await client.RegistrationConfigAsync()).SiteKey;
            if (closing) return;
            profile = new PrivateBrowserProfile();
            var environment = await profile.CreateEnvironmentAsync();
            if (closing) return;
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            await CaptchaView.EnsureCoreWebView2Async(environment, options);
            if (closing) return;
            var core = CaptchaView.CoreWebView2;
            profile.Track(core);
            PaymentBrowserPolicy.Apply(core);
            // The captcha page reports to the window by web messages; it is the only page shown.
            core.Settings.IsWebMessageEnabled = true;
            core.NavigationStarting += (_, args) => args.Cancel = args.Uri != CaptchaPage;
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.WebMessageReceived += Core_WebMessageReceived;
            core.Navigate(CaptchaPage);
        }
        catch (ControlException error)
        {
            Show(Notice.Of(error));
        }
        catch (Exception)
        {
            Show(Notice.Of("client_error", NoticeKind.Error));
        }
    }

    private void Core_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (closing || !attempt.ReadCaptcha(args.Source, args.WebMessageAsJson, out var kind)) return;
        // The page asks for the site key once it has loaded.
        if (kind == "ready" && siteKey is not null)
            sender.PostWebMessageAsJson(JsonSerializer.Serialize(new Dictionary<string, string> { ["site_key"] = siteKey }));
        Render();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (!attempt.TryBeginSend(out var captcha)) return;
        Show(null);
        try
        {
            var locale = AccountRules.IsLocale(L10n.Locale) ? L10n.Locale : "";
            var challenge = await client.StartEmailVerificationAsync(new StartEmailVerificationParams(
                ExistingAccount ? "verify" : "register", EmailBox.Text.Trim(), UsernameBox.Text.Trim(),
                new SecretString(PasswordField.Password), captcha, locale));
            attempt.ReceiveChallenge(challenge);
        }
        catch (ControlException error)
        {
            Show(Notice.Of(error));
        }
        catch (ArgumentException)
        {
            // The client refuses a request outside the contract, such as a malformed e-mail.
            Show(Notice.Of("invalid_input", NoticeKind.Error));
        }
        finally
        {
            attempt.EndOperation();
            Render();
        }
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (!attempt.TryBeginConfirm(out var challenge)) return;
        Show(null);
        try
        {
            attempt.ReceiveConfirmation(await client.ConfirmEmailVerificationAsync(new ConfirmEmailVerificationParams(
                challenge, new SecretString(CodeBox.Text.Trim()), new SecretString(PasswordField.Password))));
        }
        catch (ControlException error)
        {
            Show(Notice.Of(error));
        }
        catch (ArgumentException)
        {
            Show(Notice.Of("invalid_input", NoticeKind.Error));
        }
        finally
        {
            attempt.EndOperation();
            Render();
        }
    }

    private void Resend_Click(object sender, RoutedEventArgs e)
    {
        // A new code needs a new captcha: the page is loaded afresh and asks for the key again.
        if (!attempt.TryShowCaptchaForResend()) return;
        CaptchaView.CoreWebView2?.Navigate(CaptchaPage);
        Render();
    }

    private void Code_TextChanged(object sender, TextChangedEventArgs e) => Render();

    private void Show(Notice? notice)
    {
        if (!closing) RegistrationStatus.Text = notice?.Display ?? "";
    }

    private void Render()
    {
        if (closing) return;
        attempt.ExpireCaptcha();
        var identity = attempt.Step == EmailVerificationStep.Identity;
        var complete = attempt.Step == EmailVerificationStep.Complete;
        IdentityPanel.Visibility = complete ? Visibility.Collapsed : Visibility.Visible;
        CaptchaView.Visibility = identity ? Visibility.Visible : Visibility.Collapsed;
        SendButton.Visibility = identity ? Visibility.Visible : Visibility.Collapsed;
        SendButton.IsEnabled = attempt.CanSend;
        SendButton.Content = attempt.ResendSeconds > 0
            ? L10n.F("registration.send_code_in", Math.Ceiling(attempt.ResendSeconds))
            : L10n.T("registration.send_code");
        ConfirmationPanel.Visibility = attempt.Step == EmailVerificationStep.Confirmation ? Visibility.Visible : Visibility.Collapsed;
        ConfirmButton.IsEnabled = attempt.CanConfirm && RegistrationRules.IsCode(CodeBox.Text.Trim());
        ExpiryText.Text = L10n.F("registration.code_expires_in", Math.Ceiling(attempt.ExpirySeconds));
        ResendButton.IsEnabled = attempt.ResendSeconds <= 0 && !attempt.Busy;
        ResendButton.Content = attempt.ResendSeconds > 0
            ? L10n.F("registration.resend_in", Math.Ceiling(attempt.ResendSeconds))
            : L10n.T("registration.resend");
        if (complete) RegistrationStatus.Text = L10n.T("registration.complete_sign_in");
    }

    private void Window_Closed(object sender, WindowEventArgs args)
    {
        closing = true;
        ticker.Stop();
        attempt.Close();
        // Closing the view may throw if it never initialized; the profile is released anyway.
        try { CaptchaView.Close(); }
        catch (Exception) { }
        profile?.Close();
    }
}
