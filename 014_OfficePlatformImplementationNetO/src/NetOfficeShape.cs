/*
 * Wraps one NetOffice PowerPoint shape behind the platform's IShape contract. The constructor
 * builds the per-shape helpers: a geometry accessor, an identity source for the name and tags, and
 * one COM property source that the writer also uses. The Apply methods hand contract specs to the
 * writer. The Read methods read native values and turn Office enums back into contract enums
 * through small switch helpers. Each helper falls back to a default for any value it does not
 * list. Metadata is kept as a string tag under one fixed key.
 */
using System;
using System.Collections.Generic;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi.Enums;
using OfficePlatform.Contracts;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice.Shape;
using OfficePlatform.Implementation.NetOffice.Slide;

namespace OfficePlatform.Implementation.NetOffice
{
    /// <summary>
    /// The IShape over one native shape: geometry goes through ShapeGeometryAccessor, writes
    /// through ShapePropertyWriter, and reads turn the live properties back into contract specs.
    /// Nothing is cached, so every read sees the shape as it is now.
    /// </summary>
    public sealed class NetOfficeShape : IShape
    {
        /// <summary>Tag under which MetadataTag is stored on the shape.</summary>
        private const string MetadataTagKey = "OP_METADATA";

        private readonly ShapeGeometryAccessor _geometry;
        private readonly IShapeIdentitySource _identity;
        private readonly IShapePropertySource _properties;
        private readonly ShapePropertyWriter _writer;
        /// <summary>The slide's snapshot store, shared with its render cycle; null for a shape wrapped on its own.</summary>
        private readonly SlideSnapshotStore _snapshots;

        public global::NetOffice.PowerPointApi.Shape NativeShape { get; }

        internal NetOfficeShape(global::NetOffice.PowerPointApi.Shape shape) : this(shape, null)
        {
        }

        internal NetOfficeShape(global::NetOffice.PowerPointApi.Shape shape, SlideSnapshotStore snapshots)
        {
            NativeShape = shape ?? throw new ArgumentNullException(nameof(shape));
            _geometry = new ShapeGeometryAccessor(shape);
            _identity = new ComShapeIdentitySource(shape);
            // One property source instance serves both the Read methods and the writer, so a value
            // written through an Apply method is read back from the same object.
            var properties = new ComShapePropertySource(shape);
            _properties = properties;
            _writer = new ShapePropertyWriter(properties);
            _snapshots = snapshots;
        }

        /// <summary>
        /// The name is read from the identity source on each access, not stored.
        /// </summary>
        public string Name => _identity.Name;

        /// <summary>Setting null removes the tag.</summary>
        public string MetadataTag
        {
            get => _identity.ReadTag(MetadataTagKey);
            set
            {
                // A non-null value always goes through AddTag. Null looks for an existing tag
                // first, so DeleteTag is only called when a tag is there.
                if (value != null) _identity.AddTag(MetadataTagKey, value);
                else if (_identity.ReadTag(MetadataTagKey) != null) _identity.DeleteTag(MetadataTagKey);
            }
        }

        /// <summary>
        /// Never null here: the native type enum is returned as its integer value.
        /// </summary>
        public int? NativeShapeType => (int)NativeShape.Type;

        /// <summary>Only auto shapes have an auto-shape type.</summary>
        public int? NativeAutoShapeType =>
            NativeShape.Type == MsoShapeType.msoAutoShape ? (int)NativeShape.AutoShapeType : null;

        public ShapeGeometry ReadGeometry() => _geometry.Read();
        public void SetPosition(float left, float top) => _geometry.SetPosition(left, top);
        public void SetSize(float width, float height) => _geometry.SetSize(width, height);
        /// <summary>
        /// The index is passed to the accessor as given, still one-based.
        /// </summary>
        public void SetAdjustment(int oneBasedIndex, float value) => _geometry.SetAdjustment(oneBasedIndex, value);

        public void ApplyFill(FillSpec spec) => _writer.ApplyFill(spec);
        public void ApplyLine(LineSpec spec) => _writer.ApplyLine(spec);
        public void ApplyText(TextSpec spec) => _writer.ApplyText(spec);
        public void ApplyEffects(EffectsSpec spec) => _writer.ApplyEffects(spec);

