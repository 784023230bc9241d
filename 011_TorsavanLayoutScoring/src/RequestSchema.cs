/*
 * Describes the expected shape of a layout request as a static tree of SchemaMember entries, each
 * carrying a name, a class (semantic, provenance or container), whether it is required, a value
 * kind and its child members. Repeated shapes are built by helper methods that return fresh
 * arrays, so each use is its own instance. All flattens Root into dotted paths, At finds one
 * member by path through that flattening, and Names lists the child names of an object or array
 * element. The separate member arrays declared after Root are not linked into it, so these lookups
 * never reach them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torsavan.Layout.Scoring;

/// <summary>The request shape, one entry per member.  Derived from
/// the model types by hand, not by reflection, so the extractor's
/// inputs are visible rather than implied.</summary>
internal static class RequestSchema
{
    /// <summary>
    /// Short aliases keep the tree readable; as constants they need no initialization, so they are
    /// usable inside Root's field initializer wherever it is declared.
    /// </summary>
    private const MemberPresence Req = MemberPresence.Required;
    private const MemberPresence Opt = MemberPresence.Optional;

    /// <summary>
    /// The three builders differ only in the MemberClass they stamp: S marks semantic, P provenance
    /// and C container. Omitting children leaves params as an empty array, which makes the member a
    /// leaf and stops Walk's recursion there.
    /// </summary>
    private static SchemaMember S(string name, MemberPresence p, MemberKind k,
        params SchemaMember[] members)
        => new(name, MemberClass.Semantic, p, k, members);
    /// <summary>
    /// In Root, provenance members appear only under options: fontSource, budget units, the seed
    /// and exploration-order values, and the engine version value.
    /// </summary>
    private static SchemaMember P(string name,  MemberPresence p, MemberKind k,
        params SchemaMember[] members)
        => new(name, MemberClass.Provenance, p, k, members);
    private static SchemaMember C(string name, MemberPresence p, MemberKind k,
        params SchemaMember[] members)
        => new(name, MemberClass.Container, p, k, members);

    /// <summary>
    /// Returns a new array on every call, so node text, lane header text and edge labels get
    /// separate but identical member sets; within the required font container, sizePt is required
    /// and family optional.
    /// </summary>
    private static SchemaMember[] TextBlock()
        => [
            S("text", Opt, MemberKind.String),
            C("font", Req, MemberKind.Object,
                S("family", Opt, MemberKind.String),
                S("sizePt", Req, MemberKind.Number)),
            C("style", Opt, MemberKind.Object,
                S("bold", Opt, MemberKind.Bool),
                S("italic", Opt, MemberKind.Bool),
                S("alignment", Opt, MemberKind.String)),
        ];

    /// <summary>
    /// All four coordinates are required; the same shape serves the canvas inner rectangle and
    /// obstacle bounds in Root, as well as boxes in the geometry arrays.
    /// </summary>
    private static SchemaMember[] Box()
        => [
            S("x", Req, MemberKind.Number),
            S("y", Req, MemberKind.Number),
            S("width", Req, MemberKind.Number),
            S("height", Req, MemberKind.Number),
        ];

    /// <summary>
    /// Canvas is used both at the root and inside intent, so its members exist under two paths, for
    /// example canvas.innerRect.x and intent.canvas.innerRect.x.
    /// </summary>
    private static SchemaMember[] Canvas()
        => [
            C("slideSize", Opt, MemberKind.Object,
                S("width", Req, MemberKind.Number),
                S("height", Req, MemberKind.Number)),
            C("innerRect", Opt, MemberKind.Object, Box()),
        ];

    /// <summary>
    /// Every declared member, depth-first, keyed by its dotted path; the
    /// members of an array's elements are addressed under a "[]" suffix.
    /// </summary>
    public static IEnumerable<(string, SchemaMember)> All()
        => Walk(Root, "");

    /// <summary>
    /// Walks pre-order: a member's path is yielded before its children. Only MemberKind.Array
    /// members add the "[]" segment for their children, so intent.nodes is yielded as itself and
    /// its id as intent.nodes[].id, while an EmptyArray member such as pinTransitions gets no
    /// suffix.
    /// </summary>
    private static IEnumerable<(string, SchemaMember)> Walk(SchemaMember[] members, string prefix)
    {
        foreach (var m in members)
        {
            // An empty prefix marks the root level, so top-level names carry no leading dot.
            var path = prefix.Length == 0 ? m.Name : prefix + "." + m.Name;
            yield return (path, m);
            var descend = m.Kind == MemberKind.Array ? path + "[]" : path;
            foreach (var e in Walk(m.Members, descend))
                yield return e;
        }
    }

    /// <summary>
    /// Finds a member by exact, case-sensitive path with "[]" after each array segment, e.g.
    /// intent.edges[].label.font.sizePt. Each call walks the tree from the start and returns the
    /// first match in walk order; an unknown path gives null rather than throwing.
    /// </summary>
    public static SchemaMember? At(string path)
    {
        foreach (var (candidate, member) in All())
        {
            if (string.Equals(candidate, path, StringComparison.Ordinal))
                return member;
        }
        return null;
    }

    /// <summary>
    /// Lists the child names of the object at objectPath. An empty path gives the root names
    /// intent, canvas, options and references. A path ending in "[]" names an array's element:
    /// intent.edges[] yields id, from, to, direction, label, fromSide and toSide. A leaf path such
    /// as intent.direction passes the checks and returns an empty array.
    /// </summary>
    public static string[] Names(string objectPath)
    {
        if (objectPath.Length == 0)
            return Root.Select(m => m.Name).ToArray();

        var isArray = objectPath.EndsWith("[]", StringComparison.Ordinal);
        // Strip the trailing "[]" so the lookup uses the array member's own path, which Walk
        // yields without the suffix.
        var memberPath = isArray ? objectPath[..^2] : objectPath;
        // An unknown path throws here, unlike At, which returns null.
        var member = At(memberPath)
            ?? throw new InvalidOperationException($"no schema member at '{objectPath}'");
        // The suffix must match the kind: intent.edges alone throws, and so does intent.canvas[];
        // pinTransitions, being EmptyArray rather than Array, can only be named without the
        // suffix, and then yields no names.
        if (isArray != (member.Kind == MemberKind.Array))
            throw new InvalidOperationException($"'{objectPath}' does not name an object");
        return member.Members.Select(x => x.Name).ToArray();
    }

    /// <summary>The request's root members.</summary>
    public static readonly SchemaMember[] Root =
    [
        C("intent", Req, MemberKind.Object,
            C("nodes", Req, MemberKind.Array,
                S("id", Req, MemberKind.String),
                S("kind", Req, MemberKind.String),
                S("laneId", Opt, MemberKind.String),
                S("wrap", Opt, MemberKind.String),
                C("text", Req, MemberKind.Object, TextBlock()),
                C("sizePolicy", Req, MemberKind.Object,
                    S("kind", Req, MemberKind.String),
                    C("floor", Req, MemberKind.Object,
                        S("width", Req, MemberKind.Number),
                        S("height", Req, MemberKind.Number)))),
            C("lanes", Req, MemberKind.Array,
                S("id", Req, MemberKind.String),
                S("label", Opt, MemberKind.String),
                S("authoredOrder", Opt, MemberKind.Integer),
                C("headerText", Opt, MemberKind.Object, TextBlock()),
                S("orientation", Opt, MemberKind.String),
                S("headerSide", Opt, MemberKind.String),
                S("headerBandPt", Opt, MemberKind.Number)),
            C("edges", Req, MemberKind.Array,
                S("id", Req, MemberKind.String),
                S("from", Req, MemberKind.String),
                S("to", Req, MemberKind.String),
                S("direction", Req, MemberKind.String),
                C("label", Opt, MemberKind.Object, TextBlock()),
                S("fromSide", Opt, MemberKind.String),
                S("toSide", Opt, MemberKind.String)),
            C("pins", Opt, MemberKind.Array,
                S("kind", Req, MemberKind.String),
                S("nodeId", Req, MemberKind.String),
                C("centre", Req, MemberKind.Object,
                    S("x", Req, MemberKind.Number),
                    S("y", Req, MemberKind.Number))),
            C("pinTransitions", Opt, MemberKind.EmptyArray),
            C("obstacles", Opt, MemberKind.Array,
                S("id", Req, MemberKind.String),
                C("bounds", Req, MemberKind.Object, Box())),
            S("direction", Req, MemberKind.String),
            C("canvas", Opt, MemberKind.Object, Canvas()),
            S("floorPt", Opt, MemberKind.Number)),
        C("canvas", Opt, MemberKind.Object, Canvas()),
        C("options", Opt, MemberKind.Object,
            S("mode", Opt, MemberKind.String),
            P("fontSource", Opt, MemberKind.String),
            C("budget", Opt, MemberKind.Object,
                P("units", Req, MemberKind.Integer)),
            C("seed", Opt, MemberKind.Object,
                P("seed", Req, MemberKind.Integer),
                P("explorationOrderVersion", Req, MemberKind.String)),
            C("engineVersion", Opt, MemberKind.Object,
                P("value", Req, MemberKind.String))),
        C("references", Opt, MemberKind.Object,
            S("previousValidGeometry", Opt, MemberKind.NullOnly),
            S("currentFixedGeometry", Opt, MemberKind.NullOnly),
            S("planHint", Opt, MemberKind.NullOnly))];

    /// <summary>SlideObstacle's own members.</summary>
    public static readonly SchemaMember[] SlideObstacleMembers =
    [
        S("isBackground", Opt, MemberKind.Bool),
        S("clearancePt", Opt, MemberKind.Number),
        C("placeholder", Opt, MemberKind.Object,
            S("kind", Req, MemberKind.String),
            S("hasText", Req, MemberKind.Bool)),
    ];

    /// <summary>A loose node's own members.</summary>
    public static readonly SchemaMember[] LooseNodeMembers =
    [
        C("loose", Opt, MemberKind.Object,
            C("authoredTopLeft", Req, MemberKind.Object,
                S("x", Req, MemberKind.Number),
                S("y", Req, MemberKind.Number))),
    ];

    /// <summary>An icon node's own members.</summary>
    public static readonly SchemaMember[] IconNodeMembers =
    [
        C("icon", Opt, MemberKind.Object,
            S("mode", Req, MemberKind.String),
            S("position", Opt, MemberKind.String),
            C("size", Req, MemberKind.Object,
                S("fontRatio", Opt, MemberKind.Number),
                S("scale", Opt, MemberKind.Number),
                S("fixedPt", Opt, MemberKind.Number)),
            S("gapPt", Req, MemberKind.Number),
            S("fontPt", Opt, MemberKind.Number)),
    ];

    /// <summary>A box node's own members.</summary>
    public static readonly SchemaMember[] BoxNodeMembers =
    [
        C("box", Opt, MemberKind.Object, Box()),
    ];

    /// <summary>The current geometry block: slide size, node boxes, lane
    /// bounds, edge routes and label boxes.</summary>
    public static readonly SchemaMember[] CurrentGeometryMembers =
    [
        C("currentGeometry", Opt, MemberKind.Object,
            C("slideSize", Opt, MemberKind.Object,
                S("width", Req, MemberKind.Number),
                S("height", Req, MemberKind.Number)),
            C("nodes", Opt, MemberKind.Array,
                S("nodeId", Req, MemberKind.String),
                C("box", Req, MemberKind.Object, Box()),
                S("fontPt", Opt, MemberKind.Number),
                S("lineCount", Opt, MemberKind.Integer)),
            C("lanes", Opt, MemberKind.Array,
                S("laneId", Req, MemberKind.String),
                C("bounds", Req, MemberKind.Object, Box()),
                C("headerBand", Opt, MemberKind.Object, Box()),
                S("headerFontPt", Opt, MemberKind.Number)),
            C("routes", Opt, MemberKind.Array,
                S("edgeId", Req, MemberKind.String),
                C("from", Req, MemberKind.Object,
                    S("nodeId", Req, MemberKind.String),
                    S("side", Req, MemberKind.String)),
                C("to", Req, MemberKind.Object,
                    S("nodeId", Req, MemberKind.String),
                    S("side", Req, MemberKind.String)),
                C("points", Req, MemberKind.Array,
                    S("x", Req, MemberKind.Number),
                    S("y", Req, MemberKind.Number))),
            C("labels", Opt, MemberKind.Array,
                S("edgeId", Req, MemberKind.String),
                C("box", Req, MemberKind.Object, Box()),
                S("fontPt", Opt, MemberKind.Number))),
    ];

    /// <summary>The ordering block's members.</summary>
    public static readonly SchemaMember[] OrderingMembers =
    [
        C("ordering", Opt, MemberKind.Array,
            S("target", Req, MemberKind.String),
            S("relation", Req, MemberKind.String),
            S("anchor", Req, MemberKind.String),
            S("weight", Opt, MemberKind.Number)),
    ];
}
