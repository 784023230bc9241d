using System.Text.Json;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Evaluation;

// PRD §§40.7 and 40.8: capability and loose-scene pre-checks, the
// `NotInVersion` selector-fact gate, the analysis and node-kind checks, the
// fixed-edge gate and the released root-JSON member list. Bounded and
// closed-form; the meter is the sole control.
// Internal; only the Evaluation boundary reads it.
internal static class RouterScopeGates
{
    private const string JsonSite = "Evaluation.router.gates.json";

    // The exact civil-array selectors routed evaluation cannot consume, in
    // precedence order.
    internal const string Lanes = "lanes";
    internal const string Fold = "fold";
    internal const string Fixed = "fixed";

    /// <summary>
    /// Gates run in a fixed order and the first failure is the answer, so moving a step changes
    /// which gate a scene reports.
    /// </summary>
    internal static RouterGateResult Check(ProposalSeam seam, RouterMeter meter)
    {
        // (a) capability — the router evaluates only scenes checked under link-compact-lanes/1.
        if (!meter.TryCharge(1))
        {
            return RouterGateResult.Halted;
        }

        var candidate = seam.Candidate;
        var request = candidate.Request;
        if (seam.Validation != ValidationCapability.LinkCompactLanes)
        {
            return RouterGateResult.Of(RouterGate.Capability, "");
        }

        // (b) loose scene — no observed element in the adapted scene or its
        // sizing.
        if (seam.Adapted.Loose is not null || seam.Adapted.Sizes.Loose is not null)
        {
            return RouterGateResult.Of(RouterGate.LooseScene, "");
        }

        // (g) a scene carrying a lane ordering or a fold plan is answered
        // `NotInVersion` BEFORE the analysis comparison.
        if (request.Lanes.Length > 0)
        {
            return RouterGateResult.Of(RouterGate.NotInVersion, Lanes);
        }

        if (seam.Compiled.Plan is not null || seam.Envelope.FoldPlan is not null)
        {
            return RouterGateResult.Of(RouterGate.NotInVersion, Fold);
        }

        // (c) the decomposition outputs are supplied in the request, never
        // computed here.
        if (request.Analysis is null)
        {
            return RouterGateResult.Of(RouterGate.Analysis, "");
        }

        // (d) one kind check per node.
        if (!meter.TryCharge(request.Nodes.Length))
        {
            return RouterGateResult.Halted;
        }

        foreach (var node in request.Nodes)
        {
            if (node.Kind is not (ShapeKind.Process or ShapeKind.Decision or ShapeKind.Terminator))
            {
                return RouterGateResult.Of(RouterGate.NodeKind, node.Id.Value);
            }
        }

        // Added up as long so that a large count of partition arrivals cannot overflow int.
        var copies = 0L;
        foreach (var partition in candidate.IncomingPartitions)
        {
            copies += partition.Arrivals.Length;
        }

        // Per-kind pure closed-form cost: one Candidate walk per edge over
        // trees, licences, sink arrivals and partition arrivals.
        var edgeCost = 1L + candidate.Trees.Length + candidate.Licences.Length
                       + candidate.SinkArrivals.Length + candidate.IncomingPartitions.Length + copies;

        // The whole edge cost is charged before any edge is checked, so halting here never returns
        // a partial fixed-edge result.
        if (!meter.TryCharge(request.Edges.Length * edgeCost))
        {
            return RouterGateResult.Halted;
        }

        foreach (var edge in request.Edges)
        {
            if (IsFixed(candidate, edge.Id))
            {
                return RouterGateResult.Of(RouterGate.NotInVersion, Fixed);
            }
        }

        // The root member check runs only when every other gate has passed.
        return RootMembers(seam.Drawing.GeometryJson, meter);
    }

    // An edge is fixed when it has a tree, is bent by a used licence,
    // appears in the terminal-sink list or in the supplied partition
    // arrivals.
    private static bool IsFixed(Candidate.Candidate candidate, Model.Identity.EdgeId edge)
    {
        if (candidate.TreeOf(edge) is not null)
        {
            return true;
        }

        foreach (var licence in candidate.Licences)
        {
            if (licence.Bent.Equals(edge))
            {
                return true;
            }
        }

        foreach (var id in candidate.SinkArrivals)
        {
            if (id.Equals(edge))
            {
                return true;
            }
        }

        foreach (var partition in candidate.IncomingPartitions)
        {
            foreach (var arrival in partition.Arrivals)
            {
                if (arrival.Edge.Equals(edge))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // (b)'s exact decoded member set, pinned once for the whole version.
    private static readonly string[] s_writerMembers =
    [
        "nodes", "lanes", "routes", "labels", "mergeTrees", "bendLicences",
        "fold", "decisionRoles", "placement", "pairChoices", "incomingPartitions",
    ];

    private static RouterGateResult RootMembers(string json, RouterMeter meter)
    {
        // Cost is the geometry string length plus its UTF-8 byte length.
        if (!meter.TryCharge(json.Length))
        {
            return RouterGateResult.Halted;
        }

        var utf8 = InputSized.Utf8(meter, json, JsonSite);
        // A null encoding is taken as a halt, not as a record fault.
        if (utf8 is null || !meter.TryCharge(utf8.Length))
        {
            return RouterGateResult.Halted;
        }

        var reader = new Utf8JsonReader(utf8);
        // Empty input, or a root that is not an object, is an UnknownRecord with no detail.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            return RouterGateResult.Of(RouterGate.UnknownRecord, "");
        }

        // The loop ends on EndObject, so an empty object passes.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            if (!Written(ref reader))
            {
                // The offending member's name becomes the detail.
                return RouterGateResult.Of(RouterGate.UnknownRecord, reader.GetString() ?? "");
            }

            // This skips the value of the member just read, including nested content, so only root
            // names are ever checked.
            reader.Skip();
        }

        return RouterGateResult.Passed;
    }

    private static bool Written(ref Utf8JsonReader reader)
    {
        // The match is a case-sensitive comparison against the raw UTF-8 text.
        foreach (var member in s_writerMembers)
        {
            if (reader.ValueTextEquals(member))
            {
                return true;
            }
        }

        return false;
    }
}
