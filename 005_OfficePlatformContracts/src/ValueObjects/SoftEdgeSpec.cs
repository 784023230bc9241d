/*
 * Immutable soft-edge effect made of an enabled flag and a radius, compared by value.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class SoftEdgeSpec : IEquatable<SoftEdgeSpec>
    {
        /// <summary>
        /// Equal to new SoftEdgeSpec(false), since radius defaults to 0, though each access builds
        /// a new object.
        /// </summary>
        public static SoftEdgeSpec None => new SoftEdgeSpec(false, 0f);

        public SoftEdgeSpec(bool enabled, float radius = 0f)
        {
            Enabled = enabled;
            Radius = radius;
        }

        public bool Enabled { get; }
        public float Radius { get; }

        public SoftEdgeSpec WithEnabled(bool enabled) => new SoftEdgeSpec(enabled, Radius);
        public SoftEdgeSpec WithRadius(float radius) => new SoftEdgeSpec(Enabled, radius);

        public bool Equals(SoftEdgeSpec other)
        {
            if (other is null) return false;
            return Enabled == other.Enabled && Radius == other.Radius;
        }

        public override bool Equals(object obj) => Equals(obj as SoftEdgeSpec);

        /// <summary>
        /// Combines the two fields as (17 * 31 + enabled) * 31 + radius, wrapping on overflow.
        /// </summary>
        public override int GetHashCode() => unchecked(
            (17 * 31 + Enabled.GetHashCode()) * 31 + Radius.GetHashCode());
    }
}
