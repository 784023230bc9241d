using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The structural producer: the connector passes of <c>structural-scheme.md §8.4</c>. It draws the star part of a slice's
/// home segments on the anchor corridors it is given, without choosing sides and places: the S-pick order and every stub
/// terminal are the driver's rule, not a branch the optimizer enumerates (D4.H, <c>engine-contract.md §6.1</c>). The
/// tree-member routing (<c>structural-scheme.md §8.3a</c>) is in <c>§8.4f</c>.
/// </summary>
public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        // *************************************************** parallel bundles ******************************************
        //
        // structural-scheme.md §8.3c: several edges between one ordered pair run together as a parallel bundle, and this is
        // where their places are dealt out. The first member in label order runs straight as the spine; the members given
        // a pair side take a ForwardU on that side; each other member takes a free cross side as a join corridor into the
        // To end, a fork corridor out of the From end, or a corridor through both ends, each new row one JunctionSpacing
        // beyond the last.

        /// <summary>How many alternatives beyond the current one the displaced members' options give: the product of their
        /// counts, less one, capped at five.</summary>
        internal int JoinAlternatives
        {
            get
            {
                var alternatives = 1L;
                // The running product is clamped at six on each step so many members with many
                // options never overflow; six is enough since the result is capped at five anyway.
                foreach (var (_, options) in _displaced) alternatives = Math.Min(alternatives * options.Count, 6L);
                // Less one because the current assignment is not an alternative; one member with
                // three options gives 2, two members with three options each give min(9, 6) - 1 =
                // 5.
                return (int)Math.Min(alternatives - 1L, 5L);
            }
        }

        /// <summary>
        /// Reads k as a mixed-radix number, the last displaced member's option count as the lowest
        /// digit; with counts [2, 3] and k = 4 the first member gets 1 and the second gets 1.
        /// </summary>
        private static Dictionary<EdgeId, int> JoinAssignment(List<(EdgePlan Plan, List<JoinOption> Options)> displaced, int k)
        {
            var pick = new Dictionary<EdgeId, int>();
            // Walking from the last member makes it vary fastest, so consecutive k values change
            // the most recently displaced member first.
            for (var i = displaced.Count - 1; i >= 0; i--)
            {
                var n = displaced[i].Options.Count;
                // A k at or beyond the product of the counts wraps on the first member's digit
                // rather than failing, since the last division leaves a remainder taken modulo its
                // count.
                pick[displaced[i].Plan.Spec.Id] = k % n;
                k /= n;
            }
            return pick;
        }

        /// <summary>Whether the holder's entry at this place can be joined: a DownSide arm ending on that side, or a Down
        /// member at Top.</summary>
        private static bool JoinableAt(EdgePlan holder, Side place) => (place is Side.Left or Side.Right)
            ? holder.Shape == Shape.DownSide && holder.To == place
            : place == Side.Top && holder.Shape == Shape.Down;

        /// <summary>
        /// An entry whose preferred place at its To end is held by another member: the departure side, the straight entry's
        /// side and each side in turn are tried, the free ones are kept as alternatives (at most six) in
        /// <see cref="_displaced"/>, and the driver's pick, else the first, is placed. <see cref="JoinAlternatives"/> counts
        /// the choices.
        /// </summary>
        private void Displace(EdgePlan p, Side departure, Side preferred, EdgePlan holder)
        {
            var u = p.Spec.From;
            var v = p.Spec.To;
            var tried = new List<string>();
            var options = new List<JoinOption>();

            void Consider(string order, Side side)
            {
                // The departure side cannot also be the entry side, so it is recorded as tried and
                // never offered.
                if (side == departure)
                {
                    tried.Add($"({order}) {side} is the side this member departs from");
                }
                else if (!Free(v, side))
                {
                    tried.Add($"({order}) {v.Value} has no free {JoinPort(side)}-side port");
                }
                else
                {
                    // The option's order letter travels with it so the note for the chosen option
                    // names which rule produced it.
                    options.Add(new JoinOption(order, side, JoinShape(side, departure), departure, Sign(side)));
                    tried.Add($"({order}) {side.ToString().ToLowerInvariant()}, as option {options.Count}");
                }
            }

            // Tried first so that the departure side is always reported as rejected in the note.
            Consider("a", departure);
            // A side entry is preferred over a Top entry as the straight entry; when neither
            // exists, rule (b) is skipped.
            var straight = ForwardIn(v).FirstOrDefault(q => q.To is Side.Left or Side.Right) ?? ForwardIn(v).FirstOrDefault(q => q.To == Side.Top);
            if (straight != null) Consider("b", straight.To);
            else tried.Add("(b) no straight entry");
            // A side already offered by (a) or (b) is offered again here, so the same side can
            // appear more than once among the options.
            foreach (var side in new[] { Side.Left, Side.Right, Side.Top, Side.Bottom }) Consider("c", side);

            Note($"displaced {p.Spec.Id.Value}", $"preferred {preferred} of {v.Value} is held by {(holder.Spec.From.Equals(v) ? "exit " : "entry ")}{holder.Spec.Id.Value}; {string.Join("; ", tried)}");
            // Every candidate side was the departure side or held, so no alternative exists and
            // the whole placement fails.
            if (options.Count == 0) throw new Failure("TreePlacesExhausted", $"entry {p.Spec.Id.Value} is displaced from {preferred} of {v.Value} and no entry-held place takes it: {string.Join("; ", tried)}");
            // The cap keeps the option list in line with the at-most-six alternatives that
            // JoinAlternatives assumes.
            if (options.Count > 6) options.RemoveRange(6, options.Count - 6);
            // Recorded before the pick so that JoinAlternatives counts this member even when the
            // chosen option then fails on its label.
            _displaced.Add((p, options));
            // The driver's recorded pick indexes the trimmed list; with no pick for this member,
            // the first option is placed.
            var pick = options[_joinPick.TryGetValue(p.Spec.Id, out var chosen) ? chosen : 0];
            // A SideDown arm has no flow segment of its own, so a labelled entry cannot take it
            // and the choice fails rather than drop the label.
            if (pick.Shape == Shape.SideDown && p.Spec.HasLabel)
                throw new Failure("UnsupportedLabelPlacement", $"entry {p.Spec.Id.Value} would join Top through a SideDown arm, which has no flow segment of its own to carry its label");
            Set(p, pick.Shape, pick.From, pick.Place, pick.Sign);
            Note($"join {v.Value} {pick.Place}", $"displaced entry {p.Spec.Id.Value} takes option ({pick.Order}) {pick.Place} as {pick.Shape}{(options.Count > 1 ? $" of {Inv.S(options.Count)} options" : "")}");
        }

        /// <summary>
        /// The deepest span any bundle member reaches along the flow past its two ends' <c>HalfHeight</c>s
        /// (<c>structural-scheme.md §8.3c</c>), starting from <see cref="Zero"/>: the spine's own demand, a labelled
        /// ForwardU member's label row, and each corridor member's flow demand.
        /// </summary>
        private Dyadic BundleCentres(NodeId u, NodeId v, List<EdgePlan> members)
        {
            var deepest = Zero;
            foreach (var m in members)
            {
                var unshifted = m.Shape switch
                {
                    // The spine: its own demand between the two ends' HalfHeights.
                    Shape.Down => SpineDemand(m) is { } straightDown ? Add(Add(HH(u), straightDown), HH(v)) : Zero,
                    // A labelled ForwardU member: its label row past the From end, with the label's ink and half a stroke.
                    Shape.ForwardU => m.Spec.HasLabel
                        ? Add(Add(Add(HH(u), _d), _label[m.Spec.Id].Item2), Add(LabelInk, HalfStroke))
                        : Zero,
                    // A corridor member's own shape past the two ends' own HalfHeights.
                    _ => BundleFlowDemand(m),
                };
                // The challenge equals the unshifted span; the maximum over members is kept.
                var challenge = unshifted;
                deepest = Max(deepest, challenge);
            }
            return deepest;
        }

        /// <summary>A join, fork or loop corridor member's span along the flow (<c>structural-scheme.md §8.3c</c>). Zero for
        /// every shape but these three.</summary>
        private Dyadic BundleFlowDemand(EdgePlan p)
        {
            var (u, v) = (p.Spec.From, p.Spec.To);
            // Without runs both runs count as zero, so a fork or loop corridor still asks for its
            // ends' HalfHeights and forked arm.
            var runs = BundleRuns(p) ?? (Zero, Zero);
            // The forked arm: two bend clearances and the label's row when a label rides, otherwise one interior segment.
            var sideForked = p.Spec.HasLabel ? Add(Twice(BendClear), _label[p.Spec.Id].Item2) : Convention.InteriorSegment;
            return p.Shape switch
            {
                Shape.JoinCorridor => Add(Add(Add(HH(u), p.Spec.HasLabel
                    ? Add(Add(_d, _label[p.Spec.Id].Item2), Add(LabelInk, HalfStroke))
                    : Add(_d, HalfStroke)), JoinRun(p)), HH(v)),
                Shape.ForkCorridor => Add(Add(HH(u), runs.Item1), sideForked),
                Shape.LoopCorridor => Add(Add(Add(Add(HH(u), runs.Item1), sideForked), runs.Item2), HH(v)),
                _ => Zero,
            };
        }

        /// <summary>A bundle's spine's span past its two ends' own HalfHeights (<c>structural-scheme.md §8.3c</c>): a labelled
        /// spine's margins at both ends around its label's row, an unlabelled spine's two runs and one junction spacing.
        /// Null when the spine has no runs.</summary>
        private Dyadic? SpineDemand(EdgePlan p)
        {
            // A spine with no runs asks nothing, and BundleCentres then counts it as Zero.
            if (SpineRuns(p) is not var (down, upper)) return null;
            if (!p.Spec.HasLabel) return Add(Add(down, upper), JunctionSpacing);
            // With no lower run the label keeps only _d from the From end.
            var fromMargin = down.Sign > 0 ? Add(down, LabelToJunction) : _d;
            // With no upper run the To-side margin must still cover the protected arrival.
            var toMargin = upper.Sign > 0 ? Add(LabelToJunction, upper) : Max(_d, ProtectedArrival);
            return Add(Add(fromMargin, _label[p.Spec.Id].Item2), toMargin);
        }

        /// <summary>
        /// Places a parallel bundle between <paramref name="u"/> and <paramref name="v"/> (<c>structural-scheme.md
        /// §8.3c</c>): the first member in label order runs straight as the spine, the members for <paramref name="pairs"/>
        /// take a ForwardU on their side, and each other member takes a free cross side at the From end as a join corridor,
        /// else at the To end as a fork corridor, else a corridor through both ends. The rows are recorded per member and,
        /// last, on the spine, and the whole bundle must fit the slide's flow body.
        /// </summary>
        private void Bundle(NodeId u, NodeId v, List<EdgePlan> edges, List<Side> pairs, Dyadic c)
        {
            // Ties in label order fall back to the edge id's ordinal order, so the spine and every
            // row are deterministic.
            var ordered = edges.OrderBy(p => p, Comparer<EdgePlan>.Create(CompareLabels)).ThenBy(p => p.Spec.Id, EdgeId.Ordinal).ToList();
            var spine = ordered[0];
            Set(spine, Shape.Down, Side.Bottom, Side.Top, 1);
            var corridors = new List<Side>();
            var lines = new List<string>();
            // Pair members take the positions right after the spine, so pairs must not outnumber
            // the other members.
            var f = 1;
            foreach (var side in pairs)
            {
                var q = ordered[f++];
                q.CorridorOffset = BundleCorridor(c, spine, q);
                // Left corridors take sign 1 and right ones -1, the same convention used for every
                // corridor below.
                Set(q, Shape.ForwardU, side, side, side == Side.Left ? 1 : -1);
                corridors.Add(side);
                lines.Add($"{q.Spec.Id.Value} ForwardU {side}");
            }
            // Created lazily and shared across bundles, so entries from earlier bundles are kept.
            _4.Bundle ??= new Dictionary<EdgeId, (Dyadic, Dyadic)>();
            _4.Spines ??= new Dictionary<EdgeId, (Dyadic, Dyadic)>();
            var fork = Zero;
            var join = Zero;
            for (; f < ordered.Count; f++)
            {
                var q = ordered[f];
                _b.Step();
                q.CorridorOffset = BundleCorridor(c, spine, q);
                if (FreeCorridorSide(u, corridors) is { } near)
                {
                    // The first join row sits at LT and each later one JunctionSpacing further,
                    // giving LT, LT + JunctionSpacing, and so on.
                    join = join.Sign == 0 ? LT : Add(join, JunctionSpacing);
                    _4.Bundle[q.Spec.Id] = (Zero, join);
                    BundleTree(true, v, Side.Top);
                    SetShared(q, Shape.JoinCorridor, near, Side.Top, near == Side.Left ? 1 : -1, join: true);
                    corridors.Add(near);
                    lines.Add($"{q.Spec.Id.Value} fan-in from {near} of {u.Value}, join junction {join.ToFractionString()} above {v.Value}");
                }
                else if (FreeCorridorSide(v, corridors) is { } far)
                {
                    fork = fork.Sign == 0 ? LT : Add(fork, JunctionSpacing);
                    _4.Bundle[q.Spec.Id] = (fork, Zero);
                    BundleTree(false, u, Side.Bottom);
                    SetShared(q, Shape.ForkCorridor, Side.Bottom, far, far == Side.Left ? 1 : -1, join: false);
                    corridors.Add(far);
                    lines.Add($"{q.Spec.Id.Value} fan-out into {far} of {v.Value}, fork junction {fork.ToFractionString()} below {u.Value}");
                }
                else
                {
                    // Takes Left, else Right, else null; the From and To ends' free sides are not
                    // consulted here.
                    var side = corridors.Contains(Side.Left) ? (corridors.Contains(Side.Right) ? (Side?)null : Side.Right) : Side.Left;
                    if (side is not { } w)
                        throw new Failure("ParallelBundleExhausted", $"parallel edge {q.Spec.Id.Value} from {u.Value} to {v.Value} shares both ends with the straight member {spine.Spec.Id.Value} and finds no cross side for its corridor; both carry the group's other corridors");
                    // A loop corridor adds a row on both the fork and the join side, so it pushes
                    // both counters on.
                    fork = fork.Sign == 0 ? LT : Add(fork, JunctionSpacing);
                    join = join.Sign == 0 ? LT : Add(join, JunctionSpacing);
                    _4.Bundle[q.Spec.Id] = (fork, join);
                    var sender = BundleTree(false, u, Side.Bottom);
                    var recipient = BundleTree(true, v, Side.Top);
                    // The loop belongs to both trees but its Tree points at the To end's join
                    // tree.
                    sender.Members.Add(q);
                    recipient.Members.Add(q);
                    q.Tree = recipient;
                    q.Shape = Shape.LoopCorridor;
                    q.From = Side.Bottom;
                    q.To = Side.Top;
                    q.Sign = w == Side.Left ? 1 : -1;
                    q.Assigned = true;
                    corridors.Add(w);
                    lines.Add($"{q.Spec.Id.Value} shares both ends through a corridor on {w}, fork junction {fork.ToFractionString()} below {u.Value}, join junction {join.ToFractionString()} above {v.Value}");
                }
            }
            // The spine stores the deepest fork and join rows handed out, both Zero when only the
            // spine and pair members exist.
            _4.Spines[spine.Spec.Id] = (fork, join);
            Note($"parallel-bundles/1 {u.Value}>{v.Value}", $"spine {spine.Spec.Id.Value} straight; " + string.Join("; ", lines));
            // BundleCentres already counts the ends' HalfHeights in its spans, so they are added
            // here a second time.
            var branch = Add(Add(BundleCentres(u, v, ordered), HH(u)), HH(v));
            // The flow body is the inner height less the stroke thickness and a header inset at
            // each end.
            var available = Sub(Sub(Sub(_inner.MaxY, _inner.MinY), _thickness), Twice(HeaderInset));
            if (branch > available)
                throw new Failure("BundleBranchTooShort", $"the bundle of {Inv.S(ordered.Count)} parallel edges from {u.Value} to {v.Value} needs {branch.ToFractionString()} along the flow for its members' private branches and labels with their clearances; the slide's flow body holds {available.ToFractionString()}");
        }

        /// <summary>The first of Left and Right that is free at this end and holds no corridor of the group yet.</summary>
        private Side? FreeCorridorSide(NodeId n, List<Side> corridors)
        {
            // Left is tried before Right, so the first corridor always favours Left.
            foreach (var side in new[] { Side.Left, Side.Right })
                if (Free(n, side) && !corridors.Contains(side)) return side;
            return null;
        }

        /// <summary>The tree at this end and place, marked as a bundle's.</summary>
        private TreePlan BundleTree(bool join, NodeId n, Side s)
        {
            var t = TreeAt(join, n, s);
            t.Bundle = true;
            return t;
        }

        /// <summary>
        /// The offset a bundle corridor sits at (<c>structural-scheme.md §8.3c</c>): when both it and the spine carry labels,
        /// at least the rounded-up sum of half of each one's fork row and twice the label ink; otherwise <paramref name="c"/>.
        /// </summary>
        private Dyadic BundleCorridor(Dyadic c, EdgePlan spine, EdgePlan p)
            => spine.Spec.HasLabel && p.Spec.HasLabel
            ? Max(c, CeilInt(Add(Add(Half(_label[spine.Spec.Id].Item1), Half(_label[p.Spec.Id].Item1)), Twice(LabelInk))))
            : c;

        /// <summary>The span a home segment's siblings between the same ends ask of the shared branch, together with its own:
        /// the spine's demand where it has one, otherwise a bus's or a Top join's. Null when nothing asks.</summary>
        private Dyadic? SiblingDemand(EdgePlan p)
        {
            var (u, t) = (p.Spec.From, p.Spec.To);
            Dyadic? need = null;
            foreach (var h in AllSorted().Where(q => IsSibling(p, q)).ToArray())
            {
                _b.Step();
                if (UnderBoxesLabel(h))
                    Raise(ref need, Sub(Sub(Add(Add(BendClear, _label[h.Spec.Id].Item2), ArrowClear), HH(u)), HH(t)));
                else if (h.Shape == Shape.ForwardU && h.Spec.HasLabel)
                    Raise(ref need, Sub(Add(Add(_d, _label[h.Spec.Id].Item2), Add(LabelInk, HalfStroke)), HH(t)));
                if (h.Shape == Shape.JoinCorridor)
                    Raise(ref need, Add(h.Spec.HasLabel ? Add(Add(_d, _label[h.Spec.Id].Item2), Add(LabelInk, HalfStroke)) : Add(_d, HalfStroke), JoinRun(h)));
                if (h.Shape is Shape.ForkCorridor or Shape.LoopCorridor)
                    Raise(ref need, Sub(Sub(BundleFlowDemand(h), HH(u)), HH(t)));
            }
            // A spine's own demand settles the answer; bus and Top-join demands are then not
            // added.
            if (SpineDemand(p) is { } spine)
            {
                Raise(ref need, spine);
                return need;
            }
            if (p.Tree is { Bus: true })
                Raise(ref need, p.Spec.HasLabel ? Add(Add(Add(_d, _label[p.Spec.Id].Item2), LabelToJunction), p.Tree.Members.Count > 1 ? LT : Zero) : Add(_d, LT));
            else if (p.Tree is { Join: true, Place: Side.Top })
                Raise(ref need, p.Spec.HasLabel ? Add(Add(Add(_d, _label[p.Spec.Id].Item2), LabelToJunction), LT) : Add(LT, JunctionSpacing));
            return need;
        }
    }
}
