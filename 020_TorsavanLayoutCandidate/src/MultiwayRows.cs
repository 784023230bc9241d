/*
 * Emits separation constraint rows for one multiway decision to an IMultiwayRowHost, calling the
 * step callback before every row. Emit handles the flow-end structure first, as either a single
 * direct edge or a bus built by EmitBus. It then handles the right and left sides, each as a
 * direct edge or a spine built by EmitSpine. The flow-end pass fills a shared reach list with
 * cross variables and half-widths, and the spines later read that list to keep clear of them, so
 * this order is required. Every weight is a Dyadic, and any sum, difference or halving that leaves
 * that domain throws ArithmeticException.
 */
using System.Numerics;

using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Emits the separation rows for one multiway decision: the flow-end bus or
/// direct drop first, then the right and left side spines.
/// </summary>
internal static class MultiwayRows
{
    private static readonly Dyadic NodePair = Dyadic.FromInteger(16L);
    private static readonly Dyadic JunctionSpacing = Dyadic.FromInteger(19L);
    private static readonly Dyadic LabelInk = Dyadic.FromInteger(4L);
    private static readonly Dyadic LabelToRoute = Dyadic.Create((BigInteger)19, -2);
    private static readonly Dyadic LabelToJunction = Dyadic.Create((BigInteger)27, -1);
    private static readonly Dyadic HalfStroke = Dyadic.Create((BigInteger)3, -2);
    private static readonly Dyadic Terminal = Dyadic.FromInteger(3L);

    /// <summary>
    /// Turns a failed TryAdd into an exception, so no row is ever emitted with an undefined weight;
    /// Sub and Half do the same for their operations.
    /// </summary>
    private static Dyadic Add(Dyadic a, Dyadic b)
    {
        if (!Dyadic.TryAdd(a, b, out var sum))
        {
            throw new ArithmeticException("a multiway row weight left the Dyadic domain");
        }
        return sum;
    }

    private static Dyadic Sub(Dyadic a, Dyadic b)
    {
        if (!Dyadic.TrySubtract(a, b, out var difference))
        {
            throw new ArithmeticException("a multiway row weight left the Dyadic domain");
        }
        return difference;
    }

    private static Dyadic Half(Dyadic a)
    {
        if (!a.TryScaleByPowerOfTwo(-1, out var half))
        {
            throw new ArithmeticException("a multiway row weight left the Dyadic domain");
        }
        return half;
    }

    /// <summary>
    /// On a tie this returns a; the two values are equal, so the result is the same either way.
    /// </summary>
    private static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;

    internal static Dyadic Extent(MultiwayMember m, bool horizontal)
        => horizontal ? m.LabelW : m.LabelH;

    /// <summary>
    /// Picks which label dimension lies along the carrier segment. At site 0, corner and continue
    /// members carry their label horizontally; at other sites, direct, through and drop members do.
    /// </summary>
    internal static bool HorizontalCarrier(MultiwayStructure s, MultiwayMember m)
        => s.Site == 0
            ? m.Kind is MultiwayKind.Corner or MultiwayKind.Continue
            : m.Kind is MultiwayKind.Direct or MultiwayKind.Through or MultiwayKind.Drop;

    internal static (PrivateLabelCentring.Start, PrivateLabelCentring.End) Ends(MultiwayMember m)
        => m.Kind switch
        {
            MultiwayKind.Direct => (PrivateLabelCentring.Start.SourceEndpoint, PrivateLabelCentring.End.Target),
            MultiwayKind.Corner => (PrivateLabelCentring.Start.Boundary, PrivateLabelCentring.End.Bend),
            _ => (PrivateLabelCentring.Start.Boundary, PrivateLabelCentring.End.Target)
        };

    /// <summary>
    /// An unlabelled member gets a fixed minimum: unlabelled for a direct edge and lt for every
    /// other kind. A labelled member gets PrivateLabelCentring.Room, sized from its label extent
    /// along the carrier and the start and end kinds that Ends chooses.
    /// </summary>
    internal static Dyadic Need(MultiwayStructure s, MultiwayMember m, Dyadic d, Dyadic lt, Dyadic unlabelled)
    {
        if (!m.Labelled)
        {
            return m.Kind == MultiwayKind.Direct ? unlabelled : lt;
        }
        var (start, end) = Ends(m);
        return PrivateLabelCentring.Room(Extent(m, HorizontalCarrier(s, m)), start, end, d);
    }

