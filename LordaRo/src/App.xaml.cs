/*
 * Starts the desktop app and holds the small parts its launch relies on: crash hooks, saved
 * settings, a hidden native window that owns the notification-area icon, and window sizing and
 * title bar colors. On launch, App first looks for another instance's hidden tray window. If it
 * finds one, it posts a show request to it and exits; otherwise it loads Settings to pick the
 * language before any text is read, then tidies up and opens the main window. TrayIcon turns shell
 * callbacks and menu commands into its OpenRequested and StopAndExitRequested events.
 * WindowAppearance fits a window into its display's work area and styles its title bar.
 */
using System.Runtime.InteropServices;
using LordaRo.AppModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace LordaRo;

/// <summary>
/// The program's start: crash recording, the saved language, one instance, then the main window.
/// </summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        // Both handlers are attached in the constructor, so failures during OnLaunched are
        // recorded too; an unobserved task fault is counted as non-fatal because it only surfaces
        // when the faulted task is collected.
        UnhandledException += (_, args) => CrashReport.Record(args.Exception, fatal: true);
        TaskScheduler.UnobservedTaskException += (_, args) => CrashReport.Record(args.Exception, fatal: false);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // A second launch brings the running one forward and ends.
        if (TrayIcon.SignalRunningInstance())
        {
            // Returning right after Exit means a second process never loads settings or touches
            // reports, profiles or telemetry.
            Exit();
            return;
        }
        // Texts are read from here on, so the language is set first.
        L10n.Initialize(Settings.Load().Language);
        CrashReport.MigrateLegacyReports();
        PrivateBrowserProfile.CleanOrphans();
        // The start report is not awaited; if its task faults and nobody observes it, the handler
        // registered in the constructor records it as non-fatal.
        _ = AppTelemetry.ReportStartAsync();
        var window = new MainWindow();
        // The exit report is tied to the main window's Closed event, so closing that window is
        // what counts as leaving.
        window.Closed += (_, _) => AppTelemetry.ReportExit();
        window.Activate();
    }
}

/// <summary>
/// Persists the user's choices as JSON with fixed snake_case property names, so renaming a C#
/// property does not change the stored keys.
/// </summary>
internal sealed class Settings
{
    // A settings file is a few hundred bytes; reject an oversized one without reading it and
    // cap the parser depth before trusting bytes a same-account process or damaged file could have replaced.
    const int SettingsLimit = 4096;
    /// <summary>
    /// Per-user local data path; the legacy file for migration is the same path with a .json
    /// extension.
    /// </summary>
    static readonly string SettingsPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordaRo", "settings.dat");

    // Off on a fresh install, remembered across restarts after a deliberate enable.
    [System.Text.Json.Serialization.JsonPropertyName("developer_mode")]
    public bool DeveloperMode { get; set; }

    // An older .json settings file is migrated on first read, and every failure degrades to defaults
    // rather than crashing startup.
    public static Settings Load()
    {
        try
        {
            var json = Control.PrivateUserFile.ReadOrMigrate(SettingsPath, System.IO.Path.ChangeExtension(SettingsPath, ".json"), "settings", SettingsLimit);
            // The settings object is flat, so depth 4 is ample; deeper input throws JsonException,
            // which the catch below turns into defaults.
            var options = new System.Text.Json.JsonSerializerOptions { MaxDepth = 4 };
            // A file whose JSON is the literal null deserializes to null and is replaced by
            // defaults.
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Settings>(json, options) ?? new Settings();
            // A stored code that L10n does not support, for example "xx", is reset to "system", so
            // L10n.Initialize only ever receives a supported code or "system".
            if (loaded.Language != "system" && !L10n.Supported.Contains(loaded.Language))
            {
                loaded.Language = "system";
            }
            return loaded;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException or System.IO.InvalidDataException or NotSupportedException or System.Security.Cryptography.CryptographicException)
        {
            // Only the listed exception types become defaults (developer mode off, language
            // "system"); any other exception still propagates out of Load.
            return new Settings();
        }
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can report a failed save without a try block.
    /// </summary>
    public bool Save()
    {
        try
        {
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this);
            // Uses the same limit as Load, so a file this method writes can always be read back;
            // an oversized result writes nothing.
            if (bytes.Length > SettingsLimit) return false;
            Control.PrivateUserFile.Write(SettingsPath, "settings", bytes, replaceExisting: true);
            return true;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { return false; }
    }

    /// <summary>
    /// "system" is both the default and the value Load falls back to for an unsupported code.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("language")]
    public string Language { get; set; } = "system";
}

// Notification area entry for the running app, with an explicit Stop and Exit command.

internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Held in a field so the delegate whose function pointer went into the window class is not
    /// garbage-collected while the window can still call it.
    /// </summary>
    readonly NativeTray.WindowProcedure procedure;
    readonly nint window;
    /// <summary>
    /// Zero when registration failed; WindowProcedure checks for that before treating a message as
    /// the taskbar-recreated broadcast.
    /// </summary>
    readonly uint taskbarCreated;
    nint icon;
    bool disposed;
    string tip = "LordaRo";
    internal const string WindowClass = "LordaRo.TrayWindow";
    internal const int CommandOpen = 1;
    internal const int CommandStopAndExit = 2;
    /// <summary>
    /// Sent by SignalRunningInstance from a second launch; it is a distinct offset from
    /// CallbackMessage, so the two never collide.
    /// </summary>
    internal const uint ShowRequestMessage = WmApp + 2;
    const uint WmApp = 0x8000;
    const uint CallbackMessage = WmApp + 1;
    const uint IconId = 1;

