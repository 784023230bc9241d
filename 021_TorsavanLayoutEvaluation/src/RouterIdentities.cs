/*
 * Computes content identities for a routing problem and its fixed aggregate by writing them as
 * canonical JSON through RouterCanonicalJson and turning the 32-byte digest from TryFinish into
 * hex text. Fixed hashes the aggregate on its own. Problem first recomputes that hash and refuses
 * if it no longer equals the identity stored on the aggregate. It then hashes the whole problem
 * with the identity embedded as the fixed object's sha256 member. Document runs Problem once to
 * learn the identity and byte length, allocates that many bytes, writes again into them and keeps
 * the bytes only if the second pass reproduces both. A missing collection or item, or an enum
 * value outside the mapped cases, is recorded as a refusal on the writer rather than thrown, and
 * every outcome carries refusal, identity and written length.
 */
using System;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Routing;

namespace Torsavan.Layout.Evaluation;

/// <summary>Routing-problem and Fixed-aggregate identities from canonical JSON.</summary>
internal static class RouterIdentities
{
    /// <summary>
    /// Written as the problem document's "format" member, so it is hashed into every problem
    /// identity, and changing it changes all of them.
    /// </summary>
    internal const string ProblemFormat = "torsavan-router-problem/2";
    internal const string EmptyFixed = "7529c7fb2329b049ae95e1a1736fd36a8646dc4e9ffdca627c5471149824861f";
    /// <summary>
    /// Site labels handed to the InputSized helpers: IdentitySite for the hex conversion in Finish,
    /// DocumentSite for the buffer allocation in Document.
    /// </summary>
    private const string IdentitySite = "Evaluation.router.identity";
    private const string DocumentSite = "Evaluation.router.document";