    internal static void Emit(
        MultiwayDecisionPlan plan,
        IMultiwayRowHost host,
        Dyadic d,
        Dyadic lt,
        Dyadic unlabelled,
        Action step)
    {
        // Routes every row through step first, so step runs once for each emitted row, including
        // both halves of each Equal.
        void Row(MultiwayVar a, MultiwayVar b, int sign, Dyadic weight, string rule, bool band = false)
        {
            step();
            host.Row(a, b, sign, weight, rule, band);
        }
        // Expresses equality as two zero-weight rows in opposite directions.
        void Equal(MultiwayVar a, MultiwayVar b, string rule)
        {
            Row(a, b, 1, Dyadic.Zero, rule);
            Row(b, a, 1, Dyadic.Zero, rule);
        }

        // The minimum clearance between a spine and anything in reach. It is NodePair unless d
        // plus Terminal is larger.
        var gap = Max(NodePair, Add(d, Terminal));
        var reach = new List<(MultiwayVar Var, Dyadic HalfWidth, int Sign)>();
        var decision = plan.Decision;
        var flow = MultiwayVar.Flow(decision);
        var cross = MultiwayVar.Cross(decision);
        var flowEnd = plan.FlowEnd;
        // With no flow-end structure, nothing is added to reach, so the side spines emit no
        // MultiwaySpineClear rows.
        if (flowEnd is not null)
        {
            var direct = flowEnd.Direct;
            if (direct is not null)
            {
                var need = Need(flowEnd, direct, d, lt, unlabelled);
                // Places the direct target below the decision by the decision's half height, plus
                // the label need, plus the target's half height. The Equal that follows centres
                // the target under the decision.
                Row(MultiwayVar.Flow(direct.Target), flow, 1,
                    Add(Add(plan.HalfH, need), direct.TargetHalfH), "MultiwayDirectDown");
                Equal(MultiwayVar.Cross(direct.Target), cross, "MultiwayThrough");
                // Sign 0 marks an entry that both side spines must clear. A labelled direct edge
                // also adds half its label width.
                reach.Add((cross, direct.TargetHalfW, 0));
                if (direct.Labelled)
                {
                    reach.Add((cross, Half(direct.LabelW), 0));
                }
            }
            else
            {
                EmitBus(plan, flowEnd, host, d, lt, unlabelled, Row, Equal, reach);
            }
        }
        // The right side is handled before the left. Both read the same reach list, and nothing in
        // EmitSpine adds to it.
        foreach (var side in new[] { plan.Right, plan.Left })
        {
            if (side is null)
            {
                continue;
            }
            var sign = side.Sign;
            var direct = side.Direct;
            if (direct is not null)
            {
                var need = Need(side, direct, d, lt, unlabelled);
                // side.Sign sets which direction the target is pushed from the decision's cross
                // position.
                Row(MultiwayVar.Cross(direct.Target), cross, sign,
                    Add(Add(plan.HalfW, need), direct.TargetHalfW), "MultiwayDirectSide");
            }
            else
            {
                EmitSpine(plan, side, host, d, lt, unlabelled, gap, Row, Equal, reach);
            }
        }
    }

