using System.Runtime.InteropServices;
using System.Text.Json;
using Torsavan.Product.Core.Helpers;
using Torsavan.Product.Views.Infrastructure;
using Torsavan.Product.Core.Models;
using Torsavan.Product.Views.Services;
using Serilog;

namespace Torsavan.Product.Views.Views;

/// <summary>
/// WebView2 overlay for the inline color picker. Shows an HTML/CSS popup positioned below
/// the selected ribbon item; the user picks a color and the web app posts it back via the
/// bridge ("colorSelected"), which is raised here as a <see cref="ColorPickResult"/>.
/// </summary>
public class ColorPickerOverlay : WebViewOverlayBase
{
    private bool _closedSkipLogged;
    private readonly string _installDirectory;
    private readonly string _virtualHostName;
    private readonly string _webAppFolder;
    private readonly string _devServerUrl;

    // Outside-click mouse hook (see OutsideClickMouseHook): a click outside this overlay
    // raises DismissRequested.
    private OutsideClickMouseHook? _outsideClickHook;

    private const int SW_HIDE = 0;

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindow", SetLastError = true)]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    public event Action<ColorPickResult>? ColorSelected;

    /// <summary>
    /// Fired when this overlay is to be dismissed by an outside click or by foreground loss,
    /// so the app can close it. If unhandled on foreground loss, the overlay dismisses itself.
    /// </summary>
    public event Action? DismissRequested;

    protected override string InstallDirectory => _installDirectory;
    protected override string VirtualHostName => _virtualHostName;
    protected override string WebAppFolder => _webAppFolder;
    protected override string WebAppFilename => "overlay-c.html";
    protected override string DevServerUrl => _devServerUrl;

    public ColorPickerOverlay(
        WebView2EnvironmentFactory envFactory,
        string installDirectory,
        string virtualHostName,
        string webAppFolder,
        string devServerUrl)
        : base(envFactory)
    {
        _installDirectory = installDirectory;
        _virtualHostName = virtualHostName;
        _webAppFolder = webAppFolder;
        _devServerUrl = devServerUrl;

        // Compact default size.
        Width = 264;
        Height = 300;

        // The picker behaves like a PowerPoint dropdown: losing foreground dismisses it.
        ForegroundLossDismissRequested += () =>
        {
            // Copying the delegate first keeps the null check and the call on the same instance,
            // even if the last subscriber detaches in between.
            var handler = DismissRequested;
            if (handler != null) handler();
            else Dismiss(restoreFocus: false);
        };
    }

    /// <summary>
    /// No-activate keeps PowerPoint as the active window while the picker is open; the tool-window
    /// bit keeps the popup off the taskbar and Alt+Tab.
    /// </summary>
    protected override int GetExtendedWindowStyle(int currentStyle)
    {
        // Add WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW (0x80)
        return currentStyle | WS_EX_NOACTIVATE | 0x0080;
    }

    /// <summary>
    /// While true, foreground loss only demotes the picker instead of dismissing it, and
    /// outside clicks do not dismiss it.
    /// </summary>
    protected virtual bool SuppressAutoDismiss => false;

    protected override void OnWebViewReady()
    {
        RegisterOverlayResizeHandler();

        // Register C#-side message handlers.
        Bridge.RegisterHandler("colorSelected", HandleColorSelectedAsync);
        // Readiness acknowledgement from the web app; it only logs and replies ok.
        Bridge.RegisterHandler("overlayCReady", _ =>
        {
            Log.Debug("[ColorPickerOverlay] React app ready");
            return Task.FromResult<object?>(new { ok = true });
        });
    }

