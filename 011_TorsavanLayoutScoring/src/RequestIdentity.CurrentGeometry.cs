using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Scoring;

internal static partial class RequestIdentity
{
    /// <summary>
    /// Tag 13: the current-geometry/1 reference, written only when the request holds one: the binding,
    /// then nodes, lanes, routes and labels in ordinal id order, the slide size, whether it is stale and
    /// what it dropped. The reference never enters a score, only the identity of the request it came with.
    /// </summary>
    private static void WriteCurrentGeometry(IdentityWriter w, ReferenceGeometry g)
    {
        w.Tag(0x0D);
        w.Text(CurrentGeometry.Binding);
        var nodes = g.Nodes.OrderBy(n => n.Id, NodeId.Ordinal).ToList();
        w.Count(nodes.Count);
        foreach (var n in nodes)
        {
            w.Text(n.Id.Value);
            WriteReferenceBox(w, n.Box);
            w.OptionalValue(n.FontPt);
            w.OptionalInteger(n.LineCount);
        }
        var lanes = g.Lanes.OrderBy(l => l.Id, LaneId.Ordinal).ToList();
        w.Count(lanes.Count);
        foreach (var l in lanes)
        {
            w.Text(l.Id.Value);
            w.Present(l.Bounds is not null);
            if (l.Bounds is not null) WriteReferenceBox(w, l.Bounds);
            w.Present(l.HeaderBand is not null);
            if (l.HeaderBand is not null) WriteReferenceBox(w, l.HeaderBand);
            w.OptionalValue(l.HeaderFontPt);
        }
        var routes = g.Routes.OrderBy(r => r.Id, EdgeId.Ordinal).ToList();
        w.Count(routes.Count);
        foreach (var r in routes)
        {
            w.Text(r.Id.Value);
            w.Text(r.From.Node.Value);
            w.Text(r.From.Side);
            w.Text(r.To.Node.Value);
            w.Text(r.To.Side);
            w.Count(r.Points.Length);
            foreach (var (x, y) in r.Points)
            {
                w.Value(x);
                w.Value(y);
            }
        }
        var labels = g.Labels.OrderBy(l => l.Id, EdgeId.Ordinal).ToList();
        w.Count(labels.Count);
        foreach (var l in labels)
        {
            w.Text(l.Id.Value);
            WriteReferenceBox(w, l.Box);
            w.OptionalValue(l.FontPt);
        }
        w.OptionalValue(g.SlideSize?.X);
        w.OptionalValue(g.SlideSize?.Y);
        w.Present(g.Stale);
        w.Count(g.Dropped.Length);
        foreach (var d in g.Dropped) w.Text(d);
    }
}
