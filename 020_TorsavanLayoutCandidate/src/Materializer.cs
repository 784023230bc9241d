/*
 * Turns a compiled candidate and the two solved axes into a drawing, refusing rather than throwing
 * on bad input. Materialize checks its inputs in a fixed order: nulls, then completeness of sizes
 * and facts, then that the sizes are the compiled ones, then that each solved axis belongs to this
 * candidate. Only then does it build a Run and call Go. Completeness walks the request's nodes,
 * labelled edges and headed lanes, and RecordUnits prices the candidate's recorded choices for the
 * budget. A FailedException or a budget StopException raised anywhere inside becomes a refusal
 * outcome.
 */
using System.IO;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class Materializer
{
    /// <summary>
    /// Raised by the Run helpers when an exact value cannot be produced or a route point does not
    /// match its port; Materialize and Remerge turn its message into a MaterializationFailed
    /// refusal.
    /// </summary>
    private sealed class FailedException(string detail) : Exception(detail);

    /// <summary>
    /// Written as the "profile" member of every sidecar that Sidecar produces.
    /// </summary>
    public const string Profile = "drawing-convention-v4.5-r4";

    public static MaterializeOutcome Materialize(CompiledCandidate compiled, SolvedAxis x, SolvedAxis y, AdmittedSizes sizes, DrawingFacts facts, StageBudget? budget = null)
    {
        // With no budget given, the stage runs under StageBudget.Unlimited().
        var b = budget ?? StageBudget.Unlimited();
        try
        {
            // Enter sits inside the try, so a StopException raised by it or by any later Step or
            // Charge becomes an Interrupted refusal carrying the phase and the stop.
            b.Enter(StagePhase.Materialization);
            if (compiled == null || x == null || y == null || sizes == null || facts == null)
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.NullInput, "a null input");
            }

            // Completeness runs before the identity checks, so a missing size or fact is reported
            // even when the axes are also wrong.
            var early = Completeness(compiled.Candidate.Request, sizes, facts, b);
            if (early != null)
            {
                return early;
            }

            // This is a reference comparison: a different AdmittedSizes instance with equal
            // contents is still refused.
            if (!ReferenceEquals(sizes, compiled.Sizes))
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.SizesNotCompiled, "the size assignment is not the one this candidate was compiled under");
            }

            // The swap is detected first so that it gets its own refusal instead of the generic
            // AxisNotOfCandidate message.
            if (x.Axis.Axis == Axis.Y && y.Axis.Axis == Axis.X)
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.AxesExchanged, "the X argument solved a Y axis and the Y argument an X axis");
            }

            // Each axis identity is computed under the same budget and compared ordinally with the
            // identity the solver recorded for its result.
            var xId = compiled.AxisIdentity(Axis.X, b);
            var yId = compiled.AxisIdentity(Axis.Y, b);
            if (x.Axis.Axis != Axis.X || !string.Equals(x.Identity, xId, StringComparison.Ordinal))
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.AxisNotOfCandidate, "the X result solved problem " + x.Identity + ", this candidate's X is " + xId);
            }

            if (y.Axis.Axis != Axis.Y || !string.Equals(y.Identity, yId, StringComparison.Ordinal))
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.AxisNotOfCandidate, "the Y result solved problem " + y.Identity + ", this candidate's Y is " + yId);
            }

            // The Run constructor maps the solved values onto variable keys before Go runs, so an
            // exactness failure in either step still reaches the catch below.
            return MaterializeOutcome.Ok(new Run(compiled, x.Result, y.Result, sizes, facts, b).Go());
        }
        catch (FailedException f)
        {
            return MaterializeOutcome.Refuse(MaterializeRefusal.MaterializationFailed, f.Message);
        }
        catch (StageBudget.StopException s)
        {
            return MaterializeOutcome.Refuse(MaterializeRefusal.Interrupted, s.Phase + " " + s.Stop, s.Stop);
        }
    }

    /// <summary>
    /// Sums budget units for everything Json writes from the candidate's records. For example, a
    /// tree with 4 members costs 12, and an incoming partition with 3 arrivals and one group of 2
    /// members costs 1 + 6 + 2 + 2 = 11.
    /// </summary>
    private static long RecordUnits(Candidate c)
    {
        long units = 0;
        foreach (var t in c.Trees)
        {
            units += 3L * t.Members.Length;
        }

        foreach (var p in c.IncomingPartitions)
        {
            units += 1L + 2L * p.Arrivals.Length;
            foreach (var g in p.Groups)
            {
                units += 2L + g.Members.Length;
            }
        }

        foreach (var u in c.Licences)
        {
            // Each licence costs 16 units plus its list lengths plus the request's node count,
            // because Licences writes every request node into the licence's single band.
            units += 16L + u.Licence.Branches.Length + u.Licence.Path.Length + u.Licence.Gaps.Length + u.Licence.Bounds.Length + c.Request.Nodes.Length;
        }

        var placement = c.Placement;
        if (placement != null)
        {
            units += 1L + 3L * placement.SinkRows.Length + placement.SinkArrivals.Length;
            foreach (var sc in placement.SubColumns)
            {
                units += 3L + sc.Members.Length;
            }
        }

        return units;
    }

    /// <summary>
    /// Returns null when everything needed is present, otherwise the refusal for the first gap
    /// found. For each node the size is checked before the facts, and each node, edge and lane
    /// costs one budget step.
    /// </summary>
    private static MaterializeOutcome? Completeness(DomainRequest req, AdmittedSizes sizes, DrawingFacts facts, StageBudget b)
    {
        if (sizes.Nodes == null || sizes.Labels == null || sizes.HeaderThickness == null || facts.Nodes == null || facts.LabelFontPt == null || facts.HeaderFontPt == null)
        {
            return MaterializeOutcome.Refuse(MaterializeRefusal.NullInput, "a null size or fact collection");
        }

        foreach (var n in req.Nodes)
        {
            b.Step();
            if (!sizes.Nodes.ContainsKey(n.Id))
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.IncompleteSizes, "no size for node " + n.Id.Value);
            }

            if (!facts.Nodes.ContainsKey(n.Id))
            {
                return MaterializeOutcome.Refuse(MaterializeRefusal.IncompleteFacts, "no font and line count for node " + n.Id.Value);
            }
        }

        foreach (var e in req.Edges)
        {
            b.Step();
            // Only labelled edges need a label size and font; an edge without a label is skipped.
            if (e.HasLabel)
            {
                if (!sizes.Labels.ContainsKey(e.Id))
                {
                    return MaterializeOutcome.Refuse(MaterializeRefusal.IncompleteSizes, "no size for the label of " + e.Id.Value);
                }

                if (!facts.LabelFontPt.ContainsKey(e.Id))
                {
                    return MaterializeOutcome.Refuse(MaterializeRefusal.IncompleteFacts, "no font for the label of " + e.Id.Value);
                }
            }
        }

        foreach (var l in req.Lanes)
        {
            b.Step();
            // Only lanes that have a header need a header thickness and header font.
            if (l.HasHeader)
            {
                if (!sizes.HeaderThickness.ContainsKey(l.Id))
                {
                    return MaterializeOutcome.Refuse(MaterializeRefusal.IncompleteSizes, "no header thickness for lane " + l.Id.Value);
                }

                if (!facts.HeaderFontPt.ContainsKey(l.Id))
                {
                    return MaterializeOutcome.Refuse(MaterializeRefusal.IncompleteFacts, "no header font for lane " + l.Id.Value);
                }
            }
        }

        return null;
    }
}
