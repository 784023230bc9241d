using OfficeApi   = NetOffice.OfficeApi;
using Enums       = NetOffice.OfficeApi.Enums;
using PowerPointEnums = NetOffice.PowerPointApi.Enums;

namespace OfficePlatform.Implementation.NetOffice.Shape
{
    /// <summary>
    /// Seam over the read-only COM properties of a <c>Shape</c> — fill, line, and text frame groups —
    /// that the shape-dump tool reads to serialize a shape.
    /// <para>
    /// Every member is scoped to exactly one property with a fixed MSO-enum or primitive return type,
    /// so the only production implementation that ever touches the COM object directly lives in
    /// <c>PowerPointClientSource/ShapePropertyReader.cs</c> and stays trivially auditable against
    /// the MSDN <c>Shape</c> reference — no chained property access can hide inside this interface.
    /// </para>
    /// </summary>
    internal interface IShapePropertyReader
    {
        // ── Fill ────────────────────────────────────────────────────────────

        OfficeApi.Enums.MsoTriState FillVisible             { get; }
        /// <summary>
        /// Gradient stops and angle describe a gradient fill, so they carry meaning only when
        /// FillType reports a gradient.
        /// </summary>
        OfficeApi.Enums.MsoFillType   FillType                { get; }
        /// <summary>
        /// Colour reads are OLE BGR integers and are decoded through OleColorConverter. They are
        /// not RGB despite the property names.
        /// </summary>
        int                         FillForeColorRGB          { get; }
        /// <summary>
        /// Transparency reads use the 0.0 to 1.0 scale, where 0 is opaque, as expected by
        /// TransparencyToAlpha.
        /// </summary>
        float                       FillTransparency          { get; }
        int                         GradientStop1RGB          { get; }
        int                         GradientStop2RGB          { get; }
        OfficeApi.Enums.MsoGradientStyle GradientStyle        { get; }
        float                       GradientAngle             { get; }

        // ── Line ────────────────────────────────────────────────────────────

        OfficeApi.Enums.MsoTriState LineVisible   { get; }
        /// <summary>
        /// The line weight is in points, the same unit as the shape geometry.
        /// </summary>
        float                     LineWeight    { get; }
        int                       LineForeColorRGB { get; }
        OfficeApi.Enums.MsoLineDashStyle LineDashStyle { get; }
        float                     LineTransparency { get; }

        // ── Text ────────────────────────────────────────────────────────────

        /// <summary>
        /// Raw read of <c>Shape.TextFrame2.TextRange.Text</c>. The handler drops this value when
        /// <see cref="HasTextFrame"/> is false, mirroring the existing non-fatal soft-skip rather
        /// than letting the read raise.
        /// </summary>
        string                         TextContent           { get; }
        /// <summary>
        /// Font reads are only meaningful when HasTextFrame is true, just like TextContent.
        /// </summary>
        string                         TextFontName          { get; }
        float                          TextFontSize          { get; }
        /// <summary>
        /// Bold, italic, underline and strikethrough are tri-states, so a mixed-format run may
        /// report a value that is neither true nor false.
        /// </summary>
        OfficeApi.Enums.MsoTriState    TextFontBold          { get; }
        OfficeApi.Enums.MsoTriState    TextFontItalic        { get; }
        OfficeApi.Enums.MsoTriState    TextFontUnderline     { get; }
        OfficeApi.Enums.MsoTriState    TextFontStrikethrough { get; }
        /// <summary>
        /// The text colour is also an OLE BGR integer.
        /// </summary>
        int                            TextFontColorRGB      { get; }
        PowerPointEnums.PpParagraphAlignment TextParagraphAlignment { get; }
        /// <summary>
        /// The margins are in points and are read separately from the shape bounds.
        /// </summary>
        float                          TextMarginLeft        { get; }
        float                          TextMarginTop         { get; }
        float                          TextMarginRight       { get; }
        float                          TextMarginBottom      { get; }
        PowerPointEnums.PpAutoSize     TextAutoSize          { get; }
        OfficeApi.Enums.MsoTextOrientation TextOrientation      { get; }
        OfficeApi.Enums.MsoVerticalAnchor TextVerticalAnchor  { get; }

