/*
 * Groups a shadow, a glow and a soft edge into one immutable effects value. Each With method swaps
 * one part, and Equals and GetHashCode defer to each part's own value equality.
 */
using System;

namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class EffectsSpec : IEquatable<EffectsSpec>
    {
        /// <summary>
        /// Built from each part's None preset, so it equals any other EffectsSpec.None by value but
        /// is never the same object.
        /// </summary>
        public static EffectsSpec None => new EffectsSpec(ShadowSpec.None, GlowSpec.None, SoftEdgeSpec.None);

        public EffectsSpec(ShadowSpec shadow, GlowSpec glow, SoftEdgeSpec softEdge)
        {
            Shadow = shadow;
            Glow = glow;
            SoftEdge = softEdge;
        }

        public ShadowSpec Shadow { get; }
        public GlowSpec Glow { get; }
        public SoftEdgeSpec SoftEdge { get; }

        public EffectsSpec WithShadow(ShadowSpec shadow) => new EffectsSpec(shadow, Glow, SoftEdge);
        public EffectsSpec WithGlow(GlowSpec glow) => new EffectsSpec(Shadow, glow, SoftEdge);
        public EffectsSpec WithSoftEdge(SoftEdgeSpec softEdge) => new EffectsSpec(Shadow, Glow, softEdge);

        public bool Equals(EffectsSpec other)
        {
            if (other is null) return false;
            // The two-argument Equals here is object.Equals, which treats two null parts as equal
            // and otherwise calls the part's own Equals.
            return Equals(Shadow, other.Shadow) && Equals(Glow, other.Glow) && Equals(SoftEdge, other.SoftEdge);
        }

        public override bool Equals(object obj) => Equals(obj as EffectsSpec);

        public override int GetHashCode() => unchecked(
            (17 * 31 + (Shadow != null ? Shadow.GetHashCode() : 0)) * 31
            + (Glow != null ? Glow.GetHashCode() : 0)) * 31
            + (SoftEdge != null ? SoftEdge.GetHashCode() : 0);
    }
}
