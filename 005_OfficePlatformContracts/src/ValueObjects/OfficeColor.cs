/*
 * Immutable RGBA color stored as a struct, with conversions to and from the packed OLE integer and
 * System.Drawing.Color, and value equality over all four channels.
 */
using System;
using System.Drawing;

namespace OfficePlatform.Contracts.ValueObjects
{
    public readonly struct OfficeColor : IEquatable<OfficeColor>
    {
        /// <summary>
        /// All four channels are zero, which is also what default(OfficeColor) holds, so an
        /// uninitialized color equals Empty and reports IsEmpty.
        /// </summary>
        public static readonly OfficeColor Empty = new OfficeColor(0, 0, 0, 0);

        /// <summary>
        /// Alpha defaults to 255, so new OfficeColor(0, 0, 0) is opaque black and is not Empty.
        /// </summary>
        public OfficeColor(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        /// <summary>
        /// Takes alpha first, whereas the constructor takes it last.
        /// </summary>
        public static OfficeColor FromArgb(byte a, byte r, byte g, byte b)
        {
            return new OfficeColor(r, g, b, a);
        }

        /// <summary>
        /// Red is read from the lowest byte, green from the next and blue from the third; higher
        /// bits are ignored and alpha is set to 255. For example, 0x563412 gives R 0x12, G 0x34 and
        /// B 0x56.
        /// </summary>
        public static OfficeColor FromOleColor(int oleColor)
        {
            byte r = (byte)(oleColor & 0xFF);
            byte g = (byte)((oleColor >> 8) & 0xFF);
            byte b = (byte)((oleColor >> 16) & 0xFF);
            return new OfficeColor(r, g, b);
        }

        public int ToOleColor()
        {
            // Packs the channels back in the same byte order and drops alpha, so a round trip
            // through the OLE form always comes back with alpha 255.
            return R | (G << 8) | (B << 16);
        }

        public Color ToSystemColor()
        {
            return Color.FromArgb(A, R, G, B);
        }

        public bool Equals(OfficeColor other) =>
            R == other.R && G == other.G && B == other.B && A == other.A;

        public override bool Equals(object obj) =>
            obj is OfficeColor other && Equals(other);

        public override int GetHashCode() => unchecked(
            (((17 * 31 + R.GetHashCode()) * 31
            + G.GetHashCode()) * 31
            + B.GetHashCode()) * 31
            + A.GetHashCode());

        public static bool operator ==(OfficeColor left, OfficeColor right) => left.Equals(right);

        public static bool operator !=(OfficeColor left, OfficeColor right) => !left.Equals(right);

        public bool IsEmpty => A == 0 && R == 0 && G == 0 && B == 0;
    }
}
