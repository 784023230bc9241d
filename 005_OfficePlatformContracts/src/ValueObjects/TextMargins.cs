/*
 * Immutable set of four text margins, given in the order left, top, right, bottom. Each With
 * method changes one side, and equality compares all four sides.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class TextMargins : IEquatable<TextMargins>
    {
        /// <summary>
        /// Left and right are 5 and top and bottom are 2; TextSpec falls back to this when it is
        /// given no margins, and each access builds a new object.
        /// </summary>
        public static TextMargins Default => new TextMargins(5f, 2f, 5f, 2f);

        /// <summary>
        /// Values are stored without checks, so negative margins pass through unchanged.
        /// </summary>
        public TextMargins(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; }
        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }

        public TextMargins WithLeft(float left) => new TextMargins(left, Top, Right, Bottom);
        public TextMargins WithTop(float top) => new TextMargins(Left, top, Right, Bottom);
        public TextMargins WithRight(float right) => new TextMargins(Left, Top, right, Bottom);
        public TextMargins WithBottom(float bottom) => new TextMargins(Left, Top, Right, bottom);

        public bool Equals(TextMargins other)
        {
            if (other is null) return false;
            // Each side is compared with exact float equality.
            return Left == other.Left
                && Top == other.Top
                && Right == other.Right
                && Bottom == other.Bottom;
        }

        public override bool Equals(object obj) => Equals(obj as TextMargins);

        public override int GetHashCode() => unchecked(
            ((((17 * 31 + Left.GetHashCode()) * 31
            + Top.GetHashCode()) * 31
            + Right.GetHashCode()) * 31
            + Bottom.GetHashCode()));
    }
}
