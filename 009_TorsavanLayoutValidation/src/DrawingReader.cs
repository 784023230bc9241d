/*
 * Turns a drawing's JSON text into FinalDrawing records and rejects, with MalformedDrawing, any
 * shape outside a fixed vocabulary. Read parses with a depth cap and walks the whole tree for
 * repeated property names. It then checks the root's names against one of eight allowed lists,
 * chosen from the capability and the ordering flag. Only after that does it read the four required
 * arrays and each optional block the capability admits, folding each block into the drawing
 * through a record copy. All reads go through shared helpers (Members for allowed names,
 * Get/Str/Num/Int for typed fields, Array/Items for lists), which charge the ValidationMeter and
 * name the failing location in their messages. ReadLicences runs the same parse and duplicate scan
 * over a bare licence array.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Torsavan.Layout.Validation;

/// <summary>
///     Reads the drawing JSON document: a member table, nothing else. Any other shape — a merge, an unresolved
///     node, a missing member, a non-numeric figure — is a rejection, never an assumption. Its only
///     interpretation is reassembling the UTF-16 text a JSON string spells.
/// </summary>
internal static class DrawingReader
{
    /// <summary>
    /// The root member names Read looks up; the same spellings also appear literally inside the
    /// vocabulary arrays below, so renaming one means changing both places or Members will reject a
    /// name the reader expects.
    /// </summary>
    private const string TreesMember = "mergeTrees";

    private const string LicencesMember = "bendLicences";

    private const string FoldMember = "fold";

    private const string PairsMember = "pairChoices";

    private const string RolesMember = "decisionRoles";

    private const string PlacementMember = "placement";

    private const string PartitionsMember = "incomingPartitions";

    private const string LanedFoldMember = "lanedFold";

    private const string LaneColumnsMember = "laneColumns";

    /// <summary>
    /// Passed to JsonDocument.Parse: text nested deeper than 16 levels fails parsing with a
    /// JsonException, which both entry points turn into a MalformedDrawing, so no later step ever
    /// sees deeper nesting.
    /// </summary>
    private const int MaxDepth = 16;

    private const string MultiwayPartitionsMember = "multiwayPartitions";

    /// <summary>
    /// Compared ordinally and case-sensitively; only trees of exactly this kind may carry the
    /// structural members, and only they take part in the per-tree and cross-tree id checks.
    /// </summary>
    private const string MultiwaySplitKind = "MultiwaySplit";

    private const string RegionPlacementMember = "regionPlacement";

    private const string AroundMember = "aroundRoutes";

    private const string FreeMember = "freePlacement";

    private const string OrderingMember = "brokenOrdering";

    /// <summary>
    /// The narrowest root vocabulary, chosen when the capability admits neither trees nor licences;
    /// such a drawing holds just the four arrays Read always requires.
    /// </summary>
    private static readonly string[] RootMembers = ["nodes", "lanes", "routes", "labels"];

    // the merge-tree vocabulary: an admitted capability's drawing carries the level tree bit, and only then
    private static readonly string[] RootMembersWithTrees = ["nodes", "lanes", "routes", "labels", "mergeTrees"];

    // the bend-licence vocabulary: an admitted capability carries the several-ended reading's members
    private static readonly string[] RootMembersWithLicences =
    [
        "nodes", "lanes", "routes", "labels", "mergeTrees",
        "bendLicences", "fold", "pairChoices", "decisionRoles",
        "placement",
        "incomingPartitions",
        "lanedFold",
        "laneColumns",
        "aroundRoutes", "freePlacement",
    ];

    // the licence vocabulary, deliberately wider than the bend vocabulary: the laned licences carry the
    // occupying bounds, per-corridor gaps, lane sets, and extent a bent licence cannot hold — spelling
    // those on a bent member is a rejected drawing, not an ignored one
    private static readonly string[] LicenceMembers =
    [
        "licenceId", "kind", "ruleVersion", "placeModel", "sizeConvention", "sizeIdentity", "snapshot",
        "wrapPolicy", "foldFamily", "linkSpacing", "stageDomain", "gapRule", "bands",
        "decision", "branches", "bent", "path", "forcingEdge", "targets", "lanes", "extent",
        "available", "need", "gaps", "bounds",
    ];

    // the structural-fork vocabulary: a multiway capability spells the tree bit and the group partition
    private static readonly string[] RootMembersStructural =
    [
        "nodes", "lanes", "routes", "labels", "mergeTrees",
        "bendLicences", "fold", "pairChoices", "decisionRoles",
        "placement",
        "incomingPartitions",
        "lanedFold",
        "laneColumns",
        MultiwayPartitionsMember,
        RegionPlacementMember,
        AroundMember, FreeMember,
    ];

    /// <summary>
    /// Tree names for a capability that admits trees but is not structural; topology, lastResort,
    /// trackFamily and splitPoints are absent here, so on such a drawing Members rejects them as
    /// unknown members before any kind check runs.
    /// </summary>
    private static readonly string[] TreeMembers =
    [
        "treeId", "kind", "nodeId", "place", "members", "junctions", "segments",

        // which arrowheads the route write carries at this tree's route heads, the whole-end card in
        // 0..2; written only when no head is carried, so its absence reads as the two-card end
        "arrowheads",

        // the bundling record (checks spec §2.8a): a family tie, a shared label box and its owners, the
        // catalogued target identities of a fork, and its construction note — one object, written only
        // when the reference's segments share at least two owners
        "bundle", "family", "sharedLabel", "targets", "construction",

        "sharedSide",
    ];

    // the structural-fork tree member names, added to the shape-general ones (§2.9)
    private static readonly string[] TreeMembersStructural =
    [
        "treeId", "kind", "nodeId", "place", "members", "junctions", "segments",
        "arrowheads", "bundle", "family", "sharedLabel", "targets", "construction",
        "topology", "lastResort", "trackFamily", "splitPoints",

        // the shared-connector twin piece of a two-end fork (checks spec 2.9a): the end nearest the
        // partner sibling's free port runs on the rotation's shared side; written only when spelled
        "sharedSide",
    ];

    // ordering-bearing drawings (checks spec §1.7): the broken-before-use ledger rides alongside the
    // three member lists, each carrying its one allowed extra name
    private static readonly string[] RootMembersOrdering =
    [
        "nodes", "lanes", "routes", "labels", OrderingMember,
    ];

    /// <summary>
    /// Each ordering list is its base list plus brokenOrdering; RootNames maps a base list to its
    /// variant by array reference, so a new base list needs its own variant and a matching case
    /// there, or it falls back to RootMembersOrdering.
    /// </summary>
    private static readonly string[] RootMembersWithTreesOrdering =
    [
        "nodes", "lanes", "routes", "labels", "mergeTrees", OrderingMember,
    ];

    private static readonly string[] RootMembersWithLicencesOrdering =
    [
        "nodes", "lanes", "routes", "labels", "mergeTrees",
        "bendLicences", "fold", "pairChoices", "decisionRoles",
        "placement", "incomingPartitions", "lanedFold", "laneColumns",
        "aroundRoutes", "freePlacement",
        OrderingMember,
    ];

    private static readonly string[] RootMembersStructuralOrdering =
    [
        "nodes", "lanes", "routes", "labels", "mergeTrees",
        "bendLicences", "fold", "pairChoices", "decisionRoles",
        "placement", "incomingPartitions", "lanedFold", "laneColumns",
        MultiwayPartitionsMember, RegionPlacementMember,
        AroundMember, FreeMember,
        OrderingMember,
    ];

    /// <summary>
    /// The steps run in a fixed order: size report, parse, duplicate scan, root kind, root
    /// vocabulary, then the reads. Every later read can therefore assume each name is spelled once
    /// and is one the capability admits. The ordering flag both widens the allowed names and
    /// enables reading brokenOrdering.
    /// </summary>
    public static FinalDrawing Read(string json, ValidationMeter meter,
        ValidationCapability capability, bool ordering = false)
    {
        // The text's length in UTF-16 units is handed to the meter under this label before any
        // parsing work is done.
        InputSized.External(meter, json.Length, "DrawingReader.document");
        JsonDocument document;
        try
        {
            // Every parse failure, including nesting beyond MaxDepth, surfaces as JsonException
            // and is rewrapped below, so callers only ever see MalformedDrawing from this step.
            document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = MaxDepth });
        }
        catch (JsonException exception)
        {
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "the drawing is not well-formed JSON: " + exception.Message);
        }
        catch (ArgumentException exception)
        {
            // The string text is transcoded before parsing; a failure there arrives as
            // ArgumentException rather than JsonException, so it gets its own message under the
            // same rule.
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "the drawing text is not valid UTF-16: " + exception.Message);
        }
        // Disposing the document invalidates every JsonElement taken from it, so whatever is
        // returned must be built from values read inside this block, never from an element kept
        // past it.
        using (document)
        {
            JsonElement root = document.RootElement;
            // The scan runs before the kind check and before any lookup, so a repeated name
            // anywhere in the document is reported as DuplicateProperty, and TryGetProperty below
            // never has to choose between two spellings.
            RejectDuplicates(root, meter);
            if (root.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing, "the drawing is not a JSON object");
            // Trees are admitted for LinkCompactLanes3 and for any capability Fourth accepts;
            // licences and their companion blocks are admitted only for the latter.
            bool treesAllowed = capability == ValidationCapability.LinkCompactLanes3
                || ValidationCapabilities.Fourth(capability);
            bool licencesAllowed = ValidationCapabilities.Fourth(capability);
            // Structural is tested first, then licences, then trees, so the widest admitted list
            // wins. Any other root name fails here, and a name containing "merge" in any case,
            // such as "mergeTrees" on a base-vocabulary drawing, fails as UnsupportedMerge
            // instead.
            Members(root, "drawing", RootNames(
                ValidationCapabilities.Structural(capability) ? RootMembersStructural
                : licencesAllowed ? RootMembersWithLicences
                : treesAllowed ? RootMembersWithTrees
                : RootMembers, ordering), meter);

            // The four arrays are required under every capability: each must be present, must be
            // an array and may hold only objects. An empty array such as "labels": [] is accepted
            // and yields an empty list.
            ImmutableArray<DrawnNode> nodes = Array(root, "nodes", meter,
                element => ReadNode(element, meter));
            ImmutableArray<DrawnLane> lanes = Array(root, "lanes", meter,
                element => ReadLane(element, meter));
            ImmutableArray<DrawnRoute> routes = Array(root, "routes", meter,
                element => ReadRoute(element, meter));
            ImmutableArray<DrawnLabel> labels = Array(root, "labels", meter,
                element => ReadLabel(element, meter));
            // The required arrays fix the record; each optional block below replaces one property
            // on a fresh copy through a with expression, and an absent block leaves that property
            // as the constructor set it.
            var drawing = new FinalDrawing(nodes, lanes, routes, labels);
            // An empty mergeTrees array is rejected, because the member is written only with
            // entries; a present value that is not an array skips this check and is rejected by
            // Array as "has no 'mergeTrees' array".
            if (treesAllowed && root.TryGetProperty(TreesMember, out JsonElement treesValue))
            {
                if (treesValue.ValueKind == JsonValueKind.Array && treesValue.GetArrayLength() == 0)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'mergeTrees' is empty; it is written only when it has entries");
                // The structural flag is passed through so each tree is checked against the
                // matching name list and, when structural, gets the MultiwaySplit-only reads.
                drawing = drawing with
                {
                    Trees = Array(root, TreesMember, meter,
                        element => ReadTree(element, meter,
                            ValidationCapabilities.Structural(capability))),
                };
                // each MultiwaySplit tree id is spelled once: a drawing giving one id to two such trees
                // would let a read tie-break silently, so a repeat is a rejection, never an extra read
                if (ValidationCapabilities.Structural(capability))
                    RejectRepeatedMultiwayTrees(drawing.Trees, meter);
            }

            // Same pattern as the trees: an empty array is rejected by name, a non-array is
            // rejected by Array, and each entry must be an object before ReadLicence sees it.
            if (licencesAllowed && root.TryGetProperty(LicencesMember, out JsonElement licencesValue))
            {
                if (licencesValue.ValueKind == JsonValueKind.Array && licencesValue.GetArrayLength() == 0)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'bendLicences' is empty; it is written only when it has entries");
                drawing = drawing with
                {
                    Licences = Array(root, LicencesMember, meter,
                        element => ReadLicence(element, meter)),
                };
            }

            // Single-object blocks such as fold are type-checked here, because ReadFold goes
            // straight to Members and would not otherwise give a clear message for an array or a
            // scalar.
            if (licencesAllowed && root.TryGetProperty(FoldMember, out JsonElement foldValue))
            {
                if (foldValue.ValueKind != JsonValueKind.Object)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's fold is not an object");
                drawing = drawing with { Fold = ReadFold(foldValue, meter) };
            }

            // pairChoices and decisionRoles follow the array pattern: empty is refused, and each
            // entry is handed to its reader only after Array confirms it is an object.
            if (licencesAllowed && root.TryGetProperty(PairsMember, out JsonElement pairsValue))
            {
                if (pairsValue.ValueKind == JsonValueKind.Array && pairsValue.GetArrayLength() == 0)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'pairChoices' is empty; it is written only when it has entries");
                drawing = drawing with
                {
                    PairChoices = Array(root, PairsMember, meter,
                        element => ReadPair(element, meter)),
                };
            }

            if (licencesAllowed && root.TryGetProperty(RolesMember, out JsonElement rolesValue))
            {
                if (rolesValue.ValueKind == JsonValueKind.Array && rolesValue.GetArrayLength() == 0)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'decisionRoles' is empty; it is written only when it has entries");
                drawing = drawing with
                {
                    RoleChoices = Array(root, RolesMember, meter,
                        element => ReadRole(element, meter)),
                };
            }

            // placement must be an object; ReadPlacement then requires all four of its members.
            if (licencesAllowed && root.TryGetProperty(PlacementMember, out JsonElement placementValue))
            {
                if (placementValue.ValueKind != JsonValueKind.Object)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's placement is not an object");
                drawing = drawing with { Placement = ReadPlacement(placementValue, meter) };
            }

            // incomingPartitions is read through Array, so its entries reach ReadPartition already
            // known to be objects, although ReadPartition checks again.
            if (licencesAllowed && root.TryGetProperty(PartitionsMember, out JsonElement partitionsValue))
            {
                if (partitionsValue.ValueKind == JsonValueKind.Array
                    && partitionsValue.GetArrayLength() == 0)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'incomingPartitions' is empty; it is written only when it has entries");
                drawing = drawing with
                {
                    IncomingPartitions = Array(root, PartitionsMember, meter,
                        element => ReadPartition(element, meter)),
                };
            }

            // lanedFold and laneColumns are single objects, each type-checked here before its
            // reader checks the names inside.
            if (licencesAllowed && root.TryGetProperty(LanedFoldMember, out JsonElement lanedFoldValue))
            {
                if (lanedFoldValue.ValueKind != JsonValueKind.Object)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's lanedFold is not an object");
                drawing = drawing with { LanedFold = ReadLanedFold(lanedFoldValue, meter) };
            }

            if (licencesAllowed && root.TryGetProperty(LaneColumnsMember, out JsonElement laneColumnsValue))
            {
                if (laneColumnsValue.ValueKind != JsonValueKind.Object)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's laneColumns is not an object");
                drawing = drawing with { LaneColumns = ReadLaneColumns(laneColumnsValue, meter) };
            }

            // Multiway partitions and region placement are guarded by Structural rather than by
            // the licence flag, matching the only vocabulary that lists their names.
            if (ValidationCapabilities.Structural(capability)
                && root.TryGetProperty(MultiwayPartitionsMember, out JsonElement multiwayPartitionsValue))
            {
                if (multiwayPartitionsValue.ValueKind == JsonValueKind.Array
                    && multiwayPartitionsValue.GetArrayLength() == 0)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'multiwayPartitions' is empty; it is written only when it has entries");
                drawing = drawing with
                {
                    MultiwayPartitions = Array(root, MultiwayPartitionsMember, meter,
                        element => ReadMultiwayPartition(element, meter)),
                };
            }

            if (ValidationCapabilities.Structural(capability)
                && root.TryGetProperty(RegionPlacementMember, out JsonElement regionPlacementValue))
            {
                if (regionPlacementValue.ValueKind != JsonValueKind.Object)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'regionPlacement' is not an object");
                drawing = drawing with
                {
                    RegionPlacement = ReadRegionPlacement(regionPlacementValue, meter),
                };
            }

            // aroundRoutes is a flat list of route ids read through Ids, so each entry must be a
            // JSON string; an object entry fails as "has an entry that is not an id".
            if (licencesAllowed && root.TryGetProperty(AroundMember, out JsonElement aroundValue))
            {
                if (aroundValue.ValueKind == JsonValueKind.Array && aroundValue.GetArrayLength() == 0)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'aroundRoutes' is empty; it is written only when it has entries");
                drawing = drawing with { AroundRoutes = Ids(root, AroundMember, "drawing", meter) };
            }

            // freePlacement must be an object holding exactly rule and runs.
            if (licencesAllowed && root.TryGetProperty(FreeMember, out JsonElement freeValue))
            {
                if (freeValue.ValueKind != JsonValueKind.Object)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing's 'freePlacement' is not an object");
                drawing = drawing with { FreePlacement = ReadFreePlacement(freeValue, meter) };
            }

            // Read only when the flag is set and the member is present; with the flag set but the
            // member absent, BrokenOrdering stays unset, and without the flag the name was already
            // rejected by Members. ReadOrderingRecord gets the root and looks the member up
            // itself.
            if (ordering && root.TryGetProperty(OrderingMember, out JsonElement brokenValue))
                drawing = drawing with { BrokenOrdering = ReadOrderingRecord(root, meter) };
            return drawing;
        }
    }

    /// <summary>
    /// All four members are required. targetId is read first so every later message can name the
    /// partition, which is why family is read last. In arrivals and groups, label and treeId must
    /// be present but may be null: {"label": null} reads as null, a missing label fails as "has no
    /// 'label'", and a number fails as not a string.
    /// </summary>
    private static DrawnIncomingPartition ReadPartition(JsonElement element, ValidationMeter meter)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "an incoming partition is not an object");
        Members(element, "incoming partition",
            ["family", "targetId", "arrivals", "groups"], meter);
        string targetId = Str(element, "targetId", "incoming partition", meter);
        // Built once and captured by both lambdas, so arrival and group messages carry the
        // partition's target id, for example "incoming partition n7 arrival e2".
        string where = "incoming partition " + targetId;
        ImmutableArray<DrawnIncomingArrival> arrivals = Array(element, "arrivals", meter, e =>
        {
            if (e.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    where + " has an arrival that is not an object");
            Members(e, where + " arrival", ["edgeId", "nodeId", "site", "label"], meter);
            string edgeId = Str(e, "edgeId", where + " arrival", meter);
            // Get is used first only to test for null; Str then rereads the same member and
            // rejects any non-null value that is not a string.
            JsonElement label = Get(e, "label", where + " arrival " + edgeId);
            return new DrawnIncomingArrival(edgeId,
                Str(e, "nodeId", where + " arrival " + edgeId, meter),
                Str(e, "site", where + " arrival " + edgeId, meter),
                label.ValueKind == JsonValueKind.Null
                    ? null : Str(e, "label", where + " arrival " + edgeId, meter));
        });
        ImmutableArray<DrawnIncomingGroup> groups = Array(element, "groups", meter, g =>
        {
            if (g.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    where + " has a group that is not an object");
            Members(g, where + " group",
                ["site", "construction", "members", "treeId"], meter);
            // treeId follows the same present-but-nullable rule as an arrival's label; a group
            // with no treeId at all is rejected, not read as null.
            JsonElement tree = Get(g, "treeId", where + " group");
            return new DrawnIncomingGroup(
                Str(g, "site", where + " group", meter),
                Str(g, "construction", where + " group", meter),
                Ids(g, "members", where + " group", meter),
                tree.ValueKind == JsonValueKind.Null
                    ? null : Str(g, "treeId", where + " group", meter));
        });
        return new DrawnIncomingPartition(
            Str(element, "family", where, meter), targetId, arrivals, groups);
    }

    /// <summary>
    /// The caller has already confirmed the element is an object. All four members are required;
    /// sub-columns and sink rows must be objects with integer positions, and sinkArrivals must be a
    /// list of string ids.
    /// </summary>
    private static DrawnPlacement ReadPlacement(JsonElement element, ValidationMeter meter)
    {
        Members(element, PlacementMember,
            ["rule", "subColumns", "sinkRows", "sinkArrivals"], meter);
        ImmutableArray<DrawnSubColumn> subColumns = Array(element, "subColumns", meter, e =>
        {
            if (e.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "a sub-column is not an object");
            Members(e, "sub-column",
                ["lane", "creator", "position", "members"], meter);
            return new DrawnSubColumn(
                Str(e, "lane", "sub-column", meter),
                Str(e, "creator", "sub-column", meter),
                Int(e, "position", "sub-column", meter),
                Ids(e, "members", "sub-column", meter));
        });
        // choice and row go through Int, so a fractional value such as 1.5, or one outside the
        // 64-bit range, rejects the sink row.
        ImmutableArray<DrawnSinkRow> sinkRows = Array(element, "sinkRows", meter, e =>
        {
            if (e.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "a sink row is not an object");
            Members(e, "sink row", ["sink", "choice", "row"], meter);
            return new DrawnSinkRow(
                Str(e, "sink", "sink row", meter),
                Int(e, "choice", "sink row", meter),
                Int(e, "row", "sink row", meter));
        });
        return new DrawnPlacement(Str(element, "rule", PlacementMember, meter),
            subColumns, sinkRows,
            Ids(element, "sinkArrivals", PlacementMember, meter));
    }

    /// <summary>
    /// rule, decision and sideways are always required. incoming and branches are an all-or-nothing
    /// pair, and Complete is set only when both are read.
    /// </summary>
    private static DrawnRoleChoice ReadRole(JsonElement element, ValidationMeter meter)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "a role choice is not an object");
        Members(element, "role choice",
            ["rule", "decision", "sideways", "incoming", "branches"], meter);
        var drawn = new DrawnRoleChoice(
            Str(element, "rule", "role choice", meter),
            Str(element, "decision", "role choice", meter),
            Ids(element, "sideways", "role choice", meter));
        // Only presence is tested here; the member values are type-checked later by Ports.
        bool hasIncoming = element.TryGetProperty("incoming", out _);
        bool hasBranches = element.TryGetProperty("branches", out _);
        // Example: a choice spelling only "incoming" is rejected; one spelling neither is returned
        // as the base choice with Complete left unset.
        if (hasIncoming != hasBranches)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "a role choice declares one of 'incoming' and 'branches' without the other");
        return hasBranches
            ? drawn with
            {
                // one element shape for both, so both lists ride one helper
                Incoming = Ports(element, "incoming", meter),
                Branches = Ports(element, "branches", meter),
                Complete = true,
            }
            : drawn;
    }

    /// <summary>
    /// Array rejects a missing or non-array member and any non-object port before this lambda runs,
    /// so each port only needs its two string members; Array's message in that case says the
    /// drawing lacks the member even though the lookup is on the role choice.
    /// </summary>
    private static ImmutableArray<DrawnPort> Ports(JsonElement element, string name,
        ValidationMeter meter) =>
        Array(element, name, meter, port =>
        {
            Members(port, "role port", ["edge", "side"], meter);
            return new DrawnPort(Str(port, "edge", "role port", meter),
                Str(port, "side", "role port", meter));
        });

    /// <summary>
    /// Both lists are read in full before the count check, so a non-string entry fails as such
    /// before the length rule applies.
    /// </summary>
    private static DrawnPairChoice ReadPair(JsonElement element, ValidationMeter meter)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "a pair choice is not an object");
        Members(element, "pair choice", ["rule", "decisions", "sides"], meter);
        ImmutableArray<string> decisions = Ids(element, "decisions", "pair choice", meter);
        ImmutableArray<string> sides = Ids(element, "sides", "pair choice", meter);
        // Example: three decisions or one side fails; exactly two of each are unpacked into the
        // first and second slots, in list order.
        if (decisions.Length != 2 || sides.Length != 2)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "a pair choice names other than two decisions and two sides");
        return new DrawnPairChoice(Str(element, "rule", "pair choice", meter),
            decisions[0], decisions[1], sides[0], sides[1]);
    }

    /// <summary>
    ///     Reads a document that is only the licences array — the licences conformance case's
    ///     inputLicencesJson (checks spec §6.2.7).
    /// </summary>
    public static ImmutableArray<DrawnLicence> ReadLicences(string json, ValidationMeter meter)
    {
        // Same size report and depth-capped parse as Read, under a separate meter label, for a
        // document whose root is the licence list itself.
        InputSized.External(meter, json.Length, "DrawingReader.licences");
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = MaxDepth });
        }
        catch (JsonException exception)
        {
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "the licences are not well-formed JSON: " + exception.Message);
        }
        using (document)
        {
            JsonElement root = document.RootElement;
            // As in Read, duplicates anywhere are rejected before the root's kind is checked.
            RejectDuplicates(root, meter);
            // No root vocabulary applies here: the root is an array, and each licence object is
            // checked by ReadLicence's own name list.
            if (root.ValueKind != JsonValueKind.Array)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "the licences are not a JSON array");
            // The builder's reservation is sized from the array's stored length and charged under
            // its own label.
            ImmutableArray<DrawnLicence>.Builder builder =
                InputSized.Builder<DrawnLicence>(meter, root.GetArrayLength(), "DrawingReader.licenceList");
            foreach (JsonElement element in root.EnumerateArray())
            {
                // One meter read per licence, taken before the element's kind is checked, so
                // rejected entries are counted too.
                meter.Read();
                if (element.ValueKind != JsonValueKind.Object)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "a licence is not an object");
                InputSized.Append(builder, ReadLicence(element, meter));
            }
            return InputSized.Freeze(builder);
        }
    }

    /// <summary>
    ///     A duplicate property name in any object is a rejection (checks spec §2.11): the data model's Map D
    ///     holds one value per name, and a read that let the last spelling win would silently decode a
    ///     document the producer never writes.
    /// </summary>
    private static void RejectDuplicates(JsonElement root, ValidationMeter meter)
    {
        // explicit lists, not recursion: the document's depth is JsonDocumentOptions.MaxDepth-bounded, but
        // the execution stack is not resizable, so the rule never spends it per level
        var stack = new GrowthList<(JsonElement Element, string Where)>(meter, "DrawingReader.duplicates.stack");
        // pending holds the current element's object and array children in document order; it is
        // reused for every element and cleared only after its size is charged.
        var pending = new GrowthList<(JsonElement Element, string Where)>(meter, "DrawingReader.duplicates.pending");
        // The root is labelled "$" and each child extends the path, so a message can read
        // "$.nodes[0].box: duplicate property 'x'".
        stack.Add((root, "$"));
        while (stack.Count > 0)
        {
            (JsonElement element, string where) = stack.Last;
            stack.RemoveLast();
            // Each visit costs one unit for the element plus one for each entry left over from the
            // previous visit, charged before those entries are discarded.
            meter.Charge(1 + pending.Count);
            pending.Clear();
            // Only objects can hold a repeated name; arrays are visited only to reach the objects
            // inside them, and scalars end the walk.
            if (element.ValueKind == JsonValueKind.Object)
            {
                // a per-object set, not a drawing-wide total allowance: a wide drawing's many small
                // objects must not accumulate toward one allowance (checks spec §2.9)
                // pre-size from the object's property count, so the page-at-a-time growth matches the
                // sets this replaced rather than paying for the object's whole nominal reservation
                int members = 0;
                // A first pass just counts the properties so the set below is sized to this
                // object; the names themselves are read in the second pass.
                foreach (JsonProperty ignored in element.EnumerateObject())
                {
                    _ = ignored;
                    meter.Charge(1);
                    members++;
                }
                // One set per object: the same name in two sibling objects, as in
                // [{"a":1},{"a":1}], is accepted, while {"a":1,"a":2} is rejected.
                var seen = InputSized.Set(meter, members, "DrawingReader.duplicates");
                // This reader yields names in document order, and each NextName call below
                // advances it by one, keeping it in step with the EnumerateObject loop so the name
                // and child.Value belong to the same property.
                Utf8JsonReader names = JsonCodeUnits.Names(element);
                foreach (JsonProperty child in element.EnumerateObject())
                {
                    meter.Poll();
                    string name = JsonCodeUnits.NextName(ref names, meter);
                    // Add returns false when the name was already seen in this object; comparison
                    // is on the reassembled text, so two spellings of one name using different
                    // escapes count as a repeat.
                    if (!InputSized.Add(seen, name))
                        throw new MalformedDrawing(ValidationRule.DuplicateProperty,
                            where + ": duplicate property '" + JsonCodeUnits.Shown(name, meter) + "'");
                    // Only objects and arrays are queued with their path; a scalar value has no
                    // names to check.
                    if (child.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                        pending.Add((child.Value, where + "." + JsonCodeUnits.Shown(name, meter)));
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                // The index feeds the path label, giving entries such as "$.routes[3]".
                int index = 0;
                foreach (JsonElement child in element.EnumerateArray())
                {
                    meter.Charge(1);
                    if (child.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                        pending.Add((child, where + "[" + index + "]"));
                    index++;
                }
            }

            // a stack, so the pushes land in reverse to be examined in document order
            for (int index = pending.Count - 1; index >= 0; index--)
                stack.Add(pending[index]);
        }
    }

    /// <summary>
    /// Checks names only: presence and types are left to the later reads, and repeats were already
    /// rejected by the duplicate scan. Required members are therefore enforced by Get when they are
    /// read, not here.
    /// </summary>
    private static void Members(JsonElement o, string where, string[] allowed, ValidationMeter meter)
    {
        // every name's reassembled value is read here, so the scan seeks single units (checks spec §2.9)
        Utf8JsonReader names = JsonCodeUnits.Names(o);
        foreach (JsonProperty property in o.EnumerateObject())
        {
            string name = JsonCodeUnits.NextName(ref names, meter);
            if (!Allowed(allowed, name))
            {
                // The merge test is a case-insensitive substring match on the rejected name, at
                // any nesting level, so "mergeTrees" on a drawing whose vocabulary lacks it, or an
                // unknown "nodeMerge" member on a node, reports UnsupportedMerge rather than an
                // unknown member.
                if (name.Contains("merge", StringComparison.OrdinalIgnoreCase))
                    throw new MalformedDrawing(ValidationRule.UnsupportedMerge,
                        where + " member '" + JsonCodeUnits.Shown(name, meter)
                        + "': the first domain has no merges");
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    where + " has the unknown member '" + JsonCodeUnits.Shown(name, meter) + "'");
            }
        }
    }

    /// <summary>
    /// A linear ordinal scan, case-sensitive, so "NodeId" does not match "nodeId". The lists hold
    /// at most a few dozen names.
    /// </summary>
    private static bool Allowed(string[] allowed, string name)
    {
        foreach (string candidate in allowed)
            if (string.Equals(candidate, name, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Reads a member that must be an array of objects, on the root or on any nested object that
    /// the callers pass as root.
    /// </summary>
    private static ImmutableArray<T> Array<T>(JsonElement root, string name,
        ValidationMeter meter, Func<JsonElement, T> read)
    {
        // A missing member and a non-array value produce the same message.
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "the drawing has no '" + name + "' array");
        // the member list's stored size bounds the reservation (checks spec §2.10)
        ImmutableArray<T>.Builder builder =
            InputSized.Builder<T>(meter, value.GetArrayLength(), "DrawingReader." + name);
        foreach (JsonElement element in value.EnumerateArray())
        {
            // One meter read per entry, before the entry is checked or handed to read.
            meter.Read();
            if (element.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "an entry of '" + name + "' is not an object");
            InputSized.Append(builder, read(element));
        }
        return InputSized.Freeze(builder);
    }

    /// <summary>
    /// Tests presence only: a JSON null comes back as a Null-kind element, which callers that admit
    /// null check before going on.
    /// </summary>
    private static JsonElement Get(JsonElement o, string name, string where)
    {
        if (!o.TryGetProperty(name, out JsonElement value))
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has no '" + name + "'");
        return value;
    }

    /// <summary>
    /// A null value fails the string check, so members that may be null are tested with Get first
    /// and only read through Str when they are not null.
    /// </summary>
    private static string Str(JsonElement o, string name, string where, ValidationMeter meter)
    {
        JsonElement value = Get(o, name, where);
        if (value.ValueKind != JsonValueKind.String)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " '" + name + "' is not a string");
        return JsonCodeUnits.Value(value, meter);
    }

    /// <summary>
    /// Reads the number's raw token and requires it to parse to a finite float. A token that
    /// overflows binary32, such as 1e39, parses to infinity and is rejected. A raw "-0" parses to
    /// negative zero, which compares equal to 0f, so the return normalizes it to positive zero.
    /// </summary>
    private static float F32(JsonElement v, string what, ValidationMeter meter)
    {
        // the binary32 rule is the producer's, raw lexical token included: the .NET property's decimal text
        // rounding can remap one float to another, so the verifier checks the finite binary32 token
        if (v.ValueKind != JsonValueKind.Number
            || !float.TryParse(JsonMarshal.GetRawUtf8Value(v),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            || !float.IsFinite(value))
            throw new MalformedDrawing(ValidationRule.NotBinary32,
                what + " = " + JsonCodeUnits.Raw(v, meter) + " is not a finite binary32 value");
        // -0.0 converted through double on the producer side: the one conversion that changes the payload
        return value == 0f ? 0f : value;
    }

    /// <summary>
    /// The label passed on is "where name", for example "node n1 fontPt", and it appears in the
    /// binary32 rejection message.
    /// </summary>
    private static float Num(JsonElement o, string name, string where, ValidationMeter meter)
    {
        JsonElement value = Get(o, name, where);
        return F32(value, where + " " + name, meter);
    }

    /// <summary>
    /// All four members are required and must be finite floats; the Num calls label failures with
    /// the outer location, such as "node n1 x", rather than the box's own path.
    /// </summary>
    private static (float, float, float, float) ReadBox(JsonElement o, string name, string where,
        ValidationMeter meter)
    {
        JsonElement box = Get(o, name, where);
        if (box.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " '" + name + "' is not a box");
        Members(box, where + " " + name, ["x", "y", "width", "height"], meter);
        return (Num(box, "x", where, meter), Num(box, "y", where, meter),
            Num(box, "width", where, meter), Num(box, "height", where, meter));
    }

    /// <summary>
    /// The icon is read before the margins because its presence decides which margin rule applies.
    /// fontPt is required, and lineCount is optional.
    /// </summary>
    private static DrawnNode ReadNode(JsonElement e, ValidationMeter meter)
    {
        Members(e, "node", ["nodeId", "box", "fontPt", "lineCount", "margins", "icon"], meter);
        string id = Str(e, "nodeId", "node", meter);
        var (x, y, width, height) = ReadBox(e, "box", "node " + id, meter);
        (float, float, float, float, float)? icon = null;
        // An icon must be an object holding a box and a sizePt, both required.
        if (e.TryGetProperty("icon", out JsonElement value))
        {
            if (value.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "node " + id + " 'icon' is not an object");
            Members(value, "node " + id + " icon", ["box", "sizePt"], meter);
            var (ix, iy, iw, ih) = ReadBox(value, "box", "node " + id + " icon", meter);
            icon = (ix, iy, iw, ih, Num(value, "sizePt", "node " + id + " icon", meter));
        }
        (float, float, float, float)? margins = null;
        // Without an icon each margin must be above zero and within the per-side cap; with an icon
        // a margin need only be zero or more.
        if (e.TryGetProperty("margins", out JsonElement marginsValue))
            margins = icon is null
                ? ReadMargins(marginsValue, "node " + id, meter)
                : ReadIconMargins(marginsValue, "node " + id, meter);
        // lineCount becomes null when it is absent, and also when it is present but not a number
        // that fits in 64 bits; an integer such as 2 is kept.
        return new DrawnNode(id, x, y, width, height,
            Num(e, "fontPt", "node " + id, meter),
            e.TryGetProperty("lineCount", out JsonElement lc)
            && lc.ValueKind == JsonValueKind.Number && lc.TryGetInt64(out long count)
                ? count
                : null)
        { Margins = margins, Icon = icon };
    }

    /// <summary>
    /// All four sides are required. The negated test rejects every value below zero, and F32 has
    /// already ruled out NaN and infinity. Zero is accepted, and no upper cap applies.
    /// </summary>
    private static (float, float, float, float) ReadIconMargins(JsonElement m, string where,
        ValidationMeter meter)
    {
        if (m.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " 'margins' is not an object");
        Members(m, where + " margins", ["l", "r", "t", "b"], meter);
        float[] sides = new float[4];
        string[] names = ["l", "r", "t", "b"];
        for (int side = 0; side < 4; side++)
        {
            float value = Num(m, names[side], where, meter);
            if (!(value >= 0f))
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    where + " margins " + names[side] + " is negative");
            sides[side] = value;
        }
        return (sides[0], sides[1], sides[2], sides[3]);
    }

    private static (float, float, float, float) ReadMargins(JsonElement m, string where,
        ValidationMeter meter)
    {
        if (m.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " 'margins' is not an object");
        Members(m, where + " margins", ["l", "r", "t", "b"], meter);
        // The caps are 7.2 on the left and right and 3.6 on the top and bottom, passed one per
        // side to Margin.
        return (Margin(m, "l", 7.2f, where, meter), Margin(m, "r", 7.2f, where, meter),
            Margin(m, "t", 3.6f, where, meter), Margin(m, "b", 3.6f, where, meter));
    }

    /// <summary>
    /// Example: l = 7.2 is accepted, while l = 7.3 or l = 0 is rejected; b = 3.6 is accepted, while
    /// b = 4 is rejected.
    /// </summary>
    private static float Margin(JsonElement m, string name, float most, string where,
        ValidationMeter meter)
    {
        float value = Num(m, name, where, meter);
        if (!(value > 0f) || !(value <= most))
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " margins " + name + " is not above 0 and at most the product's node margin "
                + "on that side");
        return value;
    }

    /// <summary>
    /// laneId and bounds are required; headerBand and headerFontPt are optional.
    /// </summary>
    private static DrawnLane ReadLane(JsonElement e, ValidationMeter meter)
    {
        Members(e, "lane", ["laneId", "bounds", "headerBand", "headerFontPt"], meter);
        string id = Str(e, "laneId", "lane", meter);
        var (x, y, width, height) = ReadBox(e, "bounds", "lane " + id, meter);
        (float, float, float, float)? headerBand = e.TryGetProperty("headerBand", out JsonElement band)
            && band.ValueKind != JsonValueKind.Null
            ? ReadBox(e, "headerBand", "lane " + id, meter) : null;
        // headerFontPt follows the same rule: absent or null gives null, and anything else must be
        // a finite binary32 number.
        float? headerFontPt = e.TryGetProperty("headerFontPt", out JsonElement hf)
            && hf.ValueKind != JsonValueKind.Null
            ? F32(hf, "lane " + id + " headerFontPt", meter) : null;
        return new DrawnLane(id, x, y, width, height, headerBand, headerFontPt);
    }

    /// <summary>
    /// A route end is an object holding exactly a node id and a side, both strings.
    /// </summary>
    private static (string NodeId, string Side) End(JsonElement e, string name, string where,
        ValidationMeter meter)
    {
        JsonElement value = Get(e, name, where);
        if (value.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " '" + name + "' is not an object");
        Members(value, where + " " + name, ["nodeId", "side"], meter);
        return (Str(value, "nodeId", where + " " + name, meter),
            Str(value, "side", where + " " + name, meter));
    }

    /// <summary>
    /// edgeId, from, to and points are all required. The points list may be empty, and each point
    /// must be an object with x and y.
    /// </summary>
    private static DrawnRoute ReadRoute(JsonElement e, ValidationMeter meter)
    {
        Members(e, "route", ["edgeId", "from", "to", "points"], meter);
        string id = Str(e, "edgeId", "route", meter);
        var (fromNode, fromSide) = End(e, "from", "route " + id, meter);
        var (toNode, toSide) = End(e, "to", "route " + id, meter);
        JsonElement pointsValue = Get(e, "points", "route " + id);
        if (pointsValue.ValueKind != JsonValueKind.Array)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "route " + id + " points is not an array");
        // The point list is sized from the stored array length, and each point costs one meter
        // read.
        ImmutableArray<(float, float)>.Builder points =
            InputSized.Builder<(float, float)>(meter, pointsValue.GetArrayLength(), "DrawingReader.points");
        foreach (JsonElement p in pointsValue.EnumerateArray())
        {
            meter.Read();
            if (p.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "route " + id + " has a point that is not an object");
            Members(p, "route " + id + " point", ["x", "y"], meter);
            InputSized.Append(points, (Num(p, "x", "route " + id + " point", meter),
                Num(p, "y", "route " + id + " point", meter)));
        }
        return new DrawnRoute(id, fromNode, fromSide, toNode, toSide,
            InputSized.Freeze(points));
    }

    /// <summary>
    /// A label needs its edge id, a full box and a fontPt, all required.
    /// </summary>
    private static DrawnLabel ReadLabel(JsonElement e, ValidationMeter meter)
    {
        Members(e, "label", ["edgeId", "box", "fontPt"], meter);
        string id = Str(e, "edgeId", "label", meter);
        var (x, y, width, height) = ReadBox(e, "box", "label " + id, meter);
        return new DrawnLabel(id, x, y, width, height, Num(e, "fontPt", "label " + id, meter));
    }

    /// <summary>
    /// The check rejects a non-number and any number that does not fit a 64-bit integer; for
    /// example 2.5 or 9223372036854775808 fails with the raw token quoted in the message.
    /// </summary>
    private static long Int(JsonElement o, string name, string where, ValidationMeter meter)
    {
        JsonElement value = Get(o, name, where);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long number))
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " '" + name + "' = " + JsonCodeUnits.Raw(value, meter) + " is not an integer");
        return number;
    }

    /// <summary>
    /// A point is an object holding exactly x and y, both finite floats, and the messages include
    /// the member name, such as "junction j1 point x".
    /// </summary>
    private static (float, float) ReadPoint(JsonElement o, string name, string where,
        ValidationMeter meter)
    {
        JsonElement value = Get(o, name, where);
        if (value.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " '" + name + "' is not a point");
        Members(value, where + " " + name, ["x", "y"], meter);
        return (Num(value, "x", where + " " + name, meter), Num(value, "y", where + " " + name, meter));
    }

    // the merge-tree shape checks: where a member is absent the drawing cannot show a check passing,
    // so every absence is a rejection and nothing is defaulted or read past
    private static ImmutableArray<T> Items<T>(JsonElement o, string name, string where, ValidationMeter meter,
        Func<JsonElement, T> read)
    {
        // Unlike Array, a missing member and a non-array value get separate messages, and elements
        // are not checked for object kind here; each read delegate checks its own element.
        JsonElement value = Get(o, name, where);
        if (value.ValueKind != JsonValueKind.Array)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " '" + name + "' is not an array");
        // the whole-array reservation keeps its declared-size bound (checks spec §2.10)
        ImmutableArray<T>.Builder builder =
            InputSized.Builder<T>(meter, value.GetArrayLength(), "DrawingReader.tree." + name);
        foreach (JsonElement element in value.EnumerateArray())
        {
            // One meter read per element before it is handed to read.
            meter.Read();
            InputSized.Append(builder, read(element));
        }
        return InputSized.Freeze(builder);
    }

    /// <summary>
    /// A tree member entry must be a JSON string; any other kind is rejected with a message naming
    /// the tree.
    /// </summary>
    private static string Member(JsonElement m, string where, ValidationMeter meter) =>
        m.ValueKind == JsonValueKind.String
            ? JsonCodeUnits.Value(m, meter)
            : throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a member that is not an edge id");

    /// <summary>
    /// All four members are required, and the junction id is read first so the point, member and
    /// branchSide failures can name it.
    /// </summary>
    private static DrawnJunction ReadJunction(JsonElement j, string where, ValidationMeter meter)
    {
        if (j.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a junction that is not an object");
        Members(j, where + " junction", ["junctionId", "point", "member", "branchSide"], meter);
        string id = Str(j, "junctionId", where + " junction", meter);
        var (jx, jy) = ReadPoint(j, "point", where + " junction " + id, meter);
        return new DrawnJunction(id, jx, jy,
            Str(j, "member", where + " junction " + id, meter),
            Str(j, "branchSide", where + " junction " + id, meter));
    }

    /// <summary>
    /// The segment id is read first and carried into every later message; start and end are points,
    /// and owners must be an object with integer first and last.
    /// </summary>
    private static DrawnTreeSegment ReadSegment(JsonElement s, string where, ValidationMeter meter)
    {
        if (s.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a segment that is not an object");
        Members(s, where + " segment", ["segmentId", "start", "end", "owners"], meter);
        string id = Str(s, "segmentId", where + " segment", meter);
        string at = where + " segment " + id;
        var (sx, sy) = ReadPoint(s, "start", at, meter);
        var (ex, ey) = ReadPoint(s, "end", at, meter);
        JsonElement owners = Get(s, "owners", at);
        if (owners.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                at + " 'owners' is not an object");
        Members(owners, at + " owners", ["first", "last"], meter);
        return new DrawnTreeSegment(id, sx, sy, ex, ey,
            Int(owners, "first", at, meter), Int(owners, "last", at, meter));
    }

    /// <summary>
    /// Same string test as Member with a more general message, shared by every id list read through
    /// Ids and IdsIn.
    /// </summary>
    private static string IdText(JsonElement m, string where, ValidationMeter meter) =>
        m.ValueKind == JsonValueKind.String
            ? JsonCodeUnits.Value(m, meter)
            : throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has an entry that is not an id");

    /// <summary>
    ///     Reads a list of identifying strings; every entry must be one, or the list is a rejection.
    /// </summary>
    private static ImmutableArray<string> Ids(JsonElement o, string name, string where,
        ValidationMeter meter) =>
        Items(o, name, where, meter, m => IdText(m, where, meter));

    /// <summary>A witness band: a flat array of edge ids (checks spec §5.4).</summary>
    private static ImmutableArray<string> IdsIn(JsonElement a, string where, ValidationMeter meter)
    {
        // Each band is a bare array, not a named member, so it is read here directly rather than
        // through Items; every entry must be a string id.
        if (a.ValueKind != JsonValueKind.Array)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a band that is not an array");
        ImmutableArray<string>.Builder builder =
            InputSized.Builder<string>(meter, a.GetArrayLength(), "DrawingReader.licence.band");
        foreach (JsonElement element in a.EnumerateArray())
        {
            meter.Read();
            InputSized.Append(builder, IdText(element, where, meter));
        }
        return InputSized.Freeze(builder);
    }

    /// <summary>Reads an optional string-valued field, null when absent (the licence vocabulary's decision).</summary>
    private static string? OptionalStr(JsonElement o, string name, string where, ValidationMeter meter) =>
        o.TryGetProperty(name, out _) ? Str(o, name, where, meter) : null;

    /// <summary>
    ///     Reads one bend licence under the licence vocabulary (LicenceMembers): the always-present
    ///     members, then whichever optional members the record carries. A record that holds some but not
    ///     all of a reading's required members rejects at the missing member's read, and a name outside
    ///     the vocabulary is caught by Members' allowed-set.
    /// </summary>
    private static DrawnLicence ReadLicence(JsonElement e, ValidationMeter meter)
    {
        // Members bounds the names first. licenceId is read first to label every later message,
        // and stageDomain is a list of finite floats.
        Members(e, "licence", LicenceMembers, meter);
        string id = Str(e, "licenceId", "licence", meter);
        string where = "licence " + id;
        string domainWhere = where + " stageDomain";
        ImmutableArray<float> stageDomain = Items(e, "stageDomain", where, meter,
            v => F32(v, domainWhere, meter));
        // bands present but null must not read as absent: a non-laned licence gets the named rejection,
        // not a forged laned check with a fabricated absence marker
        ImmutableArray<ImmutableArray<string>>? bands = e.TryGetProperty("bands", out _)
            ? Items(e, "bands", where, meter, b => IdsIn(b, where, meter))
            : null;
        // The required reads run in constructor argument order, so for a record missing several
        // members, the first missing one in this order is the one reported.
        var licence = new DrawnLicence(id, Str(e, "kind", where, meter),
            Str(e, "ruleVersion", where, meter), Str(e, "placeModel", where, meter),
            Str(e, "sizeConvention", where, meter), Str(e, "sizeIdentity", where, meter),
            Str(e, "snapshot", where, meter), Str(e, "wrapPolicy", where, meter),
            Str(e, "foldFamily", where, meter), Num(e, "linkSpacing", where, meter),
            stageDomain, Str(e, "gapRule", where, meter), bands,
            OptionalStr(e, "decision", where, meter),
            Ids(e, "branches", where, meter), Str(e, "bent", where, meter));
        // the optional members ride whichever reading spelled them; Members' allowed-set already
        // bounded the names
        if (e.TryGetProperty("path", out _))
            licence = licence with { Path = Ids(e, "path", where, meter) };
        // Each optional member replaces one property on a copy only when spelled; path and targets
        // are string lists, forcingEdge and extent are strings.
        if (e.TryGetProperty("forcingEdge", out _))
            licence = licence with { ForcingEdge = Str(e, "forcingEdge", where, meter) };
        if (e.TryGetProperty("targets", out _))
            licence = licence with { Targets = Ids(e, "targets", where, meter) };
        if (e.TryGetProperty("lanes", out _))
            licence = licence with { Lanes = Ids(e, "lanes", where, meter) };
        if (e.TryGetProperty("extent", out _))
            licence = licence with { Extent = Str(e, "extent", where, meter) };
        // available and need are single finite floats when present.
        if (e.TryGetProperty("available", out _))
            licence = licence with { Available = Num(e, "available", where, meter) };
        if (e.TryGetProperty("need", out _))
            licence = licence with { Need = Num(e, "need", where, meter) };
        // gaps and bounds are lists of small objects, each with an id and one float.
        if (e.TryGetProperty("gaps", out _))
            licence = licence with
            {
                Gaps = Items(e, "gaps", where, meter, g => ReadGap(g, where, meter)),
            };
        if (e.TryGetProperty("bounds", out _))
            licence = licence with
            {
                Bounds = Items(e, "bounds", where, meter, b => ReadBound(b, where, meter)),
            };
        return licence;
    }

    /// <summary>One per-corridor gap record from a laned licence's gaps member (checks spec §5.4.5c).</summary>
    private static (string EdgeId, float Gap) ReadGap(JsonElement g, string where,
        ValidationMeter meter)
    {
        // A gap record needs exactly edgeId and gap; gap is a finite float.
        if (g.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a gap that is not an object");
        Members(g, where + " gap", ["edgeId", "gap"], meter);
        return (Str(g, "edgeId", where + " gap", meter), Num(g, "gap", where + " gap", meter));
    }

    /// <summary>One occupying-bound record from a laned licence's bounds member (checks spec §5.4.5c).</summary>
    private static (string NodeId, float Cross) ReadBound(JsonElement b, string where,
        ValidationMeter meter)
    {
        // A bound record needs exactly nodeId and cross; cross is a finite float.
        if (b.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a bound that is not an object");
        Members(b, where + " bound", ["nodeId", "cross"], meter);
        return (Str(b, "nodeId", where + " bound", meter), Num(b, "cross", where + " bound", meter));
    }

    /// <summary>
    ///     Reads one total fold reading's band cover (checks spec §6.2.9): the family, the ordering
    ///     reading, the bands, the turns, and the optional family certificate.
    /// </summary>
    private static DrawnFold ReadFold(JsonElement e, ValidationMeter meter)
    {
        // bands and turns are read before family and reading, so a bad band is reported before a
        // missing family. familyCertificate is the only optional member.
        Members(e, FoldMember,
            ["family", "reading", "bands", "turns", "familyCertificate"], meter);
        ImmutableArray<DrawnBand> bands = Items(e, "bands", FoldMember, meter, b => ReadBand(b, meter));
        ImmutableArray<DrawnTurn> turns = Items(e, "turns", FoldMember, meter, t => ReadTurn(t, meter));
        string? certificate = null;
        float? certificateBody = null;
        // When present, the certificate must be an object holding both kind and body; the body is
        // a float.
        if (e.TryGetProperty("familyCertificate", out JsonElement certificateValue))
        {
            if (certificateValue.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "fold has a family certificate that is not an object");
            Members(certificateValue, "fold family certificate", ["kind", "body"], meter);
            certificate = Str(certificateValue, "kind", "fold family certificate", meter);
            certificateBody = Num(certificateValue, "body", "fold family certificate", meter);
        }
        return new DrawnFold(Str(e, "family", FoldMember, meter), Str(e, "reading", FoldMember, meter),
            bands, turns)
        { Certificate = certificate, CertificateBody = certificateBody };
    }

    /// <summary>
    /// All six members are required; index and sign must be integers, and planOrigin is a point
    /// read through ReadPoint.
    /// </summary>
    private static DrawnBand ReadBand(JsonElement b, ValidationMeter meter)
    {
        if (b.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "fold has a band that is not an object");
        Members(b, "fold band",
            ["index", "nodes", "sign", "form", "planOrigin", "transform"], meter);
        long index = Int(b, "index", "fold band", meter);
        // the band frame's image of the exact plan origin (checks spec §1.5.2) and the placement
        // that image came from (checks spec §3.4)
        var (originX, originY) = ReadPoint(b, "planOrigin", "fold band", meter);
        return new DrawnBand(index,
            Ids(b, "nodes", "fold band", meter), Int(b, "sign", "fold band", meter),
            Str(b, "form", "fold band", meter),
            originX,
            originY,
            Str(b, "transform", "fold band", meter));
    }

    /// <summary>
    ///     Reads a laned fold witness's composite members (checks spec §6.3.1): the family, the band list,
    ///     the region list, the row list and the turn list.
    /// </summary>
    private static DrawnLanedFold ReadLanedFold(JsonElement e, ValidationMeter meter)
    {
        // All five members are required, and each list entry must be an object with exactly the
        // names given for its kind.
        Members(e, LanedFoldMember, ["family", "bands", "regions", "rows", "turns"], meter);
        ImmutableArray<DrawnLanedBand> bands = Items(e, "bands", LanedFoldMember, meter, b =>
        {
            if (b.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "lanedFold has a band that is not an object");
            Members(b, "lanedFold band", ["index", "sign", "form", "nodes"], meter);
            // index and sign are integers in a band, and band and subColumn are integers in a
            // region, so a fractional value rejects the entry.
            return new DrawnLanedBand(Int(b, "index", "lanedFold band", meter),
                Int(b, "sign", "lanedFold band", meter), Str(b, "form", "lanedFold band", meter),
                Ids(b, "nodes", "lanedFold band", meter));
        });
        ImmutableArray<DrawnLanedRegion> regions = Items(e, "regions", LanedFoldMember, meter, r =>
        {
            if (r.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "lanedFold has a region that is not an object");
            Members(r, "lanedFold region",
                ["lane", "band", "subColumn", "members"], meter);
            return new DrawnLanedRegion(Str(r, "lane", "lanedFold region", meter),
                Int(r, "band", "lanedFold region", meter),
                Int(r, "subColumn", "lanedFold region", meter),
                Ids(r, "members", "lanedFold region", meter));
        });
        ImmutableArray<DrawnLanedRow> rows = Items(e, "rows", LanedFoldMember, meter, r =>
        {
            if (r.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "lanedFold has a row that is not an object");
            Members(r, "lanedFold row", ["band", "row", "members"], meter);
            return new DrawnLanedRow(Int(r, "band", "lanedFold row", meter),
                Int(r, "row", "lanedFold row", meter), Ids(r, "members", "lanedFold row", meter));
        });
        ImmutableArray<DrawnLanedTurn> turns = Items(e, "turns", LanedFoldMember, meter, t =>
        {
            if (t.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "lanedFold has a turn that is not an object");
            Members(t, "lanedFold turn",
                ["edgeId", "fromBand", "toBand", "shape"], meter);
            return new DrawnLanedTurn(Str(t, "edgeId", "lanedFold turn", meter),
                Int(t, "fromBand", "lanedFold turn", meter),
                Int(t, "toBand", "lanedFold turn", meter),
                Str(t, "shape", "lanedFold turn", meter));
        });
        return new DrawnLanedFold(Str(e, "family", LanedFoldMember, meter), bands, regions, rows, turns);
    }

    /// <summary>
    ///     Reads a checks spec §1.8a lane-column block's three members: the family, its column list, and
    ///     its per-edge list.
    /// </summary>
    private static DrawnLaneColumns ReadLaneColumns(JsonElement e, ValidationMeter meter)
    {
        // family, columns and edges are all required; each column names a lane, an integer index
        // and sign, and its members.
        Members(e, LaneColumnsMember, ["family", "columns", "edges"], meter);
        ImmutableArray<DrawnLaneColumn> columns = Items(e, "columns", LaneColumnsMember, meter, c =>
        {
            if (c.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "laneColumns has a column that is not an object");
            Members(c, "laneColumns column", ["lane", "index", "sign", "members"], meter);
            return new DrawnLaneColumn(Str(c, "lane", "laneColumns column", meter),
                Int(c, "index", "laneColumns column", meter), Int(c, "sign", "laneColumns column", meter),
                Ids(c, "members", "laneColumns column", meter));
        });
        ImmutableArray<DrawnLaneEdge> edges = Items(e, "edges", LaneColumnsMember, meter, x =>
        {
            if (x.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "laneColumns has an edge that is not an object");
            // corridor is the only optional member of an edge; edgeId, construction and crossings
            // are required.
            Members(x, "laneColumns edge",
                ["edgeId", "construction", "corridor", "crossings"], meter);
            DrawnLaneCorridor? corridor = null;
            // When present, a corridor must be an object with a lane, an integer column and a
            // side.
            if (x.TryGetProperty("corridor", out JsonElement corridorValue))
            {
                if (corridorValue.ValueKind != JsonValueKind.Object)
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "laneColumns has a corridor that is not an object");
                Members(corridorValue, "laneColumns corridor", ["lane", "column", "side"], meter);
                corridor = new DrawnLaneCorridor(Str(corridorValue, "lane", "laneColumns corridor", meter),
                    Int(corridorValue, "column", "laneColumns corridor", meter),
                    Str(corridorValue, "side", "laneColumns corridor", meter));
            }
            // crossings is required but may be empty; each crossing carries a lane and integer
            // column and gap values.
            ImmutableArray<DrawnLaneCrossing> crossings = Items(x, "crossings", "laneColumns edge", meter,
                q =>
                {
                    if (q.ValueKind != JsonValueKind.Object)
                        throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                            "laneColumns has a crossing that is not an object");
                    Members(q, "laneColumns crossing", ["lane", "column", "gap"], meter);
                    return new DrawnLaneCrossing(Str(q, "lane", "laneColumns crossing", meter),
                        Int(q, "column", "laneColumns crossing", meter),
                        Int(q, "gap", "laneColumns crossing", meter));
                });
            return new DrawnLaneEdge(Str(x, "edgeId", "laneColumns edge", meter),
                Str(x, "construction", "laneColumns edge", meter), corridor, crossings);
        });
        return new DrawnLaneColumns(Str(e, "family", LaneColumnsMember, meter), columns, edges);
    }

    /// <summary>
    /// A fold turn names its edge, the integer bands it moves between, and a shape string.
    /// </summary>
    private static DrawnTurn ReadTurn(JsonElement t, ValidationMeter meter)
    {
        if (t.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "fold has a turn that is not an object");
        Members(t, "fold turn",
            ["edgeId", "fromBand", "toBand", "shape"], meter);
        return new DrawnTurn(Str(t, "edgeId", "fold turn", meter),
            Int(t, "fromBand", "fold turn", meter), Int(t, "toBand", "fold turn", meter),
            Str(t, "shape", "fold turn", meter));
    }

    /// <summary>
    /// The structural flag picks the tree vocabulary. The required members are read first, then
    /// each optional record that is spelled, and last the MultiwaySplit-only members when the flag
    /// is set.
    /// </summary>
    private static DrawnTree ReadTree(JsonElement e, ValidationMeter meter, bool structural)
    {
        Members(e, "tree", structural ? TreeMembersStructural : TreeMembers, meter);
        string id = Str(e, "treeId", "tree", meter);
        string where = "tree " + id;
        string kind = Str(e, "kind", where, meter);
        string nodeId = Str(e, "nodeId", where, meter);
        string place = Str(e, "place", where, meter);
        // Every member entry must be a string edge id, and the list may be empty.
        ImmutableArray<string> members = Items(e, "members", where, meter, m => Member(m, where, meter));
        ImmutableArray<DrawnJunction> junctions = Items(e, "junctions", where, meter,
            j => ReadJunction(j, where, meter));
        ImmutableArray<DrawnTreeSegment> segments = Items(e, "segments", where, meter,
            s => ReadSegment(s, where, meter));
        // arrowheads is optional; when present it must be an integer, and absence gives null.
        long? arrowheads = e.TryGetProperty("arrowheads", out JsonElement ah)
            ? Int(e, "arrowheads", where, meter)
            : null;
        var tree = new DrawnTree(id, kind, nodeId, place, members, junctions, segments, arrowheads);

        // the whole-member presence bits: each optional record is one object spelling, so the reader
        // names what was spelled and what it spelled — nothing is defaulted across allowed spellings
        if (e.TryGetProperty("bundle", out JsonElement bundleValue))
            tree = tree with { Bundle = Str(e, "bundle", where, meter) };
        if (e.TryGetProperty("sharedSide", out JsonElement sharedSideValue))
            tree = tree with { SharedSide = Str(e, "sharedSide", where, meter) };
        if (e.TryGetProperty("family", out JsonElement familyValue))
            tree = tree with { Family = Str(e, "family", where, meter) };
        // A shared label must be an object holding a box and a list of owner edge ids.
        if (e.TryGetProperty("sharedLabel", out JsonElement labelValue))
        {
            if (labelValue.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    where + " 'sharedLabel' is not an object");
            Members(labelValue, where + " sharedLabel", ["box", "owners"], meter);
            var (lx, ly, lw, lh) = ReadBox(labelValue, "box", where + " sharedLabel", meter);
            tree = tree with
            {
                SharedLabel = new DrawnSharedLabel(lx, ly, lw, lh,
                    Items(labelValue, "owners", where + " sharedLabel", meter,
                        m => Member(m, where, meter))),
            };
        }
        // targets is read again through ForkTargets; TryGetProperty here only decides whether to
        // read it.
        if (e.TryGetProperty("targets", out JsonElement targetsValue))
            tree = tree with { Targets = ForkTargets(e, where, meter) };
        if (e.TryGetProperty("construction", out JsonElement constructionValue))
            tree = tree with { Construction = Str(e, "construction", where, meter) };
        // Non-structural reads stop here, while structural reads pass on to check the kind and
        // ids.
        return structural ? ReadMultiwayTree(e, tree, where, meter) : tree;
    }

    private static ImmutableArray<DrawnForkTarget> ForkTargets(JsonElement e, string where,
        ValidationMeter meter) =>
        Items(e, "targets", where, meter, t => ReadForkTarget(t, where, meter));

    /// <summary>
    /// All four members are required; label must be present but may be null, as in the partition
    /// arrivals.
    /// </summary>
    private static DrawnForkTarget ReadForkTarget(JsonElement t, string where, ValidationMeter meter)
    {
        if (t.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a target that is not an object");
        Members(t, where + " target", ["edgeId", "nodeId", "side", "label"], meter);
        string edgeId = Str(t, "edgeId", where + " target", meter);
        JsonElement label = Get(t, "label", where + " target " + edgeId);
        return new DrawnForkTarget(edgeId, Str(t, "nodeId", where + " target " + edgeId, meter),
            Str(t, "side", where + " target " + edgeId, meter),
            label.ValueKind == JsonValueKind.Null
                ? null : Str(t, "label", where + " target " + edgeId, meter));
    }

    /// <summary>The structural-fork tree members: spelled only when its kind is MultiwaySplit, refused otherwise.</summary>
    private static DrawnTree ReadMultiwayTree(JsonElement e, DrawnTree tree, string where,
        ValidationMeter meter)
    {
        // Presence is tested on all four structural names first, so a tree of another kind
        // spelling any one of them is rejected as a whole.
        bool spelled = e.TryGetProperty("topology", out _)
            || e.TryGetProperty("lastResort", out _)
            || e.TryGetProperty("trackFamily", out _)
            || e.TryGetProperty("splitPoints", out _);
        // A tree of another kind that spells none of them is returned without the id check below.
        if (!string.Equals(tree.Kind, MultiwaySplitKind, StringComparison.Ordinal))
        {
            if (spelled)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    where + " of kind '" + tree.Kind + "' holds a member only a MultiwaySplit tree holds");
            return tree;
        }
        // Each structural member is optional even on a MultiwaySplit tree; splitPoints, when
        // present, is a list of split-point objects.
        if (e.TryGetProperty("topology", out _))
            tree = tree with { Topology = Str(e, "topology", where, meter) };
        if (e.TryGetProperty("lastResort", out _))
            tree = tree with { LastResort = Str(e, "lastResort", where, meter) };
        if (e.TryGetProperty("trackFamily", out _))
            tree = tree with { TrackFamily = Str(e, "trackFamily", where, meter) };
        if (e.TryGetProperty("splitPoints", out _))
            tree = tree with
            {
                SplitPoints = Items(e, "splitPoints", where, meter,
                    p => ReadSplitPoint(p, where, meter)),
            };
        // every id in the tree's one flat id namespace is spelled once — junctions, segments, and
        // split points share it — so a duplicate across the three collections is one rejection (checks
        // spec §1.4), never a drawing some last-entry-wins map elsewhere narrows into a gate it never ran
        var ids = InputSized.Set(meter,
            tree.Junctions.Length + tree.Segments.Length + tree.SplitPoints.Length,
            "DrawingReader.multiway.ids");
        // The set is sized to the three counts together, and each id is added in turn. Example: a
        // junction "j1" and a segment "j1" in the same tree are rejected at the segment.
        foreach (DrawnJunction junction in tree.Junctions)
            OneSpelling(ids, junction.JunctionId, where, meter);
        foreach (DrawnTreeSegment segment in tree.Segments)
            OneSpelling(ids, segment.SegmentId, where, meter);
        foreach (DrawnSplitPoint point in tree.SplitPoints)
            OneSpelling(ids, point.PointId, where, meter);
        return tree;
    }

    /// <summary>
    /// Each id costs one meter unit before the set check, and the repeated id is quoted in the
    /// message.
    /// </summary>
    private static void OneSpelling(HashSet<string> ids, string id, string where, ValidationMeter meter)
    {
        meter.Charge(1);
        if (!InputSized.Add(ids, id))
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " gives the id '" + JsonCodeUnits.Shown(id, meter)
                + "' twice; each is spelled once");
    }

    /// <summary>
    /// Only MultiwaySplit trees are compared; trees of other kinds may share an id with each other,
    /// or with a MultiwaySplit tree, without being rejected here.
    /// </summary>
    private static void RejectRepeatedMultiwayTrees(ImmutableArray<DrawnTree> trees, ValidationMeter meter)
    {
        int structural = 0;
        foreach (DrawnTree tree in trees)
            if (string.Equals(tree.Kind, MultiwaySplitKind, StringComparison.Ordinal))
                structural++;
        // With fewer than two such trees there is nothing to compare, so no set is reserved.
        if (structural < 2)
            return;
        var ids = InputSized.Set(meter, structural, "DrawingReader.multiway.trees");
        foreach (DrawnTree tree in trees)
            if (string.Equals(tree.Kind, MultiwaySplitKind, StringComparison.Ordinal))
            {
                meter.Charge(1);
                if (!InputSized.Add(ids, tree.TreeId))
                    throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                        "the drawing gives the tree id '" + JsonCodeUnits.Shown(tree.TreeId, meter)
                        + "' to two MultiwaySplit trees; each is spelled once");
            }
    }

    /// <summary>
    /// A split point needs an id, a point, an in string and a list of arms; the id is carried into
    /// every later message.
    /// </summary>
    private static DrawnSplitPoint ReadSplitPoint(JsonElement p, string where, ValidationMeter meter)
    {
        if (p.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a split point that is not an object");
        Members(p, where + " split point", ["pointId", "point", "in", "arms"], meter);
        string id = Str(p, "pointId", where + " split point", meter);
        string at = where + " split point " + id;
        var (px, py) = ReadPoint(p, "point", at, meter);
        return new DrawnSplitPoint(id, px, py, Str(p, "in", at, meter),
            Items(p, "arms", at, meter, a => ReadSplitArm(a, at, meter)));
    }

    /// <summary>
    /// Each arm names a side and the integer first and last values.
    /// </summary>
    private static DrawnSplitArm ReadSplitArm(JsonElement a, string at, ValidationMeter meter)
    {
        if (a.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                at + " has an arm that is not an object");
        Members(a, at + " arm", ["side", "first", "last"], meter);
        return new DrawnSplitArm(Str(a, "side", at + " arm", meter),
            Int(a, "first", at + " arm", meter), Int(a, "last", at + " arm", meter));
    }

    /// <summary>
    ///     One whole MultiwayPartition member — the cut's decision id, its branches, and its per-site
    ///     construction basis (checks spec §2.9, §1.7).
    /// </summary>
    private static DrawnMultiwayPartition ReadMultiwayPartition(JsonElement e, ValidationMeter meter)
    {
        // Entries arrive from Array already checked as objects. The decision id is read first to
        // label the branch and site messages, and family is read last.
        Members(e, "multiway partition", ["family", "decisionId", "branches", "sites"], meter);
        string decisionId = Str(e, "decisionId", "multiway partition", meter);
        string where = "multiway partition " + decisionId;
        ImmutableArray<DrawnMultiwayBranch> branches = Items(e, "branches", where, meter,
            b => ReadMultiwayBranch(b, where, meter));
        ImmutableArray<DrawnMultiwaySite> sites = Items(e, "sites", where, meter,
            s => ReadMultiwaySite(s, where, meter));
        return new DrawnMultiwayPartition(Str(e, "family", where, meter), decisionId, branches, sites);
    }

    private static DrawnMultiwayBranch ReadMultiwayBranch(JsonElement b, string where, ValidationMeter meter)
    {
        if (b.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a branch that is not an object");
        // treeId and label are both required but may be null; a branch that omits either one is
        // rejected.
        Members(b, where + " branch", ["edgeId", "nodeId", "site", "treeId", "label"], meter);
        string edgeId = Str(b, "edgeId", where + " branch", meter);
        string at = where + " branch " + edgeId;
        JsonElement tree = Get(b, "treeId", at);
        JsonElement label = Get(b, "label", at);
        return new DrawnMultiwayBranch(edgeId, Str(b, "nodeId", at, meter), Str(b, "site", at, meter),
            tree.ValueKind == JsonValueKind.Null ? null : Str(b, "treeId", at, meter),
            label.ValueKind == JsonValueKind.Null ? null : Str(b, "label", at, meter));
    }

    private static DrawnMultiwaySite ReadMultiwaySite(JsonElement s, string where, ValidationMeter meter)
    {
        if (s.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                where + " has a site that is not an object");
        // The site string is read first and names the site in later messages; treeId must be
        // present but may be null.
        Members(s, where + " site", ["site", "kind", "members", "treeId"], meter);
        string site = Str(s, "site", where + " site", meter);
        string at = where + " site " + site;
        JsonElement tree = Get(s, "treeId", at);
        return new DrawnMultiwaySite(site, Str(s, "kind", at, meter), Ids(s, "members", at, meter),
            tree.ValueKind == JsonValueKind.Null ? null : Str(s, "treeId", at, meter));
    }

    /// <summary>
    ///     Reads a checks spec §2.9 placement record's whole member (schema members "regions" and
    ///     "columns").
    /// </summary>
    private static DrawnRegionPlacement ReadRegionPlacement(JsonElement e, ValidationMeter meter)
    {
        // All four members are required, and each region and column is read by its own reader.
        Members(e, "region placement", ["rule", "family", "regions", "columns"], meter);
        ImmutableArray<DrawnRegion> regions = Items(e, "regions", "region placement", meter,
            r => ReadRegion(r, meter));
        ImmutableArray<DrawnRegionColumn> columns = Items(e, "columns", "region placement", meter,
            c => ReadRegionColumn(c, meter));
        return new DrawnRegionPlacement(Str(e, "rule", "region placement", meter),
            Str(e, "family", "region placement", meter), regions, columns);
    }

    private static DrawnRegion ReadRegion(JsonElement r, ValidationMeter meter)
    {
        if (r.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "region placement has a region that is not an object");
        Members(r, "region placement region",
            ["regionId", "parentId", "entryId", "rootMergeId", "memberIds"], meter);
        string id = Str(r, "regionId", "region placement region", meter);
        string where = "region placement region " + id;
        // parentId, entryId and rootMergeId are each required but may be null; memberIds is a
        // required list of string ids.
        JsonElement parent = Get(r, "parentId", where);
        JsonElement entry = Get(r, "entryId", where);
        JsonElement root = Get(r, "rootMergeId", where);
        return new DrawnRegion(id, parent.ValueKind == JsonValueKind.Null ? null
            : Str(r, "parentId", where, meter),
            entry.ValueKind == JsonValueKind.Null ? null
                : Str(r, "entryId", where, meter),
            root.ValueKind == JsonValueKind.Null ? null
                : Str(r, "rootMergeId", where, meter),
            Ids(r, "memberIds", where, meter));
    }

    private static DrawnRegionColumn ReadRegionColumn(JsonElement c, ValidationMeter meter)
    {
        if (c.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "region placement has a column that is not an object");
        Members(c, "region placement column", ["regionId", "laneId", "index", "nodeIds"], meter);
        string regionId = Str(c, "regionId", "region placement column", meter);
        // laneId is optional: absence gives null, while a present null is rejected by Str as not a
        // string.
        string? lane = c.TryGetProperty("laneId", out JsonElement laneValue)
            ? Str(c, "laneId", "region placement column of " + regionId, meter)
            : null;
        return new DrawnRegionColumn(regionId,
            Int(c, "index", "region placement column of " + regionId, meter),
            Ids(c, "nodeIds", "region placement column of " + regionId, meter), lane);
    }

    /// <summary>
    ///     Reads a checks spec §2.9 free-placement record's whole member (schema members "rule" and
    ///     "runs").
    /// </summary>
    private static DrawnFreePlacement ReadFreePlacement(JsonElement e, ValidationMeter meter)
    {
        // rule and runs are both required, and each run must be an object naming an id, a
        // direction and its members.
        Members(e, FreeMember, ["rule", "runs"], meter);
        ImmutableArray<DrawnFreeRun> runs = Items(e, "runs", FreeMember, meter, r => ReadFreeRun(r, meter));
        return new DrawnFreePlacement(Str(e, "rule", FreeMember, meter), runs);
    }

    private static DrawnFreeRun ReadFreeRun(JsonElement r, ValidationMeter meter)
    {
        if (r.ValueKind != JsonValueKind.Object)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "the freePlacement record has a run that is not an object");
        Members(r, "freePlacement run", ["runId", "direction", "members"], meter);
        return new DrawnFreeRun(Str(r, "runId", "freePlacement run", meter),
            Str(r, "direction", "freePlacement run", meter),
            Ids(r, "members", "freePlacement run", meter));
    }

    /// <summary>
    ///     The root member names this drawing may spell: the passed set, widened by the ordering record's
    ///     name when that record is carried.
    /// </summary>
    private static string[] RootNames(string[] names, bool ordering) =>
        ordering
            ? names switch
            {
                _ when names == RootMembers => RootMembersOrdering,
                _ when names == RootMembersWithTrees => RootMembersWithTreesOrdering,
                _ when names == RootMembersWithLicences => RootMembersWithLicencesOrdering,
                _ when names == RootMembersStructural => RootMembersStructuralOrdering,
                _ => RootMembersOrdering,
            }
            : names;

    /// <summary>
    ///     Reads the carried ordering record: one entry per broken ordering, read member by member.
    /// </summary>
    internal static DrawnOrderingRecord ReadOrderingRecord(JsonElement root, ValidationMeter meter)
    {
        // The member is looked up again because the root is what gets passed in; a present value
        // that is not an array is rejected, and each entry must be an object.
        if (!root.TryGetProperty(OrderingMember, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
            throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                "the drawing's 'brokenOrdering' is not an array");
        // The ledger's reservation is sized from the stored array length, and each entry costs one
        // meter read.
        ImmutableArray<DrawnBrokenOrdering>.Builder builder =
            InputSized.Builder<DrawnBrokenOrdering>(meter, value.GetArrayLength(), "DrawingReader.brokenOrdering");
        foreach (JsonElement element in value.EnumerateArray())
        {
            meter.Read();
            if (element.ValueKind != JsonValueKind.Object)
                throw new MalformedDrawing(ValidationRule.MalformedDrawing,
                    "an entry of 'brokenOrdering' is not an object");
            InputSized.Append(builder, ReadBrokenEntry(element, meter));
        }
        return new DrawnOrderingRecord(InputSized.Freeze(builder));
    }

    private static DrawnBrokenOrdering ReadBrokenEntry(JsonElement element, ValidationMeter meter)
    {
        // All five members are required: four strings and a finite binary32 weight.
        Members(element, "a brokenOrdering entry", ["target", "relation", "anchor", "weight", "reason"],
            meter);
        return new DrawnBrokenOrdering(Str(element, "target", "a brokenOrdering entry", meter),
            Str(element, "relation", "a brokenOrdering entry", meter),
            Str(element, "anchor", "a brokenOrdering entry", meter),
            Num(element, "weight", "a brokenOrdering entry", meter),
            Str(element, "reason", "a brokenOrdering entry", meter));
    }
}