        /// <summary>
        /// A zero transparency reads back as none given, so a spec written without one compares
        /// equal.
        /// </summary>
        public FillSpec ReadFill()
        {
            var fill = NativeShape.Fill;
            // An invisible fill returns before any colour or transparency is read.
            if (fill.Visible == MsoTriState.msoFalse) return FillSpec.None();
            // For example, a transparency of 0 becomes null and 0.25 stays 0.25.
            float? transparency = _properties.FillTransparency == 0f ? null : _properties.FillTransparency;
            var fore = OfficeColor.FromOleColor(_properties.FillForeColorRGB);
            // Only gradient fills keep their gradient. Every other visible fill type reads as a
            // solid fill in the fore colour.
            if (fill.Type == MsoFillType.msoFillGradient)
            {
                // The fore colour is the gradient's first colour and the back colour its second.
                var gradient = new GradientSpec(fore, OfficeColor.FromOleColor(_properties.FillBackColorRGB), ToDirection(fill.GradientStyle));
                return new FillSpec(FillType.Gradient, null, gradient, transparency);
            }
            return new FillSpec(FillType.Solid, fore, null, transparency);
        }

        /// <summary>A hidden line reads as LineSpec.Invisible.</summary>
        public LineSpec ReadLine()
        {
            // Only msoFalse counts as hidden. Any other tri-state value reads the full line
            // properties.
            if (_properties.LineVisible == MsoTriState.msoFalse) return LineSpec.Invisible;
            return new LineSpec(
                OfficeColor.FromOleColor(_properties.LineForeColorRGB),
                _properties.LineWeight,
                ToDashStyle(_properties.LineDashStyle),
                ToArrow(_properties.LineBeginArrowheadStyle),
                ToArrow(_properties.LineEndArrowheadStyle));
        }

        public TextSpec ReadText()
        {
            // Returns null rather than an empty spec when HasTextFrame is anything but msoTrue.
            if (NativeShape.HasTextFrame != MsoTriState.msoTrue) return null;
            // Each style flag is true only for msoTrue, so mixed formatting across the text reads
            // as false.
            var font = new FontSpec(
                _properties.TextFontName,
                _properties.TextFontSize,
                OfficeColor.FromOleColor(_properties.TextFontColorRGB),
                _properties.TextFontBold == MsoTriState.msoTrue,
                _properties.TextFontItalic == MsoTriState.msoTrue,
                _properties.TextFontUnderline == MsoTriState.msoTrue,
                _properties.TextFontStrikethrough == MsoTriState.msoTrue);
            // Only ShapeToFitText survives the round trip. Every other auto-size mode reads as
            // None.
            return new TextSpec(
                _properties.TextFrameText,
                font,
                ToAlignment(_properties.TextParagraphAlignment),
                ToOrientation(_properties.TextOrientation),
                _properties.TextAutoSize == PpAutoSize.ppAutoSizeShapeToFitText ? TextAutoSize.ShapeToFitText : TextAutoSize.None,
                ToAnchor(_properties.TextVerticalAnchor),
                new TextMargins(_properties.TextMarginLeft, _properties.TextMarginTop, _properties.TextMarginRight, _properties.TextMarginBottom),
                _properties.TextWordWrap == MsoTriState.msoTrue);
        }

        /// <summary>
        /// The shadow's offset is turned back into distance and angle; a glow or soft edge of
        /// radius 0 reads as off.
        /// </summary>
        public EffectsSpec ReadEffects()
        {
            var shadow = ShadowSpec.None;
            if (_properties.ShadowVisible == MsoTriState.msoTrue)
            {
                // Doubles are used for the Sqrt and Atan2 math before the results are cast back to
                // float.
                double x = _properties.ShadowOffsetX, y = _properties.ShadowOffsetY;
                // Distance is the length of the offset vector and angle its direction in degrees.
                // For example, an offset of (3, 4) gives distance 5 and angle about 53.13. Opacity
                // is 1 minus transparency, so 0.4 transparency reads as 0.6.
                shadow = new ShadowSpec(
                    true,
                    OfficeColor.FromOleColor(_properties.ShadowForeColorRGB),
                    _properties.ShadowBlur,
                    (float)Math.Sqrt(x * x + y * y),
                    (float)(Math.Atan2(y, x) * 180.0 / Math.PI),
                    1f - _properties.ShadowTransparency);
            }
            // Any radius of zero or below reads as no glow, whatever colour or transparency is
            // set.
            var glow = _properties.GlowRadius > 0f
                ? new GlowSpec(true, OfficeColor.FromOleColor(_properties.GlowColorRGB), _properties.GlowRadius, 1f - _properties.GlowTransparency)
                : GlowSpec.None;
            var softEdge = _properties.SoftEdgeRadius > 0f ? new SoftEdgeSpec(true, _properties.SoftEdgeRadius) : SoftEdgeSpec.None;
            return new EffectsSpec(shadow, glow, softEdge);
        }

