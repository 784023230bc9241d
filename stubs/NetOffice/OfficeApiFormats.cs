// Stand-in for NetOffice/PowerPoint: a shape's fill, line, shadow, glow and soft-edge formats and
// TextFrame2, each holding its values in memory.
using NetOffice.OfficeApi.Enums;

namespace NetOffice.OfficeApi
{
    public class ColorFormat : COMObject
    {
        internal ColorFormat(int rgb) { RGB = rgb; }
        /// <summary>OLE colour: red in the low byte.</summary>
        public int RGB { get; set; }
    }

    public class FillFormat : COMObject
    {
        internal FillFormat(bool visible, int rgb)
        {
            Visible = visible ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            ForeColor = new ColorFormat(rgb);
        }

        public MsoTriState Visible { get; set; }
        public MsoFillType Type { get; private set; } = MsoFillType.msoFillSolid;
        public MsoGradientStyle GradientStyle { get; private set; }
        public int GradientVariant { get; private set; }
        public ColorFormat ForeColor { get; }
        public ColorFormat BackColor { get; } = new ColorFormat(0xFFFFFF);
        public float Transparency { get; set; }

        public void Solid()
        {
            Type = MsoFillType.msoFillSolid;
            Visible = MsoTriState.msoTrue;
        }

        public void TwoColorGradient(MsoGradientStyle style, int variant)
        {
            Type = MsoFillType.msoFillGradient;
            GradientStyle = style;
            GradientVariant = variant;
            Visible = MsoTriState.msoTrue;
        }
    }

    public class LineFormat : COMObject
    {
        internal LineFormat(bool visible, int rgb)
        {
            Visible = visible ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            ForeColor = new ColorFormat(rgb);
        }

        public MsoTriState Visible { get; set; }
        public float Weight { get; set; } = 0.75f;
        public ColorFormat ForeColor { get; }
        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;
        public float Transparency { get; set; }
        public MsoArrowheadStyle BeginArrowheadStyle { get; set; } = MsoArrowheadStyle.msoArrowheadNone;
        public MsoArrowheadStyle EndArrowheadStyle { get; set; } = MsoArrowheadStyle.msoArrowheadNone;
        public MsoArrowheadLength BeginArrowheadLength { get; set; } = MsoArrowheadLength.msoArrowheadLengthMedium;
        public MsoArrowheadLength EndArrowheadLength { get; set; } = MsoArrowheadLength.msoArrowheadLengthMedium;
        public MsoArrowheadWidth BeginArrowheadWidth { get; set; } = MsoArrowheadWidth.msoArrowheadWidthMedium;
        public MsoArrowheadWidth EndArrowheadWidth { get; set; } = MsoArrowheadWidth.msoArrowheadWidthMedium;
    }

    public class ShadowFormat : COMObject
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoFalse;
        public MsoShadowType Type { get; set; }
        public ColorFormat ForeColor { get; } = new ColorFormat(0);
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        public float Blur { get; set; }
        public float Transparency { get; set; }
    }

    public class GlowFormat : COMObject
    {
        public float Radius { get; set; }
        public float Transparency { get; set; }
        public ColorFormat Color { get; } = new ColorFormat(0);
    }

    public class SoftEdgeFormat : COMObject
    {
        public float Radius { get; set; }
    }

    public class TextFrame2 : COMObject
    {
        public TextRange2 TextRange { get; } = new TextRange2();
    }

    /// <summary>
    /// This TextRange2 holds only a Font, and Font2 only Strikethrough; Office's TextRange2 also
    /// carries the text, and Font2 bold, size, name and more, none of which this stub can read or
    /// set.
    /// </summary>
    public class TextRange2 : COMObject
    {
        public Font2 Font { get; } = new Font2();
    }

    public class Font2 : COMObject
    {
        public MsoTriState Strikethrough { get; set; } = MsoTriState.msoFalse;
    }
}
