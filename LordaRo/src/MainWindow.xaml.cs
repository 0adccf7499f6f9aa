/*
 * Drives the main client window: a game library with search, favorites and saved regions; an
 * account page that mirrors a ClientSession; a connection page with process snapshots, service
 * status and encrypted diagnostic reports; and help and about pages. Every navigation goes through
 * LeavePage, which resets the connection page's work whenever another page is chosen. Each async
 * area (process, service, subscription, region save, export) keeps a version counter, and most
 * also keep a CancellationTokenSource linked to the window lifetime, so a result that returns
 * after a reset or a newer request is dropped. Boolean rendering flags mark updates made by code
 * so that selection and toggle handlers ignore them. Closing the window only hides or minimizes
 * it; the application ends through StopAndExitAsync or when the window is really closed.
 */
using LordaRo.AppModel;
using LordaRo.Control;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace LordaRo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Stays null when the tray icon could not be created, and the close button then minimizes
    /// instead of hiding.
    /// </summary>
    private TrayIcon? tray;
    /// <summary>
    /// Set once the window is really going away; AppWindow_Closing lets the close go through only
    /// when this is true.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Blocks a second StopAndExitAsync while the first is still awaiting the session or the
    /// dialog.
    /// </summary>
    private bool exitInProgress;
    /// <summary>
    /// Token source of the process list or snapshot request in flight; processVersion is bumped by
    /// ResetProcessState so older results are dropped.
    /// </summary>
    private CancellationTokenSource? processRequest;
    private int processVersion;
    /// <summary>
    /// True only while the connection page is shown; every connection-page result checks it before
    /// touching the UI.
    /// </summary>
    private bool connectionVisible;
    /// <summary>
    /// Raised while code fills or clears ProcessBox, so Process_SelectionChanged does not reset the
    /// snapshot in response.
    /// </summary>
    private bool processRendering;
    private readonly ProcessInspector processInspector = new();
    private RegistrationWindow? registration;
    /// <summary>
    /// Keeps the email verification window from being opened again on every session render while
    /// verification is still required.
    /// </summary>
    private bool verificationPrompted;
    /// <summary>
    /// One cooldown shared by every registration window this window opens.
    /// </summary>
    private readonly RegistrationCooldown registrationCooldown = new();
    /// <summary>
    /// Used only by the connection page; the session is given its own ControlClient.
    /// </summary>
    private readonly ControlClient controlClient = new();
    private CancellationTokenSource? serviceRequest;
    private StatusSubscription? statusSubscription;
    private int serviceVersion;
    /// <summary>
    /// Bumped on each subscription start and stop, so signals already queued for an older
    /// subscription are ignored.
    /// </summary>
    private int subscriptionVersion;
    /// <summary>
    /// Starts true; OnWindowVisibility updates it for hide, show and minimize.
    /// </summary>
    private bool windowVisible = true;
    private bool serviceRendering;
    /// <summary>
    /// Assigned in InitializeSession, which the constructor calls before anything reads it.
    /// </summary>
    private ClientSession session = null!;
    private WindowPaymentLauncher? payments;
    /// <summary>
    /// One-second timer that refreshes the stream line; RenderStream starts and stops it.
    /// </summary>
    private DispatcherQueueTimer? countdown;
    /// <summary>
    /// Raised during RenderSession so selection and toggle handlers ignore values set by rendering.
    /// </summary>
    private bool sessionRendering;
    /// <summary>
    /// True at startup so the first successful login can move from the account page to the library
    /// once.
    /// </summary>
    private bool autoNavigatePending = true;
    private bool autoNavigateQueued;
    /// <summary>
    /// The region and node lists last bound, compared by reference so the combo boxes are rebuilt
    /// only when the session hands out a new list.
    /// </summary>
    private IReadOnlyList<ExitRegion>? shownRegions;
    private IReadOnlyList<ControlNode>? shownNodes;
    private int exportVersion;
    private CancellationTokenSource? selectionRequest;
    private Game? selectedGame;
    private bool favoritesOnly;
    private bool availableOnly;
    /// <summary>
    /// Raised while RenderGames rebuilds the card grids, so the selection events from clearing them
    /// are ignored.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Loaded can fire more than once; this flag runs the startup work a single time.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Raised while code sets the developer toggle or language box, so their handlers do not save
    /// settings.
    /// </summary>
    private bool developerRendering;
    private int selectionVersion;
    /// <summary>
    /// Starts at the enum's default value until the constructor's ShowAccount call sets the account
    /// page.
    /// </summary>
    private Page page;
    private readonly CatalogClient catalog = new();
    /// <summary>
    /// Cancelled in Cleanup; every linked request and every queued callback checks it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Settings settings = Settings.Load();
    private List<Game> games = new();
    /// <summary>
    /// Artwork bytes by game id, loaded with the catalog; games without an entry show only their
    /// name.
    /// </summary>
    private Dictionary<string, byte[]> artwork = new();
    private Preferences preferences = new();

    public MainWindow()
    {
        InitializeComponent();
        WindowAppearance.Apply(this, 1366, 900);
        SetWindowIcon();
        InitializeAbout();
        // Must run before ShowAccount, whose render reads the session.
        InitializeSession();
        InitializeLifecycle();
        VisibilityChanged += (_, args) => OnWindowVisibility(args.Visible);
        AppWindow.Changed += AppWindow_Changed;
        // Passing false keeps the startup auto-navigation pending, so a logged-in session later
        // moves to the library.
        ShowAccount(false);
    }

    /// <summary>
    /// The favorites and library pages share the library and detail panels and count as the
    /// acceleration view for the session and the stream timer.
    /// </summary>
    private bool AccelerationPageVisible => page is Page.Favorites or Page.Library;

    private void InitializeLifecycle()
    {
        // A failure to create the tray icon is swallowed and leaves tray null, so the window still
        // works without one.
        try
        {
            tray = new TrayIcon();
            tray.OpenRequested += ShowFromTray;
            tray.StopAndExitRequested += delegate { _ = StopAndExitAsync(); };
        }
        catch (System.Exception) { tray = null; }
        AppWindow.Closing += AppWindow_Closing;
        // Cleanup runs on the real close, which only happens once exiting allowed it or the
        // platform closed the window.
        Closed += delegate { Cleanup(); };
    }

    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Once exiting is set, the close proceeds; ExitApplication depends on this when it calls
        // Close.
        if (exiting) return;
        // Otherwise the close is cancelled: with a visible tray icon the window hides and can be
        // reopened from the tray, without one it minimizes to stay reachable.
        args.Cancel = true;
        if (tray?.Visible == true) sender.Hide();
        else if (sender.Presenter is OverlappedPresenter presenter) presenter.Minimize();
    }

    private void ShowFromTray()
    {
        if (exiting) return;
        // A minimized window is restored before it is shown so it does not come back still
        // minimized.
        if (AppWindow.Presenter is OverlappedPresenter presenter &&
            presenter.State == OverlappedPresenterState.Minimized)
            presenter.Restore();
        AppWindow.Show();
        Activate();
        // Activate alone may not raise the window above others, so the native handle is also
        // pushed to the foreground.
        NativeTray.SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => _ = StopAndExitAsync();

    /// <summary>
    /// Stops a stoppable connection before deliberate application exit. A confirmed
    /// exit always ends the process. If the stop cannot be confirmed, the user can
    /// still force exit.
    /// </summary>
    private async Task StopAndExitAsync()
    {
        // A second click or tray command while an exit is running or done is ignored.
        if (exitInProgress || exiting) return;
        exitInProgress = true;
        ExitButton.IsEnabled = false;
        FooterStatus.Text = L10n.T("s0008");
        try
        {
            // The session decides whether the connection was stopped or needs no stopping; ExitNow
            // false means that could not be confirmed.
            var plan = await session.PrepareExitAsync();
            if (!plan.ExitNow)
            {
                // The window is brought back first, since the exit may have been requested from
                // the tray while it was hidden.
                ShowFromTray();
                var dialog = new ContentDialog
                {
                    Title = L10n.T("s0009"),
                    Content = (plan.Problem?.Display ?? Notice.Of("exit_unconfirmed", NoticeKind.Error).Display) +
                        L10n.T("s0010"),
                    PrimaryButtonText = L10n.T("s0011"),
                    CloseButtonText = L10n.T("s0012"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Root.XamlRoot
                };
                // Any result other than the primary button, including closing the dialog, keeps
                // the application running.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    FooterStatus.Text = L10n.T("s0013");
                    return;
                }
            }

            ExitApplication();
        }
        catch (System.Exception) { FooterStatus.Text = Notice.Of("client_error", NoticeKind.Error).Display; }
        finally
        {
            // After ExitApplication exiting is true, so the button stays disabled; on cancel or
            // error the guard and button are restored for another try.
            if (!exiting)
            {
                exitInProgress = false;
                ExitButton.IsEnabled = true;
            }
        }
    }

    private void ExitApplication()
    {
        // Set before Close so AppWindow_Closing does not cancel this close.
        exiting = true;
        tray?.Dispose();
        tray = null;
        Close();
        Application.Current.Exit();
    }

    /// <summary>
    /// Tears down everything tied to the window on the final close; it can run after
    /// ExitApplication or after a close the platform forced.
    /// </summary>
    private void Cleanup()
    {
        exiting = true;
        // Cancelling the lifetime first makes every pending continuation that checks it stop
        // before touching the closing UI.
        lifetime.Cancel();
        registration?.Close();
        registration = null;
        selectionRequest?.Cancel();
        ResetProcessState(true);
        connectionVisible = false;
        serviceRequest?.Cancel();
        StopStatusSubscription();
        countdown?.Stop();
        tray?.Dispose();
        tray = null;
        // Disposal is started without waiting, and skipped if the session was already disposed.
        if (!session.IsDisposed) _ = session.DisposeAsync().AsTask();
    }

    private void ShowConnection()
    {
        // Any pending region save is abandoned, as every other page switch except the library one
        // does.
        selectionVersion++;
        selectionRequest?.Cancel();
        // The connection page's state is reset even when it was already visible, so reopening it
        // always starts empty.
        ResetProcessState(true);
        ResetServiceState();
        ResetDiagnosticsState();
        connectionVisible = true;
        // With Connection as the target, LeavePage skips its own reset and connectionVisible stays
        // true.
        LeavePage(Page.Connection);
        UpdateNavigation(ConnectionNav);
        PageTitle.Text = L10n.T("s0014");
        PageSubtitle.Text = L10n.T("s0015");
        HeaderBadge.Text = L10n.T("s0016");
        // The process snapshot tools are shown only in developer mode.
        ProcessSnapshotPanel.Visibility = settings.DeveloperMode ? Visibility.Visible : Visibility.Collapsed;
        ProcessContext.Text = selectedGame is null
            ? L10n.T("s0017")
            : L10n.F("s0018", selectedGame.DisplayName);
    }

    /// <summary>
    /// Invalidates any process request by bumping the version and cancelling it; with clearList the
    /// process list is cleared too, otherwise only the endpoint snapshot.
    /// </summary>
    private void ResetProcessState(bool clearList)
    {
        processVersion++;
        processRequest?.Cancel();
        processRequest = null;
        // When the named controls are not available yet, only the version bump and cancel happen.
        if (EndpointRows is null) return;
        EndpointRows.ItemsSource = null;
        SnapshotSummary.Text = L10n.T("s0019");
        SnapshotIssues.Text = "";
        if (clearList)
        {
            // Guarded so that clearing the selection does not come back through
            // Process_SelectionChanged.
            processRendering = true;
            ProcessBox.ItemsSource = null;
            ProcessBox.SelectedItem = null;
            processRendering = false;
            ProcessListStatus.Text = L10n.T("s0020");
            ProcessIdentity.Text = L10n.T("s0021");
        }
        UpdateProcessButtons();
    }

    private void UpdateProcessButtons(bool busy = false)
    {
        ReadProcessesButton.IsEnabled = !busy;
        // A snapshot can be refreshed only when a process is selected, and neither button works
        // while a request runs.
        RefreshSnapshotButton.IsEnabled = !busy && ProcessBox.SelectedItem is InspectedProcess;
    }

    /// <summary>
    /// A result is current only while the connection page is visible, the window is alive, its
    /// token is not cancelled and its version is still the newest; for a snapshot the selected
    /// process must also still be the same one.
    /// </summary>
    private bool CurrentProcessRequest(int version, CancellationTokenSource request,
        InspectedProcess? process = null) =>
        connectionVisible && !lifetime.IsCancellationRequested && !request.IsCancellationRequested &&
        version == processVersion && (process is null || process.SameIdentity(ProcessBox.SelectedItem as InspectedProcess));

    /// <summary>
    /// Lists processes for the developer tools; every check after the await drops the result if the
    /// page changed or a newer request started.
    /// </summary>
    private async void ReadProcesses_Click(object sender, RoutedEventArgs e)
    {
        if (!connectionVisible || !settings.DeveloperMode) return;
        ResetProcessState(true);
        // Linked to the lifetime so closing the window cancels the request; disposed when the
        // handler finishes.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        processRequest = request;
        // Read after ResetProcessState has bumped the version, so it identifies this request.
        int version = processVersion;
        UpdateProcessButtons(true);
        ProcessListStatus.Text = L10n.T("s0022");
        try
        {
            var list = await processInspector.ListAsync(request.Token);
            if (!CurrentProcessRequest(version, request)) return;
            // The new list starts with nothing selected, and the guard keeps that from resetting
            // the snapshot view.
            processRendering = true;
            ProcessBox.ItemsSource = list.Processes;
            ProcessBox.SelectedIndex = -1;
            processRendering = false;
            // Joins the observed time and count with a truncation note and the scope label from
            // the inspector.
            ProcessListStatus.Text = L10n.F("s0023",
                list.ObservedAt, list.Processes.Count) +
                (list.Truncated ? L10n.T("s0024") : L10n.T("s0025")) +
                " · " + ProcessInspector.ScopeLabel(list.Scope);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
        catch (System.Exception error)
        {
            // An error is shown only if this request is still current, so a stale failure cannot
            // overwrite newer text.
            if (CurrentProcessRequest(version, request)) ProcessListStatus.Text = ProcessError(error);
        }
        finally
        {
            // Cleared only if no newer request has replaced the field in the meantime.
            if (ReferenceEquals(processRequest, request)) processRequest = null;
            // A stale request leaves the buttons alone, since the newer request or the reset owns
            // them.
            if (CurrentProcessRequest(version, request)) UpdateProcessButtons();
        }
    }

    private void Process_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by code and calls that arrive before the snapshot controls exist.
        if (processRendering || EndpointRows is null) return;
        // Keeps the list but drops the old snapshot and cancels any snapshot request for the
        // previous selection.
        ResetProcessState(false);
        ProcessIdentity.Text = ProcessBox.SelectedItem is InspectedProcess process
            ? L10n.F("s0026", process.Name, process.Pid, process.CreatedAtLabel)
            : L10n.T("s0021");
    }

    private async void RefreshSnapshot_Click(object sender, RoutedEventArgs e)
    {
        // The selection is captured now so the result can be checked against whatever is selected
        // when it returns.
        if (!connectionVisible || !settings.DeveloperMode || ProcessBox.SelectedItem is not InspectedProcess selected) return;
        ResetProcessState(false);
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        processRequest = request;
        int version = processVersion;
        UpdateProcessButtons(true);
        SnapshotSummary.Text = L10n.T("s0027");
        try
        {
            var snapshot = await processInspector.SnapshotAsync(selected, request.Token);
            // Besides the usual staleness checks, the snapshot must describe the same process
            // identity that was asked for.
            if (!CurrentProcessRequest(version, request, selected) || !snapshot.Process.SameIdentity(selected)) return;
            EndpointRows.ItemsSource = snapshot.Endpoints;
            SnapshotSummary.Text = L10n.F("s0028", snapshot.ObservedAt, snapshot.Endpoints.Count) +
                (snapshot.Issues.Count > 0 ? L10n.T("s0029") : L10n.T("s0030")) + " · " +
                (snapshot.Truncated ? L10n.T("s0031") : L10n.T("s0032")) +
                L10n.T("s0033");
            // Issue codes are turned into labels and joined with an ideographic comma; with no
            // issues and no endpoints an explicit empty message is shown instead.
            SnapshotIssues.Text = snapshot.Issues.Count > 0
                ? L10n.T("s0034") + string.Join("、", snapshot.Issues.Select(TableIssueLabel))
                : snapshot.Endpoints.Count == 0 ? L10n.T("s0035") : "";
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
        catch (System.Exception error)
        {
            // A stale failure is dropped; a current one clears the table and puts the error into
            // the summary.
            if (!CurrentProcessRequest(version, request, selected)) return;
            EndpointRows.ItemsSource = null;
            SnapshotIssues.Text = "";
            SnapshotSummary.Text = ProcessError(error);
        }
        finally
        {
            if (ReferenceEquals(processRequest, request)) processRequest = null;
            if (CurrentProcessRequest(version, request, selected)) UpdateProcessButtons();
        }
    }

    private void ClearProcessRecords_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the connection page is showing.
        if (connectionVisible) ResetProcessState(true);
    }

    /// <summary>
    /// The four known table codes map to protocol names; any other code gets one generic localized
    /// label.
    /// </summary>
    private static string TableIssueLabel(string issue) => issue switch
    {
        "tcp4_unavailable" => "TCP IPv4",
        "tcp6_unavailable" => "TCP IPv6",
        "udp4_unavailable" => "UDP IPv4",
        "udp6_unavailable" => "UDP IPv6",
        _ => L10n.T("s0036")
    };

    /// <summary>
    /// Only ProcessInspectException codes get specific messages; unknown codes and all other
    /// exception types fall back to generic texts.
    /// </summary>
    private static string ProcessError(System.Exception error) => error is ProcessInspectException process
        ? process.Code switch
        {
            "unsupported_platform" => L10n.T("s0037"),
            "process_unavailable" => L10n.T("s0038"),
            "stale_process" => L10n.T("s0039"),
            "snapshot_unavailable" => L10n.T("s0040"),
            _ => L10n.T("s0041")
        }
        : L10n.T("s0042");

    private void Register_Click(object sender, RoutedEventArgs args) => OpenRegistration(false);

    private void VerifyEmail_Click(object sender, RoutedEventArgs args) => OpenRegistration(true);

    /// <summary>
    /// Opens the verification window once whenever the session starts requiring email verification,
    /// and re-arms when the requirement goes away.
    /// </summary>
    private void QueueEmailVerification()
    {
        // Clearing the flag here lets a later requirement prompt again.
        if (!session.RequiresEmailVerification) { verificationPrompted = false; return; }
        if (verificationPrompted || !windowVisible || lifetime.IsCancellationRequested) return;
        // Set before queueing so renders in the meantime do not queue a second prompt.
        verificationPrompted = true;
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            // If the window was hidden before the callback ran, the flag is cleared so the next
            // visible render tries again.
            if (!windowVisible) { verificationPrompted = false; return; }
            if (!lifetime.IsCancellationRequested && !session.IsDisposed &&
                session.RequiresEmailVerification)
                OpenRegistration(true);
        }))
            verificationPrompted = false;
    }

    /// <summary>
    /// Keeps at most one registration window: the same mode is brought forward, the other mode is
    /// closed and replaced.
    /// </summary>
    private void OpenRegistration(bool existing)
    {
        if (lifetime.IsCancellationRequested) return;
        if (registration is not null)
        {
            if (registration.ExistingAccount == existing) { registration.Activate(); return; }
            registration.Close();
        }
        // Only the existing-account mode gets the typed username, trimmed; a new registration
        // starts empty.
        var window = new RegistrationWindow(existing, registrationCooldown, existing ? LoginUsername.Text.Trim() : "");
        registration = window;
        // The field is cleared only if it still points to this window, because a replaced window's
        // Closed event fires after the new one was stored.
        window.Closed += delegate { if (ReferenceEquals(registration, window)) registration = null; };
        window.Activate();
    }

    /// <summary>
    /// Lets the payment window start a browser purchase without waiting for it.
    /// </summary>
    internal void PurchaseInBrowserFromPaymentWindow() => _ = PurchaseInBrowserAsync();

    private async Task PurchaseInBrowserAsync()
    {
        if (session.IsDisposed) return;
        try { await session.PurchaseAsync(true); }
        catch (System.Exception) { SetLive(PaymentStatus, Notice.Of("client_error", NoticeKind.Error).Display); }
    }

    // The password boxes are cleared as soon as the dialog has closed.
    private async Task<string?> ReportPasswordAsync(bool create)
    {
        var password = new PasswordBox { Header = L10n.T("report_password"), MaxLength = EncryptedReport.MaxPasswordLength };
        var repeat = new PasswordBox { Header = L10n.T("report_repeat"), MaxLength = EncryptedReport.MaxPasswordLength };
        var message = new TextBlock { Text = create ? L10n.T("report_hint") : "", TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(password);
        if (create) panel.Children.Add(repeat);
        panel.Children.Add(message);
        var dialog = new ContentDialog
        {
            Title = L10n.T(create ? "report_lock" : "report_open"),
            Content = panel,
            XamlRoot = Content.XamlRoot,
            PrimaryButtonText = L10n.T(create ? "report_lock" : "report_unlock"),
            CloseButtonText = L10n.T("report_close"),
            DefaultButton = ContentDialogButton.Primary
        };
        // Keeps the dialog open while the password is shorter than the minimum or, when creating,
        // the two entries differ.
        dialog.PrimaryButtonClick += delegate(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            if (password.Password.Length < EncryptedReport.MinPasswordLength || (create && password.Password != repeat.Password))
            {
                args.Cancel = true;
                message.Text = L10n.T("report_invalid");
            }
        };
        bool accepted = await dialog.ShowAsync() == ContentDialogResult.Primary;
        // The password is read before the boxes are cleared below.
        string? result = accepted ? password.Password : null;
        password.Password = repeat.Password = "";
        return result;
    }

    /// <summary>
    /// Opens an encrypted report: pick a file, ask the password, read the whole file, decrypt it
    /// off the UI thread and show the text read-only.
    /// </summary>
    private async void OpenReport_Click(object sender, RoutedEventArgs args)
    {
        try
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".dat" } };
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            StorageFile? file = await picker.PickSingleFileAsync();
            // Cancelling the picker or the password dialog ends the handler with no message.
            if (file is null) return;
            string? password = await ReportPasswordAsync(false);
            if (password is null) return;
            using Stream stream = await file.OpenStreamForReadAsync();
            // Empty or oversized files are rejected by throwing, which lands in the outer catch
            // with the generic failure text.
            if (stream.Length <= 0 || stream.Length > EncryptedReport.MaxFileBytes)
                throw new InvalidDataException();
            byte[] data = new byte[(int)stream.Length];
            await stream.ReadExactlyAsync(data);
            // Decrypting runs on the thread pool; any failure there, such as a wrong password or
            // damaged data, also reaches the outer catch.
            byte[] json = await Task.Run(() => EncryptedReport.Decrypt(data, password));
            try
            {
                var box = new TextBox
                {
                    Text = Encoding.UTF8.GetString(json),
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true,
                    MinWidth = 340,
                    MaxHeight = 420
                };
                var dialog = new ContentDialog
                {
                    XamlRoot = Content.XamlRoot,
                    Title = L10n.T("report_open"),
                    Content = box,
                    CloseButtonText = L10n.T("report_close")
                };
                await dialog.ShowAsync();
                // The text box is emptied after the dialog closes.
                box.Text = "";
            }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        catch (System.Exception) { SetLive(DiagnosticsStatus, L10n.T("report_failed")); }
    }

    /// <summary>
    /// Invalidates the one-shot status request, stops any subscription and puts the service
    /// controls back to their start state.
    /// </summary>
    private void ResetServiceState()
    {
        serviceVersion++;
        serviceRequest?.Cancel();
        serviceRequest = null;
        StopStatusSubscription();
        if (ServiceStatusText is null) return;
        ServiceStatusText.Text = L10n.T("s0043");
        ServiceStatusButton.IsEnabled = true;
        // Live watching stays disabled until a status read succeeds.
        SetWatchButton(false, false);
    }

    /// <summary>
    /// The guard flag keeps ServiceWatch_Click from treating these assignments as a user action.
    /// </summary>
    private void SetWatchButton(bool isChecked, bool enabled)
    {
        serviceRendering = true;
        ServiceWatchButton.IsChecked = isChecked;
        ServiceWatchButton.IsEnabled = enabled;
        serviceRendering = false;
    }

    private bool CurrentServiceRequest(int version, CancellationTokenSource request) =>
        connectionVisible && !lifetime.IsCancellationRequested && !request.IsCancellationRequested &&
        version == serviceVersion;

    /// <summary>
    /// Reads the service status once; a reset first cancels an earlier read and stops a running
    /// subscription.
    /// </summary>
    private async void ServiceStatus_Click(object sender, RoutedEventArgs e)
    {
        if (!connectionVisible) return;
        ResetServiceState();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        serviceRequest = request;
        int version = serviceVersion;
        ServiceStatusButton.IsEnabled = false;
        ServiceStatusText.Text = L10n.T("s0044");
        try
        {
            var status = await controlClient.GetStatusAsync(request.Token);
            if (!CurrentServiceRequest(version, request)) return;
            ServiceStatusText.Text = DescribeStatus(status, L10n.T("s0045"));
            // The watch toggle is enabled only while the window is visible, because a subscription
            // cannot start when it is hidden.
            SetWatchButton(false, windowVisible);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
        catch (ControlException error)
        {
            // Control errors keep their code for the message; any other exception is reported as a
            // client error.
            if (CurrentServiceRequest(version, request))
                ServiceStatusText.Text = ServiceError(error.Code);
        }
        catch (System.Exception)
        {
            if (CurrentServiceRequest(version, request))
                ServiceStatusText.Text = ServiceError("client_error");
        }
        finally
        {
            if (ReferenceEquals(serviceRequest, request)) serviceRequest = null;
            // Re-enabling is left to the current request only, as with the process tools.
            if (CurrentServiceRequest(version, request)) ServiceStatusButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The user toggled live watching: checked starts a subscription, unchecked stops it and says
    /// so.
    /// </summary>
    private void ServiceWatch_Click(object sender, RoutedEventArgs e)
    {
        if (serviceRendering) return;
        if (ServiceWatchButton.IsChecked == true) StartStatusSubscription();
        else
        {
            StopStatusSubscription();
            ServiceStatusText.Text = L10n.T("s0046");
        }
    }

    private void StartStatusSubscription()
    {
        // When starting is not possible or a subscription already runs, the toggle is set back to
        // match the real state, keeping its enabled state.
        if (!connectionVisible || !windowVisible || statusSubscription is not null)
        {
            SetWatchButton(statusSubscription is not null, ServiceWatchButton.IsEnabled);
            return;
        }
        int version = ++subscriptionVersion;
        var queue = DispatcherQueue;
        // Each signal is queued onto this window's dispatcher together with the version it was
        // started under, so OnStatusSignal can drop signals from an older subscription.
        statusSubscription = controlClient.SubscribeStatus(false, signal =>
            queue.TryEnqueue(() => OnStatusSignal(version, signal)));
        ServiceStatusText.Text = L10n.T("s0047");
    }

    private void OnStatusSignal(int version, SubscriptionSignal signal)
    {
        // Drops signals from an old subscription or that arrive after a stop, a page change,
        // hiding or closing.
        if (version != subscriptionVersion || statusSubscription is null ||
            !connectionVisible || !windowVisible || lifetime.IsCancellationRequested)
            return;
        ServiceStatusText.Text = signal switch
        {
            StatusReceived received => DescribeStatus(received.Status,
                received.Initial || received.Resync ? L10n.T("s0048") : L10n.T("s0049")),
            SubscriptionInterrupted interrupted => ServiceError(interrupted.Code) +
                L10n.F("s0050", interrupted.RetryIn.TotalSeconds.ToString("0.#",
                    CultureInfo.InvariantCulture)),
            _ => ServiceStatusText.Text
        };
    }

    private void StopStatusSubscription()
    {
        // Bumped before anything else, so signals already queued for the old subscription are
        // ignored.
        subscriptionVersion++;
        var subscription = statusSubscription;
        statusSubscription = null;
        // The field is cleared before disposal is started, and disposal is not awaited.
        _ = subscription?.DisposeAsync().AsTask();
        // The toggle is unchecked unless the window is closing; the property pattern also covers
        // the toggle not existing yet.
        if (!lifetime.IsCancellationRequested && ServiceWatchButton is { IsChecked: true })
            SetWatchButton(false, ServiceWatchButton.IsEnabled);
    }

    private void OnWindowVisibility(bool visible)
    {
        // Repeated reports of the same visibility are ignored, since AppWindow_Changed reports on
        // every window change.
        if (windowVisible == visible) return;
        windowVisible = visible;
        UpdateSessionVisibility();
        // Hiding stops a running subscription; showing the window again does not restart it, so
        // the user has to check the toggle again.
        if (visible || statusSubscription is null) return;
        StopStatusSubscription();
        if (!lifetime.IsCancellationRequested && ServiceStatusText is not null)
            ServiceStatusText.Text = L10n.T("s0051");
    }

    /// <summary>
    /// A minimized window counts as not visible, just like a hidden one.
    /// </summary>
    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args) =>
        OnWindowVisibility(sender.IsVisible && sender.Presenter is not OverlappedPresenter
        { State: OverlappedPresenterState.Minimized });

    /// <summary>
    /// Builds the multi-line status text: mode, state and login, connection check, internet, then
    /// the target and last error when present, and the start time.
    /// </summary>
    private string DescribeStatus(StatusSnapshot status, string mode)
    {
        var lines = new List<string>
        {
            L10n.F("s0052", mode),
            L10n.F("s0055", ErrorText.StateName(status.State),
                status.LoggedIn ? L10n.T("s0053") : L10n.T("s0054")),
            status.Owner == LineageOwner.Other ? L10n.T("s0056") :
                StatusPresenter.ConnectionCheck(status.Conditions),
            L10n.F("s0057", ErrorText.InternetName(status.Internet))
        };
        var target = status.Target;
        if (target is not null)
        {
            // The target is looked up in the loaded catalog; unknown game or region ids are shown
            // raw.
            var gameInfo = games.FirstOrDefault(item => item.Id == target.GameId);
            var region = gameInfo?.Regions.FirstOrDefault(item => item.Id == target.GameRegionId);
            lines.Add(L10n.F("s0058", gameInfo?.DisplayName ?? target.GameId,
                region?.Label ?? target.GameRegionId, target.NodeId));
        }
        if (status.LastError is { } last)
            lines.Add(L10n.F("s0059", ErrorText.Status(last)));
        lines.Add(L10n.F("s0060", StatusPresenter.LocalTime(status.Since)));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// First line names the failure by code; the second is guidance when the code maps to a known
    /// failure, otherwise the code text.
    /// </summary>
    private static string ServiceError(string code)
    {
        string text = code switch
        {
            "service_not_installed" => L10n.T("s0061"),
            "service_not_running" => L10n.T("s0062"),
            _ => L10n.T("s0063")
        };
        var guidance = ErrorText.FailureOf(code) is { } failure ? ErrorText.Guidance(failure) : null;
        return text + "\n" + (guidance ?? ErrorText.Code(code));
    }

    /// <summary>
    /// Creates the session with its own control client, token store and a UI adapter on this
    /// window's dispatcher, and renders on every Changed event.
    /// </summary>
    private void InitializeSession()
    {
        session = new ClientSession(new ControlClient(), new AccountTokenStore(),
            new DispatcherQueueUi(DispatcherQueue));
        payments = new WindowPaymentLauncher(this);
        session.PaymentLauncher = payments;
        session.Changed += RenderSession;

        // The timer is only created here; RenderStream decides when it runs.
        countdown = DispatcherQueue.CreateTimer();
        countdown.Interval = TimeSpan.FromSeconds(1);
        countdown.Tick += delegate { RenderStream(); };
        DiagnosticsNotice.Text = DiagnosticsExport.Disclosure;
        PrivacyCollect.Text = L10n.T("privacy.collect");
        PrivacyOptOut.Text = L10n.T("privacy.opt_out");
        PrivacyExport.Text = L10n.T("privacy.export");
    }

    /// <summary>
    /// Renders before starting so the first phase shows at once; a failure to start is shown on the
    /// login status line.
    /// </summary>
    private async void StartSession()
    {
        RenderSession();
        try { await session.StartAsync(); }
        catch (System.Exception) { SetLive(LoginStatus, Notice.Of("client_error", NoticeKind.Error).Display); }
    }

    /// <summary>
    /// The catalog is converted to the session's game type; nothing is sent after disposal.
    /// </summary>
    private void SetSessionCatalog(List<Game> loaded)
    {
        if (!session.IsDisposed)
            session.SetCatalog(loaded.Select(game => game.ToCatalogGame()).ToList());
    }

    private void SelectSessionGame(string? gameId, string? gameRegionId)
    {
        if (session is { IsDisposed: false }) session.SelectGame(gameId, gameRegionId);
    }

    private void SelectSessionGameRegion(string? gameRegionId)
    {
        // Also skipped while RenderGames is rebuilding the grid.
        if (session is { IsDisposed: false } && !rendering) session.SelectGameRegion(gameRegionId);
    }

    private void UpdateSessionVisibility()
    {
        // The session is told whether the acceleration view is shown and whether the window is
        // visible.
        if (session is { IsDisposed: false })
            session.SetVisibility(AccelerationPageVisible, windowVisible);
    }

    /// <summary>
    /// Copies the session state into the account, route, status, navigation and tray views; it runs
    /// on every session Changed event and after each page switch.
    /// </summary>
    private void RenderSession()
    {
        // Returns early before InitializeSession, after disposal and once the window is closing.
        if (session is null || session.IsDisposed || lifetime.IsCancellationRequested) return;
        sessionRendering = true;
        try
        {
            var presentation = session.Presentation;
            RenderGuidance();
            // Any payment window is closed once the account is no longer logged in.
            if (session.Phase != AccountPhase.LoggedIn) payments?.CloseForAccountChange();
            RenderAccount();
            RenderRoutes();
            RenderStatus(presentation);
            string state = session.Phase switch
            {
                AccountPhase.LoggedIn => L10n.T("s0053"),
                AccountPhase.LoginRequired => L10n.T("s0054"),
                AccountPhase.LoggingOut => L10n.T("s0065"),
                _ => L10n.T("s0066")
            };
            NavStatus.Text = "● " + presentation.Headline + " · " + state;
            AutomationProperties.SetName(NavStatus, L10n.F("s0067", presentation.Headline, state));
            tray?.SetTip(presentation.TrayText);
        }
        finally { sessionRendering = false; }
        // Queued after the guard is cleared so the follow-up work is not seen as rendering.
        QueueAutoNavigation();
        QueueEmailVerification();
    }

    // Startup owns at most one account-page navigation. After it resolves or
    // the user chooses another page, account transitions update only that page.
    private void QueueAutoNavigation()
    {
        // Runs only while startup navigation is still pending, nothing is queued yet, the account
        // page is showing and the user is logged in.
        if (!autoNavigatePending || autoNavigateQueued || page != Page.Account ||
            session.Phase != AccountPhase.LoggedIn) return;
        autoNavigateQueued = true;
        // Queued rather than run now so navigation happens after the current render; the
        // conditions are checked again when it runs.
        DispatcherQueue.TryEnqueue(() =>
        {
            autoNavigateQueued = false;
            // ShowLibrary goes through LeavePage, which clears the pending flag so this happens
            // once.
            if (autoNavigatePending && page == Page.Account &&
                session.Phase == AccountPhase.LoggedIn && !lifetime.IsCancellationRequested)
                ShowLibrary(false);
        });
    }

    private void RenderGuidance()
    {
        var issue = session.ServiceIssue;
        // The guidance banner is open exactly while the session reports a service issue.
        ServiceGuidance.IsOpen = issue is not null;
        if (issue is null) return;
        ServiceGuidance.Title = issue.Title;
        SetLive(ServiceGuidanceText, issue.Guidance);
    }

    private void RenderAccount()
    {
        var phase = session.Phase;
        // The spinner shows for all four transitional phases, with a message for logging in,
        // logging out or the rest.
        bool checking = phase is AccountPhase.Starting or AccountPhase.Checking
            or AccountPhase.LoggingIn or AccountPhase.LoggingOut;
        AccountChecking.Visibility = checking ? Visibility.Visible : Visibility.Collapsed;
        AccountProgress.IsActive = checking;
        AccountCheckingText.Text = phase switch
        {
            AccountPhase.LoggingIn => L10n.T("s0068"),
            AccountPhase.LoggingOut => L10n.T("s0069"),
            _ => L10n.T("s0070")
        };

        bool needsLogin = phase is AccountPhase.LoginRequired or AccountPhase.LoggingIn;
        LoginForm.Visibility = needsLogin ? Visibility.Visible : Visibility.Collapsed;
        // The login form stays visible while logging in, but its inputs only work in
        // LoginRequired, so a second submit cannot start.
        LoginButton.IsEnabled = LoginUsername.IsEnabled = LoginPassword.IsEnabled =
            phase == AccountPhase.LoginRequired;
        // The login retry button hides while a service issue is shown, since the guidance banner
        // has its own retry.
        LoginRetryButton.Visibility = session.CanRetry && session.ServiceIssue is null
            ? Visibility.Visible : Visibility.Collapsed;
        SetLive(LoginStatus, needsLogin ? session.AccountNotice?.Display ?? "" : "");
        // The notice kind picks the brush: errors use the error brush, any other kind or no notice
        // the muted brush.
        LoginStatus.Foreground = (Brush)Application.Current.Resources[
            session.AccountNotice?.Kind == NoticeKind.Error ? "ErrorBrush" : "MutedBrush"];

        AccountSummary.Visibility = phase == AccountPhase.LoggedIn ? Visibility.Visible : Visibility.Collapsed;
        LogoutButton.IsEnabled = phase == AccountPhase.LoggedIn;
        if (phase == AccountPhase.LoggedIn)
        {
            string expiry = session.LoginExpiresAt is { } expiresAt
                ? L10n.F("s0071", StatusPresenter.LocalTime(expiresAt))
                : L10n.T("s0072");
            SetLive(AccountSummaryText, expiry + (session.AccountNotice is { } notice
                ? "\n" + notice.Display : ""));
        }
        // sessionRendering is true here, so this assignment does not echo back into
        // SetTelemetryAsync.
        TelemetryToggle.IsOn = session.TelemetryEnabled == true;
        // A null telemetry value means unknown: the toggle shows off and cannot be changed.
        TelemetryToggle.IsEnabled = session.TelemetryEnabled is not null;
        RenderMembership(phase == AccountPhase.LoggedIn);
    }

    private void RenderMembership(bool loggedIn)
    {
        // Membership is hidden when logged out or when the session marks membership as
        // unsupported.
        MembershipPanel.Visibility = loggedIn && !session.MembershipUnsupported ? Visibility.Visible : Visibility.Collapsed;
        if (!loggedIn || session.MembershipUnsupported) return;
        // Shows the summary with an optional notice below it, the notice alone without a summary,
        // or a fallback text when both are missing.
        string text = session.MembershipSummary is { } summary
            ? summary + (session.MembershipNotice is { } notice ? "\n" + notice.Display : "")
            : session.MembershipNotice?.Display ?? L10n.T("s0073");
        SetLive(MembershipStatusText, text);
        SetLive(MembershipDevicesText, session.DevicesSummary ?? "");
        MembershipDevicesText.Visibility = session.DevicesSummary is null ? Visibility.Collapsed : Visibility.Visible;
        // Both purchase buttons are disabled while a payment is busy, and refresh while membership
        // is loading.
        PurchaseButton.IsEnabled = PurchaseInBrowserButton.IsEnabled = !session.PaymentBusy;
        RefreshMembershipButton.IsEnabled = !session.MembershipLoading;
        SetLive(PaymentStatus, session.PaymentNotice?.Display ?? "");
    }

    private void RenderRoutes()
    {
        bool ready = session.Phase == AccountPhase.LoggedIn;
        // The item list is rebuilt only when the session gives a different list instance; the
        // selection below is set again on every render.
        if (!ReferenceEquals(shownRegions, session.ExitRegions))
        {
            shownRegions = session.ExitRegions;
            ExitRegionBox.ItemsSource = session.ExitRegions.Select(region => new ExitRegionItem(region)).ToList();
        }
        // The selection is found by id in the bound items; no match leaves the box with nothing
        // selected.
        ExitRegionBox.SelectedItem = (ExitRegionBox.ItemsSource as List<ExitRegionItem>)?
            .FirstOrDefault(item => item.Id == session.SelectedExitRegionId);
        ExitRegionBox.IsEnabled = ready && session.ExitRegions.Count > 0;

        if (!ReferenceEquals(shownNodes, session.Nodes))
        {
            shownNodes = session.Nodes;
            NodeBox.ItemsSource = session.Nodes.Select(node => new NodeItem(node)).ToList();
        }
        NodeBox.SelectedItem = (NodeBox.ItemsSource as List<NodeItem>)?
            .FirstOrDefault(item => item.Id == session.SelectedNode?.Id);
        NodeBox.IsEnabled = ready && session.Nodes.Count > 0;
        RefreshRoutesButton.IsEnabled = ready && !session.RoutesLoading;
        GoToLoginLink.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        // Precedence: logged out, then routes loading, then nodes loading, then the route notice
        // or nothing.
        string text = !ready ? L10n.T("s0074")
            : session.RoutesLoading ? L10n.T("s0075")
            : session.NodesLoading ? L10n.T("s0076")
            : session.RouteNotice?.Display ?? "";
        SetLive(RouteStatus, text);
    }

    private void RenderStatus(StatusPresentation presentation)
    {
        AccelerateButton.Content = presentation.ActionLabel;
        AccelerateButton.IsEnabled = presentation.ActionEnabled;
        AutomationProperties.SetName(AccelerateButton, presentation.ActionLabel);
        AutomationProperties.SetHelpText(AccelerateButton, presentation.ActionHelp);
        ToolTipService.SetToolTip(AccelerateButton, presentation.ActionHelp);
        // When the main action is Purchase, the payment notice is shown under the button instead
        // of the command notice.
        SetLive(CommandStatus, (presentation.Action == PrimaryAction.Purchase
            ? session.PaymentNotice : session.CommandNotice)?.Display ?? "");

        SetLive(StatusHeadline, presentation.Headline);
        StatusNextStep.Text = presentation.NextStep;
        string? lastError = presentation.LastError;
        string? codeText = session.AuthorizationDeniedText;
        // When the session has its own text for an authorization denial, that text replaces the
        // generic denial text inside the last-error line, compared ordinally.
        if (lastError is not null && codeText is not null)
            lastError = lastError.Replace(ErrorText.Status(StatusCode.AuthorizationDenied),
                codeText, StringComparison.Ordinal);
        StatusLastError.Text = lastError ?? "";
        StatusLastError.Visibility = lastError is null ? Visibility.Collapsed : Visibility.Visible;
        StatusPurchaseLink.Visibility = session.PurchaseSuggested ? Visibility.Visible : Visibility.Collapsed;
        StatusPurchaseLink.IsEnabled = !session.PaymentBusy;
        StatusTarget.Text = L10n.F("s0077", presentation.Game, presentation.GameRegion, presentation.Route);
        StatusGeneration.Text = presentation.GenerationLine;
        // An empty generation line collapses its row.
        StatusGeneration.Visibility = presentation.GenerationLine.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        StatusConditions.Text = presentation.ConditionsLine;
        StatusRtt.Text = presentation.RttLine;
        StatusTraffic.Text = presentation.TrafficLine;
        StatusInternet.Text = presentation.InternetLine;
        StatusSince.Text = presentation.SinceLine;
        RenderStream();
    }

    // A private one-second tick is active only for visible content that needs it.
    private void RenderStream()
    {
        if (session.IsDisposed) return;
        // The stream text is computed for the session's current time; null hides the line.
        string? text = session.StreamText(session.Now);
        StatusStream.Text = text ?? "";
        StatusStream.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        // The timer runs only while there is text, the acceleration view is shown and the window
        // is visible; each tick comes back here, so the timer stops itself once the text goes
        // away.
        if (text is not null && AccelerationPageVisible && windowVisible) countdown?.Start();
        else countdown?.Stop();
    }

    /// <summary>
    /// Sets text and announces it to screen readers as a live region change.
    /// </summary>
    private static void SetLive(TextBlock block, string text)
    {
        // Identical text is skipped so a render does not repeat the announcement.
        if (block.Text == text) return;
        block.Text = text;
        // Empty text is never announced, and no peer is made when nothing listens for live region
        // events.
        if (text.Length == 0 || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
        var peer = FrameworkElementAutomationPeer.FromElement(block) ??
            FrameworkElementAutomationPeer.CreatePeerForElement(block);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await LoginAsync();

    private async void LoginPassword_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Enter submits, and marking it handled stops further handling of the key.
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        e.Handled = true;
        await LoginAsync();
    }

    // The password box is cleared after every attempt.
    private async Task LoginAsync()
    {
        // Only the LoginRequired phase accepts a login, so repeated submits during LoggingIn are
        // ignored.
        if (session.IsDisposed || session.Phase != AccountPhase.LoginRequired) return;
        // The password goes to the session wrapped in a SecretString; the username is passed as
        // typed, without trimming.
        var secret = new SecretString(LoginPassword.Password);
        try
        {
            await session.LoginAsync(LoginUsername.Text, secret);
        }
        catch (System.Exception) { SetLive(LoginStatus, Notice.Of("client_error", NoticeKind.Error).Display); }
        finally { LoginPassword.Password = ""; }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (session.IsDisposed || session.Phase != AccountPhase.LoggedIn) return;
        var status = session.Status;
        // Signing out asks for confirmation only when this client owns a connection that is not
        // idle. A failed dialog counts as cancelled.
        if (status is { Owner: LineageOwner.Self } &&
            status.State is not ControlState.Idle)
        {
            var dialog = new ContentDialog
            {
                Title = L10n.T("s0078"),
                Content = L10n.T("s0079"),
                PrimaryButtonText = L10n.T("s0080"),
                CloseButtonText = L10n.T("s0081"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Root.XamlRoot
            };
            try
            {
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            }
            catch (System.Exception) { return; }
        }
        try
        {
            // Errors here are shown under the account summary.
            await session.LogoutAsync();
        }
        catch (System.Exception) { SetLive(AccountSummaryText, Notice.Of("client_error", NoticeKind.Error).Display); }
    }

    private async void Purchase_Click(object sender, RoutedEventArgs e)
    {
        // When a payment window is already open it is brought forward and no new purchase starts.
        if (session.IsDisposed || payments?.TryActivate() == true) return;
        try { await session.PurchaseAsync(false); }
        catch (System.Exception) { SetLive(PaymentStatus, Notice.Of("client_error", NoticeKind.Error).Display); }
    }

    private async void PurchaseInBrowser_Click(object sender, RoutedEventArgs e) => await PurchaseInBrowserAsync();

    private async void RefreshMembership_Click(object sender, RoutedEventArgs e)
    {
        if (session.IsDisposed) return;
        // A failed refresh is shown on the membership status line.
        try { await session.RefreshMembershipAsync(); }
        catch (System.Exception) { SetLive(MembershipStatusText, Notice.Of("client_error", NoticeKind.Error).Display); }
    }

    private async void Telemetry_Toggled(object sender, RoutedEventArgs e)
    {
        // Changes set by RenderAccount are ignored through the render guard.
        if (sessionRendering || session.IsDisposed) return;
        try
        {
            // A false result and an exception both show the client error; the toggle itself is not
            // reset here.
            if (!await session.SetTelemetryAsync(TelemetryToggle.IsOn))
                SetLive(AccountSummaryText, Notice.Of("client_error", NoticeKind.Error).Display);
        }
        catch (System.Exception) { SetLive(AccountSummaryText, Notice.Of("client_error", NoticeKind.Error).Display); }
    }

    /// <summary>
    /// Shared by the login retry and the service guidance retry buttons; an error is shown next to
    /// whichever was clicked.
    /// </summary>
    private async void Retry_Session_Click(object sender, RoutedEventArgs e)
    {
        try { await session.RetryAsync(); }
        catch (System.Exception)
        {
            SetLive(sender == ServiceRetryButton ? ServiceGuidanceText : LoginStatus,
                Notice.Of("client_error", NoticeKind.Error).Display);
        }
    }

    private async void RefreshRoutes_Click(object sender, RoutedEventArgs e)
    {
        try { await session.RefreshRoutesAsync(); }
        catch (System.Exception) { SetLive(RouteStatus, Notice.Of("client_error", NoticeKind.Error).Display); }
    }

    private void ExitRegion_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only user choices reach the session; selections set during RenderRoutes are ignored.
        if (!sessionRendering && ExitRegionBox.SelectedItem is ExitRegionItem item)
            session.SelectExitRegion(item.Id);
    }

    private void Node_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!sessionRendering && NodeBox.SelectedItem is NodeItem item)
            session.SelectNode(item.Id);
    }

    /// <summary>
    /// Runs whatever the presentation offers as the main action; an action not listed in the switch
    /// does nothing.
    /// </summary>
    private async void Accelerate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            switch (session.Presentation.Action)
            {
                case PrimaryAction.Purchase:
                    // For Purchase, an open payment window is activated.
                    // StartAccelerationAsync is called only when there is none to activate.
                    if (payments?.TryActivate() != true) await session.StartAccelerationAsync();
                    break;
                case PrimaryAction.Start:
                    await session.StartAccelerationAsync();
                    break;
                case PrimaryAction.Stop:
                // Repair is handled by stopping, the same as Stop.
                case PrimaryAction.Repair:
                    await session.StopAccelerationAsync();
                    break;
            }
        }
        catch (System.Exception) { SetLive(CommandStatus, Notice.Of("client_error", NoticeKind.Error).Display); }
    }

    /// <summary>
    /// Bumping the version abandons an export in flight; its later steps see the mismatch and stop.
    /// </summary>
    private void ResetDiagnosticsState()
    {
        exportVersion++;
        if (DiagnosticsStatus is null) return;
        DiagnosticsStatus.Text = "";
        ExportDiagnosticsButton.IsEnabled = true;
    }

    /// <summary>
    /// Exports diagnostics as an encrypted file: get the JSON from the session, ask a password,
    /// encrypt off the UI thread, pick a file and write it.
    /// </summary>
    private async void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (!connectionVisible || session.IsDisposed) return;
        // Each await below is followed by a version and page check, so leaving the page or
        // starting a newer export abandons this one.
        int version = ++exportVersion;
        ExportDiagnosticsButton.IsEnabled = false;
        SetLive(DiagnosticsStatus, L10n.T("s0082"));
        try
        {
            var result = await session.ExportDiagnosticsAsync();
            if (version != exportVersion || !connectionVisible) return;
            // Without JSON the session's problem notice is shown, or a generic error when it has
            // none.
            if (result.Json is null)
            {
                SetLive(DiagnosticsStatus, result.Problem?.Display ?? Notice.Of("client_error", NoticeKind.Error).Display);
                return;
            }
            string? password = await ReportPasswordAsync(true);
            if (version != exportVersion || !connectionVisible) return;
            if (password is null)
            {
                SetLive(DiagnosticsStatus, Notice.Of("export_cancelled", NoticeKind.Info).Text);
                return;
            }
            byte[] protectedData = await Task.Run(() => EncryptedReport.Encrypt(result.Json, password));
            if (version != exportVersion || !connectionVisible) return;
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = Path.GetFileNameWithoutExtension(result.SuggestedFileName) ?? "lordaro-diagnostics"
            };
            picker.FileTypeChoices.Add("LordaRo DAT", new List<string> { ".dat" });
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            StorageFile? file = await picker.PickSaveFileAsync();
            if (version != exportVersion || !connectionVisible) return;
            if (file is null)
            {
                SetLive(DiagnosticsStatus, Notice.Of("export_cancelled", NoticeKind.Info).Text);
                return;
            }
            await FileIO.WriteBytesAsync(file, protectedData);
            // After the write only the version is checked, so a file that was saved is still
            // reported unless a reset or newer export replaced this one.
            if (version != exportVersion) return;
            // The success line joins the saved notice and the file name, plus the session's
            // summary when there is one.
            SetLive(DiagnosticsStatus, L10n.F("s0083",
                Notice.Of("export_saved", NoticeKind.Success).Text, file.Name) +
                (result.Summary is { } summary ? " · " + summary : ""));
        }
        catch (System.Exception)
        {
            // Any failure in the chain, including picker or write errors, shows the write-failed
            // notice, but only for the current export.
            if (version == exportVersion)
                SetLive(DiagnosticsStatus, Notice.Of("export_write_failed", NoticeKind.Error).Display);
        }
        finally
        {
            // A superseded export leaves the button to the reset that replaced it.
            if (version == exportVersion) ExportDiagnosticsButton.IsEnabled = true;
        }
    }

    private async void Root_Loaded(object sender, RoutedEventArgs e)
    {
        if (loaded) return;
        loaded = true;
        // StartSession is not awaited, so the catalog starts loading while the session starts.
        StartSession();
        await LoadCatalogAsync();
    }

    /// <summary>
    /// Fetches the catalog, then loads the saved preferences and artwork for it on the thread pool,
    /// and only then replaces the window's data and renders.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        RetryButton.Visibility = Visibility.Collapsed;
        FooterStatus.Text = L10n.T("s0084");
        try
        {
            var loadedGames = await catalog.ListAsync(lifetime.Token);
            var (loadedPreferences, loadedArtwork) = await Task.Run(
                () => (LocalLibrary.Load(loadedGames), LocalLibrary.LoadArtwork(loadedGames)), lifetime.Token);
            // Nothing is assigned once the window is closing.
            if (lifetime.IsCancellationRequested) return;
            games = loadedGames;
            preferences = loadedPreferences;
            artwork = loadedArtwork;
            // The session gets the catalog before the grid renders and selects a game.
            SetSessionCatalog(games);
            RenderGames();
            FooterStatus.Text = LibrarySummary();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (System.Exception)
        {
            if (lifetime.IsCancellationRequested) return;
            GameCount.Text = L10n.T("s0085");
            FooterStatus.Text = L10n.T("s0086");
            // On failure the count and footer show an error and the retry button appears.
            RetryButton.Visibility = Visibility.Visible;
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the reload so it cannot start two loads at once.
        RetryButton.IsEnabled = false;
        try { await LoadCatalogAsync(); }
        finally { RetryButton.IsEnabled = true; }
    }

    private string LibrarySummary()
    {
        // With 10 games of which 7 are available, the text is formatted with 7 and 3.
        int available = games.Count(game => game.Available);
        return L10n.F("s0087", available, games.Count - available);
    }

    private void RenderGames()
    {
        if (GameGrid is null || UpcomingGrid is null) return;
        string query = SearchBox.Text.Trim();
        // A game matches when it passes the favorites filter and the trimmed query appears,
        // ignoring case, in its display name, source name or id; an empty query matches
        // everything.
        var matching = games.Where(game =>
            (!favoritesOnly || preferences.Favorites.Contains(game.Id)) &&
            (query.Length == 0 ||
             game.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             game.SourceDisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             game.Id.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        var available = matching.Where(game => game.Available).ToList();
        // The available-only filter leaves the upcoming section empty.
        var upcoming = availableOnly ? new List<Game>() : matching.Where(game => !game.Available).ToList();
        string? previous = selectedGame?.Id;

        // The guard keeps the selection events from clearing the grid from clearing the selected
        // game.
        rendering = true;
        GameGrid.Items.Clear();
        foreach (var game in available) GameGrid.Items.Add(CreateCard(game));
        UpcomingGrid.Items.Clear();
        foreach (var game in upcoming) UpcomingGrid.Items.Add(CreateCard(game));
        rendering = false;

        // The single-count text is used when upcoming games are filtered out or there are none.
        GameCount.Text = availableOnly || upcoming.Count == 0
            ? L10n.F("s0088", available.Count)
            : L10n.F("s0089", available.Count, upcoming.Count);
        UpcomingExpander.Header = L10n.F("s0090", upcoming.Count);
        UpcomingExpander.Visibility = upcoming.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyLibrary.Visibility = available.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // An empty favorites list gets its own empty-state text; otherwise the message depends on
        // whether a search is active.
        bool noFavorites = favoritesOnly && preferences.Favorites.Count == 0;
        EmptyTitle.Text = noFavorites ? L10n.T("s0091") : L10n.T("s0092");
        EmptyMessage.Text = noFavorites ? L10n.T("s0093")
            : query.Length > 0 ? L10n.T("s0094") : L10n.T("s0095");

        // The previous game is selected again by its index among the available cards; setting the
        // index after the guard is cleared goes through GameGrid_SelectionChanged.
        int index = available.FindIndex(game => game.Id == previous);
        GameGrid.SelectedIndex = index;
        // When the previous game is no longer listed, the selection and details are cleared.
        if (index < 0) SelectGame(null);
        ResizeCards();
    }

    /// <summary>
    /// Builds a library card: a coloured art area with the name, artwork over it when present, then
    /// name, kind and a support badge with a star for favorites.
    /// </summary>
    private GridViewItem CreateCard(Game game)
    {
        var art = new Grid
        {
            Height = 150,
            CornerRadius = new CornerRadius(14, 14, 0, 0),
            Background = (Brush)Application.Current.Resources["AccentSoftBrush"]
        };
        art.Children.Add(new TextBlock
        {
            Text = game.DisplayName,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(14),
            VerticalAlignment = VerticalAlignment.Bottom,
            Foreground = (Brush)Application.Current.Resources["AccentBrush"]
        });
        // The image is added after the name text, so loaded artwork covers it and failed artwork
        // collapses to show the name again.
        if (artwork.TryGetValue(game.Id, out var bytes))
        {
            var image = new Image { Stretch = Stretch.UniformToFill };
            // Hidden from screen readers, since the card's automation name already describes the
            // game.
            AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
            _ = SetArtworkAsync(image, bytes, 520);
            art.Children.Add(image);
        }

        var info = new StackPanel { Padding = new Thickness(16), Spacing = 8 };
        info.Children.Add(new TextBlock
        {
            Text = game.DisplayName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2
        });
        info.Children.Add(new TextBlock
        {
            Text = game.KindLabel,
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"]
        });
        info.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(9, 4, 9, 4),
            CornerRadius = new CornerRadius(6),
            Background = (Brush)Application.Current.Resources[game.Available ? "AccentSoftBrush" : "PanelAltBrush"],
            Child = new TextBlock
            {
                Text = (preferences.Favorites.Contains(game.Id) ? "★  " : "") + game.SupportLabel,
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources[game.Available ? "AccentBrush" : "MutedBrush"]
            }
        });

        var body = new StackPanel();
        body.Children.Add(art);
        body.Children.Add(info);
        // The Game is kept in Tag so selection handlers can get it back from the card.
        var card = new GridViewItem
        {
            Tag = game,
            Margin = new Thickness(0, 0, 14, 18),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = new Border
            {
                Background = (Brush)Application.Current.Resources["PanelBrush"],
                BorderBrush = (Brush)Application.Current.Resources["StrokeBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Child = body
            }
        };
        // Name, kind and support are joined with full-width commas to form the spoken name of the
        // card.
        AutomationProperties.SetName(card, $"{game.DisplayName}，{game.KindLabel}，{game.SupportLabel}");
        return card;
    }

    private void GameGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while RenderGames is rebuilding the grid.
        if (!rendering) SelectGame((GameGrid.SelectedItem as GridViewItem)?.Tag as Game);
    }

    /// <summary>
    /// Fills the detail panel for a game, or clears it for null, and picks the region to show and
    /// send to the session.
    /// </summary>
    private void SelectGame(Game? game)
    {
        // When the session already has this game selected, its region is kept, so a grid rebuild
        // does not lose a region chosen but not saved.
        string? keptRegion = game is not null && session is { IsDisposed: false } &&
            session.SelectedGame?.Id == game.Id
            ? session.SelectedGameRegion?.Id
            : null;
        // A new selection drops any process snapshot and abandons a pending region save.
        ResetProcessState(true);
        selectionVersion++;
        selectionRequest?.Cancel();
        selectedGame = game;
        DetailTitle.Text = game?.DisplayName ?? L10n.T("s0096");
        DetailFallback.Text = game?.DisplayName ?? "LORDARO";
        DetailImage.Source = null;
        // The image is made visible again because a failed load for the previous game collapses
        // it.
        DetailImage.Visibility = Visibility.Visible;
        if (game is not null && artwork.TryGetValue(game.Id, out var bytes))
            _ = SetArtworkAsync(DetailImage, bytes, 680);
        DetailSubtitle.Text = game is null ? L10n.T("s0097") : game.KindLabel;
        CatalogSupportCaption.Text = game is null ? "" : game.ToCatalogGame().SupportCaption;
        FavoriteButton.IsEnabled = game is not null;
        bool favorite = game is not null && preferences.Favorites.Contains(game.Id);
        FavoriteButton.Content = favorite ? L10n.T("s0098") : L10n.T("s0099");
        AutomationProperties.SetName(FavoriteButton, favorite ? L10n.T("s0100") : L10n.T("s0101"));

        RegionBox.ItemsSource = game?.Regions;
        RegionBox.DisplayMemberPath = "Caption";
        // Regions can be picked only for available games that have at least one selectable region.
        RegionBox.IsEnabled = game is { Available: true } && game.Regions.Any(region => region.Selectable);
        RegionBox.SelectedItem = null;
        string? selectedRegion = null;
        // Order of choice: the kept session region, then the saved preference, then shared for
        // shared_route games.
        string? preferred = keptRegion ??
            (game is not null && preferences.Regions.TryGetValue(game.Id, out var saved) ? saved : null);
        if (preferred is null && game is not null && game.SupportStatus == "shared_route")
            preferred = "shared";
        // The preferred id is used only when a selectable region has it; for example a
        // shared_route game with no saved choice selects its region with id shared if that one is
        // selectable, and otherwise nothing.
        if (game is { Available: true } && preferred is not null)
        {
            RegionBox.SelectedItem = game.Regions.FirstOrDefault(region => region.Id == preferred && region.Selectable);
            selectedRegion = (RegionBox.SelectedItem as Region)?.Id;
        }
        RegionHint.Text = RegionHintText(game, RegionBox.SelectedItem as Region);
        // The status reports saved only when a preference for this available game exists, even if
        // a kept region differs from it.
        SelectionStatus.Text = game is { Available: true } && preferences.Regions.ContainsKey(game.Id)
            ? L10n.T("s0107") : L10n.T("s0108");
        UpdateSaveButton();
        // Unavailable games are sent to the session as no game.
        SelectSessionGame(game is { Available: true } ? game.Id : null, selectedRegion);
    }

    /// <summary>
    /// A region change makes any pending save stale and marks the choice as not yet saved.
    /// </summary>
    private void Region_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        selectionVersion++;
        selectionRequest?.Cancel();
        // The null checks cover events that arrive before these controls exist.
        if (SelectionStatus is not null) SelectionStatus.Text = L10n.T("s0109");
        if (RegionHint is not null) RegionHint.Text = RegionHintText(selectedGame, RegionBox.SelectedItem as Region);
        UpdateSaveButton();
        SelectSessionGameRegion((RegionBox.SelectedItem as Region)?.Id);
    }

    /// <summary>
    /// The hint comes from the first rule that applies: no game, a known hint key for the selected
    /// region, shared route, series, unavailable, then whether the game has regions.
    /// </summary>
    private static string RegionHintText(Game? game, Region? selected)
    {
        if (game is null) return L10n.T("s0102");
        if (game.Available && CatalogText.RegionHintKey(selected?.Id) is { } key) return L10n.T(key);
        if (game.SupportStatus == "shared_route") return CatalogText.Region("shared", "Game library route");
        if (game.ItemKind == "series") return L10n.T("s0103");
        if (!game.Available) return L10n.T("s0104");
        return game.Regions.Count == 0 ? L10n.T("s0105") : L10n.T("s0106");
    }

    private void UpdateSaveButton()
    {
        if (SaveRegionButton is null) return;
        // Saving needs an available game and a selectable region.
        SaveRegionButton.IsEnabled = selectedGame is { Available: true } &&
            RegionBox.SelectedItem is Region { Selectable: true };
    }

    /// <summary>
    /// Saves the region with the catalog service first, then stores it in the local preferences.
    /// </summary>
    private async void SaveRegion_Click(object sender, RoutedEventArgs e)
    {
        var game = selectedGame;
        if (game is not { Available: true } || RegionBox.SelectedItem is not Region { Selectable: true } region) return;
        // A newer save replaces an older one; the older one's token is cancelled.
        selectionRequest?.Cancel();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        selectionRequest = request;
        int version = ++selectionVersion;
        SaveRegionButton.IsEnabled = false;
        SelectionStatus.Text = L10n.T("s0110");
        try
        {
            await catalog.SelectAsync(game.Id, region.Id, request.Token);
            // The result is dropped if the request was cancelled, a newer save or selection
            // started, or the game or region shown changed during the call.
            if (request.IsCancellationRequested || version != selectionVersion ||
                selectedGame?.Id != game.Id || (RegionBox.SelectedItem as Region)?.Id != region.Id)
                return;
            // The previous value is kept so the in-memory preferences can be put back if writing
            // them to disk fails.
            bool hadPrevious = preferences.Regions.TryGetValue(game.Id, out var previous);
            preferences.Regions[game.Id] = region.Id;
            if (LocalLibrary.Save(preferences, games))
            {
                SelectionStatus.Text = L10n.T("s0111");
                return;
            }
            // Restores the earlier region, or removes the entry when there was none.
            if (hadPrevious) preferences.Regions[game.Id] = previous!;
            else preferences.Regions.Remove(game.Id);
            SelectionStatus.Text = L10n.T("s0112");
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
        catch (System.Exception)
        {
            // A current failure is shown; a stale one is ignored.
            if (!request.IsCancellationRequested && version == selectionVersion)
                SelectionStatus.Text = L10n.T("s0113");
        }
        finally
        {
            if (ReferenceEquals(selectionRequest, request)) selectionRequest = null;
            // The button is updated only for the current save while the window is alive.
            if (!lifetime.IsCancellationRequested && version == selectionVersion) UpdateSaveButton();
        }
    }

    /// <summary>
    /// Toggles the favorite in memory, writes it, and reverts the in-memory change if the write
    /// fails.
    /// </summary>
    private void Favorite_Click(object sender, RoutedEventArgs e)
    {
        var game = selectedGame;
        if (game is null) return;
        bool wasFavorite = preferences.Favorites.Contains(game.Id);
        if (wasFavorite) preferences.Favorites.Remove(game.Id);
        else preferences.Favorites.Add(game.Id);
        if (!LocalLibrary.Save(preferences, games))
        {
            if (wasFavorite) preferences.Favorites.Add(game.Id);
            else preferences.Favorites.Remove(game.Id);
            FooterStatus.Text = L10n.T("s0114");
            return;
        }
        FooterStatus.Text = wasFavorite ? L10n.T("s0115") : L10n.T("s0116");
        // Re-rendering updates the star on the card and the favorites-only list.
        RenderGames();
    }

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => RenderGames();

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag decides: available means available-only, any other tag means
        // all; both buttons are then set so exactly one is checked.
        availableOnly = (string)((ToggleButton)sender).Tag == "available";
        AllFilter.IsChecked = !availableOnly;
        AvailableFilter.IsChecked = availableOnly;
        RenderGames();
    }

    private void Library_Click(object sender, RoutedEventArgs e) => ShowLibrary(false);

    private void Favorites_Click(object sender, RoutedEventArgs e) => ShowLibrary(true);

    private void Connection_Click(object sender, RoutedEventArgs e) => ShowConnection();

    private void Account_Click(object sender, RoutedEventArgs e) => ShowAccount(true);

    /// <summary>
    /// Switches the visible page; any page other than the connection page also resets that page's
    /// state.
    /// </summary>
    private void LeavePage(Page next)
    {
        if (next != Page.Connection)
        {
            ResetProcessState(true);
            ResetServiceState();
            ResetDiagnosticsState();
            connectionVisible = false;
        }
        page = next;
        // Any page switch ends startup auto-navigation; ShowAccount sets it again only for the
        // startup call.
        autoNavigatePending = false;
        AccountPanel.Visibility = next == Page.Account ? Visibility.Visible : Visibility.Collapsed;
        ConnectionPanel.Visibility = next == Page.Connection ? Visibility.Visible : Visibility.Collapsed;
        InformationPanel.Visibility = next == Page.Help ? Visibility.Visible : Visibility.Collapsed;
        // The library and detail panels show together for both the favorites and library pages.
        LibraryPanel.Visibility = DetailPanel.Visibility =
            AccelerationPageVisible ? Visibility.Visible : Visibility.Collapsed;
        UpdateSessionVisibility();
        // Scrolling to the top is queued, and skipped if another page was chosen before it ran.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!lifetime.IsCancellationRequested && page == next)
                WorkspaceScroll.ChangeView(null, 0, null, true);
        });
    }

    private void ShowLibrary(bool favorites)
    {
        // The page is switched before the favorites filter is set, and RenderGames then applies
        // the filter.
        LeavePage(favorites ? Page.Favorites : Page.Library);
        favoritesOnly = favorites;
        UpdateNavigation(favorites ? FavoritesNav : LibraryNav);
        PageTitle.Text = favorites ? L10n.T("s0117") : L10n.T("s0118");
        PageSubtitle.Text = favorites ? L10n.T("s0119") : L10n.T("s0120");
        HeaderBadge.Text = favorites ? L10n.T("s0117") : L10n.T("s0118");
        RenderGames();
        RenderSession();
    }

    private void ShowAccount(bool userInitiated)
    {
        selectionVersion++;
        selectionRequest?.Cancel();
        LeavePage(Page.Account);
        // Only the non-user call from the constructor re-arms auto-navigation after LeavePage
        // cleared it.
        if (!userInitiated) autoNavigatePending = true;
        UpdateNavigation(AccountNav);
        PageTitle.Text = L10n.T("s0121");
        PageSubtitle.Text = L10n.T("s0122");
        HeaderBadge.Text = L10n.T("s0121");
        RenderSession();
        // Membership is refreshed without waiting, only when the user opened the page.
        if (userInitiated) _ = session.RefreshMembershipAsync();
    }

    private void Help_Click(object sender, RoutedEventArgs e) =>
        ShowInformation(L10n.T("s0123"),
            L10n.T("s0124") + L10n.T("s0125") + L10n.T("s0126") + L10n.T("s0127") +
            L10n.T("s0128") + L10n.T("s0129") + L10n.T("s0130"));

    private void SetWindowIcon()
    {
        // A missing icon file is skipped, and any error while setting the icon is ignored.
        try
        {
            string icon = Path.Combine(AppContext.BaseDirectory, "Assets", "LordaRo.ico");
            if (File.Exists(icon)) AppWindow.SetIcon(icon);
        }
        catch (System.Exception) { }
    }

    /// <summary>
    /// Fills the about section; the guard stops the toggle and language handlers from saving while
    /// the stored values are loaded.
    /// </summary>
    private void InitializeAbout()
    {
        AboutVersion.Text = VersionText();
        developerRendering = true;
        DeveloperToggle.IsOn = settings.DeveloperMode;
        var items = LanguageBox.Items.OfType<ComboBoxItem>();
        // When no item's tag matches the stored language, the last item is selected.
        LanguageBox.SelectedItem = items.FirstOrDefault(item => (string)item.Tag == settings.Language) ?? items.Last();
        developerRendering = false;
    }

    private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by code and items without a string tag.
        if (developerRendering || LanguageBox.SelectedItem is not ComboBoxItem { Tag: string language }) return;
        string previous = settings.Language;
        settings.Language = language;
        if (settings.Save())
        {
            LanguageStatus.Text = L10n.T("s0131");
            return;
        }
        // When saving fails, both the setting and the box go back to the previous language, with
        // the guard raised.
        settings.Language = previous;
        developerRendering = true;
        LanguageBox.SelectedItem = LanguageBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string)item.Tag == previous);
        developerRendering = false;
        LanguageStatus.Text = L10n.T("s0132");
    }

    /// <summary>
    /// Builds the version label from the entry assembly: major.minor.build, plus up to 12
    /// characters after a plus sign in the informational version.
    /// </summary>
    private static string VersionText()
    {
        var assembly = Assembly.GetEntryAssembly();
        var version = assembly?.GetName().Version;
        string number = version is null
            ? L10n.T("s0133")
            : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        string? informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        int plus = informational?.IndexOf('+') ?? -1;
        // With 1.2.3+abcdef1234567890 the text after the plus is trimmed and cut to abcdef123456;
        // no plus sign gives the label without that part.
        string commit = informational is not null && plus >= 0 ? informational[(plus + 1)..].Trim() : "";
        if (commit.Length > 12) commit = commit[..12];
        return commit.Length > 0 ? L10n.F("s0134", number, commit) : L10n.F("s0135", number);
    }

    /// <summary>
    /// Saves developer mode; if saving fails, the setting and toggle go back and an error is shown.
    /// </summary>
    private void DeveloperToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (developerRendering) return;
        bool enabled = DeveloperToggle.IsOn;
        settings.DeveloperMode = enabled;
        if (settings.Save())
        {
            DeveloperStatus.Text = enabled ? L10n.T("s0136") : L10n.T("s0137");
            return;
        }
        settings.DeveloperMode = !enabled;
        developerRendering = true;
        DeveloperToggle.IsOn = !enabled;
        developerRendering = false;
        DeveloperStatus.Text = L10n.T("s0138");
    }

    /// <summary>
    /// Shows the help page with the given title and text, abandoning a pending region save like the
    /// other page switches.
    /// </summary>
    private void ShowInformation(string title, string text)
    {
        selectionVersion++;
        selectionRequest?.Cancel();
        LeavePage(Page.Help);
        UpdateNavigation(HelpNav);
        PageTitle.Text = InformationTitle.Text = title;
        PageSubtitle.Text = L10n.T("s0139");
        HeaderBadge.Text = L10n.T("s0140");
        InformationText.Text = text;
    }

    private void UpdateNavigation(Button selected)
    {
        foreach (var button in new[] { FavoritesNav, LibraryNav, ConnectionNav, AccountNav, HelpNav })
        {
            bool current = button == selected;
            button.Background = (Brush)Application.Current.Resources[current ? "AccentSoftBrush" : "SidebarBrush"];
            button.Foreground = (Brush)Application.Current.Resources[current ? "AccentBrush" : "MutedBrush"];
            button.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            // Unselected buttons get a transparent border instead of the stroke brush.
            button.BorderBrush = current
                ? (Brush)Application.Current.Resources["StrokeBrush"]
                : new SolidColorBrush(Colors.Transparent);
            AutomationProperties.SetHelpText(button, current ? L10n.T("s0141") : L10n.T("s0142"));
        }
    }

    /// <summary>
    /// Decodes artwork bytes into the image at a limited width and collapses the image if decoding
    /// fails.
    /// </summary>
    private static async Task SetArtworkAsync(Image image, byte[] bytes, int decodeWidth)
    {
        var bitmap = new BitmapImage { DecodePixelWidth = decodeWidth };
        // The bitmap is set as the source first so the failure paths can tell whether the image
        // still shows it.
        image.Source = bitmap;
        bitmap.ImageFailed += delegate
        {
            // Collapses only when no later call has replaced the source, so a late failure cannot
            // hide newer artwork.
            if (ReferenceEquals(image.Source, bitmap)) image.Visibility = Visibility.Collapsed;
        };
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            using var writer = new DataWriter(stream);
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            // The stream is detached so disposing the writer does not close it before the bitmap
            // reads it.
            writer.DetachStream();
            // Rewound so the decoder reads from the first byte.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
        }
        catch (System.Exception)
        {
            if (ReferenceEquals(image.Source, bitmap)) image.Visibility = Visibility.Collapsed;
        }
    }

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 1000 pixels the nav column, padding and brand subtitle shrink; below 1180 the
        // details column is removed and the detail panel moves under the library.
        double width = e.NewSize.Width;
        bool compact = width < 1180;
        NavColumn.Width = new GridLength(width < 1000 ? 180 : 216);
        WorkspaceContent.Padding = new Thickness(width < 1000 ? 20 : 32, 28, width < 1000 ? 20 : 32, 20);
        BrandSubtitle.Visibility = width < 1000 ? Visibility.Collapsed : Visibility.Visible;
        // At 1100 pixels wide the nav keeps 216 and padding 32, but the layout is compact and the
        // details panel sits in row 1.
        DetailsColumn.Width = new GridLength(compact ? 0 : 320);
        Grid.SetColumn(DetailPanel, compact ? 0 : 1);
        Grid.SetRow(DetailPanel, compact ? 1 : 0);
        LibraryPanel.Margin = new Thickness(0, 0, compact ? 0 : 24, compact ? 24 : 0);
        ResizeCards();
    }

    private void Library_SizeChanged(object sender, SizeChangedEventArgs e) => ResizeCards();

    /// <summary>
    /// Fits cards into columns of about 232 pixels: at least one column, each card 18 pixels under
    /// the column width and kept between 170 and 290.
    /// </summary>
    private void ResizeCards()
    {
        if (LibraryPanel is null || GameGrid is null || UpcomingGrid is null) return;
        double available = Math.Max(140, LibraryPanel.ActualWidth);
        // A 1000-pixel panel gives 4 columns and cards of 232; a 600-pixel panel gives 2 columns
        // and cards of 282.
        int columns = Math.Max(1, (int)(available / 232));
        // The lower clamp wins for narrow panels: 140 pixels gives one column and 122, raised to
        // 170.
        double width = Math.Min(290, Math.Max(170, available / columns - 18));
        foreach (GridViewItem item in GameGrid.Items) item.Width = width;
        foreach (GridViewItem item in UpcomingGrid.Items) item.Width = width;
    }
}
