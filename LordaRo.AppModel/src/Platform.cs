/*
 * Declares the notice, payment-outcome and payment-window-start kinds, plus the interfaces the app
 * model uses to resolve display names, open a payment window or browser with a ticket URI, and
 * post actions to a UI dispatcher.
 */
namespace LordaRo.AppModel;

public enum NoticeKind { Info, Success, Warning, Error }

public enum PaymentOutcome { Succeeded, Cancelled, Closed }

public enum PaymentWindowStart { Opened, RuntimeMissing, Failed }

public interface INameResolver
{
    string GameName(string gameId);
    string GameRegionLabel(string gameId, string gameRegionId);
    string NodeName(string nodeId);
}

public interface IPaymentLauncher
{
    PaymentWindowStart OpenWindow(Uri ticket, Action<PaymentOutcome> finished);
    Task<bool> OpenBrowserAsync(Uri ticket);
}

public interface IUiDispatcher
{
    bool Post(Action action);
}
