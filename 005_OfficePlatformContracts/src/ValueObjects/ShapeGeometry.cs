/*
 * Immutable position, size and rotation of a shape, held as left, top, width, height and rotation
 * floats. Each With method returns a copy with one field replaced, and equality compares all five
 * fields exactly.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class ShapeGeometry : IEquatable<ShapeGeometry>
    {
        /// <summary>
        /// Rotation defaults to 0, and no field is validated, so a zero or negative width or height
        /// is stored as given.
        /// </summary>
        public ShapeGeometry(float left, float top, float width, float height, float rotation = 0f)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            Rotation = rotation;
        }

        public float Left { get; }
        public float Top { get; }
        public float Width { get; }
        public float Height { get; }
        public float Rotation { get; }

        public ShapeGeometry WithLeft(float left) => new ShapeGeometry(left, Top, Width, Height, Rotation);
        public ShapeGeometry WithTop(float top) => new ShapeGeometry(Left, top, Width, Height, Rotation);
        public ShapeGeometry WithWidth(float width) => new ShapeGeometry(Left, Top, width, Height, Rotation);
        public ShapeGeometry WithHeight(float height) => new ShapeGeometry(Left, Top, Width, height, Rotation);
        public ShapeGeometry WithRotation(float rotation) => new ShapeGeometry(Left, Top, Width, Height, rotation);

        public bool Equals(ShapeGeometry other)
        {
            if (other is null) return false;
            // These comparisons use exact float equality, so 10f and a computed 10.000001f count
            // as different geometries.
            return Left == other.Left
                && Top == other.Top
                && Width == other.Width
                && Height == other.Height
                && Rotation == other.Rotation;
        }

        public override bool Equals(object obj) => Equals(obj as ShapeGeometry);

        /// <summary>
        /// Hashes the five fields in constructor order using the same 17 and 31 pattern as the
        /// other value objects.
        /// </summary>
        public override int GetHashCode() => unchecked(
            ((((17 * 31 + Left.GetHashCode()) * 31
            + Top.GetHashCode()) * 31
            + Width.GetHashCode()) * 31
            + Height.GetHashCode()) * 31
            + Rotation.GetHashCode());
    }
}