        /// <summary>
        /// The path's vertices in slide coordinates for lines and freeforms; empty for any other
        /// shape.
        /// </summary>
        public IReadOnlyList<(float X, float Y)> ReadPolylinePoints()
        {
            var points = new List<(float X, float Y)>();
            // Other shape types get an empty list, never null.
            if (NativeShape.Type != MsoShapeType.msoFreeform && NativeShape.Type != MsoShapeType.msoLine) return points;
            // The loop uses the array's own bounds, so it works whether Vertices is zero- or
            // one-based. Each row is one vertex, with X in the first column and Y in the next.
            var vertices = (float[,])NativeShape.Vertices;
            for (var i = vertices.GetLowerBound(0); i <= vertices.GetUpperBound(0); i++)
                points.Add((vertices[i, vertices.GetLowerBound(1)], vertices[i, vertices.GetLowerBound(1) + 1]));
            return points;
        }

        private static GradientDirection ToDirection(MsoGradientStyle style) => style switch
        {
            MsoGradientStyle.msoGradientVertical => GradientDirection.Vertical,
            MsoGradientStyle.msoGradientDiagonalUp => GradientDirection.Diagonal,
            MsoGradientStyle.msoGradientDiagonalDown => GradientDirection.Radial,
            MsoGradientStyle.msoGradientFromCenter => GradientDirection.FromCenter,
            _ => GradientDirection.Horizontal
        };

        /// <summary>
        /// Any dash style not listed reads as Solid.
        /// </summary>
        private static DashStyle ToDashStyle(MsoLineDashStyle style) => style switch
        {
            MsoLineDashStyle.msoLineDash => DashStyle.Dash,
            MsoLineDashStyle.msoLineRoundDot => DashStyle.Dot,
            MsoLineDashStyle.msoLineDashDot => DashStyle.DashDot,
            MsoLineDashStyle.msoLineDashDotDot => DashStyle.DashDotDot,
            _ => DashStyle.Solid
        };

        /// <summary>
        /// Any arrowhead style not listed, including none, reads as ArrowSpec.None.
        /// </summary>
        private static ArrowSpec ToArrow(MsoArrowheadStyle style) => style switch
        {
            MsoArrowheadStyle.msoArrowheadTriangle => new ArrowSpec(ArrowStyle.Triangle),
            MsoArrowheadStyle.msoArrowheadStealth => new ArrowSpec(ArrowStyle.Stealth),
            MsoArrowheadStyle.msoArrowheadOpen => new ArrowSpec(ArrowStyle.Open),
            MsoArrowheadStyle.msoArrowheadOval => new ArrowSpec(ArrowStyle.Oval),
            MsoArrowheadStyle.msoArrowheadDiamond => new ArrowSpec(ArrowStyle.Diamond),
            _ => ArrowSpec.None
        };

        /// <summary>
        /// Any alignment not listed, including mixed, reads as Left.
        /// </summary>
        private static TextAlignment ToAlignment(PpParagraphAlignment alignment) => alignment switch
        {
            PpParagraphAlignment.ppAlignCenter => TextAlignment.Center,
            PpParagraphAlignment.ppAlignRight => TextAlignment.Right,
            PpParagraphAlignment.ppAlignJustify => TextAlignment.Justify,
            _ => TextAlignment.Left
        };

        /// <summary>
        /// Any orientation not listed reads as Horizontal.
        /// </summary>
        private static TextOrientation ToOrientation(MsoTextOrientation orientation) => orientation switch
        {
            MsoTextOrientation.msoTextOrientationVertical => TextOrientation.Vertical,
            MsoTextOrientation.msoTextOrientationUpward => TextOrientation.Vertical90,
            MsoTextOrientation.msoTextOrientationDownward => TextOrientation.Vertical270,
            _ => TextOrientation.Horizontal
        };

        /// <summary>
        /// Any anchor not listed reads as Top.
        /// </summary>
        private static VerticalAnchor ToAnchor(MsoVerticalAnchor anchor) => anchor switch
        {
            MsoVerticalAnchor.msoAnchorMiddle => VerticalAnchor.Middle,
            MsoVerticalAnchor.msoAnchorBottom => VerticalAnchor.Bottom,
            _ => VerticalAnchor.Top
        };
    }
}
