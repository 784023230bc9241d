/*
 * Immutable fill description: a fill type plus an optional color, gradient and transparency. The
 * factories set the type together with its matching payload, each With method copies every field
 * but one, and equality compares all four fields by value.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class FillSpec : IEquatable<FillSpec>
    {
        /// <summary>
        /// Unlike the None presets on the other types, this is a method; it leaves color, gradient
        /// and transparency null.
        /// </summary>
        public static FillSpec None() => new FillSpec(Enums.FillType.None);

        public static FillSpec Solid(OfficeColor color) =>
            new FillSpec(Enums.FillType.Solid, color);

        /// <summary>
        /// Color stays null here, so a gradient fill carries only its GradientSpec.
        /// </summary>
        public static FillSpec Gradient(GradientSpec gradient) =>
            new FillSpec(Enums.FillType.Gradient, null, gradient);

        public FillSpec(
            Enums.FillType type,
            OfficeColor? color = null,
            GradientSpec gradient = null,
            float? transparency = null)
        {
            Type = type;
            Color = color;
            GradientSpec = gradient;
            Transparency = transparency;
        }

        public Enums.FillType Type { get; }
        public OfficeColor? Color { get; }
        public GradientSpec GradientSpec { get; }
        public float? Transparency { get; }

        public FillSpec WithColor(OfficeColor? color) => new FillSpec(Type, color, GradientSpec, Transparency);
        public FillSpec WithGradient(GradientSpec gradient) => new FillSpec(Type, Color, gradient, Transparency);
        /// <summary>
        /// Changing the type keeps the old color and gradient; for example, WithType(Gradient) on a
        /// Solid fill gives a gradient-typed fill that still holds the solid color and a null
        /// gradient.
        /// </summary>
        public FillSpec WithType(Enums.FillType type) => new FillSpec(type, Color, GradientSpec, Transparency);
        public FillSpec WithTransparency(float? transparency) => new FillSpec(Type, Color, GradientSpec, transparency);

        public bool Equals(FillSpec other)
        {
            if (other is null) return false;
            if (Type != other.Type) return false;
            // Nullable.Equals treats two null colors as equal and treats a null color against a
            // set color as different.
            if (!Nullable.Equals(Color, other.Color)) return false;
            if (!Equals(GradientSpec, other.GradientSpec)) return false;
            // The lifted != on float? is true when only one side is null, so a missing
            // transparency does not equal a transparency of 0.
            if (Transparency != other.Transparency) return false;
            return true;
        }

        public override bool Equals(object obj) => Equals(obj as FillSpec);

        /// <summary>
        /// Each null field contributes 0, which matches Equals treating two nulls as equal.
        /// </summary>
        public override int GetHashCode() => unchecked(
            ((17 * 31 + Type.GetHashCode()) * 31
            + (Color.HasValue ? Color.GetHashCode() : 0)) * 31
            + (GradientSpec != null ? GradientSpec.GetHashCode() : 0)) * 31
            + (Transparency.HasValue ? Transparency.GetHashCode() : 0);
    }
}
