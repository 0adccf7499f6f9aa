using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LordaRo.AppModel;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Windows.Graphics;

namespace LordaRo;

/// <summary>Embedded purchase and consent for provisioning. It navigates only to allowed
/// pages and ends when a return page yields an outcome.</summary>
public sealed partial class PaymentWindow : Window
{
    public event Action<PaymentOutcome>? Finished;
    /// <summary>The purchase should continue in the signed-in system browser.</summary>
    public event Action? BrowserRequested;

    private readonly Uri ticket;
    /// <summary>
    /// Set once the window is closing; async steps and handlers check it so nothing touches a
    /// closing view.
    /// </summary>
    private bool ending;
    /// <summary>
    /// Guards Finished so it fires at most once per window.
    /// </summary>
    private bool raised;
    private PrivateBrowserProfile? profile;
    /// <summary>
    /// Stays Cancelled unless End records a return-page outcome before closing.
    /// </summary>
    private PaymentOutcome outcome = PaymentOutcome.Cancelled;

    public PaymentWindow(Uri ticket)
    {
        this.ticket = ticket ?? throw new ArgumentNullException(nameof(ticket));
        InitializeComponent();
        Title = L10n.T("s0143");
        PaymentHeader.Text = MembershipText.PaymentHeader;
        WindowAppearance.Apply(this, 1000, 800);
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "LordaRo.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
        Closed += Window_Closed;
        _ = StartAsync();
    }

    /// <summary>A page that cannot become its session is closed, never left frozen.</summary>
    private async Task StartAsync()
    {
        try
        {
            // Every payment attempt receives its own container and disposable partition.
            profile = new PrivateBrowserProfile();
            var environment = await profile.CreateEnvironmentAsync();
            // Closing during await leaves the environment unattached; Window_Closed already
            // released the profile.
            if (ending) return; // the user gave up while preparation ran
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;

            await PaymentView.EnsureCoreWebView2Async(environment, options);
            if (ending) return; // the user gave up while the runtime attached
            var core = PaymentView.CoreWebView2;
            // Tracking must precede navigation so cleanup can wait on the browser process that
            // holds the profile files.
            profile.Track(core);
            PaymentBrowserPolicy.Apply(core);
            core.NavigationStarting += Core_NavigationStarting;
            core.NavigationCompleted += Core_NavigationCompleted;
            core.NewWindowRequested += Core_NewWindowRequested;
            core.SourceChanged += Core_SourceChanged;
            core.Navigate(ticket.AbsoluteUri);
        }
        catch (Exception)
        {
            // A failure after the window began closing is silent, since the status text belongs to
            // a window going away.
            if (!ending) PaymentWindowStatus.Text = L10n.T("s0144");
        }
    }

    public static bool RuntimeAvailable()
    {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (Exception) { return false; }
    }

    private void Core_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Unparseable targets are cancelled without a message.
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var target)) { args.Cancel = true; return; }
        // A return page is never loaded; its URL alone yields the outcome and closes the window.
        if (PaymentPages.OutcomeOf(target) is { } returned) { args.Cancel = true; End(returned); return; }
        if (PaymentPages.IsAllowed(target)) return;
        args.Cancel = true;
        PaymentWindowStatus.Text = L10n.T("s0144");
    }

    private void Core_SourceChanged(CoreWebView2 sender, CoreWebView2SourceChangedEventArgs args)
    {
        // A redirect that never issues a second navigation still changes the source.
        if (Uri.TryCreate(sender.Source, UriKind.Absolute, out var current) &&
            PaymentPages.OutcomeOf(current) is { } returned)
            End(returned);
    }

    private void Core_NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // An ending window keeps whatever status it has instead of being cleared by a late
        // completion.
        if (!ending)
            PaymentWindowStatus.Text = args.IsSuccess ? "" : L10n.T("s0144");
    }

    private void Core_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Never open a separate browser; keep a trusted flow in the same window.
        args.Handled = true;
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var target)) return;
        // Allowed popups load in this same view, so one allow-list governs every page shown.
        if (PaymentPages.IsAllowed(target)) { sender.Navigate(target.AbsoluteUri); return; }
        PaymentWindowStatus.Text = L10n.T("s0144");
    }

    private void OpenInBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (ending) return;
        BrowserRequested?.Invoke();
        // Ends as Cancelled; the browser handler is invoked first so the caller knows the purchase
        // moves on rather than was abandoned.
        End(PaymentOutcome.Cancelled);
    }

    private void End(PaymentOutcome end)
    {
        // Both navigation and source-change can report the same return page; only the first one
        // closes.
        if (ending) return;
        ending = true;
        outcome = end;
        Close();
    }

    private void Window_Closed(object sender, WindowEventArgs args)
    {
        // Set here too because the user may close the window directly without passing through End.
        ending = true;
        // Closing the view may throw if it never initialized; cleanup of the profile must still
        // run.
        try { PaymentView.Close(); }
        catch (Exception) { }
        profile?.Close();
        if (raised) return;
        raised = true;
        Finished?.Invoke(outcome);
    }
}

