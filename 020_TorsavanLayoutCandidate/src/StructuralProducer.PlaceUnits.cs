/*
 * Groups place conflicts into units and plans alternative side assignments for them. Record folds
 * each conflict into a unit, together with the edge ends that have to move. A later conflict with
 * the same kind and key extends the existing unit. Plan rejects a node whose ends outnumber its
 * places, then fills each unit's Options through OptionsOf. Complete and Permute then search
 * depth-first over all units, sharing one accumulator and one used-place set that every step
 * restores on backtrack. A Tally counts what the search visited, rejected and cut off.
 */
using Assignment = System.Collections.Generic.IReadOnlyDictionary<(Torsavan.Layout.Model.Identity.NodeId, Torsavan.Layout.Model.Identity.EdgeId), Torsavan.Layout.Model.Frames.Side>;

namespace Torsavan.Layout.Candidate;

using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Threading;

  public static partial class StructuralProducer {
    private sealed partial class Run {
      private void Record(PlaceDemandConflict conflict) {
        _b.Step();
        SeeMerge(conflict);
        if (_units.Count == 0 && !_returnsReached && _v4) _conflictBeforeReturns = conflict.Message;
        var movers = new List<Mover>();
        bool isReturn = conflict is ReturnSideConflict;
        NodeId key;
        if (conflict is ReturnSideConflict rs) {
          // The unit key is whichever of From and Header sorts first by NodeOrder; on a tie, From
          // is used.
          key = NodeOrder.Compare(rs.From, rs.Header) <= 0 ? rs.From : rs.Header;
          // The return edge has to stay first in the list, because the unit lookup below matches
          // return units on movers[0].
          movers.Add(MoverOf(rs.Edge, rs.From, null));
          // Every other edge holding a Left or Right end at either node also has to move, so it
          // joins the movers.
          foreach (var n in new[] { rs.From, rs.Header })
            foreach (var s in new[] { Side.Left, Side.Right })
              if (_ends.TryGetValue((n, s), out var holder) && !holder.Equals(rs.Edge)) movers.Add(MoverOf(holder, n, null));
        } else {
          var c = (PlaceConflict)conflict;
          key = c.Node;
          movers.Add(MoverOf(c.Claimant, c.Node, c.Place));
          // With no known holder, every edge recorded in _asked at this node becomes a mover
          // instead.
          if (c.Holder is { } h) movers.Add(MoverOf(h, c.Node, null));
          else foreach (var (askedNode, askedEdge) in _asked)
            if (askedNode.Equals(c.Node)) movers.Add(MoverOf(askedEdge, askedNode, null));
        }
        // Return conflicts with the same key merge only when they share their first edge, so two
        // return edges at one node form separate units.
        var unit = _units.FirstOrDefault(u => u.Return == isReturn && u.Key.Equals(key) && (!isReturn || u.Movers.Any(m => m.Edge.Equals(movers[0].Edge))));
        if (unit is not null) movers.AddRange(unit.Movers);
        var deduped = new List<Mover>();
        foreach (var m in movers) {
          // An edge at the same node counts once, and two coupled movers of one edge count once
          // whatever their nodes. The first copy is kept, so movers from this conflict win over
          // those already in the unit.
          if (!deduped.Any(o => o.Edge.Equals(m.Edge) && (o.Node.Equals(m.Node) || (o.Coupled is not null && m.Coupled is not null))))
            deduped.Add(m);
        }
        movers = deduped;
        // Sorting by edge and then by node fixes the order in which Permute tries movers, so the
        // search order is reproducible.
        movers.Sort((p, q) => {
          var by = EdgeId.Ordinal.Compare(p.Edge, q.Edge);
          return by != 0 ? by : NodeOrder.Compare(p.Node, q.Node);
        });
        var ids = movers.Select(m => m.Edge).ToHashSet();
        // Distinct runs before ToDictionary, because two movers sharing a node would otherwise
        // raise a duplicate-key exception.
        var free = movers.SelectMany(m => m.Header is { } h ? m.Nodes.Append(h) : m.Nodes).Distinct().ToDictionary(n => n, n => FreeAt(n, ids));
        if (unit is null) _units.Add(new PlaceUnit { Key = key, Return = isReturn, Why = [conflict.Message], Movers = movers, Free = free });
        else { unit.Why.Add(conflict.Message); unit.Movers = movers; unit.Free = free; }
      }

      /// <summary>
      /// Builds side candidates in preference order, then keeps only the sides free at every node
      /// of the mover.
      /// </summary>
      private List<Side> OptionsOf(PlaceUnit unit, Mover m) {
        var es = _e[m.Edge];
        var spec = es.Spec;
        IEnumerable<Side> options;
        if (DecisionBendOrder(m) is { } decided) {
          options = decided;
        } else if (m.Coupled is not null) {
          // Coupled movers try a first side and then its opposite, and gain Bottom when the spec
          // qualifies as same-row.
          var first = _v4 ? ShorterSide(spec.From, spec.To) : PreferredReturnSide(spec.To);
          options = [first, Opposite(first)];
          if (SameRowEligible(spec)) options = [first, Opposite(first), Side.Bottom];
        } else if (m.Header is { } header) {
          // This branch returns at once and tests the mover's own node and the header place that
          // the side maps to, not m.Nodes.
          return new[] { Side.Top, Facing(LaneOf(spec.From), LaneOf(spec.To)), Side.Bottom }
            .Where(s => unit.Free[m.Node].Contains(s) && unit.Free[header].Contains(HeaderPlaceOf(spec, s))).ToList();
        } else if (es.Return) {
          // A return edge gets one candidate: Top at its From end, otherwise the side facing from
          // the To lane toward the From lane.
          options = [spec.From.Equals(m.Node) ? Side.Top : Facing(LaneOf(spec.To), LaneOf(spec.From))];
        } else if (_v2 && spec.To.Equals(m.Node) && m.Straight is null && LaneOf(spec.From) == LaneOf(spec.To)) {
          var near = FacingOrLeft(spec.From, spec.To);
          options = [near, Side.Top, Opposite(near)];
        } else if (spec.To.Equals(m.Node) && m.Straight is null) {
          var facing = Facing(LaneOf(spec.From), LaneOf(spec.To));
          // With _v4 and LaneSides, the facing side is left out of the options.
          if (!_v4 || !LaneSides) options = [Side.Top, Opposite(facing), facing];
          else options = [Side.Top, Opposite(facing)];
        } else {
          options = PlaceOrder;
        }
        return options.Where(s => m.Nodes.All(n => unit.Free[n].Contains(s))).ToList();
      }

      private PlacePlan Plan(int wanted) {
        var head = "arrangement " + Inv.S(_slot.Arrangement) + ", " + Units();
        // Once the survey has stopped early, the recorded units may be incomplete, so no
        // assignment is planned from them.
        if (_surveyEnd != null)
          return new PlacePlan("PlaceSurveyIncomplete", head + ", recorded before the survey stopped " + _surveyEnd + "; the recorded units are not claimed complete, so no place assignment is planned or built from them; attempts made: 1 (place 0); a limit of this producer, not a claim that the request is infeasible", []);
        foreach (var unit in _units) {
          foreach (var node in unit.Free.Keys.OrderBy(n => n, NodeId.Ordinal)) {
            _b.Step();
            // Every end at a node needs one of its four places. Three exits, one entry and one
            // loose-two end make 5, which fails here before any search.
            int ends = _req.Edges.Count(e => e.From.Equals(node)) + _req.Edges.Count(e => e.To.Equals(node)) + LooseTwoProducer.Ends(_a.Sizes.LooseTwo, node);
            if (ends > 4)
              return new PlacePlan(_v3 ? "TreePlacesExhausted" : "PlaceCapacityExceeded", head + "; node " + node.Value + " counted: " + Inv.S(ends) + " ends and 4 places", []);
            var conflicting = unit.Movers.Where(m => m.Nodes.Contains(node)).ToList();
            // More movers at a node than free places there can never all fit, so the plan fails
            // without searching.
            if (conflicting.Count > unit.Free[node].Count)
              return new PlacePlan("PlaceCapacityExceeded", head + "; node " + node.Value + " counted: " + Inv.S(conflicting.Count) + " conflicting ends (" + string.Join(", ", conflicting.Select(m => m.Edge.Value)) + ") and " + Inv.S(unit.Free[node].Count) + " free places", []);
          }
          // Options are filled only after all capacity checks in this unit pass.
          foreach (var mover in unit.Movers) unit.Options[mover] = OptionsOf(unit, mover);
        }
        var tally = new Tally();
        var found = new List<Assignment>();
        // The search is lazy, so breaking at wanted also stops the enumeration itself.
        foreach (var assignment in Complete(0, new Dictionary<(NodeId, EdgeId), Side>(), new HashSet<(NodeId, Side)>(), tally)) {
          found.Add(assignment);
          if (found.Count == wanted) break;
        }
        var counts = "; " + Inv.S(tally.Visited) + " partial combinations visited, " + Inv.S(tally.Joint) + " moved a forward decision branch off its straight place (joint branch conflict, never built), " + Inv.S(tally.Collisions) + " gave two ends one place";
        if (tally.Limited) {
          counts = counts + "; the visit stopped at PlaceSurveyLimit, " + Inv.S(4096L) + " partial combinations of this arrangement";
          if (found.Count == 0)
            return new PlacePlan("PlaceSurveyIncomplete", head + counts + "; no complete assignment was found before it, so none is built; attempts made: 1 (place 0); a limit of this producer, not a claim that the request is infeasible", found);
        }
        if (found.Count == 0)
          return new PlacePlan("ScopedPlaceAlternativesExhausted", head + counts + "; no complete assignment in this bounded family; attempts made: 1 (place 0)", found);
        return new PlacePlan("PlaceConflict", head + counts + "; " + Inv.S(found.Count) + " complete assignments to build as places 1 to " + Inv.S(found.Count)
          + (found.Count == 5 ? ", the visit stopped at the limit of " + Inv.S(6L) + " attempts per arrangement, place 0 included" : ", every complete assignment of this bounded family")
          + ": " + string.Join(" | ", found.Select(Describe)), found);
      }

      private string Units() {
        return Inv.S(_units.Count) + (_units.Count == 1 ? " conflict: " : " conflicts: ") + string.Join("; ", _units);
      }

      /// <summary>
      /// Yields one finished assignment each time every unit has been placed, from unit i onward.
      /// </summary>
      private IEnumerable<Assignment> Complete(int i, Dictionary<(NodeId, EdgeId), Side> acc, HashSet<(NodeId, Side)> used, Tally tally) {
        if (i == _units.Count) {
          // A copy is yielded because acc keeps changing as the search backtracks after this
          // yield.
          yield return new Dictionary<(NodeId, EdgeId), Side>(acc);
        } else {
          // Each value from Permute signals that unit i is fully placed in acc, so the search goes
          // on to the next unit.
          foreach (var placed in Permute(_units[i], 0, acc, used, tally))
            foreach (var done in Complete(i + 1, acc, used, tally))
              yield return done;
        }
      }

      private IEnumerable<bool> Permute(PlaceUnit unit, int k, Dictionary<(NodeId, EdgeId), Side> acc, HashSet<(NodeId, Side)> used, Tally tally) {
        if (k == unit.Movers.Count) {
          yield return true;
          yield break;
        }
        var m = unit.Movers[k];
        foreach (var s in unit.Options[m]) {
          // The limit is checked before every option, so a search cut short leaves Limited set and
          // yields nothing further.
          if (_v4 && tally.Visited >= PlaceSurveyLimit) {
            tally.Limited = true;
            yield break;
          }
          _b.Step();
          tally.Visited++;
          // Moving a mover off its straight place is rejected and counted as Joint unless
          // DecisionBendAllowed accepts that side.
          if (m.Straight is { } straight && s != straight && !DecisionBendAllowed(m, s)) {
            tally.Joint++;
            continue;
          }
          // Another mover of the same edge may already have assigned this node, and that earlier
          // side must equal s, as checked below.
          var fresh = m.Nodes.Where(n => !acc.ContainsKey((n, m.Edge))).ToList();
          (NodeId, Side)? headerEnd = m.Header is { } header ? (header, HeaderPlaceOf(_e[m.Edge].Spec, s)) : null;
          // If (n, Top) is already used by another end, Top counts as a collision and the next
          // option, for example Bottom, is tried.
          if (m.Nodes.Any(n => acc.TryGetValue((n, m.Edge), out var q) && q != s)
              || fresh.Any(n => used.Contains((n, s)))
              || (headerEnd is { } claimed && used.Contains(claimed))) {
            tally.Collisions++;
            continue;
          }
          foreach (var n in fresh) {
            acc[(n, m.Edge)] = s;
            used.Add((n, s));
          }
          if (headerEnd is { } taken) used.Add(taken);
          foreach (var placed in Permute(unit, k + 1, acc, used, tally))
            yield return placed;
          // Undoing only the fresh entries and the header place leaves earlier assignments in
          // place for the next option.
          if (headerEnd is { } held) used.Remove(held);
          foreach (var n in fresh) {
            acc.Remove((n, m.Edge));
            used.Remove((n, s));
          }
        }
      }

      private Dyadic LT {
        // Returns the larger of ProtectedArrival and the ceiling of _d plus HalfStroke.
        get { return Max(new Dyadic[] { ProtectedArrival, CeilInt(Add(_d, HalfStroke)) }); }
      }

      private int Entries(NodeId n) {
        // When View is null, the whole sum is the fallback: request edges ending at n plus
        // loose-two entries.
        return View?.Entries(n) ?? _req.Edges.Count(e => e.To.Equals(n)) + LooseTwoProducer.Entries(_a.Sizes.LooseTwo, n);
      }

      private int Exits(NodeId n) {
        return View?.Exits(n) ?? _req.Edges.Count(e => e.From.Equals(n)) + LooseTwoProducer.Exits(_a.Sizes.LooseTwo, n);
      }

      private bool Triggered(NodeId n) {
        // Only applies under _v3, once the entries and exits at the node exceed its four places.
        return _v3 && Entries(n) + Exits(n) > 4;
      }

      private bool JoinAllowed(NodeId n) {
        return Triggered(n) && Entries(n) >= 2;
      }

      private bool ForkAllowed(NodeId n) {
        // One place is set aside for an entry when any exists: 1 entry and 4 exits give 4 > 3,
        // which allows the fork.
        return Triggered(n) && Exits(n) > 4 - (Entries(n) > 0 ? 1 : 0);
      }

      /// <summary>
      /// One tree is cached per node and side. On a cache hit the join argument is ignored.
      /// </summary>
      private TreePlan TreeAt(bool join, NodeId n, Side s) {
        if (_treeAt.TryGetValue((n, s), out var tree)) return tree;
        // A new tree starts with the edge that currently holds this end and links that edge back
        // to the tree.
        var member = _e[_ends[(n, s)]];
        tree = new TreePlan { Join = join, Node = n, Place = s };
        tree.Members.Add(member);
        member.Tree = tree;
        _trees.Add(tree);
        _treeAt[(n, s)] = tree;
        return tree;
      }
    }
  }