    /// <summary>
    /// Show the color picker anchored below the given screen point.
    /// </summary>
    /// <param name="exactY">
    /// True when the caller supplies the precise point for the panel's top edge; the normal
    /// 4-DIP gap is then skipped.
    /// </param>
    /// <param name="anchorRightEdge">
    /// True to anchor the popup's right edge at <paramref name="screenX"/>, so it extends left.
    /// </param>
    public void ShowColorPicker(int screenX, int screenY, string colorType, string? initialColor = null, object? themeGrid = null, bool exactY = false, bool anchorRightEdge = false)
    {
        if (IsPermanentlyClosed)
        {
            // The warning is logged only once per overlay instance; later attempts drop to Debug
            // so repeated ribbon clicks don't flood the log.
            if (!_closedSkipLogged)
            {
                _closedSkipLogged = true;
                Log.Warning("[ColorPickerOverlay] ShowColorPicker skipped — window permanently closed (its owner PowerPoint frame was destroyed). The picker stays unavailable for this session; wire RibbonColorPickerCoordinator.OverlayFactory to recover");
            }
            else Log.Debug("[ColorPickerOverlay] ShowColorPicker skipped — window permanently closed (repeat)");
            return;
        }

        // Re-owning runs before positioning and showing, so the popup stacks with the PowerPoint
        // window that currently holds the foreground.
        ReownToForegroundPptWindow();

        // The call site supplies physical screen coordinates; the 4-DIP gap below is
        // a DIP quantity, so convert it with the DPI of the monitor the point sits on. Exact
        // positions (exactY) skip the gap entirely.
        var dpiScale = GetDpiScaleForPoint(screenX, screenY);
        // Worked example: at 150% scaling dpiScale is 1.5, so the 4-DIP gap becomes (int)6.0 = 6
        // physical pixels; at 125% it is (int)5.0 = 5.
        var physicalGap = exactY ? 0 : (int)(4 * dpiScale);
        ApplyAnchoredPosition(screenX, screenY + physicalGap, false, OverlayClampPolicy.DefaultPicker, anchorRightEdge);

        ApplyLoadingSurface();

        if (!IsVisible)
        {
            Show();
        }

        // Set Z-order to top so it appears above PPT
        EnsureTopZOrder();
        SetTopmost(true);

        // Send show message to React
        SendOverlayMessageAsync("showColorPicker", new { colorType, initialColor, themeGrid });

        // Install the outside-click mouse hook.
        EnsureOutsideClickHook();
        // Install runs on every show, because Dismiss uninstalls the hook while the hook object
        // itself is kept and reused.
        _outsideClickHook!.Install();
    }

