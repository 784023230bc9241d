using System;
using OpContracts = OfficePlatform.Contracts;

namespace OfficePlatform.Implementation.NetOffice.Helpers
{
    /// <summary>
    /// Converts between the BGR format that COM uses for all color properties (value = B &lt;&lt; 16 | G &lt;&lt; 8 | R)
    /// and the RGBA readable structure <see cref="OpContracts.ValueObjects.OfficeColor"/>.
    /// </summary>
    public static class OleColorConverter
    {
        // ── OfficeColor ↔ OLE int ──────────────────────────────────────────

        /// <summary>
        /// Converts an OfficeColor to the OLE BGR integer expected by PowerPoint COM properties.
        /// Alpha is always discarded because OLE ints carry no transparency channel directly.
        /// </summary>
        public static int ToOleColor(OpContracts.ValueObjects.OfficeColor color)
        {
            return color.ToOleColor();
        }

        /// <summary>
        /// Converts an OLE BGR integer back to an OfficeColor with alpha = 255 (fully opaque).
        /// Use <see cref="FromOleColorWithTransparency"/> if transparency matters.
        /// </summary>
        public static OpContracts.ValueObjects.OfficeColor FromOleColor(int oleColor)
        {
            return OpContracts.ValueObjects.OfficeColor.FromOleColor(oleColor);
        }

        // ── Transparency conversion ────────────────────────────────────────

        /// <summary>
        /// Converts a 0.0–1.0 transparency value to an 8-bit alpha channel (0–255).
        /// 0.0 transparency → alpha 255 (opaque). 1.0 transparency → alpha 0 (invisible).
        /// NaN transparency resolves to alpha 255 (opaque).
        /// </summary>
        public static byte TransparencyToAlpha(float transparency)
        {
            // NaN is checked first because Math.Min and Math.Max would let NaN through, and the
            // cast to byte would then be meaningless.
            if (float.IsNaN(transparency)) return 255;
            // Out-of-range inputs are clamped, so -0.3 becomes 0 (alpha 255) and 1.7 becomes 1
            // (alpha 0).
            transparency = Math.Max(0f, Math.Min(1f, transparency));
            // The result is rounded rather than truncated. A transparency of 0.5 gives 127.5,
            // which Math.Round takes to banker's-rounded 128.
            return (byte)Math.Round((1f - transparency) * 255f);
        }

        /// <summary>
        /// Converts an 8-bit alpha channel (0–255) to a 0.0–1.0 transparency value.
        /// Alpha 255 → transparency 0.0 (opaque). Alpha 0 → transparency 1.0 (invisible).
        /// </summary>
        public static float AlphaToTransparency(byte alpha)
        {
            // This is not an exact inverse of TransparencyToAlpha: alpha 128 gives about 0.498,
            // not 0.5.
            return 1f - (alpha / 255f);
        }

        /// <summary>
        /// Constructs an OfficeColor from an OLE integer and a separate transparency value,
        /// combining colour identity with alpha channel in one operation.
        /// </summary>
        /// <param name="oleColor">OLE BGR integer from a COM property</param>
        /// <param name="transparency">0.0–1.0 transparency (0 = opaque, 1 = invisible)</param>
        public static OpContracts.ValueObjects.OfficeColor FromOleColorWithTransparency(int oleColor, float transparency)
        {
            // The colour is decoded as opaque first, and then only its alpha is replaced, so R, G
            // and B come straight from the OLE value.
            var baseColor = FromOleColor(oleColor);
            byte alpha = TransparencyToAlpha(transparency);
            return new OpContracts.ValueObjects.OfficeColor(baseColor.R, baseColor.G, baseColor.B, alpha);
        }
    }
}
