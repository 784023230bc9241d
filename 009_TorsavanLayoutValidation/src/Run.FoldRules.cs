namespace Torsavan.Layout.Validation;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Str = System.String;
using StrEnc = System.StringComparison;

sealed partial class Run
    {
        // The plan side a physical side name falls on.  The two zero cases
        // are the same on both axes, and the two nonzero cases are each
        // other's opposites.
        private string PlanSide(Str physical)
        {
            Dyadic one = X.Of(1L);
            P u = physical switch
            {
                "Left" => new P(-one, X.Zero),
                "Right" => new P(one, X.Zero),
                "Top" => new P(X.Zero, -one),
                _ => new P(X.Zero, one),
            };
            // ToPlan maps a unit vector, so only the signs of the result matter: a physical side
            // turns into whichever plan side that vector lands on.
            P plan = ToPlan(u);
            // A zero X means the side maps onto the flow axis, so the Y sign picks Top or Bottom;
            // anything not negative on Y falls to Bottom.
            return plan.X.Sign < 0 ? "Left" : plan.X.Sign > 0 ? "Right"
                : plan.Y.Sign < 0 ? "Top" : "Bottom";
        }

        private void FoldRules(FinalDrawing d)
        {
            DrawnFold? f = d.Fold;
            // With no fold record, or no departure value D to measure gutters by, none of the fold
            // rules apply.
            if (f is null || !_departure.HasValue) { return; }
            Dyadic dep = _departure.Value;

            // fold/2 lays one scene out one way.  A laned scene draws lane
            // grids per node, so the two do not compose — and the record
            // says so.
            if (_reqLanes.Count > 0)
            {
                Bad(ValidationRule.FoldRecord, "the drawing declares a fold/2 record in a request with lanes; fold/2 folds lane-free requests only, and a laned fold is laned-fold/1", ["fold"]);
                return;
            }

            // Violations found from here on are counted against this mark, so later stages run
            // only when the earlier ones added nothing.
            int before = Violations.Count;

            // Its names.  The drawing is recognized by the record alone, so
            // a record of another family or reading is caught here, before
            // the reflected rules are applied to it.
            if (!string.Equals(f.Family, FoldFamilyName, StrEnc.Ordinal))
            {
                Bad(ValidationRule.FoldRecord, "the fold names family " + f.Family + ", not fold/2", ["fold"]);
            }
            if (!string.Equals(f.Reading, FoldReadingName, StrEnc.Ordinal))
            {
                Bad(ValidationRule.FoldRecord, "the fold names reading " + f.Reading + ", not fold-reading/2", ["fold"]);
            }

            ImmutableArray<DrawnBand> bands = f.Bands;
            int count = bands.Length;
            // Below two bands there is no boundary, and the sign table and gutter checks would
            // have nothing to compare.
            if (count < 2)
            {
                Bad(ValidationRule.FoldRecord, "the fold records " + count + " band(s); a fold has two or more", ["fold"]);
                return;
            }
            // The reference signs the record claims, rebuilt as it is read:
            // the direction's sign stands at the first band, and a band's
            // sign is its predecessor's, flipped at a serpentine boundary.
            int[] signs = InputSized.Array<int>(_meter, count, "Run.fold.signs");
            for (int i = 0; i < count; i++)
            {
                _meter.Read();
                DrawnBand b = bands[i];
                if (b.Index != i) { Bad(ValidationRule.FoldRecord, "the band at position " + i + " records index " + b.Index, ["fold"]); }
                if (!(i == 0
                    ? string.Equals(b.Form, "none", StrEnc.Ordinal)
                    : b.Form is "serpentine" or "staircase" or "newspaper"))
                {
                    Bad(ValidationRule.FoldRecord, "band " + i + " records the boundary form " + b.Form
                        + (i == 0 ? "; band 0 has none" : "; fold-reading/2 knows serpentine, staircase and newspaper"), ["fold"]);
                }
                // Band 0 takes sign 1. Only a serpentine boundary flips the sign; staircase and
                // newspaper carry it over unchanged. For example, forms none, serpentine,
                // newspaper, serpentine give signs 1, -1, -1, 1.
                int want = i == 0 ? 1
                    : string.Equals(b.Form, "serpentine", StrEnc.Ordinal) ? -signs[i - 1] : signs[i - 1];
                // The rebuilt sign is stored rather than the recorded one, so a single wrong
                // record does not spread into the bands after it.
                signs[i] = want;
                if (b.Sign != want)
                {
                    Bad(ValidationRule.FoldSign, "band " + i + " records sign " + b.Sign + "; rebuilt from the request's direction and the boundary forms it is " + want, ["fold"]);
                }
                // The transform follows the recorded sign, not the rebuilt one, so a band whose
                // sign is wrong but consistent with its transform is reported only once.
                string transform = b.Sign > 0 ? "identity" : "flow-mirror";
                if (!string.Equals(b.Transform, transform, StrEnc.Ordinal))
                {
                    Bad(ValidationRule.FoldRecord, "band " + i + " records transform " + b.Transform + "; its sign gives " + transform, ["fold"]);
                }
            }

            // The plan's nodes in bands are the request's, and each is in
            // exactly one band.
            Dictionary<Str, int> bandOf = InputSized.Map<int>(_meter, _reqNodes.Count, "Run.fold.bandOf");
            for (int i = 0; i < count; i++)
            {
                ImmutableArray<Str> nodes = bands[i].Nodes;
                foreach (Str n in nodes)
                {
                    _meter.Read();
                    // Unknown names are reported but left out of bandOf, so the coverage pass
                    // below still reports the real node as missing.
                    if (!_reqNodes.ContainsKey(n))
                    {
                        Bad(ValidationRule.FoldPartition, "band " + i + " lists " + n + ", which is not a node of the request", [n]);
                    }
                    else if (!InputSized.PutNew(bandOf, n, i))
                    {
                        Bad(ValidationRule.FoldPartition, "node " + n + " is listed in two bands", [n]);
                    }
                }
            }
            // Coverage: every node of the request lies in a band.
            foreach (Str node in _reqNodes.Keys)
            {
                _meter.Charge(1L); // the coverage check
                if (!bandOf.ContainsKey(node))
                {
                    Bad(ValidationRule.FoldPartition, "node " + node + " is in no band", [node]);
                }
            }
            // The edge pass below indexes bandOf directly by each endpoint. That lookup is only
            // sound once every request node is known to sit in exactly one band.
            if (Violations.Count > before) { return; }

            // Every edge of the request is a return (within its band), a turn
            // edge, or a forward edge — `FoldPartition` checks which: a
            // natural return stays in one band without a turn record; a turn
            // edge joins adjacent bands and is recorded; a forward edge goes
            // from band i to band i or i+1.
            Dictionary<Str, DrawnTurn> turns = InputSized.Map<DrawnTurn>(_meter, f.Turns.Length, "Run.fold.turns");
            foreach (DrawnTurn t in f.Turns)
            {
                _meter.Read();
                // A duplicate is reported and the first record is kept, so the second one is never
                // checked against the request.
                if (!InputSized.PutNew(turns, t.EdgeId, t))
                {
                    Bad(ValidationRule.FoldPartition, "turn edge " + t.EdgeId + " is recorded twice", [t.EdgeId]);
                }
                else if (!_reqEdges.ContainsKey(t.EdgeId))
                {
                    Bad(ValidationRule.FoldPartition, "the recorded turn " + t.EdgeId + " names no edge of the request", [t.EdgeId]);
                }
            }
            int[] between = InputSized.Array<int>(_meter, count, "Run.fold.turnCount");
            foreach (RequestEdge rqEdge in _reqEdges.Values)
            {
                _meter.Read(); // the cached edge record
                Str id = rqEdge.Id.Value;
                int a = bandOf[rqEdge.From.Value];
                int b = bandOf[rqEdge.To.Value];
                // A natural return is judged on its own, before the forward rule, because its
                // endpoints may come in either band order.
                bool natural = _natural is not null && _natural.Contains(id);
                bool recordedTurn = turns.TryGetValue(id, out DrawnTurn? turnRec);
                if (natural)
                {
                    if (a != b)
                    {
                        Bad(ValidationRule.FoldPartition, "natural return " + id
                            + " runs from band " + a + " to band " + b
                            + "; a return stays in one band", [id]);
                    }
                    if (recordedTurn)
                    {
                        Bad(ValidationRule.FoldPartition, "natural return " + id
                            + " is recorded as a turn edge", [id]);
                    }
                }
                else if (b != a && b != a + 1)
                {
                    Bad(ValidationRule.FoldPartition, "forward edge " + id
                        + " runs from band " + a + " to band " + b
                        + "; it goes to the same or the next band", [id]);
                }
                else if (b == a)
                {
                    if (recordedTurn)
                    {
                        Bad(ValidationRule.FoldPartition, "edge " + id
                            + " is recorded as a turn edge but lies in band " + a, [id]);
                    }
                }
                else
                {
                    // The count is kept per boundary, indexed by the lower band; a turn edge
                    // always has b equal to a plus one.
                    between[a] += 1;
                    // A decision's branch is no turn edge unless branches
                    // may bend.
                    if (!Relaxations.BranchBends
                        && _reqNodes.TryGetValue(rqEdge.From.Value, out RequestNode? brf)
                        && string.Equals(brf.Kind, "2", StrEnc.Ordinal))
                    {
                        Bad(ValidationRule.FoldPartition, "forward decision branch " + id
                            + " is a turn edge from band " + a + " to band " + b, [id]);
                    }
                    // A missing record and a record naming other bands are the same fault: the
                    // record must match the bands the nodes actually fall in.
                    if (turnRec is null || turnRec.FromBand != a || turnRec.ToBand != b)
                    {
                        Bad(ValidationRule.FoldPartition, "turn edge " + id
                            + " from band " + a + " to band " + b
                            + " is not recorded as it is", [id]);
                    }
                }
            }
            // Three-way routing records a reservation block in the source
            // node's own band.
            ThreeWayBlocksInOneBand(bandOf, ValidationRule.FoldPartition);
            // The sign table, band boxes and turn checks below all rely on a clean partition and
            // well-formed turns.
            if (Violations.Count > before) { return; }
            // Each node's reference sign, by its band.
            _foldSign = InputSized.Map<int>(_meter, bandOf.Count, "Run.fold.sign");
            foreach (KeyValuePair<Str, int> kv in bandOf)
            {
                _meter.Charge(1L); // the sign table's fill
                InputSized.Put(_foldSign, kv.Key, signs[kv.Value]);
            }

            // Each band's bounding box in plan coordinates, from the drawn
            // nodes, labels and own-band routes themselves.
            Box[] boxes = InputSized.Array<Box>(_meter, count, "Run.fold.boxes");
            bool[] seen = InputSized.Array<bool>(_meter, count, "Run.fold.seen");
            void Grow(int band, Box w)
            {
                // The first item in a band becomes its box outright; after that the box grows to
                // the union, so an empty band never widens from a zero box.
                boxes[band] = seen[band]
                    ? new Box(X.Min(boxes[band].X1, w.X1), X.Min(boxes[band].Y1, w.Y1),
                        X.Max(boxes[band].X2, w.X2), X.Max(boxes[band].Y2, w.Y2))
                    : w;
                seen[band] = true;
            }
            foreach (KeyValuePair<Str, NodeInfo> kv in _nodes)
            {
                _meter.Charge(1L); // one node's box folded into its band's
                if (bandOf.TryGetValue(kv.Key, out int band))
                {
                    Grow(band, ToPlan(kv.Value.Box));
                }
            }
            foreach (KeyValuePair<Str, RouteInfo> kv in _routes)
            {
                _meter.Read();
                RouteInfo r = kv.Value;
                // Only routes whose ends share a band add to that band's box. Turn edges lie in
                // the gutter and would close the very gap being checked.
                int fromBand = bandOf[r.Request.From.Value];
                if (fromBand != bandOf[r.Request.To.Value])
                {
                    continue;
                }
                // Own-band routes, padded for the stroke and the marker.
                P[] pts = r.Points;
                for (int i = 0; i + 1 < pts.Length; i++)
                {
                    _meter.Charge(1L); // one segment's pad folded into the band
                    P p0 = ToPlan(pts[i]), p1 = ToPlan(pts[i + 1]);
                    // Only the last segment carries the arrow marker, so it is padded by the
                    // marker's half base; other segments use half the stroke. Padding runs across
                    // the segment, and along it only by half a stroke.
                    Dyadic pad = i + 2 == pts.Length ? ArrowHalfBase : HalfStroke;
                    bool horizontal = p0.Y == p1.Y;
                    Dyadic minX = X.Min(p0.X, p1.X), maxX = X.Max(p0.X, p1.X);
                    Dyadic minY = X.Min(p0.Y, p1.Y), maxY = X.Max(p0.Y, p1.Y);
                    Grow(fromBand,
                        horizontal
                            ? new Box(X.Sub(minX, HalfStroke), X.Sub(minY, pad), X.Add(maxX, HalfStroke), X.Add(maxY, pad))
                            : new Box(X.Sub(minX, pad), X.Sub(minY, HalfStroke), X.Add(maxX, pad), X.Add(maxY, HalfStroke)));
                }
                // The label text counts with its band.
                if (_labels.TryGetValue(kv.Key, out DrawnLabel? lb))
                {
                    Grow(fromBand, ToPlan(Box.FromXywh(X.F(lb.X), X.F(lb.Y), X.F(lb.Width), X.F(lb.Height))));
                }
            }
            for (int i = 0; i < count; i++)
            {
                _meter.Charge(1L); // a band's content and origin check
                DrawnBand b = bands[i];
                if (!seen[i])
                {
                    Bad(ValidationRule.FoldRecord, "band " + i + " has no drawn content", ["fold"]);
                    // Without content a band has no box, and the gutter and turn checks that
                    // follow would read a default one.
                    return;
                }
                if (X.F(b.OriginX) != boxes[i].X1 || X.F(b.OriginY) != boxes[i].Y1)
                {
                    Bad(ValidationRule.FoldRecord, "band " + i + " records its origin at " + F(b.OriginX) + ", " + F(b.OriginY) + "; its rebuilt band box starts at " + X.S(boxes[i].X1) + ", " + X.S(boxes[i].Y1), ["fold"]);
                }
            }
            // The gutter.  No band may meet the next on the band axis, by
            // stroke or marker.
            for (int i = 0; i + 1 < count; i++)
            {
                _meter.Charge(1L); // one band boundary checked
                // The comparison is strict: bands whose padded boxes merely touch still fail.
                if (!(boxes[i].X2 < boxes[i + 1].X1))
                {
                    Bad(ValidationRule.FoldOrder, "band " + i + "'s box ends at " + X.S(boxes[i].X2)
                        + " on the band axis and band " + (i + 1) + "'s starts at "
                        + X.S(boxes[i + 1].X1), ["fold"]);
                }
            }
            // Every forward edge within a band runs with its band's flow; a
            // turn edge is checked on its own rules, below.
            foreach (KeyValuePair<Str, RouteInfo> kv in _routes)
            {
                _meter.Read();
                Str id = kv.Key;
                RouteInfo r = kv.Value;
                // With the flow relaxation on, a segment going against its
                // band's sign is allowed — the line zigzags.
                if (Relaxations.LinesAgainstFlow) { break; }
                int fromBand = bandOf[r.Request.From.Value];
                if (fromBand != bandOf[r.Request.To.Value])
                {
                    continue;
                }
                // A natural return is its own shape: its loop roots bow
                // beyond their nodes by design.
                if (_natural is not null && _natural.Contains(id))
                {
                    continue;
                }
                P[] pts = r.Points;
                for (int i = 0; i + 1 < pts.Length; i++)
                {
                    _meter.Charge(1L); // one segment against its band's sign
                    Dyadic step = X.Sub(ToPlan(pts[i + 1]).Y, ToPlan(pts[i]).Y);
                    // Segments that do not move on the flow axis are allowed; only a move against
                    // the band's sign is reported.
                    if (step.Sign != 0 && step.Sign != signs[fromBand])
                    {
                        Bad(ValidationRule.FoldMonotone, "forward edge " + id
                            + " segment " + i + " travels " + X.S(step)
                            + " on the flow axis in band " + fromBand
                            + ", whose sign is " + signs[fromBand], [id]);
                    }
                }
            }

            // Each boundary holds one turn edge, or two when the drawing
            // carries the family certificate.
            for (int i = 0; i + 1 < count; i++)
            {
                _meter.Charge(1L); // one boundary's turn count checked
                if (between[i] > 2)
                {
                    Bad(ValidationRule.FoldPartition, "boundary " + (i + 1) + " holds "
                        + between[i] + " turn edges; fold 1.3 caps a boundary at two", ["fold"]);
                }
                else if (between[i] == 2 && f.Certificate is null)
                {
                    Bad(ValidationRule.FoldPartition, "boundary " + (i + 1) + " holds "
                        + between[i] + " turn edges; a second turn edge needs fold 1.3's"
                        + " family certificate, which this drawing does not carry", ["fold"]);
                }
                // Zero is reported separately from the cap, because every boundary needs at least
                // one turn edge to join its bands.
                if (between[i] == 0)
                {
                    Bad(ValidationRule.FoldPartition, "boundary " + (i + 1) + " holds no turn edge", ["fold"]);
                }
            }
            // The family certificate, when the drawing carries one.
            if (f.Certificate is not null)
            {
                FamilyCertificate(f, dep);
            }
            foreach (DrawnTurn td in f.Turns)
            {
                _meter.Read(); // the record, and the hand-off into Turn
                if (_routes.TryGetValue(td.EdgeId, out RouteInfo? tr))
                {
                    // FromBand was already matched to each forward turn's real bands, so bf plus
                    // one is a band index and its Form belongs to this boundary.
                    int bf = (int)td.FromBand;
                    Turn(td.EdgeId, tr, bf, bands[bf + 1].Form, signs, boxes, dep);
                    NearSides(td.EdgeId, tr, bf, bandOf);
                }
            }
        }

        private void Turn(Str id, RouteInfo route, int b, Str form, int[] signs, Box[] boxes, Dyadic dep)
        {
            P[] pts = route.Points;
            int n = pts.Length - 1;
            // Plan x is the band axis. The span runs from the exit band's near edge to the entry
            // band's far edge, taking in the gutter between them.
            Dyadic top = boxes[b].X1, bottom = boxes[b + 1].X2; // plan x spans the band block
            for (int i = 0; i < pts.Length; i++)
            {
                _meter.Charge(1L); // one point's position in the band's span
                Dyadic px = ToPlan(pts[i]).X;
                if (px < top || px > bottom)
                {
                    Bad(ValidationRule.FoldTurn, "turn edge " + id + " point " + i + " lies at " + X.S(px) + " on the band axis, outside its bands' span " + X.S(top) + " to " + X.S(bottom), [id]);
                    // Shape checks are skipped once a point leaves the span, since the shape would
                    // be judged in the wrong frame.
                    return;
                }
            }
            string fromSide = PlanSide(route.Drawn.FromSide);
            string toSide = PlanSide(route.Drawn.ToSide);
            P first = ToPlan(pts[0]), second = ToPlan(pts[1]);
            bool serpentine = string.Equals(form, "serpentine", StrEnc.Ordinal);
            // The turn's run in its gutter stays off the band boxes by D
            // plus half a stroke.
            Dyadic toBox = X.Add(dep, HalfStroke);

            if (serpentine)
            {
                // A serpentine turn edge's segments off the gutter run follow
                // the exit band's sign before the run and the entry band's
                // after it.
                bool pastRun = false;
                for (int i = 0; i < n; i++)
                {
                    _meter.Charge(1L); // segments other than the join's own run
                    P p = ToPlan(pts[i]), q = ToPlan(pts[i + 1]);
                    // The first segment at constant plan y counts as the gutter run; segments
                    // before it follow the exit band's sign and segments after it the entry
                    // band's.
                    if (p.Y == q.Y) { pastRun = true; continue; } // the join's run
                    int sign = pastRun ? signs[b + 1] : signs[b];
                    // A segment of zero length on the flow axis has sign 0, which never matches a
                    // band sign, so serpentine segments off the run must always move.
                    if (X.Sub(q.Y, p.Y).Sign != sign)
                    {
                        Bad(ValidationRule.FoldTurn, "serpentine turn " + id + " segment " + i + " moves against its reference sign " + sign, [id]);
                    }
                }
            }

            if (n == 1) // a straight turn edge: the plain boundary, or a serpentine join
            {
                // A one-segment turn must run straight along plan x, forward, from the exit's plan
                // Right to the entry's plan Left.
                if (first.Y != second.Y || second.X <= first.X || fromSide != "Right" || toSide != "Left")
                {
                    Bad(ValidationRule.FoldTurn, "turn edge " + id + " is one segment but not a straight join from the exit's band-axis side to the entry's facing side", [id]);
                }
                return;
            }

            // Otherwise a three-segment turn edge.
            if (n != 3 || string.Equals(form, "staircase", StrEnc.Ordinal))
            {
                Bad(ValidationRule.FoldTurn, "turn edge " + id + " has " + n
                    + " segments, outside the " + form + " boundary's shapes", [id]);
                return;
            }
            P pB = ToPlan(pts[2]), pC = ToPlan(pts[3]);
            bool newspaper = first.Y == second.Y // leave along the band axis
                && second.X > first.X             // out toward the gutter
                && second.X == pB.X               // run along the gutter
                && pB.Y == pC.Y                   // along the facing track
                && pC.X > pB.X                    // into the next band
                && fromSide == "Right" && toSide == "Left";
            // Both gaps are measured from the gutter run at second.X: it must stand at least D
            // plus half a stroke clear of each neighbouring band box.
            bool gutterAndToBoxes = X.Sub(second.X, boxes[b].X2) >= toBox
                && X.Sub(boxes[b + 1].X1, second.X) >= toBox;

            if (serpentine) // an end-around or an offset join
            {
                // The exit's kept tail's flow direction, and the entry's
                // entry direction into the next band.
                string leaveSide = signs[b] > 0 ? "Bottom" : "Top";
                string enterSide = signs[b + 1] > 0 ? "Top" : "Bottom";
                // An end-around leaves along the flow axis from the side the exit band flows
                // toward, crosses the gutter at constant plan y, and comes back into the entry
                // band on the side its flow starts from.
                if (!(first.X == second.X && second.Y == pB.Y && pB.X > second.X && pB.X == pC.X
                    && fromSide == leaveSide && toSide == enterSide)) // not an end-around
                {
                    if (newspaper && gutterAndToBoxes)
                    {
                        return;
                    }
                    if (newspaper)
                    {
                        Bad(ValidationRule.FoldTurn, "offset join " + id + " runs along the gutter closer than D plus half a stroke to a band box", [id]);
                        return;
                    }
                    Bad(ValidationRule.FoldTurn, "serpentine turn " + id + " is neither a straight join, an end-around nor an offset join", [id]);
                    return;
                }
                // The end-around bound: the run recedes past its bands' flow
                // ends, by at most D plus three.
                Dyadic gutterY = pB.Y;
                // The budget is D plus 3. With D equal to 2, for example, the run may recede at
                // most 5 past the bands' flow ends.
                Dyadic budget = X.Add(dep, X.Frac(3, 1));
                // The flow end is whichever of the two bands reaches farther in the exit band's
                // flow direction: the larger Y2 for a positive sign, the smaller Y1 for a negative
                // one.
                Dyadic flowEdge = signs[b] > 0
                    ? X.Max(boxes[b].Y2, boxes[b + 1].Y2)
                    : X.Min(boxes[b].Y1, boxes[b + 1].Y1);
                Dyadic recede = signs[b] > 0 ? X.Sub(gutterY, flowEdge) : X.Sub(flowEdge, gutterY);
                // A recede of zero or less means the run does not clear the bands' flow ends at
                // all, so it is reported just like one that overshoots.
                if (recede.Sign <= 0 || recede > budget)
                {
                    Bad(ValidationRule.FoldTurn, "end-around " + id + " runs " + X.S(recede)
                        + " beyond its bands' flow ends; it runs beyond them by at most one track, "
                        + X.S(budget), [id]);
                }
                return;
            }

            if (!newspaper)
            {
                Bad(ValidationRule.FoldTurn, "newspaper turn " + id + " does not leave the exit's band-axis side, run in the gutter and enter the entry's facing side", [id]);
                return;
            }
            if (!gutterAndToBoxes)
            {
                Bad(ValidationRule.FoldTurn, "newspaper turn " + id + " runs in the gutter closer than D plus half a stroke to a band box", [id]);
            }
        }
    }
