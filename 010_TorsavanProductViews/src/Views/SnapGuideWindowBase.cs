using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Torsavan.Product.Core.Connectors;
using Torsavan.Product.Core.Infrastructure;
using Torsavan.Product.Core.Services;
using Torsavan.Product.Views.Infrastructure;

namespace Torsavan.Product.Views.Views;

/// <summary>
/// Snap guide windows are click-through painting that must never take focus, steal
/// activation, or appear in the taskbar. PowerPoint keyboard shortcuts depend on the app
/// remaining the foreground window for the selected shape, and any activated guides window
/// breaks that. Keep this WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW style at all times.
/// </summary>
/// <remarks>
/// Shared base for guide-drawing overlays. All of them paint the same way: click-through,
/// non-activating, positioned over the active slide. Derived classes only supply the
/// guide-line color, thickness and dash length. When to show and for how long stays with each caller.
/// </remarks>
public abstract class SnapGuideWindowBase : Window, IGuideRenderer
{
    /// <summary>
    /// Extended-style flags are ORed onto whatever the window already has, so existing bits such as
    /// WS_EX_LAYERED from AllowsTransparency stay set.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TRANSPARENT = 0x00000020;

    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    private Pen? _guidePen;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    /// <summary>Guide color hex for this kind of hint; the Pen is built once from it.</summary>
    protected abstract string GuideLineColorHex { get; }

    /// <summary>Guide stroke thickness (DIP).</summary>
    protected abstract double GuideLineThickness { get; }

    /// <summary>Dash length (DIP, gap equals dash).</summary>
    protected abstract double GuideLineDashLength { get; }

    /// <summary>True once the window has been closed; a closed window is never shown again.</summary>
    public bool IsPermanentlyClosed { get; private set; }

    protected override void OnClosed(EventArgs e)
    {
        // The flag is set before base handling, so any Show request from this point on is refused
        // by PositionOverSlide and UpdateGuideLines.
        IsPermanentlyClosed = true;
        base.OnClosed(e);
    }

    // One-shot per instance so repeated show attempts after Close log only once.
    private bool _closedShowSkipLogged;

    /// <summary>Drawn lines in <b>screen pixels</b>; null or empty draws nothing.</summary>
    public System.Collections.Generic.IReadOnlyList<SnapAlignService.SnapLine>? GuideLines { get; set; }

    // Slide origin on screen, captured at PositionOverSlide time; used as the fixed
    // coordinate when converting line positions from screen space to window space.
    private int _slideScreenLeft;
    private int _slideScreenTop;

    /// <summary>Every guide window is click-through / non-activating / toolwindow and must never take focus.</summary>
    protected SnapGuideWindowBase()
    {
        GesturePreviewWindows.Register(this, null);

        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        // The window starts off-screen at 1x1 so a first Show before PositionOverSlide never
        // flashes over the desktop.
        Left = -9999;
        Top = -9999;
        Width = 1;
        Height = 1;

        SourceInitialized += OnSourceInitialized;
    }

