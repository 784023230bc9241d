using System;
using System.Collections.Generic;
using System.Numerics;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>
/// The bend-licence/2 clauses of Chapter 15.6, recomputed from the certificate's own request
/// and the context's tables: a licence's needed cross width from its recorded floors and
/// bands, each of its named facts, and the drawn body against it.
/// </summary>
internal sealed partial class Run
{
  /// <summary>
  /// Returns true when any target of this trunk stands unevenly against a matching incoming tree.
  /// When marked is set, the unevenness is still returned but no violation is raised.
  /// </summary>
  private bool LaneTrunkColumns(GrowthList<TreeInfo> trees, TreeInfo t, bool marked)
  {
    var laid = false;
    var alongX = t.Dx != 0;
    // A point's coordinate along the trunk's axis.
    Dyadic Flow(P a) => alongX ? a.X : a.Y;
    // The split bus, read once: the flow of the second point of the first member route
    // drawn with four points.
    Dyadic? split = null;
    var targets = InputSized.Map<P>(_meter, t.Members.Length, "Run.laneTrunk.targets");
    foreach (var m in t.Members)
    {
      _meter.Charge(1);
      var pts = _routes[m].Points;
      // Only the first member route drawn with four points fixes the split bus. Later four-point
      // routes are not compared against it.
      if (pts.Length == 4) split ??= Flow(pts[1]);
      InputSized.Put(targets, _routes[m].Request.To.Value, pts[^1]);
    }
    // With no four-point member there is no split bus, so nothing is measured and the trunk counts
    // as even.
    if (split is not { } bus) return false;
    for (var i = 0; i < trees.Count; i++)
    {
      _meter.Charge(1);
      var tb = trees[i];
      // Only incoming trees with exactly as many members as this trunk has targets can mirror it.
      // Every other tree is skipped.
      if (!tb.Incoming || tb.Members.Length != targets.Count) continue;
      var exits = InputSized.Map<P>(_meter, tb.Members.Length, "Run.laneTrunk.exits");
      Dyadic? arrival = null;
      foreach (var n in tb.Members)
      {
        _meter.Charge(1);
        var pts = _routes[n].Points;
        InputSized.Put(exits, _routes[n].Request.From.Value, pts[0]);
        // The arrival bus is the flow of the second point of the first incoming route with at
        // least three points. Two-point routes have no bus point.
        if (pts.Length >= 3) arrival ??= Flow(pts[1]);
      }
      if (arrival is not { } back) continue;
      // SameKeys only checks that every target key is among the exits. Together with the equal
      // counts, this makes the two key sets identical.
      if (exits.Count != targets.Count || !SameKeys(targets, exits)) continue;
      foreach (var (id, enter) in targets)
      {
        _meter.Charge(1);
        var stands = exits[id];
        // The entry side is measured from the split bus, and the exit side is measured back from
        // the arrival bus. For example, with the bus at 10, an entry at 30, an arrival at 50 and
        // an exit at 30, both distances are 20, so the column is even.
        var entry = X.Abs(X.Sub(Flow(enter), bus));
        var exit = X.Abs(X.Sub(back, Flow(stands)));
        if (entry != exit)
        {
          laid = true;
          if (!marked) Bad(ValidationRule.LaneTrunkEvenColumn, "target " + id + " of lane trunk " + t.Declared.TreeId + " stands unevenly: " + X.S(entry) + " from the split bus to its entry side, " + X.S(exit) + " from its exit side to the arrival bus of " + tb.Declared.TreeId + "; the owner's even column needs them equal", t.Declared.TreeId, id);
        }
      }
    }
    return laid;
  }

  /// <summary>
  /// This is a one-way key check. The caller compares the counts first.
  /// </summary>
  private static bool SameKeys(Dictionary<string, P> a, Dictionary<string, P> b)
  { foreach (var key in a.Keys) if (!b.ContainsKey(key)) return false; return true; }

