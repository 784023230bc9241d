using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Torsavan.Product.Core.Connectors;
using Torsavan.Product.Core.Infrastructure;
using Torsavan.Product.Core.Services;
using Torsavan.Product.Views.Infrastructure;
using Torsavan.Product.Views.Views;
using Serilog;
using WpfPoint = System.Windows.Point;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;

namespace Torsavan.Product.Views.Connectors;

/// <summary>
/// Always-on-top, click-through, non-activating overlay that draws connector polylines, their
/// arrowheads, connector-label ghosts and live SVG icons while a Connect preview is active.
///
/// PLACEMENT MODEL: the window is pinned over the content viewport returned by
/// <see cref="ClampRegionSource"/>; when that rect is missing or not pinnable it falls back to the
/// projected bbox of the preview content. Placement goes through <see cref="OverlayPlacementDecision"/>.
///
/// COORDINATE CONTRACT:
///   polyline slide-pt (y-down)
///     → IPointConverter.PointsToScreenViaCache / PointsToScreen → physical pixels
///     → PointFromScreen                                          → this window's DIPs
///     → OnRender at that DIP.
///
/// <para><b>Non-activating.</b> <c>WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT</c>: the
/// window never steals focus and never receives mouse input, so PowerPoint keeps the pointer while the
/// preview is active.</para>
/// </summary>
public class ConnectorLivePreviewWindow : Window, IConnectorLivePreviewRenderer
{
    // ===== Non-activating, click-through WS_EX styles =====
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TRANSPARENT = 0x00000020;

    /// <summary>Ignore z-order and activation changes on move: pinning to the viewport must NEVER
    /// reorder or activate this window.</summary>
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>Padding (physical px) around the content box used when the viewport rect is not
    /// pinnable.</summary>
    private const int ContentBoxPaddingPx = 80;

    /// <summary>Minimum interval between two warnings about a throwing viewport source.</summary>
    private const int ViewportProbeWarnIntervalMs = 5000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    private readonly IPointConverter _converter;

    // ===== Placement memo — the last rect applied to the window (physical px). =====
    private ShapeBoundsCache.ScreenRect? _lastPlacedRect;

    /// <summary>
    /// Caller-supplied source of the targeted content viewport (physical px).
    /// <see cref="PositionOverContent"/> reads it on every placement pass and uses the returned rect
    /// when it is non-null and pinnable (<see cref="OverlayPlacementDecision.IsPinnable"/>). On a throw
    /// or a null/unpinnable result the window falls back to the preview content box. <c>null</c>
    /// means no viewport is available.
    /// </summary>
    public Func<ShapeBoundsCache.ScreenRect?> ClampRegionSource { get; set; }

    /// <summary>Throttle for the source-threw warning: the failure can persist (e.g. while the
    /// target window is minimised) and placement passes can fire on every move.</summary>
    private long _lastViewportProbeWarnMs;

    // Polylines reference PowerPoint's slide pt-space, y-down. Converted to screen pixels AND
    // then to this window's DIPs only at paint time, because the DPI mapping can shift under
    // the preview after a monitor/display switch (a baked-in DIP point would then draw at the
    // wrong place).
    private IReadOnlyList<IReadOnlyList<PointF>> _polylines = Array.Empty<IReadOnlyList<PointF>>();

    // Per-polyline styles (colour, weight, dash, arrowheads); null → fallback style.
    private IReadOnlyList<ConnectorPreviewStyle> _polylineStyles;

    // ===== Connector-label ghosts =====
    private IReadOnlyList<LiveLabelPreview> _labels = Array.Empty<LiveLabelPreview>();

    // ===== Live SVG icon overlays =====
    private IReadOnlyList<LiveIconPreview> _icons = Array.Empty<LiveIconPreview>();

    // SVG path string → (geometry, view-box width); null entries cache unparseable strings.
    private readonly Dictionary<string, (Geometry Geometry, float ViewBoxWidth)?> _iconGeometryBySvg =
        new(StringComparer.Ordinal);

    private readonly Dictionary<string, Pen> _iconPenByHex = new(StringComparer.OrdinalIgnoreCase);

    private ConnectorFallbackStyle _fallback = ConnectorFallbackStyle.From(null);

