namespace Torsavan.Layout.Search;

using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;
using Exact = Torsavan.Layout.Measurement.Exact;
using DrawnLabel = Torsavan.Layout.Validation.DrawnLabel;

/// <summary>
/// The native size authority as the search consumes it: the one record-set lookup that the
/// projection's wrap oracle, its certification gate, and its header bracket all read. Every
/// reading it produces carries the resolution that produced it, so nothing downstream sizes
/// from a value the record set did not answer.
/// </summary>
public sealed class NativeSizeProvider : INativeSizeSource, ISizeProvider
{
    /// <summary>The source's name prefix: the <c>sizes</c> provenance token is the prefix
    /// plus the record set's own hash-verified hash, so a run names exactly the record set it
    /// was sized from (schema-contracts.md §9.6.1).</summary>
    public const string NamePrefix = "native-record-set/";

    /// <summary>The sole divergence the search makes when recording the native size
    /// <em>source</em>: the binding's single font applies to
    /// every text region, and its one slot <c>Inter</c> is also named <c>theme</c>. Static
    /// measurement and final records draw that divergence as an exception to
    /// <c>recordVocabulary</c> — the legacy operand outside the closed vocabulary is
    /// accepted here, and only here, while no other divergence is authorized. The authored
    /// <em>intent</em> keeps the vocabulary's own <c>theme</c>.</summary>
    public const string LegacyAlias = "Inter";

    private readonly NativeEpochResolver _resolver;
    private readonly Dictionary<string, NativeContextClass> _classes;
    private readonly List<NativeResolution> _resolutions = [];

