/*
 * Declares the nested data shapes the structural producer works with: placement items bounded by
 * four terms, a request paired with per-edge plans, a role domain over a placement family, and
 * per-decision role and split offers. The role domain decides from its family and omission reason
 * whether joint role vectors are offered, and composes a report from its sinks, sub-reports and
 * that outcome. Each offer renders itself as a single descriptive name string.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Search closure: structural terms plus compact, substantive structural menus under one budget.
/// </summary>
public static partial class StructuralProducer {
    internal readonly partial record struct Term;

    internal sealed record Item(
        int KindOrder, string Id, Term XLow, Term XHigh, Term YLow, Term YHigh,
        int Lane, Dyadic Inset, bool BorderTerm);

    /// <summary>
    /// Pairs one domain request with the plans built for it, keyed by edge id.
    /// </summary>
    private sealed class Built {
        public required DomainRequest Request { get; init; }
        public required Dictionary<EdgeId, EdgePlan> Edges { get; init; }
    }

    private sealed class RoleDomain {
        public RoleDomain(PlacementFamily family, ImmutableArray<string> reports, string? omitted) {
            Family = family;
            Reports = reports;
            Omitted = omitted;
        }

        public PlacementFamily Family {
            get;
        }

        public ImmutableArray<string> Reports {
            get;
        }

        public string? Omitted {
            get;
        }

        /// <summary>
        /// One decision with no options leaves no complete joint vector, so a single empty option
        /// list makes the whole domain empty.
        /// </summary>
        public bool Empty => Family.Options.Any(o => o.IsEmpty);

        /// <summary>
        /// Offered needs both no omission reason and at least one option at every decision.
        /// </summary>
        public bool Offered => Omitted == null && !Empty;

        /// <summary>
        /// One count per decision, in decision order; option lists of lengths 2 and 3 give (2,3).
        /// </summary>
        public ImmutableArray<int> Counts => ImmutableCollectionsMarshal.AsImmutableArray(Family.Options.Select(o => o.Length).ToArray());

        public string Report {
            get {
                var head = "laned-roles/2: decisions " + String.Join(", ", Family.Decisions.Select(d => d.Value))
                    + " in flow order; eligible sinks " + (Family.Sinks.IsEmpty ? "none" : String.Join(", ", Family.Sinks.Select(s => s.Value))) + "; ";
                var tail = String.Join("; ", Reports) + "; ";
                // An omission reason takes precedence over emptiness; the empty case names only
                // decisions whose option list at the same index i is empty.
                var body = Omitted != null ? "wave 11 omitted: " + Omitted
                    : Empty ? "wave 11 offers no joint role vector: no supported complete map at " + String.Join(", ", Family.Decisions.Where((_, i) => Family.Options[i].IsEmpty).Select(d => d.Value))
                        + ", a limit of the route templates, not a claim that the request is infeasible"
                    : "wave 11 offers the joint role vectors over (" + String.Join(",", Counts.Select(i => Inv.S(i))) + ") options, the last decision varying fastest";
                // The tail is just "; " when there are no sub-reports.
                return head + tail + body;
            }
        }
    }

    private sealed record RoleOffer(NodeId Decision, ImmutableArray<(EdgeId Edge, Side Role)> Roles) {
        /// <summary>
        /// A Bottom role prints as "flow"; any other side prints as its name plus "sideways".
        /// </summary>
        public string Name => "decision-roles/1 at " + Decision.Value + ": "
            + String.Join(", ", Roles.Select(r => r.Edge.Value + " " + (r.Role == Side.Bottom ? "flow" : r.Role.ToString() + " sideways")));
    }

    private sealed record TreeMember(EdgeId Edge, TreeRole Role, Shape Shape, Side From, Side To, int Sign);

    private sealed partial record SplitOffer(
        NodeId Decision, Side Trunk, ImmutableArray<TreeMember> Members, ImmutableArray<TreeMember> Others, string? Refusal) {
        /// <summary>
        /// A refusal replaces the trunk and member listing entirely, and the others segment appears
        /// only when Others is non-empty.
        /// </summary>
        public string Name => "decision-split/1 at " + Decision.Value + (Refusal != null ? " " + Refusal
            : " trunk " + Trunk + ": " + String.Join(", ", Members.Select(m => m.Edge.Value + " " + m.Role + " " + m.Shape + " " + m.From + ">" + m.To))
            + (Others.IsEmpty ? "" : "; others " + String.Join(", ", Others.Select(m => m.Edge.Value + " " + m.Shape + " " + m.From + ">" + m.To))));
    }
}