    internal event Action OpenRequested;
    internal event Action StopAndExitRequested;
    /// <summary>
    /// True only while the shell has accepted the icon; a failed add leaves it false until a later
    /// taskbar recreation succeeds.
    /// </summary>
    internal bool Visible { get; private set; }

    internal TrayIcon()
    {
        procedure = WindowProcedure;
        var instance = NativeTray.GetModuleHandle(null);
        var classInfo = new NativeTray.WindowClassEx
        {
            Size = (uint)Marshal.SizeOf<NativeTray.WindowClassEx>(),
            Procedure = Marshal.GetFunctionPointerForDelegate(procedure),
            Instance = instance,
            ClassName = WindowClass,
        };
        // Error 1410 is ERROR_CLASS_ALREADY_EXISTS: the class is still registered while another
        // TrayIcon's window lives, and is reused rather than treated as a failure. Dispose
        // unregisters it, so a later TrayIcon registers its own procedure.
        if (NativeTray.RegisterClassEx(ref classInfo) == 0 && Marshal.GetLastPInvokeError() != 1410)
            throw new System.ComponentModel.Win32Exception();
        // This hidden window receives tray callbacks, menu commands and the show request, and its
        // class name is what a second launch searches for.
        window = NativeTray.CreateWindowEx(0x00000080, WindowClass, "LordaRo", 0x80000000,
            0, 0, 0, 0, nint.Zero, nint.Zero, instance, nint.Zero);
        if (window == nint.Zero) throw new System.ComponentModel.Win32Exception();
        taskbarCreated = NativeTray.RegisterWindowMessage("TaskbarCreated");

        int size = SmallIconSize();
        icon = LoadApplicationIcon(size);
        if (icon == nint.Zero) icon = CreateIcon(size);
        // A failed add does not throw; the icon is retried when the taskbar is recreated.
        Visible = Add();
    }

    internal void SetTip(string text)
    {
        if (disposed || text == tip) return;
        // The text is stored even while hidden, so a later Add shows the latest tip; truncation
        // keeps it within the shell's 128-character tip field, leaving room for the terminator.
        tip = text.Length <= 127 ? text : text[..127];
        if (!Visible) return;
        var data = Data(0x00000004 | 0x00000080); // NIF_TIP | NIF_SHOWTIP
        NativeTray.Shell_NotifyIcon(1, ref data); // NIM_MODIFY
    }

    // A second launch asks the already-running instance to surface.
    internal static bool SignalRunningInstance()
    {
        // Matches on the class name alone, with any window title.
        var existing = NativeTray.FindWindow(WindowClass, null);
        if (existing == nint.Zero) return false;
        // A background instance has no process foreground right; without this grant Windows leaves the
        // second launch's taskbar button flashing instead of restoring the already-running window.
        if (NativeTray.GetWindowThreadProcessId(existing, out var processId) != 0)
            NativeTray.AllowSetForegroundWindow(processId);
        // If the post fails this returns false, and OnLaunched carries on as a first instance.
        return NativeTray.PostMessage(existing, ShowRequestMessage, nint.Zero, nint.Zero);
    }

