/*
 * Hosts the web app in a WebView2 control inside a borderless WPF window, and runs a small state
 * machine of four screens: Splash, Web, Offline and Problem. OnLoaded calls StartAsync, which
 * checks for the runtime, creates the environment, calls ConfigureWebView and then Navigate to the
 * Active origin; OnNavigationCompleted then either reveals the page or drops to the offline
 * screen. On the Web screen a health timer probes the Active origin, and repeated failures lead to
 * ShowOffline, where a back-off countdown drives RetryAsync. When a store endpoint is cached,
 * RetryAsync searches the local network and enters store mode. In that mode storeOrigin replaces
 * the cloud as Active, and a cloud-return timer waits for repeated good cloud probes and the
 * page's consent before it calls LeaveStoreMode. Navigation, frames, messages, permissions and
 * certificate errors are all checked against Active, and window placement, fullscreen and zoom are
 * saved through WindowSettings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Norsania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Microsoft's public Evergreen WebView2 Runtime download page.
    /// </summary>
    const string RuntimePage = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Seconds to wait between offline retries. ScheduleRetry indexes this array by retryAttempt
    /// and clamps at the last entry, so attempts 0 to 4 wait 5, 10, 15, 20 and 30 seconds, and
    /// every later attempt waits 30.
    /// </summary>
    static readonly int[] RetryDelays = { 5, 10, 15, 20, 30 };
    /// <summary>
    /// Measured from startedAt, which is set at construction. For example, if the first page
    /// finishes loading after 300 ms, RevealWebAsync waits the remaining 600 ms before it fades the
    /// splash.
    /// </summary>
    static readonly TimeSpan MinSplash = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// Timeout for each single store probe during discovery. ProbeListAsync runs all candidates in
    /// parallel, so one round takes about this long, not this long times the number of candidates.
    /// </summary>
    static readonly TimeSpan StoreProbeTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Length of the beacon listen in the last step of FindStoreAsync. It runs only after every
    /// remembered address has failed.
    /// </summary>
    static readonly TimeSpan BeaconListenTime = TimeSpan.FromSeconds(4);
    const int HealthIntervalSeconds = 15;
    /// <summary>
    /// One failed health probe only turns the chip to Connecting; the second consecutive failure
    /// switches to the offline screen.
    /// </summary>
    const int HealthFailuresBeforeOffline = 2;
    /// <summary>
    /// How long AskCanSwitchAsync waits for the page's canSwitch reply before it returns null (no
    /// answer).
    /// </summary>
    static readonly TimeSpan CanSwitchTimeout = TimeSpan.FromSeconds(3);
    const int CloudReturnSeconds = 15;
    /// <summary>
    /// Range for cloudOkRequired. It starts at 2 and doubles on each quick re-entry into store mode
    /// (2, 4, 8), and is capped at 8.
    /// </summary>
    const int CloudOkRequiredMin = 2;
    const int CloudOkRequiredMax = 8;
    /// <summary>
    /// If store mode is entered again less than this long after the last return to the cloud,
    /// EnterStoreMode doubles the required cloud streak.
    /// </summary>
    static readonly TimeSpan FlapWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// When the page never answers canSwitch, OnCloudReturnTick leaves store mode anyway once the
    /// cloud has been answering for this long, counted from cloudBackSince.
    /// </summary>
    static readonly TimeSpan ForceReturnAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Asks the page whether it may leave store mode. The reply arrives as a web message of type
    /// "canSwitch" with an "ok" field, and OnWebMessageReceived hands it to canSwitchWaiter.
    /// </summary>
    const string CanSwitchScript =
        "window.dispatchEvent(new CustomEvent('norsania:native',{detail:{type:'canSwitch'}}))";

    /// <summary>
    /// Executables, macros, shortcuts and other code a PDV has no business
    /// downloading. Anything else goes through Save As and Downloads.
    /// </summary>
    static readonly HashSet<string> BlockedDownloadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".appx", ".bat", ".cmd", ".com", ".scr", ".pif",
        ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
        ".lnk", ".url", ".reg", ".dll", ".cpl", ".jar", ".apk", ".iso", ".img",
    };

    // System menu command ids (WM_SYSCOMMAND). Standard windows commands keep
    // working (restore, move, size, maximize, close).
    const int SysMenuReload = 0x0110;
    /// <summary>
    /// WndProc masks wParam with 0xFFF0 before it compares against these ids, so each id must keep
    /// its low four bits clear.
    /// </summary>
    const int SysMenuFullscreen = 0x0120;
    const int SysMenuPrint = 0x0130;
    const int SysMenuAbout = 0x0140;

    /// <summary>
    /// ShowScreen is the only place that changes the current screen, and it also starts and stops
    /// the timers that belong to each screen.
    /// </summary>
    enum Screen { Splash, Web, Offline, Problem }
    /// <summary>
    /// Status affects only the title-bar chip: its dot colour, text, tooltip and pulse animation.
    /// </summary>
    enum Status { Connecting, Online, Offline }
    /// <summary>
    /// Decides what the primary button on the problem screen does; None hides the button.
    /// </summary>
    enum ProblemAction { None, InstallRuntime, Restart }

    /// <summary>
    /// Loaded once in the constructor. Zoom, placement and fullscreen changes are written back to
    /// it and saved right away.
    /// </summary>
    readonly WindowSettings settings;
    /// <summary>
    /// Resolved once. A null Origin means the configured address was rejected, and StartAsync then
    /// stops on the problem screen.
    /// </summary>
    readonly Deployment.Resolved deployment;
    readonly DateTime startedAt = DateTime.UtcNow;
    /// <summary>
    /// Set when the window starts in kiosk mode or fullscreen was saved last time. StartAsync
    /// applies it before the splash is shown.
    /// </summary>
    readonly bool startFullscreen;
    /// <summary>
    /// When client-area animations are off, the splash skips its entrance and breathing
    /// storyboards, the minimum splash hold and the cross-fade.
    /// </summary>
    readonly bool reducedMotion;
    /// <summary>
    /// The chrome declared in XAML, captured before any fullscreen switch so that leaving
    /// fullscreen can put it back.
    /// </summary>
    readonly WindowChrome normalChrome;
    /// <summary>
    /// Zero until SourceInitialized. Placement, inset and fullscreen code returns early while it is
    /// zero.
    /// </summary>
    IntPtr hwnd;

    /// <summary>
    /// The cloud origin from the deployment, set in StartAsync. It stays the same while store mode
    /// is active.
    /// </summary>
    Uri? origin;
    /// <summary>
    /// When set, the browser is in store-fallback mode: this LAN endpoint
    /// replaces the cloud for navigation, health checks and same-origin
    /// validation, while <see cref="origin"/> stays the allowlisted cloud.
    /// </summary>
    Uri? storeOrigin;
    /// <summary>
    /// SHA-256 hex fingerprint used to pin the store server's certificate and passed to the store
    /// probes. It is always set and cleared together with storeOrigin.
    /// </summary>
    string? storeFingerprint;
    /// <summary>
    /// Store endpoints remembered per cloud origin. Its Current entry is the one discovery looks
    /// for. It stays null if the deployment has no origin.
    /// </summary>
    StoreCache? storeCache;
    /// <summary>
    /// True while OnCloudReturnTick is inside its awaits. It blocks a second tick from running at
    /// the same time and keeps ShowScreen from restarting the cloud-return timer under it.
    /// </summary>
    bool switchingToCloud;
    /// <summary>
    /// Set first thing in OnClosing. Navigate, ShowScreen, ScheduleRetry and the async
    /// continuations check it so that late work does nothing once the window is closing.
    /// </summary>
    bool closing;

    /// <summary>
    /// The origin the browser should be on. Every same-origin check reads this, so entering store
    /// mode moves the allowed origin to the LAN server.
    /// </summary>
    Uri? Active => storeOrigin ?? origin;

    Screen screen;
    ProblemAction problemAction;
    /// <summary>
    /// True after a successful navigation; cleared on failure and whenever the mode changes.
    /// ShowOffline uses it to decide whether recovery must reload the page.
    /// </summary>
    bool pageLoaded;
    /// <summary>
    /// When false, a successful retry just shows the existing page again, so a page that survived a
    /// short health outage keeps its state.
    /// </summary>
    bool reloadOnRecover = true;
    /// <summary>
    /// Only the first reveal honours MinSplash; later reveals paint at once.
    /// </summary>
    bool firstReveal = true;
    /// <summary>
    /// Keeps a second external-link prompt from opening while one is already showing.
    /// </summary>
    bool externalPromptOpen;

    /// <summary>
    /// Consecutive failed health probes on the Web screen. It is reset by any success, by Navigate
    /// and by a successful navigation.
    /// </summary>
    int healthFailures;
    /// <summary>
    /// Index into RetryDelays. It keeps growing while the server is unstable and is reset when a
    /// new outage starts, when a retry succeeds and when the mode changes.
    /// </summary>
    int retryAttempt;
    /// <summary>
    /// Deadline and length of the current countdown. UpdateCountdown derives the seconds text and
    /// the progress bar width from them.
    /// </summary>
    DateTime retryAt;
    TimeSpan retryTotal;
    /// <summary>
    /// True while RetryAsync is running. It stops the timer, the button and F5 from starting
    /// overlapping retries.
    /// </summary>
    bool retrying;
    /// <summary>
    /// Pending canSwitch question, if any. The message handler completes it with the page's answer;
    /// OnClosing or a newer question completes it with false.
    /// </summary>
    TaskCompletionSource<bool>? canSwitchWaiter;
    /// <summary>
    /// Consecutive good cloud probes while in store mode. cloudBackSince holds the time of the
    /// first one and feeds the forced-return timeout.
    /// </summary>
    int cloudOkStreak;
    int cloudOkRequired = CloudOkRequiredMin;
    DateTime? cloudBackSince;
    DateTime lastCloudReturn = DateTime.MinValue;
    /// <summary>
    /// Cancelled when a new retry starts and when the window closes, so a probe that is still
    /// running stops reporting.
    /// </summary>
    CancellationTokenSource? probeCts;
    /// <summary>
    /// Ticks every 100 ms so the countdown text and bar move smoothly. OnRetryTick starts the retry
    /// once retryAt has passed.
    /// </summary>
    readonly DispatcherTimer retryTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Runs only on the Web screen. HealthCheckAsync stops it for the length of each probe and
    /// restarts it, so probes never overlap.
    /// </summary>
    readonly DispatcherTimer healthTimer = new() { Interval = TimeSpan.FromSeconds(HealthIntervalSeconds) };
    /// <summary>
    /// Hides the toast. ShowToast replaces its interval for each toast.
    /// </summary>
    readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromMilliseconds(1400) };
    /// <summary>
    /// Runs only on the Web screen in store mode. Each tick is one cloud probe toward
    /// cloudOkRequired.
    /// </summary>
    readonly DispatcherTimer cloudReturnTimer = new() { Interval = TimeSpan.FromSeconds(CloudReturnSeconds) };

    CoreWebView2? core;
    /// <summary>
    /// Given SendNativeEventAsync so that its replies reach only the active page origin, delivered
    /// on the UI thread.
    /// </summary>
    readonly PrinterBridge printerBridge;
    /// <summary>
    /// At most one printer settings window exists; the field is cleared when that window closes.
    /// </summary>
    PrinterSettingsWindow? printerWindow;
    bool isFullscreen;
    /// <summary>
    /// True when fullscreen was entered because the page made an element fullscreen. That
    /// fullscreen ends when the page leaves it, and it is never saved as a preference.
    /// </summary>
    bool fullscreenFromPage;
    /// <summary>
    /// Captured on entering fullscreen. It is used both to restore the window on exit and by
    /// SavePlacement while still fullscreen.
    /// </summary>
    NativeMethods.WINDOWPLACEMENT placementBeforeFullscreen;
    /// <summary>
    /// Set when the left button goes down on the custom maximize button, so that the button-up only
    /// toggles after a press that started on the button.
    /// </summary>
    bool maxPressed;

    public MainWindow(bool kiosk = false)
    {
        // Translation runs after InitializeComponent so the named elements exist. The context menu
        // lives in Resources, outside the visual tree, so it is translated separately.
        InitializeComponent();
        L.Translate(this);
        if (Resources["AppMenu"] is ContextMenu cm) L.Translate(cm);
        // Re-translation is posted to the dispatcher because WPF elements can only be touched on
        // their own thread.
        L.Changed += () => Dispatcher.InvokeAsync(() =>
        {
            L.Translate(this);
            if (Resources["AppMenu"] is ContextMenu m) L.Translate(m);
        });
        settings = WindowSettings.Load();
        deployment = Deployment.Resolve();
        startFullscreen = kiosk || settings.Fullscreen;
        reducedMotion = !SystemParameters.ClientAreaAnimation;
        // Read before any fullscreen switch replaces the chrome, so this is always the XAML
        // chrome.
        normalChrome = WindowChrome.GetWindowChrome(this);
        printerBridge = new PrinterBridge(SendNativeEventAsync);

        // A saved placement is applied once the handle exists; without one the
        // default size is fitted to the primary work area.
        if (SavedNormalRect().HasValue)
        {
            // Manual stops CenterScreen from moving the window after RestorePlacement has set the
            // saved position.
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
        else
        {
            // With no saved placement, the XAML size (1280x800) must fit the primary work area
            // with a 32 px margin, or the window starts maximized. For example, a 1366x728 work
            // area fails on height (832 > 728), so the window maximizes and its normal height
            // becomes min(800, max(300, 696)) = 696.
            var work = SystemParameters.WorkArea;
            if (work.Width < Width + 32 || work.Height < Height + 32)
            {
                WindowState = WindowState.Maximized;
            }
            Width = Math.Min(Width, Math.Max(400, work.Width - 32));
            Height = Math.Min(Height, Math.Max(300, work.Height - 32));
        }

        var w = SystemParameters.WorkArea;
        // Lowers the XAML minimum (960x600) on screens smaller than that, so a small display can
        // still hold the window.
        MinWidth = Math.Min(MinWidth, w.Width);
        MinHeight = Math.Min(MinHeight, w.Height);

        SplashVersion.Text = L.F("Versão {0}", AppInfo.Version);
        StatusChip.ToolTip = deployment.Origin?.Host ?? L.T("Servidor não configurado");

        retryTimer.Tick += OnRetryTick;
        healthTimer.Tick += OnHealthTick;
        cloudReturnTimer.Tick += OnCloudReturnTick;
        toastTimer.Tick += (_, _) =>
        {
            toastTimer.Stop();
            ToastPopup.IsOpen = false;
        };

        // Placement and the WndProc hook need the native handle, which first exists at
        // SourceInitialized, before the window is first shown.
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closing += OnClosing;
        PreviewKeyDown += OnPreviewKeyDown;
        StateChanged += OnStateChanged;
        // Resizing while maximized, for example after moving to another monitor or a DPI change,
        // shifts the overflow, so the inset is recomputed.
        SizeChanged += (_, _) =>
        {
            if (WindowState == WindowState.Maximized) UpdateMaximizedInset();
        };
        Activated += (_, _) => SetTitleBarActive(true);
        // The context menu and toast are popups that would otherwise stay open over other windows
        // or be left behind when this window moves.
        Deactivated += (_, _) =>
        {
            SetTitleBarActive(false);
            CloseAppMenu();
        };
        LocationChanged += (_, _) =>
        {
            if (ToastPopup.IsOpen) ToastPopup.IsOpen = false;
            CloseAppMenu();
        };
        // A static event holds a reference to this window. OnClosing removes the handler again.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    void OnSourceInitialized(object? sender, EventArgs e)
    {
        hwnd = new WindowInteropHelper(this).Handle;
        // Picks the frame style from the Windows app theme; OnUserPreferenceChanged applies it
        // again when the theme changes.
        NativeMethods.ApplyFrameStyle(hwnd, IsSystemDark());
        RestorePlacement();

        // Extra entries in the window's system menu.
        var menu = NativeMethods.GetSystemMenu(hwnd, false);
        // Extra system-menu commands use the SysMenu ids that WndProc handles. A null menu handle
        // just means no extra entries.
        if (menu != IntPtr.Zero)
        {
            NativeMethods.AppendMenu(menu, NativeMethods.MF_SEPARATOR, UIntPtr.Zero, null);
            NativeMethods.AppendMenu(menu, 0, (nuint)SysMenuReload, "Recarregar\tF5");
            NativeMethods.AppendMenu(menu, 0, (nuint)SysMenuFullscreen, L.T("Tela cheia (PDV)\tF11"));
            NativeMethods.AppendMenu(menu, 0, (nuint)SysMenuPrint, "Imprimir\tCtrl+P");
            NativeMethods.AppendMenu(menu, NativeMethods.MF_SEPARATOR, UIntPtr.Zero, null);
            NativeMethods.AppendMenu(menu, 0, (nuint)SysMenuAbout, L.T("Sobre o Norsania Business"));
        }

        // The hook supplies the custom maximize-button behaviour and the extra system-menu
        // commands.
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
    }

    IntPtr WndProc(IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case NativeMethods.WM_SIZE:
                // The inset depends on the final window rectangle, so it is recomputed at Render
                // priority after the size change has settled. The margin check also clears a
                // leftover inset after the window leaves maximized.
                if (WindowState == WindowState.Maximized || Root.Margin != new Thickness())
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(UpdateMaximizedInset));
                }
                break;

            case NativeMethods.WM_SYSCOMMAND:
                // The low four bits of a system command carry system data, so they are masked off
                // before comparing against the ids.
                switch (wParam.ToInt64() & 0xFFF0)
                {
                    case SysMenuReload:
                        Reload(); handled = true; break;
                    case SysMenuFullscreen:
                        fullscreenFromPage = false; ToggleFullscreen(); handled = true; break;
                    case SysMenuPrint:
                        Print(); handled = true; break;
                    case SysMenuAbout:
                        ShowAbout(); handled = true; break;
                }
                break;

            case NativeMethods.WM_NCHITTEST:
                // Reporting HTMAXBUTTON makes Windows treat the WPF button as the frame's own
                // maximize button. Because the area is then non-client, WPF sees no mouse events
                // there, and hover and press are drawn through the Tag triggers in the button
                // template.
                if (IsOverMaxButton(lParam))
                {
                    handled = true;
                    return (IntPtr)NativeMethods.HTMAXBUTTON;
                }
                break;

            case NativeMethods.WM_NCMOUSEMOVE:
                if (wParam.ToInt32() == NativeMethods.HTMAXBUTTON)
                {
                    // Keeps the pressed look while the button is held down; otherwise the button
                    // shows hover.
                    if (MaxButton.Tag as string != "pressed") MaxButton.Tag = maxPressed ? "pressed" : "hot";

                    // TME_NONCLIENT asks Windows for WM_NCMOUSELEAVE, which clears the hover state
                    // once the pointer leaves the non-client area.
                    var tme = new NativeMethods.TRACKMOUSEEVENT
                    {
                        cbSize = Marshal.SizeOf<NativeMethods.TRACKMOUSEEVENT>(),
                        dwFlags = NativeMethods.TME_LEAVE | NativeMethods.TME_NONCLIENT,
                        hwndTrack = h,
                    };
                    NativeMethods.TrackMouseEvent(ref tme);
                }
                else
                {
                    ClearMaxHover();
                }
                break;

            case NativeMethods.WM_MOUSEMOVE:
            case NativeMethods.WM_NCMOUSELEAVE:
                ClearMaxHover();
                break;

            case NativeMethods.WM_NCLBUTTONDOWN:
            case NativeMethods.WM_NCLBUTTONDBLCLK:
                // Marking the press as handled stops Windows from maximizing on button-down or
                // double click; the toggle happens on button-up only.
                if (wParam.ToInt32() == NativeMethods.HTMAXBUTTON)
                {
                    maxPressed = true;
                    MaxButton.Tag = "pressed";
                    handled = true;
                }
                break;

            case NativeMethods.WM_NCLBUTTONUP:
                if (wParam.ToInt32() == NativeMethods.HTMAXBUTTON)
                {
                    // Toggles only when the press also started on the button, as a normal click
                    // does; a press elsewhere that is released here does nothing.
                    if (maxPressed) ToggleMaximize();
                    maxPressed = false;
                    MaxButton.Tag = "hot";
                    handled = true;
                }
                break;
        }
        return IntPtr.Zero;
    }

    bool IsOverMaxButton(IntPtr lParam)
    {
        // Fullscreen hides the title bar, so there is no button to hit.
        if (isFullscreen || !MaxButton.IsVisible) return false;

        long xy = lParam.ToInt64();
        // lParam holds screen x in the low word and y in the high word as signed 16-bit values.
        // The cast to short keeps monitors left of or above the primary negative; for example, a
        // low word of 0xFFF6 gives x = -10.
        var screenPoint = new Point((short)(xy & 0xFFFF), (short)((xy >> 16) & 0xFFFF));
        try
        {
            // PointFromScreen throws InvalidOperationException while the button is not connected
            // to a presentation source; that counts as not over the button.
            var p = MaxButton.PointFromScreen(screenPoint);
            return p.X >= 0 && p.Y >= 0 && p.X < MaxButton.ActualWidth && p.Y < MaxButton.ActualHeight;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    void ClearMaxHover()
    {
        if (MaxButton.Tag != null) MaxButton.Tag = null;
        maxPressed = false;
    }

    void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void OnMaximizeClick(object sender, RoutedEventArgs e) => ToggleMaximize();
    void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    void ToggleMaximize()
    {
        // Fullscreen owns the window geometry, so maximize requests are ignored there.
        if (isFullscreen) return;
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    void CloseAppMenu()
    {
        if (Resources["AppMenu"] is ContextMenu menu && menu.IsOpen) menu.IsOpen = false;
    }

    void OnStateChanged(object? sender, EventArgs e)
    {
        // Popups do not follow the window's state change, so they are closed first.
        if (ToastPopup.IsOpen) ToastPopup.IsOpen = false;
        CloseAppMenu();
        bool maximized = WindowState == WindowState.Maximized && !isFullscreen;
        MaxButton.Content = maximized ? "\uE923" : "\uE922";
        // The accessible name follows the action the button will now perform.
        AutomationProperties.SetName(MaxButton, maximized ? "Restaurar" : "Maximizar");
        MaxButton.ToolTip = null;
        // Applied once now and again at Loaded priority, because the final window rectangle may
        // only be known after layout.
        UpdateMaximizedInset();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateMaximizedInset));
    }

    /// <summary>
    /// A maximized borderless window extends past the monitor work area
    /// and the extra pixels are clipped. Inset the content by the overflow.
    /// </summary>
    void UpdateMaximizedInset()
    {
        // The inset is each side's overflow of the client area past the monitor work area, in
        // physical pixels, converted to DIPs. For example, at 150% scale a client origin 12 px
        // left of the work area gives a left inset of 12 / 1.5 = 8 DIP.
        if (hwnd == IntPtr.Zero) return;
        if (WindowState != WindowState.Maximized || isFullscreen)
        {
            Root.Margin = new Thickness();
            return;
        }
        if (!NativeMethods.TryGetMonitor(hwnd, out var monitor) ||
            !NativeMethods.GetClientRect(hwnd, out var client))
        {
            // If the monitor or client rectangle cannot be read, the current margin is kept.
            return;
        }
        // The client area's top-left corner in screen pixels.
        var clientOrigin = new NativeMethods.POINT();
        NativeMethods.ClientToScreen(hwnd, ref clientOrigin);

        var dpi = VisualTreeHelper.GetDpi(this);
        var work = monitor.rcWork;
        var insets = new Thickness(
            Math.Max(0, work.Left - clientOrigin.X) / dpi.DpiScaleX,
            Math.Max(0, work.Top - clientOrigin.Y) / dpi.DpiScaleY,
            Math.Max(0, clientOrigin.X + client.Right - work.Right) / dpi.DpiScaleX,
            Math.Max(0, clientOrigin.Y + client.Bottom - work.Bottom) / dpi.DpiScaleY);
        // Assigning only on change avoids triggering a layout pass for every size message.
        if (Root.Margin != insets) Root.Margin = insets;
    }

    /// <summary>
    /// Title bar text and controls dim while the window is inactive.
    /// </summary>
    void SetTitleBarActive(bool active)
    {
        // The window is the active one when active is true; inactive windows use the lighter Ink3
        // brush.
        var ink = (Brush)FindResource(active ? "InkBrush" : "Ink3Brush");
        AppTitle.Foreground = ink;
        MinButton.Foreground = ink;
        MaxButton.Foreground = ink;
        MenuButton.Foreground = ink;
        // Skipped while the pointer is over the close button, where its template shows its own
        // hover colours.
        if (!CloseButton.IsMouseOver) CloseButton.Foreground = ink;
    }

    static bool IsSystemDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // An AppsUseLightTheme value of 0 means dark. A missing key, a missing value or a
            // non-integer value counts as light, and so does any registry error.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch
        {
            return false;
        }
    }

    void OnUserPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // Only these categories can carry a theme change; other preference changes are ignored.
        if (e.Category is Microsoft.Win32.UserPreferenceCategory.General
            or Microsoft.Win32.UserPreferenceCategory.Color
            or Microsoft.Win32.UserPreferenceCategory.VisualStyle)
        {
            // Skipped in fullscreen, where the frame border is hidden; ToggleFullscreen applies
            // the style again on exit.
            Dispatcher.BeginInvoke(() => { if (!isFullscreen) NativeMethods.ApplyFrameStyle(hwnd, IsSystemDark()); });
        }
    }

    // --- Window placement -------------------------------------------------

    NativeMethods.RECT? SavedNormalRect()
    {
        // All four edges must have been saved, otherwise there is no placement to restore.
        if (settings.Left is not { } l || settings.Top is not { } t ||
            settings.Right is not { } r || settings.Bottom is not { } b)
        {
            return null;
        }
        // Reject garbage saves (off-screen splash, half-restored frames).
        if (r - l < 400 || b - t < 300 || r - l > 20000 || b - t > 20000) return null;
        // Accepts widths from 400 to 20000 and heights from 300 to 20000. For example, a saved
        // 300x500 frame is rejected. MONITOR_DEFAULTTONULL returns zero when the rectangle touches
        // no monitor, so a frame saved on a disconnected monitor is dropped too.
        var rect = new NativeMethods.RECT { Left = l, Top = t, Right = r, Bottom = b };
        return NativeMethods.MonitorFromRect(ref rect, NativeMethods.MONITOR_DEFAULTTONULL) != IntPtr.Zero
            ? rect
            : null;
    }

    /// <summary>
    /// WPF's <see cref="SystemParameters.WorkArea"/> reports the primary monitor no
    /// matter where the window sits, so it must never be used when restoring
    /// a placement on a secondary monitor.
    /// </summary>
    void RestorePlacement()
    {
        // Without a usable rectangle, the Maximized flag still applies on the default size.
        if (SavedNormalRect() is not { } saved)
        {
            if (settings.Maximized) WindowState = WindowState.Maximized;
            return;
        }

        // The saved rectangle is fitted before use, so a changed monitor layout cannot place the
        // window off screen.
        var fitted = FitToWorkArea(saved);
        var placement = new NativeMethods.WINDOWPLACEMENT
        {
            length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>(),
            showCmd = NativeMethods.SW_SHOWNORMAL,
            rcNormalPosition = fitted,
        };
        NativeMethods.SetWindowPlacement(hwnd, ref placement);
        // Some drivers ignore the outer frame on the first set; set again once.
        placement.rcNormalPosition = fitted;
        NativeMethods.SetWindowPlacement(hwnd, ref placement);

        // Maximize via WindowState so WPF tracks it (restore bounds, title bar).
        if (settings.Maximized) WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Fits a saved normal rectangle, in workspace coordinates, into the
    /// work area of the monitor it belongs to.
    /// </summary>
    static NativeMethods.RECT FitToWorkArea(NativeMethods.RECT ws)
    {
        try
        {
            // Placement rectangles are offset by the primary monitor's work area;
            // shift to screen coordinates before choosing a monitor.
            var primary = NativeMethods.MonitorFromPoint(new NativeMethods.POINT(), NativeMethods.MONITOR_DEFAULTTOPRIMARY);
            // Placement rectangles are in workspace coordinates, which are offset by how far the
            // primary work area is inset from the primary monitor. For example, a 40 px taskbar at
            // the top gives offsetY = 40.
            var pm = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            if (!NativeMethods.GetMonitorInfo(primary, ref pm)) return ws;
            int offsetX = pm.rcWork.Left - pm.rcMonitor.Left;
            int offsetY = pm.rcWork.Top - pm.rcMonitor.Top;
            var shifted = new NativeMethods.RECT
            {
                Left = ws.Left + offsetX, Top = ws.Top + offsetY,
                Right = ws.Right + offsetX, Bottom = ws.Bottom + offsetY,
            };

            // Clamp into the monitor it belongs to, not the work area of the
            // monitor it wasn't saved on.
            IntPtr monitor = NativeMethods.MonitorFromRect(ref shifted, NativeMethods.MONITOR_DEFAULTTONEAREST);
            var mi = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            // If the monitor cannot be read, the rectangle is used unchanged rather than clamped
            // against wrong bounds.
            if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref mi)) return ws;

            var w = mi.rcWork;
            // The size is capped first so that the Clamp bounds below never cross: w.Right - width
            // is always at least w.Left.
            int width = Math.Min(shifted.Width, w.Width);
            int height = Math.Min(shifted.Height, w.Height);

            // The title bar must stay reachable: a window with its title off
            // every screen cannot be dragged back.
            int left = Math.Clamp(shifted.Left, w.Left, w.Right - width);
            // For example, with a work area from 0 to 1920, a width of 1000 and a saved left of
            // 1500, left becomes clamp(1500, 0, 920) = 920.
            int top = Math.Clamp(shifted.Top, w.Top, w.Bottom - height);

            // Converts back to workspace coordinates, which SetWindowPlacement expects.
            return new NativeMethods.RECT
            {
                Left = left - offsetX,
                Top = top - offsetY,
                Right = left + width - offsetX,
                Bottom = top + height - offsetY,
            };
        }
        catch
        {
            // Any failure while reading monitors leaves the saved rectangle as it was.
            return ws;
        }
    }

    void SavePlacement()
    {
        if (hwnd == IntPtr.Zero) return;

        // Inside fullscreen the real placement is already stamped with the
        // fullscreen geometry, so save the one captured before it was applied.
        NativeMethods.WINDOWPLACEMENT placement;
        if (isFullscreen)
        {
            placement = placementBeforeFullscreen;
        }
        else
        {
            placement = new NativeMethods.WINDOWPLACEMENT
                { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
            if (!NativeMethods.GetWindowPlacement(hwnd, ref placement)) return;
        }

        var r = placement.rcNormalPosition;
        // A zero-sized rectangle is not saved, so a failed read keeps the previous good values.
        if (r.Width > 0 && r.Height > 0)
        {
            settings.Left = r.Left;
            settings.Top = r.Top;
            settings.Right = r.Right;
            settings.Bottom = r.Bottom;
        }
        // Saved as maximized if the window is maximized now, or is minimized and will restore to
        // maximized (WPF_RESTORETOMAXIMIZED).
        settings.Maximized = placement.showCmd == NativeMethods.SW_SHOWMAXIMIZED ||
                             (placement.showCmd == NativeMethods.SW_SHOWMINIMIZED &&
                              (placement.flags & NativeMethods.WPF_RESTORETOMAXIMIZED) != 0);
        // Fullscreen entered by the page is not a user choice, so it is not saved.
        settings.Fullscreen = isFullscreen && !fullscreenFromPage;
        settings.Save();
    }

    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Set before anything else so that continuations still awaiting see it. The timers stop
        // and the pending probe is cancelled.
        closing = true;
        retryTimer.Stop();
        healthTimer.Stop();
        cloudReturnTimer.Stop();
        probeCts?.Cancel();
        // Releases a pending canSwitch question with false, so OnCloudReturnTick cannot go on to
        // leave store mode.
        canSwitchWaiter?.TrySetResult(false);

        ToastPopup.IsOpen = false;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        SavePlacement();
    }

    public void BringToFront()
    {
        // A minimized window is restored first; after that Show, Activate and SetForegroundWindow
        // bring it forward and give it focus.
        if (WindowState == WindowState.Minimized || NativeMethods.IsIconic(hwnd))
        {
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        }
        Show();
        Activate();
        NativeMethods.SetForegroundWindow(hwnd);
    }

    // --- Startup ----------------------------------------------------------

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // OnLoaded is async void, so an exception escaping here would end the process. Instead
            // it is logged and shown on the problem screen with a restart option.
            await StartAsync();
        }
        catch (Exception ex)
        {
            // WebView2 init or probe failure must not leave a frameless window
            // stranded on the splash forever.
            AppLog.Write("Startup: " + ex);
            ShowProblem(L.T("Não foi possível iniciar o Norsania"),
                L.T("Ocorreu um erro ao abrir o aplicativo. Feche e abra o Norsania novamente."),
                ex.Message, ProblemAction.Restart);
        }
    }

    async Task StartAsync()
    {
        // Fullscreen is applied before the splash is shown, so a kiosk start never shows the
        // framed window. hwnd already exists here because SourceInitialized comes before Loaded.
        if (startFullscreen)
        {
            fullscreenFromPage = false;
            ToggleFullscreen();
        }

        ShowScreen(Screen.Splash);
        // With reduced motion only the indeterminate progress bar runs; otherwise the mark's
        // entrance and breathing storyboards run as well.
        if (reducedMotion) ((Storyboard)Resources["ProgressStoryboard"]).Begin(this, true);
        else
        {
            ((Storyboard)Resources["MarkEntranceStoryboard"]).Begin(this, true);
            ((Storyboard)Resources["MarkBreathStoryboard"]).Begin(this, true);
            ((Storyboard)Resources["ProgressStoryboard"]).Begin(this, true);
        }
        SetStatus(Status.Connecting);

        // An origin the deployment rejected stops startup on the problem screen with no retry
        // button; the detail shows the configuration source and error.
        if (deployment.Origin is null)
        {
            ShowProblem(
                L.T("Endereço do servidor inválido"),
                L.T("Este computador está configurado com um endereço de servidor que o Norsania não aceita. Peça ao responsável pela TI para corrigir a configuração."),
                $"Origem da configuração: {deployment.Source}\n{deployment.Error}",
                ProblemAction.None);
            return;
        }
        origin = deployment.Origin;
        // Store endpoints are loaded for this cloud origin only.
        storeCache = StoreCache.Load(origin);

        string? runtimeVersion = null;
        try
        {
            // Either a thrown WebView2RuntimeNotFoundException or an empty version string leads to
            // the missing-runtime screen.
            runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (WebView2RuntimeNotFoundException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Write("WebView2 version check: " + ex.Message);
        }

        if (string.IsNullOrEmpty(runtimeVersion))
        {
            ShowRuntimeMissing();
            return;
        }

        try
        {
            var options = new CoreWebView2EnvironmentOptions { Language = "pt-BR" };
            // The user data folder sits under the settings folder, so profile data stays next to
            // the window settings; the UI language is fixed to pt-BR.
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                System.IO.Path.Combine(WindowSettings.Folder, "WebView"),
                options);

            // 16, 31, 53 equals #101F35, the splash and window background, so the control never
            // paints a different colour before the first page.
            Browser.DefaultBackgroundColor = System.Drawing.Color.FromArgb(16, 31, 53);
            await Browser.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowRuntimeMissing();
            return;
        }
        catch (Exception ex)
        {
            AppLog.Write("WebView2 init: " + ex);
            ShowProblem(
                L.T("Não foi possível iniciar o Norsania"),
                L.T("O componente de navegação do Windows (WebView2) não iniciou. Feche outros programas e abra o Norsania novamente."),
                ex.Message, ProblemAction.Restart);
            return;
        }

        // ConfigureWebView uses Browser.CoreWebView2, so it must run after EnsureCoreWebView2Async
        // has completed.
        ConfigureWebView();
        Navigate();
    }

    void ConfigureWebView()
    {
        core = Browser.CoreWebView2;
        var webSettings = core.Settings;

        // The profile is locked down: no dev tools, no host objects, no browser context menu,
        // status bar, browser shortcuts, autofill or swipe navigation. Web messages stay on
        // because the page talks to the shell through them. With the built-in error page off,
        // failures reach OnNavigationCompleted and the shell's own offline screen.
        webSettings.AreDevToolsEnabled = false;
        webSettings.AreHostObjectsAllowed = false;
        webSettings.IsWebMessageEnabled = true;
        webSettings.AreDefaultContextMenusEnabled = false;
        webSettings.IsStatusBarEnabled = false;
        webSettings.AreBrowserAcceleratorKeysEnabled = false;
        webSettings.IsBuiltInErrorPageEnabled = false;
        webSettings.IsPasswordAutosaveEnabled = false;
        webSettings.IsGeneralAutofillEnabled = false;
        webSettings.IsSwipeNavigationEnabled = false;
        webSettings.IsZoomControlEnabled = true;
        webSettings.AreDefaultScriptDialogsEnabled = true;

        // Restores the saved zoom before the first page loads.
        Browser.ZoomFactor = settings.Zoom;
        Browser.ZoomFactorChanged += (_, _) =>
        {
            // Catches zoom changes made with the page's own controls as well as those made by
            // Zoom. Because Zoom has already stored the same value, the 0.001 check avoids a
            // second save.
            double z = WindowSettings.ClampZoom(Browser.ZoomFactor);
            if (Math.Abs(z - settings.Zoom) > 0.001)
            {
                settings.Zoom = z;
                settings.Save();
            }
        };

        core.NavigationStarting += OnNavigationStarting;
        core.FrameNavigationStarting += OnFrameNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindowRequested;
        core.PermissionRequested += OnPermissionRequested;
        core.DownloadStarting += OnDownloadStarting;
        core.ProcessFailed += OnProcessFailed;
        // Basic authentication prompts are always cancelled.
        core.BasicAuthenticationRequested += (_, a) => a.Cancel = true;
        core.WebMessageReceived += OnWebMessageReceived;
        core.ServerCertificateErrorDetected += OnServerCertificateErrorDetected;

        core.DocumentTitleChanged += (_, _) =>
        {
            // Titles that arrive before the first successful load are ignored;
            // OnNavigationCompleted sets the title once the page has loaded.
            if (pageLoaded) UpdatePageTitle(core.DocumentTitle);
        };

        // The page fills the browser with its own fullscreen button (PDV, web
        // POS); match the native frame to it.
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            // Only fullscreen entered by the page is left when the page leaves it. A user-chosen
            // fullscreen (F11 or the menu) survives the page leaving element fullscreen.
            if (core.ContainsFullScreenElement && !isFullscreen)
            {
                fullscreenFromPage = true;
                ToggleFullscreen();
            }
            else if (!core.ContainsFullScreenElement && isFullscreen && fullscreenFromPage)
            {
                ToggleFullscreen();
            }
        };
    }

    void Navigate()
    {
        // Does nothing while closing, before the browser exists, or with no origin.
        if (closing || core is null) return;
        var active = Active;
        if (active is null) return;

        // Resets health state and stops both timers; the next screen change restarts whichever one
        // applies.
        healthFailures = 0;
        healthTimer.Stop();
        retryTimer.Stop();
        SplashStatus.Text = storeOrigin != null
            ? L.T("Abrindo o servidor da loja (sem internet)…")
            : L.T("Conectando ao servidor Norsania…");
        // A navigation started from the Web screen keeps the current page visible; from any other
        // screen the splash is shown.
        if (screen != Screen.Web) ShowScreen(Screen.Splash);
        SetStatus(Status.Connecting);

        // The path is resolved against the Active origin. Store mode adds mode=store to the query
        // so the page knows it is served from the LAN server.
        core.Navigate(new Uri(active, storeOrigin != null
            ? "/app?client=windows&mode=store"
            : "/app?client=windows").AbsoluteUri);
    }

    /// <summary>
    /// Norsania pages end their title with " | Norsania"; the native chrome
    /// shows the page part and keeps the brand in the window title only.
    /// </summary>
    void UpdatePageTitle(string? title)
    {
        // Each brand suffix is checked once, in array order, and removed if present.
        string page = (title ?? "").Trim();
        foreach (var suffix in new[] { " | Norsania", " - Norsania", " — Norsania", " – Norsania" })
        {
            if (page.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                page = page[..^suffix.Length].Trim();
            }
        }
        // An empty title or one that is only the brand leaves the page label blank and the window
        // title as the bare product name; otherwise the window title is the page part followed by
        // the product name.
        bool generic = page.Length == 0 ||
                       page.Equals("Norsania", StringComparison.OrdinalIgnoreCase) ||
                       page.Equals("Norsania Business", StringComparison.OrdinalIgnoreCase);
        PageTitle.Text = generic ? "" : page;
        Title = generic ? "Norsania Business" : $"{page} - Norsania Business";
    }

    // --- Screens ----------------------------------------------------------

    void ShowScreen(Screen next)
    {
        // A probe that finishes during shutdown would otherwise switch screens or restart timers,
        // so everything stops here instead.
        if (closing)
        {
            healthTimer.Stop();
            cloudReturnTimer.Stop();
            retryTimer.Stop();
            return;
        }
        screen = next;
        SplashOverlay.Visibility = next == Screen.Splash ? Visibility.Visible : Visibility.Collapsed;
        OfflineOverlay.Visibility = next == Screen.Offline ? Visibility.Visible : Visibility.Collapsed;
        ProblemOverlay.Visibility = next == Screen.Problem ? Visibility.Visible : Visibility.Collapsed;
        // Hidden, unlike Collapsed, keeps the browser's layout slot while an overlay covers it.
        Browser.Visibility = next == Screen.Web ? Visibility.Visible : Visibility.Hidden;

        if (next == Screen.Splash)
        {
            // RevealWebAsync fades SplashCenter out. Clearing the animation lets the local opacity
            // of 1 apply again the next time the splash is shown.
            SplashCenter.Opacity = 1;
            SplashCenter.BeginAnimation(OpacityProperty, null);
        }

        if (next == Screen.Web)
        {
            // The health timer belongs to the Web screen only; any other screen stops it.
            healthTimer.Start();
            Browser.Focus();
        }
        else healthTimer.Stop();

        if (next == Screen.Web && storeOrigin != null)
        {
            // Started only in store mode and not while a return tick is running; that tick
            // restarts the timer from its own finally block.
            if (!cloudReturnTimer.IsEnabled && !switchingToCloud) cloudReturnTimer.Start();
        }
        else cloudReturnTimer.Stop();

        if (next != Screen.Offline)
        {
            // Leaving the offline screen ends the countdown and clears the retrying flag.
            retryTimer.Stop();
            retrying = false;
        }
    }

    void SetStatus(Status s)
    {
        var pulse = (Storyboard)Resources["StatusPulseStoryboard"];
        // In store mode, Online is shown in amber with its own text, so users can tell the store
        // server from the cloud.
        bool store = s == Status.Online && storeOrigin != null;

        StatusChip.Background = store ? (Brush)FindResource("AmberSoftBrush") : (Brush)FindResource("ChipBrush");
        StatusText.Foreground = store ? (Brush)FindResource("AmberBrush") : (Brush)FindResource("Ink2Brush");

        switch (s)
        {
            case Status.Online when store:
                StatusDot.Fill = (Brush)FindResource("AmberBrush");
                StatusText.Text = L.T("Modo loja (sem internet)");
                break;
            case Status.Online:
                StatusDot.Fill = (Brush)FindResource("MintBrush");
                StatusText.Text = L.T("Online");
                break;
            case Status.Offline:
                StatusDot.Fill = (Brush)FindResource("AmberBrush");
                StatusText.Text = L.T("Sem conexão");
                break;
            default:
                StatusDot.Fill = (Brush)FindResource("BlueBrush");
                StatusText.Text = L.T("Conectando");
                break;
        }

        // Only Connecting pulses the dot; every other status stops the pulse and sets full
        // opacity.
        if (s == Status.Connecting && !reducedMotion)
        {
            pulse.Begin(this, true);
        }
        else
        {
            pulse.Stop(this);
            StatusDot.Opacity = 1;
        }

        // The store tooltip names the LAN server's authority; other tooltips show the Active host,
        // with " respondendo" when online.
        StatusChip.ToolTip = store
            ? L.F("Servidor da loja ({0}). As vendas sincronizam com a central quando a internet voltar.", storeOrigin!.Authority)
            : s == Status.Online
                ? L.F("{0} respondendo", Active?.Host ?? L.T("Servidor"))
                : Active?.Host ?? L.T("Servidor");
    }

    /// <summary>
    /// Hold the splash for a minimum time on the very first reveal, then
    /// cross-fade into the page. Later reveals paint immediately.
    /// </summary>
    async Task RevealWebAsync()
    {
        // Time left of MinSplash since construction. It is negative, so no wait, once startup took
        // longer than that.
        var remaining = MinSplash - (DateTime.UtcNow - startedAt);
        if (firstReveal && remaining > TimeSpan.Zero && !reducedMotion)
        {
            await Task.Delay(remaining);
        }
        // After the wait another path may have changed the screen, for example to Problem, so the
        // reveal only goes on from Splash or Offline.
        if (screen is not (Screen.Splash or Screen.Offline) || core is null) return;

        // Coming from the offline screen, the page is shown at once without a cross-fade.
        bool cross = !reducedMotion && screen == Screen.Splash;
        firstReveal = false;
        if (!cross)
        {
            ShowScreen(Screen.Web);
            return;
        }

        // The splash overlay is Background #101F35, which matches the page
        // loading screen exactly, so the cross-fade stays on one field
        // instead of flashing white between two overlays.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180));
        // Waits for the 180 ms fade of the splash centre before it swaps overlays.
        var done = new TaskCompletionSource();
        fade.Completed += (_, _) => done.TrySetResult();
        SplashCenter.BeginAnimation(OpacityProperty, fade);
        await done.Task;

        // A cover in the splash color is placed above the page, shown, and
        // faded once the page has had a frame to paint its own background.
        try
        {
            // Adds a full-page cover in the splash colour at the highest z-index, with pointer
            // events off. A script failure is ignored and the reveal goes on without the cover.
            await core.ExecuteScriptAsync(
                "(()=>{try{var d=document.createElement('div');d.id='lv-native-reveal';" +
                "var s=d.style;s.position='fixed';s.inset='0';s.background='#101F35';s.zIndex='2147483647';s.pointerEvents='none';" +
                "document.documentElement.appendChild(d);}catch(e){}})()");
        }
        catch
        {
        }
        ShowScreen(Screen.Web);

        // 60 ms gives the page a frame to paint before the cover fades over 320 ms. The cover
        // removes itself when the fade finishes, or after 1200 ms at the latest.
        await Task.Delay(60);
        try
        {
            await core.ExecuteScriptAsync(
                "(()=>{var d=document.getElementById('lv-native-reveal');if(!d)return;" +
                "var a=d.animate([{opacity:1},{opacity:0}],{duration:320,easing:'cubic-bezier(.2,.7,.2,1)',fill:'forwards'});" +
                "a.onfinish=()=>d.remove();setTimeout(()=>d.remove(),1200);})()");
        }
        catch
        {
        }
    }

    void ShowOffline(string message, string detail, bool reload)
    {
        // A failed navigation always reloads on recovery, and so does any outage before the page
        // has ever loaded; a health outage on a loaded page keeps it.
        reloadOnRecover = reload || !pageLoaded;
        AppLog.Write($"Sem conexão com {Active?.GetLeftPart(UriPartial.Authority)}: {detail}");

        OfflineMessage.Text = message;
        OfflineDetail.Text = detail;
        OfflineServer.Text = Active?.GetLeftPart(UriPartial.Authority) ?? "";
        SetStatus(Status.Offline);

        // Read before ShowScreen changes the screen, so it is only true when a new outage starts.
        bool entering = screen != Screen.Offline;
        ShowScreen(Screen.Offline);
        UpdateOfflineNote(false);

        // Keep the back-off growing while the server flaps; reset it only
        // for a new outage.
        if (entering) retryAttempt = 0;
        ScheduleRetry();

        // Only on a new outage: if a store server is known, look for it
        // right away instead of waiting for the first retry.
        if (entering && storeCache?.Current != null) _ = RetryAsync(skipActiveProbe: true);
    }

    void UpdateOfflineNote(bool searched)
    {
        // The note explains store mode. Without a cached endpoint it says the first access needs
        // internet; with one it says whether the search is running or found nothing.
        if (storeCache?.Current is null)
        {
            OfflineNoteTitle.Text = L.T("O primeiro acesso precisa de internet");
            OfflineNoteText.Text = L.T("O modo loja (sem internet) só funciona depois que alguém da empresa entrar uma vez com internet neste computador, com a assinatura em dia.");
        }
        else
        {
            OfflineNoteTitle.Text = L.T("Modo loja (sem internet)");
            OfflineNoteText.Text = searched
                ? L.T("O servidor da loja também não respondeu. Confira se o computador do servidor da loja está ligado e na mesma rede deste computador.")
                : L.T("Procurando o servidor da loja na rede. Se ele responder, o Norsania abre nele e as vendas sincronizam quando a internet voltar.");
        }
        OfflineNote.Visibility = Visibility.Visible;
    }

    void ScheduleRetry()
    {
        if (closing) return;
        // For example, with retryAttempt 2 the delay is 15 seconds and the next attempt uses index
        // 3; from index 4 onward the delay stays at 30.
        int delay = RetryDelays[Math.Min(retryAttempt, RetryDelays.Length - 1)];
        retryAttempt++;
        retryTotal = TimeSpan.FromSeconds(delay);
        retryAt = DateTime.UtcNow + retryTotal;
        retrying = false;
        RetryNowButton.IsEnabled = true;
        CountdownBar.Fill = (Brush)FindResource("AmberBrush");
        UpdateCountdown();
        retryTimer.Start();
    }

    void UpdateCountdown()
    {
        var remaining = retryAt - DateTime.UtcNow;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        // Rounded up so the text never shows 0 while time remains; for example, 4.2 s left shows
        // 5.
        int seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        OfflineCountdown.Text = seconds <= 1
            ? L.T("Nova tentativa em 1 segundo")
            : L.F("Nova tentativa em {0} segundos", seconds);

        double track = (CountdownBar.Parent as FrameworkElement)?.ActualWidth ?? 0;
        // The bar fills from 0 to the track width as the countdown runs. For example, with a 10 s
        // wait and 2.5 s left the fraction is 0.75.
        double fraction = 1 - remaining.TotalMilliseconds / retryTotal.TotalMilliseconds;
        CountdownBar.Width = Math.Max(0, track * fraction);
    }

    void OnRetryTick(object? sender, EventArgs e)
    {
        // Called every 100 ms. Once the deadline has passed a retry starts; RetryAsync stops the
        // timer, which keeps later ticks from starting more.
        if (DateTime.UtcNow >= retryAt) _ = RetryAsync();
        else UpdateCountdown();
    }

    void OnRetryNowClick(object sender, RoutedEventArgs e) => _ = RetryAsync();

    async Task RetryAsync(bool skipActiveProbe = false)
    {
        // Runs only on the offline screen and never twice at once; the finally block clears
        // retrying.
        if (origin is null || screen != Screen.Offline || retrying) return;
        retrying = true;
        retryTimer.Stop();
        RetryNowButton.IsEnabled = false;
        OfflineCountdown.Text = L.T("Verificando o servidor…");
        CountdownBar.Fill = (Brush)FindResource("BlueBrush");
        // While checking, the bar is full and blue instead of counting down.
        CountdownBar.Width = (CountdownBar.Parent as FrameworkElement)?.ActualWidth ?? 0;
        SetStatus(Status.Connecting);

        // Cancelling the previous probe means only this retry's results are acted on.
        probeCts?.Cancel();
        probeCts = new CancellationTokenSource();
        var ct = probeCts.Token;

        // Default result for the case where the active probe is skipped; it keeps the detail text
        // that is already shown.
        ProbeResult activeResult = new(false, OfflineDetail.Text, null, null, null);

        try
        {
            if (!skipActiveProbe)
            {
                try
                {
                    // First step: probe the Active origin, which is the store server in store
                    // mode. Every await is followed by a screen check, because another path may
                    // have navigated in the meantime.
                    activeResult = await ProbeActiveAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    activeResult = new ProbeResult(false, L.F("Falha ao testar a conexão: {0}", ex.Message), null, null, null);
                }
                if (screen != Screen.Offline) return;
                if (activeResult.Ok)
                {
                    OfflineCountdown.Text = L.T("Servidor respondeu. Abrindo o Norsania…");
                    CountdownBar.Fill = (Brush)FindResource("MintBrush");
                    healthFailures = 0;
                    retryAttempt = 0;
                    // When the page needs reloading it is navigated again; otherwise the page kept
                    // under the overlay is shown as it was.
                    if (reloadOnRecover) Navigate();
                    else
                    {
                        ShowScreen(Screen.Web);
                        SetStatus(Status.Online);
                    }
                    return;
                }
            }

            if (storeOrigin != null)
            {
                // Second step, store mode only: if the cloud answers while the store server does
                // not, leave store mode for the cloud.
                ProbeResult cloudCheck;
                try
                {
                    cloudCheck = await ServerProbe.CheckAsync(origin!, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (screen != Screen.Offline) return;
                if (cloudCheck.Ok)
                {
                    LeaveStoreMode();
                    return;
                }
            }

            // Auto-discovery: this computer on the known ports, then the
            // remembered addresses, then a short beacon listen. Every candidate
            // runs the same store probe; the addresses are only places to
            // knock on, never a trust signal.
            var local = storeCache?.Current;
            (Uri Url, string Fingerprint)? found;
            // Third step: discovery, only when a store endpoint is cached. Without one, found
            // stays null and the retry is rescheduled.
            if (local is null)
            {
                found = null;
            }
            else
            {
                OfflineCountdown.Text = L.T("Procurando o servidor da loja na rede…");
                try
                {
                    found = await FindStoreAsync(local, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            if (screen != Screen.Offline) return;
            // A found store server becomes the Active origin with the fingerprint it passed, and
            // the browser navigates to it.
            if (found is { } f)
            {
                EnterStoreMode(f.Url, f.Fingerprint);
                return;
            }

            // Everything failed: the note switches to its searched text and a new countdown
            // starts, one step longer than the last.
            UpdateOfflineNote(true);
            if (!skipActiveProbe) OfflineDetail.Text = activeResult.Message;
            SetStatus(Status.Offline);
            ScheduleRetry();
        }
        finally
        {
            retrying = false;
        }
    }

    async void OnHealthTick(object? sender, EventArgs e)
    {
        try
        {
            // OnHealthTick is async void, so exceptions are caught here and the timer is restarted
            // if the Web screen is still showing.
            await HealthCheckAsync();
        }
        catch (Exception ex)
        {
            AppLog.Write("Health: " + ex.Message);
            if (screen == Screen.Web) healthTimer.Start();
        }
    }

    async Task HealthCheckAsync()
    {
        if (closing || origin is null || screen != Screen.Web) return;
        // Stopped during the probe so that a slow probe cannot overlap the next tick.
        healthTimer.Stop();

        ProbeResult result;
        try
        {
            // Probes the Active origin: the cloud, or the store server with its fingerprint.
            result = await ProbeActiveAsync(CancellationToken.None);
        }
        catch
        {
            if (screen == Screen.Web) healthTimer.Start();
            return;
        }
        // The screen may have changed during the probe; the result is then dropped without
        // restarting the timer.
        if (screen != Screen.Web) return;

        if (result.Ok)
        {
            healthFailures = 0;
            SetStatus(Status.Online);
        }
        else
        {
            healthFailures++;
        }

        // For example, two failing ticks about 15 s apart lead to the offline screen with reload
        // false, so the loaded page survives the outage.
        if (healthFailures >= HealthFailuresBeforeOffline)
        {
            ShowOffline(
                L.T("A conexão com o servidor caiu. Quando ele voltar, você continua de onde parou."),
                result.Message, reload: false);
        }
        else
        {
            // A single failure shows Connecting and checks again on the next tick.
            if (healthFailures > 0) SetStatus(Status.Connecting);
            healthTimer.Start();
        }
    }

    /// <summary>
    /// Probes every candidate, waits for all of them and returns the first
    /// in list order that passed. Every probe is observed, so failures never
    /// surface as unobserved task exceptions.
    /// </summary>
    static async Task<(Uri Url, ProbeResult Result)?> ProbeListAsync(
        IEnumerable<Uri> list, string? fp, CancellationToken ct)
    {
        var urls = list.ToList();
        // An empty list returns null without probing anything.
        if (urls.Count == 0) return null;

        // All probes start at once and run in parallel, each limited by StoreProbeTimeout.
        var probes = urls.Select(u => ServerProbe.CheckStoreAsync(u, fp, StoreProbeTimeout, ct)).ToList();
        // The continuations swallow faults and cancellation, so WhenAll waits for every probe to
        // finish and never throws for one of them.
        await Task.WhenAll(probes.Select(p => p.ContinueWith(_ => { }, TaskScheduler.Default)));
        // Cancellation is raised as OperationCanceledException to the caller, even when some
        // probes passed.
        ct.ThrowIfCancellationRequested();
        // The winner follows list order, not speed. For example, with [A, B], if B passes first
        // and A passes later, A is returned.
        for (int i = 0; i < urls.Count; i++)
        {
            if (probes[i].IsCompletedSuccessfully && probes[i].Result.Ok)
            {
                return (urls[i], probes[i].Result);
            }
        }
        return null;
    }

    /// <summary>
    /// Discovery ladder for the offline store fallback. Candidates are addresses
    /// to test, never trusted by themselves: the winner is the first to pass the
    /// store probe with the company's fingerprint.
    /// </summary>
    static async Task<(Uri Url, string Fingerprint)?> FindStoreAsync(StoreEndpoint cached, CancellationToken ct)
    {
        string? fp = cached.Fingerprint;

        // Cached URLs that StoreTrust does not accept are dropped before any probe.
        var urls = cached.Urls
            .Select(u => StoreTrust.TryStoreUrl(u, out var url) ? url : null)
            .OfType<Uri>().ToList();

        // 1) This computer: the known ports over loopback.
        var loopbackPorts = urls.Select(u => u.Port).Distinct()
            .Select(port => new Uri("https://127.0.0.1:" + port + "/"))
            .ToList();
        if (await ProbeListAsync(loopbackPorts, fp, ct) is { } self)
        {
            if (StoreTrust.TryLoopbackUrl(cached.Loopback ?? StoreTrust.DefaultLoopback, out var loop))
            {
                // The endpoint's own loopback address is only preferred when it passes the store
                // probe and reports the same Identity as the server found on the known ports.
                var viaLoop = await ServerProbe.CheckStoreAsync(loop, fp, StoreProbeTimeout, ct);
                if (viaLoop.Ok && viaLoop.Identity != null && viaLoop.Identity == self.Result.Identity)
                {
                    return (loop, fp!);
                }
                if (viaLoop.Ok)
                    AppLog.Write($"Loopback {loop.Authority} ignorado: não é o mesmo servidor da loja de {self.Url.Authority}");
            }
            // Otherwise the loopback address that answered on the known port is used.
            return (self.Url, fp!);
        }

        // 2) Addresses remembered for this company. A stale lease may still
        //    answer TCP, so only the store probe decides.
        if (await ProbeListAsync(urls, fp, ct) is { } known)
        {
            // Step 2 uses the cached URLs themselves. The first in cache order that passes the
            // store probe wins.
            return (known.Url, fp!);
        }

        // 3) A short beacon listen for addresses not tried yet.
        var heard = await StoreBeacon.ListenAsync(cached, BeaconListenTime, ct);
        // Step 3: beacon answers for origins already tried in step 2 are removed, so only new
        // addresses are probed.
        heard.RemoveAll(candidate => urls.Any(u => Deployment.SameOrigin(u, candidate)));
        if (await ProbeListAsync(heard, fp, ct) is { } beacon)
        {
            AppLog.Write($"Servidor da loja encontrado pelo beacon: {beacon.Url.Authority}");
            return (beacon.Url, fp!);
        }

        return null;
    }

    void EnterStoreMode(Uri store, string fingerprint)
    {
        // Already on this same store server with a loaded page that needs no reload: just show it
        // again instead of navigating.
        if (storeOrigin != null && Deployment.SameOrigin(storeOrigin, store) && pageLoaded && !reloadOnRecover)
        {
            ShowScreen(Screen.Web);
            SetStatus(Status.Online);
            return;
        }

        // The flap rule only applies when coming from the cloud. For example, if the last return
        // was 3 minutes ago and 2 checks were required, 4 are required now; after more than 5
        // minutes the count drops back to 2.
        if (storeOrigin is null)
        {
            // Entering store mode again soon after the last return to the
            // cloud doubles the consecutive cloud checks required before the
            // next return, up to the maximum; otherwise start from the minimum.
            cloudOkRequired = DateTime.UtcNow - lastCloudReturn < FlapWindow
                ? Math.Min(cloudOkRequired * 2, CloudOkRequiredMax)
                : CloudOkRequiredMin;
            cloudOkStreak = 0;
            cloudBackSince = null;
        }

        AppLog.Write($"Modo loja: central inacessível, abrindo {store.GetLeftPart(UriPartial.Authority)} " +
                     $"(volta após {cloudOkRequired} verificações seguidas da central)");
        // Set before Navigate, so Active, the origin checks and the certificate pin all point at
        // the store server for the new navigation.
        storeOrigin = store;
        storeFingerprint = fingerprint;
        pageLoaded = false;
        retryAttempt = 0;
        Navigate();
    }

    /// <summary>
    /// Drop the store server and navigate the WebView back onto the cloud origin.
    /// </summary>
    void LeaveStoreMode()
    {
        AppLog.Write("Central respondeu: saindo do modo loja.");
        // Clearing storeOrigin makes the cloud the Active origin again for navigation and every
        // origin check.
        storeOrigin = null;
        storeFingerprint = null;
        cloudReturnTimer.Stop();
        // Recorded for the flap check in the next EnterStoreMode.
        lastCloudReturn = DateTime.UtcNow;
        cloudOkStreak = 0;
        cloudBackSince = null;
        pageLoaded = false;
        retryAttempt = 0;
        // Drops the AlwaysAllow certificate decisions made for the pinned store certificate, so
        // they do not carry over. The call is not awaited.
        try { core?.ClearServerCertificateErrorActionsAsync(); } catch { }
        Navigate();
    }

    async void OnCloudReturnTick(object? sender, EventArgs e)
    {
        // The timer has no work outside store mode, so it stops itself.
        if (storeOrigin == null || origin == null || core == null)
        {
            cloudReturnTimer.Stop();
            return;
        }
        // Waits for the next tick while the Web screen is not showing or another tick is still
        // running.
        if (screen != Screen.Web || switchingToCloud) return;
        switchingToCloud = true;
        cloudReturnTimer.Stop();
        try
        {
            var probe = await ServerProbe.CheckAsync(origin, default);
            // A failed probe, or one reporting Mode "local", resets the streak and its start time.
            if (!probe.Ok || probe.Mode == "local")
            {
                cloudOkStreak = 0;
                cloudBackSince = null;
                return;
            }
            // Store mode may have ended or the screen changed during the probe.
            if (storeOrigin == null || screen != Screen.Web) return;
            cloudOkStreak++;
            cloudBackSince ??= DateTime.UtcNow;
            // For example, with cloudOkRequired at 4, about four good ticks 15 s apart are needed
            // before the page is asked.
            if (cloudOkStreak < cloudOkRequired) return;

            // First ask the page; only a page that does not answer falls
            // through to the forced-switch path.
            var answer = await AskCanSwitchAsync();
            // An explicit no from the page keeps store mode; the streak is kept, so the page is
            // asked again on the next tick.
            if (answer == false) return;
            if (answer == null)
            {
                // Without an answer, the app only leaves once the cloud has been up for
                // ForceReturnAfter, counted from the first good probe.
                var waited = DateTime.UtcNow - cloudBackSince;
                if (waited < ForceReturnAfter) return;
                AppLog.Write($"A página não respondeu ao canSwitch por {(int)ForceReturnAfter.TotalMinutes} min com a central no ar: voltando assim mesmo.");
            }
            // Closing, a change of mode or a change of screen during the question cancels the
            // return.
            if (closing || storeOrigin == null || screen != Screen.Web) return;

            ShowToast(L.T("Conexão restabelecida — voltando para a central"), 2000);
            // The 2 s wait lets the toast be read before the page is replaced.
            await Task.Delay(2000);
            if (closing || storeOrigin == null) return;

            // One last ask right at the exit (the page may have been reopened
            // offline during the toast)
            if (screen == Screen.Web)
            {
                var finalAnswer = await AskCanSwitchAsync();
                // Any final refusal keeps store mode. So does silence, if the page had answered
                // the first question; silence after silence is accepted.
                if (finalAnswer == false || (finalAnswer == null && answer != null)) return;
                if (closing || storeOrigin == null) return;
            }
            LeaveStoreMode();
        }
        catch (Exception ex)
        {
            AppLog.Write("Retorno para a central: " + ex.Message);
        }
        finally
        {
            switchingToCloud = false;
            // Each tick stops the timer while it works; it is restarted only while still in store
            // mode on the Web screen.
            if (!closing && storeOrigin != null && screen == Screen.Web)
            {
                cloudReturnTimer.Start();
            }
        }
    }

    /// <summary>
    /// Ask the page whether it may leave store mode now. A newer question
    /// releases an older waiter with false.
    /// false = the page blocks the switch, true = go, null = no answer in time.
    /// </summary>
    async Task<bool?> AskCanSwitchAsync()
    {
        // Without a browser there is no one to ask, which counts as no answer.
        if (core == null) return null;
        // Continuations run asynchronously, so completing the waiter from the message handler does
        // not run this method's continuation inside that handler.
        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one question is pending at a time; an older one is answered with false.
        canSwitchWaiter?.TrySetResult(false);
        canSwitchWaiter = waiter;
        try
        {
            await core.ExecuteScriptAsync(CanSwitchScript);
            var done = await Task.WhenAny(waiter.Task, Task.Delay(CanSwitchTimeout));
            // Returns the page's answer if it arrived within CanSwitchTimeout, otherwise null.
            return ReferenceEquals(done, waiter.Task) ? waiter.Task.Result : null;
        }
        catch (Exception ex)
        {
            AppLog.Write("canSwitch: " + ex.Message);
            return null;
        }
        finally
        {
            // Cleared only if no newer question has replaced this one.
            if (ReferenceEquals(canSwitchWaiter, waiter)) canSwitchWaiter = null;
        }
    }

    // --- Native bridge ----------------------------------------------------

    void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var active = Active;
            // Messages from any origin other than the Active one are dropped, including cloud
            // pages while in store mode.
            if (active is null || !Uri.TryCreate(e.Source, UriKind.Absolute, out var src) ||
                !Deployment.SameOrigin(src, active))
            {
                return;
            }

            string raw;
            try
            {
                // A message that was not posted as a string makes this call throw
                // ArgumentException; its JSON text is then parsed instead.
                raw = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                raw = e.WebMessageAsJson;
            }

            // Ordinary messages are parsed with a 16384-character limit. A null result means the
            // message was too large or not valid.
            var parsed = BridgeMessage.Parse(raw, BridgeMessage.MaxBytes);
            if (parsed is null)
            {
                // Print jobs may exceed the 16 KB ceiling of ordinary
                // messages; only they get the larger one.
                if (raw is { Length: <= PrinterBridge.MaxPrintMessageChars } &&
                    BridgeMessage.Parse(raw, PrinterBridge.MaxPrintMessageChars) is { } p &&
                    BridgeMessage.Str(p, "type", 32) == "print")
                {
                    // Only messages whose type is "print" get the larger limit; any other
                    // oversized message is dropped.
                    printerBridge.Handle(p);
                }
                return;
            }
            var m = parsed.Value;
            // Read when the message arrives; it limits what a page served from the store server
            // may change in the cache.
            bool fromStore = storeOrigin != null;

            string? type = BridgeMessage.Str(m, "type", 32);

            if (PrinterBridge.IsPrinterMessage(type))
            {
                printerBridge.Handle(m);
                return;
            }

            switch (type)
            {
                case "canSwitch":
                    if (canSwitchWaiter is { } waiter)
                    {
                        // Only a JSON true in "ok" allows the switch; a missing or non-boolean
                        // value counts as false.
                        waiter.TrySetResult(m.TryGetProperty("ok", out var ok) &&
                                            ok.ValueKind == JsonValueKind.True);
                    }
                    break;

                case "localEndpoint":
                    OnLocalEndpoint(m, fromStore);
                    break;

                case "session":
                    OnSessionMessage(m, fromStore);
                    break;

                case "language":
                    L.SetFromWeb(BridgeMessage.Str(m, "lang", 8));
                    break;

                case "billing":
                    if (BridgeMessage.Obj(m, "billing") is { } b)
                        UpdateBilling(BridgeMessage.Str(b, "status", 32));
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Mensagem da página: " + ex.Message);
        }
    }

    /// <summary>
    /// Deliver a native event to the page as the "norsania:native" CustomEvent
    /// on the window, marshalled to the UI thread and restricted to the active
    /// origin.
    /// </summary>
    Task SendNativeEventAsync(string detailJson)
    {
        // Posted to the dispatcher because the browser can only be used on the UI thread. Unwrap
        // gives a task that completes after the script has run, not just after it was queued.
        return Dispatcher.InvokeAsync(async () =>
        {
            if (core == null || closing) return; // window tearing down
            var active = Active;
            // Checks the browser's current source, so an event is never sent to a foreign page
            // that is loaded at the moment.
            if (active is null || !Uri.TryCreate(core.Source, UriKind.Absolute, out var src) ||
                !Deployment.SameOrigin(src, active))
            {
                return; // deliver only to the active page origin
            }
            try
            {
                // detailJson is placed into the script as the event's detail object literal.
                await core.ExecuteScriptAsync(
                    "window.dispatchEvent(new CustomEvent('norsania:native',{detail:" + detailJson + "}))");
            }
            catch (Exception ex)
            {
                AppLog.Write("Resposta para a página: " + ex.Message);
            }
        }).Task.Unwrap();
    }

    void OnLocalEndpoint(JsonElement m, bool fromStore)
    {
        // Without a cache, which happens when no origin was configured, endpoint reports are
        // ignored.
        if (storeCache is null) return;

        // The page reports that its local listener is gone: forget that
        // company's endpoint. Not accepted from the store fallback page.
        if (!fromStore && m.TryGetProperty("available", out var av) &&
            av.ValueKind == JsonValueKind.False)
        {
            // Removes the company's cached endpoint only for a valid id, and saves only when
            // something was removed.
            if (BridgeMessage.Obj(m, "company") is { } gone &&
                BridgeMessage.Str(gone, "id", 64) is { } goneId &&
                StoreCache.CompanyIdOk(goneId) && storeCache.Companies.Remove(goneId))
            {
                storeCache.Save();
            }
            return;
        }

        // A message that does not form a valid endpoint is ignored.
        var ep = BridgeMessage.ToEndpoint(m);
        if (ep is null) return;

        storeCache.Companies.TryGetValue(ep.CompanyId, out var existing);

        // From the store fallback only a known company with the same
        // fingerprint may be refreshed.
        if (fromStore)
        {
            if (existing is null || !StoreTrust.SameFingerprint(existing.Fingerprint, ep.Fingerprint))
                return;
            // The stored fingerprint is kept, so the store page cannot change the pin.
            ep.Fingerprint = existing.Fingerprint;
        }

        // Name and billing status come from the cached entry, which the page does not send in this
        // message. The name falls back to the last login name when this is the last company.
        ep.CompanyName = existing?.CompanyName ?? (storeCache.LastCompany == ep.CompanyId ? storeCache.LastCompanyName : null);
        ep.BillingStatus = existing?.BillingStatus;
        if (ep.CompanyCode == null) ep.CompanyCode = existing?.CompanyCode;
        storeCache.Put(ep);

        // The first endpoint ever saved also becomes the last company.
        if (storeCache.LastCompany is null) storeCache.LastCompany = ep.CompanyId;
        storeCache.Save();
    }

    /// <summary>
    /// Remember the code/name of the last company that logged in, so the PDV
    /// can be pointed back at it when it is offline. Only login counts.
    /// </summary>
    void OnSessionMessage(JsonElement m, bool fromStore)
    {
        if (storeCache is null) return;
        // Only login updates the last company; other session states are ignored.
        if (BridgeMessage.Str(m, "state", 16) != "login") return;
        if (BridgeMessage.Obj(m, "company") is not { } company) return;
        string? id = BridgeMessage.Str(company, "id", 64);
        if (!StoreCache.CompanyIdOk(id)) return;

        // From the store fallback only the company already remembered may be
        // refreshed.
        if (fromStore && id != storeCache.LastCompany) return;

        storeCache.LastCompany = id;
        // Without a name in the message, the store page keeps the remembered name, while the cloud
        // clears it.
        storeCache.LastCompanyName = BridgeMessage.Str(company, "name", 120) ?? (fromStore ? storeCache.LastCompanyName : null);
        if (storeCache.Companies.TryGetValue(id!, out var ep))
        {
            // Fields missing from the message keep their cached values.
            ep.CompanyCode = BridgeMessage.Str(company, "code", 64) ?? ep.CompanyCode;
            ep.CompanyName = BridgeMessage.Str(company, "name", 120) ?? ep.CompanyName;
            if (BridgeMessage.Obj(m, "billing") is { } b)
                ep.BillingStatus = BridgeMessage.Str(b, "status", 32) ?? ep.BillingStatus;
        }
        storeCache.Save();
    }

    /// <summary>
    /// Keep the subscription status of the current store endpoint up to date.
    /// </summary>
    void UpdateBilling(string? status)
    {
        var ep = storeCache?.Current;
        // Saves only when the status actually changed.
        if (ep is null || status is null || ep.BillingStatus == status) return;
        ep.BillingStatus = status;
        storeCache!.Save();
    }

    void OnServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        // Normal TLS errors stay refused. The one exception is a page on the
        // very LAN server this device is trusting for fallback, presenting
        // the exact certificate whose SHA-256 fingerprint is known. It never
        // extends to the cloud origin, whose certificates go through the
        // public PKI.
        bool pinnedStoreCert = false;
        try
        {
            var store = storeOrigin;
            // Pinning applies only in store mode, over https, with a known fingerprint, and for a
            // request on the store origin itself.
            if (store is { Scheme: "https" } && storeFingerprint != null &&
                Uri.TryCreate(e.RequestUri, UriKind.Absolute, out var req) &&
                Deployment.SameOrigin(req, store))
            {
                // The certificate's PEM body is decoded to its DER bytes, hashed with SHA-256 and
                // compared with the pinned fingerprint.
                string pem = e.ServerCertificate.ToPemEncoding();
                var fields = PemEncoding.Find(pem.AsSpan());
                if (pem[fields.Label] == "CERTIFICATE")
                {
                    pinnedStoreCert = StoreTrust.SameFingerprint(
                        StoreTrust.Sha256Hex(Convert.FromBase64String(pem[fields.Base64Data])),
                        storeFingerprint);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Certificado: " + ex.Message);
        }
        if (!pinnedStoreCert)
            AppLog.Write($"Certificado recusado: {e.RequestUri} ({e.ErrorStatus})");
        // AlwaysAllow is remembered by the browser until LeaveStoreMode clears it; every other
        // certificate error is refused.
        e.Action = pinnedStoreCert
            ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
            : CoreWebView2ServerCertificateErrorAction.Cancel;
    }

    // --- Navigation safety ------------------------------------------------

    bool IsAppOrigin(string uri)
    {
        // False when there is no Active origin or the URI is not absolute.
        var active = Active;
        return active is not null && Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
               Deployment.SameOrigin(u, active);
    }

    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (IsAppOrigin(args.Uri)) return;

        // Every navigation away from the Active origin is cancelled here; at most, an external
        // prompt is offered afterwards.
        args.Cancel = true;

        // In store mode, navigations to the cloud origin are dropped quietly
        // instead of being offered as an external link.
        if (storeOrigin != null && origin != null && Uri.TryCreate(args.Uri, UriKind.Absolute, out var cand) &&
            Deployment.SameOrigin(cand, origin)) return;

        // Only http and https links are offered to the default browser; other schemes are silently
        // dropped. The prompt is posted to the dispatcher so the modal dialog does not run inside
        // the browser event.
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var u) && (u.Scheme is "https" or "http"))
            Dispatcher.BeginInvoke(() => ConfirmOpenExternal(u));
    }

    void OnFrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // about: frames are allowed; foreign frames are not.
        if (args.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
        // Subframes from any other origin are cancelled without a prompt.
        if (!IsAppOrigin(args.Uri)) args.Cancel = true;
    }

    void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marked handled so the browser never opens its own popup window.
        args.Handled = true;
        if (IsAppOrigin(args.Uri))
        {
            // A new-window request for the app origin opens in the main view instead.
            core?.Navigate(args.Uri);
            return;
        }
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var u) && (u.Scheme is "https" or "http"))
            Dispatcher.BeginInvoke(() => ConfirmOpenExternal(u));
    }

    void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs a)
    {
        // Only the camera, and only for the Active origin, is allowed; every other permission is
        // denied.
        bool allowed = a.PermissionKind == CoreWebView2PermissionKind.Camera && IsAppOrigin(a.Uri);
        a.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        // Not saved in the profile, so each request is decided here again.
        a.SavesInProfile = false;
    }

    void ConfirmOpenExternal(Uri u)
    {
        if (externalPromptOpen) return;
        externalPromptOpen = true;
        try
        {
            // Only the host is shown in the prompt, and No is the default button.
            var answer = MessageBox.Show(
                this,
                L.F("Este link abre um site fora do Norsania:\n\n{0}\n\nAbrir no navegador padrão do Windows?", u.Host),
                L.T("Abrir link externo"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (answer == MessageBoxResult.Yes) OpenInBrowser(u.AbsoluteUri);
        }
        finally
        {
            externalPromptOpen = false;
        }
    }

    static void OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write("Open browser: " + ex.Message);
        }
    }

    void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs args)
    {
        // The deferral holds the download while the dialog is posted to the dispatcher and open;
        // the finally block always completes it.
        var deferral = args.GetDeferral();
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var name = System.IO.Path.GetFileName(args.ResultFilePath);
                if (string.IsNullOrWhiteSpace(name)) name = "arquivo";

                // Blocked types are cancelled before any dialog appears. The extension check
                // ignores case, so ".EXE" is blocked too.
                if (BlockedDownloadExtensions.Contains(System.IO.Path.GetExtension(name)))
                {
                    args.Cancel = true;
                    MessageBox.Show(this,
                        L.F("Por segurança, o Norsania Business não baixa arquivos do tipo \"{0}\".", System.IO.Path.GetExtension(name)),
                        L.T("Download bloqueado"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string ext = System.IO.Path.GetExtension(name);
                // The filter offers the file's own extension first. Without an extension only "all
                // files" is offered and no extension is added.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = L.T("Salvar arquivo"),
                    FileName = name,
                    InitialDirectory = DownloadsFolder(),
                    Filter = !string.IsNullOrEmpty(ext)
                        ? L.F("Arquivo (*{0})|*{0}|Todos os arquivos (*.*)|*.*", ext)
                        : L.T("Todos os arquivos (*.*)|*.*"),
                    AddExtension = !string.IsNullOrEmpty(ext),
                    OverwritePrompt = true,
                };

                if (dlg.ShowDialog(this) == true)
                {
                    args.ResultFilePath = dlg.FileName;
                    // Handled hides the browser's own download UI, since the shell shows a toast
                    // instead.
                    args.Handled = true;

                    var op = args.DownloadOperation;
                    string savedName = System.IO.Path.GetFileName(dlg.FileName);
                    // Reports completion or interruption as a toast; other state changes are
                    // ignored.
                    op.StateChanged += (_, _) =>
                    {
                        if (op.State == CoreWebView2DownloadState.Completed)
                        {
                            ShowToast(L.F("Arquivo salvo: {0}", savedName));
                        }
                        else if (op.State == CoreWebView2DownloadState.Interrupted)
                        {
                            ShowToast(L.T("O download não foi concluído"));
                        }
                    };
                }
                else
                {
                    // Cancelling the dialog cancels the download.
                    args.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("Download: " + ex.Message);
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        }));
    }

    static string DownloadsFolder()
    {
        // Falls back to Documents when the Downloads folder does not exist under the user profile.
        string downloads = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return System.IO.Directory.Exists(downloads)
            ? downloads
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    // --- Page load outcomes -----------------------------------------------

    async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // Success resets health and shows Online. The page is revealed from Splash or Offline,
        // while on the Web screen the screen is applied again to restart its timers.
        if (args.IsSuccess)
        {
            pageLoaded = true;
            healthFailures = 0;
            SetStatus(Status.Online);
            UpdatePageTitle(core?.DocumentTitle);

            if (screen is Screen.Splash or Screen.Offline)
            {
                try { await RevealWebAsync(); }
                catch (Exception ex) { AppLog.Write("Reveal: " + ex.Message); ShowScreen(Screen.Web); }
            }
            else if (screen == Screen.Web)
            {
                ShowScreen(Screen.Web);
            }
            return;
        }

        // A cancelled navigation is not treated as an outage.
        if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
        // The problem screen takes priority and is not replaced by the offline screen.
        if (screen == Screen.Problem) return;

        pageLoaded = false;
        UpdatePageTitle(null);
        var (message, detail) = DescribeError(args.WebErrorStatus, args.HttpStatusCode);
        // A failed navigation always reloads on recovery.
        ShowOffline(message, detail, reload: true);
    }

    static (string Message, string Detail) DescribeError(CoreWebView2WebErrorStatus status, int http)
    {
        // The shared ending promises that the app opens again by itself; the certificate case
        // leaves it out because retrying will not fix it.
        string tail = L.T(" Assim que ele responder, o Norsania abre sozinho.");
        switch (status)
        {
            case CoreWebView2WebErrorStatus.Disconnected:
                return (L.T("Este computador está sem rede.") + tail, L.T("Sem conexão de rede"));

            case CoreWebView2WebErrorStatus.HostNameNotResolved:
                return (L.T("O endereço do servidor não foi encontrado. A internet ou o DNS da rede podem estar fora do ar.") + tail,
                    L.T("Nome do servidor não encontrado"));

            case CoreWebView2WebErrorStatus.ServerUnreachable:
            case CoreWebView2WebErrorStatus.ConnectionAborted:
            case CoreWebView2WebErrorStatus.ConnectionReset:
            case CoreWebView2WebErrorStatus.CannotConnect:
                return (L.T("O servidor Norsania não respondeu.") + tail, L.T("Servidor inacessível"));

            case CoreWebView2WebErrorStatus.Timeout:
                return (L.T("O servidor demorou demais para responder.") + tail, L.T("Tempo esgotado"));

            case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
            case CoreWebView2WebErrorStatus.CertificateExpired:
            case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
            case CoreWebView2WebErrorStatus.CertificateRevoked:
            case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                return (L.T("A conexão não é segura: o certificado do servidor não é válido. Confira a data e a hora do Windows; se estiverem certas, fale com o suporte."),
                    L.T("Certificado HTTPS inválido"));

            default:
                // Unknown statuses fall back to the HTTP code. For example, 503 gives the
                // maintenance message with the detail "HTTP 503", 404 gives the refusal message,
                // and no code gives "unreachable".
                if (http >= 500)
                    return (L.T("O servidor está em manutenção ou reiniciando.") + tail, $"HTTP {http}");
                if (http >= 400)
                    return (L.T("O servidor recusou a abertura do aplicativo.") + tail, $"HTTP {http}");
                return (L.T("O servidor Norsania não respondeu.") + tail, L.T("Servidor inacessível"));
        }
    }

    void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        AppLog.Write($"ProcessFailed: {e.ProcessFailedKind} {e.Reason}");
        // If the browser process ended, the control cannot recover, so only a restart is offered.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            ShowProblem(
                L.T("O Norsania precisa ser aberto novamente"),
                L.T("O componente de navegação do Windows foi encerrado inesperadamente. Nenhum dado fica neste computador: tudo está salvo no servidor."),
                e.ProcessFailedKind.ToString(), ProblemAction.Restart);
            return;
        }
        // A crashed or hung renderer is reloaded behind the splash; other failure kinds are only
        // logged.
        if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or
            CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            SplashStatus.Text = L.T("Recarregando o Norsania…");
            ShowScreen(Screen.Splash);
            core?.Reload();
        }
    }

    // --- Shortcuts --------------------------------------------------------

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held WPF reports Key.System, and the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        bool alt = mods.HasFlag(ModifierKeys.Alt);
        bool shift = mods.HasFlag(ModifierKeys.Shift);

        // User-driven fullscreen clears fullscreenFromPage, so the page's own exit will not end
        // it.
        if (key == Key.F11 && !ctrl && !alt)
        {
            fullscreenFromPage = false;
            ToggleFullscreen();
            e.Handled = true;
        }
        else if ((key == Key.F5 && !alt) || (ctrl && !alt && !shift && key == Key.R))
        {
            // F5 and Ctrl+R both reload.
            Reload();
            e.Handled = true;
        }
        else if (ctrl && !alt && !shift && key == Key.P)
        {
            // Ctrl+P without Shift opens the browser's print dialog; with Shift it opens the
            // printer settings window.
            Print();
            e.Handled = true;
        }
        else if (ctrl && shift && !alt && key == Key.P)
        {
            ShowPrinterSettings();
            e.Handled = true;
        }
        else if (ctrl && !alt && (key == Key.OemPlus || key == Key.Add))
        {
            // OemPlus is the "=" key, so Ctrl+= zooms in without Shift.
            Zoom(+0.1);
            e.Handled = true;
        }
        else if (ctrl && !alt && (key == Key.OemMinus || key == Key.Subtract))
        {
            Zoom(-0.1);
            e.Handled = true;
        }
        else if (ctrl && !alt && (key == Key.D0 || key == Key.NumPad0))
        {
            ZoomReset();
            e.Handled = true;
        }
    }

    void Reload()
    {
        if (core is null) return;
        // The Web screen reloads the page, the offline screen retries at once, and the other
        // screens ignore the request.
        if (screen == Screen.Web) core.Reload();
        else if (screen == Screen.Offline) _ = RetryAsync();
    }

    void Print()
    {
        // Printing is available only while the page is showing.
        if (core is null || screen != Screen.Web) return;
        try
        {
            core.ShowPrintUI();
        }
        catch (Exception ex)
        {
            AppLog.Write("Print: " + ex.Message);
        }
    }

    void ShowPrinterSettings()
    {
        // A second request activates the open window instead of opening another one.
        if (printerWindow is not null)
        {
            printerWindow.Activate();
            return;
        }
        printerWindow = new PrinterSettingsWindow { Owner = this };
        // Clearing the field on close lets the next request create a fresh window.
        printerWindow.Closed += (_, _) => printerWindow = null;
        printerWindow.Show();
    }

    void Zoom(double delta)
    {
        if (core is null) return;
        // Rounded to one decimal so repeated steps do not drift (1.1 + 0.1 gives 1.2, not
        // 1.2000000000000002), then clamped by WindowSettings.
        double z = WindowSettings.ClampZoom(Math.Round(Browser.ZoomFactor + delta, 1));
        Browser.ZoomFactor = z;
        settings.Zoom = z;
        settings.Save();
        ShowToast($"Zoom {Math.Round(z * 100)}%", 1400);
    }

    void ZoomReset()
    {
        if (core is null) return;
        // Resets to 100% and saves it, even when the zoom was already 1.
        Browser.ZoomFactor = 1;
        settings.Zoom = 1;
        settings.Save();
        ShowToast("Zoom 100%", 1400);
    }

    /// <summary>
    /// Fullscreen drops the window chrome and the title bar and covers the
    /// whole monitor; F11 toggles back to the saved placement and frame.
    /// </summary>
    void ToggleFullscreen()
    {
        // Needs the native handle; before SourceInitialized the request is ignored.
        if (hwnd == IntPtr.Zero) return;
        CloseAppMenu();

        if (!isFullscreen)
        {
            placementBeforeFullscreen = new NativeMethods.WINDOWPLACEMENT
                { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
            // The placement is captured before any change so that exit and SavePlacement can use
            // it.
            NativeMethods.GetWindowPlacement(hwnd, ref placementBeforeFullscreen);

            // If the monitor cannot be read, the window is left untouched and stays out of
            // fullscreen.
            if (!NativeMethods.TryGetMonitor(hwnd, out var monitor)) return;

            isFullscreen = true;
            // Leaving Maximized first lets SetWindowPos below set the geometry freely.
            if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
            // A zero chrome removes the caption, resize border and corners, so the whole window is
            // client area.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
                NonClientFrameEdges = NonClientFrameEdges.None,
            });
            ResizeMode = ResizeMode.NoResize;
            TitleRow.Height = new GridLength(0);
            TitleBar.Visibility = Visibility.Collapsed;
            Root.Margin = new Thickness(0);
            NativeMethods.SetFrameBorderVisible(hwnd, false);

            var r = monitor.rcMonitor;
            // Uses the full monitor rectangle, not the work area, so the taskbar is covered.
            NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, r.Left, r.Top, r.Width, r.Height,
                NativeMethods.SWP_NOZORDER | NativeMethods.SWP_FRAMECHANGED);
            FullscreenMenuItem.Header = L.T("Sair da tela cheia");
            // The hint toast is skipped during startup and when the page started fullscreen.
            if (IsLoaded && !fullscreenFromPage)
                ShowToast(L.T("Tela cheia. F11 para sair"), 1400);
        }
        else
        {
            isFullscreen = false;
            // Exiting always clears the page flag, whoever started fullscreen.
            fullscreenFromPage = false;
            ResizeMode = ResizeMode.CanResize;
            WindowChrome.SetWindowChrome(this, normalChrome);
            TitleRow.Height = new GridLength(40);
            TitleBar.Visibility = Visibility.Visible;

            var placement = placementBeforeFullscreen;
            // A zero length means no placement was captured, so the current geometry is kept.
            if (placement.length != 0) NativeMethods.SetWindowPlacement(hwnd, ref placement);

            FullscreenMenuItem.Header = L.T("Tela cheia (PDV)");
            // Restores the frame style that fullscreen removed, then the maximized inset.
            NativeMethods.ApplyFrameStyle(hwnd, IsSystemDark());
            UpdateMaximizedInset();
        }
    }

    /// <summary>
    /// The menu item is found by its "fullscreen" Tag, which the XAML sets; First throws if that
    /// item is missing.
    /// </summary>
    MenuItem FullscreenMenuItem =>
        ((ContextMenu)Resources["AppMenu"]).Items.OfType<MenuItem>().First(i => i.Tag as string == "fullscreen");

    void OnMenuButtonClick(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)Resources["AppMenu"];
        menu.PlacementTarget = MenuButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // A -240 offset moves the menu, which is at least 260 wide, left so it opens under the
        // button instead of past the window edge.
        menu.HorizontalOffset = -240;
        menu.IsOpen = true;
        // Focusing the first item at Input priority, after the menu opens, lets the keyboard work
        // in it right away.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Func<bool?>(() =>
            ((menu.Items[0] as MenuItem)?.Focus())));
    }

    void OnMenuReload(object sender, RoutedEventArgs e) => Reload();
    void OnMenuFullscreen(object sender, RoutedEventArgs e) { fullscreenFromPage = false; ToggleFullscreen(); }
    void OnMenuPrint(object sender, RoutedEventArgs e) => Print();
    void OnMenuPrinter(object sender, RoutedEventArgs e) => ShowPrinterSettings();
    void OnMenuZoomIn(object sender, RoutedEventArgs e) => Zoom(+0.1);
    void OnMenuZoomOut(object sender, RoutedEventArgs e) => Zoom(-0.1);
    void OnMenuZoomReset(object sender, RoutedEventArgs e) => ZoomReset();
    void OnMenuAbout(object sender, RoutedEventArgs e) => ShowAbout();

    void ShowToast(string text, int milliseconds = 1400)
    {
        ToastText.Text = text;
        // Every toast sets its own display time; the timer is restarted so a new toast gets its
        // full time.
        toastTimer.Interval = TimeSpan.FromMilliseconds(milliseconds);
        // Reopen the popup so one already showing gives up its topmost slot
        // instead of staying frozen over the menus.
        ToastPopup.IsOpen = false;
        ToastPopup.IsOpen = true;
        toastTimer.Stop();
        toastTimer.Start();
    }

    void ShowAbout()
    {
        string runtime;
        try
        {
            // Queried again here; a missing runtime shows "não encontrado" instead of throwing.
            runtime = CoreWebView2Environment.GetAvailableBrowserVersionString() ?? L.T("não encontrado");
        }
        catch
        {
            runtime = L.T("não encontrado");
        }

        // Shows the version, cloud origin, configuration source, current store server if any,
        // known store company, runtime, settings path and shortcuts.
        MessageBox.Show(
            this,
            L.F("Norsania Business para Windows\nVersão {0}\n\n", AppInfo.Version) +
            L.F("Servidor: {0}\n", origin?.GetLeftPart(UriPartial.Authority) ?? L.T("não configurado")) +
            L.F("Configuração do servidor: {0}\n", deployment.Source) +
            (storeOrigin != null ? L.F("Modo loja (sem internet): {0}\n", storeOrigin.GetLeftPart(UriPartial.Authority)) : "") +
            L.F("Servidor da loja conhecido: {0}\n", storeCache?.Current is { } known
                ? known.CompanyCode ?? known.CompanyId
                : L.T("nenhum (o primeiro acesso precisa de internet)")) +
            "WebView2 Runtime: " + runtime + "\n" +
            L.F("Preferências: {0}\n\n", WindowSettings.FilePath) +
            L.T("Atalhos\nF11: tela cheia (PDV)\nF5: recarregar\nCtrl+P: imprimir\nCtrl+Shift+P: impressora térmica\nCtrl+= e Ctrl+-: zoom\nCtrl+0: tamanho original\n\n") +
            L.T("Uma plataforma. Toda a sua empresa."),
            L.T("Sobre o Norsania Business"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    // --- Error screen -----------------------------------------------------

    void ShowRuntimeMissing()
    {
        // Offers the runtime download page as the primary action.
        ShowProblem(
            L.T("Falta um componente do Windows"),
            L.T("O Norsania Business usa o Microsoft Edge WebView2 Runtime, que não foi encontrado neste computador. Ele é gratuito e da Microsoft. Instale e abra o Norsania novamente."),
            L.F("Página oficial: {0}", RuntimePage),
            ProblemAction.InstallRuntime);
    }

    void ShowProblem(string title, string message, string detail, ProblemAction action)
    {
        problemAction = action;
        ProblemTitle.Text = title;
        ProblemMessage.Text = message;
        ProblemDetail.Text = detail;
        // The primary button is hidden for None; otherwise its label matches the action.
        ProblemPrimary.Visibility = action == ProblemAction.None ? Visibility.Collapsed : Visibility.Visible;
        ProblemPrimary.Content = action == ProblemAction.InstallRuntime ? L.T("Baixar o WebView2 Runtime") : L.T("Abrir novamente");

        // Offline status and the problem screen; ShowScreen stops every timer on this screen.
        SetStatus(Status.Offline);
        ShowScreen(Screen.Problem);
    }

    void OnProblemPrimaryClick(object sender, RoutedEventArgs e)
    {
        switch (problemAction)
        {
            case ProblemAction.InstallRuntime:
                OpenInBrowser(RuntimePage);
                break;
            case ProblemAction.Restart:
                try
                {
                    // Restarts from the running executable's path; if the path is unknown, the
                    // window just closes.
                    string? exe = Environment.ProcessPath;
                    if (exe != null)
                    {
                        // Release the single-instance claim first, or the new
                        // process would just activate this one.
                        ((App)Application.Current).ReleaseSingleInstance();
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("Restart: " + ex.Message);
                }
                // Closes in both cases, whether or not the restart started.
                Close();
                break;
        }
    }

    /// <summary>
    /// In store mode the Active origin is the store server, so health checks and retries verify it
    /// with the pinned fingerprint and an 8 s timeout; otherwise they check the cloud origin.
    /// </summary>
    Task<ProbeResult> ProbeActiveAsync(CancellationToken ct) =>
        storeOrigin is null
            ? ServerProbe.CheckAsync(origin!, ct)
            : ServerProbe.CheckStoreAsync(storeOrigin, storeFingerprint ?? "", TimeSpan.FromSeconds(8), ct);
}