  // Chapter 14.3: the distance between a box and a segment's bounding box; a crossing
  // segment is at distance 0 and counts, one at exactly D does not.
  private static bool BoxSegmentNearer(Box b, P p, P q, Dyadic d)
  {
    var minX = X.Min(p.X, q.X);
    var maxX = X.Max(p.X, q.X);
    var minY = X.Min(p.Y, q.Y);
    var maxY = X.Max(p.Y, q.Y);
    // Each gap is clamped at zero, so overlapping or crossing extents add nothing. For a box
    // spanning X 0..10 and a segment at x 13, dx is 3.
    var dx = X.Max(X.Zero, X.Max(X.Sub(b.X1, maxX), X.Sub(minX, b.X2)));
    var dy = X.Max(X.Zero, X.Max(X.Sub(b.Y1, maxY), X.Sub(minY, b.Y2)));
    // Squared lengths are compared, so no root is taken, and the comparison is strict. With dx 3,
    // dy 0 and d 3, 9 < 9 is false.
    return X.Add(X.Mul(dx, dx), X.Mul(dy, dy)) < X.Mul(d, d);
  }

  // Chapter 15.6, by replay: every Licences record is checked against the request and the
  // comparison context; a licence binds an unfolded drawing and bends a branch that is
  // drawn bent. Only a record that raises no violation counts as licensed.
  private void BendLicenceRules(FinalDrawing d)
  {
    // Without a departure value nothing is checked, and _licensed is left as it was.
    if (d.Licences.IsEmpty || _departure is not { } depart) return;
    _licensed = InputSized.Set(_meter, d.Licences.Length, "Run.licences.bent");
    foreach (var l in d.Licences)
    {
      _meter.Read();
      // The violation count taken here lets the licence be judged by whether this pass added any
      // violation.
      var errors = Violations.Count;
      if (d.LanedFold is not null) Refused(l, "binds an unfolded drawing, and this drawing carries a lanedFold record");
      else if (d.LaneColumns is not null) Refused(l, "binds an unfolded drawing, and this drawing carries a laneColumns record");
      // The full check runs even after a fold refusal, so every disagreement of one record is
      // reported together.
      CheckLicence(l, depart);
      if (!_routes.TryGetValue(l.Bent, out var bent) || bent.Points.Length <= 2)
        Refused(l, "names " + l.Bent + " as its bent branch, which is not drawn bent");
      // A branch is licensed only when nothing above raised a violation for this record.
      if (Violations.Count == errors) InputSized.Add(_licensed, l.Bent);
    }
  }

  private void Refused(DrawnLicence l, string what)
  { Bad(ValidationRule.BendLicenceRefused, "licence " + l.LicenceId + " (" + l.Kind + ") " + what, l.LicenceId); }