    /// <summary>
    /// Idempotent; the icon is removed while its owner window still exists, then the icon handle,
    /// the window and finally the class are released.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (Visible)
        {
            var data = Data(0);
            NativeTray.Shell_NotifyIcon(2, ref data); // NIM_DELETE
            Visible = false;
        }
        if (icon != nint.Zero) NativeTray.DestroyIcon(icon);
        icon = nint.Zero;
        NativeTray.DestroyWindow(window);
        NativeTray.UnregisterClass(WindowClass, NativeTray.GetModuleHandle(null));
    }

    bool Add()
    {
        var data = Data(0x00000001 | 0x00000002 | 0x00000004 | 0x00000080); // NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP
        if (!NativeTray.Shell_NotifyIcon(0, ref data)) return false; // NIM_ADD
        // Version 4 makes the callback carry the event in the low word of lParam and the cursor
        // position in wParam, which WindowProcedure decodes; a failed version call is ignored.
        data.VersionOrTimeout = 4; // NOTIFYICON_VERSION_4
        NativeTray.Shell_NotifyIcon(4, ref data); // NIM_SETVERSION
        return true;
    }

    /// <summary>
    /// Builds the whole structure each time with the current icon and tip; the flags decide which
    /// fields the shell actually reads.
    /// </summary>
    NativeTray.NotifyIconData Data(uint flags) => new()
    {
        Size = (uint)Marshal.SizeOf<NativeTray.NotifyIconData>(),
        Window = window,
        Id = IconId,
        Flags = flags,
        CallbackMessage = CallbackMessage,
        Icon = icon,
        Tip = tip,
        Info = "",
        InfoTitle = "",
    };

    nint WindowProcedure(nint hwnd, uint message, nint wParam, nint lParam)
    {
        try
        {
            if (message == CallbackMessage)
            {
                var action = (uint)(lParam.ToInt64() & 0xFFFF);
                if (action == 0x007B) // WM_CONTEXTMENU from NOTIFYICON_VERSION_4
                    ShowMenu((short)(wParam.ToInt64() & 0xFFFF), (short)((wParam.ToInt64() >> 16) & 0xFFFF));
                else if (action is 0x0203 or 0x0400 or 0x0401) // WM_LBUTTONDBLCLK, NIN_SELECT, NIN_KEYSELECT
                    OpenRequested?.Invoke();
                return nint.Zero;
            }
            if (message == 0x0111) // WM_COMMAND
            {
                // The low word of wParam holds the menu item id; unknown ids fall through to
                // DefWindowProc.
                switch ((int)(wParam.ToInt64() & 0xFFFF))
                {
                    case CommandOpen: OpenRequested?.Invoke(); return nint.Zero;
                    case CommandStopAndExit: StopAndExitRequested?.Invoke(); return nint.Zero;
                }
            }
            if (message == ShowRequestMessage)
            {
                OpenRequested?.Invoke();
                return nint.Zero;
            }
            // Explorer broadcasts this after it restarts, which drops every tray icon, so the icon
            // is added again.
            if (message == taskbarCreated && taskbarCreated != 0 && !disposed)
            {
                Visible = Add();
                return nint.Zero;
            }
        }
        catch (Exception) { }
        // Exceptions thrown by event handlers are swallowed above, and the message then gets
        // default handling.
        return NativeTray.DefWindowProc(hwnd, message, wParam, lParam);
    }

    void ShowMenu(int x, int y)
    {
        var menu = NativeTray.CreatePopupMenu();
        if (menu == nint.Zero) return;
        try
        {
            NativeTray.AppendMenu(menu, 0, CommandOpen, L10n.T("s0219"));
            NativeTray.AppendMenu(menu, 0x0800, 0, null);
            NativeTray.AppendMenu(menu, 0, CommandStopAndExit, L10n.T("s0220"));
            NativeTray.SetMenuDefaultItem(menu, CommandOpen, 0);
            // The window must be foreground for the menu to close when the user clicks elsewhere;
            // the WM_NULL posted afterwards lets the menu finish dismissing.
            NativeTray.SetForegroundWindow(window);
            var direction = NativeTray.GetSystemMetrics(40) != 0 ? 8u : 0u; // SM_MENUDROPALIGNMENT -> TPM_RIGHTALIGN
            NativeTray.TrackPopupMenuEx(menu, direction | 0x20u | 0x0002u, x, y, window, nint.Zero); // TPM_BOTTOMALIGN | TPM_RIGHTBUTTON
            NativeTray.PostMessage(window, 0, nint.Zero, nint.Zero); // WM_NULL
        }
        finally { NativeTray.DestroyMenu(menu); }
    }

    /// <summary>
    /// Without a per-window DPI this uses the system-wide metric; anything outside 16 to 64, for
    /// example 80, becomes 16.
    /// </summary>
    int SmallIconSize()
    {
        var fromWindow = NativeTray.GetDpiForWindow(window);
        var value = fromWindow == 0 ? NativeTray.GetSystemMetrics(49) : NativeTray.GetSystemMetricsForDpi(49, fromWindow);
        return value is < 16 or > 64 ? 16 : value;
    }

    /// <summary>
    /// Any failure or a missing file gives zero, which makes the constructor draw the fallback
    /// icon.
    /// </summary>
    static nint LoadApplicationIcon(int size)
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "LordaRo.ico");
            return System.IO.File.Exists(path)
                ? NativeTray.LoadImage(nint.Zero, path, 1, size, size, 0x00000010)
                : nint.Zero;
        }
        catch (Exception) { return nint.Zero; }
    }

    // Fallback artwork only: a dark L shape on a green rounded square.
    static nint CreateIcon(int size)
    {
        var pixels = new int[size * size];
        // The corner radius is a quarter of the size, so 4 pixels for a 16-pixel icon.
        double rounded = size / 4.0;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // dx and dy are distances from the nearest corner circle's centre, and are non-zero
            // only inside the corner bands. At size 16, pixel (0,0) gives 3.5² + 3.5² = 24.5 > 16
            // and stays transparent, while (1,1) gives 12.5 and is painted.
            double dx = x < rounded ? rounded - x - 0.5 : x >= size - rounded ? x - (size - rounded) + 0.5 : 0;
            double dy = y < rounded ? rounded - y - 0.5 : y >= size - rounded ? y - (size - rounded) + 0.5 : 0;
            if (dx * dx + dy * dy > rounded * rounded) continue;
            bool stem = x >= size * 0.30 && x < size * 0.46 && y >= size * 0.20 && y < size * 0.80;
            bool foot = x >= size * 0.30 && x < size * 0.72 && y >= size * 0.64 && y < size * 0.80;
            pixels[y * size + x] = stem || foot ? unchecked((int)0xFF111318) : unchecked((int)0xFFB7ED53);
        }
        var info = new NativeTray.BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<NativeTray.BitmapInfoHeader>(),
            Width = size,
            Height = -size,
            Planes = 1,
            BitCount = 32,
        };
        var color = NativeTray.CreateDIBSection(nint.Zero, ref info, 0, out var bits, nint.Zero, 0);
        if (color == nint.Zero) return NativeTray.LoadIcon(nint.Zero, NativeTray.IdiApplication);
        // Monochrome bitmap rows are padded to 16-bit words: size 16 gives (31 / 16) * 2 * 16 = 32
        // bytes.
        var mask = new byte[(size + 15) / 16 * 2 * size];
        var pin = GCHandle.Alloc(mask, GCHandleType.Pinned);
        try
        {
            Marshal.Copy(pixels, 0, bits, pixels.Length);
            var maskBitmap = NativeTray.CreateBitmap(size, size, 1, 1, pin.AddrOfPinnedObject());
            var iconInfo = new NativeTray.IconInfo { IsIcon = true, Mask = maskBitmap, Color = color };
            var result = NativeTray.CreateIconIndirect(ref iconInfo);
            // CreateIconIndirect copies both bitmaps, so they are deleted here whether or not it
            // succeeded.
            NativeTray.DeleteObject(color);
            if (maskBitmap != nint.Zero) NativeTray.DeleteObject(maskBitmap);
            return result == nint.Zero ? NativeTray.LoadIcon(nint.Zero, NativeTray.IdiApplication) : result;
        }
        finally { pin.Free(); }
    }
}