    // Render-invariant caches, rebuilt when the slide-pt→DIP scale changes.
    private readonly Dictionary<ConnectorPreviewPenIdentity, Pen> _penByKey = new();
    private double _penCacheScale = double.NaN;
    private readonly Dictionary<string, Brush> _labelBrushByHex = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Hex, double Thickness), Pen> _labelPenByKey = new();

    // Default label palette — white fill, blue-grey border, black text. Frozen once; per-label
    // colours take precedence at paint time via GetLabelBrush / GetLabelPen.
    private static readonly Brush DefaultLabelFillBrush = CreateFrozenBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
    private static readonly Brush DefaultLabelBorderBrush = CreateFrozenBrush(Color.FromRgb(0x9B, 0xA7, 0xC2));
    private static readonly Brush DefaultLabelTextBrush = CreateFrozenBrush(Color.FromRgb(0x00, 0x00, 0x00));
    private const double DefaultLabelBorderWidthPt = 0.75;
    private const double DefaultLabelCornerRadiusPt = 2.0;
    // Fallback family when a label has no font name or only a theme placeholder (e.g. "+mn-lt").
    private const string DefaultLabelFontFamily = "Inter";

    // ===== Lucide stroke width =====

    // Stroke-width in the source SVG's viewBox coordinates (Lucide's nominal 2); it is scaled
    // together with the icon geometry.
    private const float LucideStrokeWidthViewBox = 2f;

    public ConnectorLivePreviewWindow(IPointConverter converter)
    {
        // Registration happens first, before the converter null check. A throw on a null converter
        // therefore still leaves this window registered with Hide as its callback.
        GesturePreviewWindows.Register(this, Hide);
        _converter = converter ?? throw new ArgumentNullException(nameof(converter));

        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        // The window starts off-screen at 1×1 DIP until the first PositionOverContent pins it. A
        // show before any placement never flashes over the editor.
        Left = -9999;
        Top = -9999;
        Width = 1;
        Height = 1;

        // Make the window click-through and non-activating BEFORE first show — SourceInitialized
        // fires before the window is rendered, so the styles are in place when Show() first paints.
        SourceInitialized += OnSourceInitialized;
    }

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        nint hwnd = new WindowInteropHelper(this).Handle;
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        // The existing extended styles are OR-ed in so that the styles WPF already set, such as
        // the layered style needed for AllowsTransparency, are kept.
        SetWindowLong(hwnd, GWL_EXSTYLE,
            ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT);
    }

    /// <summary>
    /// Sets PowerPoint's main window as this window's native owner. A zero handle is ignored.
    /// </summary>
    /// <param name="pptMainHwnd">PowerPoint's main window.</param>
    public void SetOwner(nint pptMainHwnd)
    {
        if (pptMainHwnd == nint.Zero) return;
        new WindowInteropHelper(this).Owner = pptMainHwnd;
    }

    /// <summary>
    /// First paint of a new connector. Sets the polylines + the fallback style, shows the window if it
    /// is hidden, pins it over the content and repaints. The drawing itself lives in
    /// <see cref="OnRender"/>.
    /// </summary>
    public void Show(IReadOnlyList<IReadOnlyList<PointF>> polylines,
                     IConnectorVisualStyle fallbackStyle,
                     IReadOnlyList<ConnectorPreviewStyle> polylineStyles = null)
    {
        _polylines = polylines;
        _polylineStyles = polylineStyles;
        _fallback = ConnectorFallbackStyle.From(fallbackStyle);

        // Ownership is refreshed on every first paint, before any show, so the overlay stays above
        // the PowerPoint frame that is currently in front.
        this.ReownToForegroundPptFrame("ConnectorLivePreview");

        if (!IsVisible)
        {
            try { this.ShowWithStaleOwnerFallback("ConnectorLivePreview"); }
            catch (Exception snapShowEx)
            {
                Log.Warning(snapShowEx, "[ConnectorLivePreview] Show failed; preview will not render");
                // If the show fails, no placement or repaint is attempted. The new polylines and
                // style are still stored, so a later successful show draws them.
                return;
            }
        }

        PositionOverContent(polylines, _labels, _icons);
        InvalidateVisual();
    }

    // ===== SHOW / HIDE / UPDATE =====

    /// <summary>
    /// Updates an already-visible window's polylines + styles, re-pins it and repaints. While hidden
    /// only the state is stored.
    /// </summary>
    public void UpdatePolylines(IReadOnlyList<IReadOnlyList<PointF>> polylines,
                                IReadOnlyList<ConnectorPreviewStyle> polylineStyles = null)
    {
        _polylines = polylines;
        _polylineStyles = polylineStyles;
        // While hidden, only the state is stored. Placement and paint happen on the next Show,
        // which re-pins from the stored polylines.
        if (!IsVisible) return;

        PositionOverContent(polylines, _labels, _icons);
        InvalidateVisual();
    }

    /// <summary>
    /// Updates the connector-label ghosts drawn over the current connector preview and repaints.
    /// The window placement is left unchanged.
    /// </summary>
    public void UpdateLabels(IReadOnlyList<LiveLabelPreview> labels)
    {
        _labels = labels;
        // Labels do not change placement. The bbox counts only their centres, and the viewport
        // rect does not depend on them.
        if (!IsVisible) return;

        InvalidateVisual();
    }

    /// <summary>
    /// Updates the live SVG icon overlays drawn over the current connector preview. Each
    /// <see cref="LiveIconPreview.Svg"/> string is parsed once and cached for later repaints.
    /// The window is re-pinned so the icon rects are included in the content box.
    /// </summary>
    public void UpdateIcons(IReadOnlyList<LiveIconPreview> icons)
    {
        _icons = icons;
        if (!IsVisible) return;

        // Icons contribute their full projected rects to the content box, so the window must be
        // re-pinned or an icon outside the old box would be clipped.
        PositionOverContent(_polylines, _labels, _icons);
        InvalidateVisual();
    }

    /// <summary>
    /// Clears the preview (polylines + labels + icons), resets the placement memo and hides the
    /// window if it is visible.
    /// </summary>
    public void Hide()
    {
        _polylines = Array.Empty<IReadOnlyList<PointF>>();
        _polylineStyles = null;
        _labels = Array.Empty<LiveLabelPreview>();
        _icons = Array.Empty<LiveIconPreview>();
        // The memo is cleared so the first placement after the next Show is applied even if it
        // matches the last rect.
        _lastPlacedRect = null;
        if (!IsVisible) return;
        // A Hide that races with window teardown is logged at debug level and swallowed, because
        // the preview state has already been cleared.
        try { base.Hide(); } catch (Exception ex) { Log.Debug(ex, "[ConnectorLivePreview] Hide threw"); }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // A DPI change alters how physical pixels map to this window. Clearing the memo forces the
        // next placement pass to reapply even if the viewport rect is unchanged.
        _lastPlacedRect = null;
    }

    // Shows the window once with a trivial polyline, label and icon so the first real preview
    // doesn't pay for first-render warmup, then hides it again and clears the warmup content.
    public void PreWarm()
    {
        // Warmup runs only once, before the window has ever loaded. A loaded window has already
        // paid the first-render cost.
        if (IsLoaded) return;
        try
        {
            // The warmup content covers each draw path that OnRender has: a two-point polyline
            // with an explicit style, a label with text, and an icon with a parseable SVG.
            _polylines = new[] { new PointF[] { new PointF(0, 0), new PointF(1, 1) } };
            _polylineStyles = new[]
            {
                new ConnectorPreviewStyle(0, 1f, ConnectorDashStyle.Solid, 0f,
                    ArrowheadSpec.None, ArrowheadSpec.None)
            };
            _labels = new[]
            {
                new LiveLabelPreview(new PointF(0, 0), " ", "Segoe UI", 10, 10, 10, "#FFFFFF", "#000000", "#000000", null, null, null, null, null, null)
            };
            _icons = new[]
            {
                new LiveIconPreview("__prewarm__", new RectangleF(0, 0, 16, 16),
                    "<svg viewBox=\"0 0 24 24\"><path d=\"M2 2 L22 22\"/></svg>", "#000000")
            };

            this.ShowWithStaleOwnerFallback("ConnectorLivePreview.PreWarm");
            // Drain the dispatcher down to Render priority so the first render pass runs before
            // the window is hidden again.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // base.Hide is used, not Hide, so the placement memo is left alone. The content is
            // cleared explicitly below instead.
            base.Hide();

            _polylines = Array.Empty<IReadOnlyList<PointF>>();
            _polylineStyles = null;
            _labels = Array.Empty<LiveLabelPreview>();
            _icons = Array.Empty<LiveIconPreview>();
        }
        catch (Exception ex) { Log.Debug(ex, "[ConnectorLivePreview] PreWarm failed (non-fatal)"); }
    }

    // Renders inside a per-monitor-v2 DPI awareness scope so the screen→DIP conversion is not
    // virtualised.
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The scope covers the whole render, including every PointFromScreen call. The scope is
        // disposed when OnRender returns.
        using var dpiScope = DpiAwarenessScope.PerMonitorV2();
        // An empty preview draws nothing. The window may still be visible, for example after Hide
        // cleared the state but before the hide took effect.
        if (_polylines.Count == 0 && _labels.Count == 0 && _icons.Count == 0) return;

        double dipPerSlidePt = MeasureSlidePtToDipScale();

        // Pen widths scale with the zoom — rebuild the cache rather than rescale.
        if (!_penCacheScale.Equals(dipPerSlidePt))
        {
            _penByKey.Clear();
            _penCacheScale = dipPerSlidePt;
        }

        for (int polyIndex = 0; polyIndex < _polylines.Count; polyIndex++)
        {
            var poly = _polylines[polyIndex];
            if (poly.Count < 2) continue;

            // Slide-pt → screen px → window DIP. A polyline with any unconvertible point is skipped.
            var dipPoints = new PointF[poly.Count];
            bool allConverted = true;
            for (int i = 0; i < poly.Count; i++)
            {
                (float Sx, float Sy)? screenPx = _converter.PointsToScreenViaCache(poly[i].X, poly[i].Y)
                                                 ?? _converter.PointsToScreen(poly[i].X, poly[i].Y);
                // One unconvertible vertex abandons the whole polyline. Drawing a partial path
                // would join the remaining points with a wrong straight segment.
                if (!screenPx.HasValue) { allConverted = false; break; }
                // PointFromScreen maps physical pixels to this window's DIPs. It must run at paint
                // time, after placement, because the window's own position is part of the result.
                Point dip = PointFromScreen(new WpfPoint(screenPx.Value.Sx, screenPx.Value.Sy));
                dipPoints[i] = new PointF((float)dip.X, (float)dip.Y);
            }

            if (!allConverted) continue;

            // The pen is cached by PenIdentity, while spec is recomputed on every call. This keeps
            // CornerRadiusDip and ArrowheadScale in step with the current scale even when a cached
            // pen is reused.
            var (pen, spec) = GetPenForPolyline(polyIndex, dipPerSlidePt);
            Geometry geometry = PolylinePath.BuildGeometry(dipPoints, spec.CornerRadiusDip);
            dc.DrawGeometry(null, pen, geometry);

            // Arrowheads: per-polyline style when present, else the fallback style's defaults.
            ConnectorPreviewStyle style = GetPreviewStyleAt(polyIndex);
            // A missing per-polyline style, or a styles list shorter than the polylines, falls
            // back to the fallback style's default arrowheads.
            ArrowheadSpec startArrow = style?.StartArrow ?? _fallback.DefaultStartArrow;
            ArrowheadSpec endArrow = style?.EndArrow ?? _fallback.DefaultEndArrow;
            ConnectorPreviewPen.DrawArrowhead(dc, startArrow, dipPoints, pen, false, spec.ArrowheadScale);
            ConnectorPreviewPen.DrawArrowhead(dc, endArrow, dipPoints, pen, true, spec.ArrowheadScale);
        }

        // Icons are drawn before labels, so a label ghost paints on top of any icon it overlaps.
        if (_icons.Count > 0) DrawIcons(dc, dipPerSlidePt);
        if (_labels.Count > 0) DrawLabels(dc, dipPerSlidePt);
    }

    // ===== LIVE SVG ICONS =====

    private void DrawIcons(DrawingContext dc, double slidePtToDip)
    {
        foreach (var ico in _icons)
        {
            // Slide-pt top-left → client DIP via the SAME slide→screen→DIP chain as the polylines.
            (float Sx, float Sy)? tl = _converter.PointsToScreenViaCache(ico.SlideBounds.X, ico.SlideBounds.Y)
                                       ?? _converter.PointsToScreen(ico.SlideBounds.X, ico.SlideBounds.Y);
            if (!tl.HasValue) continue;
            Point tlDip = PointFromScreen(new WpfPoint(tl.Value.Sx, tl.Value.Sy));
            double slideWDip = ico.SlideBounds.Width * slidePtToDip;
            // A zero or negative icon width yields no scale, so the icon is skipped.
            if (slideWDip <= 0) continue;

            var parsed = GetIconGeometry(ico.Svg);
            if (parsed is null) continue;
            (Geometry geo, float viewBoxW) = parsed.Value;
            double scale = slideWDip / viewBoxW;

            var pen = GetIconPen(ico.TintColorHex);
            // Transforms are pushed in order, translate then scale. Geometry coordinates are
            // scaled first and then offset to the top-left DIP, and the finally block pops both
            // even if drawing throws.
            dc.PushTransform(new TranslateTransform(tlDip.X, tlDip.Y));
            dc.PushTransform(new ScaleTransform(scale, scale));
            try
            {
                // Stroke-only — Lucide paths are strokes, not fillable regions.
                dc.DrawGeometry(null, pen, geo);
            }
            finally
            {
                dc.Pop();
                dc.Pop();
            }
        }
    }

    private (Geometry Geometry, float ViewBoxWidth)? GetIconGeometry(string svg)
    {
        // A cached null is also returned here, so an SVG that failed to parse is never parsed
        // again on later repaints.
        if (_iconGeometryBySvg.TryGetValue(svg, out var cached))
            return cached;

        (Geometry Geometry, float ViewBoxWidth)? parsed = null;
        try
        {
            (System.Collections.Generic.IReadOnlyList<Torsavan.Product.Core.Helpers.SvgStrokeElement> elements,
             float viewBoxWidth) = Torsavan.Product.Core.Helpers.SvgStrokeElementParser.Parse(svg);
            var geo = SvgStrokeGeometry.Build(elements);
            // A null geometry or a non-positive view-box width counts as unparseable and is cached
            // as null, just like a throw.
            if (geo != null && viewBoxWidth > 0)
                parsed = (geo, viewBoxWidth);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[ConnectorLivePreview] icon SVG parse failed — ghost skipped for this icon");
        }
        _iconGeometryBySvg[svg] = parsed;   // negative-cache unparseable strings too
        return parsed;
    }

    private Pen GetIconPen(string tintColorHex)
    {
        // Pens are keyed by the hex string exactly as supplied, ignoring case. For example,
        // "#ABCDEF" and "#abcdef" share one pen, while "ABCDEF" without the '#' gets its own
        // entry.
        if (_iconPenByHex.TryGetValue(tintColorHex, out var pen)) return pen;
        // A malformed hex falls back to a dark purple tint.
        var color = TryParseHex(tintColorHex, out var parsed)
            ? parsed
            : Color.FromRgb(0x13, 0x0B, 0x2A);
        // The pen width is in viewBox units and is scaled together with the geometry by the pushed
        // ScaleTransform.
        pen = BuildPen(color, LucideStrokeWidthViewBox);
        _iconPenByHex[tintColorHex] = pen;
        return pen;
    }

    // ===== LABELS =====
    // Sizing comes from the label descriptor (LiveLabelPreview.Width/Height/FontSizePt in slide
    // pt-space), scaled to DIP.
    private void DrawLabels(DrawingContext dc, double slidePtToDip)
    {
        foreach (var lb in _labels)
        {
            // Slide centre → window DIP via the SAME slide→screen→DIP chain as the polylines.
            (float Sx, float Sy)? c = _converter.PointsToScreenViaCache(lb.SlideCenter.X, lb.SlideCenter.Y)
                                      ?? _converter.PointsToScreen(lb.SlideCenter.X, lb.SlideCenter.Y);
            if (!c.HasValue) continue;
            Point cen = PointFromScreen(new WpfPoint(c.Value.Sx, c.Value.Sy));

            // Negative sizes clamp to zero, so a bad descriptor produces no box instead of an
            // inverted rect. The font size is floored at 1 DIP because FormattedText needs a
            // positive size.
            double wDip = Math.Max(0, lb.Width * slidePtToDip);
            double hDip = Math.Max(0, lb.Height * slidePtToDip);
            double fontDip = Math.Max(1, lb.FontSizePt * slidePtToDip);
            // The rect is centred on the projected centre. For example, a 40×20 pt label at 1.5
            // DIP/pt centred at (100,100) spans (70,85) to (130,115).
            var rect = new Rect(cen.X - wDip / 2, cen.Y - hDip / 2, wDip, hDip);

            // Per-label colours (hex → Brush/Pen) with the default palette as fallback.
            Brush fill = GetLabelBrush(lb.FillColorHex, DefaultLabelFillBrush);
            // The border width is converted to DIPs before the pen lookup. That means pens are
            // cached per zoom level as well as per colour.
            Pen border = GetLabelPen(lb.BorderColorHex, (lb.BorderWidthPt ?? DefaultLabelBorderWidthPt) * slidePtToDip, DefaultLabelBorderBrush);
            Brush txt = GetLabelBrush(lb.TextColorHex, DefaultLabelTextBrush);
            double cornerRadiusDip = (lb.CornerRadiusPt ?? DefaultLabelCornerRadiusPt) * slidePtToDip;

            // Skip the callout box for a zero-extent label.
            if (wDip > 0 && hDip > 0)
            {
                dc.DrawRoundedRectangle(fill, border, rect, cornerRadiusDip, cornerRadiusDip);
            }

            // Text is drawn even when the box was skipped for a zero extent. In that case textW is
            // 0, so MaxTextWidth becomes unbounded and the text is not wrapped.
            if (!string.IsNullOrEmpty(lb.Text))
            {
                // Text insets scaled to DIPs.
                double padL = (lb.TextMarginLeftPt ?? 0) * slidePtToDip;
                double padR = (lb.TextMarginRightPt ?? 0) * slidePtToDip;
                double padT = (lb.TextMarginTopPt ?? 0) * slidePtToDip;
                double padB = (lb.TextMarginBottomPt ?? 0) * slidePtToDip;
                double textX = rect.X + padL;
                double textY = rect.Y + padT;
                double textW = Math.Max(0, wDip - padL - padR);
                double textH = Math.Max(0, hDip - padT - padB);
                FormattedText ft;
                try
                {
                    ft = new FormattedText(
                        lb.Text,
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        ResolveTypeface(lb.FontName),
                        fontDip,
                        txt,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip)
                    {
                        TextAlignment = TextAlignment.Center,
                        MaxTextWidth = textW > 0 ? textW : double.PositiveInfinity,
                        Trimming = TextTrimming.CharacterEllipsis,
                    };
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug(ex, "[ConnectorLivePreview] FormattedText failed for a label ({TextChars} chars)", lb.Text?.Length ?? 0);
                    // A label whose text cannot be formatted keeps its box but loses its text. The
                    // loop moves on to the next label.
                    continue;
                }
                // Vertically centre the text block inside the inset band.
                dc.DrawText(ft, new Point(textX, textY + Math.Max(0, (textH - ft.Height) / 2)));
            }
        }
    }

    // Slide-pt→DIP scale, shared with the other preview surfaces via ConnectorPreviewPen.
    private double MeasureSlidePtToDipScale()
    {
        return ConnectorPreviewPen.MeasureSlidePtToDipScale(this, _converter);
    }

    // ===== LABEL HELPERS =====

    /// <summary>
    /// Resolves the label's font family. An empty name or a theme placeholder (leading <c>+</c>,
    /// e.g. <c>+mn-lt</c>) maps to <see cref="DefaultLabelFontFamily"/>; any other name is used as is.
    /// </summary>
    private static Typeface ResolveTypeface(string fontName)
    {
        // A leading '+' marks a theme font reference, which is not a real family name, so these
        // names use the default family.
        if (string.IsNullOrWhiteSpace(fontName) || fontName.StartsWith("+"))
            return new Typeface(DefaultLabelFontFamily);
        return new Typeface(fontName);
    }

    // Hex → cached Brush / Pen. The fallback is returned when no hex or an invalid hex is supplied.
    private Brush GetLabelBrush(string hex, Brush fallback)
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        if (_labelBrushByHex.TryGetValue(hex, out var brush)) return brush;
        // An invalid hex is not cached. The parse is retried for it on every paint, and the
        // default brush is returned.
        if (!TryParseHex(hex, out var color)) return fallback;
        brush = CreateFrozenBrush(color);
        _labelBrushByHex[hex] = brush;
        return brush;
    }

    private Pen GetLabelPen(string hex, double thicknessDip, Brush fallbackBrush)
    {
        // No per-label colour → a cached pen on the fallback brush, keyed by thickness.
        // Custom hex → built and cached keyed by hex+thickness.
        if (string.IsNullOrEmpty(hex))
        {
            // The "__default__" key cannot collide with a real colour key, because it is not a
            // valid hex and a custom hex that fails to parse never reaches the cache under its own
            // key.
            var defKey = ("__default__", thicknessDip);
            if (_labelPenByKey.TryGetValue(defKey, out var def)) return def;
            var defPen = new Pen(fallbackBrush, thicknessDip);
            defPen.Freeze();
            _labelPenByKey[defKey] = defPen;
            return defPen;
        }
        var key = (hex, thicknessDip);
        if (_labelPenByKey.TryGetValue(key, out var pen)) return pen;
        if (!TryParseHex(hex, out var color))
        {
            // A malformed custom hex shares the default pen for that thickness, so it renders
            // exactly like a label with no border colour.
            var defFallbackKey = ("__default__", thicknessDip);
            if (_labelPenByKey.TryGetValue(defFallbackKey, out var defFallback)) return defFallback;
            var defPen = new Pen(fallbackBrush, thicknessDip);
            defPen.Freeze();
            _labelPenByKey[defFallbackKey] = defPen;
            return defPen;
        }
        pen = new Pen(CreateFrozenBrush(color), thicknessDip);
        pen.Freeze();
        _labelPenByKey[key] = pen;
        return pen;
    }

    /// <summary>
    /// Decodes a `#RRGGBB` (case-insensitive, optional leading '#') into a WPF Color.
    /// Returns false on a malformed input (null, empty, wrong length, non-hex chars).
    /// </summary>
    private static bool TryParseHex(string hex, out Color color)
    {
        color = default;
        var span = hex.AsSpan();
        // The '#' is optional. For example, "#1A2B3C" and "1A2B3C" both give R=0x1A, G=0x2B,
        // B=0x3C.
        if (span.Length > 0 && span[0] == '#') span = span.Slice(1);
        if (span.Length != 6) return false;
        if (!byte.TryParse(span.Slice(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)) return false;
        if (!byte.TryParse(span.Slice(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)) return false;
        if (!byte.TryParse(span.Slice(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) return false;
        color = Color.FromRgb(r, g, b);
        return true;
    }

    // ===== POLYLINE BINDING =====

    private ConnectorPreviewStyle GetPreviewStyleAt(int polyIndex)
    {
        // A styles list shorter than the polylines is allowed. Indices past its end use the
        // fallback style.
        if (_polylineStyles == null || polyIndex >= _polylineStyles.Count) return null;
        return _polylineStyles[polyIndex];
    }

    /// <summary>
    /// Resolves the per-polyline Pen + spec at the current slide-pt→dip scale via
    /// <see cref="ConnectorPreviewPenResolver"/>. Pens are cached by their identity, so identically-keyed
    /// pens are shared across polylines.
    /// </summary>
    private (Pen Pen, ConnectorPreviewPenSpec Spec) GetPenForPolyline(int polyIndex, double slidePtToDip)
    {
        var spec = ConnectorPreviewPenResolver.Resolve(GetPreviewStyleAt(polyIndex), _fallback, slidePtToDip);
        var color = Color.FromArgb(spec.Stroke.A, spec.Stroke.R, spec.Stroke.G, spec.Stroke.B);

        var key = spec.PenIdentity;
        if (_penByKey.TryGetValue(key, out var pen)) return (pen, spec);

        pen = ConnectorPreviewPen.Build(color, spec.StrokeWidthDip, spec.Dash);
        _penByKey[key] = pen;
        return (pen, spec);
    }

    /// <summary>
    /// Pins the overlay over the current content.
    /// <para>
    /// TARGET CHAIN:
    ///   (1) The <see cref="ClampRegionSource"/> rect when it is pinnable.
    ///   (2) Otherwise the projected bbox of polylines ∪ labels ∪ icons, padded by
    ///       <see cref="ContentBoxPaddingPx"/>; with no projectable content the window is left as is.
    /// PLACEMENT MEMO (<see cref="_lastPlacedRect"/>): a pinnable viewport equal to the last applied
    /// rect skips the placement; otherwise <see cref="OverlayPlacementDecision"/> decides whether to apply.
    /// </para>
    /// </summary>
    private void PositionOverContent(IReadOnlyList<IReadOnlyList<PointF>> polylines, IReadOnlyList<LiveLabelPreview> labels, IReadOnlyList<LiveIconPreview> icons)
    {
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no HWND to move, so placement is skipped and the
        // off-screen 1×1 startup geometry stays in effect.
        if (hwnd == nint.Zero) return;

        var viewportRect = TryGetViewportRect(out bool sourceThrew);
        // The memo only short-circuits when the viewport is pinnable and equal to the last applied
        // rect. A content-box placement is never skipped here, because the content can move while
        // the viewport stays the same.
        if (viewportRect is { } vp && OverlayPlacementDecision.IsPinnable(vp) &&
            vp == _lastPlacedRect) return;

        var contentRect = new ShapeBoundsCache.ScreenRect(0, 0, 0, 0);
        // The content bbox is projected only when the viewport cannot be used. Otherwise
        // contentRect stays at the zero rect and is passed to Decide unused, so a pinned placement
        // does not pay for converting every vertex.
        bool needContentRect = !(viewportRect is { } pinned && OverlayPlacementDecision.IsPinnable(pinned));
        if (needContentRect)
        {
            var detected = TryProjectContentBBox(polylines, labels, icons);
            // With no viewport and no projectable content there is nothing to place against. The
            // window keeps its current position and size rather than collapsing.
            if (detected is not { } detectedContent) return;   // nothing to track
            contentRect = detectedContent;
        }

        var decide = OverlayPlacementDecision.Decide(viewportRect, contentRect, ContentBoxPaddingPx, _lastPlacedRect,
            "ConnectorLivePreview", sourceThrew);
        if (!decide.ShouldApply) return;

        var appliedPixels = DpiStablePlacement.Apply(
            hwnd, nint.Zero,
            decide.Target.Left, decide.Target.Top,
            decide.Target.Right - decide.Target.Left, decide.Target.Bottom - decide.Target.Top,
            SWP_NOZORDER | SWP_NOACTIVATE);
        // The memo records the pixels DpiStablePlacement actually applied, as merged by
        // NextAppliedRect, not the requested target. The next equality check therefore compares
        // against what the window really got.
        _lastPlacedRect = OverlayPlacementDecision.NextAppliedRect(decide, appliedPixels, _lastPlacedRect);
    }

    /// <summary>
    /// Reads the targeted content viewport (physical px) from <see cref="ClampRegionSource"/>.
    /// A null delegate yields null without flagging a throw; a throwing source yields null with
    /// <paramref name="sourceThrew"/> set and a throttled warning.
    /// </summary>
    private ShapeBoundsCache.ScreenRect? TryGetViewportRect(out bool sourceThrew)
    {
        sourceThrew = false;
        try { return ClampRegionSource?.Invoke(); }
        catch (Exception ex)
        {
            // The failure can persist (e.g. while the target window is minimised) and placement
            // passes can fire every few ms, so the warning is throttled.
            sourceThrew = true;
            long now = Environment.TickCount64;
            // TickCount64 is monotonic and does not wrap in practice. With a 5000 ms interval, a
            // source that throws on every move logs at most one warning per 5 s. The first throw
            // always logs because the stored time starts at 0.
            if (now - _lastViewportProbeWarnMs >= ViewportProbeWarnIntervalMs)
            {
                _lastViewportProbeWarnMs = now;
                Log.Warning(ex, "[ConnectorLivePreview] viewport source threw; placing by content box until it recovers");
            }
            return null;
        }
    }

    /// <summary>
    /// Projects the polyline vertices, label centres and icon slide-rects to screen pixels and returns
    /// their union bbox. Returns null when nothing could be converted.
    /// </summary>
    private ShapeBoundsCache.ScreenRect? TryProjectContentBBox(IReadOnlyList<IReadOnlyList<PointF>> polylines,
                                        IReadOnlyList<LiveLabelPreview> labels,
                                        IReadOnlyList<LiveIconPreview> icons)
    {
        // The sentinels are never returned as a rect. The any flag guards the return, because a
        // min/max pair is only meaningful after at least one point was folded in.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        bool any = false;

        foreach (var poly in polylines)
        {
            foreach (var pt in poly)
            {
                (float Sx, float Sy)? s = _converter.PointsToScreenViaCache(pt.X, pt.Y)
                                          ?? _converter.PointsToScreen(pt.X, pt.Y);
                if (!s.HasValue) continue;
                int x = (int)Math.Round(s.Value.Sx), y = (int)Math.Round(s.Value.Sy);
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
                any = true;
            }
        }

        foreach (var lab in labels)
        {
            (float Sx, float Sy)? lc = _converter.PointsToScreenViaCache(lab.SlideCenter.X, lab.SlideCenter.Y)
                                       ?? _converter.PointsToScreen(lab.SlideCenter.X, lab.SlideCenter.Y);
            if (!lc.HasValue) continue;
            int x = (int)Math.Round(lc.Value.Sx), y = (int)Math.Round(lc.Value.Sy);
            // One screen point per label centre; the label extent is covered by the placement padding.
            if (x < minX) minX = x;
            if (y < minY) minY = y;
            if (x > maxX) maxX = x;
            if (y > maxY) maxY = y;
            any = true;
        }

        // Icons: union the projected slide-rect corners.
        foreach (var ico in icons)
        {
            (float Sx, float Sy)? tl = _converter.PointsToScreenViaCache(ico.SlideBounds.Left, ico.SlideBounds.Top)
                                       ?? _converter.PointsToScreen(ico.SlideBounds.Left, ico.SlideBounds.Top);
            (float Sx, float Sy)? br = _converter.PointsToScreenViaCache(ico.SlideBounds.Right, ico.SlideBounds.Bottom)
                                       ?? _converter.PointsToScreen(ico.SlideBounds.Right, ico.SlideBounds.Bottom);
            if (!tl.HasValue || !br.HasValue) continue;
            int lx = (int)Math.Round(tl.Value.Sx), ty = (int)Math.Round(tl.Value.Sy);
            int rx = (int)Math.Round(br.Value.Sx), by = (int)Math.Round(br.Value.Sy);
            // Corners are normalised with Min/Max, so an icon rect that projects flipped still
            // widens the box correctly.
            int left = Math.Min(lx, rx), top = Math.Min(ty, by);
            int right = Math.Max(lx, rx), bottom = Math.Max(ty, by);
            if (left < minX) minX = left;
            if (top < minY) minY = top;
            if (right > maxX) maxX = right;
            if (bottom > maxY) maxY = bottom;
            any = true;
        }

        if (!any) return null;
        return new ShapeBoundsCache.ScreenRect(minX, minY, maxX, maxY);
    }

    // ===== STATICS =====

    private static Pen BuildPen(Color color, float strokeWidth)
    {
        return ConnectorPreviewPen.Build(color, strokeWidth, ConnectorDashStyle.Solid);
    }

    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