  // A licence binds the rule version, the place model, the size convention, the size
  // identity, the snapshot, the wrap policy, the fold family, the gap rule and the
  // margin D it was drawn to, and its stage domain is the unfolded stages' D values;
  // then its branches and its kind's own conditions are checked. Nothing is taken from
  // the record's text.
  internal void CheckLicence(DrawnLicence l, Dyadic d)
  {
    // All bindings are compared ordinally, and each mismatch is reported on its own without
    // stopping.
    if (!string.Equals(l.RuleVersion, LicenceRuleVersion, StringComparison.Ordinal))
      Refused(l, "binds rule version " + l.RuleVersion + ", not " + LicenceRuleVersion);
    if (!string.Equals(l.PlaceModel, LicencePlaceModel, StringComparison.Ordinal))
      Refused(l, "binds place model " + l.PlaceModel + ", not " + LicencePlaceModel);
    // A missing context convention compares as the empty string.
    var convention = _context.Comparison.SizeConvention.Value ?? "";
    if (!string.Equals(l.SizeConvention, convention, StringComparison.Ordinal))
      Refused(l, "binds size convention " + l.SizeConvention + ", not the context's " + convention);
    if (!string.Equals(l.SizeIdentity, LicenceSizeIdentity, StringComparison.Ordinal))
      Refused(l, "binds size identity " + l.SizeIdentity + ", not " + LicenceSizeIdentity);
    if (!string.Equals(l.Snapshot, _context.Identity, StringComparison.Ordinal))
      Refused(l, "binds snapshot " + l.Snapshot + ", not the context's " + _context.Identity);
    if (!string.Equals(l.WrapPolicy, LicenceWrapPolicy, StringComparison.Ordinal))
      Refused(l, "binds wrap policy " + l.WrapPolicy + ", not " + LicenceWrapPolicy);
    if (!string.Equals(l.FoldFamily, LicenceUnfolded, StringComparison.Ordinal))
      Refused(l, "binds fold family " + l.FoldFamily + "; an unfolded drawing binds " + LicenceUnfolded);
    if (!string.Equals(l.GapRule, LicenceGapRule, StringComparison.Ordinal))
      Refused(l, "binds gap rule " + l.GapRule + ", not " + LicenceGapRule);
    if (X.F(l.LinkSpacing) != d)
      Refused(l, "binds D " + F(l.LinkSpacing) + ", and the drawing is at " + X.S(d));
    // Any stage value other than the two departure values clears both flags, so a stray value
    // refuses the domain unless both values appear after it.
    var short14 = false; var long21 = false;
    foreach (var v in l.StageDomain)
    {
      _meter.Charge(1);
      if (X.F(v) == DepartureShort) short14 = true;
      else if (X.F(v) == DepartureLong) long21 = true;
      else { short14 = long21 = false; }
    }
    // The length check rules out duplicates. For example, [8, 14] passes, while [8, 8, 14] and
    // [14] are refused.
    if (!(short14 && long21) || l.StageDomain.Length != 2)
      Refused(l, "binds a stage domain other than the unfolded stages' D values, 8 and 14");
    // Bands may return null after refusing. The kind checks then receive null and skip their band
    // conditions.
    var band = Bands(l);
    // The kind checks index _reqEdges by the named branches, so they run only once every branch is
    // known to be a forward request edge.
    if (!BranchesHold(l)) return;
    switch (l.Kind)
    {
      case "StrictAlternatePath": StrictAlternatePath(l, band); break;
      case "InterveningTarget": InterveningTarget(l, band); break;
      case "SpaceOverflow": SpaceOverflow(l); break;
      case "SharedTarget": SharedTargetLicence(l, band); break;
      case "ReturningLane": ReturningLaneLicence(l, band); break;
      case "SearchBend": SearchBendLicence(l); break;
      default: Refused(l, "is of no kind bend-licence/2 knows"); break;
    }
  }

  // The licence's band record placed against the request's own graph: every node in
  // exactly one band that exists in the request, and every natural return with both ends
  // in one band while every other edge runs from an earlier band to a later one or the same.
  private Dictionary<string, int>? Bands(DrawnLicence l)
  {
    // A missing or empty band record is refused outright.
    if (l.Bands is not { Length: > 0 } bands)
    { Refused(l, "has no band record"); return null; }
    var band = InputSized.Map<int>(_meter, _reqNodes.Count, "Run.licences.band");
    for (var i = 0; i < bands.Length; i++)
      foreach (var n in bands[i])
      {
        _meter.Charge(1);
        if (!_reqNodes.ContainsKey(n)) { Refused(l, "has node " + n + " in its band record, which is not in the request"); return null; }
        // A node listed twice is refused at its second appearance. This keeps each node in exactly
        // one band.
        if (!InputSized.PutNew(band, n, i)) { Refused(l, "has node " + n + " in two bands"); return null; }
      }
    // Every node added is a distinct request node, so equal counts mean every node is covered. The
    // lookups below therefore cannot miss.
    if (band.Count != _reqNodes.Count) { Refused(l, "has a band record that leaves " + (_reqNodes.Count - band.Count) + " node(s) out"); return null; }
    foreach (var e in _reqEdges.Values)
    {
      _meter.Charge(1);
      var fromBand = band[e.From.Value]; var toBand = band[e.To.Value];
      var back = _natural is not null && _natural.Contains(e.Id.Value);
      if (back && fromBand != toBand) { Refused(l, "has return " + e.Id.Value + " across bands " + fromBand + " and " + toBand); return null; }
      // A forward edge may stay within its band. Only a step back to an earlier band is refused.
      if (!back && toBand < fromBand) { Refused(l, "has forward edge " + e.Id.Value + " into the earlier band " + toBand); return null; }
    }
    return band;
  }