internal static class WindowAppearance
{
    /// <summary>
    /// Caps the requested size to the display's work area minus a margin. For example, a width of
    /// 1200 on a 1024-wide work area becomes 976, and Math.Max keeps both sides at least 1 on a
    /// tiny area.
    /// </summary>
    internal static void Apply(Window window, int width, int height)
    {
        if (window.Content is FrameworkElement content) content.Language = L10n.Locale;
        var display = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary);
        var work = display.WorkArea;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(
            Math.Min(width, Math.Max(1, work.Width - 48)),
            Math.Min(height, Math.Max(1, work.Height - 64))));
        // Icon and title bar failures are ignored; the resize above has already been applied.
        try
        {
            var icon = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "LordaRo.ico");
            if (System.IO.File.Exists(icon)) window.AppWindow.SetIcon(icon);
            // When customization is unsupported, the window keeps the icon but uses default title
            // bar colors.
            if (!AppWindowTitleBar.IsCustomizationSupported()) return;
            var bar = window.AppWindow.TitleBar;
            var background = Microsoft.UI.ColorHelper.FromArgb(255, 0x10, 0x12, 0x16);
            var foreground = Microsoft.UI.ColorHelper.FromArgb(255, 0xF3, 0xF6, 0xFA);
            bar.BackgroundColor = bar.ButtonBackgroundColor = background;
            bar.InactiveBackgroundColor = bar.ButtonInactiveBackgroundColor = background;
            bar.ForegroundColor = bar.ButtonForegroundColor = foreground;
            bar.InactiveForegroundColor = bar.ButtonInactiveForegroundColor =
                Microsoft.UI.ColorHelper.FromArgb(255, 0xA4, 0xAE, 0xBD);
            bar.ButtonHoverBackgroundColor = Microsoft.UI.ColorHelper.FromArgb(255, 0x2D, 0x34, 0x3D);
            bar.ButtonHoverForegroundColor = foreground;
        }
        catch (Exception) { }
    }
}
