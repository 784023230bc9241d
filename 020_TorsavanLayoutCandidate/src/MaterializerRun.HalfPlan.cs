using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class Materializer
{
    private sealed partial class Run
    {
        /// <summary>A node's half extents along the plan X and Y axes.</summary>
        private (Dyadic, Dyadic) HalfPlan(Size<Slide> size)
        {
            var plan = _map.ToPlan(size);
            return (Half(plan.Width), Half(plan.Height));
        }
    }
}
