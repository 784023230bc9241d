namespace Torsavan.Layout.Scoring;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

/// <summary>Context admission: a slide request (03b binding) and the host this refusal profile serves (D12).</summary>
/// <remarks>
/// Geometry, reading and the collision measure stay in the caller's units; a refusal is one carrying its numbers and a
/// cause path (D12). Admission binds the request JSON to the caller's input, resolves geometry, pairs each record to
/// its request entity (by kind and id), admits the tables under its familiar set, and fingerprints the whole context.
/// A request this would decompose is refused under a request-shaping reason, never scored as a lesser layout.<br/>
/// The measurements are the caller's (the admission's declared axiom, the carrier analogue of <see cref="MeasurementBasis.HostTextFit"/>):
/// admission brings their basis convention, pairs kind, id, text, style and a constructible rectangle to the request,
/// and a record for another size has no admission path.
/// </remarks>
public static class ContextAdmission
{
    /// <summary>
    /// The first text in every identity. Changing it changes every fingerprint this class produces.
    /// </summary>
    public const string IdentityVersion = "torsavan-scoring/admitted-context/c3a-v1";

    /// <summary>
    /// The exact wrap value that edge labels and lane headers must carry.
    /// </summary>
    private const string NoWrap = "NoWrap";

    /// <summary>A request under the preset catalog the domain serves (00058 p.41, ADR 00058-2-12 / ADR 0001-* (retired): the membership is vacuous by the closure, ADR 000122).</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input) => Admit(requestJson, input, DomainProfile.R7);

    /// <summary>A request under a named domain profile; an undefined profile refuses before anything else (D25).</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input, DomainProfile profile)
        => Admit(requestJson, input, profile, null);

