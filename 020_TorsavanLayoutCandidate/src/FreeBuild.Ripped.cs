using System.Runtime.CompilerServices;
using Torsavan.Layout;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>A build not confined to the ring: runs stacked in gutters between the rows,
/// stubs routed around them, corridors through them.</summary>
internal sealed partial class FreeBuild
{
    /// <summary>
    /// Captured rip state with the blocker and route pairs recorded alongside it; the pairs take no
    /// part in deciding whether two captured states match.
    /// </summary>
    private sealed record Ripped(RipState State, List<(long, long)> Blockers, List<(long, long)> Routes);

    private sealed partial record RipState
    {
        public Side[] From { get; init; } = From;
        public Side[] To { get; init; } = To;

        /// <summary>
        /// Two states match only when all five arrays agree element by element and in order; a
        /// reordered array counts as a different state.
        /// </summary>
        public bool Same(RipState other) => Front.AsSpan().SequenceEqual(other.Front) &&
            First.AsSpan().SequenceEqual(other.First) && Freed.AsSpan().SequenceEqual(other.Freed) &&
            From.AsSpan().SequenceEqual(other.From) && To.AsSpan().SequenceEqual(other.To);
    }
}
