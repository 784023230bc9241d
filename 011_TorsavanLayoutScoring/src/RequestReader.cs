/*
 * Turns one JSON scoring request into a ScoringRequest. It reads the intent first, then the root
 * canvas, the options and the references, because later parts check ids against what was read
 * before. Every reader shares one JsonFields and one Refusal, returns false as soon as something
 * fails, and leaves the reason in the refusal. Each optional reading passed as a non-null string
 * adds its members to the names an object admits and switches on the checks that go with them. The
 * current geometry is only marked as taken inside the references object and is read at the end,
 * once all node, lane and edge ids are known.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// Reads one scoring request over <see cref="RequestSchema"/>: the intent (nodes, lanes, edges, pins,
/// obstacles, direction, canvas, floor), the root canvas, the options and the references. Each reading
/// in force admits its own members (slide-obstacles/1, loose-bands/1, current-geometry/1, node-icons/1,
/// ordering-constraints/1, node-boxes/1); a member no reading admits is refused as unknown. The first
/// fault is the refusal.
/// </summary>
internal static class RequestReader
{
    /// <summary>
    /// Reads under profile R7 with every optional reading off, so only the base schema's members
    /// are admitted.
    /// </summary>
    public static bool TryRead(JsonElement root, Refusal refusal, out ScoringRequest request) =>
        TryRead(root, refusal, DomainProfile.R7, null, null, null, null, null, null, null, null, out request);

    /// <summary>
    /// A null reading is not in force. Of the reading values, only kindReading's value (through
    /// PresetKinds.Admits) and ordering's value (kept as OrderingReading) are read. The others only
    /// switch members and checks on.
    /// </summary>
    public static bool TryRead(JsonElement root, Refusal refusal, DomainProfile profile, string? sizeOrigin,
        string? slideObstacles, string? kindReading, string? looseReading, string? currentGeometry,
        string? nodeIcons, string? ordering, string? nodeBoxes, out ScoringRequest request)
    {
        // Assigned first so the out value is set on every early false return. Callers must ignore
        // it unless the method returns true.
        request = null!;
        // One field reader for the whole request: every member reader below goes through it, and
        // it records its faults in the same refusal, under these two rejections.
        var j = new JsonFields(refusal, ScoreRejection.MalformedRequest, ScoreRejection.UnknownRequestField);
        // The top object admits only the schema's root names; anything else fails here or at
        // top.Close() below.
        if (!Obj.Open(j, root, "", RequestSchema.Names(""), out var top)) return false;

        // Ordinal-keyed maps: a second TryAdd of the same id is how each reader detects a
        // duplicate declaration.
        var nodes = new Dictionary<NodeId, RequestNode>(NodeId.Ordinal);
        var lanes = new Dictionary<LaneId, RequestLane>(LaneId.Ordinal);
        var edges = new Dictionary<EdgeId, RequestEdge>(EdgeId.Ordinal);
        var pins = new Dictionary<NodeId, RequestPin>(NodeId.Ordinal);
        var obstacles = new Dictionary<ObstacleId, RequestObstacle>(ObstacleId.Ordinal);
        var entries = new List<OrderingEntry>();
        var orderingTaken = false;
        FrameMap map = default;
        AdmittedCanvas? intentCanvas = null;
        Dyadic? floorPt = null;
        var pinTransitions = false;

        // Node members are the base names plus those of each reading in force. For example, with
        // only node-icons/1 on, an object with a "box" member is refused as unknown.
        string[] nodeMembers = [.. RequestSchema.Names("intent.nodes[]"),
            .. looseReading is null ? [] : Names(RequestSchema.LooseNodeMembers),
            .. nodeIcons is null ? [] : Names(RequestSchema.IconNodeMembers),
            .. nodeBoxes is null ? [] : Names(RequestSchema.BoxNodeMembers)];
        string[] obstacleMembers = [.. RequestSchema.Names("intent.obstacles[]"),
            .. slideObstacles is null ? [] : Names(RequestSchema.SlideObstacleMembers)];
        string[] intentMembers = [.. RequestSchema.Names("intent"), .. ordering is null ? [] : Names(RequestSchema.OrderingMembers)];

        // The && chain fixes the reading order: lanes before nodes (a node's laneId must name a
        // declared lane), and nodes before edges, pins and ordering entries (they name node ids).
        // The chain stops at the first fault.
        var ok = j.Object(top, "intent", intentMembers, intent =>
            j.Array(intent, "lanes", RequestSchema.Names("intent.lanes[]"), l => ReadLane(j, refusal, l, lanes))
            && j.Array(intent, "nodes", nodeMembers, n => ReadNode(j, refusal, n, profile, sizeOrigin, kindReading,
                looseReading is not null, nodeIcons is not null, nodeBoxes is not null, lanes, nodes))
            && j.Array(intent, "edges", RequestSchema.Names("intent.edges[]"), e => ReadEdge(j, refusal, e, nodes, edges))
            && j.OptionalArray(intent, "pins", RequestSchema.Names("intent.pins[]"), p => ReadPin(j, refusal, p, nodes, pins), out _)
            && j.EmptyArrayOnly(intent, "pinTransitions", out pinTransitions)
            && j.OptionalArray(intent, "obstacles", obstacleMembers, o => ReadObstacle(j, refusal, o, slideObstacles is not null, obstacles), out _)
            && ReadDirection(j, refusal, intent, out map)
            && ReadCanvas(j, intent, out intentCanvas)
            && j.OptionalNumber(intent, "floorPt", out floorPt)
            && (ordering is null || j.OptionalArray(intent, "ordering", Names(RequestSchema.OrderingMembers[0].Members),
                o => OrderingConstraints.TryReadEntry(j, refusal, o, nodes, entries), out orderingTaken)));
        // The failing reader has already set the refusal, so nothing more is added here.
        if (!ok) return false;

        // Loose nodes are drawn in outer bands beside the lanes, so a request without lanes has none.
        if (lanes.Count == 0 && nodes.Values.FirstOrDefault(n => n.Loose is not null) is { } stray)
            return refusal.Set(ScoreRejection.LooseWithoutLanes, $"node '{stray.Id.Value}' is loose in a request without lanes");
        // Cycles are checked only when an ordering array was present. The check runs after every
        // node is known, so the entries it walks are complete.
        if (orderingTaken && !OrderingConstraints.TryCheckCycles(entries, refusal)) return false;

        AdmittedCanvas? canvas = null;
        AdmittedOptions? options = null;
        AdmittedReferences? references = null;
        JsonElement? geometry = null;
        var referencesPresent = false;
        // currentGeometry is an admitted member of references only under current-geometry/1;
        // otherwise its presence is refused as unknown.
        string[] referenceMembers = [.. RequestSchema.Names("references"),
            .. currentGeometry is null ? [] : Names(RequestSchema.CurrentGeometryMembers)];
        // The three other reference members must be null. Under current-geometry/1 the geometry
        // element is only set aside here, and Close then checks the top object after all its
        // members have been handled.
        ok = ReadCanvas(j, top, out canvas)
            && j.OptionalObject(top, "options", RequestSchema.Names("options"), o => ReadOptions(j, o, out options), out _)
            && j.OptionalObject(top, "references", referenceMembers, r =>
                j.NullOnly(r, "previousValidGeometry") && j.NullOnly(r, "currentFixedGeometry") && j.NullOnly(r, "planHint")
                && (currentGeometry is null || TakeGeometry(r, out geometry)), out referencesPresent)
            && top.Close();
        if (!ok) return false;

        // References exist only when the object was present. Its geometry stays null when
        // currentGeometry is absent or null.
        if (referencesPresent)
        {
            ReferenceGeometry? reference = null;
            // The root canvas is preferred for the stale check, with the intent's canvas used only
            // when the root has none.
            if (geometry is { } g && !ReadGeometry(j, refusal, g, nodes, lanes, edges, canvas ?? intentCanvas, out reference))
                return false;
            references = new AdmittedReferences(reference);
        }

        // The maps are exposed through read-only views of the same dictionaries.
        request = new ScoringRequest(map, nodes.AsReadOnly(), edges.AsReadOnly(), lanes.AsReadOnly(), pins.AsReadOnly(),
            pinTransitions, obstacles.AsReadOnly(), intentCanvas, floorPt, canvas!, options!, references)
        {
            OrderingReading = ordering!,
        };
        // Classify needs the built request, so the ordering is added afterwards on a copy made
        // with "with".
        if (orderingTaken) request = request with { Ordering = OrderingConstraints.Classify(request, entries) };
        return true;
    }

    /// <summary>
    /// Projects schema members to their names for the admitted-name lists.
    /// </summary>
    private static string[] Names(SchemaMember[] members) => [.. members.Select(m => m.Name)];

    /// <summary>
    /// Lanes are read before nodes, so this map is complete when ReadNode looks lanes up.
    /// </summary>
    private static bool ReadLane(JsonFields j, Refusal refusal, Obj l, Dictionary<LaneId, RequestLane> lanes)
    {
        AdmittedText? header = null;
        if (!(j.String(l, "id", out var raw) && Ids.Lane(raw, refusal, out var id)
              && j.OptionalString(l, "label", out var label) && j.OptionalInteger(l, "authoredOrder", out var order)
              && ReadOptionalText(j, l, "headerText", out header) && j.OptionalString(l, "orientation", out var orientation)
              && j.OptionalString(l, "headerSide", out var side) && j.OptionalNumber(l, "headerBandPt", out var band)))
            return false;
        // Only a negative band is refused. Zero is admitted, and an absent band (null) does not
        // match the pattern.
        if (band is { Sign: < 0 })
            return refusal.Set(ScoreRejection.NegativeSize, $"lane '{raw}' has a negative header band");
        // The first declaration stays in the map. A repeat is refused rather than replacing it.
        if (!lanes.TryAdd(id, new RequestLane(id, label!, order, header, orientation!, side!, band)))
            return refusal.Set(ScoreRejection.DuplicateId, $"lane '{raw}' is declared twice");
        return true;
    }

    private static bool ReadNode(JsonFields j, Refusal refusal, Obj n, DomainProfile profile, string? sizeOrigin,
        string? kindReading, bool loose, bool icons, bool boxes, Dictionary<LaneId, RequestLane> lanes,
        Dictionary<NodeId, RequestNode> nodes)
    {
        // id, kind and laneId are checked in this order, so a bad id is reported before an
        // unadmitted kind.
        if (!(j.String(n, "id", out var raw) && Ids.Node(raw, refusal, out var id) && j.String(n, "kind", out var kind)
              && j.OptionalString(n, "laneId", out var laneText) && j.OptionalString(n, "wrap", out var wrap)))
            return false;
        if (!KindAdmitted(kind, profile, kindReading))
            return refusal.Set(ScoreRejection.UnsupportedNodeKind, $"node '{raw}' has kind '{kind}', which this reading does not admit");
        LaneId? lane = null;
        // Any lane declared anywhere in the lanes array is known here, because that whole array is
        // read before the nodes.
        if (laneText is not null)
        {
            if (!Ids.Lane(laneText, refusal, out var named)) return false;
            if (!lanes.ContainsKey(named))
                return refusal.Set(ScoreRejection.UnknownLaneId, $"node '{raw}' names undeclared lane '{laneText}'");
            lane = named;
        }

        NodeIcon? icon = null;
        // The icon member is read only under node-icons/1; otherwise it is not even admitted.
        if (icons && !ReadIcon(j, refusal, n, raw, out icon)) return false;
        AdmittedText? text = null;
        if (!ReadOptionalText(j, n, "text", out text)) return false;
        // ReadIcon refuses an iconOnly icon without fontPt, so FontPt is non-null here. For
        // example, fontPt 12 becomes a text with font size 12 and no value, family or style.
        if (icon?.Mode == NodeIconMode.IconOnly)
        {
            if (text is not null)
                return refusal.Set(ScoreRejection.IconOnlyWithText, $"node '{raw}' is iconOnly and has a text member");
            // An icon-only node's font is the icon member's; it has no text to carry one.
            text = new AdmittedText(null!, new AdmittedFont(null!, Dyadic.FromBinary32(icon.FontPt!.Value)), null!);
        }
        else if (text is null)
        {
            return refusal.Set(icon is null ? ScoreRejection.MalformedRequest : ScoreRejection.IconTextWithoutText,
                $"member '{n.Child("text")}' is missing or null");
        }

        string policy = "";
        Dyadic width = Dyadic.Zero, height = Dyadic.Zero;
        // sizePolicy and its floor are required, each admitting exactly the listed members.
        if (!j.Object(n, "sizePolicy", ["kind", "floor"], p => j.String(p, "kind", out policy)
                && j.Object(p, "floor", ["width", "height"], f => j.Number(f, "width", out width) && j.Number(f, "height", out height))))
            return false;
        // Only the three SizeOrigin names are accepted; any other kind string is
        // UnsupportedSizePolicy.
        if (policy is not (SizeOrigin.UserMinimum or SizeOrigin.SizeHint or SizeOrigin.Undeclared))
            return refusal.Set(ScoreRejection.UnsupportedSizePolicy, $"node '{raw}' has size policy '{policy}'");
        // A zero floor is admitted; only a negative width or height is refused.
        if (width.Sign < 0 || height.Sign < 0)
            return refusal.Set(ScoreRejection.NegativeSize, $"node '{raw}' has a negative floor");

        RequestLoose? authored = null;
        // Under loose-bands/1, an optional loose object gives the authored top-left. A node
        // without it stays unplaced (Loose null).
        if (loose)
        {
            Dyadic x = Dyadic.Zero, y = Dyadic.Zero;
            if (!j.OptionalObject(n, "loose", ["authoredTopLeft"], o => j.Object(o, "authoredTopLeft", ["x", "y"],
                    p => j.Number(p, "x", out x) && j.Number(p, "y", out y)), out var present))
                return false;
            if (present)
            {
                // A loose node cannot also sit in a lane. A loose node in a request with no lanes
                // at all is refused later, in TryRead.
                if (lane is not null)
                    return refusal.Set(ScoreRejection.LooseNodeWithLane, $"node '{raw}' is loose and names lane '{laneText}'");
                authored = new RequestLoose(x, y);
            }
        }

        ReferenceBox? box = null;
        if (boxes)
        {
            // An absent box leaves Box null. A present box with zero width or height is refused
            // below.
            if (!j.OptionalBox(n, "box", out var b)) return false;
            if (b is not null)
            {
                if (b.Width.Sign == 0 || b.Height.Sign == 0)
                    return refusal.Set(ScoreRejection.ZeroExtent, $"node '{raw}' has a box of zero width or height");
                box = new ReferenceBox(b.X, b.Y, b.Width, b.Height);
            }
        }

        var node = new RequestNode(id, kind, lane!, wrap!, text, policy, width, height) { Loose = authored, Icon = icon, Box = box };
        // The node is added only after every check passes, so a refused node never enters the map.
        if (!nodes.TryAdd(id, node))
            return refusal.Set(ScoreRejection.DuplicateId, $"node '{raw}' is declared twice");
        return true;
    }

    /// <summary>Process and Decision always; Terminator under r8; the outline kinds under either kind
    /// reading, and the preset kinds under preset-kinds/2.</summary>
    private static bool KindAdmitted(string kind, DomainProfile profile, string? kindReading) =>
        kind is NodeKinds.Process or NodeKinds.Decision
        || kind == NodeKinds.Terminator && DomainProfiles.AdmitsTerminator(profile)
        || kindReading is not null && OutlineKinds.IsOutlineKind(kind)
        || kindReading is not null && PresetKinds.Admits(kindReading) && PresetKinds.IsPresetKind(kind);

    /// <summary>
    /// Returns true with a null icon when the member is absent. The icon is set only when the whole
    /// object is admitted.
    /// </summary>
    private static bool ReadIcon(JsonFields j, Refusal refusal, Obj n, string node, out NodeIcon? icon)
    {
        NodeIcon? read = null;
        var ok = j.OptionalObject(n, "icon", ["mode", "position", "size", "gapPt", "fontPt"], o =>
        {
            if (!(j.String(o, "mode", out var mode) && j.OptionalString(o, "position", out var position))) return false;
            NodeIconMode m;
            // Mode names are matched exactly; any other value, including a different case, is
            // IconModeUnsupported.
            if (mode == "iconText") m = NodeIconMode.IconText;
            else if (mode == "iconOnly") m = NodeIconMode.IconOnly;
            else return refusal.Set(ScoreRejection.IconModeUnsupported, $"node '{node}' has icon mode '{mode}'");
            // An absent or unknown position maps to None. That is refused for iconText, and for
            // iconOnly any position given at all is refused.
            var p = position switch
            {
                "above" => NodeIconPosition.Above, "right" => NodeIconPosition.Right,
                "below" => NodeIconPosition.Below, "left" => NodeIconPosition.Left, _ => NodeIconPosition.None,
            };
            if (m == NodeIconMode.IconOnly && position is not null)
                return refusal.Set(ScoreRejection.IconPositionWithoutText, $"node '{node}' is iconOnly and has an icon position");
            if (m == NodeIconMode.IconText && p == NodeIconPosition.None)
                return refusal.Set(ScoreRejection.IconPositionUnsupported, $"node '{node}' has icon position '{position ?? "(none)"}'");
            Dyadic? ratio = null, scale = null, fixedPt = null;
            if (!j.Object(o, "size", ["fontRatio", "scale", "fixedPt"], s => j.OptionalNumber(s, "fontRatio", out ratio)
                    && j.OptionalNumber(s, "scale", out scale) && j.OptionalNumber(s, "fixedPt", out fixedPt)))
                return false;
            // Exactly one of the two sizings: {fontRatio, scale} or {fixedPt}.
            if (fixedPt is null ? ratio is null || scale is null : ratio is not null || scale is not null)
                return refusal.Set(ScoreRejection.IconSizeUnsupported, $"node '{node}' has an icon size that is neither {{fontRatio, scale}} nor {{fixedPt}}");
            // Zero counts as not positive, so a fontRatio of 0 is refused as well as a negative
            // one.
            if (new[] { ratio, scale, fixedPt }.Any(v => v is { Sign: <= 0 }))
                return refusal.Set(ScoreRejection.IconSizeNotPositive, $"node '{node}' has an icon size that is not positive");
            // gapPt is required for both modes; fontPt is optional at this point and checked
            // against the mode next.
            if (!(j.Number(o, "gapPt", out var gap) && j.OptionalNumber(o, "fontPt", out var font))) return false;
            if (gap.Sign < 0)
                return refusal.Set(ScoreRejection.NegativeSize, $"node '{node}' has a negative icon gap");
            // fontPt must be present exactly when the mode is iconOnly. iconText with fontPt, or
            // iconOnly without it, is refused.
            if ((m == NodeIconMode.IconOnly) != font.HasValue)
                return refusal.Set(ScoreRejection.IconFontMismatch, $"node '{node}' has an icon fontPt only an iconOnly icon carries");
            // gap was read by the required Number call, so F(gap) is non-null and .Value cannot
            // fail.
            read = new NodeIcon(m, p, F(ratio), F(scale), F(fixedPt), F(gap)!.Value, F(font));
            return true;
        }, out _);
        icon = read;
        return ok;

        // Every number was admitted as binary32, so this is exact.
        static float? F(Dyadic? d) => d is { } v ? (float)Math.ScaleB((double)v.Mantissa, v.Exponent) : null;
    }

    /// <summary>
    /// Shared by lane headers, node texts and edge labels. An absent member gives null text and
    /// true.
    /// </summary>
    private static bool ReadOptionalText(JsonFields j, Obj o, string name, out AdmittedText? text)
    {
        AdmittedText? read = null;
        var ok = j.OptionalObject(o, name, ["text", "font", "style"], t =>
        {
            string family = null!;
            Dyadic size = Dyadic.Zero;
            AdmittedStyle? style = null;
            // Inside the text object, font is required with a required sizePt, while family, the
            // text value and the whole style object are optional.
            if (!(j.OptionalString(t, "text", out var value)
                  && j.Object(t, "font", ["family", "sizePt"], f => j.OptionalString(f, "family", out family!) && j.Number(f, "sizePt", out size))
                  && j.OptionalObject(t, "style", ["bold", "italic", "alignment"], s =>
                  {
                      if (!(j.OptionalBool(s, "bold", out var bold) && j.OptionalBool(s, "italic", out var italic)
                            && j.OptionalString(s, "alignment", out var alignment))) return false;
                      style = new AdmittedStyle(bold, italic, alignment!);
                      return true;
                  }, out _)))
                return false;
            // A zero font size is admitted; only a negative one is refused.
            if (size.Sign < 0) return j.Refusal.Set(ScoreRejection.NegativeSize, $"'{t.Path}' has a negative font size");
            read = new AdmittedText(value!, new AdmittedFont(family, size), style!);
            return true;
        }, out _);
        text = read;
        return ok;
    }

    private static bool ReadEdge(JsonFields j, Refusal refusal, Obj e, Dictionary<NodeId, RequestNode> nodes,
        Dictionary<EdgeId, RequestEdge> edges)
    {
        if (!(j.String(e, "id", out var raw) && Ids.Edge(raw, refusal, out var id)
              && j.String(e, "from", out var fromText) && Ids.Node(fromText, refusal, out var from)
              && j.String(e, "to", out var toText) && Ids.Node(toText, refusal, out var to)
              && j.String(e, "direction", out var direction) && ReadOptionalText(j, e, "label", out var label)
              && j.OptionalString(e, "fromSide", out var fromSide) && j.OptionalString(e, "toSide", out var toSide)))
            return false;
        // The message names the missing end: if from is known it names to; if both are missing it
        // names from. For example, from "A" known and to "Z" unknown reports 'Z'.
        if (!nodes.ContainsKey(from) || !nodes.ContainsKey(to))
            return refusal.Set(ScoreRejection.UnknownNodeId,
                $"edge '{raw}' joins undeclared node '{(nodes.ContainsKey(from) ? toText : fromText)}'");
        // Only the exact string "Forward" is admitted; any other direction is refused.
        if (direction != "Forward")
            return refusal.Set(ScoreRejection.UnsupportedArrowDirection, $"edge '{raw}' has arrow direction '{direction}'");
        if (!edges.TryAdd(id, new RequestEdge(id, from, to, direction, label, fromSide!, toSide!)))
            return refusal.Set(ScoreRejection.DuplicateId, $"edge '{raw}' is declared twice");
        return true;
    }

    /// <summary>
    /// Pins are keyed by node, so a second pin for the same node is a duplicate whatever its kind.
    /// The kind itself is not checked here.
    /// </summary>
    private static bool ReadPin(JsonFields j, Refusal refusal, Obj p, Dictionary<NodeId, RequestNode> nodes,
        Dictionary<NodeId, RequestPin> pins)
    {
        Dyadic x = Dyadic.Zero, y = Dyadic.Zero;
        if (!(j.String(p, "kind", out var kind) && j.String(p, "nodeId", out var raw) && Ids.Node(raw, refusal, out var node)
              && j.Object(p, "centre", ["x", "y"], c => j.Number(c, "x", out x) && j.Number(c, "y", out y))))
            return false;
        if (!nodes.ContainsKey(node))
            return refusal.Set(ScoreRejection.UnknownNodeId, $"a pin names undeclared node '{raw}'");
        if (!pins.TryAdd(node, new RequestPin(node, kind, x, y)))
            return refusal.Set(ScoreRejection.DuplicateId, $"node '{raw}' is pinned twice");
        return true;
    }

    private static bool ReadObstacle(JsonFields j, Refusal refusal, Obj o, bool slideObstacles,
        Dictionary<ObstacleId, RequestObstacle> obstacles)
    {
        // id and bounds are required for every obstacle; the other members are admitted only under
        // slide-obstacles/1.
        if (!(j.String(o, "id", out var raw) && Ids.Obstacle(raw, refusal, out var id) && j.Box(o, "bounds", out var bounds)))
            return false;
        var obstacle = new RequestObstacle(id, bounds);
        if (slideObstacles)
        {
            RequestPlaceholder? placeholder = null;
            if (!(j.OptionalBool(o, "isBackground", out var background) && j.OptionalNumber(o, "clearancePt", out var clearance)
                  && j.OptionalObject(o, "placeholder", ["kind", "hasText"], p =>
                  {
                      bool? hasText = null;
                      if (!(j.String(p, "kind", out var kind) && j.OptionalBool(p, "hasText", out hasText))) return false;
                      // A placeholder needs both an admitted kind and an explicit hasText; either
                      // one missing fails the element.
                      if (!SlideObstacles.IsPlaceholderKind(kind) || hasText is null)
                          return refusal.Set(ScoreRejection.MalformedRequest, $"'{p.Path}' is not a Title, Body or Subtitle placeholder with hasText");
                      placeholder = new RequestPlaceholder(kind, hasText.Value);
                      return true;
                  }, out _)))
                return false;
            if (clearance is { Sign: < 0 })
                return refusal.Set(ScoreRejection.NegativeSize, $"obstacle '{raw}' has a negative clearance");
            // Without slide-obstacles/1, the obstacle keeps only id and bounds.
            obstacle = obstacle with { IsBackground = background, ClearancePt = clearance, Placeholder = placeholder };
        }
        if (!obstacles.TryAdd(id, obstacle))
            return refusal.Set(ScoreRejection.DuplicateId, $"obstacle '{raw}' is declared twice");
        return true;
    }

    private static bool ReadDirection(JsonFields j, Refusal refusal, Obj intent, out FrameMap map)
    {
        map = default;
        if (!j.String(intent, "direction", out var text)) return false;
        // Only the declared names; a number written as text is no direction.
        foreach (var direction in Enum.GetValues<FlowDirection>())
            if (direction.ToString() == text && FrameMap.Create(direction).TryGetValue(out map))
                return true;
        return refusal.Set(ScoreRejection.UnsupportedFlowDirection, $"flow direction '{text}' is not TopDown, BottomUp, LeftRight or RightLeft");
    }

    /// <summary>
    /// Used for both intent.canvas and the root canvas. Absent gives null; slideSize, when present,
    /// needs both width and height.
    /// </summary>
    private static bool ReadCanvas(JsonFields j, Obj o, out AdmittedCanvas? canvas)
    {
        AdmittedCanvas? read = null;
        var ok = j.OptionalObject(o, "canvas", ["slideSize", "innerRect"], c =>
        {
            Dyadic? width = null, height = null;
            if (!(j.OptionalObject(c, "slideSize", ["width", "height"], s =>
                    {
                        if (!(j.Number(s, "width", out var w) && j.Number(s, "height", out var h))) return false;
                        (width, height) = (w, h);
                        return true;
                    }, out _)
                  && j.OptionalBox(c, "innerRect", out var inner)))
                return false;
            // Width and height stay null when slideSize is absent, which later keeps the geometry
            // from being judged stale.
            read = new AdmittedCanvas(width, height, inner!);
            return true;
        }, out _);
        canvas = read;
        return ok;
    }

    /// <summary>
    /// Every option is optional; budget requires units, and seed requires both seed and
    /// explorationOrderVersion.
    /// </summary>
    private static bool ReadOptions(JsonFields j, Obj o, out AdmittedOptions? options)
    {
        long? units = null, seed = null;
        string? order = null, engine = null;
        options = null;
        if (!(j.OptionalString(o, "mode", out var mode) && j.OptionalString(o, "fontSource", out var fontSource)
              && j.OptionalObject(o, "budget", ["units"], b => { var r = j.Integer(b, "units", out var u); units = u; return r; }, out _)
              && j.OptionalObject(o, "seed", ["seed", "explorationOrderVersion"], s =>
              {
                  var r = j.Integer(s, "seed", out var v) && j.String(s, "explorationOrderVersion", out order);
                  seed = v;
                  return r;
              }, out _)
              && j.OptionalObject(o, "engineVersion", ["value"], e => j.String(e, "value", out engine), out _)))
            return false;
        options = new AdmittedOptions(mode!, units, seed, order!, engine!, fontSource);
        return true;
    }

    /// <summary>
    /// Marks currentGeometry as taken so Close does not refuse it. The actual read waits until the
    /// intent's ids are known. A JSON null counts as absent.
    /// </summary>
    private static bool TakeGeometry(Obj references, out JsonElement? geometry)
    {
        // Read after the intent, so its ids can be checked; here it is only declared as taken.
        references.Take("currentGeometry");
        geometry = references.Element.TryGetProperty("currentGeometry", out var g) && g.ValueKind != JsonValueKind.Null
            ? g : null;
        return true;
    }

    /// <summary>
    /// <c>current-geometry/1</c>: an element naming an id the intent does not hold is dropped and named; an id
    /// twice is DuplicateId, a node box of zero width or height ZeroExtent; a slide size other than the
    /// request's makes the reference stale.
    /// </summary>
    private static bool ReadGeometry(JsonFields j, Refusal refusal, JsonElement element,
        Dictionary<NodeId, RequestNode> nodes, Dictionary<LaneId, RequestLane> lanes, Dictionary<EdgeId, RequestEdge> edges,
        AdmittedCanvas? canvas, out ReferenceGeometry? reference)
    {
        reference = null;
        // Only the members of the first CurrentGeometryMembers entry are admitted inside the
        // geometry object.
        var members = Names(RequestSchema.CurrentGeometryMembers[0].Members);
        if (!Obj.Open(j, element, "references.currentGeometry", members, out var g)) return false;
        var dropped = new List<string>();
        // Keys combine kind and id, so node 'A' and lane 'A' do not collide, but node 'A' twice
        // does.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var refNodes = new List<ReferenceNode>();
        var refLanes = new List<ReferenceLane>();
        var refRoutes = new List<ReferenceRoute>();
        var refLabels = new List<ReferenceLabel>();
        (Dyadic X, Dyadic Y)? slide = null;

        // true on first sight; otherwise the refusal's result, which fails the element.
        bool Once(string what, string id) =>
            seen.Add(what + " " + id) || refusal.Set(ScoreRejection.DuplicateId, $"the current geometry holds {what} '{id}' twice");
        // A reference element for an id the intent does not hold is not an error: it is recorded
        // as "kind 'id'", in the order met, and skipped.
        bool Held(bool held, string what, string id)
        {
            if (!held) dropped.Add($"{what} '{id}'");
            return held;
        }

        var ok = j.OptionalArray(g, "nodes", ["nodeId", "box", "fontPt", "lineCount"], n =>
            {
                if (!(j.String(n, "nodeId", out var raw) && Ids.Node(raw, refusal, out var id) && j.Box(n, "box", out var box)
                      && j.OptionalNumber(n, "fontPt", out var font) && j.OptionalInteger(n, "lineCount", out var lines)
                      && Once("node", raw)))
                    return false;
                // Zero extent is refused before Held, so even a node that would be dropped fails
                // the request.
                if (box.Width.Sign == 0 || box.Height.Sign == 0)
                    return refusal.Set(ScoreRejection.ZeroExtent, $"the current geometry's node '{raw}' has a box of zero width or height");
                if (Held(nodes.ContainsKey(id), "node", raw)) refNodes.Add(new ReferenceNode(id, Ref(box), font, lines));
                return true;
            }, out _)
            && j.OptionalArray(g, "lanes", ["laneId", "bounds", "headerBand", "headerFontPt"], l =>
            {
                if (!(j.String(l, "laneId", out var raw) && Ids.Lane(raw, refusal, out var id) && j.Box(l, "bounds", out var bounds)
                      && j.OptionalBox(l, "headerBand", out var band) && j.OptionalNumber(l, "headerFontPt", out var font)
                      && Once("lane", raw)))
                    return false;
                if (Held(lanes.ContainsKey(id), "lane", raw))
                    refLanes.Add(new ReferenceLane(id, Ref(bounds), band is null ? null : Ref(band), font));
                return true;
            }, out _)
            && j.OptionalArray(g, "routes", ["edgeId", "from", "to", "points"], r =>
            {
                if (!(j.String(r, "edgeId", out var raw) && Ids.Edge(raw, refusal, out var id)
                      && End(r, "from", out var from) && End(r, "to", out var to) && Once("route", raw)))
                    return false;
                var points = new List<(Dyadic X, Dyadic Y)>();
                if (!j.Array(r, "points", ["x", "y"], p =>
                    {
                        if (!(j.Number(p, "x", out var x) && j.Number(p, "y", out var y))) return false;
                        points.Add((x, y));
                        return true;
                    }))
                    return false;
                // A route is kept only when its edge and both end nodes are declared. Its ends are
                // not compared with the edge's own from and to.
                if (Held(edges.ContainsKey(id) && nodes.ContainsKey(from!.Node) && nodes.ContainsKey(to!.Node), "route", raw))
                    refRoutes.Add(new ReferenceRoute(id, from!, to!, [.. points]));
                return true;
            }, out _)
            && j.OptionalArray(g, "labels", ["edgeId", "box", "fontPt"], l =>
            {
                if (!(j.String(l, "edgeId", out var raw) && Ids.Edge(raw, refusal, out var id) && j.Box(l, "box", out var box)
                      && j.OptionalNumber(l, "fontPt", out var font) && Once("label", raw)))
                    return false;
                if (Held(edges.ContainsKey(id), "label", raw)) refLabels.Add(new ReferenceLabel(id, Ref(box), font));
                return true;
            }, out _)
            && j.OptionalObject(g, "slideSize", ["width", "height"], s =>
            {
                if (!(j.Number(s, "width", out var w) && j.Number(s, "height", out var h))) return false;
                slide = (w, h);
                return true;
            }, out _)
            && g.Close();
        if (!ok) return false;

        // Stale only when both sizes are known and differ exactly. For example, reference 960×540
        // against canvas 720×540 is stale; with no canvas slide size it is never stale.
        var stale = slide is { } size && canvas?.SlideWidth is { } width && canvas.SlideHeight is { } height
            && (size.X != width || size.Y != height);
        // The raw JSON text is kept alongside the parsed parts.
        reference = new ReferenceGeometry([.. refNodes], [.. refLanes], [.. refRoutes], [.. refLabels], slide, stale, [.. dropped])
        {
            Text = element.GetRawText(),
        };
        return true;

        // Reads one route end; both nodeId and side are required.
        bool End(Obj r, string name, out ReferenceEnd? end)
        {
            ReferenceEnd? read = null;
            var ok = j.Object(r, name, ["nodeId", "side"], e =>
            {
                if (!(j.String(e, "nodeId", out var raw) && Ids.Node(raw, refusal, out var node) && j.String(e, "side", out var side)))
                    return false;
                read = new ReferenceEnd(node, side);
                return true;
            });
            end = read;
            return ok;
        }

        // Copies a slide box into a reference box with the same position and size.
        static ReferenceBox Ref(SlideBox b) => new(b.X, b.Y, b.Width, b.Height);
    }
}
