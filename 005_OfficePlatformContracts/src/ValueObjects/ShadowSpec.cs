/*
 * Immutable drop-shadow setting made of an enabled flag, a color, blur, distance, angle and
 * opacity. Each With method rebuilds the shadow with one field changed, and equality and hashing
 * cover all six fields.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class ShadowSpec : IEquatable<ShadowSpec>
    {
        /// <summary>
        /// Opacity is 0 here while the constructor defaults it to 1, so a disabled black shadow
        /// built without an explicit opacity is not equal to None.
        /// </summary>
        public static ShadowSpec None => new ShadowSpec(
            enabled: false,
            color: new OfficeColor(0, 0, 0),
            blur: 0f,
            distance: 0f,
            angle: 0f,
            opacity: 0f);

        /// <summary>
        /// The float fields are stored as given, with no range checks; blur, distance and angle
        /// default to 0 and opacity defaults to 1.
        /// </summary>
        public ShadowSpec(
            bool enabled,
            OfficeColor color,
            float blur = 0f,
            float distance = 0f,
            float angle = 0f,
            float opacity = 1f)
        {
            Enabled = enabled;
            Color = color;
            Blur = blur;
            Distance = distance;
            Angle = angle;
            Opacity = opacity;
        }

        public bool Enabled { get; }
        public OfficeColor Color { get; }
        public float Blur { get; }
        public float Distance { get; }
        public float Angle { get; }
        public float Opacity { get; }

        public ShadowSpec WithEnabled(bool enabled) => new ShadowSpec(enabled, Color, Blur, Distance, Angle, Opacity);
        public ShadowSpec WithColor(OfficeColor color) => new ShadowSpec(Enabled, color, Blur, Distance, Angle, Opacity);
        public ShadowSpec WithBlur(float blur) => new ShadowSpec(Enabled, Color, blur, Distance, Angle, Opacity);
        public ShadowSpec WithDistance(float distance) => new ShadowSpec(Enabled, Color, Blur, distance, Angle, Opacity);
        public ShadowSpec WithAngle(float angle) => new ShadowSpec(Enabled, Color, Blur, Distance, angle, Opacity);
        public ShadowSpec WithOpacity(float opacity) => new ShadowSpec(Enabled, Color, Blur, Distance, Angle, opacity);

        public bool Equals(ShadowSpec other)
        {
            if (other is null) return false;
            // Every field counts even when Enabled is false, so two disabled shadows with
            // different colors are unequal.
            return Enabled == other.Enabled
                && Color.Equals(other.Color)
                && Blur == other.Blur
                && Distance == other.Distance
                && Angle == other.Angle
                && Opacity == other.Opacity;
        }

        public override bool Equals(object obj) => Equals(obj as ShadowSpec);

        /// <summary>
        /// The fields are folded in the same order Equals checks them, each step multiplying by 31
        /// inside unchecked so that overflow wraps instead of throwing.
        /// </summary>
        public override int GetHashCode() => unchecked(
            (((((17 * 31 + Enabled.GetHashCode()) * 31
            + Color.GetHashCode()) * 31
            + Blur.GetHashCode()) * 31
            + Distance.GetHashCode()) * 31
            + Angle.GetHashCode()) * 31
            + Opacity.GetHashCode());
    }
}