    /// <summary>A request under a named profile and sizePolicy reading (ADR 0006 P-3).</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input,
        DomainProfile profile, string sizeOrigin)
        => Admit(requestJson, input, profile, sizeOrigin, null);

    /// <summary>A request under a named profile, sizePolicy and obstacle readings (ADR 0006 P-3, slide-obstacles/1).</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input,
        DomainProfile profile, string sizeOrigin, string slideObstacles)
        => Admit(requestJson, input, profile, sizeOrigin, slideObstacles, null);

    /// <summary>A request under the fourth axis: document-data-disk/1 reads the slot kinds <c>cylinder</c> and
    /// <c>can</c> and the icon kind <c>chart.flowChartMagneticDisk</c> (000126 G2/G6, ADR 0001-006 (retired)). A reading any
    /// other string refuses (<see cref="ScoreRejection.UnsupportedRequestMember"/>): it has no silent dialect.</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input,
        DomainProfile profile, string sizeOrigin, string slideObstacles, string kindReading)
        => Admit(requestJson, input, profile, sizeOrigin, slideObstacles, kindReading, null);

    /// <summary>A request under the lane provision reading: <c>loose-bands/1</c> reads a node's <c>loose</c> member
    /// {x, y} in slide points on a lanes request and synthesizes the outer-band geometry every strategy conformance
    /// runs (000126 G3, ADR 000122). A reading any other string refuses
    /// (<see cref="ScoreRejection.UnsupportedRequestMember"/>): it names a synthesis with no silent dialect.</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input,
        DomainProfile profile, string sizeOrigin, string slideObstacles, string kindReading, string looseReading)
        => Admit(requestJson, input, profile, sizeOrigin, slideObstacles, kindReading, looseReading, null);

    /// <summary>A request under a current-drawing reference reading: <c>current-geometry/1</c> reads
    /// <c>references.currentGeometry</c>, the host's read of its own slide now, and hands the reader to the comparison's
    /// identity (the pair is the creation comparison's second context value, the work shape's first, 000127 I2) without
    /// putting a number of it into the score (Q2, 00058 p.23). A reading any other string refuses
    /// (<see cref="ScoreRejection.UnsupportedRequestMember"/>); the reference is read only when <c>references</c> is
    /// present and an object (D3), and it never admits a number to any comparison bound.</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input,
        DomainProfile profile, string sizeOrigin, string slideObstacles, string kindReading, string looseReading,
        string currentGeometry)
        => Admit(requestJson, input, profile, sizeOrigin, slideObstacles, kindReading, looseReading, currentGeometry, null);

    /// <summary>A request under the node icon reading: <c>node-icons/1</c> admits each node's icon member (000134,
    /// C-0134-2): two modes, iconText and iconOnly. A reading any other string refuses
    /// (<see cref="ScoreRejection.UnsupportedRequestMember"/>). A node's member overrides the slice's kind-level icon
    /// table (D42): the icon's contribution or what the 16 pt cap reads, and an iconOnly node's fit content.
    /// A caller without the reading reads a slide whose nodes carry none.</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input,
        DomainProfile profile, string sizeOrigin, string slideObstacles, string kindReading, string looseReading,
        string currentGeometry, string nodeIcons)
        => Admit(requestJson, input, profile, sizeOrigin, slideObstacles, kindReading, looseReading, currentGeometry, nodeIcons, null);

    /// <summary>A request under the ordering reading: <c>ordering-constraints/1</c> admits the slide's declared
    /// <c>intent.ordering</c> entries (D53): a preference, never a pin and never a drawing refusal.</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input,
        DomainProfile profile, string sizeOrigin, string slideObstacles, string kindReading, string looseReading,
        string currentGeometry, string nodeIcons, string ordering)
        => Admit(requestJson, input, profile, sizeOrigin, slideObstacles, kindReading, looseReading, currentGeometry, nodeIcons, ordering, null);

    /// <summary>A request under the node-box reference reading (D115, E3): <c>node-boxes/1</c> admits <c>intent.nodes[].box</c> as where each node stands on the slide now, a preference read for the anchor of a loop that no edge enters.</summary>
    public static Outcome<AdmittedContext> Admit(string requestJson, SizeAndMeasurementInput input,
        DomainProfile profile, string sizeOrigin, string slideObstacles, string kindReading, string looseReading,
        string currentGeometry, string nodeIcons, string ordering, string nodeBoxes)
    {
        // Each reading is compared ordinally with its whole published text, so any difference,
        // even in spacing or punctuation, refuses. A null reading means the reading is not in
        // force. All reading checks come before the profile and null-input checks, so a bad
        // reading refuses even when the JSON or the input is null.
        if (nodeBoxes is not null && !string.Equals(nodeBoxes, "node-boxes/1 (intent.nodes[].box {x, y, width, height} is where the node stands on the slide now, in slide points on the request's slide: optional per node, a preference read for the anchor of a loop that no edge enters, never a pin and never a size; a box of zero width or height ZeroExtent, a negative one NegativeSize)", StringComparison.Ordinal))
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedRequestMember,
                "node-box reading '" + nodeBoxes + "' is not node-boxes/1");
        }
        if (ordering is not null && !string.Equals(ordering, "ordering-constraints/1 (intent.ordering: entries {target, relation, anchor, weight} read \"target is relation anchor\" on the drawing as seen, relation rightOf, leftOf, above, below, sameRow or sameColumn with the host's tests, weight a finite positive number, 1 when absent, the list's order the turn order; a named preference, never a pin and never a refusal of a drawing: the published drawing names each entry it breaks with its reason (reversesFlow, laneOrder, conflictsWithOrdering or notHonoured) in drawing.brokenOrdering; a cycle of strict relations on one slide axis, equal centres merged first, is refused)", StringComparison.Ordinal))
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedRequestMember,
                "ordering reading '" + ordering + "' is not ordering-constraints/1");
        }
        if (nodeIcons is not null && !string.Equals(nodeIcons, "node-icons/1 (a node's icon member {mode iconText|iconOnly, position above|right|below|left for iconText only, size {fontRatio, scale} or {fixedPt}, gapPt, fontPt for iconOnly only}; an iconOnly node has no text member and an empty measurement record or none; the icon's size is fixedPt, or max(1, round half to even(font x fontRatio) x scale) in binary32 at the drawn font, capped against the box above 16 pt as the product caps it; an iconText node's content is its label, the gap and the icon along the icon's axis and the larger of the two across it, an iconOnly node's the icon alone, in the size classes of its kind; the icon side's text margin is min(size + gap, 0.9 of that axis) and the other three are 0)", StringComparison.Ordinal))
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedRequestMember,
                "icon reading '" + nodeIcons + "' is not node-icons/1");
        }
        if (currentGeometry is not null && !string.Equals(currentGeometry, "current-geometry/1 (references.currentGeometry is the slide as the host reads it now: nodes {nodeId, box, fontPt, lineCount}, lanes {laneId, bounds, headerBand, headerFontPt}, routes {edgeId, from {nodeId, side}, to {nodeId, side}, points} and labels {edgeId, box, fontPt}, in slide points on the request's slide, and an optional slideSize; a preference, never a pin, and never a size; an element naming an id the intent does not hold is dropped and named; an id twice is DuplicateId, a node box of zero width or height ZeroExtent, a negative box NegativeSize; a slideSize other than the request's makes the reference stale: kept and named, never used)", StringComparison.Ordinal))
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedRequestMember,
                "reference reading '" + currentGeometry + "' is not current-geometry/1");
        if (looseReading is not null && !string.Equals(looseReading, "loose-bands/1 (a node with laneId null and loose.authoredTopLeft {x, y} in slide points, in a request with lanes, is a loose node, drawn outside every lane in an outer band before the first lane or after the last; its authored point is a hint, never a pin; whole directed path components with at most one attachment, at a path end, to one in-lane node, in the band adjacent to that node's lane, the attached end on one straight link to its neighbour's facing side midpoint; unattached runs packed in authored order and centred in the largest free stretch of their band; a band as thick as its largest node or label cross size, the lane next to it ending 8 pt before its nodes, and the lanes filling the residual rectangle, centred lane by lane)", StringComparison.Ordinal))
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedRequestMember,
                "loose-node reading '" + looseReading + "' is not loose-bands/1");
        }
        // A kind reading admits when it is either the document-data-disk binding or a string the
        // preset tables accept.
        if (kindReading is not null
            && !string.Equals(kindReading, OutlineKinds.Binding, StringComparison.Ordinal)
            && !PresetKinds.Admits(kindReading))
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedRequestMember,
                $"node-kind reading '{kindReading}' is neither document-data-disk/1 nor preset-kinds/2 over the current preset tables");
        }
        if (slideObstacles is not null && !string.Equals(slideObstacles, "slide-obstacles/1 (isBackground, clearancePt and placeholder admitted on an obstacle; a foreground obstacle's bounds grow by its clearance, authored or 8 pt, before it is clipped or ignored; a background obstacle and a placeholder without text exclude no space)", StringComparison.Ordinal))
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedRequestMember,
                "obstacle reading '" + slideObstacles + "' is not slide-obstacles/1");
        }
        // The size-origin reading refuses under a size-policy reason, not the unsupported-member
        // reason the other readings use.
        if (sizeOrigin is not null
            && !string.Equals(sizeOrigin, "size-origin/1 (sizePolicy kind userMinimum: the floor is a hard minimum; sizeHint or an undeclared authoredFloor: provenance only)", StringComparison.Ordinal))
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedSizePolicy,
                "size-origin reading '" + sizeOrigin + "' is not size-origin/1");
        }
        if (!DomainProfiles.IsDefined(profile))
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UndefinedDomainProfile,
                $"domain profile {(int)profile} is not a defined DomainProfile value");
        }
        if (requestJson is null)
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.NullInput, "the request JSON is null");
        }
        if (input is null)
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.NullInput, "the size-and-measurement input is null");
        }
        if (input.Records is null)
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.NullInput, "the measurement records are null");
        }

        // Conventions before request (up to refusal order, D12): a request bound to undeclared conventions is not
        // admitted, and a failure that needs no JSON is not masked by a malformed request.
        foreach (var (label, version) in new[]
        {
            ("geometry convention", input.GeometryConvention),
            ("measurement convention", input.MeasurementConvention),
            ("size convention", input.SizeConvention),
            ("validation profile", input.ValidationProfile)
        })
        {
            // A null convention and a whitespace one are different reasons: never stated versus
            // stated empty. Conventions are checked in this listed order, so the first failing
            // label is the one named.
            if (version is null)
            {
                return Outcome<AdmittedContext>.Reject(ScoreRejection.UnestablishedSemanticVersion,
                    "the " + label + " is not established");
            }
            if (string.IsNullOrWhiteSpace(version))
            {
                return Outcome<AdmittedContext>.Reject(ScoreRejection.InvalidSemanticVersion,
                    "the " + label + " is explicit but empty");
            }
        }
        // The match is exact, so only the one validation profile the domain check runs can ever
        // enter a fingerprint.
        if (!string.Equals(input.ValidationProfile, "torsavan-scoring/domain-check/c3a-1", StringComparison.Ordinal))
        {
            // ADR 019: the fingerprint carries the named profile the task actually runs, so a context can never
            // be distinguished by a label that names no validation performed.
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnsupportedValidationProfile,
                $"validation profile '{input.ValidationProfile}' is not the one the domain check runs ('torsavan-scoring/domain-check/c3a-1')");
        }

        // Basis values cast from integers outside the three known ones refuse here, before the
        // basis is written into records or the identity.
        switch (input.Basis)
        {
            case MeasurementBasis.SyntheticTest:
            case MeasurementBasis.Heuristic:
            case MeasurementBasis.HostTextFit:
                break;
            default:
                return Outcome<AdmittedContext>.Reject(ScoreRejection.MalformedMeasurementInput,
                    $"measurement basis {(int)input.Basis} is not a known basis");
        }
        // ADR 016 / D40: a host-measured basis is established by the host's own text fit; no other convention
        // supplies that measurement.
        if (input.Basis == MeasurementBasis.HostTextFit
            && !string.Equals(input.MeasurementConvention, "flowcharts-wpf-formattedtext/1", StringComparison.Ordinal))
        {
            // This is checked before parsing, so a host-fit basis under a foreign convention
            // refuses even when the request is malformed.
            return Outcome<AdmittedContext>.Reject(ScoreRejection.UnverifiedMeasurementBasis,
                $"a HostTextFit basis is established only by the host's own text fit under 'flowcharts-wpf-formattedtext/1', not '{input.MeasurementConvention}'");
        }

        // JsonDocument is not depth-bounded by default: unbounded recursion refuses as a normal reason, never a
        // host-fatal crash.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(requestJson, new JsonDocumentOptions { MaxDepth = 64 });
        }
        catch (JsonException failure)
        {
            return Outcome<AdmittedContext>.Reject(ScoreRejection.MalformedJson,
                "the request is not well-formed JSON: " + failure.Message);
        }
        catch (ArgumentException failure)
        {
            // Unpaired surrogates and other text the contract defines no JSON for refuse, never escape.
            return Outcome<AdmittedContext>.Reject(ScoreRejection.MalformedJson,
                "the request text is not valid UTF-16: " + failure.Message);
        }
        // The document is disposed on every path out of this block, accepted or refused.
        using (document)
        {
            var scratch = new Refusal();
            if (!RequestReader.TryRead(document.RootElement, scratch, profile, sizeOrigin, slideObstacles, kindReading, looseReading, currentGeometry, nodeIcons, ordering, nodeBoxes, out var request))
            {
                var reason = scratch.Reason;
                var obstaclesAdmitted = slideObstacles is not null;
                // Only these two reasons gain the extra detail under the obstacle reading; the
                // reason itself is passed through unchanged.
                if (obstaclesAdmitted && reason is ScoreRejection.UnsupportedNodeKind or ScoreRejection.UnknownRequestField)
                {
                    // Under slide-obstacles/1 a member out of either binding's vocabulary is named as the
                    // open-member admission this profile is: the process-shaped kinds 4, 5 and 17 are held outside
                    // this profile, and loose nodes are read only under loose-bands/1.
                    return Outcome<AdmittedContext>.Reject(reason,
                        scratch.Detail + "; under slide-obstacles/1 the fifth profile admits the obstacle members; node kinds 4, 5 and 17 only under document-data-disk/1, and loose nodes only under loose-bands/1");
                }
                return Outcome<AdmittedContext>.Reject(reason, scratch.Detail);
            }

            var measured = new List<MeasurementRecord>();
            // The set of (kind, id) pairs already admitted, used for the duplicate and
            // missing-record checks.
            var seen = new HashSet<(CarrierKind Kind, string Id)>();

            // Records admit in arrival order; a missing record is named in (carrier kind, id) order, so a two-miss
            // request gives every host the same failure.
            foreach (var raw in input.Records)
            {
                // A null record refuses the whole admission. Records fail in arrival order, so the
                // first bad record is the one reported.
                if (raw is null)
                {
                    return Outcome<AdmittedContext>.Reject(ScoreRejection.MalformedMeasurementInput,
                        "a measurement record is null");
                }

                var admission = new Refusal();
                if (!TryAdmitRecord(request, input, raw, admission, sizeOrigin, out var record))
                {
                    return Outcome<AdmittedContext>.Reject(admission.Reason, admission.Detail);
                }
                // Duplicates are caught only after a record admits, so a second record that also
                // fails admission reports its own failure, not the duplicate. The key is (kind,
                // id), so a node and an edge label sharing an id are two records, not a duplicate.
                if (!seen.Add((record.Kind, record.Id)))
                {
                    return Outcome<AdmittedContext>.Reject(ScoreRejection.DuplicateMeasurementRecord,
                        $"{record.Kind} '{record.Id}' has two measurement records");
                }
                measured.Add(record);
            }

            // Each pass walks ids in ordinal order, so when several carriers lack records the
            // first one named is the same on every host. Icon-only nodes are the exception: they
            // get a record minted here, which then enters the sorted records and the fingerprint
            // like any other.
            foreach (var node in request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
            {
                if (!seen.Contains((CarrierKind.Node, node.Id.Value)))
                {
                    // A node with no icon member has a null mode here, so it needs a record like
                    // any text node.
                    if (node.Icon?.Mode != NodeIconMode.IconOnly)
                    {
                        return Outcome<AdmittedContext>.Reject(ScoreRejection.MissingMeasurement,
                            "node '" + node.Id.Value + "' has no measurement record");
                    }

                    // ADR 000134: an icon-only node has nothing to measure, so a node without a record gets one
                    // minted in place, its extent its floor and its measured extent zero.
                    measured.Add(new MeasurementRecord(CarrierKind.Node, node.Id.Value,
                        node.FloorWidth, node.FloorHeight, null, null, null, null, node.FontPt, null, null, null,
                        node.Wrap, null, Dyadic.Zero, Dyadic.Zero, 0, input.MeasurementConvention,
                        input.Basis));
                }
            }

            foreach (var edge in request.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal))
            {
                // An unlabelled edge needs no record. A record for one is refused as extra in
                // TryAdmitRecord.
                if (edge.Label is not null && !seen.Contains((CarrierKind.EdgeLabel, edge.Id.Value)))
                {
                    return Outcome<AdmittedContext>.Reject(ScoreRejection.MissingMeasurement,
                        $"the label of edge '{edge.Id.Value}' has no measurement record");
                }
            }

            foreach (var lane in request.Lanes.Values.OrderBy(l => l.Id, LaneId.Ordinal))
            {
                // A lane without header text needs no record, the same as an unlabelled edge.
                if (lane.HeaderText is not null && !seen.Contains((CarrierKind.LaneHeader, lane.Id.Value)))
                {
                    return Outcome<AdmittedContext>.Reject(ScoreRejection.MissingMeasurement,
                        $"the header of lane '{lane.Id.Value}' has no measurement record");
                }
            }

            // (carrier kind, id) is the record-fingerprint order, independent of arrival order and host sorting.
            var records = measured.OrderBy(r => (int)r.Kind).ThenBy(r => r.Id, StringComparer.Ordinal)
                .ToImmutableArray();

            var geometryVersion = SemanticVersion.Of(input.GeometryConvention);
            var measurementVersion = SemanticVersion.Of(input.MeasurementConvention);
            var sizeVersion = SemanticVersion.Of(input.SizeConvention);
            var validationVersion = SemanticVersion.Of(input.ValidationProfile);
            // Admission always fixes this comparison policy. It is written into the identity and
            // carried by the comparison context.
            var policy = ComparisonPolicy.ReadingForwardV1;
            // Only the admission-level readings are passed to Identity here. Pool, rank, lane,
            // return-label and loose-construction members stay absent, and the icon, ordering,
            // node-box and current-geometry readings are not passed.
            var comparison = new ComparisonContext(
                Identity(request, records, geometryVersion, measurementVersion, sizeVersion, validationVersion,
                    input.Basis, policy, profile, sizeOrigin, slideObstacles, null, kindReading, looseReading),
                policy, ScoreVector.ScorePolicy, geometryVersion, measurementVersion, sizeVersion,
                validationVersion, input.Basis);

            // The context is built before the host check because Missing reads the admitted
            // context.
            var admitted = new AdmittedContext(request, records, comparison, profile, sizeOrigin, slideObstacles, null, kindReading, looseReading);
            if (input.Basis == MeasurementBasis.HostTextFit)
            {
                // Missing returns null when every host measurement is present. Any other value is
                // the refusal detail.
                var missing = HostMeasurement.Missing(admitted);
                if (missing is not null)
                {
                    // ADR 016 / D40: a partial host availability is complete unavailability; the state
                    // is a distinct reason, never a partial score.
                    return Outcome<AdmittedContext>.Reject(ScoreRejection.MeasurementMissing, missing);
                }
            }
            return Outcome<AdmittedContext>.Accept(admitted);
        }
    }

    // 00057 §2.1/§2.2/§2.4 (K3): fit extents and ragged-line widths are absolute axes, text payload out of the numeric
    // reader.
    private static void WriteFit(IdentityWriter w, LineFit fit)
    {
        // A fixed field order: changing it changes the hash of every record that carries rungs.
        w.Value(fit.Width);
        w.Integer(fit.LineCount);
        w.Value(fit.LongestLine);
        w.Value(fit.BlockHeight);
        w.Present(fit.BreaksWord);
    }

    /// <summary>The identity the score carries: schema, policy, request, records, the versions, the basis: and, where
    /// the profile, the sizePolicy reading or the obstacle reading differ from their defaults, those as tagged, absent
    /// here, members (catalog v4.5 r8, sizing-v2 r7/r13, slide-obstacles/1). No obstacle is
    /// not a reading: a request under none is byte-identical to one read before D29.</summary>
    internal static string Identity(ScoringRequest request, ImmutableArray<MeasurementRecord> records,
        SemanticVersion geometry, SemanticVersion measurement, SemanticVersion size, SemanticVersion validation,
        MeasurementBasis basis, ComparisonPolicy policy, DomainProfile profile = DomainProfile.R7,
        string? sizeOrigin = null, string? slideObstacles = null, UsableRectangle? pool = null,
        string? kindReading = null, string? looseReading = null, int? looseRank = null,
        LaneReading? laneReading = null, ReturnLabelReading? returnLabels = null,
        LooseTwoBinding? looseTwo = null, ReturnLabelReading? processLabels = null)
    {
        // The order of every write below is the fingerprint: moving, adding or dropping a write
        // changes the hash of every context. Optional members are appended only when their reading
        // is in force, so a context under no reading hashes exactly as before that reading
        // existed.
        var writer = new IdentityWriter();
        writer.Text(IdentityVersion);
        writer.Text(ComparisonPolicies.PolicyIdOf(policy));
        // Only R8 writes a member here; under R7, the default, and any other profile nothing is
        // written.
        if (profile == DomainProfile.R8)
        {
            writer.Text("domain-profile drawing-convention-v4.5-r8");
        }
        // The size-origin reading is written untagged, before the versions, and only when in
        // force.
        if (sizeOrigin is not null)
        {
            writer.Text("size-origin " + sizeOrigin);
        }
        writer.Version(ScoreVector.ScorePolicy);
        writer.Version(geometry);
        writer.Version(measurement);
        writer.Version(size);
        writer.Version(validation);
        writer.Byte((byte)basis);
        RequestIdentity.WriteRequest(writer, request);
        writer.Tag(20);
        // The count comes first so the record sequence cannot run into the blocks that follow.
        writer.Count(records.Length);
        foreach (var record in records)
        {
            writer.Byte((byte)record.Kind);
            writer.Text(record.Id);
            writer.OptionalValue(record.Width);
            writer.OptionalValue(record.Height);
            writer.OptionalValue(record.Thickness);
            writer.OptionalValue(record.MinimumCrossExtent);
            writer.OptionalText(record.Text);
            writer.OptionalText(record.FontFamily);
            writer.Value(record.FontSizePt);
            writer.OptionalBool(record.Bold);
            writer.OptionalBool(record.Italic);
            writer.OptionalText(record.Alignment);
            writer.OptionalText(record.Wrap);
            writer.OptionalValue(record.WrapWidth);
            writer.Value(record.MeasuredWidth);
            writer.Value(record.MeasuredHeight);
            writer.Integer(record.LineCount);
            writer.Text(record.MeasurementConvention);
            writer.Byte((byte)record.Basis);
        }
        // The weight-and-rungs block is written only when some record carries a weight or a rung.
        // It then covers every record in fingerprint order, a record without either writing an
        // absent weight and a zero count, so inputs with no host measurements keep their
        // fingerprints.
        if (records.Any(r => r.Weight.HasValue || !r.Rungs.IsEmpty))
        {
            writer.Tag(28);
            foreach (var record in records)
            {
                writer.OptionalInteger(record.Weight is null ? null : record.Weight.Value);
                writer.Count(record.Rungs.Length);
                foreach (var rung in record.Rungs)
                {
                    writer.Value(rung.FontPt);
                    WriteFit(writer, rung.NoWrap);
                    writer.Count(rung.Lines.Length);
                    foreach (var line in rung.Lines)
                    {
                        WriteFit(writer, line);
                    }
                }
            }
        }
        if (slideObstacles is not null)
        {
            // ADR 0011: the tagged-member discipline, absent when no obstacle reading is in force.
            writer.Tag(21);
            writer.Text("slide-obstacles " + slideObstacles);
            // The obstacles the request holds, identified and fitted (A11).
            var obstacles = request.Obstacles is null
                ? new System.Collections.Generic.List<RequestObstacle>()
                : request.Obstacles.Values.OrderBy(o => o.Id, Torsavan.Layout.Model.Identity.ObstacleId.Ordinal)
                    .ToList();
            writer.Count(obstacles.Count);
            foreach (var o in obstacles)
            {
                writer.Text(o.Id.Value);
                writer.OptionalBool(o.IsBackground);
                writer.OptionalValue(o.ClearancePt);
                writer.OptionalText(o.Placeholder?.Kind);
                writer.OptionalBool(o.Placeholder?.HasText);
            }

            // The usable rectangle the drawing is broken to (D21), identity-bound (A13).
            if (pool is not null)
            {
                writer.Text("usable-rectangle/2");
                writer.Integer(pool.Index);
                writer.Value(pool.MinX);
                writer.Value(pool.MinY);
                writer.Value(pool.MaxX);
                writer.Value(pool.MaxY);
            }
        }
        if (kindReading is not null)
        {
            // The node-kind reading (000126 G2/G6): absent when no kind reading is in force, tagged-member
            // discipline (ADR 0011). The reading text and what it admits bind the comparison.
            writer.Tag(22);
            // The written text comes from the reading and the request together, so the same
            // reading over different kinds hashes differently.
            writer.Text("node-kinds " + PresetKinds.IdentityText(kindReading, request));
        }
        if (looseReading is not null)
        {
            // The loose-nodes reading loose-bands/1 (000126 G3): tagged-member discipline (ADR 0011). The reading
            // text and every loose node's authored point bind the comparison, so the same overflow drawn two ways
            // is two contexts, never one.
            writer.Tag(23);
            writer.Text("loose-nodes " + looseReading);
            // Loose nodes are written in ordinal id order with their authored points.
            var loose = request.Nodes.Values.Where(n => n.Loose is not null)
                .OrderBy(n => n.Id, NodeId.Ordinal).ToList();
            writer.Count(loose.Count);
            foreach (var n in loose)
            {
                writer.Text(n.Id.Value);
                writer.Value(n.Loose!.X);
                writer.Value(n.Loose!.Y);
            }
            // The rank is written only inside the loose reading; a rank without that reading is
            // not bound.
            if (looseRank is { } rank)
            {
                // The partition rank, tagged (ADR 0011), so the same authored points banded two ways are two
                // contexts.
                writer.Text("band assignment rank");
                writer.Integer(rank);
            }
        }
        if (laneReading is not null)
        {
            // The lane provision (D46): each member is present only when its reading derived, tagged (ADR 0011),
            // so two binding states are two contexts, and a host reading no behaviour derives none and keeps every
            // earlier identity.
            writer.Tag(24);
            writer.Text("lane-orientation " + laneReading.Binding);
            writer.OptionalBool(laneReading.Derived);
            // Lane members are written only when the reading derived; otherwise only the binding
            // and the flag are written.
            if (laneReading.Derived)
            {
                writer.Count(laneReading.Lanes.Length);
                foreach (var l in laneReading.Lanes)
                {
                    writer.Text(l.Id);
                    writer.Text(l.Orientation);
                    writer.OptionalText(l.Side);
                    writer.OptionalValue(l.Native);
                    writer.OptionalValue(l.Need);
                }
                writer.OptionalValue(laneReading.Thickness);
            }
        }
        if (returnLabels is not null)
        {
            // Return labels: every member is present only when its reading derived, tagged (ADR 0011), so the
            // earlier readings keep every fingerprint they set.
            writer.Tag(25);
            writer.Text("return-labels " + returnLabels.Binding);
            writer.OptionalBool(returnLabels.Derived);
            if (returnLabels.Derived)
            {
                writer.Count(returnLabels.Edges.Length);
                foreach (var e in returnLabels.Edges) writer.Text(e);
            }
        }
        // The loose construction has no derived flag: its bands are always written when the
        // binding is present.
        if (looseTwo is not null)
        {
            writer.Tag(26);
            writer.Text("loose-construction " + looseTwo.Binding);
            writer.Count(looseTwo.Bands.Length);
            foreach (var b in looseTwo.Bands) writer.Integer(b);
            if (looseTwo.Parallel is not null)
            {
                writer.Text("loose-parallel " + looseTwo.Parallel);
            }
        }
        if (processLabels is not null)
        {
            writer.Tag(27);
            writer.Text("process-return-labels " + processLabels.Binding);
            writer.OptionalBool(processLabels.Derived);
            if (processLabels.Derived)
            {
                writer.Count(processLabels.Edges.Length);
                foreach (var e in processLabels.Edges) writer.Text(e);
            }
        }
        return writer.Hash();
    }

    private static bool TryAdmitRecord(ScoringRequest request, SizeAndMeasurementInput input,
        CarrierRecordInput raw, Refusal refusal, string sizeOrigin, out MeasurementRecord? record)
    {
        record = null;
        // A whitespace-only id refuses as empty, the same as a null one.
        if (raw.Id is null || string.IsNullOrWhiteSpace(raw.Id))
        {
            return refusal.Set(ScoreRejection.InvalidId, $"a {raw.Kind} measurement record has an empty id");
        }

        var describe = $"{raw.Kind} '{raw.Id}'";
        if (raw.Measured is null)
        {
            return refusal.Set(ScoreRejection.MalformedMeasurementInput, describe + " has no measured result");
        }
        if (raw.MeasurementConvention is null)
        {
            return refusal.Set(ScoreRejection.MalformedMeasurementInput, describe + " has no measurement convention");
        }

        // Zero is refused even if it is a named member, and so is any integer cast to no named
        // member.
        if (raw.Kind == default || !Enum.IsDefined(raw.Kind))
        {
            return refusal.Set(ScoreRejection.MalformedMeasurementInput,
                $"a measurement record has unknown carrier kind {(int)raw.Kind}");
        }
        // A node or an edge label carries a measured width and height and no thickness; any other carrier carries
        // a band thickness and no width or height.
        var rectangled = raw.Kind is CarrierKind.Node or CarrierKind.EdgeLabel;
        // A rectangled record may carry no minimum cross extent. A band record may carry one, and
        // it is not required.
        if (rectangled && (raw.Width is null || raw.Height is null || raw.Thickness is not null || raw.MinimumCrossExtent is not null))
        {
            return refusal.Set(ScoreRejection.MalformedMeasurementInput, describe + " must have a width and a height and no header thickness");
        }
        if (!rectangled && (raw.Thickness is null || raw.Width is not null || raw.Height is not null))
        {
            return refusal.Set(ScoreRejection.MalformedMeasurementInput, describe + " must have a band thickness and no width or height");
        }

        // Every supplied size is a finite, non-negative binary32 value.
        foreach (var (member, value) in new[]
        {
            ("width", raw.Width), ("height", raw.Height), ("thickness", raw.Thickness),
            ("minimum cross extent", raw.MinimumCrossExtent),
            ("font size", (float?)raw.FontSizePt), ("wrap width", raw.WrapWidth),
            ("measured width", (float?)raw.Measured.Width), ("measured height", (float?)raw.Measured.Height)
        })
        {
            if (value is not null)
            {
                if (!float.IsFinite(value.Value))
                {
                    return refusal.Set(ScoreRejection.NonFiniteNumber, describe + " " + member + " is not a finite binary32 value");
                }
                if (value.Value < 0)
                {
                    return refusal.Set(ScoreRejection.NegativeSize, describe + " " + member + " is negative");
                }
            }
        }

        // A line count of zero admits; only a negative one refuses.
        if (raw.Measured.LineCount < 0)
        {
            return refusal.Set(ScoreRejection.NegativeSize, describe + " line count is negative");
        }

        // Every record must name exactly the input's convention, so one admission holds
        // measurements under a single convention.
        if (!string.Equals(raw.MeasurementConvention, input.MeasurementConvention, StringComparison.Ordinal))
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch,
                $"{describe} was measured under '{raw.MeasurementConvention}', not the input's '{input.MeasurementConvention}'");
        }

        if (raw.Basis != input.Basis)
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch,
                $"{describe} has basis {raw.Basis}, not the input's {input.Basis}");
        }

        // The weight is the measured font's and the rungs are its fits.
        if (raw.Weight is { } measuredWeight && !HostMeasurement.IsWeight(measuredWeight))
        {
            return refusal.Set(ScoreRejection.MalformedMeasurementInput,
                $"{describe} weight {measuredWeight} is not a font weight from 1 to 1000");
        }
        var rungs = ImmutableArray<RungMeasurement>.Empty;
        // An icon-only node's record has no text and no fit to take.
        var iconOnly = raw.Kind == CarrierKind.Node
            && request.Nodes.Values.FirstOrDefault(n => n.Id.Value == raw.Id)?.Icon?.Mode == NodeIconMode.IconOnly;
        // A record under any other basis refuses if it carries rungs, even an empty list. Only a
        // null member passes.
        if (input.Basis != MeasurementBasis.HostTextFit && raw.Rungs is not null)
        {
            return refusal.Set(ScoreRejection.MalformedMeasurementInput, describe +
                " carries host measurements (Rungs), which only a HostTextFit input holds");
        }
        // Icon-only nodes skip rung admission, so their rungs stay empty under HostTextFit.
        if (input.Basis == MeasurementBasis.HostTextFit && !iconOnly
            && !HostMeasurement.TryAdmit(raw.Rungs, describe, refusal, out rungs))
        {
            return false;
        }

        AdmittedText text;
        string textWrap;
        switch (raw.Kind)
        {
            case CarrierKind.Node:
            {
                var node = request.Nodes.Values.FirstOrDefault(n => n.Id.Value == raw.Id);
                if (node is null)
                {
                    return refusal.Set(ScoreRejection.ExtraMeasurementRecord,
                        describe + " names no declared node");
                }
                text = node.Text;
                textWrap = node.Wrap;

                // The width and height are present here because a node record with either missing
                // was refused above. Both sides compare exactly in Dyadic; a box one binary32 step
                // under its floor refuses.
                if (SizeOrigin.IsMinimum(sizeOrigin, node.SizePolicyKind)
                    && (Dyadic.FromBinary32(raw.Width!.Value) < node.FloorWidth
                        || Dyadic.FromBinary32(raw.Height!.Value) < node.FloorHeight))
                {
                    // sizing-v2 S1 (サンプル C, r7): a floor below the box persists unchanged under userMinimum; no silent clamp.
                    return refusal.Set(ScoreRejection.AssignedSizeBelowFloor,
                        $"{describe} is assigned {raw.Width} x {raw.Height}, below its authored floor {node.FloorWidth} x {node.FloorHeight}");
                }
                break;
            }
            case CarrierKind.EdgeLabel:
            {
                var edge = request.Edges.Values.FirstOrDefault(e => e.Id.Value == raw.Id);
                if (edge?.Label is null)
                {
                    return refusal.Set(ScoreRejection.ExtraMeasurementRecord,
                        describe + " names no labelled edge");
                }
                text = edge.Label;
                textWrap = NoWrap;
                break;
            }
            // Every defined carrier kind other than a node or an edge label is looked up as a lane
            // with header text.
            default:
            {
                var lane = request.Lanes.Values.FirstOrDefault(l => l.Id.Value == raw.Id);
                if (lane?.HeaderText is null)
                {
                    return refusal.Set(ScoreRejection.ExtraMeasurementRecord,
                        describe + " names no lane with header text");
                }
                // A lane header occupies a band at an edge (026 §3.1); a header with text but no edge has
                // no band to fit, and no admission defaults a side (§9.2, finding 4a).
                if (lane.HeaderSide is not ("Top" or "Bottom" or "Left" or "Right"))
                {
                    return refusal.Set(ScoreRejection.MissingMeasurement,
                        $"lane '{raw.Id}' has header text but header side '{lane.HeaderSide ?? "(none)"}'");
                }
                text = lane.HeaderText;
                textWrap = NoWrap;
                // Intent band size is a floor: the assigned thickness, like the assigned size, is the host's
                // decision; only certification facts refuse (D48).
                if (lane.HeaderBandPt is { } band && Dyadic.FromBinary32(raw.Thickness!.Value) < band)
                {
                    return refusal.Set(ScoreRejection.AssignedSizeBelowFloor, describe +
                        $" is assigned thickness {raw.Thickness}, below its authored band {band}");
                }
                break;
            }
        }
        var fontSizePt = Dyadic.FromBinary32(raw.FontSizePt);

        // An icon-only node carries no text and no measured extent; its font size must agree with the icon member's.
        if (raw.Kind == CarrierKind.Node
            && request.Nodes.Values.First(n => n.Id.Value == raw.Id).Icon?.Mode == NodeIconMode.IconOnly)
        {
            // A null or empty text is allowed, but the measured width, height and line count must
            // all be exactly zero.
            if (!string.IsNullOrEmpty(raw.Text) || raw.Measured.Width != 0f || raw.Measured.Height != 0f
                || raw.Measured.LineCount != 0)
            {
                return refusal.Set(ScoreRejection.IconOnlyWithText,
                    $"{describe} is iconOnly and its record carries text or a measured extent; an icon-only node has nothing to measure");
            }
            // The comparison is with the node's admitted text font size, which is exact in Dyadic,
            // so a binary32 font that rounds differently does not match.
            if (fontSizePt != text.Font.SizePt)
            {
                return refusal.Set(ScoreRejection.MeasurementRecordMismatch,
                    describe + " font size differs from the icon member's fontPt");
            }
            // An icon-only record keeps the assigned box, font and wrap inputs, but its thickness,
            // minimum cross extent and text are dropped. Its measured extent and line count are
            // zero, and no rungs are assigned.
            record = new MeasurementRecord(raw.Kind, raw.Id, Opt(raw.Width), Opt(raw.Height),
                null, null, null, raw.FontFamily, fontSizePt, raw.Bold, raw.Italic, raw.Alignment,
                raw.Wrap, Opt(raw.WrapWidth), Dyadic.Zero, Dyadic.Zero, 0,
                raw.MeasurementConvention, raw.Basis) { Weight = raw.Weight };
            return true;
        }

        // The comparison is ordinal: a record whose text differs only in case or normalization
        // refuses.
        if (!string.Equals(raw.Text, text.Text, StringComparison.Ordinal))
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch, describe + " text differs from the request");
        }
        if (!string.Equals(raw.FontFamily, text.Font.Family, StringComparison.Ordinal))
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch, describe + " font family differs from the request");
        }
        if (fontSizePt != text.Font.SizePt)
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch, describe + " font size differs from the request");
        }
        // A request text with no style requires null bold, italic and alignment on the record,
        // since each side compares against null.
        if (raw.Bold != text.Style?.Bold
            || raw.Italic != text.Style?.Italic
            || !string.Equals(raw.Alignment, text.Style?.Alignment, StringComparison.Ordinal))
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch, describe + " style differs from the request");
        }
        // Edge labels and lane headers must carry exactly NoWrap; a null wrap does not match them.
        if (!string.Equals(raw.Wrap, textWrap, StringComparison.Ordinal))
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch,
                $"{describe} wrap input '{raw.Wrap}' differs from the request's '{textWrap}'");
        }
        // A null wrap or NoWrap counts as unwrapped here, and such a record may not carry a wrap
        // width.
        var wrapped = raw.Wrap is null || string.Equals(raw.Wrap, NoWrap, StringComparison.Ordinal);
        if (wrapped && raw.WrapWidth is not null)
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch,
                describe + " is not wrapped but carries a wrap width");
        }
        // Any other wrap needs a positive wrap width no wider than the assigned width, when a
        // width is present. For example, width 120 admits a wrap width of 120 and refuses 120.5 or
        // 0. A lane header has no width, so only positivity applies to it.
        if (!wrapped && (raw.WrapWidth is not { } wrapWidth || wrapWidth <= 0
            || raw.Width is { } width && wrapWidth > width))
        {
            return refusal.Set(ScoreRejection.MeasurementRecordMismatch,
                describe + " is wrapped ('" + raw.Wrap + "') but has no single positive wrap width within its box");
        }

        record = new MeasurementRecord(raw.Kind, raw.Id, Opt(raw.Width), Opt(raw.Height),
            Opt(raw.Thickness), Opt(raw.MinimumCrossExtent), raw.Text, raw.FontFamily, fontSizePt,
            raw.Bold, raw.Italic, raw.Alignment, raw.Wrap, Opt(raw.WrapWidth),
            Dyadic.FromBinary32(raw.Measured.Width), Dyadic.FromBinary32(raw.Measured.Height),
            raw.Measured.LineCount, raw.MeasurementConvention, raw.Basis)
        {
            Weight = raw.Weight,
            Rungs = rungs
        };
        return true;

        // A null value stays null; a present value converts exactly from binary32.
        static Dyadic? Opt(float? value) => value is float f ? Dyadic.FromBinary32(f) : null;
    }
}
