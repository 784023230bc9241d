using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Torsavan.Product.Core.Connectors;
using Torsavan.Product.Core.Helpers;
using Torsavan.Product.Core.Infrastructure;
using Torsavan.Product.Views.Infrastructure;
using Torsavan.Product.Views.Views;
using Serilog;
using PointF = System.Drawing.PointF;
using ScreenRect = Torsavan.Product.Core.Services.ShapeBoundsCache.ScreenRect;

namespace Torsavan.Product.Views.Connectors
{
    /// <summary>
    /// Borderless transparent visualization layer that renders round handles
    /// at the connector's endpoints plus brand-colored midpoint diamonds at
    /// segment midpoints, or a highlight stroke along the connector's path.
    /// Handles only — the underlying connector shape on the slide remains the
    /// single source of truth.
    /// </summary>
    public class ConnectorEndpointHandleOverlay : Window, IConnectorEndpointHandleRenderer
    {
        // Win32 extended styles — NOACTIVATE / TOOLWINDOW / TRANSPARENT.
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        private const double HandleRadius = 6.5;
        private const double DiamondHalfDiagonal = 6.5;
        private const double HandleStrokeThickness = 1.5;
        private const double HighlightStrokeThickness = 6d;
        private const byte HighlightStrokeAlpha = 128;
        private const int WatchIntervalMs = 60;
        private const int BackgroundedWatchDownshiftAfterTicks = 50;
        private const int BackgroundedWatchIntervalMs = 1000;
        private const int ViewportProbeWarnIntervalMs = 5000;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        private static readonly IntPtr HWND_TOP = IntPtr.Zero;

        // Padding (in screen pixels) added to the endpoint cluster's
        // bounding box so handles plus strokes plus anti-aliasing never
        // clip at the window edge.
        private const int PaddingPx = 32;

        private readonly IPointConverter _converter;

        // Last top-of-band re-verification timestamp; the re-assert is
        // rate-limited when called from reposition paths.
        private long _lastTopmostVerifyMs;

        // Screen position of the first resolved handle point recorded at the
        // last reposition. The drift watch compares against it.
        private (float x, float y)? _trackedScreen;

        // True while the window is parked because the application is in the
        // background; the watch re-shows it when the foreground returns.
        private bool _reshowOnPptForeground;

        // Presentation frame the overlay was last shown for.
        private IntPtr _shownForFrame;

        // Consecutive watch ticks spent in the background.
        private int _inactiveWatchTicks;

        private DispatcherTimer? _watchTimer;

        // Screen bounding box of the last placement applied.
        private ScreenRect? _lastPlacedRect;

        // Window-origin delta of the most recent reposition.
        private int _lastMoveDeltaX;
        private int _lastMoveDeltaY;

        // Move delta captured in ShowCore before the latency probe arms;
        // read by OnRender when the probe fires.
        private int _logMoveDeltaX;
        private int _logMoveDeltaY;

        // True when the window was already visible at the current ShowCore.
        private bool _lastShowWasReselect;

        // True only when the add-in requested this close; OnClosed then logs
        // at Debug instead of Warning.
        private bool _closeExpected;

        private long _lastViewportProbeWarnMs;

