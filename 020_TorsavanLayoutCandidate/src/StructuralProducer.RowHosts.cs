// Sources: §104 Steps 40-51, 67-75, 80-82; SPEC-04 sections 4.2, 14.7, 14.8, 15.2; SPEC-05 sections 1.2, 3.2-3.3, 4.2-4.3, 9, 11, 14.3-14.6; SPEC-06; SPEC-11 sections 6.3, 8.1; SPEC-17 sections 8.3-8.4; SPEC-18 section 7.5; SPEC-19 section 8.1.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        private sealed partial record Member;

        // §129a Step 11, steps 37-60. The read sequence of §128: this host composes
        // every flow row's weight with the flow variables' terms and adds the result
        // to the difference system as a constraint.
        private sealed class FlowHost : IMultiwayRowHost
        {
            private Run _run;
            private DifferenceSystem<string, string> _sys;
            private Dictionary<NodeId, Variable> _v;
            private Dictionary<NodeId, int> _rows;
            private Dictionary<int, Dyadic> _halves;
            private readonly Dictionary<MultiwayVar, Term> _defined = new Dictionary<MultiwayVar, Term>();

            public FlowHost(Run run, DifferenceSystem<string, string> sys,
                Dictionary<NodeId, Variable> v, Dictionary<NodeId, int> rows, Dictionary<int, Dyadic> halves)
            { _run = run; _sys = sys; _v = v; _rows = rows; _halves = halves; }

            public Dyadic BandBelow(NodeId decision) => _halves[_rows[decision]];

            // A node variable carries its own node's term; every other variable term
            // waits for its defining row, which succeeds before a read.
            private Term? Resolve(MultiwayVar x) => x.Kind == MultiwayVarKind.Flow
                ? new Term(x.Node, Zero)
                : _defined.TryGetValue(x, out var t) ? t : (Term?)null;

            public void Row(MultiwayVar a, MultiwayVar b, int sign, Dyadic weight, string rule, bool band)
            {
                // Rows off the flow belong to the cross set and are skipped here.
                if (!a.OnFlow) return;
                var ta = Resolve(a); var tb = Resolve(b);
                // The first row naming an undefined variable defines it from the other side's
                // term, shifted by the weight, and adds no constraint.
                if (ta == null && tb != null)
                {
                    var t = tb.Value;
                    var term = new Term(t.Node, Add(t.Offset, weight));
                    _defined[a] = term;
                    // A bus term is also recorded on the run under its tree so later steps can
                    // read it.
                    if (a.Kind == MultiwayVarKind.Bus) _run._multiwayBus[a.Tree] = term;
                    return;
                }
                // A row whose variables are both undefined, or whose defined side is b alone
                // missing, has no term to compose and stops the run.
                if (ta == null || tb == null)
                    throw new Failure("RelativeGeometryInconsistent",
                        "multiway row " + rule + " names a variable no earlier row defines");
                var ka = ta.Value; var kb = tb.Value;
                // The constraint is b - a >= weight - ka.Offset + kb.Offset once both sides are
                // rewritten over node variables; for example weight 3 with offsets 1 and 2 gives c
                // = 4.
                var c = Add(Sub(weight, ka.Offset), kb.Offset);
                // A row between two terms on the same variable reduces to 0 >= c, which holds
                // whenever c is not positive, so no self-constraint is added for it.
                if (_v[ka.Node].Equals(_v[kb.Node]) && c.Sign <= 0) return;
                _sys.AddConstraint(_v[kb.Node], _v[ka.Node], c, Why(rule, ka.Node.Value, kb.Node.Value));
            }
        }

        /// <summary>
        /// The cross set over a union's members (§129a Step 52).
        /// </summary>
        private sealed class CrossHost : IMultiwayRowHost
        {
            private readonly HashSet<MultiwayVar> _read = new HashSet<MultiwayVar>();

            public CrossHost(NodeId decision)
            {
                // The cross variable anchors the set at zero and counts as read, so no row may
                // raise it.
                Values = new Dictionary<MultiwayVar, Dyadic> { [MultiwayVar.Cross(decision)] = Zero };
                _read.Add(MultiwayVar.Cross(decision));
            }

            public Dictionary<MultiwayVar, Dyadic> Values { get; }
            public Dyadic BandBelow(NodeId d) => Zero;

            public void Row(MultiwayVar a, MultiwayVar b, int sign, Dyadic weight, string rule, bool band)
            {
                if (a.OnFlow) return;
                var forward = sign > 0 ? weight : -weight;
                var aDefined = Values.TryGetValue(a, out var av); var bDefined = Values.TryGetValue(b, out var bv);
                if (!aDefined && bDefined) { Values[a] = Add(bv, forward); _read.Add(b); return; }
                if (aDefined && !bDefined) { Values[b] = Sub(av, forward); _read.Add(a); return; }
                if (!aDefined) throw new Failure("RelativeGeometryInconsistent",
                    "multiway row " + rule + " names two variables no earlier row defines");
                _read.Add(b);
                // A row already satisfied by the current least values changes nothing.
                if (sign > 0 ? Sub(av, bv) >= weight : Sub(bv, av) >= weight) return;
                // SPEC-05 section 5.2 order: a demand on a variable read earlier is a failure;
                // only a variable not yet read is raised, in place.
                if (_read.Contains(a)) throw new Failure("RelativeGeometryInconsistent",
                    "multiway row " + rule + " does not hold at the least solution of the rows before it");
                // Raising a to the least value meeting the row keeps every value the least
                // solution of the rows seen so far.
                Values[a] = Add(bv, forward);
            }
        }

        private sealed record SolveShape(Side From, Side To, (SolveOp, int, int)[] Relations, bool Bent);
    }
}
