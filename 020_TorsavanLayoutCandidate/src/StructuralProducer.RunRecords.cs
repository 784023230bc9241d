/*
 * Declares the private types that a run of the structural producer uses to hold its working data:
 * placement units with candidate sides per mover, placement outcomes with the assignments found,
 * search counters, and small records for join options, ladders, pendant columns and members. Most
 * are plain settable holders. Only the placement unit has logic, a readable one-line summary of
 * itself.
 */
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        private sealed partial record Mover;

        private sealed class PlaceUnit
        {
            public required NodeId Key { get; init; }
            public required bool Return { get; init; }
            public required List<string> Why { get; init; }
            /// <summary>
            /// Get-only and created empty, so entries are added to this dictionary rather than the
            /// dictionary being replaced; Movers and Free, by contrast, can be swapped after
            /// construction.
            /// </summary>
            public Dictionary<Mover, List<Side>> Options { get; } = new();
            public required List<Mover> Movers { get; set; }
            public required Dictionary<NodeId, List<Side>> Free { get; set; }

            /// <summary>
            /// Free is sorted with NodeId.Ordinal so the text is stable across dictionary
            /// orderings, and a node with no sides prints "none"; e.g. Return false, key A, Free
            /// {B: [], A: [x]} gives "node A: ends … over A x; B none (…)".
            /// </summary>
            public override string ToString()
                => (Return ? "return conflict at " : "node ") + Key.Value + ": ends " + string.Join(", ", Movers) + " over "
                   + string.Join("; ", Free.OrderBy(kv => kv.Key, NodeId.Ordinal).Select(kv => kv.Key.Value + " " + (kv.Value.Count == 0 ? "none" : string.Join(", ", kv.Value)))) + " (" + string.Join("; ", Why) + ")";
        }

        private sealed record PlacePlan(
            string Outcome,
            string Detail,
            List<IReadOnlyDictionary<(NodeId, EdgeId), Side>> Found);

        private sealed class Tally
        {
            public int Visited { get; set; }
            public int Joint { get; set; }
            public int Collisions { get; set; }
            public bool Limited { get; set; }
        }

        private sealed record JoinOption(string Order, Side Place, Shape Shape, Side From, int Sign);

        private sealed class Fourth
        {
            /// <summary>
            /// Every member but Used is nullable, so null marks a value not yet set.
            /// </summary>
            public (NodeId, NodeId, int)? Pair { get; set; }
            public Dictionary<NodeId, int>? Rows { get; set; }
            public Dyadic[]? Borders { get; set; }
            public Dictionary<EdgeId, (Dyadic, Dyadic)>? Bundle { get; set; }
            public Dictionary<EdgeId, (Dyadic, Dyadic)>? Spines { get; set; }
            public List<UsedLicence> Used { get; } = [];
        }

        private sealed record Ladder(
            NodeId Decision,
            EdgeId Outer,
            EdgeId Region,
            NodeId Terminal,
            Side RegionSide,
            List<EdgePlan> Inner);

        private sealed class PendantColumns
        {
            public HashSet<EdgeId> Entries { get; } = new();
            public List<(NodeId My, NodeId Parent, int Sign)> Nested { get; } = new();
        }

        private sealed partial record Member(EdgePlan Edge, Axis Axis, bool InLane, Dyadic Required, bool Centred, Dyadic Tx);
    }
}
