/*
 * Turns the solved candidate into slide geometry: Go reads each solved variable through V, maps
 * plan rectangles and points to the slide with _map, and rounds every coordinate to binary32
 * through F32, charging _budget as it goes. Nodes are drawn first, because routes need their plan
 * centres for place points and their drawn boxes for outline ends and place checks. Labels and
 * lanes follow, then merge trees are built from the routes, and a bound loose-bands/2 scene merges
 * its own material and adds its trees. The result also carries the JSON record, the departure
 * sidecar and captions built from the trees and labels.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class Materializer
{
    private sealed partial class Run
    {
        /// <summary>
        /// The drawing of the solved candidate: every node's box about its solved centre, every
        /// route through its solved tracks from place to place (an outline place ending on its
        /// outline port), every label about its solved anchor and every lane between its solved
        /// boundaries and the pool, each exact in binary32; then a bound loose-bands/2 scene, the
        /// merge trees, the geometry record and the departure sidecar.
        /// </summary>
        public MaterializedDrawing Go()
        {
            var req = _c.Request;
            // The whole record's cost is charged once up front; each item below then adds its own
            // step or charge.
            _budget.Charge(RecordUnits(_c));
            // centre holds plan-space centres for PlacePoint, and boxes holds the drawn binary32
            // boxes for End and CheckPlace, so this loop must finish before the route loop reads
            // them.
            var centre = new Dictionary<NodeId, (Dyadic, Dyadic)>();
            var boxes = new Dictionary<NodeId, Box32>();
            var nodes = ImmutableArray.CreateBuilder<DrawnNode32>(req.Nodes.Length);
            foreach (var n in req.Nodes)
            {
                _budget.Step();
                var c = (V(new VarKey(Axis.X, VarRole.NodeCentre, n.Id)), V(new VarKey(Axis.Y, VarRole.NodeCentre, n.Id)));
                centre[n.Id] = c;
                var box = Box(Around(c.Item1, c.Item2, HalfPlan(_sizes.Nodes[n.Id])), "node " + n.Id.Value);
                boxes[n.Id] = box;
                var (font, lines) = _facts.Nodes[n.Id];
                nodes.Add(new DrawnNode32(n.Id, box, font, lines));
            }

            var routes = ImmutableArray.CreateBuilder<DrawnRoute32>(_c.Edges.Length);
            foreach (var choice in _c.Edges)
            {
                var spec = req.Edge(choice.Edge)!;
                var word = choice.Word;
                // A route has word.Segments + 1 points: the start place, Segments - 1 corners and
                // the end place, one unit each.
                _budget.Charge(word.Segments + 1L);
                var plan = new List<Pt<Plan>> { PlacePoint(spec.From, choice.From, centre) };
                // Consecutive segments are perpendicular, so a corner is the one segment's track
                // on its axis and the next one's on the other.
                for (var k = 1; k < word.Segments; k++)
                {
                    var before = word.Steps[k - 1].TrackAxis;
                    var a = V(new VarKey(before, VarRole.Track, Refs.Segment(choice.Edge, k - 1)));
                    var t = V(new VarKey(word.Steps[k].TrackAxis, VarRole.Track, Refs.Segment(choice.Edge, k)));
                    // When the earlier segment's track lies on X its value is the corner's x and
                    // the later track is its y; for example a track at X=5 followed by one at Y=9
                    // gives the corner (5, 9).
                    plan.Add(before == Axis.X ? new Pt<Plan>(a, t) : new Pt<Plan>(t, a));
                }

                plan.Add(PlacePoint(spec.To, choice.To, centre));
                var points = plan.Select(p => Point32(p, "route " + choice.Edge.Value)).ToArray();
                // Ends are first converted like any point and then replaced by an outline port
                // where the place lies inside the outline, so CheckPlace sees the final end point.
                points[0] = End(spec.From, choice.From, boxes[spec.From], points[0]);
                points[^1] = End(spec.To, choice.To, boxes[spec.To], points[^1]);
                CheckPlace(choice.Edge, "from", req.Node(spec.From)!.Kind, boxes[spec.From], choice.From, points[0]);
                CheckPlace(choice.Edge, "to", req.Node(spec.To)!.Kind, boxes[spec.To], choice.To, points[^1]);
                routes.Add(new DrawnRoute32(choice.Edge, spec.From, choice.From, spec.To, choice.To, [.. points]));
            }

            var labels = ImmutableArray.CreateBuilder<DrawnLabel32>();
            // Only edges with a label draw one, so this builder has no preset capacity.
            foreach (var spec in req.Edges.Where(e => e.HasLabel))
            {
                _budget.Step();
                var at = Refs.Label(spec.Id);
                var box = Box(Around(V(new VarKey(Axis.X, VarRole.LabelAnchor, at)), V(new VarKey(Axis.Y, VarRole.LabelAnchor, at)),
                    HalfPlan(_sizes.Labels[spec.Id])), "label " + spec.Id.Value);
                labels.Add(new DrawnLabel32(spec.Id, box, _facts.LabelFontPt[spec.Id]));
            }

            var lanes = ImmutableArray.CreateBuilder<DrawnLane32>(req.Lanes.Length);
            if (req.Lanes.Length > 0)
            {
                // The pool's start and end are shared by every lane and read once; their keys
                // carry no reference.
                var start = V(new VarKey(Axis.Y, VarRole.PoolStart, null!));
                var end = V(new VarKey(Axis.Y, VarRole.PoolEnd, null!));
                for (var i = 0; i < req.Lanes.Length; i++)
                {
                    _budget.Step();
                    var lane = req.Lanes[i];
                    var x0 = V(new VarKey(Axis.X, VarRole.LaneBoundary, Refs.Boundary(i)));
                    // Lane i spans boundaries i and i + 1, so n lanes read n + 1 boundaries.
                    var x1 = V(new VarKey(Axis.X, VarRole.LaneBoundary, Refs.Boundary(i + 1)));
                    var bounds = Box(Rect<Plan>.Spanning(new(x0, start), new(x1, end)), "lane " + lane.Id.Value);
                    Box32? header = null;
                    if (lane.HasHeader)
                    {
                        var edge = V(new VarKey(Axis.Y, VarRole.HeaderEdge, Refs.Header(lane.Id)));
                        // Under shared ink the headers at the flow end close the lane; otherwise
                        // they open it.
                        var atEnd = req.Capability == AdmissionCapability.SharedInk && req.HeadersAtFlowEnd;
                        // A header runs from its edge to the pool end when it closes the lane, and
                        // from the pool start to its edge when it opens it.
                        header = Box(Rect<Plan>.Spanning(new(x0, atEnd ? edge : start), new(x1, atEnd ? end : edge)), "header " + lane.Id.Value);
                    }

                    lanes.Add(new DrawnLane32(lane.Id, bounds, header, lane.HasHeader ? _facts.HeaderFontPt[lane.Id] : null));
                }
            }

            var trees = Trees(_c, routes.ToImmutable(), _budget);
            // Only a bound scene that also has a BoundD is merged; any other scene adds nothing.
            if (_sizes.LooseTwo is { IsBound: true, BoundD: { } d } scene)
            {
                if (!LooseTwoMaterial.Merge(scene, req, d, boxes, nodes, routes, labels, lanes, _budget, out var failure, out var looseTrees))
                {
                    // A failed merge throws through Fail, using the merge's own text when it gave
                    // one.
                    throw Fail(failure ?? "the loose-bands/2 scene was not placed");
                }

                // Loose-band trees are appended after the route trees.
                trees = trees.AddRange(looseTrees);
            }

            var drawnNodes = nodes.ToImmutable();
            var drawnRoutes = routes.ToImmutable();
            var drawnLabels = labels.ToImmutable();
            var drawnLanes = lanes.ToImmutable();
            var departure = _c.DepartureLength;
            return new MaterializedDrawing(drawnNodes, drawnRoutes, drawnLabels, drawnLanes, departure,
                Json(drawnNodes, drawnRoutes, drawnLabels, drawnLanes, trees, _c, _compiled.Plan),
                Sidecar(departure, _c.Profile))
            {
                Captions = Captions(trees, drawnLabels),
            };
        }

        /// <summary>A plan rectangle as the slide box it draws, exact in binary32.</summary>
        private Box32 Box(Rect<Plan> plan, string what)
        {
            var slide = _map.ToSlide(plan);
            // Width and height are max minus min on the slide, each rounded separately; a slide
            // rectangle from (2, 3) to (8, 5) gives the box (2, 3, 6, 2).
            return new Box32(F32(slide.MinX, what), F32(slide.MinY, what),
                F32(Add(slide.MaxX, -slide.MinX), what), F32(Add(slide.MaxY, -slide.MinY), what));
        }

        private (float, float) Point32(Pt<Plan> p, string what)
        {
            var slide = _map.ToSlide(p);
            return (F32(slide.X, what), F32(slide.Y, what));
        }

        /// <summary>A route end: the outline port where the node's outline lies inside its box at
        /// the place, the place point itself otherwise.</summary>
        private (float, float) End(NodeId n, PhysicalPlace place, Box32 box, (float, float) at)
        {
            var kind = _c.Request.Node(n)!.Kind;
            // A place outside the outline keeps its converted place point unchanged.
            if (!OutlinePorts.Inside(kind, place)) return at;
            // The port is computed from the binary32 box read back as dyadics, so it sits on the
            // box as drawn; when no port comes back, the reason is thrown with the node and place.
            var port = OutlinePorts.Port(kind, Dyadic.FromBinary32(box.X), Dyadic.FromBinary32(box.Y),
                Dyadic.FromBinary32(box.Width), Dyadic.FromBinary32(box.Height), place, out var why)
                ?? throw Fail("node " + n.Value + " at its " + place + " place: " + why);
            return (F32(port.Item1, "port of " + n.Value), F32(port.Item2, "port of " + n.Value));
        }
    }
}