  // A request edge is preserved (11.9) and not one of the return edges the replay classed
  // and elided (11.10); only then is it a forward edge of its band's graph.
  private bool Forward(string edge) => _reqEdges.ContainsKey(edge) && (_natural is null || !_natural.Contains(edge));

  /// <summary>
  /// A node that is not in the request is never a decision.
  /// </summary>
  private bool IsDecision(string node) => _reqNodes.TryGetValue(node, out var n) && string.Equals(n.Kind, "2", StringComparison.Ordinal);

  private string? LaneText(string node) => _reqNodes[node].Lane?.Value;

  private bool SameLane(string a, string b) => string.Equals(LaneText(a), LaneText(b), StringComparison.Ordinal);

  // Every named branch is a forward edge of the request out of a decision, each named
  // once, and the named bent branch is among them.
  private bool BranchesHold(DrawnLicence l)
  {
    if (l.Branches.Length == 0) { Refused(l, "names no branch"); return false; }
    var seen = InputSized.Set(_meter, l.Branches.Length, "Run.licences.branches");
    var sawBent = false;
    foreach (var e in l.Branches)
    {
      _meter.Charge(1);
      if (!Forward(e)) { Refused(l, "names " + e + ", which is not a forward edge of the request"); return false; }
      // Forward succeeded on the line above, so this lookup finds the edge.
      if (!IsDecision(_reqEdges[e].From.Value)) { Refused(l, "names " + e + ", which does not leave a decision"); return false; }
      if (!InputSized.Add(seen, e)) { Refused(l, "names " + e + " twice"); return false; }
      sawBent |= string.Equals(e, l.Bent, StringComparison.Ordinal);
    }
    if (!sawBent) { Refused(l, "bends " + l.Bent + ", which it does not name"); return false; }
    return true;
  }

  // The request's lanes at their positions: the authored order ascending, lanes without
  // an authored order last (Chapter 14.7).
  private Dictionary<string, int> LanePositions()
  {
    var ordered = InputSized.Array<RequestLane>(_meter, _request.Lanes.Count, "Run.licences.lanes");
    var i = 0;
    foreach (var l in _request.Lanes.Values) { _meter.Read(); ordered[i++] = l; }
    // Lanes without an authored order sort as long.MaxValue, which places them after every
    // authored lane.
    Sorting.Sort(_meter, ordered, Comparer<RequestLane>.Create((a, b) => (a.AuthoredOrder ?? long.MaxValue).CompareTo(b.AuthoredOrder ?? long.MaxValue)));
    var pos = InputSized.Map<int>(_meter, ordered.Length, "Run.licences.lanePositions");
    for (var k = 0; k < ordered.Length; k++) InputSized.Put(pos, ordered[k].Id.Value, k);
    return pos;
  }

  // A strict forcing edge of the request's own flow (Chapter 11.11): it leaves no
  // decision, stays within one lane, and every forward edge into its target leaves the
  // same node.
  private bool StrictForcing(string edge)
  {
    var e = _reqEdges[edge];
    // A source outside every lane is never strict forcing, even when the target is laneless too.
    if (IsDecision(e.From.Value) || LaneText(e.From.Value) is null || !SameLane(e.From.Value, e.To.Value)) return false;
    string? forcer = null;
    foreach (var f in _reqEdges.Values)
    {
      _meter.Charge(1);
      if (Forward(f.Id.Value) && string.Equals(f.To.Value, e.To.Value, StringComparison.Ordinal))
      {
        // All forward edges into the target must share one source. A second, different source ends
        // the check with false.
        if (forcer is null) forcer = f.From.Value;
        else if (!string.Equals(forcer, f.From.Value, StringComparison.Ordinal)) return false;
      }
    }
    return true;
  }

