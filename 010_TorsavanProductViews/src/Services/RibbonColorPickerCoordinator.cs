/*
 * Opens a shared color-picker overlay for a ribbon command, remembers which color type and apply
 * callback belong to it, and forwards the overlay's selection to that callback. Show registers the
 * picker with the OverlayManager, stacking it over an active context menu, suppresses slide
 * events, and anchors at the given coordinates or the cursor; a second Show for the same open
 * color type closes it instead. Dismiss clears that state, releases the suppression and notifies
 * the manager. With an OverlayFactory installed, a permanently closed overlay is replaced and the
 * event handlers move to the new instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Torsavan.Product.Core.Interfaces;
using Torsavan.Product.Core.Models;
using Torsavan.Product.Core.Services;
using Torsavan.Product.Views.Views;
using Serilog;

namespace Torsavan.Product.Views.Services;

public sealed class RibbonColorPickerCoordinator : IRibbonColorPickerCoordinator
{
    public const string OverlayKind = "ColorPicker";
    /// <summary>
    /// _overlay can be swapped by EnsureLiveOverlay; _activeColorType and _pendingApply are set by
    /// Show and cleared by Dismiss.
    /// </summary>
    private ColorPickerOverlay _overlay;
    private readonly OverlayManager _overlayManager;
    private readonly SlideEventService? _slideEvents;
    private string? _activeColorType;
    private Action<ColorPickResult>? _pendingApply;
    private IDisposable? _eventSuppression;
    /// <summary>
    /// _justShown stays true from a show until the dispatcher reaches Background priority, so a
    /// dismiss request raised by the same interaction that opened the picker is ignored.
    /// </summary>
    private bool _justShown;
    private Func<ColorPickerOverlay>? _overlayFactory;

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    public RibbonColorPickerCoordinator(ColorPickerOverlay overlay, OverlayManager overlayManager, SlideEventService? slideEvents = null)
    {
        _overlay = overlay ?? throw new ArgumentNullException("overlay");
        _overlayManager = overlayManager ?? throw new ArgumentNullException("overlayManager");
        _slideEvents = slideEvents;
        _overlay.ColorSelected += OnOverlayColorSelected;
        _overlay.DismissRequested += OnOverlayDismissRequested;
    }

    private void OnOverlayDismissRequested()
    {
        // A request with no color type and no callback is ignored, which covers repeats after
        // Dismiss already cleared state.
        if (_pendingApply == null && _activeColorType == null)
        {
            return;
        }
        if (!_justShown)
        {
            // When the picker is stacked on a parent overlay, the whole stack is dismissed through
            // the manager instead of just the picker.
            if (_overlayManager.ActiveKind == "ColorPicker" && _overlayManager.HasStackedParent)
            {
                Log.Information("[RibbonColorPicker] DismissRequested while stacked — dismissing whole stack");
                _overlayManager.DismissAll();
            }
            else
            {
                Log.Information("[RibbonColorPicker] DismissRequested from overlay — clearing state");
                Dismiss();
            }
        }
    }

    public bool IsVisible => _overlay.IsVisible;
    public ColorPickerOverlay Current => _overlay;

    /// <summary>
    /// Factory used to recreate the overlay once its current instance has been
    /// permanently closed. Setting a non-null factory subscribes the current
    /// overlay for eager recreation. Null = recreation unavailable; the closed
    /// overlay is then kept as it is.
    /// </summary>
    public Func<ColorPickerOverlay>? OverlayFactory
    {
        get { return _overlayFactory; }
        set
        {
            _overlayFactory = value;
            if (value != null)
            {
                SubscribeEagerRecreate(_overlay);
            }
        }
    }

    /// <summary>
    /// Clears the recreation factory.
    /// </summary>
    public void RetireFactory() => _overlayFactory = null;

    /// <summary>
    /// Recreates the overlay when the target reports a permanent close, so the
    /// next show finds a live overlay; a recreated instance is subscribed too.
    /// </summary>
    private void SubscribeEagerRecreate(ColorPickerOverlay target)
    {
        // Each call adds one handler to target, capturing target so the handler knows which
        // instance closed.
        target.PermanentClosed += () =>
        {
            // Recreation is deferred to Background priority on the closing overlay's dispatcher,
            // letting the close finish first.
            target.Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    ColorPickerOverlay live = EnsureLiveOverlay();
                    // Only a new instance is subscribed, so recreation keeps working across
                    // repeated closes.
                    if (!ReferenceEquals(live, target))
                    {
                        SubscribeEagerRecreate(live);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[RibbonColorPicker] Eager recreate on PermanentClosed failed — the next show will retry lazily");
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        };
    }

    /// <summary>
    /// Ensure <see cref="Current"/> is a live, usable instance. The overlay is
    /// recreated only when the current instance is permanently closed AND the
    /// factory is still installed; otherwise the existing overlay is returned.
    /// </summary>
    private ColorPickerOverlay EnsureLiveOverlay()
    {
        if (!_overlay.IsPermanentlyClosed)
        {
            return _overlay;
        }
        Func<ColorPickerOverlay>? factory = OverlayFactory;
        if (factory == null)
        {
            return _overlay;
        }
        try
        {
            ColorPickerOverlay created = factory();
            // A factory returning the current instance leaves its handlers as they are, avoiding a
            // double subscription.
            if (ReferenceEquals(created, _overlay))
            {
                return _overlay;
            }
            ColorPickerOverlay old = _overlay;
            // Handlers move before _overlay is replaced, so the closed instance no longer reaches
            // this coordinator.
            old.ColorSelected -= OnOverlayColorSelected;
            old.DismissRequested -= OnOverlayDismissRequested;
            created.ColorSelected += OnOverlayColorSelected;
            created.DismissRequested += OnOverlayDismissRequested;
            _overlay = created;
            Log.Information("[RibbonColorPicker] Overlay recreated via factory after its owner window was destroyed — first show may be cold");
            return created;
        }
        catch (Exception ex)
        {
            // The closed overlay stays current; while the factory is installed, each later call
            // tries it again.
            Log.Warning(ex, "[RibbonColorPicker] Overlay recreate failed — picker stays unavailable this session");
            return _overlay;
        }
    }

    public void Show(string colorType, string currentHex, object themeGrid, Action<ColorPickResult> onApply,
        int? anchorScreenX = null, int? anchorScreenY = null, bool anchorRightEdge = false)
    {
        if (onApply == null)
        {
            throw new ArgumentNullException("onApply");
        }
        EnsureLiveOverlay();
        // The same color type while visible acts as a toggle: the picker closes and nothing new is
        // shown.
        if (_overlay.IsVisible && _activeColorType == colorType)
        {
            Log.Debug("[RibbonColorPicker] Toggle dismiss — same colorType '{ColorType}' already open", colorType);
            Dismiss();
            return;
        }
        if (_pendingApply != null)
        {
            Log.Debug("[RibbonColorPicker] Replacing pending callback — colorType changed {Old} → {New}", _activeColorType, colorType);
        }
        // Stacking is requested only when a context menu is the active overlay.
        bool stackOnContext = _overlayManager.ActiveKind == "ContextMenu";
        _overlayManager.RequestShow(OverlayKind, stackOnContext);
        _activeColorType = colorType;
        _pendingApply = onApply;
        // Suppression is taken once per open picker; a Show that switches color type while open
        // keeps the existing token, which Dismiss releases.
        if (_eventSuppression == null && _slideEvents != null)
        {
            try
            {
                _eventSuppression = _slideEvents.SuppressEvents();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[RibbonColorPicker] SuppressEvents failed");
            }
        }
        // Each missing anchor coordinate falls back to the cursor separately; exact Y and right
        // alignment apply only to caller-supplied coordinates, e.g. anchorRightEdge without
        // anchorScreenX gives alignRight false.
        GetCursorPos(out POINT pos);
        int x =  anchorScreenX ?? pos.X;
        int y =  anchorScreenY ?? pos.Y;
        bool exactY = anchorScreenY.HasValue;
        bool alignRight = anchorRightEdge && anchorScreenX.HasValue;
        // State is already set, so once the asynchronous retry shows the picker, its selection
        // still reaches onApply.
        if (!_overlay.IsReady)
        {
            Log.Information("[RibbonColorPicker] Overlay not ready — retrying init then showing");
            _ = RetryThenShowAsync(x, y, exactY, alignRight, colorType, currentHex, themeGrid);
            return;
        }
        _overlay.ShowColorPicker(x, y, colorType, currentHex, themeGrid, exactY, alignRight);
        _justShown = true;
        // The assignment's value makes the lambda a Func<bool>; it resets _justShown when the
        // dispatcher reaches Background priority.
        _overlay.Dispatcher.BeginInvoke((Func<bool>)(() => _justShown = false), System.Windows.Threading.DispatcherPriority.Background);
    }

    public void Dismiss()
    {
        // State is cleared first so selections or dismiss requests raised while closing find no
        // pending callback.
        _activeColorType = null;
        _pendingApply = null;
        try
        {
            _overlay.Dismiss(false);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[RibbonColorPicker] Overlay dismiss failed");
        }
        DisposeSuppression();
        _overlayManager.NotifyDismissed("ColorPicker");
    }

    public void Prewarm()
    {
        if (!_overlay.IsReady)
        {
            _ = _overlay.RetryInitializationAsync();
        }
    }

    private async Task RetryThenShowAsync(int cursorX, int cursorY, bool exactY, bool anchorRightEdge,
        string colorType, string currentHex, object themeGrid)
    {
        try
        {
            await _overlay.RetryInitializationAsync();
            // The picker is shown only if the same color type is still active, so a Dismiss or a
            // different Show during initialization is not overridden.
            if (_overlay.IsReady && _activeColorType == colorType)
            {
                _overlay.ShowColorPicker(cursorX, cursorY, colorType, currentHex, themeGrid, exactY, anchorRightEdge);
            }
            else
            {
                Log.Warning("[RibbonColorPicker] Overlay still not ready after retry or colorType changed mid-init");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[RibbonColorPicker] Retry-then-show failed for colorType={ColorType}", colorType);
        }
    }

    private void OnOverlayColorSelected(ColorPickResult result)
    {
        // The callback is copied to a local so a Dismiss run from inside it cannot clear it
        // mid-call; this method never dismisses the picker itself.
        Action<ColorPickResult>? pending = _pendingApply;
        if (pending == null)
        {
            Log.Debug("[RibbonColorPicker] Color selected but no pending callback — ignoring");
            return;
        }
        try
        {
            pending(result);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[RibbonColorPicker] Apply callback threw for {ColorType}={Hex}", result.ColorType, result.Hex);
        }
    }

    private void DisposeSuppression()
    {
        if (_eventSuppression == null)
        {
            return;
        }
        try
        {
            _eventSuppression.Dispose();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[RibbonColorPicker] Event suppression dispose failed");
        }
        // Cleared even when Dispose throws, so the next Show takes a fresh suppression.
        _eventSuppression = null;
    }

    /// <summary>
    /// Matches the Win32 POINT layout that GetCursorPos fills: two 32-bit integers, X then Y.
    /// </summary>
    private struct POINT
    {
        public int X;

        public int Y;
    }
}
