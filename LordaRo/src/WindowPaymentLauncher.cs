using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Windows.System;
using LordaRo.AppModel;

namespace LordaRo;

/// <summary>Opens the payment page onto the shared provisioning window.</summary>
internal sealed class WindowPaymentLauncher(MainWindow owner) : IPaymentLauncher
{
    private PaymentWindow? open;

    internal bool TryActivate()
    {
        if (open == null) return false;
        open.Activate();
        return true;
    }

    /// <summary>
    /// Closing raises Finished through the normal path, so the caller's callback still receives an
    /// outcome.
    /// </summary>
    internal void CloseForAccountChange() => open?.Close();

    public PaymentWindowStart OpenWindow(Uri ticket, Action<PaymentOutcome> finished)
    {
        // Only one payment window at a time; a second request fails rather than replacing the open
        // one.
        if (open != null) return PaymentWindowStart.Failed;
        // Checked before construction so a missing WebView2 runtime is reported distinctly from
        // other failures.
        if (!PaymentWindow.RuntimeAvailable()) return PaymentWindowStart.RuntimeMissing;
        PaymentWindow window;
        try { window = new PaymentWindow(ticket); }
        catch (Exception) { return PaymentWindowStart.Failed; }
        // The handle is set before Activate so TryActivate sees the window even while it is still
        // opening.
        open = window;
        window.BrowserRequested += owner.PurchaseInBrowserFromPaymentWindow;
        window.Finished += outcome =>
        {
            // The window can outlive an account switch that detached it; a
            // stale close must not clear a newer account's handle.
            if (open == window) open = null;
            finished(outcome);
        };
        window.Activate();
        return PaymentWindowStart.Opened;
    }

    public async Task<bool> OpenBrowserAsync(Uri ticket)
    {
        // Any launch exception is reported as false, the same as a refused launch.
        try { return await Launcher.LaunchUriAsync(ticket); }
        catch (Exception) { return false; }
    }
}
