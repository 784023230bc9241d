/*
 * Splits a canonical node order into bands by cut positions and builds laned-fold layout proposals
 * from the chosen splits. The constructor derives each node's position, the forward (non-return)
 * edges and the sink nodes. CompositionsAt enumerates legal cut sets, ranks them and numbers them
 * as compositions. Build runs up to three construction vectors on one composition, each solved
 * through difference systems, and Bind turns planned coordinates into a candidate and an envelope.
 * The per-build fields _bent, _forks, _channelVars and _channels carry jog state between those
 * steps. Loops call StageBudget.Step, so running out of budget surfaces as a StopException that
 * both public entry points turn into an Interrupted result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public sealed partial class LanedFoldUnit
{
  /// <summary>
  /// Precomputes the lookups that the later enumeration and construction read without further
  /// checks. _d is a value used directly in every gap sum, so it is not null-checked like the
  /// reference arguments.
  /// </summary>
  public LanedFoldUnit(AdaptedRequest adapted, AdmittedContext context, Prepass4 prepass, Dyadic d)
  {
    ArgumentNullException.ThrowIfNull(adapted);
    ArgumentNullException.ThrowIfNull(context);
    ArgumentNullException.ThrowIfNull(prepass);
    _a = adapted;
    _ctx = context;
    // Length of the final arrival segment for the admitted rung; end-around clearance and
    // TailReach use it as a lower bound.
    _arrival = Convention.LastSegment(context.Rung);
    _req = adapted.Request;
    _map = _req.Map;
    _d = d;
    _order = prepass.CanonicalOrder;
    _n = _order.Length;
    // Maps each node to its index in the canonical order, so a cut at position p starts a new band
    // with node _order[p].
    for (int i = 0; i < _n; i++) _pos[_order[i]] = i;
    foreach (var r in prepass.Returns) _returns.Add(r.Edge);
    // Forward edges are all request edges whose id is not a prepass return; spans, arrivals and
    // jogs only look at these.
    foreach (var e in _req.Edges) if (!_returns.Contains(e.Id)) _forward.Add(e);
    _blocks = prepass.Blocks;
    // A sink starts as every node and loses any node that is the source of an edge. The target of
    // a return edge also loses sink status, so a node whose only outgoing link is a return still
    // does not count as a sink.
    foreach (var nd in _req.Nodes) _sinks.Add(nd.Id);
    foreach (var e in _req.Edges)
    {
      _sinks.Remove(e.From);
      if (_returns.Contains(e.Id)) _sinks.Remove(e.To);
    }
  }

  /// <summary>
  /// A non-null Limit makes CompositionsAt yield nothing.
  /// </summary>
  public string Limit { get; private set; }

  /// <summary>
  /// Lists the k-band compositions as k-1 cut positions, numbered from first in rank order. The End
  /// value reports whether enumeration finished or the budget stopped it; on a stop the list holds
  /// whatever was built before the stop.
  /// </summary>
  public (FoldStepEnd End, List<LanedComposition> Compositions) CompositionsAt(
    int k, int first, StageBudget b)
  {
    ArgumentNullException.ThrowIfNull(b);
    var compositions = new List<LanedComposition>();
    // Fewer than two bands needs no cut, and more bands than nodes would leave a band empty, so
    // both return an empty Done result.
    if (Limit != null || k < 2 || k > _n) return (FoldStepEnd.Done, compositions);
    try
    {
      b.Enter(StagePhase.FoldPrepass);
      var sets = new List<ImmutableArray<int>>();
      // Cuts are chosen from positions 1 to _n-1, since a cut at 0 would make the first band
      // empty.
      Enumerate(1, k - 1, new List<int>(), new int[_intervals.Length], sets, b);
      var ranked = new List<(ImmutableArray<int> Cuts, int Turns, Dyadic Span, Dyadic Width)>();
      foreach (var set in sets)
      {
        b.Step();
        var (turns, span, width) = Rank(set, b);
        // Cut sets whose tallest band exceeds the room are dropped and counted, not ranked.
        if (span > _room) { SkippedBySpan++; continue; }
        ranked.Add((set, turns, span, width));
      }
      // Ranks by fewest turns, then the smallest tallest band, then the least difference between
      // the tallest and shortest bands.
      ranked.Sort((x, y) =>
      {
        int key;
        if ((key = x.Turns.CompareTo(y.Turns)) != 0) return key;
        if ((key = x.Span.CompareTo(y.Span)) != 0) return key;
        if ((key = x.Width.CompareTo(y.Width)) != 0) return key;
        // On a full tie the cut lists are compared from their first entry with y before x, so the
        // set with the later cut ranks first. Example: with equal keys, cuts [4] rank ahead of
        // [3].
        for (int i = 0; i < x.Cuts.Length; i++)
          if ((key = y.Cuts[i].CompareTo(x.Cuts[i])) != 0) return key;
        return 0;
      });
      // Charges an n·log n sorting cost, with a floor of one unit. Example: 5 ranked sets charge 5
      // × 3 = 15 units.
      b.Charge(Math.Max(1L, ranked.Count * CeilLog2(ranked.Count)));
      int index = first;
      for (int p = 0; p < ranked.Count; p++)
      {
        b.Step();
        var forms = new string[k - 1];
        // Every band boundary is given the serpentine form.
        for (int i = 0; i < k - 1; i++) forms[i] = "serpentine";
        compositions.Add(new LanedComposition(index++, k, p, ranked[p].Cuts, [.. forms]));
      }
      return (FoldStepEnd.Done, compositions);
    }
    catch (StageBudget.StopException)
    {
      // The list returned here may be partial, holding only the compositions numbered before the
      // stop.
      return (FoldStepEnd.Interrupted, compositions);
    }
  }

  /// <summary>
  /// Smallest x with 2^x ≥ n, never less than 1. Example: n = 5 gives 3, and n = 0 or 1 gives 1.
  /// </summary>
  private static long CeilLog2(int n) { long x = 0; while ((1L << (int)x) < n) x++; return Math.Max(1L, x); }

  /// <summary>
  /// Depth-first choice of `left` more cuts, in increasing order, starting at position `first`.
  /// portsUsed[i] counts the chosen cuts inside interval i, where a cut p lies inside an interval
  /// when From &lt; p ≤ To. An interval may hold at most one cut, and each backward interval must
  /// hold exactly one. Complete sets are appended to `sets`.
  /// </summary>
  private void Enumerate(int first, int left, List<int> chosen, int[] portsUsed,
    List<ImmutableArray<int>> sets, StageBudget b)
  {
    b.Step();
    // A complete set is kept only if every backward interval received a cut.
    if (left == 0)
    {
      for (int i = 0; i < _intervals.Length; i++)
      {
        b.Step();
        if (_intervals[i].Backward && portsUsed[i] == 0) return;
      }
      sets.Add([.. chosen]);
      return;
    }
    // The upper bound leaves room for the remaining cuts. Example: with _n = 6 and two cuts left,
    // p stops at 4, so the next cut can still be 5.
    for (int p = first; p <= _n - left; p++)
    {
      b.Step();
      bool stranded = false;
      // A backward interval ending before p can never receive a later cut, because cuts only
      // increase. The whole branch is abandoned, not just position p, since every larger p strands
      // it as well.
      for (int i = 0; i < _intervals.Length && !stranded; i++)
        stranded = _intervals[i].Backward && _intervals[i].To < p && portsUsed[i] == 0;
      if (stranded) return;
      // Illegal positions are skipped, but the stranded test above still runs for them.
      if (!_legal[p]) continue;
      bool twice = false;
      for (int i = 0; i < _intervals.Length; i++)
      {
        b.Step();
        // The counts are raised for every interval containing p, even when p is rejected as a
        // second cut. The loop below then lowers them all, so portsUsed is the same after each
        // iteration as before it.
        if (_intervals[i].From < p && p <= _intervals[i].To && ++portsUsed[i] > 1) twice = true;
      }
      if (!twice)
      {
        chosen.Add(p);
        Enumerate(p + 1, left - 1, chosen, portsUsed, sets, b);
        chosen.RemoveAt(chosen.Count - 1);
      }
      // Undoes this position's increments before the next candidate position is tried.
      for (int i = 0; i < _intervals.Length; i++)
        if (_intervals[i].From < p && p <= _intervals[i].To) portsUsed[i]--;
    }
  }

  /// <summary>
  /// Band index of a position: the number of cuts at or before it. Example: cuts [3, 7] put
  /// position 5 in band 1 and position 7 in band 2.
  /// </summary>
  private static int BandAt(IReadOnlyList<int> cuts, int position)
  {
    int band = 0;
    foreach (int c in cuts) if (position >= c) band++;
    return band;
  }

  /// <summary>
  /// Sums the turn cost of each cut and measures each band's span. Bands run from 0 to the first
  /// cut, between consecutive cuts, and from the last cut to _n.
  /// </summary>
  private (int Turns, Dyadic Span, Dyadic Width) Rank(ImmutableArray<int> cuts, StageBudget b)
  {
    int turns = 0;
    foreach (int c in cuts) turns += _turns[c];
    var spans = new List<Dyadic>();
    int start = 0;
    foreach (int end in cuts.Append(_n))
    {
      spans.Add(Span(start, end, b));
      start = end;
    }
    var span = spans.Aggregate((x, y) => x >= y ? x : y);
    var width = spans.Aggregate((x, y) => x <= y ? x : y);
    // Width is the tallest band less the shortest. Example: band spans 96 and 40 give span 96 and
    // width 56.
    return (turns, span, Sub(span, width));
  }

  /// <summary>
  /// Estimates a band's height by placing each node's centre in canonical order, using only forward
  /// edges whose source is already placed in this band. A same-lane source pushes the node below
  /// it. A cross-lane source holds it on the same level.
  /// </summary>
  private Dyadic Span(int first, int pastLast, StageBudget b)
  {
    var y = new Dictionary<NodeId, Dyadic>();
    Dyadic height = Zero;
    for (int p = first; p < pastLast; p++)
    {
      b.Step();
      var n = _order[p];
      var nodeHalf = HalfOf(n).Height;
      // With no incoming constraint, the node's centre sits half its height from the band top.
      Dyadic reach = nodeHalf;
      foreach (var e in _forward)
      {
        b.Step();
        if (!e.To.Equals(n) || !y.TryGetValue(e.From, out var before)) continue;
        // Example of the same-lane case: with half heights of 20 and a gap of 16, a source centred
        // at 20 gives 20 + 20 + 16 + 20 = 76, so this node's bottom is at 96.
        var candidate = _req.Node(e.From).Lane.Equals(_req.Node(n).Lane)
          ? Add(Add(Add(before, HalfOf(e.From).Height), LinkGap(e)), nodeHalf)
          : before;
        if (candidate > reach) reach = candidate;
      }
      y[n] = reach;
      var bottom = Add(reach, nodeHalf);
      if (bottom > height) height = bottom;
    }
    return height;
  }

  /// <summary>
  /// Dyadic arithmetic that cannot be represented becomes a DomainExceeded refusal rather than an
  /// overflow.
  /// </summary>
  private static Dyadic Add(Dyadic a, Dyadic b) { if (!Dyadic.TryAdd(a, b, out var s)) throw new Refused("DomainExceeded", a + " + " + b); return s; }
  private static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);
  /// <summary>
  /// Halving can leave the dyadic domain too, and that also becomes a DomainExceeded refusal.
  /// </summary>
  private static Dyadic Half(Dyadic a) { if (!a.TryScaleByPowerOfTwo(-1, out var h)) throw new Refused("DomainExceeded", "half of " + a); return h; }
  private static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;
  private static Dyadic Min(Dyadic a, Dyadic b) => a <= b ? a : b;

  /// <summary>
  /// Vertical gap between two stacked nodes joined by an edge. Unlabelled edges take the larger of
  /// _d + 8 and 16. Labelled edges take the centred gap for their label height.
  /// </summary>
  private Dyadic LinkGap(EdgeSpec e)
  {
    if (!e.HasLabel) return Max(Add(_d, Inset), NodeGap);
    return StructuralProducer.CentredGap(_d, LabelOf(e.Id).Height, GapAlternative.Gmin);
  }

  /// <summary>
  /// Turns one composition into a proposal, never throwing for a refusal or a budget stop. Vector 0
  /// is the ordinary construction. Vector 1 forces sink arrivals and runs only if some edge takes
  /// arrivals. Vector 2 is the selective form and runs only when Jogs is set and some arrival is
  /// optional. Each failure message is chained into the next refusal's text.
  /// </summary>
  public StructuralProposal Build(LanedComposition c, GapAlternative gap, StageBudget b)
  {
    ArgumentNullException.ThrowIfNull(c);
    ArgumentNullException.ThrowIfNull(b);
    var slot = new ProposalSlot(_d, gap, SpacingPolicy.PerPairMinimum, c.Index, 0);
    var diag = new SortedDictionary<string, string>(StringComparer.Ordinal);
    int vectorsTried = 0;
    int planned = 0;
    try
    {
      b.Enter(StagePhase.Factory);
      // planned is 2 when a forced-arrivals retry exists and 1 otherwise. It stays 0 if the budget
      // stops while it is being counted.
      planned = SinkArrivalsOffered(c, b) ? 2 : 1;
      ProposalEnvelope envelope;
      // The catch filter lets a refusal with planned == 1 pass straight through to the outer
      // Refused handler.
      try { envelope = Construct(c, gap, b, diag, forceArrivals: false); }
      catch (Refused rejected) when (planned == 2)
      {
        Note(diag, "construction vector 0", rejected.Outcome + ": " + rejected.Message);
        vectorsTried = 1;
        // vectorsTried is advanced before each retry so that a budget stop inside it reports the
        // right vector.
        try { envelope = Construct(c, gap, b, diag, forceArrivals: true); }
        catch (Refused selectiveless)
        {
          // Without jogs, or with every arrival needed, no third vector exists, so the refusal
          // carries both earlier reasons.
          if (!Jogs || !SelectiveOffered(c, b))
            throw new Refused(selectiveless.Outcome,
              "with sink arrivals: " + selectiveless.Message + "; with the ordinary constructions: " + rejected.Outcome + " " + rejected.Message);
          Note(diag, "construction vector 1", selectiveless.Outcome + ": " + selectiveless.Message);
          vectorsTried = 2;
          planned = 3;
          // The third vector raises planned to 3 only here, after both earlier vectors have
          // failed.
          try { envelope = Construct(c, gap, b, diag, forceArrivals: true, selective: true); }
          catch (Refused withoutJogs)
          {
            throw new Refused(withoutJogs.Outcome,
              "with selective sink arrivals: " + withoutJogs.Message + "; with sink arrivals: " + selectiveless.Outcome + " " + selectiveless.Message + "; with the ordinary constructions: " + rejected.Outcome + " " + rejected.Message);
          }
        }
      }
      return new StructuralProposal
      {
        Slot = slot, Envelope = envelope,
        Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
      };
    }
    catch (Refused r)
    {
      return new StructuralProposal
      {
        Slot = slot, Outcome = r.Outcome,
        Detail = "laned-fold/1 composition " + c + ": " + r.Message,
        Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
      };
    }
    catch (StageBudget.StopException x)
    {
      // Example: a stop during vector 1 of 3 reads "construction vector 1 of 3 stopped, 1
      // unsearched".
      return new StructuralProposal
      {
        Slot = slot, Outcome = "Interrupted",
        Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
        Detail = x.Phase + " " + x.Stop + (planned == 0
          ? "; stopped before its construction vectors were counted"
          : "; construction vector " + Inv.S(vectorsTried) + " of " + Inv.S(planned) + " stopped, "
            + Inv.S(planned - vectorsTried - 1) + " unsearched"),
      };
    }
  }

  /// <summary>
  /// True when the edge stays in one lane, runs forward in canonical order, and no other node of
  /// that lane lies between its ends in the order.
  /// </summary>
  private bool PlainColumn(EdgeSpec e, StageBudget b)
  {
    var lane = _req.Node(e.From).Lane;
    if (!Equals(lane, _req.Node(e.To).Lane) || _pos[e.To] < _pos[e.From]) return false;
    for (int p = _pos[e.From] + 1; p < _pos[e.To]; p++)
    {
      b.Step();
      if (Equals(_req.Node(_order[p]).Lane, lane)) return false;
    }
    return true;
  }

  /// <summary>
  /// An edge takes sink arrivals when its target is a sink, both ends fall in the same band, and it
  /// cannot run as a plain column.
  /// </summary>
  private bool TakesArrivals(EdgeSpec e, IReadOnlyList<int> cuts, StageBudget b) =>
    _sinks.Contains(e.To) && BandAt(cuts, _pos[e.From]) == BandAt(cuts, _pos[e.To]) && !PlainColumn(e, b);

  /// <summary>
  /// Decides whether the forced-arrivals vector is worth planning in Build.
  /// </summary>
  private bool SinkArrivalsOffered(LanedComposition c, StageBudget b)
  {
    foreach (var e in _forward)
    {
      b.Step();
      if (TakesArrivals(e, c.Cuts, b)) return true;
    }
    return false;
  }

  /// <summary>
  /// The larger of the arrival segment and a fixed floor, which depends on whether _d equals the
  /// default departure.
  /// </summary>
  private Dyadic TailReach => Max(_arrival, Dyadic.FromInteger(_d == Convention.DepartureDefault ? 15 : 9));

  /// <summary>
  /// Vertical extent of an edge's run from the source's flow-end side to the target's flow-start
  /// side. sign &gt; 0 means the flow runs toward larger y. The result is ordered low to high
  /// whichever way the flow runs.
  /// </summary>
  private (Dyadic Lo, Dyadic Hi) SegmentFlow(EdgeSpec e, Dictionary<NodeId, Dyadic> y, int sign)
  {
    var leave = sign > 0 ? Add(y[e.From], HalfOf(e.From).Height) : Sub(y[e.From], HalfOf(e.From).Height);
    var enter = sign > 0 ? Sub(y[e.To], HalfOf(e.To).Height) : Add(y[e.To], HalfOf(e.To).Height);
    return (Min(leave, enter), Max(leave, enter));
  }

  /// <summary>
  /// Provenance for a difference constraint: a rule name and a single key, shown in conflict
  /// messages.
  /// </summary>
  private static ConstraintProvenance<string, string> W(string rule, string key) =>
    new ConstraintProvenance<string, string>(rule, [key], false);

  /// <summary>
  /// A later note under the same key replaces the earlier one.
  /// </summary>
  private static void Note(SortedDictionary<string, string> diag, string key, string value) => diag[key] = value;

  private enum Shape { Column, HandOff, StraightJoin, SinkStraight, SinkTurn, Jog, EndAround }

  /// <summary>
  /// The planned shape of one edge, with the node sides it leaves and enters.
  /// </summary>
  private sealed record EdgeBuild(Shape Shape, Side From, Side To);

  /// <summary>
  /// Internal refusal; Outcome is the code reported on the proposal, and the message is the
  /// human-readable detail.
  /// </summary>
  private sealed class Refused : Exception
  {
    public Refused(string outcome, string detail) : base(detail) { Outcome = outcome; }
    public string Outcome { get; }
  }

  /// <summary>
  /// Geometry constants in layout units, kept as dyadics so that sums stay exact.
  /// </summary>
  private static readonly Dyadic Zero = Dyadic.Zero;
  private static readonly Dyadic HalfStroke = Dyadic.Create(3, -2);     // 3/4
  private static readonly Dyadic ArrowHalf = Dyadic.FromInteger(3);     // 3
  private static readonly Dyadic ArrowLength = Dyadic.FromInteger(8);   // 8
  private static readonly Dyadic NodeGap = Dyadic.FromInteger(16);      // 16
  private static readonly Dyadic Inset = Dyadic.FromInteger(8);         // 8
  private static readonly Dyadic LabelInset = Dyadic.FromInteger(4);    // 4
  private static readonly Dyadic Quarter = Dyadic.Create(1, -2);        // 1/4
  private static readonly Comparer<int> IntOrder = Comparer<int>.Create((p, q) => p.CompareTo(q));
  private static readonly Comparer<Dyadic> DyadicOrder =
    Comparer<Dyadic>.Create((p, q) => p.CompareTo(q));
  private static readonly Dyadic BendTrim = Dyadic.Create(19, -2);      // the rounded turn, 19/4

  /// <summary>
  /// Count of cut sets dropped by CompositionsAt because their tallest band exceeded _room.
  /// </summary>
  public long SkippedBySpan { get; private set; }

  public string Summary { get; private set; } = "";

  private readonly AdaptedRequest _a;
  private readonly AdmittedContext _ctx;
  private readonly Dyadic _arrival;
  private readonly DomainRequest _req;
  private readonly Torsavan.Layout.Model.Frames.FrameMap _map;
  private readonly Dyadic _d;
  private readonly ImmutableArray<NodeId> _order;
  private readonly ImmutableArray<ThreeWayBlock> _blocks;
  private readonly int _n;
  /// <summary>
  /// Height available to the node flow; both span gates compare against it.
  /// </summary>
  private Dyadic _room;
  /// <summary>
  /// End-around channel variables keyed by edge; ReadChannels copies their solved values into
  /// _channels.
  /// </summary>
  private Dictionary<EdgeId, Variable> _channelVars;
  private Dictionary<EdgeId, Dyadic> _channels;
  /// <summary>
  /// Number of edges given a Jog or EndAround shape in the current build; zero lets the jog passes
  /// return at once.
  /// </summary>
  private int _bent;
  /// <summary>
  /// Nodes with at least two outgoing edges, rebuilt by JoggedPlanLimit; a null set means no
  /// end-around is considered.
  /// </summary>
  private HashSet<NodeId> _forks;
  private readonly Dictionary<NodeId, int> _pos = new();
  private readonly HashSet<EdgeId> _returns = new();
  private readonly List<EdgeSpec> _forward = new();
  private readonly HashSet<NodeId> _sinks = new();
  /// <summary>
  /// These arrays start empty. Enumeration and ranking index them by cut position, so they must
  /// cover positions up to _n-1 before CompositionsAt runs.
  /// </summary>
  private bool[] _legal = Array.Empty<bool>();
  private int[] _turns = Array.Empty<int>();
  private (int From, int To, bool Backward)[] _intervals = Array.Empty<(int, int, bool)>();

  /// <summary>
  /// A return edge is recognised by its id being among the prepass returns.
  /// </summary>
  private bool TailedReturn(EdgeSpec e) => _returns.Contains(e.Id);

  /// <summary>
  /// Builds the candidate from planned coordinates in two passes. The first pass has no
  /// separations, so it can list every object pair. For each pair the planned geometry then
  /// supplies a separation or, for perpendicular segments, a crossing permission. The second pass
  /// adds those choices. Node centres, lane borders and pool ends are pinned as metric restrictions
  /// before the envelope is bound.
  /// </summary>
  private ProposalEnvelope Bind(
    Dictionary<NodeId, Dyadic> X, Dictionary<NodeId, Dyadic> Y,
    Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> routes,
    Dictionary<EdgeId, (Dyadic FLo, Dyadic FHi, Dyadic PLo, Dyadic PHi, int Side, Dyadic Gap)> labels,
    Dyadic[] borders, Dictionary<EdgeId, EdgeBuild> plans, LanedFoldChoice record, StageBudget b,
    Rect<Plan> inner, Dyadic thickness, bool flowEnd,
    List<TreeChoice> trees, List<RoleChoice> roles, PlacementChoice placement)
  {
    // Rows are the distinct y values in ascending order, so nodes sharing a y share a rank.
    var rows = Y.Values.Distinct().OrderBy(v => v, DyadicOrder).ToList();
    var rank = Y.ToDictionary(kv => kv.Key, kv => rows.IndexOf(kv.Value));
    var ranks = rank.Select(kv => (kv.Key, kv.Value)).ToList();
    // One cell per row and lane, with its members ordered left to right by x.
    var cells = _req.Nodes
      .GroupBy(n => (rank[n.Id], n.Lane))
      .Select(g =>
      {
        IReadOnlyList<NodeId> members = [.. g.OrderBy(n => X[n.Id], DyadicOrder).Select(n => n.Id)];
        return (g.Key.Item1, g.Key.Item2, members);
      })
      .ToList();
    var edges = new List<EdgeChoice>();
    var tracks = new List<TrackGap>();
    var labelChoices = new List<LabelChoice>();
    foreach (var edge in _req.Edges.OrderBy(e => e.Id, EdgeId.Ordinal))
    {
      b.Step();
      var plan = plans[edge.Id];
      PlaceMap.ToPhysical(_map, plan.From).TryGetValue(out PhysicalPlace from);
      PlaceMap.ToPhysical(_map, plan.To).TryGetValue(out PhysicalPlace to);
      var pts = routes[edge.Id];
      var word = new List<string>();
      // Consecutive route points give one step each: a vertical step when x is unchanged, else a
      // horizontal one. Example: (0,10) → (0,30) → (20,30) gives "+Y +X".
      for (int i = 0; i + 1 < pts.Count; i++)
        word.Add(pts[i].X == pts[i + 1].X ? pts[i + 1].Y > pts[i].Y ? "+Y" : "-Y" : pts[i + 1].X > pts[i].X ? "+X" : "-X");
      var parsed = RouteWord.Parse(string.Join(" ", word));
      edges.Add(new EdgeChoice(edge.Id, from, to, parsed));
      // One track gap per route segment, keyed by edge id and segment index.
      for (int k = 0; k < word.Count; k++)
        tracks.Add(new TrackGap("g:" + edge.Id.Value + "#" + Inv.S(k), parsed.Steps[k].TrackAxis, [Refs.Segment(edge.Id, k)]));
      if (labels.TryGetValue(edge.Id, out var label))
        labelChoices.Add(new LabelChoice(edge.Id, label.Side, label.Gap, 1, Zero));
    }
    // The first candidate only needs to exist, so that its object pairs can be enumerated.
    var first = Candidate.Create(_req, ranks, cells, edges, tracks, Array.Empty<SeparationChoice>(),
      Array.Empty<CrossingPermission>(), Array.Empty<AlignmentWindow>(), labelChoices, b, _d, ConventionProfile.R9,
      trees, null, null, null, roles, placement, null, null, null, null);
    if (first.Refusal == CandidateRefusal.Interrupted)
      throw new StageBudget.StopException(StagePhase.Factory, b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
    if (first.Candidate == null)
      throw new Refused("CandidateRefused", first.Refusal + " " + first.Detail);
    var separations = new List<SeparationChoice>();
    var crossings = new List<CrossingPermission>();
    // Only node pairs and pairs that need a separation choice are examined.
    foreach (var (one, other, pair) in PairUniverse.Rows(first.Candidate))
    {
      bool nodes = pair == PairRow.NodeNode;
      if (!nodes && !PairRows.NeedsSeparationChoice(pair)) continue;
      b.Step();
      SeparationChoice chosen = null;
      // Takes the first of four orderings, Y before X and forward before backward, where the
      // planned extents already leave the needed clearance.
      foreach (var (axis, forward) in new[] { (Axis.Y, true), (Axis.Y, false), (Axis.X, true), (Axis.X, false) })
      {
        var need = nodes ? NodeGap : Convention.StatedClearance(first.Candidate, one, other, axis).Value;
        var p = Planned(one, axis);
        var q = Planned(other, axis);
        if ((forward ? Sub(q.Lo, p.Hi) : Sub(p.Lo, q.Hi)) >= need)
        {
          chosen = new SeparationChoice(one, other, axis, forward);
          break;
        }
      }
      // Perpendicular segments with no clear side may cross; any other pair without a clear side
      // refuses the build.
      if (chosen != null) separations.Add(chosen);
      else if (pair == PairRow.SegmentSegmentPerpendicular)
        crossings.Add(new CrossingPermission((SegmentRef)one.Id, (SegmentRef)other.Id));
      else
        throw new Refused("PlannedClearanceViolated",
          "the planned geometry separates no side of " + one + ", " + other + " (" + pair + ")");
    }
    // The second candidate carries the chosen separations and crossings.
    var second = Candidate.Create(_req, ranks, cells, edges, tracks, separations, crossings,
      Array.Empty<AlignmentWindow>(), labelChoices, b, _d, ConventionProfile.R9,
      trees, null, null, null, roles, placement, null, null, null, null);
    if (second.Refusal == CandidateRefusal.Interrupted)
      throw new StageBudget.StopException(StagePhase.Factory, b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
    if (second.Candidate == null)
      throw new Refused("CandidateRefused", second.Refusal + " " + second.Detail);
    // A null result from attaching the record becomes a refusal.
    var candidate = second.Candidate.WithLanedFold(record)
      ?? throw new Refused("CandidateRefused", "the laned-fold record is incomplete");
    var commitments = new List<EdgeCommitment>();
    foreach (var edge in _req.Edges.OrderBy(e => e.Id, EdgeId.Ordinal))
    {
      b.Step();
      EdgeRelation relation;
      // Columns and jogs count as forward. An end-around counts as same-row only when its ends
      // share a y. Sink shapes count as sink arrivals. Every other shape counts as same-row.
      switch (plans[edge.Id].Shape)
      {
        case Shape.Column: case Shape.Jog: relation = EdgeRelation.Forward; break;
        case Shape.EndAround: relation = Y[edge.From] == Y[edge.To] ? EdgeRelation.SameRow : EdgeRelation.Forward; break;
        case Shape.SinkStraight: case Shape.SinkTurn: relation = EdgeRelation.SinkArrival; break;
        default: relation = EdgeRelation.SameRow; break;
      }
      // A route of exactly two points is committed as a straight edge.
      commitments.Add(new EdgeCommitment(edge.Id, relation, routes[edge.Id].Count == 2));
    }
    var metrics = new List<MetricRestriction>();
    // Every node centre is pinned to its planned x and y relative to the origin.
    foreach (var node in _req.Nodes)
    {
      b.Step();
      metrics.Add(new MetricRestriction("translated-content", Axis.X,
        new MetricTerm(MetricTermKind.NodeCentre, node.Id, null, 0), MetricTerm.Origin, X[node.Id]));
      metrics.Add(new MetricRestriction("translated-content", Axis.Y,
        new MetricTerm(MetricTermKind.NodeCentre, node.Id, null, 0), MetricTerm.Origin, Y[node.Id]));
    }
    // Lanes.Length + 1 borders, from the left edge of lane 0 to the right edge of the last lane;
    // borders must hold that many entries.
    for (int k = 0; k <= _req.Lanes.Length; k++)
      metrics.Add(new MetricRestriction("joint-border", Axis.X,
        new MetricTerm(MetricTermKind.LaneBoundary, null, null, k), MetricTerm.Origin, borders[k]));
    metrics.Add(new MetricRestriction("full-pool", Axis.Y,
      new MetricTerm(MetricTermKind.PoolStart, null, null, 0), MetricTerm.Origin, inner.MinY));
    metrics.Add(new MetricRestriction("full-pool", Axis.Y,
      new MetricTerm(MetricTermKind.PoolEnd, null, null, 0), MetricTerm.Origin, inner.MaxY));
    var bound = ProposalEnvelope.Bind(
      ProposalFamilies.Structural, candidate, _a.Sizes,
      StructuralProducer.PolicyOf("link-compact-lanes/4"), null, null,
      Array.Empty<ReturnEvidence>(), commitments, HardInputs.None, metrics,
      StructuralProducer.CheckerOf("link-compact-lanes/4"), null);
    return bound.Envelope ?? throw new Refused("EnvelopeRefused", bound.Refusal + " " + bound.Detail);

    (Dyadic Lo, Dyadic Hi) Planned(ObjRef o, Axis axis)
    {
      // Gives an object's planned extent on one axis. Nodes use their centre ± half size. Segments
      // use the span of their two route points. Labels use their stored flow and perpendicular
      // ranges. Headers use their lane's borders across and their thickness along the flow.
      switch (o.Kind)
      {
        case ObjKind.Node:
        {
          var node = (NodeId)o.Id;
          var (width, height) = HalfOf(node);
          if (axis != Axis.X) return (Sub(Y[node], height), Add(Y[node], height));
          return (Sub(X[node], width), Add(X[node], width));
        }
        case ObjKind.Segment:
        {
          var segment = (SegmentRef)o.Id;
          var pts = routes[segment.Edge];
          var p = pts[segment.K];
          var q = pts[segment.K + 1];
          if (axis != Axis.X) return (Min(p.Y, q.Y), Max(p.Y, q.Y));
          return (Min(p.X, q.X), Max(p.X, q.X));
        }
        case ObjKind.Label:
        {
          var label = labels[((LabelRef)o.Id).Edge];
          if (axis != Axis.X) return (label.PLo, label.PHi);
          return (label.FLo, label.FHi);
        }
        case ObjKind.Header:
        {
          var lane = ((HeaderRef)o.Id).Lane;
          int k = _req.LaneIndex(lane);
          if (axis == Axis.X) return (borders[k], borders[k + 1]);
          // Headers sit at the pool start unless flowEnd places them at the pool end.
          if (!flowEnd) return (inner.MinY, Add(inner.MinY, _a.Sizes.HeaderThickness[lane]));
          return (Sub(inner.MaxY, _a.Sizes.HeaderThickness[lane]), inner.MaxY);
        }
        default:
          throw new Refused("PlannedClearanceViolated", "no planned extent for " + o);
      }
    }
  }

  public bool LanePool { get; init; }

  public bool SpanBound { get; init; }

  /// <summary>
  /// Refuses when the full node extent under y, top of the highest node to bottom of the lowest,
  /// exceeds _room. With no nodes there is nothing to check.
  /// </summary>
  private void SpanBoundCheck(Dictionary<NodeId, Dyadic> y, StageBudget b)
  {
    Dyadic? top = null, bottom = null;
    foreach (var n in _req.Nodes)
    {
      b.Step();
      var t = Sub(y[n.Id], HalfOf(n.Id).Height);
      var bo = Add(y[n.Id], HalfOf(n.Id).Height);
      if (top == null || t < top) top = t;
      if (bottom == null || bo > bottom) bottom = bo;
    }
    if (top != null && bottom != null)
    {
      var span = Sub(bottom.Value, top.Value);
      if (span > _room) throw new Refused("FlowSpanGate", "span-bound/1: the node flow span " + span.ToFractionString() + " of the flow solution exceeds the body less its insets, " + _room.ToFractionString());
    }
  }

  public bool Jogs { get; init; }

  private int LaneAt(NodeId n) => _req.LaneIndex(_req.Node(n).Lane);

  /// <summary>
  /// Clears the jog state left by a previous construction.
  /// </summary>
  private void ResetJogs() { _channelVars = null; _channels = null; _bent = 0; }

  /// <summary>
  /// Returns a reason this request cannot be jogged, or null. As a side effect it rebuilds _forks
  /// from the edge list.
  /// </summary>
  private string JoggedPlanLimit(StageBudget b)
  {
    b.Step();
    if (_returns.Count > 0)
      return "NaturalReturnNotConstructed: the request holds natural returns, which this version does not construct inside a laned band";
    var out2 = new Dictionary<NodeId, int>();
    var in2 = new Dictionary<NodeId, int>();
    _forks = new HashSet<NodeId>();
    foreach (var e in _req.Edges)
    {
      b.Step();
      // Despite its name, out2 counts both ends of each edge, so it holds every edge end at a
      // node.
      out2[e.From] = out2.GetValueOrDefault(e.From) + 1;
      out2[e.To] = out2.GetValueOrDefault(e.To) + 1;
      // in2 counts edges leaving e.From; a node enters _forks when its second outgoing edge is
      // seen.
      if ((in2[e.From] = in2.GetValueOrDefault(e.From) + 1) == 2) _forks.Add(e.From);
    }
    // Nodes are checked in ordinal id order so that the same node is reported each time. More than
    // four edge ends refuses.
    foreach (var node in _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
    {
      b.Step();
      if (out2.GetValueOrDefault(node.Id) > 4)
        return "SharedStructureNotConstructed: node " + node.Id.Value + " has " + Inv.S(out2[node.Id]) + " edge ends; shared ink is not constructed in this version";
    }
    return null;
  }

  /// <summary>
  /// Keeps the hand-off unless its source side is already taken. In that case, if the source's
  /// flow-end side and the target's entry side are both free, the edge becomes a jog out of the
  /// flow-end side instead.
  /// </summary>
  private EdgeBuild JogOrHandOff(EdgeSpec e, EdgeBuild handOff, int sign,
    Dictionary<(NodeId, Side), EdgeId> ends, StageBudget b)
  {
    b.Step();
    if (!ends.ContainsKey((e.From, handOff.From))) return handOff;
    var before = sign > 0 ? Side.Bottom : Side.Top;
    if (ends.ContainsKey((e.From, before)) || ends.ContainsKey((e.To, handOff.To))) return handOff;
    _bent++;
    return new EdgeBuild(Shape.Jog, before, handOff.To);
  }

  /// <summary>
  /// For a fork source, an edge whose sibling into the next band claims the same source side, and
  /// lies nearer in lanes, turns into an end-around. Ties on distance go to the edge with the lower
  /// ordinal id. The end-around leaves from the current band's flow end and enters from the next
  /// band's flow start.
  /// </summary>
  private EdgeBuild TurnOrEndAround(EdgeSpec e, EdgeBuild join,
    IReadOnlyList<int> cuts, int[] signs, StageBudget b)
  {
    b.Step();
    if (_forks == null || !_forks.Contains(e.From)) return join;
    int myLane = LaneAt(e.From);
    int myDistance = Math.Abs(LaneAt(e.To) - myLane);
    int myBand = BandAt(cuts, _pos[e.From]);
    foreach (var x in _forward)
    {
      b.Step();
      if (x.Id.Equals(e.Id) || !x.From.Equals(e.From) || BandAt(cuts, _pos[x.To]) != myBand + 1) continue;
      int lane = LaneAt(x.To);
      // A sibling in the same lane counts as holding the right side.
      var held = lane < myLane ? Side.Left : Side.Right;
      if (held != join.From) continue;
      int distance = Math.Abs(lane - myLane);
      // Example: a sibling one lane away keeps the side, and this edge, two lanes away, goes
      // around the band end.
      if (distance < myDistance || (distance == myDistance && EdgeId.Ordinal.Compare(x.Id, e.Id) < 0))
      {
        _bent++;
        return new EdgeBuild(Shape.EndAround, signs[myBand] > 0 ? Side.Bottom : Side.Top,
          signs[myBand + 1] > 0 ? Side.Top : Side.Bottom);
      }
    }
    return join;
  }

  /// <summary>
  /// True when some edge takes arrivals into a sink that does not need them, so dropping those
  /// arrivals gives a distinct third vector.
  /// </summary>
  private bool SelectiveOffered(LanedComposition c, StageBudget b)
  {
    foreach (var e in _forward)
    {
      b.Step();
      if (TakesArrivals(e, c.Cuts, b) && !NeedsArrivals(e.To, c.Cuts, b)) return true;
    }
    return false;
  }

  /// <summary>
  /// A sink needs arrivals when a same-band, same-lane edge into it is not a plain column, or when
  /// two or more same-band edges enter it.
  /// </summary>
  private bool NeedsArrivals(NodeId sink, IReadOnlyList<int> cuts, StageBudget b)
  {
    int count = 0;
    int band = BandAt(cuts, _pos[sink]);
    foreach (var e in _forward)
    {
      b.Step();
      if (!e.To.Equals(sink) || BandAt(cuts, _pos[e.From]) != band) continue;
      count++;
      if (LaneAt(e.From) == LaneAt(sink) && !PlainColumn(e, b)) return true;
    }
    return count >= 2;
  }

  /// <summary>
  /// Removes sinks that do not need arrivals; they are collected first because the set cannot
  /// change while it is being enumerated.
  /// </summary>
  private void KeepNeededArrivals(HashSet<NodeId> taking, IReadOnlyList<int> cuts, StageBudget b)
  {
    var dropped = new List<NodeId>();
    foreach (var sink in taking)
    {
      b.Step();
      if (!NeedsArrivals(sink, cuts, b)) dropped.Add(sink);
    }
    foreach (var sink in dropped) taking.Remove(sink);
  }

  /// <summary>
  /// Refuses shapes that would cross a node of their own region. A jog is blocked by any node below
  /// its source, along the flow, up to the target's row. An end-around is blocked by any node
  /// beyond its source or before its target. Sinks that take arrivals are ignored. A build allows
  /// one end-around.
  /// </summary>
  private void JogRows(Dictionary<EdgeId, EdgeBuild> plans, Dictionary<NodeId, int> row,
    Dictionary<(int Lane, int Band), List<NodeId>> regions, Dictionary<NodeId, int> bandOf,
    Dictionary<NodeId, List<EdgeSpec>> arrivals, StageBudget b)
  {
    if (_bent == 0) return;
    int endArounds = 0;
    foreach (var (id, plan) in plans)
    {
      b.Step();
      if (plan.Shape is not (Shape.Jog or Shape.EndAround)) continue;
      var e = _req.Edge(id);
      var from = e.From;
      var to = e.To;
      foreach (var other in regions[(LaneAt(from), bandOf[from])])
      {
        b.Step();
        if (other.Equals(from) || arrivals.ContainsKey(other) || row[other] <= row[from]) continue;
        // Nodes on rows after the target's are passed over; only rows from just after the source
        // up to the target's block the jog.
        if (plan.Shape == Shape.Jog && row[other] <= row[to])
          throw new Refused("JogBlocked", "jog " + id.Value + " runs along " + from.Value + "'s axis to row " + Inv.S(row[to])
            + ", and " + other.Value + " of its region lies on row " + Inv.S(row[other]));
        if (plan.Shape == Shape.EndAround)
          throw new Refused("EndAroundBlocked", "end-around " + id.Value + " leaves " + from.Value
            + " toward the band end, and " + other.Value + " of its region lies beyond it on row " + Inv.S(row[other]));
      }
      if (plan.Shape != Shape.EndAround) continue;
      // A second end-around in the same build is refused, since only one channel goes around a
      // band end.
      if (++endArounds > 1)
        throw new Refused("EndAroundShared", "end-around " + id.Value + " is the second of this build; one channel goes around a band end");
      foreach (var other in regions[(LaneAt(to), bandOf[to])])
      {
        b.Step();
        if (!other.Equals(to) && row[other] < row[to])
          throw new Refused("EndAroundBlocked", "end-around " + id.Value + " enters " + to.Value
            + " from the band end, and " + other.Value + " of its region lies before it on row " + Inv.S(row[other]));
      }
    }
  }

  /// <summary>
  /// Holds the jog target's row at least the source's half height plus the gap beyond the source,
  /// in the direction of the band's flow. A labelled gap adds the label height and the bend trim to
  /// _d.
  /// </summary>
  private void JogFlow(DifferenceSystem<string, string> sys, Variable from, Variable to, EdgeSpec e, int sign)
  {
    var gap = e.HasLabel ? Add(Add(_d, LabelOf(e.Id).Height), BendTrim) : Max(Add(_d, Inset), NodeGap);
    var reach = Add(HalfOf(e.From).Height, gap);
    if (sign > 0) sys.AddConstraint(from, to, reach, W("JogAlong", e.Id.Value));
    else sys.AddConstraint(to, from, reach, W("JogAlong", e.Id.Value));
  }

  /// <summary>
  /// Adds a channel variable that every node's row must precede by its half height plus clearance,
  /// so the channel runs past every node. The clearance is _d plus half the label height for
  /// labelled edges. Unlabelled edges take the larger of _d + 3 and the arrival segment.
  /// </summary>
  private void EndAroundFlow(DifferenceSystem<string, string> sys, Dictionary<(int Band, int Row), Variable> rowVar,
    EdgeSpec e, int sign, Dictionary<NodeId, int> bandOf, Dictionary<NodeId, int> row, StageBudget b)
  {
    _channelVars ??= new Dictionary<EdgeId, Variable>();
    var channel = sys.AddVariable("c:" + e.Id.Value);
    _channelVars[e.Id] = channel;
    var clearance = e.HasLabel ? Add(_d, Half(LabelOf(e.Id).Height)) : Max(Add(_d, ArrowHalf), _arrival);
    // All request nodes are constrained, not just those of the edge's lanes.
    foreach (var n in _req.Nodes)
    {
      b.Step();
      var reach = Add(HalfOf(n.Id).Height, clearance);
      var level = rowVar[(bandOf[n.Id], row[n.Id])];
      if (sign > 0) sys.AddConstraint(level, channel, reach, W("EndAround", e.Id.Value + "," + n.Id.Value));
      else sys.AddConstraint(channel, level, reach, W("EndAround", e.Id.Value + "," + n.Id.Value));
    }
  }

  /// <summary>
  /// Does nothing when no end-around created a channel, leaving _channels as it was.
  /// </summary>
  private void ReadChannels(Solution<string, string> flow)
  {
    if (_channelVars == null) return;
    _channels = new Dictionary<EdgeId, Dyadic>();
    foreach (var (id, channel) in _channelVars) _channels[id] = flow.Value(channel);
  }

  /// <summary>
  /// True when the gap between the two intervals, on either side, is below the clearance. Example:
  /// [0,10] and [14,20] with clearance 5 meet, because 14 - 10 = 4.
  /// </summary>
  private static bool Meets(Dyadic lo1, Dyadic hi1, Dyadic lo2, Dyadic hi2, Dyadic clearance) =>
    Sub(lo2, hi1) < clearance && Sub(lo1, hi2) < clearance;

  /// <summary>
  /// For each vertical jog or end-around leg in this lane, orders the lane's other parts across
  /// from the leg's part if one of their nodes comes within _d + 3/4 of the leg along the flow. The
  /// order follows the parts' positions in `own`, with a gap of _d + 3 plus the node's half width.
  /// </summary>
  private void JogLegsClear(int lane, List<(int Lane, int Band)> own,
    Dictionary<(int Lane, int Band), List<NodeId>> regions, Dictionary<(int Lane, int Band), Variable> v,
    DifferenceSystem<string, string> cs, Dictionary<EdgeId, EdgeBuild> plans, Dictionary<NodeId, Dyadic> y,
    int[] signs, Dictionary<NodeId, int> bandOf, StageBudget b)
  {
    if (_bent == 0) return;
    foreach (var (id, plan) in plans)
    {
      b.Step();
      if (plan.Shape is not (Shape.Jog or Shape.EndAround)) continue;
      var e = _req.Edge(id);
      var from = e.From;
      var to = e.To;
      // Legs start on the source's flow-end side, using its band's sign.
      var start = signs[bandOf[from]] > 0 ? Add(y[from], HalfOf(from).Height) : Sub(y[from], HalfOf(from).Height);
      if (LaneAt(from) == lane)
      {
        var end = plan.Shape == Shape.Jog ? y[to] : _channels[id];
        Clear((lane, bandOf[from]), Min(start, end), Max(start, end), id);
      }
      if (plan.Shape == Shape.EndAround && LaneAt(to) == lane)
      {
        var channel = _channels[id];
        var arrival = signs[bandOf[to]] > 0 ? Sub(y[to], HalfOf(to).Height) : Add(y[to], HalfOf(to).Height);
        Clear((lane, bandOf[to]), Min(channel, arrival), Max(channel, arrival), id);
      }
    }

    void Clear((int Lane, int Band) leg, Dyadic lo, Dyadic hi, EdgeId edge)
    {
      foreach (var part in own)
      {
        if (part.Lane == leg.Lane && part.Band == leg.Band) continue;
        foreach (var n in regions[part])
        {
          b.Step();
          // A node clear of the leg along the flow needs no order across.
          if (!Meets(lo, hi, Sub(y[n], HalfOf(n).Height), Add(y[n], HalfOf(n).Height), Add(_d, HalfStroke))) continue;
          var gap = Add(Add(_d, ArrowHalf), HalfOf(n).Width);
          // The later entry in `own` is held after the earlier one, so the existing part order is
          // kept.
          if (own.IndexOf(part) > own.IndexOf(leg))
            cs.AddConstraint(v[leg], v[part], gap, W("JogClear", edge.Value + "," + n.Value));
          else
            cs.AddConstraint(v[part], v[leg], gap, W("JogClear", edge.Value + "," + n.Value));
        }
      }
    }
  }

  /// <summary>
  /// Horizontal extent of a jog or end-around label. A jog centres the label on ax. An end-around
  /// places it _d beside ax, on the side the edge heads.
  /// </summary>
  private (Dyadic Lo, Dyadic Hi) JogLabelSpan(EdgeSpec e, EdgeBuild plan, Dyadic ax, IReadOnlyList<int> cuts)
  {
    var width = LabelOf(e.Id).Width;
    if (plan.Shape == Shape.Jog) return (Sub(ax, Half(width)), Add(ax, Half(width)));
    if (Toward(e, cuts) <= 0) return (Sub(Sub(ax, _d), width), Sub(ax, _d));
    return (Add(ax, _d), Add(Add(ax, _d), width));
  }

  /// <summary>
  /// Returns -1 or 1: the lane direction for cross-lane edges, else the band direction, with a
  /// same-band edge counting as -1.
  /// </summary>
  private int Toward(EdgeSpec e, IReadOnlyList<int> cuts)
  {
    int from = LaneAt(e.From);
    int to = LaneAt(e.To);
    if (from != to) return to <= from ? -1 : 1;
    return BandAt(cuts, _pos[e.To]) <= BandAt(cuts, _pos[e.From]) ? -1 : 1;
  }

  /// <summary>
  /// Writes the route and label box of a jog or end-around from solved coordinates. A jog runs
  /// along the flow on the source's axis to the target's row, then across to the target's side. An
  /// end-around runs out to its channel, across, and back into the target.
  /// </summary>
  private void JogRoute(EdgeSpec e, EdgeBuild plan, Dictionary<NodeId, Dyadic> x, Dictionary<NodeId, Dyadic> y,
    int[] signs, Dictionary<NodeId, int> bandOf, Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> routes,
    Dictionary<EdgeId, (Dyadic FLo, Dyadic FHi, Dyadic PLo, Dyadic PHi, int Side, Dyadic Gap)> labels)
  {
    var from = e.From;
    var to = e.To;
    int sign = signs[bandOf[from]];
    Dyadic labelWidth, labelHeight;
    if (!e.HasLabel)
    {
      labelWidth = Zero;
      labelHeight = Zero;
    }
    else
    {
      (labelWidth, labelHeight) = LabelOf(e.Id);
    }
    var start = sign > 0 ? Add(y[from], HalfOf(from).Height) : Sub(y[from], HalfOf(from).Height);
    if (plan.Shape == Shape.Jog)
    {
      // Entering the target's left side means running toward larger x. Example: x[from] = 100,
      // x[to] = 200 and a half width of 30 give a dock at 170 and a run of 70.
      int across = plan.To == Side.Left ? 1 : -1;
      var dock = across > 0 ? Sub(x[to], HalfOf(to).Width) : Add(x[to], HalfOf(to).Width);
      var run = across > 0 ? Sub(dock, x[from]) : Sub(x[from], dock);
      var need = e.HasLabel ? Max(Add(_d, Half(labelWidth)), Add(_d, Inset)) : Add(_d, Inset);
      // The run across must fit _d plus the larger of the inset and half the label width.
      if (run < need)
        throw new Refused("JogTooShort", "jog " + e.Id.Value + " runs " + run.ToFractionString() + " across into "
          + to.Value + "; it needs " + need.ToFractionString());
      // Three points give two segments: one along the flow, then one across.
      routes[e.Id] = [(x[from], start), (x[from], y[to]), (dock, y[to])];
      if (e.HasLabel)
      {
        var near = sign > 0 ? Add(start, _d) : Sub(start, _d);
        var far = sign > 0 ? Add(near, labelHeight) : Sub(near, labelHeight);
        labels[e.Id] = (Sub(x[from], Half(labelWidth)), Add(x[from], Half(labelWidth)), Min(near, far), Max(near, far),
          0, Add(_d, Half(labelHeight)));
      }
      return;
    }
    var channel = _channels[e.Id];
    var arrival = signs[bandOf[to]] > 0 ? Sub(y[to], HalfOf(to).Height) : Add(y[to], HalfOf(to).Height);
    int direction = x[to] > x[from] ? 1 : -1;
    var span = direction > 0 ? Sub(x[to], x[from]) : Sub(x[from], x[to]);
    var needed = e.HasLabel ? Add(Add(_d, labelWidth), BendTrim) : Add(_d, Inset);
    if (span < needed)
      throw new Refused("EndAroundTooShort", "end-around " + e.Id.Value + " runs " + span.ToFractionString()
        + " across its channel; it needs " + needed.ToFractionString());
    // Four points: out along the flow, across at the channel, then back along the flow into the
    // target's arrival side.
    routes[e.Id] = [(x[from], start), (x[from], channel), (x[to], channel), (x[to], arrival)];
    if (e.HasLabel)
    {
      var centre = direction > 0 ? Add(x[from], Add(_d, Half(labelWidth))) : Sub(x[from], Add(_d, Half(labelWidth)));
      labels[e.Id] = (Sub(centre, Half(labelWidth)), Add(centre, Half(labelWidth)),
        Sub(channel, Half(labelHeight)), Add(channel, Half(labelHeight)), 1, Add(_d, Half(labelWidth)));
    }
  }

  public bool Stacks { get; init; }

  /// <summary>
  /// Solves the flow system and then, while room remains, improves it in two ways, re-solving after
  /// each change. First it stacks a lane's parts from different bands so they no longer meet along
  /// the flow. When no stacking applies, it moves long horizontal runs clear of nodes in lanes they
  /// pass over. Each applied change is logged under "laned-stacks".
  /// </summary>
  private Solution<string, string> StackedFlow(DifferenceSystem<string, string> sys,
    Dictionary<(int Band, int Row), Variable> rowVar,
    Dictionary<(int Lane, int Band), List<NodeId>> regions,
    Dictionary<EdgeId, EdgeBuild> plans, Dictionary<NodeId, int> row,
    Dictionary<NodeId, int> bandOf, StageBudget b,
    SortedDictionary<string, string> diag)
  {
    var solution = SolveOrRefuse(sys, b, "flow");
    // A first solution already over the room is returned as it is, with no stacking attempted.
    if (NodeSpan(solution, sys, rowVar, row, bandOf, b) > _room) return solution;
    int lanes = _req.Lanes.Length;
    int bands = 0;
    foreach (var key in regions.Keys) { b.Step(); if (key.Band + 1 > bands) bands = key.Band + 1; }
    var parts = new List<(int Lane, int Band)>[lanes];
    var points = new Dictionary<(int Lane, int Band), List<(Variable Var, Dyadic Offset)>>();
    for (int lane = 0; lane < lanes; lane++)
    {
      parts[lane] = new List<(int, int)>();
      for (int band = 0; band < bands; band++)
      {
        b.Step();
        if (!regions.TryGetValue((lane, band), out var members)) continue;
        parts[lane].Add((lane, band));
        points[(lane, band)] = PartPoints((lane, band), members, rowVar, plans, row, bandOf, b);
      }
    }
    // Parts must clear each other by the larger of 16 and _d + 3/4.
    var clear = Max(NodeGap, Add(_d, HalfStroke));
    var level = Add(_d, ArrowHalf);
    var lifted = new HashSet<(int, int, int)>();
    var levelled = new HashSet<(EdgeId, NodeId)>();
    var done = new List<string>();
    bool progress = true;
    // Each pass applies at most one change, then restarts with a fresh slack, so every step is
    // judged against the current solution.
    while (progress)
    {
      progress = false;
      var slack = Sub(_room, NodeSpan(solution, sys, rowVar, row, bandOf, b));
      for (int lane = 0; lane < lanes && !progress; lane++)
      {
        var bands2 = parts[lane];
        for (int i = 0; i < bands2.Count && !progress; i++)
          for (int j = i + 1; j < bands2.Count && !progress; j++)
          {
            b.Step();
            var early = bands2[i];
            var late = bands2[j];
            if (lifted.Contains((lane, early.Band, late.Band))) continue;
            if (JoinedInLane(lane, early.Band, late.Band, plans, bandOf, b)) continue;
            var a1 = Extent(solution, points[early], b);
            var a2 = Extent(solution, points[late], b);
            if (!Meets(a1.Lo, a1.Hi, a2.Lo, a2.Hi, clear)) continue;
            // The part whose extent has the greater midpoint goes later; comparing sums avoids
            // halving.
            bool latterFirst = Add(a2.Lo, a2.Hi) >= Add(a1.Lo, a1.Hi);
            var shift = latterFirst ? Sub(Add(a1.Hi, clear), a2.Lo) : Sub(Add(a2.Hi, clear), a1.Lo);
            // A shift that would use all the remaining slack is not tried.
            if (shift >= slack) continue;
            // Parts tied to a common variable cannot be moved apart independently.
            if (SharesVariable(points[early], points[late], b)) continue;
            // Every point of the later part is held at least clear beyond every point of the
            // earlier part.
            foreach (var q in points[early]) foreach (var p in points[late])
            {
              b.Step();
              if (latterFirst)
                sys.AddConstraint(q.Var, p.Var, Add(Sub(q.Offset, p.Offset), clear),
                  W("LaneStack", Inv.S(lane) + ":" + Inv.S(early.Band) + "<" + Inv.S(late.Band)));
              else
                sys.AddConstraint(p.Var, q.Var, Add(Sub(p.Offset, q.Offset), clear),
                  W("LaneStack", Inv.S(lane) + ":" + Inv.S(late.Band) + "<" + Inv.S(early.Band)));
            }
            lifted.Add((lane, early.Band, late.Band));
            var what = "lane " + _req.Lanes[lane].Id.Value + "'s parts of bands " + Inv.S(early.Band)
              + " and " + Inv.S(late.Band) + " meet along the flow; the later shifted " + shift.ToFractionString()
              + (latterFirst ? " toward the flow end" : " toward the flow start")
              + " against a slack of " + slack.ToFractionString();
            var corrected = TrySolve(sys, b);
            if (corrected == null)
              throw new Refused("LaneStackExceedsBody", what + " leaves the flow system with no solution");
            var span = NodeSpan(corrected, sys, rowVar, row, bandOf, b);
            if (span > _room)
              throw new Refused("LaneStackExceedsBody", what + " makes the node span " + span.ToFractionString()
                + ", above the room " + _room.ToFractionString());
            solution = corrected; done.Add(what + ", span " + span.ToFractionString()); progress = true;
          }
      }
      // The level pass runs only after a stacking pass makes no change, and it applies one edge
      // per pass.
      if (!progress) foreach (var (id, plan) in plans)
      {
        b.Step();
        var e = _req.Edge(id);
        NodeId anchor;
        if (plan.Shape is Shape.HandOff or Shape.StraightJoin or Shape.SinkTurn) anchor = e.From;
        else if (plan.Shape == Shape.Jog) anchor = e.To;
        else continue;
        int a = LaneAt(e.From);
        int z = LaneAt(e.To);
        int lo = Math.Min(a, z);
        int hi = Math.Max(a, z);
        // Only runs that pass over at least one lane strictly between their ends are checked.
        if (hi - lo < 2) continue;
        var levelVar = rowVar[(bandOf[anchor], row[anchor])];
        var level2 = solution.Value(levelVar);
        var zone = new List<NodeId>();
        bool occupied = false;
        foreach (var n in _req.Nodes)
        {
          b.Step();
          var l = LaneAt(n.Id);
          // Zone nodes lie in lanes strictly between the ends and in neither end's band.
          if (l <= lo || l >= hi || bandOf[n.Id] == bandOf[e.From] || bandOf[n.Id] == bandOf[e.To]) continue;
          zone.Add(n.Id);
          var box = Box(solution, sys, rowVar, row, bandOf, n.Id);
          // An edge-node pair already levelled does not count as occupying again.
          if (!levelled.Contains((id, n.Id)) && Sub(box.Lo, level2) < level && Sub(level2, box.Hi) < level)
            occupied = true;
        }
        if (!occupied) continue;
        var cluster = new List<NodeId>();
        var taken = new HashSet<NodeId>();
        var low = level2;
        var high = level2;
        bool grew = true;
        // Grows the cluster until no more nodes are added: each node whose box, widened by _d + 3,
        // touches the current window joins it and widens it.
        while (grew)
        {
          grew = false;
          foreach (var n in zone)
          {
            b.Step();
            if (taken.Contains(n)) continue;
            var box = Box(solution, sys, rowVar, row, bandOf, n);
            if (Sub(box.Lo, level) >= high || Add(box.Hi, level) <= low) continue;
            taken.Add(n);
            cluster.Add(n);
            low = Min(low, Sub(box.Lo, level));
            high = Max(high, Add(box.Hi, level));
            grew = true;
          }
        }
        b.Charge(cluster.Count);
        // Both sides are tried on copies, so the live system changes only on the kept side.
        var after = ClearTrial(sys, rowVar, row, bandOf, levelVar, cluster, after: true, level, b);
        var before = ClearTrial(sys, rowVar, row, bandOf, levelVar, cluster, after: false, level, b);
        bool upward = after.Span != null && after.Span.Value <= _room;
        bool downward = before.Span != null && before.Span.Value <= _room;
        var what2 = "edge " + id.Value + " runs across at " + level2.ToFractionString()
          + " past " + string.Join(", ", cluster.Select(n => n.Value))
          + " (zone " + low.ToFractionString() + " to " + high.ToFractionString() + ")";
        if (!upward && !downward)
          throw new Refused("LevelClearanceExceedsBody", what2
            + "; held D + 3 after them the node span is " + (after.Span?.ToFractionString() ?? "unsolvable")
            + ", before them " + (before.Span?.ToFractionString() ?? "unsolvable")
            + ", against the room " + _room.ToFractionString());
        // The after side is kept when it is the only feasible one, gives a smaller span, or ties
        // on span while moving the level no farther.
        bool above = upward && (!downward || after.Span.Value < before.Span.Value
          || (after.Span.Value == before.Span.Value
            && Abs(Sub(after.Level.Value, level2)) <= Abs(Sub(before.Level.Value, level2))));
        foreach (var n in cluster)
        {
          b.Step();
          var halfClear = Add(HalfOf(n).Height, level);
          var nodeVar = rowVar[(bandOf[n], row[n])];
          if (above) sys.AddConstraint(nodeVar, levelVar, halfClear, W("LevelClear", id.Value + "," + n.Value));
          else sys.AddConstraint(levelVar, nodeVar, halfClear, W("LevelClear", id.Value + "," + n.Value));
          levelled.Add((id, n));
        }
        var clearedSolution = TrySolve(sys, b);
        if (clearedSolution == null)
          throw new Refused("LevelClearanceExceedsBody", what2 + "; the kept side left the flow system with no solution");
        solution = clearedSolution; done.Add(what2 + ", held " + (above ? "after" : "before") + " them at "
          + solution.Value(levelVar).ToFractionString() + ", span " + (above ? after.Span : before.Span).Value.ToFractionString());
        progress = true; break;
      }
    }
    if (done.Count > 0) Note(diag, "laned-stacks", string.Join("; ", done));
    return solution;
  }

  private static Dyadic Abs(Dyadic a) => a < Zero ? -a : a;

  /// <summary>
  /// A node's solved extent along the flow. The variable is looked up by ordinal in `owner`, so row
  /// variables of the live system also read from a copy made by ClearTrial.
  /// </summary>
  private (Dyadic Lo, Dyadic Hi) Box(Solution<string, string> s,
    DifferenceSystem<string, string> owner, Dictionary<(int Band, int Row), Variable> rowVar,
    Dictionary<NodeId, int> row, Dictionary<NodeId, int> bandOf, NodeId n)
  {
    var level = s.Value(owner.Variables[rowVar[(bandOf[n], row[n])].Ordinal]);
    var half = HalfOf(n).Height;
    return (Sub(level, half), Add(level, half));
  }

  /// <summary>
  /// Total node extent along the flow, or zero when there are no nodes.
  /// </summary>
  private Dyadic NodeSpan(Solution<string, string> s, DifferenceSystem<string, string> owner,
    Dictionary<(int Band, int Row), Variable> rowVar, Dictionary<NodeId, int> row,
    Dictionary<NodeId, int> bandOf, StageBudget b)
  {
    Dyadic? low = null, high = null;
    foreach (var n in _req.Nodes)
    {
      b.Step();
      var box = Box(s, owner, rowVar, row, bandOf, n.Id);
      low = low == null || box.Lo < low.Value ? box.Lo : low;
      high = high == null || box.Hi > high.Value ? box.Hi : high;
    }
    return low == null || high == null ? Zero : Sub(high.Value, low.Value);
  }

  /// <summary>
  /// Collects the points that bound a part along the flow. These are each member's top and bottom,
  /// plus the levels of horizontal runs that start or end in the part: a sink turn's source row, a
  /// jog's target row and an end-around's channel.
  /// </summary>
  private List<(Variable Var, Dyadic Offset)> PartPoints((int Lane, int Band) part,
    List<NodeId> members, Dictionary<(int, int), Variable> rowVar,
    Dictionary<EdgeId, EdgeBuild> plans, Dictionary<NodeId, int> row,
    Dictionary<NodeId, int> bandOf, StageBudget b)
  {
    var points = new List<(Variable, Dyadic)>();
    foreach (var n in members)
    {
      b.Step();
      var row2 = rowVar[(bandOf[n], row[n])];
      var h = HalfOf(n).Height;
      points.Add((row2, -h)); points.Add((row2, h));
    }
    foreach (var (id, plan) in plans)
    {
      b.Step();
      var e = _req.Edge(id);
      bool from = LaneAt(e.From) == part.Lane && bandOf[e.From] == part.Band;
      bool to = LaneAt(e.To) == part.Lane && bandOf[e.To] == part.Band;
      // Only a sink turn into the part, a jog out of it, or an end-around touching it adds a
      // point.
      if (plan.Shape == Shape.SinkTurn && to)
        points.Add((rowVar[(bandOf[e.From], row[e.From])], Zero));
      else if (plan.Shape == Shape.Jog && from)
        points.Add((rowVar[(bandOf[e.To], row[e.To])], Zero));
      else if (plan.Shape == Shape.EndAround && (from || to))
        points.Add((_channelVars[id], Zero));
    }
    return points;
  }

  /// <summary>
  /// Lowest and highest solved point; an empty list gives (0, 0).
  /// </summary>
  private static (Dyadic Lo, Dyadic Hi) Extent(Solution<string, string> s,
    List<(Variable Var, Dyadic Offset)> points, StageBudget b)
  {
    Dyadic? low = null, high = null;
    foreach (var p in points)
    {
      b.Step();
      var y = Add(s.Value(p.Var), p.Offset);
      low = low != null && low.Value <= y ? low : y;
      high = high != null && high.Value >= y ? high : y;
    }
    return (low ?? Zero, high ?? Zero);
  }

  /// <summary>
  /// True when a straight join or end-around inside the lane links the two bands, in either
  /// direction.
  /// </summary>
  private bool JoinedInLane(int lane, int early, int late,
    Dictionary<EdgeId, EdgeBuild> plans, Dictionary<NodeId, int> bandOf, StageBudget b)
  {
    foreach (var pair in plans)
    {
      b.Step();
      if (pair.Value.Shape is not (Shape.StraightJoin or Shape.EndAround)) continue;
      var e = _req.Edge(pair.Key);
      if (LaneAt(e.From) != lane || LaneAt(e.To) != lane) continue;
      var bandFrom = bandOf[e.From];
      var bandTo = bandOf[e.To];
      if (bandFrom == early && bandTo == late || bandFrom == late && bandTo == early) return true;
    }
    return false;
  }

  private static bool SharesVariable(List<(Variable Var, Dyadic Offset)> early,
    List<(Variable Var, Dyadic Offset)> late, StageBudget b)
  {
    foreach (var p in early) foreach (var q in late)
    {
      b.Step();
      if (p.Var == q.Var) return true;
    }
    return false;
  }

  /// <summary>
  /// Copies the live system's variables and active constraints into a fresh system and adds
  /// clearance between the level variable and each cluster node. It returns the resulting node span
  /// and level, or nulls when the copy has no solution. With after set, the level is held after the
  /// nodes; otherwise before them.
  /// </summary>
  private (Dyadic? Span, Dyadic? Level) ClearTrial(DifferenceSystem<string, string> sys,
    Dictionary<(int Band, int Row), Variable> rowVar, Dictionary<NodeId, int> row, Dictionary<NodeId, int> bandOf,
    Variable levelVar, List<NodeId> zone, bool after, Dyadic clear, StageBudget b)
  {
    var trial = new DifferenceSystem<string, string>("O", StringComparer.Ordinal);
    // Copying starts at index 1 because the new system already holds its own origin, so every
    // ordinal matches the live system.
    for (int i = 1; i < sys.VariableCount; i++)
    {
      b.Step();
      trial.AddVariable(sys.KeyOf(sys.Variables[i]));
    }
    foreach (var c in sys.Constraints)
    {
      b.Step();
      // Inactive constraints are left out of the copy.
      if (sys.IsActive(c.Handle))
        trial.AddConstraint(trial.Variables[c.From.Ordinal], trial.Variables[c.To.Ordinal], c.Weight, c.Provenance);
    }
    var level = trial.Variables[levelVar.Ordinal];
    foreach (var n in zone)
    {
      b.Step();
      var nodeVar = trial.Variables[rowVar[(bandOf[n], row[n])].Ordinal];
      var reach = Add(HalfOf(n).Height, clear);
      if (after) trial.AddConstraint(nodeVar, level, reach, W("LevelClear", n.Value));
      else trial.AddConstraint(level, nodeVar, reach, W("LevelClear", n.Value));
    }
    var solution = TrySolve(trial, b);
    if (solution != null)
      return (NodeSpan(solution, trial, rowVar, row, bandOf, b), solution.Value(level));
    return (null, null);
  }

  /// <summary>
  /// Solves within the remaining budget, charging at most what remains. A conflict gives null. Any
  /// other non-solution is reported as a cancellation or budget stop.
  /// </summary>
  private static Solution<string, string> TrySolve(DifferenceSystem<string, string> sys, StageBudget b)
  {
    // With nothing left, charging one unit lets the budget react before the solve runs with its
    // minimum allowance of one.
    if (b.Remaining <= 0L) b.Charge(1L);
    var outcome = sys.Solve(Math.Max(1L, b.Remaining), b.Cancellation);
    b.Charge(Math.Min(outcome.WorkSpent, b.Remaining));
    if (outcome is Conflict<string, string>) return null;
    if (outcome is not Solution<string, string> solution)
    {
      b.Poll();
      throw new StageBudget.StopException(StagePhase.Factory, b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
    }
    return solution;
  }

  /// <summary>
  /// For each lane with two or more parts whose joins can be flipped, counts how often cross-lane
  /// runs pass other parts of the lane ahead of or behind their own part. If passes behind are
  /// strictly fewer, the lane's straight joins swap sides and the lane is marked reversed. Returns
  /// null when no lane is reversed.
  /// </summary>
  private bool[] PartOrder(int lanes, Dictionary<(int Lane, int Band), List<NodeId>> regions,
    Dictionary<EdgeId, EdgeBuild> plans, Dictionary<(NodeId, Side), EdgeId> ends, Dictionary<NodeId, Dyadic> y,
    Dictionary<NodeId, int> bandOf, int[] signs, StageBudget b, SortedDictionary<string, string> diag)
  {
    bool[] reversed = null;
    var clear = Add(_d, ArrowHalf);
    for (int lane = 0; lane < lanes; lane++)
    {
      int partCount = 0;
      foreach (var key in regions.Keys)
      {
        b.Step();
        if (key.Lane == lane) partCount++;
      }
      // Lanes with one part, or with joins that cannot flip, keep band order.
      if (partCount < 2 || !Reversible(lane, plans, ends, b)) continue;
      int inOrder = 0;
      int inReverse = 0;
      foreach (var (id, plan) in plans)
      {
        b.Step();
        var e = _req.Edge(id);
        int fromLane = LaneAt(e.From);
        int toLane = LaneAt(e.To);
        if (fromLane == toLane || (fromLane != lane && toLane != lane)) continue;
        Dyadic level;
        if (plan.Shape is Shape.HandOff or Shape.StraightJoin or Shape.SinkTurn) level = y[e.From];
        else if (plan.Shape == Shape.Jog) level = y[e.To];
        else if (plan.Shape == Shape.EndAround && _channels != null && _channels.TryGetValue(id, out var channel)) level = channel;
        else continue;
        // The part is the one at the in-lane end of the edge, and toward points from that lane to
        // the edge's other lane.
        var (ahead, behind) = fromLane != lane
          ? Passes((lane, bandOf[e.To]), level, fromLane > toLane ? 1 : -1, regions, plans, y, bandOf, signs, clear, b)
          : Passes((lane, bandOf[e.From]), level, toLane > fromLane ? 1 : -1, regions, plans, y, bandOf, signs, clear, b);
        inOrder += ahead;
        inReverse += behind;
      }
      // A tie keeps band order.
      if (inReverse >= inOrder) continue;
      reversed ??= new bool[lanes];
      reversed[lane] = true;
      foreach (var e in _req.Edges)
      {
        b.Step();
        if (LaneAt(e.From) != lane || LaneAt(e.To) != lane) continue;
        var plan = plans[e.Id];
        // Swapping a straight join's sides reverses the direction it crosses between the lane's
        // parts.
        if (plan != null && plan.Shape == Shape.StraightJoin)
          plans[e.Id] = new EdgeBuild(Shape.StraightJoin, plan.To, plan.From);
      }
      Note(diag, "lane-part-order " + _req.Lanes[lane].Id.Value,
        "parts across in reverse band order: " + Inv.S(inReverse) + " passes against " + Inv.S(inOrder) + " in band order");
    }
    return reversed;
  }

  /// <summary>
  /// A lane cannot be reversed if it holds an end-around, or a straight join with a fixed side. Nor
  /// can it if flipping a join would land on a side already used by an edge that is not itself an
  /// in-lane straight join.
  /// </summary>
  private bool Reversible(int lane, Dictionary<EdgeId, EdgeBuild> plans,
    Dictionary<(NodeId, Side), EdgeId> ends, StageBudget b)
  {
    foreach (var (id, plan) in plans)
    {
      b.Step();
      var e = _req.Edge(id);
      if (LaneAt(e.From) != lane || LaneAt(e.To) != lane) continue;
      if (plan.Shape == Shape.EndAround) return false;
      if (plan.Shape != Shape.StraightJoin) continue;
      if (e.FromSide.HasValue || e.ToSide.HasValue) return false;
      if (ends.TryGetValue((e.From, plan.To), out var other) && !JoinInLane(other, lane, plans)) return false;
      if (ends.TryGetValue((e.To, plan.From), out other) && !JoinInLane(other, lane, plans)) return false;
    }
    return true;
  }

  private bool JoinInLane(EdgeId id, int lane, Dictionary<EdgeId, EdgeBuild> plans)
  {
    var e = _req.Edge(id);
    return plans[id].Shape == Shape.StraightJoin && LaneAt(e.From) == lane && LaneAt(e.To) == lane;
  }

  /// <summary>
  /// Counts the lane's other parts that occupy the level: those on the toward side of the part are
  /// ahead, the rest behind.
  /// </summary>
  private (int Ahead, int Behind) Passes((int Lane, int Band) part, Dyadic level, int toward,
    Dictionary<(int Lane, int Band), List<NodeId>> regions, Dictionary<EdgeId, EdgeBuild> plans,
    Dictionary<NodeId, Dyadic> y, Dictionary<NodeId, int> bandOf, int[] signs, Dyadic clear, StageBudget b)
  {
    int ahead = 0;
    int behind = 0;
    foreach (var key in regions.Keys)
    {
      b.Step();
      if (key.Lane != part.Lane || key.Band == part.Band
        || !Occupies(key, level, regions, plans, y, bandOf, signs, clear, b)) continue;
      if ((key.Band > part.Band ? 1 : -1) == toward) ahead++;
      else behind++;
    }
    return (ahead, behind);
  }

  /// <summary>
  /// A part occupies a level when a member node comes within clear of it, or when a leg of an edge
  /// leaving or entering the part strictly spans it.
  /// </summary>
  private bool Occupies((int Lane, int Band) part, Dyadic at,
    Dictionary<(int Lane, int Band), List<NodeId>> regions, Dictionary<EdgeId, EdgeBuild> plans,
    Dictionary<NodeId, Dyadic> y, Dictionary<NodeId, int> bandOf, int[] signs, Dyadic clear, StageBudget b)
  {
    foreach (var n in regions[part])
    {
      b.Step();
      var half = HalfOf(n).Height;
      if (Sub(Sub(y[n], half), at) < clear && Sub(at, Add(y[n], half)) < clear) return true;
    }
    foreach (var (id, plan) in plans)
    {
      b.Step();
      var e = _req.Edge(id);
      var from = e.From;
      var to = e.To;
      bool leaves = LaneAt(from) == part.Lane && bandOf[from] == part.Band;
      bool enters = LaneAt(to) == part.Lane && bandOf[to] == part.Band;
      if (!leaves && !enters) continue;
      var departure = signs[bandOf[from]] > 0 ? Add(y[from], HalfOf(from).Height) : Sub(y[from], HalfOf(from).Height);
      var arrival = signs[bandOf[to]] > 0 ? Sub(y[to], HalfOf(to).Height) : Add(y[to], HalfOf(to).Height);
      // Sink legs start at the source's centre for cross-lane edges, else at the source's
      // flow-start side. They end at the target's flow-end side.
      var sinkStart = LaneAt(from) != LaneAt(to) ? y[from]
        : signs[bandOf[from]] > 0 ? Sub(y[from], HalfOf(from).Height) : Add(y[from], HalfOf(from).Height);
      var sinkEnd = signs[bandOf[to]] > 0 ? Add(y[to], HalfOf(to).Height) : Sub(y[to], HalfOf(to).Height);
      bool crosses;
      switch (plan.Shape)
      {
        case Shape.Column:
          crosses = leaves && Within(departure, arrival, at);
          break;
        case Shape.SinkStraight:
        case Shape.SinkTurn:
          crosses = enters && Within(sinkStart, sinkEnd, at);
          break;
        case Shape.Jog:
          crosses = leaves && Within(departure, y[to], at);
          break;
        case Shape.EndAround:
          crosses = _channels != null && _channels.TryGetValue(id, out var channel)
            && (leaves && Within(departure, channel, at) || enters && Within(channel, arrival, at));
          break;
        default:
          crosses = false;
          break;
      }
      if (crosses) return true;
    }
    return false;
  }

  /// <summary>
  /// Strict containment: a level equal to either end is not inside.
  /// </summary>
  private static bool Within(Dyadic a, Dyadic c, Dyadic at) => Min(a, c) < at && at < Max(a, c);

  public bool LooseScreen { get; init; }

  /// <summary>
  /// Like TrySolve, but a conflict refuses the build, listing the rule and keys of every constraint
  /// in the positive cycle.
  /// </summary>
  private static Solution<string, string> SolveOrRefuse(DifferenceSystem<string, string> sys,
    StageBudget b, string what)
  {
    if (b.Remaining <= 0L) b.Charge(1L);
    var outcome = sys.Solve(Math.Max(1L, b.Remaining), b.Cancellation);
    b.Charge(Math.Min(outcome.WorkSpent, b.Remaining));
    if (outcome is Conflict<string, string> conflict)
      throw new Refused("LaneColumnConstraintsInconsistent", "the " + what + " system has a positive cycle of weight "
        + conflict.TotalWeight + ": "
        + string.Join(" ; ", conflict.Walk.Select(x => x.Provenance.Rule + "(" + string.Join(",", x.Provenance.Keys) + ")")));
    if (outcome is not Solution<string, string> solution)
    {
      b.Poll();
      throw new StageBudget.StopException(StagePhase.Factory, b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
    }
    return solution;
  }

  /// <summary>
  /// True when the value converts to a finite single-precision float and converts back to the same
  /// dyadic.
  /// </summary>
  private static bool IsBinary32(Dyadic v)
  {
    float value = (float)((double)v.Mantissa * Math.Pow(2, v.Exponent));
    return float.IsFinite(value) && Dyadic.FromBinary32(value) == v;
  }
}