  // A StrictAlternatePath (Chapter 15.6): a connected walk from the named decision around
  // the named branch, over forward edges of the request, not through the branch itself,
  // visiting no node twice, staying in the decision's band, ending at the branch's target
  // and crossing the named strict forcing edge.
  private void StrictAlternatePath(DrawnLicence l, Dictionary<string, int>? band)
  {
    if (l.Branches.Length != 1) { Refused(l, "names " + l.Branches.Length + " branches; a StrictAlternatePath names one"); return; }
    var start = _reqEdges[l.Branches[0]];
    // The branch is known to exist, because BranchesHold passed before this kind check ran.
    string from = start.From.Value, to = start.To.Value;
    if (!string.Equals(l.Decision, from, StringComparison.Ordinal))
      Refused(l, "names decision " + l.Decision + ", and its branch leaves " + from);
    if (l.Targets.Length != 1 || !string.Equals(l.Targets[0], to, StringComparison.Ordinal))
      Refused(l, "names targets other than its branch's target " + to);
    string? fromLane = LaneText(from), toLane = LaneText(to);
    if (fromLane is null || toLane is null || string.Equals(fromLane, toLane, StringComparison.Ordinal))
      Refused(l, "has a branch whose ends are not in two lanes");
    if (l.Lanes.Length != 2 || !string.Equals(l.Lanes[0], fromLane, StringComparison.Ordinal) || !string.Equals(l.Lanes[1], toLane, StringComparison.Ordinal))
      Refused(l, "records lanes other than the decision's " + fromLane + " and the target's " + toLane);
    if (l.Path.Length == 0) { Refused(l, "has no alternate path"); return; }
    // The set is sized for the path's nodes plus the start. Seeding it with the decision stops the
    // walk from returning to it.
    var seen = InputSized.Set(_meter, l.Path.Length + 1, "Run.licences.path");
    InputSized.Add(seen, from);
    var current = from;
    var forcing = false;
    foreach (var e in l.Path)
    {
      _meter.Charge(1);
      if (!_reqEdges.ContainsKey(e)) { Refused(l, "has path edge " + e + ", which is not in the request"); return; }
      if (!Forward(e)) { Refused(l, "has path edge " + e + ", a natural return"); return; }
      if (string.Equals(e, start.Id.Value, StringComparison.Ordinal)) { Refused(l, "has a path through its own branch " + e); return; }
      var edge = _reqEdges[e];
      if (!string.Equals(edge.From.Value, current, StringComparison.Ordinal)) { Refused(l, "has path edge " + e + ", which does not leave " + current); return; }
      current = edge.To.Value;
      if (!InputSized.Add(seen, current)) { Refused(l, "has a path that visits " + current + " twice"); return; }
      // Leaving the band is reported but does not stop the walk, so the later path faults are
      // still reported.
      if (band is not null && band[current] != band[from]) Refused(l, "has path node " + current + " outside the decision's band");
      forcing |= string.Equals(e, l.ForcingEdge, StringComparison.Ordinal);
    }
    if (!string.Equals(current, to, StringComparison.Ordinal)) Refused(l, "has a path that ends at " + current + ", not at " + to);
    // A null forcing edge is refused here before StrictForcing looks it up.
    if (l.ForcingEdge is null || !forcing) { Refused(l, "names a forcing edge that is not on its path"); return; }
    if (!StrictForcing(l.ForcingEdge)) Refused(l, "names " + l.ForcingEdge + " as forcing, which is not a strict forcing edge");
  }