    private static void EmitBus(
        MultiwayDecisionPlan plan,
        MultiwayStructure s,
        IMultiwayRowHost host,
        Dyadic d,
        Dyadic lt,
        Dyadic unlabelled,
        Action<MultiwayVar, MultiwayVar, int, Dyadic, string, bool> row,
        Action<MultiwayVar, MultiwayVar, string> equal,
        List<(MultiwayVar Var, Dyadic HalfWidth, int Sign)> reach)
    {
        var decision = plan.Decision;
        var bus = MultiwayVar.Bus(s.Name);
        var flow = MultiwayVar.Flow(decision);
        var cross = MultiwayVar.Cross(decision);
        var labelHeight = Dyadic.Zero;
        var continues = false;
        // Looks only at the outermost member of each arm list. A labelled corner or continue there
        // raises labelHeight, and a continue there sets continues.
        foreach (var arms in new[] { s.Low, s.High })
        {
            if (arms.Count == 0)
            {
                continue;
            }
            var last = arms[arms.Count - 1];
            if (last.Labelled && last.Kind is MultiwayKind.Corner or MultiwayKind.Continue)
            {
                labelHeight = Max(labelHeight, last.LabelH);
            }
            continues |= last.Kind == MultiwayKind.Continue;
        }
        // The bus clears the decision by d plus Terminal when an arm continues, otherwise by d
        // plus HalfStroke. In both cases the clearance is at least d plus half the tallest end
        // label.
        var clearance = Max(Add(d, continues ? Terminal : HalfStroke), Add(d, Half(labelHeight)));
        // For example, a band below of 10, a half height of 6 and a clearance of 5 give a level of
        // max(lt, 9).
        var level = Max(lt, Add(Sub(host.BandBelow(decision), plan.HalfH), clearance));
        foreach (var arms in new[] { s.Low, s.High })
        {
            // A continue arm ends on the bus line, so its target's flow position is tied to the
            // bus.
            if (arms.Count > 0 && arms[arms.Count - 1].Kind == MultiwayKind.Continue)
            {
                equal(bus, MultiwayVar.Flow(arms[arms.Count - 1].Target), "MultiwayBusLevel");
            }
        }
        // This is the only row emitted with the band flag set.
        row(bus, flow, 1, Add(plan.HalfH, level), "MultiwayBusLevel", true);
        // The minimum distance under the bus for any target that hangs from it: half the end label
        // height plus d.
        var below = Add(Half(labelHeight), d);
        var through = s.Through;
        if (through is not null)
        {
            var need = Need(s, through, d, lt, unlabelled);
            row(MultiwayVar.Flow(through.Target), bus, 1,
                Add(through.TargetHalfH, Max(need, below)), "MultiwayThrough", false);
            equal(MultiwayVar.Cross(through.Target), cross, "MultiwayThrough");
            reach.Add((cross, through.TargetHalfW, 0));
            if (through.Labelled)
            {
                reach.Add((cross, Half(through.LabelW), 0));
            }
        }
        // previous resets for each arm list, so the low and high arms each measure their first
        // spacing from the decision's cross position.
        foreach (var arms in new[] { s.Low, s.High })
        {
            MultiwayMember? previous = null;
            foreach (var member in arms)
            {
                var sign = member.Sign;
                var target = MultiwayVar.Cross(member.Target);
                var junction = MultiwayVar.JunctionCross(s.Name, member.Edge);
                // Only a labelled drop contributes label width to the horizontal spacing.
                var dropLabel = member.Kind == MultiwayKind.Drop && member.Labelled
                    ? member.LabelW
                    : Dyadic.Zero;
                if (member.Kind is MultiwayKind.Drop or MultiwayKind.Corner)
                {
                    // A corner uses lt vertically, because its label lies on the horizontal leg
                    // and is handled through cornerNeed.
                    var need = member.Kind == MultiwayKind.Drop
                        ? Need(s, member, d, lt, unlabelled)
                        : lt;
                    row(MultiwayVar.Flow(member.Target), bus, 1,
                        Add(member.TargetHalfH, Max(need, below)), "MultiwayDrop", false);
                }
                // A continue member's target is positioned directly, not through a junction. It is
                // pushed out from the previous junction, or from the decision when it is the first
                // member.
                if (member.Kind == MultiwayKind.Continue)
                {
                    var need = Need(s, member, d, lt, unlabelled);
                    var from = cross;
                    if (previous is not null)
                    {
                        var previousLabel = previous.Kind == MultiwayKind.Drop && previous.Labelled
                            ? previous.LabelW
                            : Dyadic.Zero;
                        need = Max(need, Max(Add(previous.TargetHalfW, NodePair), Add(Half(previousLabel), d)));
                        from = MultiwayVar.JunctionCross(s.Name, previous.Edge);
                    }
                    else if (through is not null)
                    {
                        // The first continue must also clear the through target, and the through
                        // label when it has one.
                        need = Max(need, Max(
                            Add(through.TargetHalfW, NodePair),
                            through.Labelled ? Add(Half(through.LabelW), d) : Dyadic.Zero));
                    }
                    row(target, from, sign, Add(need, member.TargetHalfW), "MultiwayContinueReach", false);
                    reach.Add((target, member.TargetHalfW, sign));
                    previous = member;
                }
                else
                {
                    // Every member kind other than continue gets a junction on the bus, spaced
                    // from the decision or from the previous junction.
                    var cornerNeed = member.Kind == MultiwayKind.Corner && member.Labelled
                        ? Need(s, member, d, lt, unlabelled)
                        : Dyadic.Zero;
                    if (previous is null)
                    {
                        // For example, with no labels, lt 10 and a target half width of 12, the 12
                        // plus 8 term gives 20, which beats JunctionSpacing. LabelToRoute can
                        // still raise the result.
                        var spacing = Max(
                            Max(JunctionSpacing, lt),
                            Max(Add(Max(member.TargetHalfW, Half(dropLabel)), Half(NodePair)),
                                Add(Half(dropLabel), LabelToRoute)));
                        spacing = Max(spacing, cornerNeed);
                        if (through is not null)
                        {
                            var throughLabel = through.Labelled ? through.LabelW : Dyadic.Zero;
                            spacing = Max(spacing, Add(Add(through.TargetHalfW, NodePair), member.TargetHalfW));
                            spacing = Max(spacing, Add(Add(Half(throughLabel), LabelInk), Half(dropLabel)));
                            spacing = Max(spacing, Add(Add(Half(throughLabel), d), member.TargetHalfW));
                            spacing = Max(spacing, Add(Add(through.TargetHalfW, d), Half(dropLabel)));
                            spacing = Max(spacing, Add(Half(throughLabel), LabelToRoute));
                        }
                        row(junction, cross, sign, spacing, "MultiwayArmReach", false);
                    }
                    else
                    {
                        var previousLabel = previous.Kind == MultiwayKind.Drop && previous.Labelled
                            ? previous.LabelW
                            : Dyadic.Zero;
                        // The spacing between neighbouring junctions is the largest of these:
                        // clearing both targets plus NodePair, separating the two drop labels by
                        // LabelInk, keeping each label at least d from the other target, keeping
                        // both labels off the route, and fitting a corner label.
                        var spacing = Max(JunctionSpacing, Add(Add(previous.TargetHalfW, NodePair), member.TargetHalfW));
                        spacing = Max(spacing, Add(Add(Half(previousLabel), LabelInk), Half(dropLabel)));
                        spacing = Max(spacing, Add(Add(Half(previousLabel), d), member.TargetHalfW));
                        spacing = Max(spacing, Add(Add(previous.TargetHalfW, d), Half(dropLabel)));
                        spacing = Max(spacing, Max(Add(Half(previousLabel), LabelToRoute), Add(Half(dropLabel), LabelToRoute)));
                        spacing = Max(spacing, cornerNeed);
                        row(junction, MultiwayVar.JunctionCross(s.Name, previous.Edge), sign, spacing,
                            "MultiwayArmSpacing", false);
                    }
                    // The target sits exactly under its junction on the cross axis.
                    equal(junction, target, "MultiwayJunction");
                    reach.Add((target, member.TargetHalfW, sign));
                    // A labelled drop widens what the spine must clear around the junction by half
                    // its label width.
                    if (dropLabel.Sign > 0)
                    {
                        reach.Add((junction, Half(dropLabel), sign));
                    }
                    previous = member;
                }
            }
        }
    }

