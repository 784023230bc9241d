/*
 * Defines the laned role option for a decision, a family that holds one option list per decision
 * and enumerates every combination of them by index, and a step that turns each laned role into a
 * complete role choice. The family's Count and Decode treat the option lists as digits of a
 * mixed-radix number. The role step reads the run's laned roles, its sideways edge set and its
 * Forward ports.
 */
namespace Torsavan.Layout.Candidate;

using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

/// <summary>Candidate-local structural producer.</summary>
public static partial class StructuralProducer
{
    /// <summary>
    /// One role option for a decision: the edges it touches, each with a side, and whether it is
    /// the normal option.
    /// </summary>
    private sealed record LanedRole(
        NodeId Decision,
        System.Collections.Immutable.ImmutableArray<(EdgeId Edge, Side Role)> Roles,
        bool Normal)
    {
        // The role string: the decision, then each role's edge and side, marked when normal.
        public string Name =>
            Decision.Value + " " + string.Join(", ", Roles.Select(r => r.Edge.Value + " " + r.Role)) + (Normal ? " (normal)" : "");
    }

    /// <summary>The decisions' candidate roles, one option list per decision.</summary>
    private sealed partial class PlacementFamily(
        System.Collections.Immutable.ImmutableArray<NodeId> decisions,
        System.Collections.Immutable.ImmutableArray<
            System.Collections.Immutable.ImmutableArray<LanedRole>> options,
        System.Collections.Immutable.ImmutableArray<NodeId> sinks,
        System.Collections.Immutable.ImmutableHashSet<EdgeId> pending)
    {
        public System.Collections.Immutable.ImmutableArray<NodeId> Decisions { get; } = decisions;

        public System.Collections.Immutable.ImmutableArray<
            System.Collections.Immutable.ImmutableArray<LanedRole>> Options { get; } = options;

        public System.Collections.Immutable.ImmutableArray<NodeId> Sinks { get; } = sinks;
        public System.Collections.Immutable.ImmutableHashSet<EdgeId> Pending { get; } = pending;

        /// <summary>
        /// The number of combinations is the product of the list lengths, so lengths 2 and 3 give
        /// 6. No lists gives 1, and an empty list gives 0. A product beyond long range throws
        /// OverflowException.
        /// </summary>
        public long Count
        {
            get
            {
                long total = 1;
                foreach (var o in Options) total = checked(total * o.Length);
                return total;
            }
        }

        /// <summary>The combination at <paramref name="index"/>, last decision fastest.</summary>
        public System.Collections.Immutable.ImmutableArray<LanedRole> Decode(long index)
        {
            var chosen = new LanedRole[Options.Length];
            // Mixed-radix digits taken from the last list backward. With lengths [2, 3] and index
            // 4: list 1 takes 4 % 3 = 1 and leaves 1, then list 0 takes 1 % 2 = 1.
            for (var i = Options.Length - 1; i >= 0; i--)
            {
                // The cast is safe because the remainder is below the list length.
                chosen[i] = Options[i][(int)(index % Options[i].Length)];
                index /= Options[i].Length;
            }

            return [.. chosen];
        }
    }

    private sealed partial class Run
    {
        /// <summary>One complete role choice per laned role, with its decision's incoming
        /// and branch ports.</summary>
        private IEnumerable<RoleChoice> PlausibleRoles()
        {
            foreach (var r in _lanedRoles)
            {
                // Only the roles whose edge was built sideways are declared.
                var incoming = r.Roles
                    .Where(x => _sideways?.Contains(x.Edge) == true)
                    .Select(x => x.Edge).ToArray();
                // Incoming ports use the To end of Forward ports that end at the decision, and
                // branches use the From end of those that start there.
                var incomingPorts = Forward.Where(p => p.Spec.To.Equals(r.Decision))
                    .Select(p => new RolePort(p.Spec.Id, p.To)).ToArray();
                var outgoingPorts = Forward.Where(p => p.Spec.From.Equals(r.Decision))
                    .Select(p => new RolePort(p.Spec.Id, p.From)).ToArray();
                yield return new RoleChoice(r.Decision, [.. incoming])
                {
                    Incoming = [.. incomingPorts],
                    Branches = [.. outgoingPorts],
                    Complete = true,
                };
            }
        }

        private enum SolveOp
        {
            RowSame,
            ColSame,
            RowBefore,
            ColBefore,
        }
    }
}