    /// <summary>Owns the guide to the PowerPoint window so it closes together with PowerPoint.</summary>
    public void SetOwner(nint pptMainHwnd)
    {
        if (pptMainHwnd == nint.Zero)
        {
            return;
        }

        new WindowInteropHelper(this).Owner = pptMainHwnd;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The HWND exists only from SourceInitialized on, so the extended style can only be
        // patched here; setting it earlier has no handle to act on.
        var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE,
            ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT);
    }

    public void PositionOverSlide(
        int slideScreenLeft,
        int slideScreenTop,
        int slideScreenRight,
        int slideScreenBottom)
    {
        if (IsPermanentlyClosed)
        {
            LogClosedShowSkipOnce();
            return;
        }

        // The origin is stored before the visibility check so OnRender converts against the newest
        // slide position even when showing fails afterwards.
        _slideScreenLeft = slideScreenLeft;
        _slideScreenTop = slideScreenTop;

        if (!IsVisible)
        {
            try
            {
                this.ShowWithStaleOwnerFallback(GetType().Name);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[{Window}] Show failed; snap guides will not render",
                    GetType().Name);
                return;
            }
        }

        // Showing can fail without throwing; a zero handle means there is no native window to move
        // yet.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == nint.Zero)
        {
            return;
        }

        // A zero slide width or height still yields a 1x1 window, because Math.Max keeps the size
        // positive; for example Right 500 and Left 500 give width 1.
        DpiStablePlacement.Apply(
            hwnd,
            nint.Zero,
            slideScreenLeft,
            slideScreenTop,
            Math.Max(1, slideScreenRight - slideScreenLeft),
            Math.Max(1, slideScreenBottom - slideScreenTop),
            SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>Replaces the guide lines and shows the window if it is hidden; ignored once the window is closed.</summary>
    public void UpdateGuideLines(System.Collections.Generic.IReadOnlyList<SnapAlignService.SnapLine>? lines)
    {
        if (IsPermanentlyClosed)
        {
            LogClosedShowSkipOnce();
            return;
        }

        GuideLines = lines;
        if (!IsVisible)
        {
            // Showing can throw; an unhandled exception here must not tear down the host process.
            try
            {
                this.ShowWithStaleOwnerFallback(GetType().Name);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[{Window}] Show failed; snap guides will not render", GetType().Name);
                return;
            }
        }

        InvalidateVisual();
    }

    private void LogClosedShowSkipOnce()
    {
        if (_closedShowSkipLogged)
        {
            return;
        }

        _closedShowSkipLogged = true;
        Serilog.Log.Debug("[{Window}] Show skipped — window permanently closed; snap guides will not render this session",
            GetType().Name);
    }

    public void HideGuides()
    {
        // Clearing the lines first means a later Show does not paint stale guides before fresh
        // ones arrive.
        GuideLines = null;
        if (IsVisible)
        {
            Hide();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        // Guide lines come in screen pixels; convert them under per-monitor DPI awareness.
        using var dpiScope = DpiAwarenessScope.PerMonitorV2();
        // The scope is opened before the empty check so PointFromScreen below converts physical
        // pixels with per-monitor DPI; for example at 150% a 300 px offset becomes 200 DIP.
        if (GuideLines is not { Count: > 0 })
        {
            return;
        }

        var pen = EnsurePen();
        var winW = ActualWidth;
        var winH = ActualHeight;

        foreach (var line in GuideLines)
        {
            if (line.Axis == SnapAlignService.SnapAxis.Vertical)
            {
                // Only X matters for a vertical line; the slide's top edge just fills in the
                // unused coordinate.
                var localX = PointFromScreen(new Point(line.Position, _slideScreenTop)).X;
                // Lines whose converted position falls outside the window are skipped rather than
                // clipped.
                if (localX >= 0 && localX <= winW)
                {
                    dc.DrawLine(pen, new Point(localX, 0), new Point(localX, winH));
                }
            }
            else
            {
                var localY = PointFromScreen(new Point(_slideScreenLeft, line.Position)).Y;
                if (localY >= 0 && localY <= winH)
                {
                    dc.DrawLine(pen, new Point(0, localY), new Point(winW, localY));
                }
            }
        }
    }

    private Pen EnsurePen()
    {
        if (_guidePen is not null)
        {
            return _guidePen;
        }

        // The pen is built once and cached, so changing the color, thickness or dash properties
        // after the first render has no effect. An invalid hex string throws here, inside
        // OnRender.
        var pen = new Pen(
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(GuideLineColorHex)),
            GuideLineThickness)
        {
            // Dash and gap share one length, so a value of 4 draws 4 on and 4 off, with both
            // scaled by the stroke thickness as WPF dash arrays are.
            DashStyle = new DashStyle(new[] { GuideLineDashLength, GuideLineDashLength }, 0)
        };
        // Freezing makes the cached pen immutable and cheaper to reuse across renders.
        pen.Freeze();
        _guidePen = pen;
        return pen;
    }
}
