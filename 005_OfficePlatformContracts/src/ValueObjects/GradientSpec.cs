/*
 * Immutable two-color gradient with a direction and a float angle. Each With method replaces one
 * field, and equality compares all four fields by value.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class GradientSpec : IEquatable<GradientSpec>
    {
        /// <summary>
        /// Angle defaults to 0 and is stored apart from direction; no range is enforced, so 0 and
        /// 360 are distinct values.
        /// </summary>
        public GradientSpec(
            OfficeColor startColor,
            OfficeColor endColor,
            Enums.GradientDirection direction,
            float angle = 0f)
        {
            StartColor = startColor;
            EndColor = endColor;
            Direction = direction;
            Angle = angle;
        }

        public OfficeColor StartColor { get; }
        public OfficeColor EndColor { get; }
        public Enums.GradientDirection Direction { get; }
        public float Angle { get; }

        public GradientSpec WithStartColor(OfficeColor startColor) => new GradientSpec(startColor, EndColor, Direction, Angle);
        public GradientSpec WithEndColor(OfficeColor endColor) => new GradientSpec(StartColor, endColor, Direction, Angle);
        public GradientSpec WithDirection(Enums.GradientDirection direction) => new GradientSpec(StartColor, EndColor, direction, Angle);
        public GradientSpec WithAngle(float angle) => new GradientSpec(StartColor, EndColor, Direction, angle);

        public bool Equals(GradientSpec other)
        {
            if (other is null) return false;
            // The colors are compared with OfficeColor.Equals, which includes alpha, so the same
            // RGB at a different alpha makes two gradients unequal.
            return StartColor.Equals(other.StartColor)
                && EndColor.Equals(other.EndColor)
                && Direction == other.Direction
                && Angle == other.Angle;
        }

        public override bool Equals(object obj) => Equals(obj as GradientSpec);

        /// <summary>
        /// Hashes the same four fields that Equals compares, using unchecked wrap-around
        /// arithmetic.
        /// </summary>
        public override int GetHashCode() => unchecked(
            (((17 * 31 + StartColor.GetHashCode()) * 31
            + EndColor.GetHashCode()) * 31
            + Direction.GetHashCode()) * 31
            + Angle.GetHashCode());
    }
}
