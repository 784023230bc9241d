/*
 * Describes a native size source that works from an admitted context and an adapted request. It
 * can return a refusal string, measure a node's need at a level, read a lane's header bracket and
 * gate a validated drawing's text. The measuring calls each take the meter passed in.
 */
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

public interface INativeSizeSource : ISizeProvider
{
    /// <summary>
    /// Mark is a text property separate from the inherited Name.
    /// </summary>
    string Mark
    {
        get;
    }

    string? Refusal(AdmittedContext context, AdaptedRequest adapted);
    NativeNeed Need(AdmittedContext context, AdaptedRequest adapted, NodeId node, int level, IMeasurementMeter meter);
    NativeHeaderReading HeaderBracket(AdmittedContext context, AdaptedRequest adapted, LaneId lane, Dyadic thickness, Dyadic extent, IMeasurementMeter meter);
    NativeGate TextGate(AdmittedContext context, AdaptedRequest adapted, ValidatedDrawing drawing, IMeasurementMeter meter);
}