/// <summary>A per-payment WebView2 session and the partition directly under its container.
/// Cleanup waits for the browser process to exit.</summary>
internal sealed class PrivateBrowserProfile
{
    private static readonly string Product = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordaRo");
    private static readonly string Sessions = Path.Combine(Product, "BrowserSessions");
    private readonly string folder;
    private readonly FileStream lease;
    private int closing;
    private Task browserExit = Task.CompletedTask;

    public PrivateBrowserProfile()
    {
        // The container name is a GUID. The lease file marks the container as owned while
        // this session lives, so a later launch can tell an abandoned container apart.
        var session = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Product);
        // A reparse point here could redirect profile data and later recursive deletes elsewhere,
        // so creation is refused.
        if (IsLink(Product)) throw new IOException();
        Directory.CreateDirectory(Sessions);
        if (IsLink(Sessions)) throw new IOException();
        folder = Path.Combine(Sessions, session);
        // CreateNew fails on a name clash, and FileShare.None with DeleteOnClose keeps the lock
        // exclusive and removes it when released.
        lease = new FileStream(folder + ".lock", FileMode.CreateNew, FileAccess.ReadWrite,
                               FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    public async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        return await CoreWebView2Environment.CreateWithOptionsAsync(
            string.Empty,
            folder,
            new CoreWebView2EnvironmentOptions());
    }

    public void Track(CoreWebView2 core)
    {
        // checked throws on a process id above int.MaxValue instead of wrapping to another
        // process's id.
        int id = checked((int)core.BrowserProcessId);
        try
        {
            var browser = System.Diagnostics.Process.GetProcessById(id);
            browserExit = WaitForBrowserAsync(browser);
        }
        catch (ArgumentException) { }
    }

    private static async Task WaitForBrowserAsync(System.Diagnostics.Process process)
    {
        using (process) await process.WaitForExitAsync().ConfigureAwait(false);
    }

    public void Close()
    {
        // Close may be reached more than once; the exchange lets only the first call start
        // cleanup.
        if (Interlocked.Exchange(ref closing, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Waiting up to a minute for exit; on timeout the folder is left and the lease
                // released so a later CleanOrphans removes it.
                try { await browserExit.WaitAsync(TimeSpan.FromMinutes(1)); }
                catch (Exception e) when (e is TimeoutException or InvalidOperationException or
                                          System.ComponentModel.Win32Exception) { return; }

                // The environment releases its files a little after the tracked process exits.
                // Deletion stays a best-effort task and never defers the purchase window's close.
                for (int attempt = 0; attempt < 48; attempt++)
                {
                    if (RemoveFolder(folder)) return;
                    await Task.Delay(250);
                }
            }
            finally { lease.Dispose(); }
        });
    }

    /// <summary>Removes legacy shared browser data and containers whose owner lease is absent.</summary>
    internal static void CleanOrphans()
    {
        try
        {
            if (!Directory.Exists(Product) || IsLink(Product)) return;
            foreach (var retired in new[] { "WebView2", "CaptchaWebView2" })
                RemoveFolder(Path.Combine(Product, retired));
            if (!Directory.Exists(Sessions) || IsLink(Sessions)) return;
            foreach (var path in Directory.EnumerateDirectories(Sessions))
            {
                // Only GUID-named folders are touched, so unrelated folders here are left alone.
                if (!Guid.TryParseExact(Path.GetFileName(path), "N", out _)) continue;
                try
                {
                    // OpenOrCreate succeeds only when no live session holds the lease; a folder
                    // without a lock file is treated as abandoned.
                    using var lease = new FileStream(path + ".lock", FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                    RemoveFolder(path);
                }
                catch (IOException) { } // A live purchase still owns the disposable profile.
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static bool RemoveFolder(string path)
    {
        try
        {
            // A linked folder is removed non-recursively so only the link goes, never its target's
            // contents.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: !IsLink(path));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
