/*
 * Hardens a WebView2 core by switching off autofill, dev tools, host objects, web messages, the
 * status bar and context menus, then attaching handlers that refuse downloads, external URI
 * launches and permission prompts.
 */
using Microsoft.Web.WebView2.Core;

namespace LordaRo;

/// <summary>Shared WebView2 hardening for a page that may receive a payment:
/// downloads, external schemes and permission requests are refused.</summary>
internal static class PaymentBrowserPolicy
{
    internal static void Apply(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        core.DownloadStarting += (_, args) =>
        {
            args.Cancel = true;
            // Handled suppresses the default download UI, so the cancelled download shows no
            // dialog.
            args.Handled = true;
        };
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        // Iframe requests are answered on each new frame, and Handled stops them from reaching the
        // core-level handler.
        core.FrameCreated += (_, args) => args.Frame.PermissionRequested += (_, request) =>
        {
            request.State = CoreWebView2PermissionState.Deny;
            request.Handled = true;
        };
        core.LaunchingExternalUriScheme += (_, args) => args.Cancel = true;
    }
}