        private float _zoomScale = 1f;
        private IReadOnlyList<PointF> _slidePoints = Array.Empty<PointF>();
        private IReadOnlyList<PointF> _segmentPoints = Array.Empty<PointF>();
        private IReadOnlyList<IReadOnlyList<PointF>> _highlightPolylines = Array.Empty<IReadOnlyList<PointF>>();
        private (ArrowheadSpec Start, ArrowheadSpec End) _highlightArrowheads = (ArrowheadSpec.None, ArrowheadSpec.None);
        private Color _highlightColor = Colors.Gray;
        private Brush _fill = Brushes.Gray;
        private Pen _stroke = BuildStroke();
        private readonly OneShotLatencyProbe _showToRenderProbe = new OneShotLatencyProbe(null);

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Without activating, the window never takes focus from the presentation. TOOLWINDOW
            // keeps it out of the task switcher, and TRANSPARENT passes mouse input through to the
            // slide beneath.
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT);
        }

        /// <summary>
        /// Zoom scale factor for endpoint/midpoint handles (1.0 = 100%).
        /// Non-finite or non-positive values fall back to 1.0.
        /// </summary>
        public float ZoomScale
        {
            get => _zoomScale;
            set
            {
                // Zero, negative, NaN and infinite values become 1.0. Changes under 0.001 are
                // ignored so a repeated value does not trigger a repaint.
                float safe = float.IsFinite(value) && value > 0f ? value : 1f;
                if (Math.Abs(safe - _zoomScale) < 0.001f)
                {
                    return;
                }

                _zoomScale = safe;
                if (IsVisible)
                {
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Optional source of the visible content region in screen pixels,
        /// used to clamp placements.
        /// </summary>
        public Func<ScreenRect?>? ClampRegionSource { get; set; }

        public ConnectorEndpointHandleOverlay(IPointConverter converter)
        {
            _converter = converter ?? throw new ArgumentNullException(nameof(converter));

            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;

            // Real geometry is applied per-Show; initial values keep the
            // window off-screen until the first reposition.
            Left = -9999;
            Top = -9999;
            Width = 1;
            Height = 1;

            SourceInitialized += OnSourceInitialized;
        }

        /// <summary>
        /// Owner HWND = PowerPoint main window.
        /// </summary>
        public void SetOwner(IntPtr pptMainHwnd)
        {
            // A zero handle is ignored, so any previously set owner stays in place.
            if (pptMainHwnd == IntPtr.Zero) return;
            new WindowInteropHelper(this).Owner = pptMainHwnd;
        }

        public void Show(IReadOnlyList<PointF> endpointSlidePoints, IReadOnlyList<PointF> segmentSlidePoints)
        {
            // Hides only when both lists are null or empty. Otherwise a null list is replaced by
            // an empty one, so a call with endpoints alone or midpoints alone still shows.
            if ((endpointSlidePoints is null || endpointSlidePoints.Count == 0) &&
                (segmentSlidePoints is null || segmentSlidePoints.Count == 0))
            {
                Hide();
                return;
            }
            _slidePoints = endpointSlidePoints ?? Array.Empty<PointF>();
            _segmentPoints = segmentSlidePoints ?? Array.Empty<PointF>();
            // Clearing the highlight state switches to handle mode, because RenderHandles draws
            // the highlight whenever any polyline is present.
            _highlightPolylines = Array.Empty<IReadOnlyList<PointF>>();
            _highlightArrowheads = (ArrowheadSpec.None, ArrowheadSpec.None);
            _reshowOnPptForeground = false;
            // Rebuilt on each show so the fill follows the current dark or light theme.
            _fill = BuildFill();
            ShowCore();
        }

        /// <summary>
        /// Renders the given connector paths as a brand-colored highlight
        /// stroke. Hides when no polyline has at least two points.
        /// </summary>
        public void ShowHighlight(IReadOnlyList<IReadOnlyList<PointF>> slidePolylines)
        {
            bool anyValid = false;
            if (slidePolylines is not null)
            {
                foreach (IReadOnlyList<PointF> l in slidePolylines)
                {
                    if (l is not null && l.Count >= 2)
                    {
                        anyValid = true;
                        break;
                    }
                }
            }

            if (!anyValid)
            {
                Hide();
                return;
            }
            // At least one polyline has two or more points. Null entries are dropped; shorter
            // entries stay in the list.
            var kept = new List<IReadOnlyList<PointF>>(slidePolylines!.Count);
            foreach (IReadOnlyList<PointF> polyline in slidePolylines!)
            {
                if (polyline is not null)
                {
                    kept.Add(polyline);
                }
            }
            ShowHighlightCore(kept, (ArrowheadSpec.None, ArrowheadSpec.None));
        }

        /// <summary>
        /// Single-polyline highlight with arrowheads at its ends.
        /// </summary>
        public void ShowHighlight(IReadOnlyList<PointF> slidePolyline, ArrowheadSpec startArrowhead, ArrowheadSpec endArrowhead)
        {
            if (slidePolyline is null || slidePolyline.Count < 2)
            {
                Hide();
                return;
            }
            ShowHighlightCore(new[] { slidePolyline }, (startArrowhead, endArrowhead));
        }

        private void ShowHighlightCore(IReadOnlyList<IReadOnlyList<PointF>> slidePolylines, (ArrowheadSpec Start, ArrowheadSpec End) arrowheads)
        {
            _slidePoints = Array.Empty<PointF>();
            _segmentPoints = Array.Empty<PointF>();
            _highlightPolylines = slidePolylines;
            _highlightArrowheads = arrowheads;
            _reshowOnPptForeground = false;
            _highlightColor = BuildBrandColor();
            ShowCore();
        }

        public new void Hide()
        {
            // Clearing every list makes HasChrome false, which also lets a still-running watch
            // tick stop itself.
            _slidePoints = System.Array.Empty<System.Drawing.PointF>();
            _segmentPoints = System.Array.Empty<System.Drawing.PointF>();
            _highlightPolylines = System.Array.Empty<System.Collections.Generic.IReadOnlyList<System.Drawing.PointF>>();
            _highlightArrowheads = (ArrowheadSpec.None, ArrowheadSpec.None);
            _trackedScreen = null;
            _lastPlacedRect = null;
            _reshowOnPptForeground = false;
            _shownForFrame = IntPtr.Zero;
            StopWatch();
            if (IsVisible)
            {
                try
                {
                    base.Hide();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[ConnectorEndpointHandles] Hide threw");
                }
            }
        }

        /// <summary>
        /// True once the window has been closed; showing is a no-op afterwards.
        /// </summary>
        public bool IsPermanentlyClosed { get; private set; }

        /// <summary>
        /// Marks the next close of this instance as add-in-requested.
        /// </summary>
        public void MarkCloseExpected() => _closeExpected = true;

        /// <summary>OnDpiChanged invalidates the last placement.</summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Clearing the previous rect makes the next placement decision treat the window as
            // unplaced under the new DPI.
            _lastPlacedRect = null;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Once set, ShowCore refuses to show. A WPF window cannot be shown again after it
            // closes.
            IsPermanentlyClosed = true;
            StopWatch();
            if (_closeExpected)
            {
                Log.Debug("[ConnectorEndpointHandles] OnClosed — expected close (add-in shutdown)");
            }
            else
            {
                Log.Warning("[ConnectorEndpointHandles] OnClosed — window permanently closed (owner HWND destroyed); handles cannot render until the consumer recreates the overlay");
            }
            base.OnClosed(e);
        }

        private bool HasChrome =>
            _slidePoints.Count > 0 || _segmentPoints.Count > 0 || _highlightPolylines.Count > 0;

        // ====================================================================
        // SHOW / POSITION
        // ====================================================================

        /// <summary>
        /// Shows the window, positions it over the bounding box of every
        /// handle point, repaints, lifts it in the Z-order and arms the watch
        /// tick. When the application is in the background the window is
        /// parked and re-shown later by the watch.
        ///
        /// foregroundRegain: re-show after a backgrounded stretch; the latency
        /// probe is not armed.
        /// </summary>
        private void ShowCore(bool foregroundRegain = false)
        {
            if (IsPermanentlyClosed)
            {
                Log.Debug("[ConnectorEndpointHandles] Show skipped — window permanently closed");
                return;
            }
            // While backgrounded, the point set is already stored by the caller. The watch timer
            // is armed so the foreground return can re-show it with those points.
            if (!WebViewOverlayBase.IsAppActive)
            {
                // Backgrounded: hide and wait for the foreground watch case.
                _reshowOnPptForeground = true;
                if (IsVisible)
                {
                    try { base.Hide(); }
                    catch (Exception hex)
                    {
                        Log.Debug(hex, "[ConnectorEndpointHandles] inactive-show hide threw");
                    }
                }
                // Cleared so the frame-mismatch test in the watch does not compare against a frame
                // from an earlier show.
                _shownForFrame = IntPtr.Zero;
                EnsureWatchRunning();
                return;
            }
            // Records the presentation frame the window is attached to. The watch hides the
            // overlay when the foreground frame differs.
            _shownForFrame = this.ReownToForegroundPptFrame("ConnectorEndpointHandles");

            bool wasVisible = IsVisible;
            if (!IsVisible)
            {
                try
                {
                    this.ShowWithStaleOwnerFallback("ConnectorEndpointHandles");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[ConnectorEndpointHandles] Show failed; handles will not render");
                    // The window is not visible, so no probe is started, no reposition is done and
                    // no watch is armed.
                    return;
                }
            }

            // Zeroing the timestamp forces the rate-limited top-of-band check in
            // PositionOverPointsCore to run now.
            _lastTopmostVerifyMs = 0;
            _lastShowWasReselect = wasVisible;
            _showToRenderProbe.Start();

            // Reposition happens on every Show() — scroll / DPI / monitor
            // changes can all move screen positions between events.
            PositionOverPoints();

            // Capture the move delta before the probe arms so OnRender reads
            // the values of this show.
            _logMoveDeltaX = _lastMoveDeltaX;
            _logMoveDeltaY = _lastMoveDeltaY;

            // A foreground regain is not a user-driven show, so its render is kept out of the
            // latency log.
            if (!foregroundRegain)
            {
                _showToRenderProbe.Arm();
            }

            // Force a re-paint so handle-set changes are visible immediately.
            InvalidateVisual();

            // WPF Topmost plus an explicit SetWindowPos (no activation) so the
            // overlay sits at the top of the shared topmost band.
            Topmost = WebViewOverlayBase.IsAppActive;
            if (Topmost)
            {
                EnsureTopZOrder();
            }

            EnsureWatchRunning();
        }

        // ====================================================================
        // WATCH TICK — detects focus loss + drift
        // ====================================================================

        private void OnWatchTick(object? sender, EventArgs e)
        {
            // With no points to show, the timer stops. Show or ShowHighlight re-arms it through
            // ShowCore.
            if (!HasChrome)
            {
                StopWatch();
                return;
            }

            bool appActive = WebViewOverlayBase.IsAppActive;
            IntPtr pptFore = appActive
                ? PptOwnedWindowExtensions.ForegroundPptFrame("ConnectorEndpointHandles")
                : IntPtr.Zero;
            bool frameMismatch = OverlayFrameScope.IsFrameMismatch(_shownForFrame, pptFore);

            if (!appActive || frameMismatch)
            {
                if (IsVisible)
                {
                    _reshowOnPptForeground = true;
                    if (frameMismatch)
                    {
                        Log.Debug("[ConnectorEndpointHandles] Hidden — foreground moved to another PPT window (shownFor=0x{ShownFor:X} fg=0x{Fg:X})",
                            _shownForFrame.ToInt64(), pptFore.ToInt64());
                    }
                    _lastPlacedRect = null;
                    try { base.Hide(); }
                    catch (Exception hex)
                    {
                        Log.Debug(hex, "[ConnectorEndpointHandles] foreground-loss hide threw");
                    }
                }
                // The interval drops to 1 s exactly once, when the 50th consecutive background
                // tick is reached (about 3 s at 60 ms). The equality test keeps it from being
                // re-set on every later tick.
                if (++_inactiveWatchTicks == BackgroundedWatchDownshiftAfterTicks
                    && _watchTimer is not null)
                {
                    _watchTimer.Interval = TimeSpan.FromMilliseconds(BackgroundedWatchIntervalMs);
                }
                return;
            }
            // The fast interval is restored only if the downshift actually happened, that is after
            // at least 50 background ticks.
            if (_inactiveWatchTicks >= BackgroundedWatchDownshiftAfterTicks
                && _watchTimer is not null)
            {
                _watchTimer.Interval = TimeSpan.FromMilliseconds(WatchIntervalMs);
            }
            _inactiveWatchTicks = 0;

            // Re-show after being parked in the background or for another frame. The flag clears
            // only if the window really became visible, so a failed show retries on the next tick.
            if (_reshowOnPptForeground && !IsVisible)
            {
                // Returning here leaves _reshowOnPptForeground set, so the regain is retried on a
                // later tick.
                if (OverlayFrameScope.ShouldDeferRegain(_shownForFrame, pptFore))
                {
                    return;
                }
                ShowCore(foregroundRegain: true);
                if (IsVisible) _reshowOnPptForeground = false;
                return;
            }

            // The window is hidden but has nothing pending to re-show, so the watch has no more
            // work and stops itself.
            if (!IsVisible)
            {
                StopWatch();
                return;
            }

            // Re-assert topmost in case another window was raised above us.
            if (!Topmost)
            {
                Topmost = true;
                PlaceBehindPeerIfAny();
            }

            TrackScreenDrift();
        }

        /// <summary>
        /// Drift check: lets the placement decision pick the action for this
        /// tick, then either repositions directly or probes the first handle
        /// point and repositions only on a screen-position change.
        /// </summary>
        private void TrackScreenDrift()
        {
            // The probe point is the first endpoint, else the first midpoint, else the first
            // highlight vertex. This mirrors the order in which PositionOverPointsCore fills
            // _trackedScreen, so both sides compare the same point.
            var probe = _slidePoints.Count > 0
                ? _slidePoints
                : _segmentPoints.Count > 0
                    ? _segmentPoints
                    : FirstHighlightVertex();
            // A null _trackedScreen means no reposition has resolved a point yet. With nothing to
            // compare against, drift is not measured.
            if (probe is null || _trackedScreen is null)
            {
                return;
            }

            OverlayPlacementDecision.DriftTickAction action = OverlayPlacementDecision.DecideDriftTick(
                TryGetViewportRect(out _), _lastPlacedRect, LogicalMouseButtons.IsPrimaryButtonDown());
            if (action == OverlayPlacementDecision.DriftTickAction.None)
            {
                return;
            }

            try
            {
                // Runs before both the correction path and the probe, so the converter's
                // view-origin state is current when screen points are resolved. A failure here is
                // logged and the tick continues with the existing state.
                _converter.TrackViewOrigin();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[ConnectorEndpointHandles] view-origin tracking threw — falling through to the drift probe");
            }

            // A viewport correction repositions unconditionally. It skips the probe because the
            // placement itself is stale, not the handle position.
            if (action == OverlayPlacementDecision.DriftTickAction.ViewportCorrection)
            {
                PositionOverPoints();
                InvalidateVisual();
                return;
            }

            (float x, float y)? probeScreen;
            try
            {
                probeScreen = ResolveHandleScreenPoint(probe[0]);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[ConnectorEndpointHandles] drift probe failed — handles keep last position");
                return;
            }

            if (probeScreen is not (float px, float py))
            {
                return;
            }

            // Sub-pixel jitter below 1 px on both axes is ignored. This avoids a reposition and
            // repaint on every 60 ms tick.
            if (Math.Abs(px - _trackedScreen.Value.x) < 1f &&
                Math.Abs(py - _trackedScreen.Value.y) < 1f)
            {
                return;
            }

            PositionOverPoints();
            InvalidateVisual();
        }

        private void PositionOverPoints()
        {
            try
            {
                PositionOverPointsCore();
            }
            catch (Exception ex)
            {
                // Reposition throwing out of a watch tick would escape a
                // DispatcherTimer handler. Keep the last good position; the
                // next tick / Show retries.
                Log.Debug(ex, "[ConnectorEndpointHandles] reposition failed — handles keep last position");
            }
        }

        private void PositionOverPointsCore()
        {
            // Re-assert top-of-band on every reposition, rate-limited.
            PptOwnedWindowExtensions.EnsureTopmostBandOnCadence(this, ref _lastTopmostVerifyMs, 500L, "ConnectorEndpointHandles");
            PlaceBehindPeerIfAny();

            // Reset at every entry; only the success path sets the actual
            // delta, so OnRender reports "no move" otherwise.
            _lastMoveDeltaX = 0;
            _lastMoveDeltaY = 0;

            IntPtr nativeHwnd = new WindowInteropHelper(this).Handle;
            if (nativeHwnd == IntPtr.Zero)
            {
                return;
            }

            if (!HasChrome)
            {
                return;
            }

            int minX = int.MaxValue, minY = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue;
            bool any = false;

            (float x, float y)? firstScreen = null;

            // Resolves each point once and folds it into an integer bounding box. A point the
            // converter cannot resolve is skipped rather than failing the whole placement. With
            // points (100.4, 50) and (200.6, 80) the box is (100,50)-(201,80) before padding.
            void Collect(System.Collections.Generic.IReadOnlyList<System.Drawing.PointF> pts)
            {
                foreach (System.Drawing.PointF slidePt in pts)
                {
                    (float x, float y)? screen = ResolveHandleScreenPoint(slidePt);
                    if (screen is not (float x, float y))
                    {
                        continue;
                    }
                    // Only the first resolved point is kept as the drift-probe reference. Order
                    // matters: endpoints, then segment midpoints, then highlight vertices, which
                    // matches the probe choice in TrackScreenDrift.
                    firstScreen ??= (x, y);

                    int sx = (int)Math.Round(x);
                    int sy = (int)Math.Round(y);
                    if (sx < minX) minX = sx;
                    if (sy < minY) minY = sy;
                    if (sx > maxX) maxX = sx;
                    if (sy > maxY) maxY = sy;
                    any = true;
                }
            }

            Collect(_slidePoints);
            Collect(_segmentPoints);
            foreach (IReadOnlyList<PointF> polyline in _highlightPolylines)
            {
                Collect(polyline);
            }

            // Assigned even when nothing resolved. A null value here makes TrackScreenDrift return
            // early until the next successful reposition.
            _trackedScreen = firstScreen;

            // When every conversion fails the window keeps its previous rect. The move delta stays
            // 0 because it was reset on entry.
            if (!any)
            {
                Log.Warning("[ConnectorEndpointHandles] all {Count} converter calls returned null; window not repositioned",
                    _slidePoints.Count + _segmentPoints.Count + _highlightPolylines.Count);
                return;
            }

            // Decide the target rect, then place it DPI-stably.
            OverlayPlacementDecision.Result decision = OverlayPlacementDecision.Decide(
                TryGetViewportRect(out bool sourceThrew),
                new ScreenRect(minX, minY, maxX, maxY),
                PaddingPx,
                _lastPlacedRect,
                "ConnectorEndpointHandles",
                sourceThrew);
            if (!decision.ShouldApply)
            {
                return;
            }

            Log.Debug("[ConnectorEndpointHandles] window rect -> ({L},{T})-({R},{B}) ({Mode})",
                decision.Target.Left, decision.Target.Top,
                decision.Target.Right, decision.Target.Bottom, decision.Mode);

            // The fixed Z-order flag leaves stacking to the topmost and peer logic, and this call
            // only moves and sizes the window.
            bool placed = DpiStablePlacement.Apply(
                nativeHwnd,
                IntPtr.Zero,
                decision.Target.Left, decision.Target.Top,
                decision.Target.Right - decision.Target.Left,
                decision.Target.Bottom - decision.Target.Top,
                SWP_NOACTIVATE | SWP_NOZORDER);
            if (placed)
            {
                // Capture the window-move delta BEFORE updating
                // _lastPlacedRect so the latency log can include it.
                _lastMoveDeltaX = _lastPlacedRect.HasValue ? decision.Target.Left - _lastPlacedRect.Value.Left : 0;
                _lastMoveDeltaY = _lastPlacedRect.HasValue ? decision.Target.Top - _lastPlacedRect.Value.Top : 0;
            }

            // The next placement's "previous" rect depends on both the decision and whether the
            // placement was applied, so it is not simply Target.
            _lastPlacedRect = OverlayPlacementDecision.NextAppliedRect(decision, placed, _lastPlacedRect);
        }

        /// <summary>
        /// Reads the clamp region; a throwing source yields null and a
        /// rate-limited warning.
        /// </summary>
        private ScreenRect? TryGetViewportRect(out bool sourceThrew)
        {
            sourceThrew = false;
            try
            {
                // A null source, or a source that returns null, means no clamp region.
                return ClampRegionSource?.Invoke();
            }
            catch (Exception ex)
            {
                sourceThrew = true;
                long now = Environment.TickCount64;
                // Logs at most one warning every 5 s while the source keeps throwing. The return
                // value is null on every throw regardless.
                if (now - _lastViewportProbeWarnMs >= ViewportProbeWarnIntervalMs)
                {
                    _lastViewportProbeWarnMs = now;
                    Log.Warning(ex, "[ConnectorEndpointHandles] viewport probe threw — placements degrade to the moving content-box fallback until it recovers");
                }
                return null;
            }
        }

        // ====================================================================
        // RENDER
        // ====================================================================

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            using DpiAwarenessScope dpiScope = DpiAwarenessScope.PerMonitorV2();

            // Checked before the latency probe is consumed, so a render with no points does not
            // use up the measurement.
            if (!HasChrome) return;

            // A window without a presentation source cannot convert screen points, so
            // PointFromScreen would fail.
            if (PresentationSource.FromVisual(this) is null)
            {
                return;
            }

            if (_showToRenderProbe.TryConsume(out double showToRenderMs))
            {
                // Structured log of the first render after a show, with the
                // move delta, reselect flag and current point counts.
                Log.Information(
                    "[overlay-latency] connector-handles OnRender elapsedSinceShow={Ms:F1}ms moveDelta=({Dx},{Dy})px reselect={Reselect} endpoints={Endpoints} segments={Segments} highlights={Highlights}",
                    showToRenderMs, _logMoveDeltaX, _logMoveDeltaY, _lastShowWasReselect,
                    _slidePoints.Count, _segmentPoints.Count, _highlightPolylines.Count);
            }

            try
            {
                RenderHandles(dc);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[ConnectorEndpointHandles] render pass failed — frame skipped");
            }
        }

        /// <summary>
        /// Highlight pass: one stroke per sub-path in window coordinates, with
        /// arrowheads drawn only for a single polyline.
        /// </summary>
        private void RenderHighlight(DrawingContext dc)
        {
            var pathGeometry = new StreamGeometry();
            // Keeps the last polyline's points in window coordinates. It is used for arrowheads
            // only when there is exactly one polyline.
            System.Collections.Generic.List<System.Drawing.PointF>? lastScreenLine = null;
            using (StreamGeometryContext ctx = pathGeometry.Open())
            {
                foreach (IReadOnlyList<PointF> polyline in _highlightPolylines)
                {
                    var screenLine = new System.Collections.Generic.List<System.Drawing.PointF>(polyline.Count);
                    foreach (PointF slidePoint in polyline)
                    {
                        (float x, float y)? resolved = ResolveHandleScreenPoint(slidePoint);
                        // An unresolved point is left out of the figure. The next resolved point
                        // then joins the previous one with a straight segment.
                        if (resolved is not (float sx, float sy))
                        {
                            continue;
                        }

                        Point dip = PointFromScreen(new Point(sx, sy));
                        if (screenLine.Count == 0)
                        {
                            ctx.BeginFigure(dip, isFilled: false, isClosed: false);
                        }
                        else
                        {
                            ctx.LineTo(dip, isStroked: true, isSmoothJoin: true);
                        }
                        screenLine.Add(new System.Drawing.PointF((float)dip.X, (float)dip.Y));
                    }
                    lastScreenLine = screenLine;
                }
            }
            pathGeometry.Freeze();

            // The alpha channel is dropped, and translucency comes from the pushed opacity below.
            var ringBrush = new SolidColorBrush(Color.FromRgb(_highlightColor.R, _highlightColor.G, _highlightColor.B));
            ringBrush.Freeze();
            // The width scales with zoom, so it is 6 DIP at 1.0 and 12 DIP at 2.0.
            var ringPen = new Pen(ringBrush, HighlightStrokeThickness * _zoomScale)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            ringPen.Freeze();

            // Element-level opacity so overlapping strokes composite at one level.
            dc.PushOpacity(HighlightStrokeAlpha / 255.0);
            try
            {
                dc.DrawGeometry(null, ringPen, pathGeometry);

                // Arrowheads in the same pass as the stroke, single-polyline only.
                if (_highlightPolylines.Count == 1
                    && lastScreenLine is not null
                    && lastScreenLine.Count >= 2)
                {
                    var startLine = lastScreenLine;
                    DrawHighlightArrowhead(dc, _highlightArrowheads.Start, startLine,
                        atEnd: false, ringBrush, ringPen);
                    DrawHighlightArrowhead(dc, _highlightArrowheads.End, startLine,
                        atEnd: true, ringBrush, ringPen);
                }
            }
            finally
            {
                dc.Pop();
            }
        }

        private void DrawHighlightArrowhead(
            DrawingContext dc,
            ArrowheadSpec spec,
            IReadOnlyList<PointF> line,
            bool atEnd,
            Brush brush,
            Pen pen)
        {
            if (spec == ArrowheadSpec.None)
            {
                return;
            }
            // Needs at least two points, which the caller guarantees, so the angle has a direction
            // to measure from.
            System.Drawing.PointF tip = line[atEnd ? line.Count - 1 : 0];
            float angle = ArrowheadShape.GetEndpointAngle(line, atEnd);
            System.Windows.Media.Geometry? geometry = ArrowheadGeometry.Build(spec, tip, angle, _zoomScale);
            if (geometry is null)
            {
                return;
            }
            dc.DrawGeometry(ArrowheadShape.IsFilled(spec) ? brush : null, pen, geometry);
        }

        /// <summary>
        /// Returns only the first vertex of the first non-empty polyline, wrapped in an array so it
        /// can stand in for the point lists as a drift probe.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<System.Drawing.PointF>? FirstHighlightVertex()
        {
            foreach (IReadOnlyList<PointF> polyline in _highlightPolylines)
            {
                if (polyline.Count > 0)
                {
                    return new[] { polyline[0] };
                }
            }
            return null;
        }

        /// <summary>
        /// Shared per-handle resolution chain (bounds + paint + drift probe):
        /// shape cache translation preferred, converter fallback.
        /// </summary>
        private (float x, float y)? ResolveHandleScreenPoint(System.Drawing.PointF slidePt)
            => _converter.PointsToScreenViaCache(slidePt.X, slidePt.Y)
               ?? _converter.PointsToScreen(slidePt.X, slidePt.Y);

        private void RenderHandles(DrawingContext dc)
        {
            // Highlight mode draws no handles.
            if (_highlightPolylines.Count > 0)
            {
                RenderHighlight(dc);
                return;
            }

            foreach (System.Drawing.PointF slidePt in _slidePoints)
            {
                (float x, float y)? screen = ResolveHandleScreenPoint(slidePt);
                if (screen is not (float x, float y))
                {
                    continue;
                }

                Point p = PointFromScreen(new Point(x, y));

                // At zoom 1.0 the circle has a 6.5 DIP radius, which is 13 DIP across, plus a 1.5
                // DIP white outline.
                double radius = HandleRadius * _zoomScale;
                dc.DrawEllipse(_fill, _stroke, p, radius, radius);
            }

            foreach (System.Drawing.PointF slidePt in _segmentPoints)
            {
                (float x, float y)? screen = ResolveHandleScreenPoint(slidePt);
                if (screen is not (float x, float y))
                {
                    continue;
                }

                Point p = PointFromScreen(new Point(x, y));

                double half = DiamondHalfDiagonal * _zoomScale;
                var diamond = new StreamGeometry();
                using (StreamGeometryContext ctx = diamond.Open())
                {
                    ctx.BeginFigure(new Point(p.X, p.Y - half), isFilled: true, isClosed: true);
                    ctx.LineTo(new Point(p.X + half, p.Y), isStroked: true, isSmoothJoin: false);
                    ctx.LineTo(new Point(p.X, p.Y + half), isStroked: true, isSmoothJoin: false);
                    ctx.LineTo(new Point(p.X - half, p.Y), isStroked: true, isSmoothJoin: false);
                }
                diamond.Freeze();
                dc.DrawGeometry(_fill, _stroke, diamond);
            }
        }

        // ====================================================================
        // WATCH TIMER
        // ====================================================================

        private void EnsureWatchRunning()
        {
            // Only one timer exists at a time. Calling this again leaves the current interval as
            // it is, including the slow background rate.
            if (_watchTimer is not null)
            {
                return;
            }

            // Render priority runs ticks alongside layout and render work, so drift corrections
            // keep pace with view changes.
            _watchTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(WatchIntervalMs),
            };
            _watchTimer.Tick += OnWatchTick;
            _watchTimer.Start();
        }

        private void StopWatch()
        {
            if (_watchTimer is null)
            {
                return;
            }

            _watchTimer.Stop();
            // Detaching the handler keeps a stopped timer from calling back into this instance.
            _watchTimer.Tick -= OnWatchTick;
            _watchTimer = null;
        }

        /// <summary>
        /// Topmost-band sibling peer hook. When set, the overlay sits directly
        /// behind the returned window in the shared Z-band.
        /// </summary>
        public Func<IntPtr>? TopmostPeerProvider { get; set; }

        private void PlaceBehindPeerIfAny()
        {
            if (TopmostPeerProvider is null)
            {
                return;
            }
            try
            {
                IntPtr peer = TopmostPeerProvider();
                if (peer == IntPtr.Zero)
                {
                    return;
                }
                IntPtr nativeHwnd = new WindowInteropHelper(this).Handle;
                // A window cannot be placed behind itself, so that case is skipped.
                if (nativeHwnd == IntPtr.Zero || nativeHwnd == peer)
                {
                    return;
                }
                // SWP_NOACTIVATE | SWP_NOSIZE | SWP_NOMOVE — keep position + size,
                // just slide behind the peer in the shared Z-band.
                SetWindowPos(nativeHwnd, peer, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[ConnectorEndpointHandles] PlaceBehindPeerIfAny failed");
            }
        }

        // ====================================================================
        // WIN32 HELPERS
        // ====================================================================

        private void EnsureTopZOrder()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;

                // If a peer provider is wired, sit directly behind the peer;
                // otherwise go to HWND_TOP. SWP_NOACTIVATE keeps keyboard
                // focus where it is.
                IntPtr peer = IntPtr.Zero;
                try
                {
                    peer = TopmostPeerProvider?.Invoke() ?? IntPtr.Zero;
                }
                catch (Exception providerEx)
                {
                    Log.Debug(providerEx, "[ConnectorEndpointHandles] TopmostPeerProvider threw — asserting top-of-band");
                }

                // When the provider returns no handle, returns this window, or throws, the window
                // goes to the top of the band instead.
                IntPtr peerHwnd = peer != IntPtr.Zero && peer != hwnd ? peer : HWND_TOP;

                SetWindowPos(hwnd, peerHwnd, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[ConnectorEndpointHandles] SetWindowPos failed");
            }
        }

        // ====================================================================
        // HANDLE STYLE
        // ====================================================================

        /// <summary>
        /// Brand fill brush — identical for endpoint handles and midpoint
        /// diamonds. Frozen so paint passes skip the freeze.
        /// </summary>
        private static Brush BuildFill()
        {
            var brush = new SolidColorBrush(BuildBrandColor());
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Brand color, lighter in dark mode.
        /// </summary>
        private static Color BuildBrandColor()
        {
            bool isDark = Torsavan.Product.Core.Helpers.ThemeHelper.IsDarkMode();
            // The lighter value is used in dark mode so the handles still contrast with a dark
            // slide area.
            return isDark
                ? Color.FromRgb(0x7B, 0x55, 0xE0)
                : Color.FromRgb(0x2D, 0x00, 0xAC);
        }

        private static Pen BuildStroke()
        {
            var pen = new Pen(Brushes.White, HandleStrokeThickness);
            pen.Freeze();
            return pen;
        }
    }
}
