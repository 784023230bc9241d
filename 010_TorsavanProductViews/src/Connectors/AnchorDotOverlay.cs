/*
 * Draws connector anchor dots in a borderless, transparent, click-through, non-activating window
 * that is sized to just cover the anchors' screen positions. Callers pass anchors to Show or
 * ShowDropTarget. ShowCore can defer the first show through a delay timer, returns early when
 * nothing changed, rebuilds brushes, starts the highlight animation, and then re-owns, shows,
 * positions and raises the window. OnRender converts each anchor's slide position to screen
 * coordinates on every paint, then draws either plain dots or spec-driven dots with an eased hover
 * animation and arrow. A foreground watch timer hides the window when the app goes inactive or
 * another frame takes the foreground, re-shows it on return, and repositions it when the first
 * anchor drifts on screen. Hide resets this state, and after the window closes every show request
 * is refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Torsavan.Product.Core;
using Torsavan.Product.Core.Connectors;
using Torsavan.Product.Core.Helpers;
using Torsavan.Product.Core.Infrastructure;
using Torsavan.Product.Core.Services;
using Torsavan.Product.Views.Infrastructure;
using Torsavan.Product.Views.Views;
using Serilog;
using Color = System.Drawing.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Pen = System.Windows.Media.Pen;

namespace Torsavan.Product.Views.Connectors
{
    /// <summary>
    /// All timers here are DispatcherTimers, so their ticks run on the dispatcher thread together
    /// with rendering and the window's own event handlers.
    /// </summary>
    public class AnchorDotOverlay : System.Windows.Window, IAnchorDotRenderer
    {
        /// <summary>
        /// Extended-style index and bits that OnSourceInitialized ORs in: clicks do not activate
        /// the window, the tool-window style keeps it out of the taskbar and Alt-Tab, and mouse
        /// input passes through to the windows below.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        /// <summary>
        /// Used as the insert-after handle, zero puts the window at the top of its z-order band.
        /// </summary>
        private static readonly IntPtr HWND_TOP = new IntPtr(0);
        /// <summary>
        /// SetWindowPos flags that keep the position, size, z-order or activation unchanged. Each
        /// call combines the ones it needs.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// Radii in DIPs for the fallback drawing used when no visual spec is set. OnRender
        /// multiplies them by _zoomScale.
        /// </summary>
        private const double DotRadius = 5.0;
        private const double ActiveRadius = 7.0;
        private const double StrokeThickness = 1.5;

        /// <summary>
        /// Required. Every dot position is computed from slide coordinates through this converter,
        /// both at placement time and on each paint.
        /// </summary>
        private readonly IPointConverter _converter;
        /// <summary>
        /// May be null. A null spec selects the fallback drawing and turns off the show delay and
        /// the highlight animation.
        /// </summary>
        private readonly IAnchorVisualSpec _spec;

        /// <summary>
        /// Chains to the main constructor with no visual spec, so only fixed-radius fallback dots
        /// are drawn.
        /// </summary>
        public AnchorDotOverlay(IPointConverter converter) : this(converter, null) { }

        /// <summary>
        /// Anchors currently shown. An empty list means nothing is displayed: OnRender,
        /// RefreshPlacement and the watch timer all exit early on it.
        /// </summary>
        private IReadOnlyList<AnchorPoint> _anchors = Array.Empty<AnchorPoint>();
        private Brush _idleDotFill = Brushes.Gray;
        /// <summary>
        /// Built once at field initialization from the theme at that moment. ShowCore rebuilds it
        /// on every full show, so a theme change takes effect on the next show.
        /// </summary>
        private Brush _activeDotFill = BuildActiveFill();
        private Pen _dotStroke = CreateDefaultStroke();
        /// <summary>
        /// Side name of the highlighted anchor, compared case-insensitively. Null means no anchor
        /// is highlighted.
        /// </summary>
        private string _highlightSide;

        /// <summary>
        /// Spec-derived brushes and pens, rebuilt and frozen on each full show so OnRender can
        /// reuse them at the animation endpoints. _specRingPen stays null when the ring thickness
        /// is zero or less.
        /// </summary>
        private bool _specDarkMode;
        private System.Windows.Media.SolidColorBrush _specDefaultBrush;
        private System.Windows.Media.SolidColorBrush _specHoverBrush;
        private System.Windows.Media.Pen _specArrowPen;
        private System.Windows.Media.Pen _specRingPen;
        /// <summary>
        /// True while the dots were shown through ShowDropTarget. It takes part in the ShowCore
        /// fast-path comparison and selects the arrow rotation.
        /// </summary>
        private bool _dropTargetMode;

        /// <summary>
        /// Per-side highlight progress from 0 to 1, keyed case-insensitively. The highlighted side
        /// moves toward 1 and every other recorded side moves toward 0.
        /// </summary>
        private readonly Dictionary<string, double> _sideProgress = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Threading.DispatcherTimer _animTimer;
        /// <summary>
        /// Tolerance within which progress counts as having reached its target. It also chooses the
        /// cached endpoint brushes in RenderDotFromSpec.
        /// </summary>
        private const double AnimEpsilon = 0.001;
        private DateTime _lastAnimTickAt;

        /// <summary>
        /// The watch polls every 60 ms. After 50 consecutive inactive ticks (about 3 s) it slows to
        /// 1000 ms, and it returns to 60 ms on the first active tick.
        /// </summary>
        private const int ForegroundWatchIntervalMs = 60;
        private const int BackgroundedWatchDownshiftAfterTicks = 50;
        private const int BackgroundedWatchIntervalMs = 1000;
        private int _inactiveWatchTicks;
        private System.Windows.Threading.DispatcherTimer _foregroundWatchTimer;

        /// <summary>
        /// Screen position of the first anchor that converted successfully at the last placement.
        /// TrackAnchorScreenDrift compares against it, and null disables drift tracking.
        /// </summary>
        private (float X, float Y)? _trackedAnchorScreen;

        /// <summary>
        /// Set when the window was hidden because the app or frame lost the foreground. While it is
        /// set, the watch tick tries to re-show the dots.
        /// </summary>
        private bool _reshowOnPptForeground;
        /// <summary>
        /// Frame handle returned by the last re-own. It is zero while the window is hidden or was
        /// never shown while active, and the watch compares it against the current foreground
        /// frame.
        /// </summary>
        private IntPtr _shownForFrame;
        /// <summary>
        /// Keeps each run of regain failures to one Warning, with later retries logged at Debug. A
        /// successful regain or a new foreground loss clears it.
        /// </summary>
        private bool _regainReshowFailureLogged;
        private bool _closedShowSkipLogged;

        /// <summary>
        /// Pixel offset added to every dot center at paint time without moving the window. It is
        /// set through SetLiveScreenDelta and reset by Hide.
        /// </summary>
        private int _liveScreenDeltaX;
        private int _liveScreenDeltaY;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Configures a frameless, transparent, topmost window that never takes focus. It starts at
        /// 1x1 far off-screen so nothing shows until PositionOverAnchors gives it real bounds.
        /// </summary>
        public AnchorDotOverlay(IPointConverter converter, IAnchorVisualSpec spec)
        {
            _converter = converter ?? throw new ArgumentNullException(nameof(converter));
            _spec = spec;
            WindowStyle = System.Windows.WindowStyle.None;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            // WPF only allows a transparent window when WindowStyle is None, so this line must
            // come after the style line above.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;

            Left = -9999;
            Top = -9999;
            Width = 1;
            Height = 1;

            // The native handle does not exist until SourceInitialized, so the Win32 extended
            // styles can only be applied there.
            SourceInitialized += OnSourceInitialized;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // Reads the current extended style and ORs the three bits in, so style bits WPF
            // already set stay in place.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var extendedStyle = GetWindowLong(handle, GWL_EXSTYLE);
            SetWindowLong(handle, GWL_EXSTYLE,
                extendedStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT);
        }

        /// <summary>
        /// Makes the given frame the native owner of the overlay. A zero handle is ignored and the
        /// current owner is kept.
        /// </summary>
        public void SetOwner(IntPtr pptMainHwnd)
        {
            if (pptMainHwnd == IntPtr.Zero) return;
            new System.Windows.Interop.WindowInteropHelper(this).Owner = pptMainHwnd;
        }

        /// <summary>
        /// Optional. When set, ShowCore records per-phase Stopwatch timings and Hide records its
        /// duration.
        /// </summary>
        public Torsavan.Product.Core.Connectors.AnchorDotOverlayPerfTracker PerfTracker { get; set; }

        /// <summary>
        /// Optional staleness source. ShowCore records its value at each full show, and the fast
        /// path is blocked once the value differs.
        /// </summary>
        public Func<long> ProjectionGeneration { get; set; }

        /// <summary>
        /// Optional slide identity source, recorded and compared in the same way as
        /// ProjectionGeneration.
        /// </summary>
        public Func<int> CurrentSlideId { get; set; }

        /// <summary>
        /// Sentinel meaning no projection value was recorded. OnDpiChanged resets to it so that a
        /// set callback returning a real value no longer matches.
        /// </summary>
        private const long NoProjectionStamp = long.MinValue;

        private const int NoSlideStamp = int.MinValue;

        private long _shownAtProjection = NoProjectionStamp;

        private int _shownForSlideId = NoSlideStamp;

        /// <summary>
        /// True when no callback is set, or when the callback still returns the value stamped at
        /// the last full show. ShowCore uses it as one of its fast-path conditions.
        /// </summary>
        private bool ProjectionUnchangedSinceShown()
        {
            var gen = ProjectionGeneration;
            return gen == null || gen() == _shownAtProjection;
        }

        /// <summary>
        /// True when no slide callback is set, or when the current slide id equals the one stamped
        /// at the last full show.
        /// </summary>
        private bool SlideUnchangedSinceShown()
        {
            var current = CurrentSlideId;
            return current == null || current() == _shownForSlideId;
        }

        /// <summary>
        /// Normal show, which may be deferred by the spec's show delay.
        /// </summary>
        public void Show(IReadOnlyList<AnchorPoint> anchors, IConnectorVisualStyle style, string highlightSide = null)
            => ShowCore(anchors, style, highlightSide, dropTarget: false);

        /// <summary>
        /// Drop-target show: never delayed, and it cancels any pending delayed show.
        /// </summary>
        public void ShowDropTarget(IReadOnlyList<AnchorPoint> anchors, IConnectorVisualStyle style, string highlightSide = null)
            => ShowCore(anchors, style, highlightSide, dropTarget: true);

        /// <summary>
        /// Re-places and repaints the current anchors. While the primary button is down (a drag),
        /// the window is not moved but still repaints, and each paint recomputes the dots from the
        /// converter within the existing bounds.
        /// </summary>
        public void RefreshPlacement()
        {
            if (!IsVisible || _anchors.Count == 0) return;
            if (!LogicalMouseButtons.IsPrimaryButtonDown())
                PositionOverAnchors(_anchors);
            InvalidateVisual();
        }

        private float _zoomScale = 1.0f;

        /// <summary>
        /// Zoom factor applied to dot radii, offsets and the placement padding.
        /// </summary>
        public float ZoomScale
        {
            get => _zoomScale;
            set
            {
                // A non-finite or non-positive value becomes 1. Changes under 0.001 are ignored,
                // so setting 0 while already at 1 does nothing.
                var next = float.IsFinite(value) && value > 0 ? value : 1.0f;
                if (Math.Abs(next - _zoomScale) < 0.001f) return;
                _zoomScale = next;
                if (IsVisible && _anchors.Count > 0)
                {
                    PositionOverAnchors(_anchors);
                    InvalidateVisual();
                }
            }
        }

        private float _offsetMagnitudeDip = 20f;

        /// <summary>
        /// Distance in DIPs by which each dot is pushed off its anchor along its side, passed to
        /// AnchorVisualOffset.
        /// </summary>
        public float OffsetMagnitudeDip
        {
            get => _offsetMagnitudeDip;
            set
            {
                // A negative or non-finite value falls back to 20, and zero is accepted. As with
                // ZoomScale, tiny changes cause no re-placement.
                var next = float.IsFinite(value) && value >= 0 ? value : 20f;
                if (Math.Abs(next - _offsetMagnitudeDip) < 0.001f) return;
                _offsetMagnitudeDip = next;
                if (IsVisible && _anchors.Count > 0)
                {
                    PositionOverAnchors(_anchors);
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Set in OnClosed. A closed WPF window cannot be shown again, so ShowCore refuses every
        /// later request.
        /// </summary>
        public bool IsPermanentlyClosed { get; private set; }

        private bool _closeExpected;

        /// <summary>
        /// When set, a foreground regain calls this instead of re-showing directly. A normal return
        /// counts as a completed regain, and a throw is retried on the next watch tick.
        /// </summary>
        public Action RegainRefetch { get; set; }

        /// <summary>
        /// Marks the next close as expected, so OnClosed logs it at Debug rather than Warning.
        /// </summary>
        public void MarkCloseExpected()
        {
            _closeExpected = true;
        }

        /// <summary>
        /// Screen-pixel viewport captured at the last placement. OnRender skips dots whose centers
        /// fall outside it, and null disables clipping.
        /// </summary>
        private System.Nullable<Torsavan.Product.Core.Services.ShapeBoundsCache.ScreenRect> _clipViewport;

        /// <summary>
        /// Screen coordinates cached under the old DPI no longer hold. Clearing them disables drift
        /// tracking and clipping until the next placement. Resetting the stamps stops the ShowCore
        /// fast path whenever a generation or slide callback is set.
        /// </summary>
        protected override void OnDpiChanged(System.Windows.DpiScale oldDpi, System.Windows.DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            _trackedAnchorScreen = null;
            _clipViewport = null;
            _shownAtProjection = NoProjectionStamp;
            _shownForSlideId = NoSlideStamp;
            Log.Debug("[AnchorDotOverlay] DPI changed {Old} -> {New} — cleared cached placement",
                oldDpi.DpiScaleX, newDpi.DpiScaleX);
        }

        /// <summary>
        /// Stops both timers and any pending delayed show so none of them ticks against the closed
        /// window. IsPermanentlyClosed then blocks all later shows.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            IsPermanentlyClosed = true;
            _reshowOnPptForeground = false;
            StopForegroundWatch();
            StopAnimationTimer();
            CancelPendingShow();
            if (_closeExpected)
                Log.Debug("[AnchorDotOverlay] OnClosed — expected close (add-in shutdown)");
            else
                Log.Warning(
                    "[AnchorDotOverlay] OnClosed — window permanently closed (owner HWND destroyed); "
                    + "anchor dots cannot render until the consumer recreates the overlay");
            base.OnClosed(e);
        }

        /// <summary>
        /// Shared show path. Order: closed check, delay handling, fast path, state and brush
        /// rebuild, highlight update, inactive-app handling, re-own and show, placement, repaint,
        /// z-order, and starting the watch.
        /// </summary>
        private void ShowCore(IReadOnlyList<AnchorPoint> anchors, IConnectorVisualStyle style, string highlightSide, bool dropTarget)
        {
            if (IsPermanentlyClosed)
            {
                // Logged only once, because callers may keep calling Show on a closed overlay.
                if (!_closedShowSkipLogged)
                {
                    _closedShowSkipLogged = true;
                    Log.Debug("[AnchorDotOverlay] Show skipped — window permanently closed");
                }
                return;
            }

            if (dropTarget)
            {
                CancelPendingShow();
            }
            else if (!_showDelayBypass && !IsVisible && (_spec?.ShowDelayMs ?? 0) > 0)
            {
                var hadPending = _pendingShow.HasValue;
                var coalesce = hadPending && AnchorsMatch(_pendingShow.Value.anchors, anchors);
                _pendingShow = (anchors, style, highlightSide);
                EnsureShowDelayTimer();
                if (!_showDelayTimer.IsEnabled || !coalesce)
                {
                    _showDelayTimer.Stop();
                    _showDelayTimer.Start();
                }
                return;
            }
            else if (_pendingShow.HasValue)
            {
                CancelPendingShow();
            }

            // d through i hold Stopwatch ticks per phase, in order: state, spec brushes,
            // highlight, show, placement, and the final repaint with z-order. sw1 marks where the
            // current phase started.
            var tracker = PerfTracker;
            long sw0 = 0, sw1 = 0, d = 0, e = 0, f = 0, g = 0, h = 0, i = 0;
            if (tracker != null)
            {
                sw0 = System.Diagnostics.Stopwatch.GetTimestamp();
                sw1 = sw0;
            }

            // Fast path: visible, same mode, same highlight, equal anchors and unchanged stamps.
            // Nothing needs redoing, so only a timing sample is recorded.
            if (IsVisible &&
                _dropTargetMode == dropTarget &&
                string.Equals(_highlightSide, highlightSide, StringComparison.OrdinalIgnoreCase) &&
                AnchorsUnchanged(anchors) &&
                ProjectionUnchangedSinceShown() &&
                SlideUnchangedSinceShown())
            {
                if (tracker != null)
                {
                    var fast = System.Diagnostics.Stopwatch.GetTimestamp();
                    var fastSample = new AnchorDotOverlayPerfTracker.ShowSample(
                        fast - sw0, 0, 0, 0, 0, 0, 0);
                    tracker.Record(ref fastSample);
                }
                return;
            }

            // Stamps are recorded before any later step can return early, so the next call
            // compares against this request.
            _shownAtProjection = ProjectionGeneration?.Invoke() ?? NoProjectionStamp;
            _shownForSlideId = CurrentSlideId?.Invoke() ?? NoSlideStamp;
            _anchors = anchors;
            _dropTargetMode = dropTarget;
            // The idle fill follows the connector style's stroke color. The active fill is rebuilt
            // so it matches the current theme.
            _idleDotFill = BuildIdleFill(style);
            _activeDotFill = BuildActiveFill();

            if (tracker != null)
            {
                var tne = System.Diagnostics.Stopwatch.GetTimestamp();
                d = tne - sw1;
                sw1 = tne;
            }

            if (_spec != null)
            {
                // Endpoint brushes and pens are frozen once per show so OnRender allocates new
                // ones only for mid-animation frames.
                _specDarkMode = ThemeHelper.IsDarkMode();
                _specDefaultBrush = FreezeBrush(_spec.GetDefaultFill(_specDarkMode));
                _specHoverBrush = FreezeBrush(_spec.GetHoverFill(_specDarkMode));
                _specArrowPen = BuildArrowPen(_spec.HoverArrowFill);
                _specRingPen = _spec.RingThicknessDip > 0
                    ? BuildRingPen(_spec.GetRingColor(_specDarkMode), _spec.RingThicknessDip)
                    : null;
            }

            if (tracker != null)
            {
                var tse = System.Diagnostics.Stopwatch.GetTimestamp();
                e = tse - sw1;
                sw1 = tse;
            }

            // Runs after _dropTargetMode is updated, so an animation started here already draws
            // arrows for the new mode.
            UpdateTargetHighlight(highlightSide);

            if (tracker != null)
            {
                var thi = System.Diagnostics.Stopwatch.GetTimestamp();
                f = thi - sw1;
                sw1 = thi;
            }

            // While the app is inactive, the dots stay hidden and the watch timer re-shows them
            // once the app is active again. State is already updated, so the regain draws the
            // latest anchors.
            if (!WebViewOverlayBase.IsAppActive)
            {
                _reshowOnPptForeground = true;
                _regainReshowFailureLogged = false;
                if (IsVisible)
                {
                    try { base.Hide(); }
                    catch (Exception ex) { Log.Debug(ex, "[AnchorDotOverlay] inactive-show hide threw"); }
                }
                _shownForFrame = IntPtr.Zero;
                EnsureForegroundWatchRunning();
                return;
            }

            // Re-owns to the current foreground frame. The returned handle is what the watch later
            // compares with the foreground frame to detect a frame switch.
            _shownForFrame = this.ReownToForegroundPptFrame("AnchorDotOverlay");

            // A failed show leaves the window hidden and returns before positioning and before
            // starting the watch.
            if (!IsVisible)
            {
                using (DpiAwarenessScope.PerMonitorV2())
                {
                    try { this.ShowWithStaleOwnerFallback("AnchorDotOverlay"); }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[AnchorDotOverlay] Show failed; dots will not render");
                        return;
                    }
                }
            }

            if (tracker != null)
            {
                var ts3 = System.Diagnostics.Stopwatch.GetTimestamp();
                g = ts3 - sw1;
                sw1 = ts3;
            }

            // Positioning comes after the show because PositionOverAnchors needs the native handle
            // and does nothing without it.
            PositionOverAnchors(_anchors);

            if (tracker != null)
            {
                var ts4 = System.Diagnostics.Stopwatch.GetTimestamp();
                h = ts4 - sw1;
                sw1 = ts4;
            }

            InvalidateVisual();

            // The window is topmost only while the app is active. When it is, the window is also
            // pushed to the top of the band or just below the peer window.
            Topmost = WebViewOverlayBase.IsAppActive;
            if (Topmost) EnsureTopZOrder();
            EnsureForegroundWatchRunning();

            if (tracker != null)
            {
                var ts5 = System.Diagnostics.Stopwatch.GetTimestamp();
                i = ts5 - sw1;
                var total = ts5 - sw0;
                var sample = new AnchorDotOverlayPerfTracker.ShowSample(
                    total, d, e, f, g, h, i);
                tracker.Record(ref sample);
            }
        }

        /// <summary>
        /// Device pixels per DIP along X, for example 1.5 at 150% scaling. It falls back to 1 when
        /// the DPI query throws or returns a non-positive value.
        /// </summary>
        public float DipScale
        {
            get
            {
                try
                {
                    var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                    return dpi.DpiScaleX > 0 ? (float)dpi.DpiScaleX : 1f;
                }
                catch { return 1f; }
            }
        }

        /// <summary>
        /// Created lazily. Its interval is fixed from the spec's delay at creation, with a minimum
        /// of 1 ms.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _showDelayTimer;
        private System.Nullable<(IReadOnlyList<AnchorPoint> anchors, IConnectorVisualStyle style, string highlightSide)> _pendingShow;
        /// <summary>
        /// True only while OnShowDelayTick is calling ShowCore, so the deferred request skips the
        /// delay branch.
        /// </summary>
        private bool _showDelayBypass;

        private void EnsureShowDelayTimer()
        {
            if (_showDelayTimer != null) return;
            _showDelayTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(1, _spec?.ShowDelayMs ?? 0))
            };
            _showDelayTimer.Tick += OnShowDelayTick;
        }

        /// <summary>
        /// One-shot: stops the timer, takes the pending request and runs it as a normal show. A
        /// throw is only logged, and the bypass flag is always cleared.
        /// </summary>
        private void OnShowDelayTick(object sender, EventArgs e)
        {
            _showDelayTimer?.Stop();
            var pending = _pendingShow;
            if (!pending.HasValue) return;
            _pendingShow = null;
            _showDelayBypass = true;
            try
            {
                ShowCore(pending.Value.anchors, pending.Value.style, pending.Value.highlightSide, dropTarget: false);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[AnchorDotOverlay] Deferred show failed");
            }
            finally
            {
                _showDelayBypass = false;
            }
        }

        private void CancelPendingShow()
        {
            _pendingShow = null;
            _showDelayTimer?.Stop();
        }

        /// <summary>
        /// Order-sensitive element-wise equality, with a shortcut when both lists are the same
        /// instance.
        /// </summary>
        private static bool AnchorsMatch(IReadOnlyList<AnchorPoint> a, IReadOnlyList<AnchorPoint> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
            {
                if (!a[i].Equals(b[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Full reset for callers, unlike the internal base.Hide calls that keep anchors for a
        /// later re-show. The window stays open, so it can be shown again.
        /// </summary>
        public void Hide()
        {
            var tracker = PerfTracker;
            var t0 = tracker != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            CancelPendingShow();
            _reshowOnPptForeground = false;
            _shownForFrame = IntPtr.Zero;
            Log.Debug("[AnchorDotOverlay] Hide — wasVisible={Visible} hadAnchors={Count}", IsVisible, _anchors.Count);
            _anchors = Array.Empty<AnchorPoint>();
            _highlightSide = null;
            _dropTargetMode = false;
            // Clearing progress means the next highlight animates from 0 instead of continuing
            // from an old value.
            _sideProgress.Clear();
            StopAnimationTimer();
            StopForegroundWatch();
            _liveScreenDeltaX = 0;
            _liveScreenDeltaY = 0;
            _trackedAnchorScreen = null;
            if (IsVisible)
            {
                try { base.Hide(); }
                catch (Exception ex) { Log.Debug(ex, "[AnchorDotOverlay] Hide threw"); }
            }
            tracker?.RecordHide(System.Diagnostics.Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Does nothing when the side is unchanged. Without a spec, only the side is recorded. With
        /// a spec, the new side starts at 0, and then either all sides snap to their targets (zero
        /// duration) or the animation timer starts.
        /// </summary>
        private void UpdateTargetHighlight(string newHighlightSide)
        {
            if (string.Equals(_highlightSide, newHighlightSide, StringComparison.OrdinalIgnoreCase)) return;
            _highlightSide = newHighlightSide;
            if (_spec == null) return;
            if (newHighlightSide != null && !_sideProgress.ContainsKey(newHighlightSide))
                _sideProgress[newHighlightSide] = 0.0;
            if (_spec.TransitionDurationMs <= 0)
            {
                foreach (var key in System.Linq.Enumerable.ToList(_sideProgress.Keys))
                    _sideProgress[key] = string.Equals(key, newHighlightSide, StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.0;
                StopAnimationTimer();
                return;
            }
            EnsureAnimationTimerRunning();
        }

        /// <summary>
        /// At most one animation timer exists, and it is not created when every side has already
        /// settled.
        /// </summary>
        private void EnsureAnimationTimerRunning()
        {
            if (_animTimer != null) return;
            if (!AnyProgressInFlight()) return;
            _animTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _lastAnimTickAt = DateTime.UtcNow;
            _animTimer.Tick += OnAnimationTick;
            _animTimer.Start();
        }

        /// <summary>
        /// True when the highlighted side has no entry yet, or when any side is more than
        /// AnimEpsilon from its target (1 for the highlighted side, 0 for the others).
        /// </summary>
        private bool AnyProgressInFlight()
        {
            if (_highlightSide != null && !_sideProgress.ContainsKey(_highlightSide)) return true;
            foreach (var kvp in _sideProgress)
            {
                var isTarget = string.Equals(kvp.Key, _highlightSide, StringComparison.OrdinalIgnoreCase);
                var target = isTarget ? 1.0 : 0.0;
                if (Math.Abs(kvp.Value - target) > AnimEpsilon) return true;
            }
            return false;
        }

        /// <summary>
        /// Progress moves linearly by the real elapsed time divided by the duration, so late ticks
        /// catch up. Example: a 150 ms duration with 16 ms elapsed gives a step of about 0.107, so
        /// 0 reaches 1 in about 10 ticks. Easing is applied only when drawing.
        /// </summary>
        private void OnAnimationTick(object sender, EventArgs e)
        {
            var s = _spec;
            if (s == null || s.TransitionDurationMs <= 0)
            {
                StopAnimationTimer();
                return;
            }
            var now = DateTime.UtcNow;
            var elapsedMs = (now - _lastAnimTickAt).TotalMilliseconds;
            _lastAnimTickAt = now;
            var step = elapsedMs / s.TransitionDurationMs;
            // Even a zero or negative clock delta gives a tiny positive step, so progress keeps
            // moving toward its target.
            if (step <= 0.0) step = 0.0001;

            bool anyMoved = false;
            // Iterates a snapshot of the keys because values are rewritten inside the loop.
            foreach (var key in System.Linq.Enumerable.ToList(_sideProgress.Keys))
            {
                var isTarget = string.Equals(key, _highlightSide, StringComparison.OrdinalIgnoreCase);
                var target = isTarget ? 1.0 : 0.0;
                var current = _sideProgress[key];
                if (Math.Abs(current - target) <= AnimEpsilon)
                {
                    _sideProgress[key] = target;
                    continue;
                }
                anyMoved = true;
                double next = isTarget
                    ? Math.Min(1.0, current + step)
                    : Math.Max(0.0, current - step);
                _sideProgress[key] = next;
            }
            // Repaints on every tick, including the one where everything settles, and stops the
            // timer once no side moved.
            InvalidateVisual();
            if (!anyMoved) StopAnimationTimer();
        }

        private void StopAnimationTimer()
        {
            if (_animTimer == null) return;
            _animTimer.Stop();
            _animTimer.Tick -= OnAnimationTick;
            _animTimer = null;
        }

        /// <summary>
        /// Created at Render priority on this window's dispatcher, with the 60 ms foreground
        /// interval.
        /// </summary>
        private void EnsureForegroundWatchRunning()
        {
            if (_foregroundWatchTimer != null) return;
            _foregroundWatchTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render, this.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(ForegroundWatchIntervalMs)
            };
            _foregroundWatchTimer.Tick += OnForegroundWatchTick;
            _foregroundWatchTimer.Start();
        }

        /// <summary>
        /// Each tick does one of these: stop when there are no anchors; hide and count while
        /// inactive or after a frame switch; re-show after a regain; stop when hidden with nothing
        /// pending; otherwise keep the window topmost and follow anchor drift.
        /// </summary>
        private void OnForegroundWatchTick(object sender, EventArgs e)
        {
            if (_anchors.Count == 0)
            {
                StopForegroundWatch();
                return;
            }

            var appActive = WebViewOverlayBase.IsAppActive;
            var fg = appActive ? PptOwnedWindowExtensions.ForegroundPptFrame("AnchorDotOverlay") : IntPtr.Zero;
            // A different foreground frame counts as losing the foreground even while the app
            // stays active.
            bool switchedFrames = OverlayFrameScope.IsFrameMismatch(_shownForFrame, fg);
            if (!appActive || switchedFrames)
            {
                if (IsVisible)
                {
                    _reshowOnPptForeground = true;
                    _regainReshowFailureLogged = false;
                    if (switchedFrames)
                        Log.Debug("[AnchorDotOverlay] Hidden — foreground moved to another PPT window (shownFor=0x{ShownFor:X} fg=0x{Fg:X})",
                            _shownForFrame.ToInt64(), fg.ToInt64());
                    try { base.Hide(); }
                    catch (Exception ex) { Log.Debug(ex, "[AnchorDotOverlay] foreground-loss hide threw"); }
                }
                // Uses == so the slowdown to 1000 ms happens once per inactive stretch.
                if (++_inactiveWatchTicks == BackgroundedWatchDownshiftAfterTicks)
                {
                    var timer = _foregroundWatchTimer;
                    if (timer != null)
                        timer.Interval = TimeSpan.FromMilliseconds(BackgroundedWatchIntervalMs);
                }
                return;
            }
            // The first active tick after a slowdown restores the 60 ms polling.
            if (_inactiveWatchTicks >= BackgroundedWatchDownshiftAfterTicks && _foregroundWatchTimer != null)
                _foregroundWatchTimer.Interval = TimeSpan.FromMilliseconds(ForegroundWatchIntervalMs);
            _inactiveWatchTicks = 0;

            if (_reshowOnPptForeground)
            {
                // ShouldDeferRegain may postpone the re-show. The flag stays set, so the next tick
                // tries again.
                if (OverlayFrameScope.ShouldDeferRegain(_shownForFrame, fg)) return;
                ReshowAfterForegroundRegain();
            }
            else if (!IsVisible)
            {
                StopForegroundWatch();
            }
            else
            {
                // Topmost can be false after a show while inactive. Restoring it also places the
                // window just below the peer window, if there is one.
                if (!Topmost) { Topmost = true; PlaceBehindPeerIfAny(); }
                TrackAnchorScreenDrift();
            }
        }

        /// <summary>
        /// Re-shows the dots after the foreground returns. Each failure returns with
        /// _reshowOnPptForeground still set, so the next watch tick retries.
        /// </summary>
        private void ReshowAfterForegroundRegain()
        {
            // Nothing left to show: the pending re-show is dropped.
            if (IsPermanentlyClosed || _anchors.Count == 0)
            {
                _reshowOnPptForeground = false;
                return;
            }
            // Waits while the primary button is held, and tries again on a later tick.
            if (LogicalMouseButtons.IsPrimaryButtonDown()) return;

            // With a refetch callback, the callback takes over the whole re-show, and this method
            // does not show or position the window itself.
            var refetch = RegainRefetch;
            if (refetch != null)
            {
                try
                {
                    refetch();
                }
                catch (Exception ex)
                {
                    if (_regainReshowFailureLogged)
                        Log.Debug(ex, "[AnchorDotOverlay] regain refetch retry failed");
                    else
                    {
                        _regainReshowFailureLogged = true;
                        Log.Warning(ex, "[AnchorDotOverlay] regain refetch failed; retrying on the next watch tick");
                    }
                    return;
                }
                _reshowOnPptForeground = false;
                _regainReshowFailureLogged = false;
                return;
            }

            // Direct path: same re-own, show, place and raise sequence as ShowCore, using the
            // anchors kept from before the window was hidden.
            _shownForFrame = this.ReownToForegroundPptFrame("AnchorDotOverlay");

            if (!IsVisible)
            {
                using (DpiAwarenessScope.PerMonitorV2())
                {
                    try { this.ShowWithStaleOwnerFallback("AnchorDotOverlay"); }
                    catch (Exception ex)
                    {
                        if (_regainReshowFailureLogged)
                            Log.Debug(ex, "[AnchorDotOverlay] regain re-show retry failed");
                        else
                        {
                            _regainReshowFailureLogged = true;
                            Log.Warning(ex, "[AnchorDotOverlay] regain re-show failed; retrying on the next watch tick");
                        }
                        return;
                    }
                }
            }

            try
            {
                PositionOverAnchors(_anchors);
                InvalidateVisual();

                if (!Topmost) Topmost = true;
                EnsureTopZOrder();
            }
            catch (Exception ex)
            {
                if (_regainReshowFailureLogged)
                    Log.Debug(ex, "[AnchorDotOverlay] regain restore retry failed");
                else
                {
                    _regainReshowFailureLogged = true;
                    Log.Warning(ex, "[AnchorDotOverlay] regain restore failed; retrying on the next watch tick");
                }
                return;
            }

            // Reached only when every step succeeded, which ends the regain.
            _reshowOnPptForeground = false;
            _regainReshowFailureLogged = false;
        }

        /// <summary>
        /// Repositions when the first anchor's live screen point differs from the tracked one by 1
        /// pixel or more on either axis. Example: tracked (100, 200) and live (100.4, 203) triggers
        /// a move, because Y moved by 3.
        /// </summary>
        private void TrackAnchorScreenDrift()
        {
            if (_anchors.Count == 0 || !_trackedAnchorScreen.HasValue) return;

            // Skipped during a drag, like RefreshPlacement. The check is repeated on the next
            // tick.
            if (LogicalMouseButtons.IsPrimaryButtonDown()) return;

            var tracked = _trackedAnchorScreen.Value;
            (float X, float Y)? live;
            try
            {
                live = _converter.PointsToScreen(_anchors[0].SlidePosition.X, _anchors[0].SlidePosition.Y);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[AnchorDotOverlay] Scroll-drift probe failed — dots keep last position until next Show");
                return;
            }
            if (!live.HasValue) return;
            var l = live.Value;

            if (Math.Abs(l.X - tracked.X) < 1f && Math.Abs(l.Y - tracked.Y) < 1f) return;
            PositionOverAnchors(_anchors);
            InvalidateVisual();
        }

        /// <summary>
        /// Also resets the inactive tick count, so a new watch starts at the fast interval.
        /// </summary>
        private void StopForegroundWatch()
        {
            _inactiveWatchTicks = 0;
            if (_foregroundWatchTimer == null) return;
            _foregroundWatchTimer.Stop();
            _foregroundWatchTimer.Tick -= OnForegroundWatchTick;
            _foregroundWatchTimer = null;
        }

        /// <summary>
        /// Applies a pixel shift to all dots on the next paint, without repositioning the window.
        /// Repeating the same values does nothing.
        /// </summary>
        public void SetLiveScreenDelta(int dx, int dy)
        {
            if (_liveScreenDeltaX == dx && _liveScreenDeltaY == dy) return;
            _liveScreenDeltaX = dx;
            _liveScreenDeltaY = dy;
            if (IsVisible) InvalidateVisual();
        }

        /// <summary>
        /// Shows and hides the window once before first use, using a single placeholder anchor, so
        /// later shows find it already loaded. It runs only while IsLoaded is false, and every
        /// failure is logged and ignored.
        /// </summary>
        public void PreWarm()
        {
            if (IsLoaded) return;
            try
            {
                _anchors = new[] { new AnchorPoint("Top", new PointF(0f, 0f), false) };
                try
                {
                    using (DpiAwarenessScope.PerMonitorV2())
                    {
                        this.ShowWithStaleOwnerFallback("AnchorDotOverlay:PreWarm");
                        // Synchronously runs an empty action at Render priority, so dispatcher
                        // work already queued at that priority or higher runs before the hide.
                        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[AnchorDotOverlay] PreWarm Show failed (non-fatal)");
                }
                finally
                {
                    try { base.Hide(); }
                    catch (Exception ex) { Log.Debug(ex, "[AnchorDotOverlay] PreWarm Hide threw"); }
                    // Restores the empty list, so the placeholder never stays as real state.
                    _anchors = Array.Empty<AnchorPoint>();
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[AnchorDotOverlay] PreWarm failed (non-fatal)");
            }
        }

        /// <summary>
        /// Read at each placement to refresh _clipViewport. A null result or a throw disables
        /// clipping.
        /// </summary>
        public Func<Torsavan.Product.Core.Services.ShapeBoundsCache.ScreenRect?> VisibleViewportSource { get; set; }

        /// <summary>
        /// Recomputes every dot from the converter on each paint, then converts the screen center
        /// to window coordinates with PointFromScreen. Anchors that fail to convert, or fall
        /// outside the clip viewport, are skipped.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            base.OnRender(dc);

            if (_anchors.Count == 0) return;

            using (DpiAwarenessScope.PerMonitorV2())
            {
                // Uses the same scale that PositionOverAnchors passes to AnchorVisualOffset, so
                // painted centers line up with the window's placement.
                var dipScale = DipScale * _zoomScale;
                var clip = _clipViewport;

                foreach (var anchor in _anchors)
                {
                    var midScreen = _converter.PointsToScreen(anchor.SlidePosition.X, anchor.SlidePosition.Y);
                    if (!midScreen.HasValue) continue;

                    var predicted = AnchorVisualOffset.GetScreenOffset(anchor.Side, dipScale, _offsetMagnitudeDip);
                    var center = new System.Windows.Point(
                        midScreen.Value.X + predicted.X + _liveScreenDeltaX,
                        midScreen.Value.Y + predicted.Y + _liveScreenDeltaY);

                    // The center is truncated to whole pixels for the viewport test.
                    if (clip.HasValue && !clip.Value.Contains((int)center.X, (int)center.Y)) continue;

                    var drawPoint = PointFromScreen(center);

                    // Fallback without a spec: a larger dot in the active fill for the highlighted
                    // side, a gray or style-colored idle dot otherwise, both with a white outline.
                    if (_spec == null)
                    {
                        var isActive = string.Equals(anchor.Side, _highlightSide, StringComparison.OrdinalIgnoreCase);
                        var fill = isActive ? _activeDotFill : _idleDotFill;
                        var radius = (isActive ? ActiveRadius : DotRadius) * _zoomScale;
                        dc.DrawEllipse(fill, _dotStroke, drawPoint, radius, radius);
                    }
                    else if (anchor.IsFloating)
                    {
                        RenderFloatingDotFromSpec(dc, anchor.Side, drawPoint);
                    }
                    else
                    {
                        RenderDotFromSpec(dc, anchor.Side, drawPoint);
                    }
                }
            }
        }

        /// <summary>
        /// Radius and fill are interpolated with eased progress. Example: default 5, hover 8 and
        /// progress 0.5 give t = 0.875, so the radius is 5 + 3 × 0.875 = 7.625, times zoom.
        /// </summary>
        private void RenderDotFromSpec(System.Windows.Media.DrawingContext dc, string side, System.Windows.Point center)
        {
            var s = _spec;
            double progress = 0.0;
            if (_sideProgress.TryGetValue(side, out var p)) progress = p;
            var t = EaseOutCubic(progress);
            var radius = (s.DefaultRadius + (s.HoverRadius - s.DefaultRadius) * t) * _zoomScale;

            System.Windows.Media.Brush fill;
            // At the endpoints the cached frozen brushes are used. In between, a new frozen brush
            // is built for each dot on each frame.
            if (progress <= AnimEpsilon && _specDefaultBrush != null) fill = _specDefaultBrush;
            else if (progress >= 0.999 && _specHoverBrush != null) fill = _specHoverBrush;
            else
            {
                var lerpColor = LerpColor(s.GetDefaultFill(_specDarkMode), s.GetHoverFill(_specDarkMode), t);
                var brush = new System.Windows.Media.SolidColorBrush(WpfColorFromGdi(lerpColor));
                brush.Freeze();
                fill = brush;
            }

            dc.DrawEllipse(fill, _specRingPen, center, radius, radius);
            // The arrow appears once the eased progress passes the epsilon, and only if the spec
            // enables it.
            if (s.ShowHoverArrow && t > AnimEpsilon)
                DrawHoverArrow(dc, center, radius, progress, t, side);
        }

        /// <summary>
        /// Floating anchors are not animated. They are 3 DIPs larger than the default radius when
        /// idle, the larger of hover and that size when active, and have a white center at 42% of
        /// the radius.
        /// </summary>
        private void RenderFloatingDotFromSpec(System.Windows.Media.DrawingContext dc, string side, System.Windows.Point center)
        {
            var s = _spec;
            var isActive = string.Equals(side, _highlightSide, StringComparison.OrdinalIgnoreCase);
            var idleFloat = s.DefaultRadius + 3;
            var radius = (isActive ? Math.Max(s.HoverRadius, idleFloat) : idleFloat) * _zoomScale;

            // Falls back to building a brush here if the cached one is null.
            var fill = isActive
                ? (_specHoverBrush ?? FreezeBrush(s.GetHoverFill(_specDarkMode)))
                : (_specDefaultBrush ?? FreezeBrush(s.GetDefaultFill(_specDarkMode)));

            dc.DrawEllipse(fill, _specRingPen, center, radius, radius);

            var whiteDotRadius = radius * 0.42;
            dc.DrawEllipse(System.Windows.Media.Brushes.White, null, center, whiteDotRadius, whiteDotRadius);
        }

        /// <summary>
        /// Draws the unit arrow geometry scaled to the dot radius, rotated for the side and mode,
        /// then moved to the dot center. Scaling comes before rotation and translation, so the
        /// shape turns about its own origin.
        /// </summary>
        private void DrawHoverArrow(
            System.Windows.Media.DrawingContext dc,
            System.Windows.Point center,
            double dotRadius,
            double progress,
            double t,
            string side)
        {
            var s = _spec;
            var transform = new System.Windows.Media.TransformGroup();
            transform.Children.Add(new System.Windows.Media.ScaleTransform(dotRadius, dotRadius));
            transform.Children.Add(new System.Windows.Media.RotateTransform(
                AnchorArrowRotation.GetDegrees(side, _dropTargetMode)));
            transform.Children.Add(new System.Windows.Media.TranslateTransform(center.X, center.Y));

            System.Windows.Media.Pen pen;
            // The cached pen is used only once the animation is complete. Before that, the arrow
            // color's alpha is scaled by t, which fades the arrow in.
            if (progress >= 0.999 && _specArrowPen != null) pen = _specArrowPen;
            else
            {
                var hc = s.HoverArrowFill;
                pen = BuildArrowPenWithColor(System.Windows.Media.Color.FromArgb(
                    (byte)Math.Round(hc.A * t), hc.R, hc.G, hc.B));
            }

            dc.PushTransform(transform);
            try { dc.DrawGeometry(null, pen, AnchorArrowGeometry.UnitArrow); }
            finally { dc.Pop(); }
        }

        /// <summary>
        /// Converts the color and freezes the brush, which makes it read-only and lets it be reused
        /// across paints.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush FreezeBrush(System.Drawing.Color c)
        {
            var b = new System.Windows.Media.SolidColorBrush(WpfColorFromGdi(c));
            b.Freeze();
            return b;
        }

        private static System.Windows.Media.Pen BuildArrowPen(System.Drawing.Color c)
            => BuildArrowPenWithColor(WpfColorFromGdi(c));

        /// <summary>
        /// Outline pen for spec dots, frozen together with its brush.
        /// </summary>
        private static System.Windows.Media.Pen BuildRingPen(System.Drawing.Color c, double thicknessDip)
        {
            var brush = new System.Windows.Media.SolidColorBrush(WpfColorFromGdi(c));
            brush.Freeze();
            var pen = new System.Windows.Media.Pen(brush, thicknessDip);
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Stroke width is in unit-arrow space. The transform scales it with the dot radius, so a
        /// radius of 8 draws about a 1 DIP line.
        /// </summary>
        private static System.Windows.Media.Pen BuildArrowPenWithColor(System.Windows.Media.Color wpfColor)
        {
            const double stroke = 0.13;
            var brush = new System.Windows.Media.SolidColorBrush(wpfColor);
            brush.Freeze();
            var p = new System.Windows.Media.Pen(brush, stroke)
            {
                LineJoin = System.Windows.Media.PenLineJoin.Round,
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round
            };
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Eases as 1 − (1 − t)³: 0 maps to 0, 1 maps to 1, and 0.5 maps to 0.875.
        /// </summary>
        private static double EaseOutCubic(double t)
        {
            var inv = 1.0 - t;
            return 1.0 - inv * inv * inv;
        }

        /// <summary>
        /// Per-channel linear blend with rounding. Halfway between 0 and 255 is 127.5, which
        /// Math.Round's to-even rule makes 128.
        /// </summary>
        private static System.Drawing.Color LerpColor(System.Drawing.Color a, System.Drawing.Color b, double t)
        {
            byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
            return System.Drawing.Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
        }

        private static System.Windows.Media.Color WpfColorFromGdi(System.Drawing.Color c)
            => System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);

        /// <summary>
        /// Same order-sensitive comparison as AnchorsMatch, made against the anchors currently
        /// shown.
        /// </summary>
        private bool AnchorsUnchanged(IReadOnlyList<AnchorPoint> anchors)
        {
            if (ReferenceEquals(_anchors, anchors)) return true;
            if (_anchors.Count != anchors.Count) return false;
            for (var i = 0; i < anchors.Count; i++)
            {
                if (!_anchors[i].Equals(anchors[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Sizes the window to the bounding box of the offset dot centers, padded by 32 pixels on
        /// every side so each dot has room around its center. Example: centers (100, 200) and (300,
        /// 260) give x 68, y 168, width 264, height 124.
        /// </summary>
        private void PositionOverAnchors(IReadOnlyList<AnchorPoint> anchors)
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Without a native handle there is nothing to place, so this step must come after the
            // window is shown.
            if (handle == IntPtr.Zero) return;
            if (anchors.Count == 0) return;

            int minLeft = int.MaxValue;
            int minTop = int.MaxValue;
            int maxRight = int.MinValue;
            int maxBottom = int.MinValue;
            bool any = false;

            var totalPad = DipScale * _zoomScale;
            (float X, float Y)? firstScreen = null;

            foreach (var anchor in anchors)
            {
                var screenMid = _converter.PointsToScreen(anchor.SlidePosition.X, anchor.SlidePosition.Y);
                if (!screenMid.HasValue) continue;
                // Only the first anchor that converts is kept, for drift tracking. If none
                // converts, tracking is cleared.
                firstScreen ??= (screenMid.Value.X, screenMid.Value.Y);

                var predicted = AnchorVisualOffset.GetScreenOffset(anchor.Side, totalPad, _offsetMagnitudeDip);
                var left = (int)Math.Round(screenMid.Value.X + predicted.X);
                var top = (int)Math.Round(screenMid.Value.Y + predicted.Y);
                if (left < minLeft) minLeft = left;
                if (top < minTop) minTop = top;
                if (left > maxRight) maxRight = left;
                if (top > maxBottom) maxBottom = top;
                any = true;
            }

            _trackedAnchorScreen = firstScreen;

            // With no convertible anchor, the window keeps its previous bounds.
            if (!any)
            {
                Log.Warning(
                    "[AnchorDotOverlay] PositionOverAnchors — all {Count} converter calls returned null; "
                    + "window not repositioned (dots will not render at expected location)",
                    anchors.Count);
                return;
            }

            try
            {
                _clipViewport = VisibleViewportSource?.Invoke();
            }
            catch (Exception ex)
            {
                _clipViewport = null;
                Log.Debug(ex, "[AnchorDotOverlay] Viewport source failed — dot clip disabled for this placement");
            }

            const int hitTestPad = 32;
            var padded_x = minLeft - hitTestPad;
            var padded_y = minTop - hitTestPad;
            // 64 is twice the 32-pixel pad, so the box is padded equally on both sides.
            var padded_width = (maxRight - minLeft) + 64;
            var padded_height = (maxBottom - minTop) + 64;

            // NOZORDER keeps the stacking order and makes the zero insert-after handle unused.
            DpiStablePlacement.Apply(
                handle,
                IntPtr.Zero,
                padded_x, padded_y, padded_width, padded_height,
                SWP_NOACTIVATE | SWP_NOZORDER);
        }

        /// <summary>
        /// Optional handle of a peer window. The overlay is placed directly below that window in
        /// z-order rather than above it.
        /// </summary>
        public Func<IntPtr> TopmostPeerProvider { get; set; }

        /// <summary>
        /// Inserting after the peer puts the overlay just below it. A zero peer, or the overlay's
        /// own handle, leaves the z-order unchanged, and failures are only logged.
        /// </summary>
        private void PlaceBehindPeerIfAny()
        {
            if (TopmostPeerProvider == null) return;
            try
            {
                var peer = TopmostPeerProvider();
                if (peer == IntPtr.Zero) return;
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero || handle == peer) return;
                SetWindowPos(handle, peer, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[AnchorDotOverlay] PlaceBehindPeerIfAny failed");
            }
        }

        /// <summary>
        /// Inserts the overlay just below the peer if one is available, otherwise at the top of its
        /// band. A provider that throws falls back to the top.
        /// </summary>
        private void EnsureTopZOrder()
        {
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero) return;
                var peer = IntPtr.Zero;
                try { peer = TopmostPeerProvider?.Invoke() ?? IntPtr.Zero; }
                catch (Exception ex) { Log.Debug(ex, "[AnchorDotOverlay] TopmostPeerProvider threw — asserting top-of-band"); }
                var insertAfter = peer != IntPtr.Zero && peer != handle ? peer : HWND_TOP;
                SetWindowPos(handle, insertAfter, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[AnchorDotOverlay] SetWindowPos HWND_TOP failed");
            }
        }

        /// <summary>
        /// Idle fallback fill taken from the connector style's stroke color, alpha included.
        /// </summary>
        private static Brush BuildIdleFill(IConnectorVisualStyle style)
        {
            var c = style.StrokeColor;
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// One of two fixed colors, chosen by the theme at the moment of the call.
        /// </summary>
        private static Brush BuildActiveFill()
        {
            var isDark = ThemeHelper.IsDarkMode();
            var brush = new System.Windows.Media.SolidColorBrush(
                isDark
                    ? System.Windows.Media.Color.FromRgb(0x7B, 0x55, 0xE0)
                    : System.Windows.Media.Color.FromRgb(0x2D, 0x00, 0xAC));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Shared frozen white outline for the fallback dots.
        /// </summary>
        private static Pen CreateDefaultStroke()
        {
            var pen = new Pen(Brushes.White, StrokeThickness);
            pen.Freeze();
            return pen;
        }
    }
}