    /// <summary>
    /// Writes the aggregate with no sha256 member, so the hash covers only its content;
    /// CurrentFixed compares this result with the aggregate's stored Identity. The writer gets no
    /// destination buffer and is disposed on every path.
    /// </summary>
    internal static RouterIdentityOutcome Fixed(FixedAggregate aggregate, RouterMeter meter)
    {
        var writer = new RouterCanonicalJson(meter, null);
        try
        {
            WriteFixed(writer, aggregate, null);
            return Finish(writer, meter);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// A refusal from the fixed check is returned unchanged, so a missing or stale aggregate never
    /// yields a problem identity.
    /// </summary>
    internal static RouterIdentityOutcome Problem(RoutingProblem problem, RouterMeter meter)
    {
        var aggregate = CurrentFixed(problem, meter);
        if (aggregate.Refusal != RouterIdentityRefusal.None)
        {
            return aggregate;
        }
        var writer = new RouterCanonicalJson(meter, null);
        try
        {
            // The null-forgiving operator holds because Finish only produces refusal None together
            // with a non-null identity, and CurrentFixed passes that outcome through.
            WriteProblem(writer, problem, aggregate.Identity!);
            return Finish(writer, meter);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Returns the canonical bytes or null, with the out identity giving the outcome or the reason.
    /// It takes two passes: the first only measures and hashes, the second fills an array of the
    /// measured size.
    /// </summary>
    internal static byte[]? Document(
        RoutingProblem problem, RouterMeter meter, out RouterIdentityOutcome identity)
    {
        identity = Problem(problem, meter);
        if (identity.Refusal != RouterIdentityRefusal.None)
        {
            return null;
        }
        // The first pass's Length sizes the array. A null from InputSized.Bytes is reported as
        // Stopped with length 0, and the first-pass identity is dropped.
        var result = InputSized.Bytes(meter, identity.Length, DocumentSite);
        if (result is null)
        {
            identity = new RouterIdentityOutcome(
                null, RouterIdentityRefusal.Stopped, 0);
            return null;
        }
        // The fixed identity is recomputed for the second pass rather than reused, and a refusal
        // here replaces the identity already found.
        var aggregate = CurrentFixed(problem, meter);
        if (aggregate.Refusal != RouterIdentityRefusal.None)
        {
            identity = aggregate;
            return null;
        }
        // Same WriteProblem call as in Problem, but now the writer has the allocated array as its
        // destination.
        var writer = new RouterCanonicalJson(meter, result);
        try
        {
            WriteProblem(writer, problem, aggregate.Identity!);
            var final = Finish(writer, meter);
            if (final.Refusal != RouterIdentityRefusal.None)
            {
                identity = final;
                return null;
            }
            // Example: the first pass gives 1200 bytes and identity A; if the second pass gives
            // 1200 bytes but identity B, or a length other than the array's, the array is
            // discarded and NotReproducible is returned with the second pass's length.
            if (final.Length != result.Length
                || !string.Equals(final.Identity, identity.Identity, StringComparison.Ordinal))
            {
                identity = new RouterIdentityOutcome(
                    null, RouterIdentityRefusal.NotReproducible, final.Length);
                return null;
            }
            return result;
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// A null problem or a null Fixed gives MissingValue with length 0. Otherwise the freshly
    /// computed identity must match aggregate.Identity ordinally, or the outcome is
    /// StaleFixedIdentity carrying the computed length.
    /// </summary>
    private static RouterIdentityOutcome CurrentFixed(
        RoutingProblem? problem, RouterMeter meter)
    {
        var aggregate = problem?.Fixed;
        if (aggregate is null)
        {
            return new RouterIdentityOutcome(
                null, RouterIdentityRefusal.MissingValue, 0);
        }
        var identity = Fixed(aggregate, meter);
        if (identity.Refusal != RouterIdentityRefusal.None)
        {
            return identity;
        }
        if (!string.Equals(identity.Identity, aggregate.Identity, StringComparison.Ordinal))
        {
            return new RouterIdentityOutcome(
                null, RouterIdentityRefusal.StaleFixedIdentity, identity.Length);
        }
        return identity;
    }

    /// <summary>
    /// TryFinish fills the 32-byte digest. On failure the writer's own Refusal and Length are
    /// returned. A null from LowerHex becomes Stopped, and the written length is reported in all
    /// three cases.
    /// </summary>
    private static RouterIdentityOutcome Finish(
        RouterCanonicalJson writer, RouterMeter meter)
    {
        var digest = new byte[32];
        if (!writer.TryFinish(digest))
        {
            return new RouterIdentityOutcome(null, writer.Refusal, writer.Length);
        }
        var identity = InputSized.LowerHex(meter, digest, IdentitySite);
        if (identity is not null)
        {
            return new RouterIdentityOutcome(
                identity, RouterIdentityRefusal.None, writer.Length);
        }
        return new RouterIdentityOutcome(
            null, RouterIdentityRefusal.Stopped, writer.Length);
    }

    /// <summary>
    /// Members are written in ordinal name order, from adapter to rows, and nested objects follow
    /// the same order, so a new member must go in at its sorted position. A missing collection or
    /// null item records MissingValue, but writing carries on past it.
    /// </summary>
    private static void WriteProblem(
        RouterCanonicalJson w, RoutingProblem p, string fixedIdentity)
    {
        w.BeginObject();
        // The adapter tag is a fixed literal, yet it is part of the hashed content like every
        // other member.
        w.Name("adapter"); w.String("router-adapter/1");
        w.Name("bands");
        if (OpenArray(w, p.Bands))
        {
            foreach (var band in p.Bands)
            {
                // The first null item ends the loop, but EndArray still runs, so the JSON nesting
                // stays balanced after the refusal.
                if (!Present(w, band)) break;
                w.BeginObject();
                w.Name("form"); w.String(FormName(w, band.Form));
                w.Name("index"); w.Integer(band.Index);
                w.Name("sign"); w.Integer(band.Sign);
                w.EndObject();
            }
            w.EndArray();
        }
        w.Name("caseId"); w.String(p.CaseId);
        w.Name("departureLength"); w.Number(p.DepartureLength);
        w.Name("edges");
        if (OpenArray(w, p.Edges))
        {
            foreach (var edge in p.Edges)
            {
                if (!Present(w, edge)) break;
                WriteEdge(w, edge);
            }
            w.EndArray();
        }
        // Here the fixed object gets fixedIdentity as its sha256 member, so the problem hash
        // covers the aggregate's identity as well as its content.
        w.Name("fixed"); WriteFixed(w, p.Fixed, fixedIdentity);
        w.Name("flow"); w.String(FlowName(w, p.Flow));
        w.Name("format"); w.String(ProblemFormat);
        w.Name("headerBands");
        if (OpenArray(w, p.HeaderBands))
        {
            foreach (var band in p.HeaderBands)
            {
                if (!Present(w, band)) break;
                w.BeginObject();
                BoxMembers(w, band.Bounds, "laneId", band.LaneId);
                w.EndObject();
            }
            w.EndArray();
        }
        w.Name("keepouts");
        if (OpenArray(w, p.Keepouts))
        {
            foreach (var keepout in p.Keepouts)
            {
                if (!Present(w, keepout)) break;
                w.BeginObject();
                w.Name("id"); w.String(keepout.Id);
                RectMembers(w, keepout.Bounds);
                w.EndObject();
            }
            w.EndArray();
        }
        // Both this array and "lanes" below iterate p.Lanes: this one holds each lane's id and
        // HeaderMinimum, the next holds its id and bounds.
        w.Name("laneHeaderMinimums");
        if (OpenArray(w, p.Lanes))
        {
            foreach (var lane in p.Lanes)
            {
                if (!Present(w, lane)) break;
                w.BeginObject();
                w.Name("laneId"); w.String(lane.Id);
                w.Name("minimum"); w.Number(lane.HeaderMinimum);
                w.EndObject();
            }
            w.EndArray();
        }
        w.Name("lanes");
        if (OpenArray(w, p.Lanes))
        {
            foreach (var lane in p.Lanes)
            {
                if (!Present(w, lane)) break;
                w.BeginObject();
                BoxMembers(w, lane.Bounds, "id", lane.Id);
                w.EndObject();
            }
            w.EndArray();
        }
        w.Name("nodes");
        if (OpenArray(w, p.Nodes))
        {
            foreach (var node in p.Nodes)
            {
                if (!Present(w, node)) break;
                WriteNode(w, node);
            }
            w.EndArray();
        }
        w.Name("pool");
        w.BeginObject(); RectMembers(w, p.Pool); w.EndObject();
        w.Name("rows");
        if (OpenArray(w, p.Rows))
        {
            foreach (var rows in p.Rows)
            {
                if (!Present(w, rows)) break;
                w.BeginObject();
                w.Name("band"); w.Integer(rows.Band);
                w.Name("rows");
                if (OpenArray(w, rows.Rows))
                {
                    foreach (var row in rows.Rows)
                    {
                        // Each row is its own inner array. A default row records MissingValue and
                        // ends the outer loop, and the ids inside a row are written without a null
                        // check.
                        if (!OpenArray(w, row)) break;
                        foreach (var id in row) w.String(id);
                        w.EndArray();
                    }
                    w.EndArray();
                }
                w.EndObject();
            }
            w.EndArray();
        }
        w.EndObject();
    }

    /// <summary>
    /// Port points are written in name order Bottom, Left, Right, Top, and a missing lane is
    /// written as JSON null so that its absence is hashed too.
    /// </summary>
    private static void WriteNode(RouterCanonicalJson w, RouterNode n)
    {
        w.BeginObject();
        w.Name("band"); w.Integer(n.Band);
        w.Name("box"); w.BeginObject(); BoxMembers(w, n.Box, null, null); w.EndObject();
        w.Name("id"); w.String(n.Id);
        w.Name("kind"); w.Integer(n.Kind);
        w.Name("lane");
        if (n.Lane is null) w.Null(); else w.String(n.Lane);
        w.Name("ports");
        w.BeginObject();
        w.Name("Bottom"); PointValue(w, n.Bottom);
        w.Name("Left"); PointValue(w, n.Left);
        w.Name("Right"); PointValue(w, n.Right);
        w.Name("Top"); PointValue(w, n.Top);
        w.EndObject();
        w.EndObject();
    }

    /// <summary>
    /// Optional members (label, labelCrossBand, labelSourceOffset, returnLanes) are written as
    /// explicit nulls when absent, so an edge without a label hashes differently from one with a
    /// label.
    /// </summary>
    private static void WriteEdge(RouterCanonicalJson w, RouterEdge e)
    {
        w.BeginObject();
        w.Name("from"); w.String(e.From);
        w.Name("id"); w.String(e.Id);
        w.Name("label");
        if (e.Label is { } label)
        {
            w.BeginObject();
            w.Name("height"); w.Number(label.Height);
            w.Name("width"); w.Number(label.Width);
            w.EndObject();
        }
        else w.Null();
        w.Name("labelCrossBand");
        IntervalOrNull(w, e.LabelCrossBand);
        w.Name("labelSourceOffset");
        if (e.LabelSourceOffset is { } offset) w.Number(offset); else w.Null();
        w.Name("naturalReturn"); w.Bool(e.NaturalReturn);
        w.Name("portPairs");
        if (OpenArray(w, e.PortPairs))
        {
            // Port pairs get no Present check. Each pair becomes a two-element array of side
            // names, from then to.
            foreach (var pair in e.PortPairs)
            {
                w.BeginArray();
                w.String(SideName(w, pair.From)); w.String(SideName(w, pair.To));
                w.EndArray();
            }
            w.EndArray();
        }
        w.Name("returnLanes");
        if (e.ReturnLanes is { } r)
        {
            w.BeginObject();
            w.Name("crossLane"); w.Bool(r.CrossLane);
            w.Name("source"); IntervalOrNull(w, r.Source);
            w.Name("target"); IntervalOrNull(w, r.Target);
            w.EndObject();
        }
        else w.Null();
        w.Name("straight"); w.Bool(e.Straight);
        w.Name("to"); w.String(e.To);
        w.EndObject();
    }

    /// <summary>
    /// A null aggregate records MissingValue and writes nothing, not even braces. A null sha256
    /// leaves out that member; this is how Fixed hashes content only.
    /// </summary>
    private static void WriteFixed(
        RouterCanonicalJson w, FixedAggregate? f, string? sha256)
    {
        if (f is null)
        {
            w.Refuse(RouterIdentityRefusal.MissingValue);
            return;
        }
        w.BeginObject();
        w.Name("arrowheads");
        if (OpenArray(w, f.Arrowheads))
        {
            foreach (var arrow in f.Arrowheads)
            {
                if (!Present(w, arrow)) break;
                w.BeginObject();
                w.Name("edgeIds");
                if (OpenArray(w, arrow.EdgeIds))
                {
                    foreach (var id in arrow.EdgeIds) w.String(id);
                    w.EndArray();
                }
                w.Name("triangle"); Points(w, arrow.Triangle);
                w.EndObject();
            }
            w.EndArray();
        }
        w.Name("labels");
        if (OpenArray(w, f.Labels))
        {
            foreach (var label in f.Labels)
            {
                if (!Present(w, label)) break;
                w.BeginObject();
                w.Name("edgeId"); w.String(label.EdgeId);
                BoxMembers(w, label.Box, null, null);
                w.EndObject();
            }
            w.EndArray();
        }
        w.Name("occupiedPorts");
        if (OpenArray(w, f.OccupiedPorts))
        {
            foreach (var occupied in f.OccupiedPorts)
            {
                if (!Present(w, occupied)) break;
                w.BeginObject();
                w.Name("edgeId"); w.String(occupied.EdgeId);
                w.Name("nodeId"); w.String(occupied.NodeId);
                w.Name("side"); w.String(SideName(w, occupied.Side));
                w.Name("use");
                // Only Entry and Exit have names; any other PortUse value records UndefinedValue.
                w.String(occupied.Use switch
                {
                    PortUse.Entry => "entry",
                    PortUse.Exit => "exit",
                    _ => Undefined(w),
                });
                w.EndObject();
            }
            w.EndArray();
        }
        w.Name("routes");
        if (OpenArray(w, f.Routes))
        {
            foreach (var route in f.Routes)
            {
                if (!Present(w, route)) break;
                w.BeginObject();
                w.Name("edgeId"); w.String(route.EdgeId);
                w.Name("foldTurn"); w.Bool(route.FoldTurn);
                w.Name("from"); w.String(route.From);
                w.Name("fromSide"); w.String(SideName(w, route.FromSide));
                w.Name("naturalReturn"); w.Bool(route.NaturalReturn);
                w.Name("points"); Points(w, route.Points);
                w.Name("to"); w.String(route.To);
                w.Name("toSide"); w.String(SideName(w, route.ToSide));
                w.Name("treeMember"); w.Bool(route.TreeMember);
                w.EndObject();
            }
            w.EndArray();
        }
        // sha256 comes last because it sorts after routes, which keeps the member order canonical.
        if (sha256 is not null)
        {
            w.Name("sha256"); w.String(sha256);
        }
        w.EndObject();
    }

    /// <summary>
    /// Only a default (uninitialized) ImmutableArray is refused; an empty one is written as []. A
    /// false return tells the caller to skip both the items and EndArray.
    /// </summary>
    private static bool OpenArray<T>(RouterCanonicalJson w, System.Collections.Immutable.ImmutableArray<T> items)
    {
        if (items.IsDefault)
        {
            w.Refuse(RouterIdentityRefusal.MissingValue);
            return false;
        }
        w.BeginArray();
        return true;
    }

    /// <summary>
    /// Records MissingValue for a null item; callers break out of their loop on false.
    /// </summary>
    private static bool Present<T>(RouterCanonicalJson w, T? item) where T : class
    {
        if (item is not null)
        {
            return true;
        }
        w.Refuse(RouterIdentityRefusal.MissingValue);
        return false;
    }

    /// <summary>
    /// A default point array records MissingValue through OpenArray, and nothing is written for it.
    /// </summary>
    private static void Points(
        RouterCanonicalJson w, System.Collections.Immutable.ImmutableArray<Point> points)
    {
        if (!OpenArray(w, points))
        {
            return;
        }
        foreach (var point in points)
        {
            PointValue(w, point);
        }
        w.EndArray();
    }

    /// <summary>
    /// A point is a two-number array [x, y], not an object.
    /// </summary>
    private static void PointValue(RouterCanonicalJson w, Point point)
    {
        w.BeginArray();
        w.Number(point.X);
        w.Number(point.Y);
        w.EndArray();
    }

    /// <summary>
    /// An interval is written as [low, high], or as null when absent.
    /// </summary>
    private static void IntervalOrNull(RouterCanonicalJson w, Interval? interval)
    {
        if (interval is not { } value)
        {
            w.Null();
            return;
        }
        w.BeginArray();
        w.Number(value.Low);
        w.Number(value.High);
        w.EndArray();
    }

    /// <summary>
    /// The optional id member sits between height and width, which keeps ordinal order for both
    /// names used, "id" and "laneId".
    /// </summary>
    private static void BoxMembers(
        RouterCanonicalJson w, Box box, string? idName, string? id)
    {
        w.Name("height"); w.Number(box.Height);
        if (idName is not null) { w.Name(idName); w.String(id!); }
        w.Name("width"); w.Number(box.Width);
        w.Name("x"); w.Number(box.X);
        w.Name("y"); w.Number(box.Y);
    }

    /// <summary>
    /// The four bounds are written in name order maxX, maxY, minX, minY, not in min-then-max order.
    /// </summary>
    private static void RectMembers(RouterCanonicalJson w, Rect rect)
    {
        w.Name("maxX"); w.Number(rect.MaxX);
        w.Name("maxY"); w.Number(rect.MaxY);
        w.Name("minX"); w.Number(rect.MinX);
        w.Name("minY"); w.Number(rect.MinY);
    }

    /// <summary>
    /// Side names are emitted with their capitalised spelling; an unmapped value records
    /// UndefinedValue.
    /// </summary>
    private static string SideName(RouterCanonicalJson w, Side side) => side switch
    {
        Side.Left => "Left",
        Side.Right => "Right",
        Side.Top => "Top",
        Side.Bottom => "Bottom",
        _ => Undefined(w),
    };

    private static string FlowName(RouterCanonicalJson w, FlowDirection flow) => flow switch
    {
        FlowDirection.TopDown => "TopDown",
        FlowDirection.BottomUp => "BottomUp",
        FlowDirection.LeftRight => "LeftRight",
        FlowDirection.RightLeft => "RightLeft",
        _ => Undefined(w),
    };

    /// <summary>
    /// Boundary forms are written in lower case, unlike the capitalised side and flow names, and
    /// that spelling is part of the identity.
    /// </summary>
    private static string FormName(RouterCanonicalJson w, BoundaryForm form) => form switch
    {
        BoundaryForm.None => "none",
        BoundaryForm.Serpentine => "serpentine",
        BoundaryForm.Staircase => "staircase",
        BoundaryForm.Newspaper => "newspaper",
        _ => Undefined(w),
    };

    /// <summary>
    /// Records UndefinedValue and returns a string only so the switch expressions still have a
    /// value and writing can continue.
    /// </summary>
    private static string Undefined(RouterCanonicalJson w)
    {
        w.Refuse(RouterIdentityRefusal.UndefinedValue);
        return "";
    }
}
