using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>Reads an admitted context's hard inputs: its pins by node, its obstacles by id, each
/// text carrier's measured bounds and the request's font floor, in ordinal order.</summary>
internal static class HardInputReader
{
    public static HardInputs Of(AdmittedContext context)
    {
        var request = context.Request;
        var pins = request.Pins.Values
            .OrderBy(p => p.Node, NodeId.Ordinal)
            .Select(p => new HardPin(p.Node, p.CentreX, p.CentreY))
            .ToImmutableArray();
        var obstacles = (request.Obstacles?.Values ?? [])
            .Select(o => new HardObstacle(o.Id.Value, o.Bounds.X, o.Bounds.Y, o.Bounds.Width, o.Bounds.Height))
            .OrderBy(o => o.Id, StringComparer.Ordinal)
            .ToImmutableArray();
        var text = context.Records
            .Where(r => r.Text is not null)
            .Select(r => (r.Kind + ":" + r.Id, r.MeasuredWidth, r.MeasuredHeight))
            .OrderBy(t => t.Item1, StringComparer.Ordinal)
            .ToImmutableArray();
        return new HardInputs(pins, obstacles, text, request.FloorPt);
    }
}
