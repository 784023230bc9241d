/*
 * Immutable glow effect made of an on/off flag, a color, a radius and an opacity, compared by
 * value.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class GlowSpec : IEquatable<GlowSpec>
    {
        /// <summary>
        /// Opacity here is 0 while the constructor default is 1, so new GlowSpec(false, new
        /// OfficeColor(0, 0, 0)) is not equal to None.
        /// </summary>
        public static GlowSpec None => new GlowSpec(
            enabled: false,
            color: new OfficeColor(0, 0, 0),
            radius: 0f,
            opacity: 0f);

        /// <summary>
        /// Nothing ties the other fields to enabled, so a disabled glow still keeps its color,
        /// radius and opacity, and they still count in equality.
        /// </summary>
        public GlowSpec(bool enabled, OfficeColor color, float radius = 0f, float opacity = 1f)
        {
            Enabled = enabled;
            Color = color;
            Radius = radius;
            Opacity = opacity;
        }

        public bool Enabled { get; }
        public OfficeColor Color { get; }
        public float Radius { get; }
        public float Opacity { get; }

        public GlowSpec WithEnabled(bool enabled) => new GlowSpec(enabled, Color, Radius, Opacity);
        public GlowSpec WithColor(OfficeColor color) => new GlowSpec(Enabled, color, Radius, Opacity);
        public GlowSpec WithRadius(float radius) => new GlowSpec(Enabled, Color, radius, Opacity);
        public GlowSpec WithOpacity(float opacity) => new GlowSpec(Enabled, Color, Radius, opacity);

        public bool Equals(GlowSpec other)
        {
            if (other is null) return false;
            return Enabled == other.Enabled && Color.Equals(other.Color) && Radius == other.Radius && Opacity == other.Opacity;
        }

        public override bool Equals(object obj) => Equals(obj as GlowSpec);

        /// <summary>
        /// All four fields feed the hash in the order Equals checks them, so equal glows hash
        /// equal.
        /// </summary>
        public override int GetHashCode() => unchecked(
            (((17 * 31 + Enabled.GetHashCode()) * 31
            + Color.GetHashCode()) * 31
            + Radius.GetHashCode()) * 31
            + Opacity.GetHashCode());
    }
}