    private static void EmitSpine(
        MultiwayDecisionPlan plan,
        MultiwayStructure s,
        IMultiwayRowHost host,
        Dyadic d,
        Dyadic lt,
        Dyadic unlabelled,
        Dyadic gap,
        Action<MultiwayVar, MultiwayVar, int, Dyadic, string, bool> row,
        Action<MultiwayVar, MultiwayVar, string> equal,
        List<(MultiwayVar Var, Dyadic HalfWidth, int Sign)> reach)
    {
        var sign = s.Sign;
        var decision = plan.Decision;
        var spine = MultiwayVar.Spine(s.Name);
        var flow = MultiwayVar.Flow(decision);
        var cross = MultiwayVar.Cross(decision);
        // Reads only the Low list. Its last member decides the end label width and the clearance.
        var last = s.Low.Count > 0 ? s.Low[s.Low.Count - 1] : null;
        var labelWidth = last is not null && last.Labelled
            && last.Kind is MultiwayKind.Corner or MultiwayKind.Continue
            ? last.LabelW
            : Dyadic.Zero;
        // When the spine ends in a continue, it must also clear that target's half width, not just
        // half the end label.
        var clear = last is not null && last.Kind == MultiwayKind.Continue
            ? Max(Half(labelWidth), last.TargetHalfW)
            : Half(labelWidth);
        // Offsets the spine from the decision by the decision's half width plus the larger of lt
        // and d plus half the end label width.
        row(spine, cross, sign, Add(plan.HalfW, Max(lt, Add(d, Half(labelWidth)))), "MultiwaySpineReach", false);
        // Clears every reach entry on this side or in the centre (sign 0), and skips entries on
        // the opposite side. For example, a half width of 10, a gap of 16 and a clear value of 5
        // give 31.
        foreach (var (other, halfWidth, side) in reach)
        {
            if (side == 0 || side == sign)
            {
                row(spine, other, sign, Add(Add(halfWidth, gap), clear), "MultiwaySpineClear", false);
            }
        }
        var through = s.Through;
        if (through is not null)
        {
            var need = Need(s, through, d, lt, unlabelled);
            row(MultiwayVar.Cross(through.Target), spine, sign, Add(need, through.TargetHalfW), "MultiwaySideReach", false);
        }
        // previous tracks only non-continue targets, so a continue is measured from the last
        // junction member, or from the decision.
        NodeId? previous = null;
        var previousLabel = Dyadic.Zero;
        foreach (var member in s.Low)
        {
            var memberFlow = MultiwayVar.Flow(member.Target);
            // A continue runs straight down the spine: its cross position equals the spine, and
            // its flow position comes below the previous member.
            if (member.Kind == MultiwayKind.Continue)
            {
                var need = Need(s, member, d, lt, unlabelled);
                var from = previous is not null ? MultiwayVar.Flow(previous) : flow;
                row(memberFlow, from, 1,
                    Add(member.TargetHalfH, Max(need, Add(Half(previousLabel), d))), "MultiwaySpineEnd", false);
                equal(MultiwayVar.Cross(member.Target), spine, "MultiwaySpineEnd");
            }
            else
            {
                // A drop or corner target goes beyond the spine in the side direction. Its
                // junction on the spine shares the target's flow position.
                var need = member.Kind == MultiwayKind.Drop ? Need(s, member, d, lt, unlabelled) : lt;
                row(MultiwayVar.Cross(member.Target), spine, sign,
                    Add(Max(need, Add(Half(labelWidth), d)), member.TargetHalfW), "MultiwaySideReach", false);
                equal(MultiwayVar.JunctionFlow(s.Name, member.Edge), memberFlow, "MultiwayJunction");
                // The spine runs along the flow axis, so drop labels stack by their height here,
                // where the bus uses their width.
                var dropLabel = member.Kind == MultiwayKind.Drop && member.Labelled
                    ? member.LabelH
                    : Dyadic.Zero;
                var cornerNeed = member.Kind == MultiwayKind.Corner && member.Labelled
                    ? Need(s, member, d, lt, unlabelled)
                    : Dyadic.Zero;
                if (previous is not null)
                {
                    var spacing = Max(JunctionSpacing, Add(Add(HalfHOf(s, previous), NodePair), member.TargetHalfH));
                    spacing = Max(spacing, Add(Add(Half(previousLabel), LabelInk), Half(dropLabel)));
                    spacing = Max(spacing, Add(Add(Half(previousLabel), d), member.TargetHalfH));
                    spacing = Max(spacing, Add(Add(HalfHOf(s, previous), d), Half(dropLabel)));
                    row(memberFlow, MultiwayVar.Flow(previous), 1, Max(spacing, cornerNeed), "MultiwaySpine", false);
                }
                else
                {
                    // The first junction is measured from the decision's flow position by
                    // JunctionSpacing or the corner need, with no half-height term.
                    row(memberFlow, flow, 1, Max(JunctionSpacing, cornerNeed), "MultiwaySpine", false);
                }
                previous = member.Target;
                previousLabel = dropLabel;
            }
        }
    }

    /// <summary>
    /// Returns the half height of the first Low member whose target matches, or zero if none
    /// matches. Callers pass targets taken from s.Low.
    /// </summary>
    private static Dyadic HalfHOf(MultiwayStructure s, NodeId target)
    {
        foreach (var member in s.Low)
        {
            if (member.Target.Equals(target))
            {
                return member.TargetHalfH;
            }
        }
        return Dyadic.Zero;
    }
}
