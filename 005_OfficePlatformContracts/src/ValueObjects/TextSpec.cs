/*
 * Immutable text block made of content, font, alignment, orientation, autosize mode, vertical
 * anchor, margins and word wrap. The constructor supplies defaults for everything except content
 * and font and substitutes TextMargins.Default for null margins; every With method goes back
 * through that constructor, and equality compares all eight fields by value, matching content
 * ordinally.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class TextSpec : IEquatable<TextSpec>
    {
        /// <summary>
        /// The defaults are left alignment, horizontal orientation, no autosize, a top anchor and
        /// word wrap on; content and font are not checked and may be null.
        /// </summary>
        public TextSpec(
            string content,
            FontSpec font,
            Enums.TextAlignment alignment = Enums.TextAlignment.Left,
            Enums.TextOrientation orientation = Enums.TextOrientation.Horizontal,
            Enums.TextAutoSize autoSize = Enums.TextAutoSize.None,
            Enums.VerticalAnchor verticalAnchor = Enums.VerticalAnchor.Top,
            TextMargins margins = null,
            bool wordWrap = true)
        {
            Content = content;
            Font = font;
            Alignment = alignment;
            Orientation = orientation;
            AutoSize = autoSize;
            VerticalAnchor = verticalAnchor;
            // Because of this fallback, Margins is never null, and WithMargins(null) resets the
            // margins to 5, 2, 5, 2 rather than clearing them.
            Margins = margins ?? ValueObjects.TextMargins.Default;
            WordWrap = wordWrap;
        }

        public string Content { get; }
        public FontSpec Font { get; }
        public Enums.TextAlignment Alignment { get; }
        public Enums.TextOrientation Orientation { get; }
        public Enums.TextAutoSize AutoSize { get; }
        public Enums.VerticalAnchor VerticalAnchor { get; }
        public TextMargins Margins { get; }
        public bool WordWrap { get; }

        public TextSpec WithContent(string content) => new TextSpec(content, Font, Alignment, Orientation, AutoSize, VerticalAnchor, Margins, WordWrap);
        public TextSpec WithFont(FontSpec font) => new TextSpec(Content, font, Alignment, Orientation, AutoSize, VerticalAnchor, Margins, WordWrap);
        public TextSpec WithAlignment(Enums.TextAlignment alignment) => new TextSpec(Content, Font, alignment, Orientation, AutoSize, VerticalAnchor, Margins, WordWrap);
        public TextSpec WithOrientation(Enums.TextOrientation orientation) => new TextSpec(Content, Font, Alignment, orientation, AutoSize, VerticalAnchor, Margins, WordWrap);
        public TextSpec WithAutoSize(Enums.TextAutoSize autoSize) => new TextSpec(Content, Font, Alignment, Orientation, autoSize, VerticalAnchor, Margins, WordWrap);
        public TextSpec WithVerticalAnchor(Enums.VerticalAnchor verticalAnchor) => new TextSpec(Content, Font, Alignment, Orientation, AutoSize, verticalAnchor, Margins, WordWrap);
        public TextSpec WithMargins(TextMargins margins) => new TextSpec(Content, Font, Alignment, Orientation, AutoSize, VerticalAnchor, margins, WordWrap);
        public TextSpec WithWordWrap(bool wordWrap) => new TextSpec(Content, Font, Alignment, Orientation, AutoSize, VerticalAnchor, Margins, wordWrap);

        public bool Equals(TextSpec other)
        {
            if (other is null) return false;
            // Content uses case-sensitive ordinal comparison. Font and Margins go through
            // object.Equals, so a null font matches only another null font, and separately built
            // default margins still compare equal.
            return string.Equals(Content, other.Content, StringComparison.Ordinal)
                && Equals(Font, other.Font)
                && Alignment == other.Alignment
                && Orientation == other.Orientation
                && AutoSize == other.AutoSize
                && VerticalAnchor == other.VerticalAnchor
                && Equals(Margins, other.Margins)
                && WordWrap == other.WordWrap;
        }

        public override bool Equals(object obj) => Equals(obj as TextSpec);

        /// <summary>
        /// Null content or a null font adds 0, mirroring Equals, and content is hashed with the
        /// ordinal comparer so the hash agrees with the ordinal test.
        /// </summary>
        public override int GetHashCode() => unchecked(
            ((((((17 * 31 + (Content != null ? StringComparer.Ordinal.GetHashCode(Content) : 0)) * 31
            + (Font != null ? Font.GetHashCode() : 0)) * 31
            + Alignment.GetHashCode()) * 31
            + Orientation.GetHashCode()) * 31
            + AutoSize.GetHashCode()) * 31
            + VerticalAnchor.GetHashCode()) * 31
            + (Margins != null ? Margins.GetHashCode() : 0)) * 31
            + WordWrap.GetHashCode();
    }
}