    public NativeSizeProvider(NativeEpochResolver resolver,
        string recordSetSha256, IEnumerable<NativeContextClass> classes)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        RecordSetSha256 = recordSetSha256 ?? throw new ArgumentNullException(nameof(recordSetSha256));
        ArgumentNullException.ThrowIfNull(classes);
        // ToDictionary throws on a duplicate convention, so two classes can never share one
        // convention.
        _classes = classes.ToDictionary(c => c.Convention, StringComparer.Ordinal);
    }

    public string RecordSetSha256 { get; }
    public string Name => NamePrefix + RecordSetSha256;

    public string Mark =>
        "provisional: sizes from native record set " + RecordSetSha256
        + "; a run with a missing measurement is never accepted";

    /// <summary>Every resolution the provider returned, <em>refusals included</em>.</summary>
    public IReadOnlyList<NativeResolution> Resolutions => _resolutions;

    /// <summary>Every refused question, by inline reason. The next worklist.</summary>
    public NativeMissingQueries Missing { get; } = new();

    /// <summary>
    /// Whether this source can size the candidate at all — the search's typed refusal
    /// (<c>UnsupportedMeasurement</c>): the binding must carry the measurement convention,
    /// every sized node's kind must expose its carrier preset, the preset must carry a
    /// height relation, every sized node must have a text record, and every text record's
    /// typography must be the one the binding composes. Not class conformance — that
    /// conformance rule belongs to the record-set loader's own context classes.
    /// </summary>
    public string? Refusal(AdmittedContext context, AdaptedRequest adapted)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(adapted);
        // A missing convention is looked up as the empty string. It therefore refuses unless a
        // class happens to be registered under the empty key.
        var convention = context.Comparison.MeasurementConvention.Value ?? "";
        if (!_classes.ContainsKey(convention))
        {
            return "UnsupportedMeasurement: the native record set binds no theme for measurement convention "
                + convention;
        }
        foreach (var node in adapted.SizedNodes)
        {
            var kind = context.NodeAuthoring(node.Id);
            var preset = kind is { } k ? NativeQueries.PresetOf(k.Kind) : null;
            if (preset is null)
            {
                return "UnsupportedMeasurement: node " + node.Id.Value + " has kind "
                    + (kind?.Kind ?? "none") + ", which has no carrier preset";
            }
            // Passing zero for both block and floor only tests whether the preset has a height
            // relation at all; the value is discarded and only null matters.
            if (HeightNeed(preset.Value, Exact.Zero, Exact.Zero) is null)
            {
                return "UnsupportedMeasurement: node " + node.Id.Value + " has preset "
                    + preset.Value + ", which has no height relation";
            }
            // The cast to a non-null kind is sound because preset was non-null above, and that can
            // only happen when kind has a value.
            if (PresetOutlineTable.Describes(kind!.Value.Kind)
                && !PresetOutlineTable.NativeConfirmed(kind.Value.Kind))
            {
                // The table's own limit (carrier-preset-outline-envelope.md §4.2):
                // an outline whose height relation is guessed, or whose widest
                // sentence fit is unconfirmed, is refused rather than priced by its
                // extent parameters. Only the outlines the table spells out pass.
                return "UnsupportedMeasurement: node " + node.Id.Value + " has kind "
                    + kind.Value.Kind + " (preset " + preset.Value + "), which "
                    + "preset-outline-table/1 does not confirm: "
                    + PresetOutlineTable.Unconfirmed(kind.Value.Kind);
            }
            var record = Record(context, node.Id);
            if (record is null)
            {
                return "UnsupportedMeasurement: node " + node.Id.Value + " has no text record";
            }
            // An absent family passes this check. A named family must equal the legacy alias
            // exactly, using ordinal case.
            if (record.FontFamily is { } family
                && !string.Equals(family, LegacyAlias, StringComparison.Ordinal))
            {
                return "TypographyOutsidePolicy: node " + node.Id.Value + " names family "
                    + family + "; only the theme slot and its legacy alias Inter are bound";
            }
        }
        return null;
    }

    private static MeasurementRecord? Record(AdmittedContext context, NodeId node) =>
        context.Records.FirstOrDefault(r => r.Kind == CarrierKind.Node
            && string.Equals(r.Id, node.Value, StringComparison.Ordinal));

    /// <summary>
    /// The search's <c>numLines</c> contract made concrete for the certified family
    /// (schema-contracts.md §9.6.4): the wrap ladder's <paramref name="level"/>, clamped to the
    /// text's own break opportunities plus one — so the question that decides feasibility is
    /// the finest wrap the text admits, and every level above it repeats whatever Word's
    /// forced (non-candidate) breaks make of it (offsets-verified §8.3.4: the grid is
    /// independent of what the break opportunities are).
    /// </summary>
    public static int LevelOf(AdmittedContext context, NodeId node, int level)
    {
        ArgumentNullException.ThrowIfNull(context);
        var text = Record(context, node)?.Text ?? "";
        // The level is capped at the text's break opportunities plus one. For example, a text with
        // two break opportunities clamps level 5 down to 3, and text without a record clamps using
        // the empty string.
        return Math.Min(level, ThirdProfileSearch.BreakOpportunities(text) + 1);
    }

    /// <summary>The width-need intent for one auto-sized node at one wrap level:
    /// §9.6.2 with §9.6.4, the context class's theme bound, the authored minimum as the
    /// geometry floor, and the measured outline bracket as the policy floor.</summary>
    public JObj? Intent(AdmittedContext context, AdaptedRequest adapted, NodeId node, int level)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(adapted);
        var cls = _classes[context.Comparison.MeasurementConvention.Value ?? ""];
        var record = Record(context, node);
        var kind = context.NodeAuthoring(node)!.Value;
        // The record is dereferenced with no null check. A node without a text record must already
        // have been refused by Refusal.
        var text = record.Text ?? "";
        // A subtraction result that lies outside the exact domain is treated as a broken
        // invariant, not as a refusal.
        if (!Dyadic.TrySubtract(adapted.Sizes.Inner.MaxY, adapted.Sizes.Inner.MinY, out var contentHeight))
            throw new InvalidOperationException("the inner height lies outside the domain");
        var floor = NeedFloor(context, node);
        return NativeQueries.NeedIntent(cls, new NativeNeedInput(
            Text: text,
            SizePt: Exact.FromDyadic(record.FontSizePt),
            Bold: record.Bold ?? false,
            Italic: record.Italic ?? false,
            Preset: NativeQueries.PresetOf(kind.Kind)!.Value,
            FloorWidth: floor.geometry,
            FloorHeight: floor.height,
            ProbeHeight: Exact.FromDyadic(contentHeight),
            Paragraphs: NativeQueries.Paragraphs(text),
            BreakOpportunities: ThirdProfileSearch.BreakOpportunities(text),
            Level: level) { Rule = floor.rule });
    }

    /// <summary>
    /// Resolve the need for one node at one wrap level — the whole "relations from the
    /// native epoch" of §23.6.1 query 1 made callable: the projection's wrap oracle, the
    /// verifier's answer predicate, and the render-input derivation all read THIS method,
    /// so a horizontal probe's answer and the render's query are the same expression.
    /// <c>null</c> when the measurement is missing; the reason lands in <see cref="Missing"/>.
    /// </summary>
    public NativeNeed? Need(AdmittedContext context, AdaptedRequest adapted,
        NodeId node, int level, IMeasurementMeter meter)
    {
        // The null-forgiving operator relies on Refusal having passed for this node first. If it
        // has not, Record or NodeAuthoring can be null and the intent building throws instead of
        // refusing.
        var intent = Intent(context, adapted, node, level)!;
        var resolution = _resolver.ResolveNeed(intent, meter);
        // Every resolution is recorded before it is inspected, so refusals and incomplete answers
        // still appear in Resolutions.
        _resolutions.Add(resolution);
        if (resolution.Missing)
        {
            Missing.Add(intent);
            return null;
        }
        // A resolution that is not missing can still lack a complete answer. That case returns
        // null without adding to Missing, because there is no new measurement to collect for it.
        if (resolution.Need is not { } answer || !answer.Answered
            || answer.CandidateWidth is not { } width
            || answer.BlockHeight is not { } block || answer.Lines is not { } lines)
        {
            return null;
        }
        var kind = context.NodeAuthoring(node)!.Value;
        var preset = NativeQueries.PresetOf(kind.Kind)!.Value;
        var geometry = NeedFloor(context, node);
        var heightNeed = HeightNeed(preset, block, geometry.height);
        var widthNeed = width.ToDyadic();
        var heightDyadic = block.ToDyadic();
        // A need is produced only when the width, the padded height and the raw block height all
        // convert to dyadic values; if any one fails, the whole need is null.
        return widthNeed is { } w && heightNeed is { } h && heightDyadic is { } hh
            ? new NativeNeed(w, h, lines, hh)
            : null;
    }

    /// <summary>
    /// The native size's read of one header bracket (schema-contracts.md §9.6.2 on the
    /// header band): the cross length taken from the <em>record set</em> rather than the
    /// measured reference — the bracket box placed in the lane header band with the lane
    /// thickness across and the lane's extent along, measured with the context's own
    /// heading rung and alignment margins, the record's line count, and the geometry's
    /// orientation. Refused as <c>null</c> when the record is missing; a reading with a
    /// reason when the record is not a verified measurement or its bound is not dyadic.
    /// </summary>
    public NativeHeaderReading? HeaderBracket(AdmittedContext context, AdaptedRequest adapted,
        LaneId lane, Dyadic thickness, Dyadic extent, IMeasurementMeter meter)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(adapted);
        var cls = _classes[context.Comparison.MeasurementConvention.Value ?? ""];
        // Single throws when the lane has no record or has duplicate records; this path never
        // returns a refusal for those cases.
        var record = context.Records.Single(r => r.Kind == CarrierKind.LaneHeader
            && string.Equals(r.Id, lane.Value, StringComparison.Ordinal));
        var side = adapted.Request.Lanes.Single(x => x.Id.Equals(lane)).HeaderSide?.ToString()
            ?? "";
        var orientation = NativeQueries.HeaderOrientation(side);
        // For a horizontal header the lane extent runs along the box width and the thickness
        // across its height; any other orientation swaps the two.
        var horizontal = orientation == "horizontal";
        var t = Exact.FromDyadic(thickness);
        var e = Exact.FromDyadic(extent);
        var band = adapted.Sizes.Inner;
        var shape = NativeQueries.RecordIntent(cls, new NativeFinalInput(
            Text: record.Text ?? "",
            Role: "header",
            FaceRequested: "slot:heading",
            FaceExpected: cls.Theme.HeadingFace,
            SizePt: NativeQueries.HeaderSizePt,
            Bold: false, Italic: false,
            Preset: 1,
            Adjustments: [],
            MarginLeft: NativeQueries.HeaderMarginSide,
            MarginRight: NativeQueries.HeaderMarginSide,
            MarginTop: NativeQueries.HeaderMarginEnd,
            MarginBottom: NativeQueries.HeaderMarginEnd,
            Orientation: orientation,
            RotationDeg: 0, Wrap: true,
            Left: Exact.FromDyadic(band.MinX), Top: Exact.FromDyadic(band.MinY),
            Width: horizontal ? e : t, Height: horizontal ? t : e), purpose: "probe");
        if (shape is null)
        {
            return new NativeHeaderReading(Dyadic.Zero, Dyadic.Zero, 0,
                "the bracket box lies outside the projection's domain");
        }
        // The bracket is a probe-only question, so it is resolved without a render.
        var resolution = _resolver.ResolveRecord(shape, meter, withRender: false);
        _resolutions.Add(resolution);
        if (resolution.Missing)
        {
            Missing.Add(shape);
            return null;
        }
        // Only a verified measurement with a stored observation is read. Every other verdict
        // produces a zero-sized reading that carries the verdict as its reason.
        if (resolution.Answer.Verdict != NativeVerdict.Complete
            || resolution.Answer.ObservationId is not { } id
            || _resolver.Set.Observation(id) is not { } observation)
        {
            return new NativeHeaderReading(Dyadic.Zero, Dyadic.Zero, 0,
                "the bracket record is " + resolution.Answer.Verdict);
        }
        var width = NativeShape.Fraction(observation["boundHost"]!["w"]).ToDyadic();
        var height = NativeShape.Fraction(observation["boundHost"]!["h"]).ToDyadic();
        var lines = observation["lines"] is JArr arr ? arr.Count : 0;
        // The measured bound is mapped back to lane axes: the first value is along the lane when
        // horizontal and is swapped otherwise.
        return width is { } w && height is { } h
            ? new NativeHeaderReading(horizontal ? w : h, horizontal ? h : w, lines, null)
            : new NativeHeaderReading(Dyadic.Zero, Dyadic.Zero, lines,
                "the bracket record's text bound is not dyadic");
    }

    /// <summary>
    /// The search's own native text-gate policy (schema-contracts.md §9.6.3): every realized text area — each node rectangle, each
    /// plated label (the re-place adjustment that realizes the box's emu extents), each
    /// band — is drawn as the real OOXML object, then every final-box question resolved
    /// against the searched space and certified. Certification of <em>every</em> area is
    /// required: an uncertifiable area is a failure and in-batch reruns cannot change which
    /// queries the policy asks.
    /// </summary>
    public NativeGate TextGate(AdmittedContext context, AdaptedRequest adapted,
        ValidatedDrawing drawing, IMeasurementMeter meter)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(drawing);
        var cls = _classes[context.Comparison.MeasurementConvention.Value ?? ""];
        var texts = 0;
        var certified = 0;
        var missing = 0;
        var failed = new List<string>();
        // THE record-set height of each sized node's realized box (certification's
        // audit, drafts/geometry-area-high-road.md §5.4): findings bind records, so
        // the padded rectangle's bounds must come from the box the native record
        // PROVES — read on success and refusal paths alike.
        var readings = new Dictionary<string, (int lines, Dyadic height)>(StringComparer.Ordinal);

        void ResolveIntent(string who, JObj? intent, string? node = null)
        {
            // Every area counts toward texts before it is judged, so texts always equals certified
            // plus missing plus the number of failures.
            texts++;
            if (intent is null)
            {
                failed.Add(who + " (outside the projection's domain)");
                return;
            }
            var resolution = _resolver.ResolveRecord(intent, meter, withRender: true);
            _resolutions.Add(resolution);
            // A missing measurement counts as missing, not failed. It is queued on Missing so it
            // can be collected next.
            if (resolution.Missing)
            {
                missing++;
                Missing.Add(intent);
                return;
            }
            // Only an explicit true certifies the box; a null value counts as a failure.
            if (resolution.Answer.CertifiesFinalBox == true)
            {
                certified++;
            }
            else
            {
                failed.Add(who + " (" + resolution.Answer.Verdict + ")");
            }
            // The height reading is taken whenever an observation exists, whether or not the box
            // certified, so refused boxes still report their proven bounds.
            if (node is not null && resolution.Answer.ObservationId is { } reading
                && _resolver.Set.Observation(reading) is { } observed
                && NativeShape.Fraction(observed["boundHost"]!["h"]).ToDyadic() is { } bh)
            {
                readings[node] = (observed["lines"] is JArr l ? l.Count : 0, bh);
            }
        }

        NativeFinalInput NativeLabelIntent(DrawnLabel label, MeasurementRecord labelRecord,
            Exact height, IReadOnlyList<long> adjustments) => new(
            Text: labelRecord.Text ?? "",
            Role: "label",
            FaceRequested: "slot:body",
            FaceExpected: cls.Theme.BodyFace,
            SizePt: Exact.FromDyadic(labelRecord.FontSizePt),
            Bold: labelRecord.Bold ?? false, Italic: labelRecord.Italic ?? false,
            Preset: 5,
            Adjustments: adjustments,
            MarginLeft: NativeQueries.LabelMarginSide, MarginRight: NativeQueries.LabelMarginSide,
            MarginTop: NativeQueries.LabelMarginEnd, MarginBottom: NativeQueries.LabelMarginEnd,
            Orientation: "horizontal",
            RotationDeg: 0, Wrap: false,
            Left: NsExact(label.X), Top: NsExact(label.Y), Width: NsExact(label.Width), Height: height);

        foreach (var n in drawing.Drawing.Nodes)
        {
            // Each drawn node must have exactly one node record and one sized spec; otherwise
            // Single throws.
            var record = context.Records.Single(r => r.Kind == CarrierKind.Node
                && string.Equals(r.Id, n.Id, StringComparison.Ordinal));
            var spec = adapted.SizedNodes.Single(x => string.Equals(x.Id.Value, n.Id, StringComparison.Ordinal));
            var preset = NativeQueries.PresetOf(context.NodeAuthoring(spec.Id)!.Value.Kind)!.Value;
            ResolveIntent("node " + n.Id, NativeQueries.FinalIntent(cls, new NativeFinalInput(
                Text: record.Text ?? "",
                Role: "node",
                FaceRequested: "slot:body",
                FaceExpected: cls.Theme.BodyFace,
                SizePt: Exact.FromDyadic(record.FontSizePt),
                Bold: record.Bold ?? false, Italic: record.Italic ?? false,
                Preset: preset,
                Adjustments: [],
                MarginLeft: NativeQueries.NodeMarginSide, MarginRight: NativeQueries.NodeMarginSide,
                MarginTop: NativeQueries.NodeMarginEnd, MarginBottom: NativeQueries.NodeMarginEnd,
                Orientation: "horizontal",
                RotationDeg: 0, Wrap: true,
                Left: NsExact(n.X), Top: NsExact(n.Y),
                Width: NsExact(n.Width), Height: NsExact(n.Height))), node: n.Id);
        }
        foreach (var l in drawing.Drawing.Labels)
        {
            var record = context.Records.Single(r => r.Kind == CarrierKind.EdgeLabel
                && string.Equals(r.Id, l.EdgeId, StringComparison.Ordinal));
            // The realized box is the plate that NativeLabel drew; certify THAT box, not the
            // unadjusted one, and refuse rather than miss when no whole-coordinate adjustment
            // realizes the plate's exact bounds.
            var intent = NativeQueries.FinalIntent(cls, NativeLabelIntent(l, record, NativeSizeProvider.NsExact(l.Height), NativeQueries.LabelAdjustments));
            // The label intent is checked for integral realization before it is resolved. A box
            // that cannot be realized is counted and failed directly, without being queued as
            // missing.
            if (intent is not null
                && !NativeQueries.LabelCornerIntegralRealized(
                    (long)intent["realized"]!["extCxEmu"]!.Number().Num,
                    (long)intent["realized"]!["extCyEmu"]!.Number().Num))
            {
                // No whole-coordinate test-plate has both its area and its
                // corner an INTEGER (label-width-certifiable/1): the realized
                // extent is not the native model's coordinate and the box is
                // refused AT CERTIFICATION — a row-level question the solver may
                // still answer UNSAT, never a typed model refusal.
                texts++;
                failed.Add("label " + l.EdgeId
                    + " (label-width-certifiable/1: no integer probe adjustment at the realized extents)");
                continue;
            }
            // Comparing the missing count before and after resolution tells whether this
            // particular label went missing.
            var beforeMissing = missing;
            ResolveIntent("label " + l.EdgeId, intent);
            if (missing > beforeMissing)
            {
                // The family's probe must reach the index domain first
                // (native-measurement-source.md §1.7): the same realized
                // extents, the cell's adjustments substituted by the probe's guess.
                var guess = NativeQueries.ProbeLabelAdjustment(NsExact(l.Width), NsExact(l.Height));
                // When no adjustment is guessed, the probe is skipped and only the final-box
                // question stays queued.
                if (guess is { } adjustment)
                {
                    // The probe keeps the label's realized width but replaces its height with the
                    // probe height, so that it reaches the index domain.
                    var probeIntent = NativeQueries.RecordIntent(cls, NativeLabelIntent(l, record,
                        NativeQueries.LabelProbeHeight(NsExact(l.Width)), [adjustment]), purpose: "probe");
                    if (probeIntent is not null)
                    {
                        Missing.Add(probeIntent);
                    }
                }
            }
        }
        // Lanes without a header band have no drawn header text and are not counted.
        foreach (var lane in drawing.Drawing.Lanes.Where(x => x.HeaderBand is not null))
        {
            var record = context.Records.Single(r => r.Kind == CarrierKind.LaneHeader
                && string.Equals(r.Id, lane.Id, StringComparison.Ordinal));
            var requested = adapted.Request.Lanes.Single(x => string.Equals(x.Id.Value, lane.Id, StringComparison.Ordinal));
            var side = requested.HeaderSide?.ToString() ?? "";
            var band = lane.HeaderBand!.Value;
            ResolveIntent("header " + lane.Id, NativeQueries.FinalIntent(cls, new NativeFinalInput(
                Text: record.Text ?? "",
                Role: "header",
                FaceRequested: "slot:heading",
                FaceExpected: cls.Theme.HeadingFace,
                SizePt: NativeQueries.HeaderSizePt,
                Bold: false, Italic: false,
                Preset: 1,
                Adjustments: [],
                MarginLeft: NativeQueries.HeaderMarginSide, MarginRight: NativeQueries.HeaderMarginSide,
                MarginTop: NativeQueries.HeaderMarginEnd, MarginBottom: NativeQueries.HeaderMarginEnd,
                Orientation: NativeQueries.HeaderOrientation(side),
                RotationDeg: 0, Wrap: true,
                Left: NsExact(band.X), Top: NsExact(band.Y), Width: NsExact(band.Width), Height: NsExact(band.Height))));
        }
        return new NativeGate(texts, certified, missing, failed, readings);
    }

    /// <summary>
    /// THE carrier conventions' per-kind policies, consumed as DATA
    /// (carrier-conventions.md §5.1 / §A.6): the sizing policy's width strategy and
    /// geometry floor and the realized origin's (TextMeasure.js
    /// sizeTypeBasedOnRecord). <c>auto1d</c> is deliberately absent — it is the
    /// 2D-pipeline consumer (§A.4.2) and never grounds this projection.
    /// Returns (geometry floor width, geometry floor height, policy rule id); the policy
    /// floor is the measured outline bracket (schema-contracts.md §9.6.2).
    /// </summary>
    public static (Exact geometry, Exact height, string rule) NeedFloor(
        AdmittedContext context, NodeId node)
    {
        ArgumentNullException.ThrowIfNull(context);
        var kind = context.NodeAuthoring(node)
            ?? throw new ArgumentException("the context holds no node " + node.Value, nameof(node));
        var width = Exact.FromDyadic(kind.Width);
        var height = Exact.FromDyadic(kind.Height);
        // Without a size origin, the authored width and height are used unchanged as the floor.
        if (context.SizeOrigin is null)
        {
            return (width, height, "bisect-widest-word-to-authored/1");
        }
        var bracket = NativeQueries.PresetOf(kind.Kind) is { } p
            ? NativeQueries.GeometryBracket(p)
            : null;
        // A kind with no preset bracket falls back to a zero policy floor.
        var (minWidth, minHeight) = bracket ?? (Exact.Zero, Exact.Zero);
        // When the node's policy is not a user minimum, the authored size is ignored and only the
        // measured bracket is the floor.
        if (!SizeOrigin.IsUserMinimum(context.NodeSizePolicy(node)))
        {
            return (minWidth, minHeight, "bisect-widest-word-to-content/1");
        }
        // bindingRequestMinimum is MAX(sizingPolicyMinimum, authored(kind)) (§5.1.1):
        // the authored width is a FLOOR on the user-minimum width alongside the
        // policy minimum — a declared envelope whose width floor exceeds the
        // policy minimum is typed measurement infeasibility, never a wrong size.
        return (width >= minWidth ? width : minWidth,
                height >= minHeight ? height : minHeight,
            "bisect-widest-word-to-content/1");
    }

    /// <summary>
    /// The emulator's full outline need → preset-height map
    /// (framework/measurement/TextMeasure.js), exact as closed forms. Named
    /// presets use their canonical handle rules; outline geometries use the
    /// ECMA-376 §20.1.9 ST_ShapeType data a native epoch attests
    /// (native-outline-geometry/1). A custom geometry, like a non-outline preset,
    /// spells out no mapping → refused.
    /// </summary>
    public static Dyadic? HeightNeed(int preset, Exact block, Exact floorHeight)
    {
        // The end margin pads both sides of the measured block before the preset's relation scales
        // it, so the relation always acts on the padded text height, never the bare block.
        var padded = block + NativeQueries.NodeMarginEnd + NativeQueries.NodeMarginEnd;
        var pr = preset switch
        {
            61 => padded,
            63 => Exact.Of(2) * padded,
            69 => padded * Exact.Ratio(21600, 15274),
            _ => NativeQueries.OutlineRegion(preset) is { } region
                ? padded * region.Item2
                : (Exact?)null,
        };
        if (pr is not { } v)
        {
            return null;
        }
        // The need rounds up to the next quarter unit, and that quarter step is what makes the
        // result dyadic. For example, a relation value of 10.1 becomes ceiling(40.4) = 41, giving
        // 41/4 = 10.25.
        var needed = (v * Exact.Of(4)).Ceiling();
        var exact = Exact.Ratio(needed, 4);
        // The geometry floor wins whenever it is larger, so a short text in a tall authored box
        // keeps the authored height.
        var final = exact >= floorHeight ? exact : floorHeight;
        return final.ToDyadic();
    }

    /// <summary>Exact of a scene binary64 — the emulator's Double arithmetic.</summary>
    internal static Exact NsExact(float f) => Exact.FromBinary64(f);
}