  // An InterveningTarget (Chapter 15.6): two branches of one decision to two distinct
  // targets, ends in three lanes with the first target's lane between or equal to the
  // second's on one side of the decision's, and both targets in the decision's band.
  private void InterveningTarget(DrawnLicence l, Dictionary<string, int>? band)
  {
    if (l.Branches.Length != 2) { Refused(l, "names " + l.Branches.Length + " branches; an InterveningTarget names two"); return; }
    var a = _reqEdges[l.Branches[0]]; var b = _reqEdges[l.Branches[1]];
    string from = a.From.Value;
    if (!string.Equals(b.From.Value, from, StringComparison.Ordinal) || !string.Equals(l.Decision, from, StringComparison.Ordinal))
    { Refused(l, "names branches that do not leave its decision"); return; }
    string a1 = a.To.Value, a2 = b.To.Value;
    if (string.Equals(a1, a2, StringComparison.Ordinal)) { Refused(l, "names one target twice, " + a1); return; }
    if (l.Targets.Length != 2 || !string.Equals(l.Targets[0], a1, StringComparison.Ordinal) || !string.Equals(l.Targets[1], a2, StringComparison.Ordinal))
      Refused(l, "names targets other than its branches' " + a1 + " and " + a2);
    string? lane1 = LaneText(from), lane2 = LaneText(a1), lane3 = LaneText(a2);
    if (lane1 is null || lane2 is null || lane3 is null) { Refused(l, "has an end outside every lane"); return; }
    if (l.Lanes.Length != 3 || !string.Equals(l.Lanes[0], lane1, StringComparison.Ordinal) || !string.Equals(l.Lanes[1], lane2, StringComparison.Ordinal) || !string.Equals(l.Lanes[2], lane3, StringComparison.Ordinal))
      Refused(l, "records lanes other than " + lane1 + ", " + lane2 + " and " + lane3);
    var pos = LanePositions();
    long p1 = pos[lane1], p2 = pos[lane2], p3 = pos[lane3];
    // Both offsets are signed from the decision's lane. For example, with positions 0, 1 and 2, d1
    // is 1 and d2 is 2, which is accepted. With the first target at 3, d1 exceeds d2 and the
    // licence is refused.
    long d1 = p2 - p1, d2 = p3 - p1;
    if (d1 == 0 || d2 == 0 || d1 > 0 != d2 > 0 || Math.Abs(d1) > Math.Abs(d2))
      Refused(l, "has targets whose lanes are not on one side with the first between or equal to the second");
    if (band is not null && (band[a1] != band[from] || band[a2] != band[from]))
      Refused(l, "has a target outside the decision's band");
  }

  // A node's floor across the flow (Chapter 13.9): with a user minimum, the least count of
  // quarter steps covering its floor width over its kind's first ratio term and its floor
  // height over the second, at least one; otherwise one. The count is scaled by the
  // ratio's term across the flow on the 1/4 grid.
  private Dyadic CrossFloor(string node)
  {
    var n = _reqNodes[node];
    var (num, den) = RatioOf(n.Kind);
    // Only a user-minimum size policy raises the count above one. The Max with one keeps a zero
    // floor from giving zero.
    BigInteger copies =
      SizeOrigin.IsUserMinimum(n.SizePolicyKind)
      ? BigInteger.Max(
          BigInteger.One,
          BigInteger.Max(
            CeilQuarterOver(n.FloorWidth, num),
            CeilQuarterOver(n.FloorHeight, den)))
      : BigInteger.One;
    var flow = _request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
    // The exponent -2 makes the value copies × term / 4. For example, three copies of a decision
    // drawn top to bottom give 3 × 63 / 4.
    return Dyadic.Create(copies * (flow ? num : den), -2);
  }

  // The kind ratio per node kind: 63:32 for decisions, 7:4 for every other kind.
  private static (int numerator, int denominator) RatioOf(string kind)
    => !string.Equals(kind, "2", StringComparison.Ordinal)
      ? (7, 4)
      : (63, 32);

