/*
 * Immutable font setting made of a family, size, color and four style flags. Each With method
 * rebuilds the font with one field changed, and equality compares all seven fields, matching the
 * family ordinally.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class FontSpec : IEquatable<FontSpec>
    {
        /// <summary>
        /// Color is an OfficeColor struct and so can never be null; family is not checked and may
        /// be null.
        /// </summary>
        public FontSpec(
            string family,
            float size,
            OfficeColor color,
            bool bold = false,
            bool italic = false,
            bool underline = false,
            bool strikethrough = false)
        {
            Family = family;
            Size = size;
            Color = color;
            Bold = bold;
            Italic = italic;
            Underline = underline;
            Strikethrough = strikethrough;
        }

        public string Family { get; }
        public float Size { get; }
        public OfficeColor Color { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public bool Underline { get; }
        public bool Strikethrough { get; }

        /// <summary>
        /// Each With method passes the other six fields through, so a chain such as
        /// WithBold(true).WithSize(12) builds a new font at every step.
        /// </summary>
        public FontSpec WithFamily(string family) => new FontSpec(family, Size, Color, Bold, Italic, Underline, Strikethrough);
        public FontSpec WithSize(float size) => new FontSpec(Family, size, Color, Bold, Italic, Underline, Strikethrough);
        public FontSpec WithColor(OfficeColor color) => new FontSpec(Family, Size, color, Bold, Italic, Underline, Strikethrough);
        public FontSpec WithBold(bool bold) => new FontSpec(Family, Size, Color, bold, Italic, Underline, Strikethrough);
        public FontSpec WithItalic(bool italic) => new FontSpec(Family, Size, Color, Bold, italic, Underline, Strikethrough);
        public FontSpec WithUnderline(bool underline) => new FontSpec(Family, Size, Color, Bold, Italic, underline, Strikethrough);
        public FontSpec WithStrikethrough(bool strikethrough) => new FontSpec(Family, Size, Color, Bold, Italic, Underline, strikethrough);

        public bool Equals(FontSpec other)
        {
            if (other is null) return false;
            // Ordinal comparison is case-sensitive, so "Arial" and "arial" give different fonts;
            // two null families compare equal.
            return string.Equals(Family, other.Family, StringComparison.Ordinal)
                && Size == other.Size
                && Color.Equals(other.Color)
                && Bold == other.Bold
                && Italic == other.Italic
                && Underline == other.Underline
                && Strikethrough == other.Strikethrough;
        }

        public override bool Equals(object obj) => Equals(obj as FontSpec);

        /// <summary>
        /// The family is hashed with StringComparer.Ordinal so the hash agrees with the ordinal
        /// test in Equals, and a null family adds 0; unchecked lets the running multiply by 31 wrap
        /// on overflow.
        /// </summary>
        public override int GetHashCode() => unchecked(
            ((((((17 * 31 + (Family != null ? StringComparer.Ordinal.GetHashCode(Family) : 0)) * 31
            + Size.GetHashCode()) * 31
            + Color.GetHashCode()) * 31
            + Bold.GetHashCode()) * 31
            + Italic.GetHashCode()) * 31
            + Underline.GetHashCode()) * 31
            + Strikethrough.GetHashCode());
    }
}
