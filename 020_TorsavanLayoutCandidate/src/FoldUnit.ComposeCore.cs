/*
 * Lays a folded flow out as k bands and joins them into one placed body. The node order is cut
 * into bands, and each band takes the first retained layout proposal whose near sides accept its
 * turn edges. Each boundary's turn edges are then shaped as straight, end-around, offset-join or
 * gutter-run while the next band's origin is set, retrying with a raised floor until every turn
 * fits. When gutters differ in width a second pass uses the widest one, and bands that TrackFloors
 * returns are laid out again before the whole turn pass repeats. The result is centred in the
 * inner rectangle, checked for fit, inset and binary32 exactness, scored for turn runs against
 * band sign, and bound into the proposal's envelope.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Globalization;
using System.Security.Cryptography;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public sealed partial class FoldUnit
{

    // ---- The composed fold: the route, the body, and the per-band proposals joined ----

    private FoldComposed ComposeCore(FoldComposition c, ProposalSlot slot, SortedDictionary<string, string> diag,
        StageBudget b, bool[] flowPorts, int[] picks)
    {
        var map = _req.Map;
        int k = c.K;
        // Band signs give each band's reading direction: band 0 reads forward, a Serpentine
        // boundary reverses the next band, and any other form keeps it. With Forms [Serpentine,
        // Staircase] and k 3 the signs come out +1, -1, -1.
        int[] sign = new int[k]; sign[0] = +1;
        for (int i = 1; i < k; i++) sign[i] = c.Forms[i - 1] == Serpentine ? -sign[i - 1] : sign[i - 1];
        // bandOf maps each node to its band; turns() reads it to find edges crossing exactly one
        // boundary, and it is handed to the plan and to Bind at the end.
        var bandOf = new Dictionary<NodeId, int>();
        var bands = new List<Placed>();
        var groups = new List<List<NodeId>>();
        int at = 0;
        for (int i = 0; i < k; i++)
        {
            // The cuts are end indices into _order: band i takes the nodes from the previous cut
            // up to Cuts[i], and the last band runs to _nodeCount. Cuts must ascend, or a band comes out
            // empty.
            int end = i < k - 1 ? c.Cuts[i] : _nodeCount;
            var group = new List<NodeId>();
            for (int j = at; j < end; j++) { group.Add(_order[j]); bandOf[_order[j]] = i; }
            at = end; groups.Add(group);
        }
        for (int i = 0; i < k; i++)
        {
            var nodes = groups[i];
            // The stream is built reversed when the band's sign is negative, with a flow port on
            // each side whose boundary uses one; the first band has no incoming boundary and the
            // last no outgoing one.
            var stream = StreamOf(nodes, sign[i] < 0, i > 0 && flowPorts[i - 1], i < k - 1 && flowPorts[i], b);
            var outgoing = i < k - 1 ? turns(i) : new List<EdgeSpec>();
            var incoming = i > 0 ? turns(i - 1) : new List<EdgeSpec>();
            BandLayout layout; string hint;
            // Proposals are tried from picks[i] upward. One whose near sides refuse the turn edges
            // is skipped, counted in NearSideSkipped and picks[i] advanced, so picks ends up
            // holding the proposal each band settled on; the relayout pass below reads it again.
            while (true)
            {
                // Running out of proposals throws Beyond for this band; the near-side detail is
                // gathered only when picks[i] is already past the first proposal.
                var found = Retained(stream, picks[i], b)
                    ?? throw new Beyond(i, picks[i] > 0 ? NearSideNone(i, stream, outgoing, incoming, b) : null);
                if (NearSideRefusal(i, nodes, found.Item1, outgoing, incoming, b) is null) { (layout, hint) = found; break; }
                NearSideSkipped++;
                picks[i]++;
            }

            // The diagnostic names the retained proposal only when it is not the first.
            string origin = hint + (picks[i] > 0 ? $" (retained band proposal {picks[i]})" : "");
            var local = LocalBox(nodes, layout, b);
            var placed = new Placed { Index = i, Sign = sign[i], Nodes = nodes, Layout = layout, Local = local };
            // Used collects, in global sides through Map, each (node, side) that the band's own
            // edges leave or enter by, so the turn shapes below can tell which sides are still
            // open.
            foreach (var pl in layout.Places) { var s = _req.Edge(pl.Key); placed.Used.Add((s.From, placed.Map(pl.Value.Exit))); placed.Used.Add((s.To, placed.Map(pl.Value.Entry))); }
            bands.Add(placed);
            diag[$"band {i}"] = (sign[i] > 0 ? "+" : "-") + " " + string.Join(",", nodes.Select(n => n.Value)) + "; layout " + origin;
        }
        // The turn edges of boundary i run from band i to band i + 1.
        List<EdgeSpec> turns(int i) => _forward.Where(e => bandOf[e.From] == i && bandOf[e.To] == i + 1).OrderBy(e => e.Id, EdgeId.Ordinal).ToList();
        // The gutter between band i and band i + 1 as last placed.
        Dyadic GutterWidth(int i) => Sub(bands[i + 1].OX, bands[i].X1);
        var boundaryTurns = new List<List<EdgeSpec>>();
        // A boundary crossed by more than one turn edge is composed only through side ports, so
        // such a boundary with a flow port is refused before any placement starts.
        for (int i = 0; i + 1 < k; i++)
        {
            var t = turns(i);
            if (t.Count > 1 && flowPorts[i]) throw new Refused("TwoTurnBoundaryOutsideProducer", $"boundary {i + 1} has {t.Count} turn edges; this producer composes a boundary with two turn edges through its side ports only");
            boundaryTurns.Add(t);
        }
        // The inner rectangle of the adapted size bounds the whole composition: its height caps
        // the band stack while turns are shaped, and both extents are checked again after
        // centring.
        var inner = map.ToPlan(_adapted.Sizes.Inner);
        var innerW = Sub(inner.MaxX, inner.MinX);
        var innerH = Sub(inner.MaxY, inner.MinY);
        // The minimum gutter is the larger of the spacing and the node gap.
        var gutterMin = _spacing > NodeGap ? _spacing : NodeGap;
        bands[0].OX = Zero; bands[0].OY = Zero;
        // These three dictionaries hold each turn edge's route, label box and sides; they are
        // shared with the turn shapes through scope and later override any band-local entries in
        // the body.
        var turnRoutes = new Dictionary<EdgeId, List<(Dyadic, Dyadic)>>();
        var turnLabels = new Dictionary<EdgeId, (Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic)>();
        var turnPlaces = new Dictionary<EdgeId, (Side, Side)>();
        var scope = new Composition { unit = this, gutterMin = gutterMin, turnRoutes = turnRoutes, turnLabels = turnLabels, turnPlaces = turnPlaces };
        var foldTurns = new List<FoldTurn>();
        var straightNotes = new List<string>();
        Dyadic? uniform = null;
        // The pass repeats as long as TrackFloors returns bands to lay out again; each repeat
        // starts with band 0 at the origin and no uniform gutter.
        while (true)
        {
            uniform = null; bands[0].OX = Zero; bands[0].OY = Zero;
            // There are at most two attempts: the second runs only when three or more bands left
            // gutters of unequal width, and it repeats placement with the widest gutter set as
            // uniform.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Each attempt clears all turn state, so nothing from a placement that was redone
                // survives into the next one.
                turnRoutes.Clear(); turnLabels.Clear(); turnPlaces.Clear(); foldTurns.Clear();
                for (int i = 0; i + 1 < k; i++)
                {
                    b.Step();
                    var prev = bands[i]; var next = bands[i + 1];
                    var form = c.Forms[i];
                    var flowPort = flowPorts[i];
                    Dyadic? floor = null;
                    // The boundary is retried until no turn asks for a raise; the raise becomes
                    // the floor the turn shapes read on the next try.
                    while (true)
                    {
                        // Turns already recorded for this boundary are dropped before each try,
                        // since every try shapes all of them again.
                        foldTurns.RemoveAll(t => t.From == i);
                        var takenSides = new HashSet<(NodeId, Side)>();
                        Dyadic? raise = null;
                        // The loop stops at the first turn that asks for a raise, leaving later
                        // turns of the boundary for the retry.
                        for (int tj = 0; tj < boundaryTurns[i].Count && raise is null; tj++)
                        {
                            var edge = boundaryTurns[i][tj];
                            // Only the first turn edge of a boundary places the next band; later
                            // turns find it already positioned and shape against it.
                            bool positioned = tj > 0;
                            turnRoutes.Remove(edge.Id); turnLabels.Remove(edge.Id); turnPlaces.Remove(edge.Id);
                            // The exit centre is taken in global coordinates through prev.G, while
                            // the entry centre stays band-local and becomes offsets from the next
                            // band's origin through RelX and RelY.
                            var exitC = prev.G(prev.Layout.Centres[edge.From]);
                            var (sx, sy) = HalfOf(edge.From);
                            var entryC = next.Layout.Centres[edge.To];
                            var (nw, nh) = HalfOf(edge.To);
                            var relX = next.RelX(entryC.Item1); var relY = next.RelY(entryC.Item2);
                            // exitSide is the X of the exit node's right edge, sx being its
                            // half-width.
                            var exitSide = Add(exitC.Item1, sx);
                            (Dyadic X, Dyadic Y)? label = edge.HasLabel ? LabelOf(edge.Id) : null;
                            // A straight or offset join needs the exit's Right side and the
                            // entry's Left side both unused by the band's own edges and by earlier
                            // turns of this boundary; with a flow port neither side counts as
                            // free.
                            bool exitFree = !flowPort && !prev.Used.Contains((edge.From, Side.Right)) && !takenSides.Contains((edge.From, Side.Right));
                            bool entryFree = !flowPort && !next.Used.Contains((edge.To, Side.Left)) && !takenSides.Contains((edge.To, Side.Left));
                            string? shape = null;
                            var why = new List<string>();
                            // The turn shapes (TurnShapes) read the boundary's bands, floor and gutter and
                            // the turn's own state (RaiseRequest, TurnState); these hand it over and take back the
                            // raise and the shape.
                            var turn = new TurnShapes { from = prev, to = next, boundary = new Boundary { floor = floor, pass = new RoutingPass { uniform = uniform, composition = scope } } };
                            (RaiseRequest, TurnState) Frame() => (new RaiseRequest { raise = raise }, new TurnState { positioned = positioned, why = why, edge = edge, shape = shape, label = label, exitSide = exitSide, relX = relX, nw = nw, exitC = exitC, relY = relY });
                            void Straight() { var (request, state) = Frame(); turn.Straight(ref request, ref state); raise = request.raise; shape = state.shape; }
                            void Offset(Func<Dyadic> origin, string name) { var (request, state) = Frame(); turn.Offset(origin, name, ref request, ref state); raise = request.raise; shape = state.shape; }
                            Dyadic joinTarget() => turn.JoinTarget();
                            Dyadic gutter() => new GutterRun { placedBands = bands.Take(i + 1).ToList(), shapes = turn }.FlowOrigin();
                            Dyadic AtFloor(Dyadic x) => turn.NextOffset(x);
                            // The bands placed so far and the turn's route keep within the inner
                            // rectangle's flow extent.
                            bool Within()
                            {
                                var top = next.OY; var bottom = next.Y1;
                                foreach (var x in bands.Take(i + 1)) { top = Min(top, x.OY); bottom = Max(bottom, x.Y1); }
                                if (turnRoutes.TryGetValue(edge.Id, out var route))
                                    foreach (var p in route) { top = Min(top, p.Item2); bottom = Max(bottom, p.Item2); }
                                // Only height is checked: from the topmost to the bottommost of
                                // those bands and route points, against innerH.
                                return Sub(bottom, top) <= innerH;
                            }
                            // A shape found and then ruled out leaves no route, sides or label.
                            void Dead(string reason) { shape = null; why.Add(reason); turnRoutes.Remove(edge.Id); turnLabels.Remove(edge.Id); turnPlaces.Remove(edge.Id); }
                            if (form == Serpentine)
                            {
                                // The outer side lies past the end of a band's reading, Bottom for
                                // a forward band and Top for a reversed one; the entry side uses
                                // the opposite rule for the next band.
                                var outer = prev.Sign > 0 ? Side.Bottom : Side.Top;
                                var entryOuter = next.Sign > 0 ? Side.Top : Side.Bottom;
                                if (exitFree && entryFree)
                                {
                                    Straight();
                                    // A straight join that breaks the height limit is dropped, and
                                    // the end-around and offset join below get their turn.
                                    if (shape is not null && !Within()) Dead($"a straight join puts band {i + 1} beyond the inner rectangle's flow extent");
                                }
                                else if (!flowPort) why.Add("the exit's side toward the next band or the entry's side toward the previous band is taken");
                                if (raise is null)
                                {
                                    if (shape is null && flowPort && label is not null)
                                        why.Add("an end-around carries no label in this producer");
                                    // An end-around is tried only when a flow port is in use, the
                                    // edge has no label, and both outer sides are unused by the
                                    // bands' own edges.
                                    if (shape is null && flowPort && label is null && !prev.Used.Contains((edge.From, outer)) && !next.Used.Contains((edge.To, entryOuter)))
                                    {
                                        // The next band goes one minimum gutter right of prev,
                                        // adjusted by AtFloor, and at the height that puts the
                                        // entry centre on the exit centre's line.
                                        next.OX = AtFloor(Add(prev.X1, gutterMin)); next.OY = Sub(exitC.Item2, relY);
                                        var boxX = Add(next.OX, relX); var busY = Add(next.OY, relY);
                                        // cap is the exit node's outer edge and col the entry
                                        // node's outer edge; the route leaves from cap, runs
                                        // across at runY and comes back in to col.
                                        var cap = (exitC.Item1, Add(exitC.Item2, prev.Sign > 0 ? sy : -sy));
                                        var col = (boxX, Add(busY, prev.Sign > 0 ? nh : -nh));
                                        Dyadic runY;
                                        if (prev.Sign > 0)
                                        {
                                            var bandsBottom = Max(prev.Y1, next.Y1);
                                            // runY is the furthest of three: a spacing and a half
                                            // stroke past both bands, a terminal length past col,
                                            // and a spacing past cap. The end-around holds only if
                                            // that lies no more than the spacing plus a fixed
                                            // allowance beyond the bands.
                                            runY = Max(Add(Add(bandsBottom, _spacing), HalfStroke), Add(col.Item2, Terminal), Add(cap.Item2, _spacing));
                                            if (Sub(runY, bandsBottom) > Add(_spacing, Dyadic.Create(3, -1)))
                                                why.Add($"an end-around would run {Sub(runY, bandsBottom).ToFractionString()} beyond the flow ends, more than one track");
                                            else shape = "end-around";
                                        }
                                        else
                                        {
                                            // The reversed case mirrors the forward one, measuring
                                            // above the topmost band with Min and subtraction.
                                            var bandsTop = Min(prev.OY, next.OY);
                                            runY = Min(Sub(Sub(bandsTop, _spacing), HalfStroke), Sub(col.Item2, Terminal), Sub(cap.Item2, _spacing));
                                            if (Sub(bandsTop, runY) > Add(_spacing, Dyadic.Create(3, -1)))
                                                why.Add($"an end-around would run {Sub(bandsTop, runY).ToFractionString()} beyond the flow ends, more than one track");
                                            else shape = "end-around";
                                        }
                                        if (shape is not null)
                                        {
                                            // The four points run from cap out to runY, across to
                                            // the entry column, then back in to col.
                                            turnRoutes[edge.Id] = [cap, (exitC.Item1, runY), (boxX, runY), col];
                                            turnPlaces[edge.Id] = (outer, entryOuter);
                                            if (!Within()) Dead("an end-around runs beyond the inner rectangle's flow extent");
                                        }
                                    }
                                    // An offset join needs no label and both near sides free; it
                                    // is the last serpentine shape tried.
                                    if (shape is null && label is null && exitFree && entryFree)
                                    {
                                        Offset(joinTarget, "offset-join");
                                        if (raise is null && shape is not null)
                                        {
                                            // far is the offset join's run along the gutter, from
                                            // the exit centre to the route's third point. It must
                                            // go in the next band's reading direction and be at
                                            // least Interior long; for a next band of sign -1, a
                                            // far of +3 is refused whatever its length.
                                            var far = Sub(turnRoutes[edge.Id][2].Item2, exitC.Item2);
                                            if (far.Sign != next.Sign || (far.Sign > 0 ? far : -far) < Interior)
                                                Dead($"an offset join would run {far.ToFractionString()} along the gutter against band {i + 1}'s sign or shorter than 2");
                                            else if (!Within()) Dead($"an offset join puts band {i + 1} beyond the inner rectangle's flow extent");
                                        }
                                    }
                                }
                            }
                            else if (form == Staircase)
                            {
                                // A staircase boundary only ever joins straight.
                                if (exitFree && entryFree) Straight();
                                else why.Add("the exit's side toward the next band or the entry's side toward the previous band is taken");
                            }
                            else
                            {
                                if (exitFree && entryFree)
                                {
                                    var placedBands = bands.Take(i + 1).ToList();
                                    // The entry's Y comes from the positioned next band for a
                                    // later turn, or from the gutter's flow origin for the first;
                                    // a match with the exit's Y gives a straight join, otherwise a
                                    // gutter run is tried.
                                    var far = Add(positioned ? next.OY : gutter(), relY);
                                    if (far == exitC.Item2) Straight();
                                    else if (label is not null) why.Add("a newspaper turn with a run in the gutter carries no label in this producer");
                                    else
                                    {
                                        Offset(gutter, "gutter-run");
                                        if (raise is null && shape is not null)
                                        {
                                            var gap = Sub(far, exitC.Item2);
                                            // A gutter run shorter than Interior in either
                                            // direction is ruled out.
                                            if ((gap.Sign > 0 ? gap : -gap) < Interior) Dead("the gutter run would be shorter than 2");
                                        }
                                    }
                                }
                                else why.Add("the exit's side toward the next band or the entry's side toward the previous band is taken");
                            }
                            // A raise leaves this turn unrecorded and makes the whole boundary
                            // retry.
                            if (raise is not null) break;
                            // With no shape, the reasons collected above, or a generic one when
                            // there are none, go into the refusal.
                            if (shape is null) throw new Refused("TurnShapeNotFound", $"boundary {i + 1} ({form}, {edge.Id.Value}{(boundaryTurns[i].Count > 1 ? $", turn {tj + 1} of {boundaryTurns[i].Count}" : "")}): {(why.Count == 0 ? "no turn shape of the form fits" : string.Join("; ", why))}");
                            foldTurns.Add(new(edge.Id, i, shape));
                            // The sides this turn uses are marked taken so the boundary's later
                            // turns avoid them.
                            var (fromSide, toSide) = turnPlaces[edge.Id];
                            takenSides.Add((edge.From, fromSide)); takenSides.Add((edge.To, toSide));
                        }
                        if (raise is null) break;
                        floor = raise;
                    }
                }
                // Two bands have one gutter and nothing to even out, and a second attempt is never
                // followed by a third.
                if (k < 3 || uniform is not null) break;
                var widths = Enumerable.Range(0, k - 1).Select(GutterWidth).ToList();
                var widthMax = widths.Aggregate((p, q) => Max(p, q));
                if (widths.All(w => w == widthMax))
                    break;
                uniform = widthMax;
            }
            // TrackFloors returns the bands to lay out again with their row floors, or null when
            // placement stands; notes it adds to straightNotes are reported as fold-tracks/1.
            var aligned = TrackFloors(bands, boundaryTurns, foldTurns, sign, b, straightNotes);
            if (aligned is null) break;
            foreach (var (gi, floors) in aligned)
            {
                // The stream is rebuilt exactly as in the first pass, and the proposal slot the
                // band settled on is built again with the given row floors.
                var s = StreamOf(bands[gi].Nodes, sign[gi] < 0, gi > 0 && flowPorts[gi - 1], gi < k - 1 && flowPorts[gi], b);
                var known = s.RetainedSlots[picks[gi]];
                var retained = StructuralProducer.Build(
                    s.Adapted, _ctx, known, b,
                    null, _profile, true, s.View.WithRowFloors(floors),
                    out var lay2, true, true, true, true, true, true, false, false, false, null, EntrySide, true, true, true,
                    false, false, false, null, true, true, true, true, true, true, true, null);
                // An interrupted build stops the stage: Cancelled when the token is cancelled,
                // BudgetExhausted otherwise.
                if (retained.Outcome == "Interrupted")
                    throw new StageBudget.StopException(default(StagePhase), b.Cancellation.IsCancellationRequested
                        ? StageStop.Cancelled : StageStop.BudgetExhausted);
                // The relayout is refused when it yields no envelope, no layout, or a licensed
                // layout; after that it must pass the local and near-side checks again.
                if (retained.Envelope is null || lay2 is null || lay2.Licensed)
                    throw new Refused("FoldTrackLayoutNotFound", $"band {gi} laid out again on the shared column tracks ({known?.ToString()}): {retained.Outcome ?? "it bends under a licence"} {retained.Detail}");
                var local = LocalBox(bands[gi].Nodes, lay2, b);
                var refusal2 = LocalRefusal(bands[gi].Nodes, lay2, b);
                if (refusal2 is not null)
                    throw new Refused("FoldTrackLayoutNotFound", $"band {gi} on the shared column tracks is refused locally: {refusal2}");
                var refusal = NearSideRefusal(gi, bands[gi].Nodes, lay2,
                    gi < k - 1 ? boundaryTurns[gi] : new List<EdgeSpec>(), gi > 0 ? boundaryTurns[gi - 1] : new List<EdgeSpec>(), b);
                if (refusal is not null) throw new Refused("FoldNearSide", $"band {gi} laid out again on the shared column tracks: {refusal}");
                // The new layout replaces the band with freshly collected Used sides; its origin
                // is set again by the next pass, which redoes all placement.
                var retainedPlaced = new Placed
                {
                    Index = gi, Sign = sign[gi], Nodes = bands[gi].Nodes, Layout = lay2, Local = local
                };
                foreach (var pl in lay2.Places)
                {
                    var s2 = _req.Edge(pl.Key);
                    retainedPlaced.Used.Add((s2.From, retainedPlaced.Map(pl.Value.Exit)));
                    retainedPlaced.Used.Add((s2.To, retainedPlaced.Map(pl.Value.Entry)));
                }
                bands[gi] = retainedPlaced;
                diag[$"band {gi}"] += "; laid out again on the shared column tracks";
            }
        }
        if (straightNotes.Count > 0) diag["fold-tracks/1"] = string.Join("; ", straightNotes);

        // ---- The body: the turns joined to their endpoints, and every endpoint on the inner rectangle ----
        var centres = new Dictionary<NodeId, (Dyadic X, Dyadic Y)>();
        var bends = new Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>>();
        var labels = new Dictionary<EdgeId, (Dyadic X0, Dyadic X1, Dyadic Y0, Dyadic Y1, int Anchor, Dyadic HalfH)>();
        var sides = new Dictionary<EdgeId, (Side, Side)>();
        foreach (var plc in bands)
        {
            foreach (var n in plc.Nodes) centres[n] = plc.G(plc.Layout.Centres[n]);
            // Band centres and routes move to global coordinates through G.
            foreach (var r in plc.Layout.Routes) bends[r.Key] = r.Value.Select(plc.G).ToList();
            foreach (var lb in plc.Layout.Labels)
            {
                var (lx0, lx1, ly0, ly1, anchor, halfH) = lb.Value;
                var (x0, Y0) = plc.G((lx0, ly0));
                var (x1, Y1) = plc.G((lx1, ly1));
                // Because G may flip a band, the label's corners are sorted back into min and max
                // after mapping.
                labels[lb.Key] = (Min(x0, x1), Max(x0, x1), Min(Y0, Y1), Max(Y0, Y1), anchor, halfH);
            }
            foreach (var pl in plc.Layout.Places) sides[pl.Key] = (plc.Map(pl.Value.Exit), plc.Map(pl.Value.Entry));
        }
        // Turn routes, labels and sides are written last, over any band-local entry for the same
        // edge.
        foreach (var r in turnRoutes) bends[r.Key] = r.Value;
        foreach (var l in turnLabels) labels[l.Key] = l.Value;
        foreach (var p in turnPlaces) sides[p.Key] = p.Value;
        var (envMinX, envMaxX, envMinBend, envMaxBend) = Envelope(centres, bends, labels, b);
        var ex = Sub(envMaxX, envMinX); var ey = Sub(envMaxBend, envMinBend);
        if (ex > innerW || ey > innerH) throw new Refused("FoldExceedsBody", $"the composition's content is {ex.ToFractionString()} x {ey.ToFractionString()} against the inner rectangle's {innerW.ToFractionString()} x {innerH.ToFractionString()}");
        // The shift centres the content's envelope in the inner rectangle. With inner.MinX 0,
        // innerW 100, ex 60 and envMinX 10, tx is 0 + 20 - 10 = 10, so the content spans 20 to 80.
        var tx = Sub(Add(inner.MinX, Half(Sub(innerW, ex))), envMinX);
        var ty = Sub(Add(inner.MinY, Half(Sub(innerH, ey))), envMinBend);
        (Dyadic X, Dyadic Y) Shift((Dyadic X, Dyadic Y) p) => (Add(p.X, tx), Add(p.Y, ty));
        foreach (var key in centres.Keys.ToList()) centres[key] = Shift(centres[key]);
        foreach (var key in bends.Keys.ToList()) bends[key] = bends[key].Select(Shift).ToList();
        foreach (var key in labels.Keys.ToList()) { var l = labels[key]; labels[key] = (Add(l.X0, tx), Add(l.X1, tx), Add(l.Y0, ty), Add(l.Y1, ty), l.Anchor, l.HalfH); }
        // Band origins move too, so the structural fold and the band-box diagnostics read centred
        // positions.
        foreach (var plc in bands) { plc.OX = Add(plc.OX, tx); plc.OY = Add(plc.OY, ty); }
        foreach (var node in _req.Nodes)
        {
            var (hx, hy) = HalfOf(node.Id);
            var (cx, cy) = centres[node.Id];
            // Each node's box must keep Inset clear of every side of the inner rectangle after
            // centring.
            if (Sub(cx, hx) < Add(inner.MinX, Inset) || Add(cx, hx) > Sub(inner.MaxX, Inset) || Sub(cy, hy) < Add(inner.MinY, Inset) || Add(cy, hy) > Sub(inner.MaxY, Inset))
                throw new Refused("FoldExceedsBody", $"node {node.Id.Value} lies closer than 8 to the inner rectangle once the composition is centred");
        }
        // Every output coordinate, band origins included, must be exactly representable as
        // binary32.
        foreach (var v in centres.Values.SelectMany(p => new[] { p.X, p.Y }).Concat(bends.Values.SelectMany(r => r.SelectMany(p => new[] { p.X, p.Y }))).Concat(labels.Values.SelectMany(l => new[] { l.X0, l.X1, l.Y0, l.Y1 })).Concat(bands.SelectMany(x => new[] { x.OX, x.OY })))
            if (!IsBinary32(v)) throw new Refused("NonRepresentableOutput", $"{v.ToFractionString()} is not binary32-exact");
        // A turn's vertical segments before its first horizontal one are measured against the band
        // it leaves, later ones against the band it enters; each segment running against that sign
        // adds its length. A segment from Y 10 to Y 4, leaving a band of sign +1, adds 6.
        var turnScore = Zero;
        foreach (var t in foldTurns)
        {
            var rt = bends[t.Edge];
            bool any = false;
            for (int b2 = 0; b2 + 1 < rt.Count; b2++)
            {
                if (rt[b2].Y == rt[b2 + 1].Y) { any = true; continue; }
                int edgeSign = any ? sign[t.From + 1] : sign[t.From];
                var dy = Sub(rt[b2 + 1].Y, rt[b2].Y);
                if (dy.Sign != edgeSign) turnScore = Add(turnScore, dy.Sign > 0 ? dy : -dy);
            }
        }
        var gutters = new List<string>();
        // Gutters are read from the final band positions; centring moved both edges equally, so
        // widths are unchanged.
        for (int i = 0; i + 1 < k; i++) gutters.Add(Sub(bands[i + 1].OX, bands[i].X1).ToFractionString());
        diag["fold"] = "fold/2 with fold-reading/2: composition " + c + ", k " + k + ", cuts " + string.Join(",", c.Cuts.Select(x => x.ToString(CultureInfo.InvariantCulture))) + ", signs " + string.Join(",", sign.Select(s => s > 0 ? "+" : "-")) + ", turns " + string.Join(", ", foldTurns.Select(t => t.Edge.Value + " " + t.Shape)) + ", turn score " + turnScore.ToFractionString() + ", ports " + string.Join(",", flowPorts.Select(x => x ? "flow" : "side")) + ", gutters " + string.Join(",", gutters) + ", band boxes " + string.Join("; ", bands.Select(p => p.OX.ToFractionString() + "," + p.OY.ToFractionString() + " " + p.Width.ToFractionString() + " x " + p.Height.ToFractionString())) + (TwoTurnException ? ", two-turn exception family" : "");
        // The plan is Serpentine when any band reads reversed, and Newspaper otherwise, which
        // includes folds with only Staircase boundaries.
        FoldPlan plan = new(bandOf.Select(kv => new KeyValuePair<NodeId, int>(kv.Key, kv.Value)), k, sign.Any(s => s < 0) ? FoldForm.Serpentine : FoldForm.Newspaper, null);
        // Forms gets a leading "none" so each band has an entry, band 0 having no boundary before
        // it.
        var structural = new StructuralFold([.. sign], ["none", .. c.Forms], [.. bands.Select(x => (x.OX, x.OY))], [.. foldTurns]);
        // TwoTurnBody is kept only when some boundary carried more than one turn edge.
        structural.TwoTurnBody = boundaryTurns.Any(t => t.Count > 1) ? _body : null;
        plan.Structural = structural;

        var trees = new List<TreeChoice>();
        var pairs = new List<PairChoice>();
        foreach (var plc in bands)
        {
            foreach (var (outward, root, side, members) in plc.Layout.Trees)
            {
                b.Step();
                // Each tree's side goes to global through the band's Map, then to a physical
                // place; the result of TryGetValue is not checked.
                PlaceMap.ToPhysical(map, plc.Map(side)).TryGetValue(out var place);
                trees.Add(new TreeChoice(outward, root, place, members)
                {
                    Bus = (!plc.Layout.Buses.IsDefault && plc.Layout.Buses.Contains(root)) && outward
                });
            }
            if (plc.Layout.Pair is { } pair) pairs.Add(pair);
        }
        if (trees.Count > 0)
            diag["fold trees"] = string.Join("; ", trees.Select(t => t.Id + " " + string.Join(",", t.Members.Select(m => m.Value))));
        // Bind turns the centred centres, routes, labels and sides, with the plan, trees and
        // pairs, into the proposal's envelope.
        var envelope = Bind(centres, bends, labels, sides, bandOf, sign, plan, trees, b, pairs);
        // The turn score and band count travel with the proposal for the caller to compare
        // compositions.
        return new FoldComposed(new StructuralProposal
        {
            Slot = slot, Envelope = envelope, Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal)
        }, turnScore, k);
    }
}