    private void EnsureOutsideClickHook()
    {
        // One hook instance per overlay; its callbacks read IsVisible and SuppressAutoDismiss at
        // click time, so they stay current across shows.
        if (_outsideClickHook is not null) return;
        _outsideClickHook = new OutsideClickMouseHook(
            Dispatcher,
            (x, y) => OutsideClickMouseHook.PointInWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle, x, y),
            () => DismissRequested?.Invoke(),
            () => !IsVisible || SuppressAutoDismiss,
            "ColorPickerOverlay");
    }

    protected override void OnClosed(EventArgs e)
    {
        // A failing uninstall during close is logged and swallowed so base.OnClosed still runs.
        try { _outsideClickHook?.Uninstall(); }
        catch (Exception ex) { Log.Debug(ex, "[ColorPickerOverlay] outside-click hook cleanup failed"); }
        base.OnClosed(e);
    }

    public void Dismiss(bool restoreFocus = true)
    {
        // Stop the outside-click mouse hook first.
        _outsideClickHook?.Uninstall();
        SetTopmost(false);
        SendOverlayMessageAsync("hideOverlay", null);

        try
        {
            // Dismiss may be called from a non-UI thread, such as the foreground-loss callback;
            // Hide and the Win32 calls must run on the dispatcher.
            Dispatcher.Invoke(() =>
            {
                Hide();
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // A zero handle means the window never got a native handle, so there is nothing to
                // hide at the Win32 level.
                if (h != IntPtr.Zero)
                {
                    // .NET Hide() can leave WS_VISIBLE set at the Win32 level; SW_HIDE makes
                    // sure the window is hidden at the Win32 level too.
                    var hwnd = new IntPtr(h.ToInt64());
                    var before = IsWindowVisible(hwnd);
                    ShowWindow(hwnd, SW_HIDE);
                    var after = IsWindowVisible(hwnd);
                    Serilog.Log.Information("[ColorPickerOverlay] Dismiss Hide+ShowWindow done — IsVisible(WPF)={WpfVisible} IsWindowVisible(Win32 before/after)={Before}/{After} hwnd=0x{Hwnd:X}", IsVisible, before, after, hwnd.ToInt64());
                }
                else Serilog.Log.Information("[ColorPickerOverlay] Dismiss Hide done — hwnd=0 (window not source-initialized?)");
            });
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "[ColorPickerOverlay] Dismiss Hide() failed (shutdown race)"); }

        // Only re-foreground PowerPoint when restoreFocus is requested.
        if (restoreFocus && PptHwnd != IntPtr.Zero)
        {
            SetForegroundWindow(PptHwnd);
        }
    }

    /// <summary>
    /// Behavior on app foreground loss: the picker dismisses, unless
    /// <see cref="SuppressAutoDismiss"/> is set, where it is only demoted.
    /// </summary>
    protected override ForegroundLossBehavior ForegroundLossPolicy =>
        SuppressAutoDismiss ? ForegroundLossBehavior.DemoteOnly : ForegroundLossBehavior.Dismiss;

    /// <summary>
    /// Handle colorSelected message from React via WebView2 bridge
    /// </summary>
    private Task<object?> HandleColorSelectedAsync(string payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            var color = root.TryGetProperty("color", out var c) ? c.GetString() ?? "" : "";
            var colorType = root.TryGetProperty("colorType", out var t) ? t.GetString() ?? "" : "";

            // A theme color reference arrives as a nested
            // `themeRef { themeColorIndex, brightness }` object. Payloads without it are a
            // plain literal pick (nulls below).
            int? themeColorIndex = null;
            float? brightness = null;
            if (root.TryGetProperty("themeRef", out var themeRefEl) &&
                themeRefEl.ValueKind == JsonValueKind.Object)
            {
                // A themeColorIndex of zero or below, or a missing one, is treated as no theme
                // reference, so the pick stays a plain literal and brightness stays null too.
                var idx = themeRefEl.TryGetProperty("themeColorIndex", out var iEl) ? iEl.GetInt32() : 0;
                if (idx > 0)
                {
                    themeColorIndex = idx;
                    // Brightness is only read alongside a valid theme index; a theme reference
                    // without it defaults to 0.
                    brightness = themeRefEl.TryGetProperty("brightness", out var bEl) ? bEl.GetSingle() : 0f;
                }
            }
            // Fill alpha (absent → null).
            float? alpha = root.TryGetProperty("alpha", out var aEl) && aEl.ValueKind == JsonValueKind.Number
                ? aEl.GetSingle() : null;
            // Only a JSON true counts as a commit; a missing field, false, or a string "true" all
            // give false.
            var commit = root.TryGetProperty("commit", out var cmEl) && cmEl.ValueKind == JsonValueKind.True;

            // A payload with an empty or missing color raises no event but is still answered with
            // ok, so the web side never sees an error for it.
            if (!string.IsNullOrEmpty(color))
            {
                var result = new ColorPickResult(color, colorType,
                    themeColorIndex, brightness, alpha, commit);
                Log.Debug("[ColorPickerOverlay] Color selected: {Color} type={Type} themeIdx={Idx} brightness={Brightness} alpha={Alpha} commit={Commit}",
                    color, colorType, themeColorIndex, brightness, alpha, commit);
                // The bridge handler may run off the UI thread; subscribers get ColorSelected on
                // the dispatcher thread so they can touch WPF state directly.
                Dispatcher.Invoke(() => ColorSelected?.Invoke(result));
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON or a wrongly typed field (for example a non-integer themeColorIndex)
            // lands here and is only logged; the web side still gets ok below.
            Log.Warning(ex, "[ColorPickerOverlay] Failed to parse colorSelected");
        }

        return Task.FromResult<object?>(new { ok = true });
    }
}