  // The least integer c with c/4 at least v / d, over exact dyadics: the mantissa and
  // exponent are kept apart, so the division is exact integer arithmetic.
  private static BigInteger CeilQuarterOver(Dyadic v, int d)
  {
    // A value v is mantissa × 2^exponent, so 4v / d is mantissa × 2^(exponent+2) / d. The power of
    // two goes on whichever side keeps it a left shift.
    var e = v.Exponent + 2;
    var f = e >= 0 ? v.Mantissa << e : v.Mantissa;
    var g = e >= 0 ? new BigInteger(d) : new BigInteger(d) << (-e);
    var q = BigInteger.DivRem(f, g, out var r);
    // A positive remainder rounds the quotient up. For example, v = 5 and d = 7 give f = 20, which
    // is 2 rem 6, so the result is 3, and 3/4 ≥ 5/7.
    return r.Sign > 0 ? q + BigInteger.One : q;
  }

  // A lane's header floor is its header's drawn cross thickness, fixed by the header side
  // alone: none without a header side, 8 for Left and Right headers, 12 for any other.
  private Dyadic HeaderFloor(RequestLane lane)
    => lane.HeaderSide switch
    {
      null => X.Zero,
      "Left" or "Right" => X.Of(8),
      _ => X.Of(12)
    };

  // A branch's least gap by the least-gap/1 rule, the smaller over the two stage values:
  // a labelled branch within one lane needs its label and the arrival room twice; a
  // labelled branch across lanes needs its departure and its label plus the larger of the
  // arrival room and the ink, the inset and the header floors of the lanes strictly
  // between its ends; an unlabelled branch the largest of its departure plus 8, the pair
  // room, the arrival room and the pair room plus those header floors.
  private Dyadic LicenceGap(string edge, Dictionary<string, int> pos)
  {
    var e = _reqEdges[edge];
    var inLane = SameLane(e.From.Value, e.To.Value);
    var original = _request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
    // The default label extent follows the flow direction. A supplied label replaces it only when
    // it is larger.
    var label = original ? X.Of(40) : X.Of(22);
    if (_context.Labels.TryGetValue(edge, out var supplied) && (original ? supplied.Width : supplied.Height) is { } w && w > label) label = w;
    // Along captures rows. It is called only after the loop below has summed the header floors, so
    // this order must be kept.
    var rows = X.Zero;
    Dyadic Along(Dyadic u)
      => e.Label is not null && inLane ? X.Add(label, X.Add(X.Max(u, LicenceArrival), X.Max(u, LicenceArrival)))
      : e.Label is not null ? X.Add(X.Add(u, label), X.Max(X.Max(u, LicenceArrival), X.Add(X.Add(LicenceInk, LicenceInset), rows)))
      : X.Max(X.Max(X.Add(u, X.Of(8)), LicencePair), X.Max(LicenceArrival, X.Add(LicencePair, rows)));
    // With no lanes both ends are laneless and count as one lane, so the empty position map is
    // never indexed.
    if (!inLane)
    {
      var low = pos[LaneText(e.From.Value)!];
      var high = pos[LaneText(e.To.Value)!];
      foreach (var ln in _request.Lanes.Values)
      {
        _meter.Charge(1);
        var at = pos[ln.Id.Value];
        // Only lanes strictly between the two ends add their header floors. The end lanes
        // themselves add nothing.
        if (at > Math.Min(low, high) && at < Math.Max(low, high)) rows = X.Add(rows, HeaderFloor(ln));
      }
    }
    // The least gap is the smaller of the values at the two stage D values.
    return X.Min(Along(DepartureShort), Along(DepartureLong));
  }