        // ── Identity / misc ────────────────────────────────────────────────

        bool IsPlaceholder { get; }

        /// <summary>
        /// Raw <c>Shape.Type</c> integer value — deliberately distinct from <c>AutoShapeType</c>,
        /// which throws for shapes that are not autoshapes. Read first and cheaply to gate the
        /// <see cref="NativeAutoShapeType"/> read below.
        /// </summary>
        int? NativeShapeType { get; }

        /// <summary>
        /// Raw <c>Shape.AutoShapeType</c> value. Only meaningful when <see cref="NativeShapeType"/>
        /// is <c>msoAutoShape</c> (<c>1</c>) — <c>AutoShapeType</c> raises for non-autoshape shapes,
        /// so the handler gates this read on the prior <c>NativeShapeType</c> value.
        /// </summary>
        int? NativeAutoShapeType { get; }

        /// <summary>
        /// Enumerates <c>Shape.Tags</c> (<c>Tags.Count</c> + <c>Tags.Key(i)</c> /
        /// <c>Tags.Value(i)</c>) and returns the full key/value collection in one call, rather than
        /// probing each well-known tag key individually via the indexer (which raises for a missing
        /// key). Returns an empty dictionary when the shape has no tags — not <c>null</c>.
        /// </summary>
        System.Collections.Generic.IReadOnlyDictionary<string, string> ReadTags();

        /// <summary>
        /// Reads every vertex of a shape's freeform path in one call, returning
        /// <c>(X, Y)</c> pairs in document order. The handler — not this interface —
        /// decides whether a shape even is a freeform and interprets these coordinates
        /// relative to <c>Shape.Left</c>/<c>Shape.Top</c>, because PowerPoint reports
        /// vertex coordinates in absolute slide space (not bounding-box-relative), and
        /// the interface deliberately exposes raw enumeration rather than pre-normalized
        /// results so a future round-trip verification can diff absolutes.
        /// <para>
        /// Returns an empty list when the shape exposes no polyline nodes at all —
        /// <c>Nodes.Item(1)</c> is a live COM member and raises a plain
        /// <c>System.Runtime.InteropServices.COMException</c> for any shape with
        /// no nodes to read (observed empirically on an <c>msoShapeTypeTextBox</c>),
        /// which the implementation treats as an empty result rather than an error.
        /// </para>
        /// </summary>
        System.Collections.Generic.IReadOnlyList<(float X, float Y)> ReadPolylinePoints();

        // ── Shadow ──────────────────────────────────────────────────────────

        OfficeApi.Enums.MsoTriState ShadowVisible { get; }
        /// <summary>
        /// The shadow colour, offset, blur and transparency only describe a visible shadow when
        /// ShadowVisible is true.
        /// </summary>
        int                         ShadowForeColorRGB { get; }
        float                       ShadowOffsetX { get; }
        float                       ShadowOffsetY { get; }
        float                       ShadowBlur    { get; }
        float                       ShadowTransparency { get; }

        // ── Glow ────────────────────────────────────────────────────────────

        float GlowRadius        { get; }
        /// <summary>
        /// Glow transparency uses the same 0 to 1 scale as fill transparency.
        /// </summary>
        float GlowTransparency  { get; }
        int   GlowColorRGB      { get; }

        // ── Soft edge ───────────────────────────────────────────────────────

        float SoftEdgeRadius { get; }

        // ── Text bounds ─────────────────────────────────────────────────────

        float TextBoundWidth  { get; }
        float TextBoundHeight { get; }
        /// <summary>
        /// This flag gates every text read above, so the handler reads it before TextContent or any
        /// font property.
        /// </summary>
        bool HasTextFrame { get; }
    }
}
