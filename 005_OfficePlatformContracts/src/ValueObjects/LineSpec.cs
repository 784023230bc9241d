/*
 * Immutable stroke setting: color, weight, dash style, start and end arrows, and a visibility
 * flag. The constructor replaces a missing arrow with ArrowSpec.None, so every instance holds two
 * non-null arrows, and because each With method goes back through the constructor, it keeps that
 * rule.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class LineSpec : IEquatable<LineSpec>
    {
        /// <summary>
        /// Invisible has zero weight and is also not visible, with a solid dash and no arrows; like
        /// the other presets, it is a fresh object on each access.
        /// </summary>
        public static LineSpec Invisible => new LineSpec(new OfficeColor(0, 0, 0), 0f, Enums.DashStyle.Solid, ArrowSpec.None, ArrowSpec.None, false);

        /// <summary>
        /// Weight defaults to 1 and visible to true, so new LineSpec(color) is a solid, visible
        /// line of weight 1 with no arrows.
        /// </summary>
        public LineSpec(
            OfficeColor color,
            float weight = 1.0f,
            Enums.DashStyle dashStyle = Enums.DashStyle.Solid,
            ArrowSpec startArrow = null,
            ArrowSpec endArrow = null,
            bool visible = true)
        {
            Color = color;
            Weight = weight;
            DashStyle = dashStyle;
            // Null arrows become ArrowSpec.None here, so WithStartArrow(null) gives the same value
            // as WithStartArrow(ArrowSpec.None).
            StartArrow = startArrow ?? ArrowSpec.None;
            EndArrow = endArrow ?? ArrowSpec.None;
            Visible = visible;
        }

        public OfficeColor Color { get; }
        public float Weight { get; }
        public Enums.DashStyle DashStyle { get; }
        public ArrowSpec StartArrow { get; }
        public ArrowSpec EndArrow { get; }
        public bool Visible { get; }

        public LineSpec WithColor(OfficeColor color) => new LineSpec(color, Weight, DashStyle, StartArrow, EndArrow, Visible);
        public LineSpec WithWeight(float weight) => new LineSpec(Color, weight, DashStyle, StartArrow, EndArrow, Visible);
        public LineSpec WithDashStyle(Enums.DashStyle dashStyle) => new LineSpec(Color, Weight, dashStyle, StartArrow, EndArrow, Visible);
        public LineSpec WithStartArrow(ArrowSpec startArrow) => new LineSpec(Color, Weight, DashStyle, startArrow, EndArrow, Visible);
        public LineSpec WithEndArrow(ArrowSpec endArrow) => new LineSpec(Color, Weight, DashStyle, StartArrow, endArrow, Visible);
        public LineSpec WithVisible(bool visible) => new LineSpec(Color, Weight, DashStyle, StartArrow, EndArrow, visible);

        public bool Equals(LineSpec other)
        {
            if (other is null) return false;
            // The arrows are compared through object.Equals, which reaches ArrowSpec's value
            // equality, so separately created None arrows still match.
            return Color.Equals(other.Color)
                && Weight == other.Weight
                && DashStyle == other.DashStyle
                && Equals(StartArrow, other.StartArrow)
                && Equals(EndArrow, other.EndArrow)
                && Visible == other.Visible;
        }

        public override bool Equals(object obj) => Equals(obj as LineSpec);

        /// <summary>
        /// The null checks would give 0 for a null arrow, but the constructor always sets both
        /// arrows, so each arrow's own hash is what gets used.
        /// </summary>
        public override int GetHashCode() => unchecked(
            (((((17 * 31 + Color.GetHashCode()) * 31
            + Weight.GetHashCode()) * 31
            + DashStyle.GetHashCode()) * 31
            + (StartArrow != null ? StartArrow.GetHashCode() : 0)) * 31
            + (EndArrow != null ? EndArrow.GetHashCode() : 0)) * 31
            + Visible.GetHashCode());
    }
}