  // A SpaceOverflow (Chapter 13.7): the licence binds the cross body of the inner
  // rectangle and records it as available, names only side branches of decisions with two
  // or three side branches in their lane, records each named branch's recomputed least gap
  // and every node's floor across the flow, records the recomputed need, and that need
  // strictly exceeds the cross body.
  private void SpaceOverflow(DrawnLicence l)
  {
    if (!string.Equals(l.Extent, LicenceCrossBody, StringComparison.Ordinal))
    { Refused(l, "binds extent " + (l.Extent ?? "(none)") + ", not CrossBody"); return; }
    if (InnerRect() is not { } inner) return;
    var cross = _request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp
      ? X.Sub(inner.X2, inner.X1) : X.Sub(inner.Y2, inner.Y1);
    // A missing available extent is refused the same way as a wrong one.
    if (l.Available is not { } recorded || X.F(recorded) != cross)
      Refused(l, "records an available extent other than the cross body " + X.S(cross));
    var shared = _request.Lanes.Count > 0;
    var pos = shared ? LanePositions() : InputSized.Map<int>(_meter, 0, "Run.licences.noLanes");
    var sides = InputSized.Map<int>(_meter, _reqNodes.Count, "Run.licences.sideCount");
    foreach (var e in _reqEdges.Values)
    {
      _meter.Charge(1);
      // This counts each decision's forward branches that stay in its lane. These counts decide
      // which branches are side branches.
      if (Forward(e.Id.Value) && IsDecision(e.From.Value) && SameLane(e.From.Value, e.To.Value))
        InputSized.Put(sides, e.From.Value, (sides.GetValueOrDefault(e.From.Value)) + 1);
    }
    var named = InputSized.Set(_meter, l.Branches.Length, "Run.licences.named");
    var okBranches = true;
    foreach (var b in l.Branches)
    {
      _meter.Charge(1);
      var e = _reqEdges[b];
      var out_ = sides.GetValueOrDefault(e.From.Value);
      if (!SameLane(e.From.Value, e.To.Value) || out_ < 2 || out_ > 3)
      { Refused(l, "names " + b + ", which is not a side branch of a decision with two or three in its lane"); okBranches = false; }
      // A refused branch is still added, so its recorded gap is checked rather than reported as
      // unnamed.
      InputSized.Add(named, b);
    }
    if (l.Gaps.Length != l.Branches.Length)
      Refused(l, "records " + l.Gaps.Length + " gaps for " + l.Branches.Length + " branches");
    foreach (var (b, g) in l.Gaps)
    {
      _meter.Charge(1);
      // A gap for an unnamed branch is reported and skipped. The length check above catches a
      // short list.
      if (!named.Contains(b)) { Refused(l, "records a gap for " + b + ", which it does not name"); continue; }
      var expected = LicenceGap(b, pos);
      if (X.F(g) != expected) Refused(l, "records gap " + F(g) + " for " + b + "; its least gap over D 8 and 14 is " + X.S(expected));
    }
    if (l.Bounds.Length != _reqNodes.Count)
      Refused(l, "records " + l.Bounds.Length + " bounds for " + _reqNodes.Count + " nodes");
    foreach (var (node, b) in l.Bounds)
    {
      _meter.Charge(1);
      if (!_reqNodes.ContainsKey(node)) { Refused(l, "records a bound for " + node + ", which is not in the request"); continue; }
      if (X.F(b) != CrossFloor(node)) Refused(l, "records bound " + F(b) + " for " + node + "; its floor across the flow is " + X.S(CrossFloor(node)));
    }
    // The need is recomputed only when every named branch qualified, since LicenceNeed relies on
    // them.
    if (!okBranches) return;
    var need = LicenceNeed(named, sides, pos, shared);
    if (l.Need is not { } recordedNeed || X.F(recordedNeed) != need) Refused(l, "records a need other than the recomputed " + X.S(need));
    // Equality with the cross body is refused too. The need must strictly exceed it.
    if (need <= cross) Refused(l, "has a cross need of " + X.S(need) + ", which does not exceed the cross body " + X.S(cross));
  }
}
