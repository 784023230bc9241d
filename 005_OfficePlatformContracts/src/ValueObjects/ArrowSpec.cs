/*
 * Immutable arrowhead setting made of a style and a size, compared by value so that two specs with
 * the same style and size are equal.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class ArrowSpec : IEquatable<ArrowSpec>
    {
        /// <summary>
        /// These presets are expression-bodied, so each access builds a new object; compare them
        /// with Equals, because == on this class still compares references.
        /// </summary>
        public static ArrowSpec None => new ArrowSpec(Enums.ArrowStyle.None, 1.0f);
        public static ArrowSpec Triangle => new ArrowSpec(Enums.ArrowStyle.Triangle, 1.0f);
        public static ArrowSpec Diamond => new ArrowSpec(Enums.ArrowStyle.Diamond, 1.0f);

        public ArrowSpec(Enums.ArrowStyle style, float size = 1.0f)
        {
            Style = style;
            Size = size;
        }

        public Enums.ArrowStyle Style { get; }
        public float Size { get; }

        public ArrowSpec WithStyle(Enums.ArrowStyle style) => new ArrowSpec(style, Size);
        public ArrowSpec WithSize(float size) => new ArrowSpec(Style, size);

        public bool Equals(ArrowSpec other)
        {
            if (other is null) return false;
            return Style == other.Style && Size == other.Size;
        }

        public override bool Equals(object obj) => Equals(obj as ArrowSpec);

        /// <summary>
        /// Combines Style and Size with the 17/31 multiply-and-add pattern, and unchecked lets the
        /// product wrap on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode() => unchecked(
            (17 * 31 + Style.GetHashCode()) * 31 + Size.GetHashCode()
        );
    }
}
