/*
 * Validates host-native measurement records held as JNode trees and models how a host call
 * projects to an EMU placement. Identity and NeedIdentity check exact member sets, member types,
 * hash formats, enum values and fixed values. Query and NeedQuery first require canonical JSON,
 * then validate the nested identity and compare the text's SHA-256 against it. Query also requires
 * the host call to be the binary32 rounding of the intended box, and the realized and capture
 * members to match the projection's prediction. Most failures are raised through Bad as
 * QueryRefused refusals; an unsupported capture context and non-dyadic or out-of-range box values
 * in the projection helpers raise other exceptions.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The typed host-native record shapes: the identity, query and box checks
/// and the pure projection model. No method here touches a live host.
/// </summary>
public static class NativeShape
{
    public const string Binding = "exact-dyadic/1";
    public const string Schema = "host-native-records/2";
    public const string DeclarationRule = "label-corner-preserving/1";
    /// <summary>
    /// 3175 × 4 = 12700 = EmuPerPoint, which fits the pxPerPt of 4 that Query demands; Query uses
    /// it as the modulus for the capture phase.
    /// </summary>
    public const long EmuPerPixel = 3175;
    public const long EmuPerPoint = 12700;
    /// <summary>
    /// The one member the identity must carry when the purpose flag is set, and must lack
    /// otherwise.
    /// </summary>
    public const string PurposeMember = "measurementPurpose";

    /// <summary>
    /// Every check below reports through this, so a rule name plus an optional detail is the whole
    /// of a refusal's content.
    /// </summary>
    static NativeRefusal Bad(string rule, string detail = "") =>
        new(NativeVerdict.QueryRefused, rule, detail);

    /// <summary>A fraction the typed decode refuses is a refused query,
    /// not an internal fault.</summary>
    public static Exact Fraction(JNode d)
    {
        // The decode's own rule name is kept, so the caller still learns which fraction rule
        // failed.
        try { return TypedFraction.Value(d); }
        catch (FractionRefusal f) { throw Bad(f.Rule); }
    }

    /// <summary>
    /// Exact member set: a non-object fails, and so does any extra member, because the count must
    /// match; e.g. {b,l,r,t,x} against [b,l,r,t] has count 5 and fails.
    /// </summary>
    public static bool HasKeys(JNode node, IReadOnlyCollection<string> keys) =>
        node is JObj o && o.Count == keys.Count && keys.All(o.Has);

    /// <summary>
    /// The member-set check comes first, so every later o[k] lookup is known to find its member.
    /// </summary>
    public static void Identity(JNode idn, bool purpose)
    {
        if (idn is not JObj o) throw Bad("IdentityNotObject");
        // The host and hostless encodings differ by exactly this one member.
        var expected = purpose ? [.. IdentityKeys, PurposeMember] : IdentityKeys;
        if (!HasKeys(o, expected))
        {
            // Only the extras are examined for unit suffixes, so an extra "widthMpt" is reported
            // as UnitKeyInIdentity with detail "widthMpt" rather than as a general membership
            // error.
            var extra = o.Keys.Where(k => !expected.Contains(k, StringComparer.Ordinal)).ToList();
            if (extra.Any(k => k.EndsWith("Mpt", StringComparison.Ordinal)
                || k.EndsWith("Cpt", StringComparison.Ordinal)))
                throw Bad("UnitKeyInIdentity", string.Join(",", extra));
            throw Bad("IdentityMembers",
                $"extra {string.Join(",", extra)} missing "
                + string.Join(",", expected.Where(k => !o.Has(k))));
        }
        // The decoded values are discarded; each call is made only so that an undecodable fraction
        // refuses the query.
        foreach (var k in new[] { "width", "height", "size" }) Fraction(o[k]);
        if (!HasKeys(o["margins"], ["b", "l", "r", "t"])) throw Bad("MarginsMembers");
        foreach (var k in new[] { "l", "r", "t", "b" }) Fraction(o["margins"][k]);
        var paragraph = o["paragraph"];
        if (!HasKeys(paragraph, ParagraphKeys)) throw Bad("ParagraphMembers");
        foreach (var k in ParagraphFractions) Fraction(paragraph[k]);
        foreach (var k in ParagraphInts)
            if (!paragraph[k].IsInt) throw Bad("ParagraphType", k);
        foreach (var k in ParagraphBools)
            if (paragraph[k] is not JBool) throw Bad("ParagraphType", k);
        var capture = o["capture"];
        if (!HasKeys(capture, CaptureKeys)) throw Bad("CaptureMembers");
        // "projection" must be a string; the other five capture members must be integers.
        foreach (var k in CaptureKeys)
            if (k == "projection" ? capture[k] is not JStr : !capture[k].IsInt)
                throw Bad("CaptureType", k);
        foreach (var k in new[] { "preset", "rotationDeg", "autofit" })
            if (!o[k].IsInt) throw Bad("IdentityType", k);
        if (o["adjustments"] is not JArr adj || adj.Items.Any(a => !a.IsInt))
            throw Bad("IdentityType", "adjustments");
        foreach (var k in new[] { "bold", "italic", "wrap" })
            if (o[k] is not JBool) throw Bad("IdentityType", k);
        foreach (var k in new[]
        {
            "alignment", "anchor", "convention", "epoch", "faceExpected", "faceMapId",
            "faceRequested", "hostId", "hostState", "orientation", "role", "textSha256", "themeId",
        })
            if (o[k] is not JStr) throw Bad("IdentityType", k);
        // These members are already known to be strings, so reading Str here is valid.
        foreach (var k in new[] { "hostId", "faceMapId", "textSha256" })
            if (!IsHash(o[k].Str)) throw Bad("IdentityHashFormat", k);
        // Enum values are compared ordinally, so "Node" is refused where "node" is allowed.
        foreach (var (k, allowed) in Enums)
            if (!allowed.Contains(o[k].Str, StringComparer.Ordinal)) throw Bad("IdentityEnum", k);
        // autofit has already passed the integer check; this narrows it to exactly 0.
        if (o["alignment"].Str != "centre" || o["anchor"].Str != "middle"
            || !JNode.Same(o["autofit"], JNode.Of(0)))
            throw Bad("IdentityFixedValue");
        // The convention is derived from the theme: themeId "t" requires exactly
        // "host-native/t/1".
        if (o["convention"].Str != "host-native/" + o["themeId"].Str + "/1")
            throw Bad("ConventionNotOfTheme");
        // When the purpose flag is set, the purpose value must be one of NativeRules.Purposes,
        // again compared ordinally.
        if (purpose && (o[PurposeMember] is not JStr p
                        || !NativeRules.Purposes.Contains(p.Value, StringComparer.Ordinal)))
            throw Bad("IdentityEnum", PurposeMember);
    }

    /// <summary>
    /// Follows the same order as Identity over a different key set: there are no width, height or
    /// capture members, but there are floor, probe and grid fractions, integer counts and a rule
    /// string.
    /// </summary>
    public static void NeedIdentity(JNode idn)
    {
        if (idn is not JObj o) throw Bad("NeedIdentityNotObject");
        if (!HasKeys(o, NeedIdentityKeys))
        {
            var extra = o.Keys.Where(k => !NeedIdentityKeys.Contains(k, StringComparer.Ordinal)).ToList();
            if (extra.Any(k => k.EndsWith("Mpt", StringComparison.Ordinal)
                || k.EndsWith("Cpt", StringComparison.Ordinal)))
                throw Bad("UnitKeyInIdentity", string.Join(",", extra));
            throw Bad("NeedIdentityMembers",
                $"extra {string.Join(",", extra)} missing "
                + string.Join(",", NeedIdentityKeys.Where(k => !o.Has(k))));
        }
        foreach (var k in new[] { "size", "floorWidth", "floorHeight", "probeHeight", "grid" })
            Fraction(o[k]);
        if (!HasKeys(o["margins"], ["b", "l", "r", "t"])) throw Bad("MarginsMembers");
        foreach (var k in new[] { "l", "r", "t", "b" }) Fraction(o["margins"][k]);
        var paragraph = o["paragraph"];
        if (!HasKeys(paragraph, ParagraphKeys)) throw Bad("ParagraphMembers");
        foreach (var k in ParagraphFractions) Fraction(paragraph[k]);
        foreach (var k in ParagraphInts)
            if (!paragraph[k].IsInt) throw Bad("ParagraphType", k);
        foreach (var k in ParagraphBools)
            if (paragraph[k] is not JBool) throw Bad("ParagraphType", k);
        foreach (var k in new[]
        {
            "preset", "rotationDeg", "autofit", "level", "paragraphs", "breakOpportunities",
        }) if (!o[k].IsInt) throw Bad("NeedIdentityType", k);
        if (o["adjustments"] is not JArr adj || adj.Items.Any(a => !a.IsInt))
            throw Bad("NeedIdentityType", "adjustments");
        foreach (var k in new[] { "bold", "italic", "wrap" })
            if (o[k] is not JBool) throw Bad("NeedIdentityType", k);
        foreach (var k in new[]
        {
            "alignment", "anchor", "convention", "epoch", "faceExpected", "faceMapId",
            "faceRequested", "hostId", "hostState", "orientation", "role", "rule", "textSha256",
            "themeId",
        })
            if (o[k] is not JStr) throw Bad("NeedIdentityType", k);
        foreach (var k in new[] { "hostId", "faceMapId", "textSha256" })
            if (!IsHash(o[k].Str)) throw Bad("IdentityHashFormat", k);
        foreach (var (k, allowed) in Enums)
            if (!allowed.Contains(o[k].Str, StringComparer.Ordinal)) throw Bad("IdentityEnum", k);
        // These narrow the shared checks further: a need identity must be a wrapping node whose
        // rule NativeQueries.IsNeedRule accepts.
        if (o["role"].Str != "node" || o["wrap"] is not JBool { Value: true }
            || !NativeQueries.IsNeedRule(o["rule"].Str)) throw Bad("NeedIdentityFixedValue");
        if (o["alignment"].Str != "centre" || o["anchor"].Str != "middle"
            || !JNode.Same(o["autofit"], JNode.Of(0)))
            throw Bad("IdentityFixedValue");
        if (o["convention"].Str != "host-native/" + o["themeId"].Str + "/1")
            throw Bad("ConventionNotOfTheme");
        // Zero paragraphs or a level of 0 is refused, while zero break opportunities is allowed.
        if (o["level"].Number() < Exact.Of(1) || o["paragraphs"].Number() < Exact.Of(1)
            || o["breakOpportunities"].Number() < Exact.Of(0))
            throw Bad("NeedIdentityRange");
    }

    public static void NeedQuery(JNode q)
    {
        // The canonical check runs before any member check, so non-canonical input is always
        // reported as NonCanonicalValue, with the shape exception's message as the detail.
        try { RecordJson.Canonical(q); }
        catch (RecordShapeException e) { throw Bad("NonCanonicalValue", e.Message); }
        if (!HasKeys(q, NeedQueryKeys)) throw Bad("QueryMembers");
        if (q["query"].Str != "need" || q["text"] is not JStr text) throw Bad("QueryKindOrText");
        NeedIdentity(q["needIdentity"]);
        // NeedIdentity has already confirmed that textSha256 is a 64-digit lowercase hex string,
        // so a mismatch here means the text differs.
        if (RecordJson.TextSha256(text.Value) != q["needIdentity"]["textSha256"].Str)
            throw Bad("TextHashMismatch");
    }

    /// <summary>
    /// A box has exactly height, left, top and width, and each must decode as a fraction.
    /// </summary>
    public static void Box(JNode b)
    {
        if (!HasKeys(b, BoxKeys)) throw Bad("BoxMembers");
        foreach (var k in BoxKeys) Fraction(b[k]);
    }

    /// <summary>
    /// Whether <paramref name="path"/> leads to a number that is a member of
    /// the <b>typed fraction field</b>: <c>dependency/*</c>, a purpose's probe
    /// evidence, the intended and hostCall geometries whole, the permitted
    /// region, a bound host, or a box or margin or paragraph value of the
    /// identity.
    /// </summary>
    public static bool FractionPath(IReadOnlyList<object> path, bool purpose)
    {
        // A root array index, or an empty path, is never a fraction slot.
        if (path.Count == 0 || path[0] is not string head) return false;
        if (head == "dependency") return true;
        if (purpose && head == "probeEvidence") return true;
        // These sections are whole typed boxes, so a typed fraction member
        // appears at exactly [section, key].
        if ((head == "intended" || head == "hostCall" || head == "permittedRegionEmu"
             || head == "boundHost") && path.Count == 2) return true;
        // Accepts paths such as ["intent","transferDomainCheck","capturedBoxPt",2], where the last
        // element is an array index.
        if (head == "intent" && path.Count == 4
                             && path[1] is string d && d == "transferDomainCheck"
                             && path[2] is string v && (v == "capturedBoxPt" || v == "requestedBoxPt")
                             && path[3] is int) return true;
        if (head == "intent" && path.Count == 3
                             && path[1] is string n && (n == "intended" || n == "hostCall")) return true;
        // The guard value itself is a single fraction at the top level.
        if (head == "guard" && path.Count == 1) return true;
        if ((head == "identity" || head == "readBack") && path.Count == 2
            && path[1] is string w && (w == "width" || w == "height" || w == "size")) return true;
        // Any key under margins is accepted at this depth; the key set itself is checked by the
        // identity validators.
        if ((head == "identity" || head == "readBack") && path.Count == 3
            && path[1] is "margins") return true;
        if ((head == "identity" || head == "readBack") && path.Count == 3
            && path[1] is "paragraph"
            && path[2] is string f && ParagraphFractions.Contains(f)) return true;
        return false;
    }

    /// <summary>
    /// Walks every fraction object, reporting the path to one that sits
    /// outside a fraction slot. Map keys are never slots.
    /// </summary>
    public static void Fractions(JNode x, List<object> path, bool purpose)
    {
        // The path list is shared across the recursion. Each Add is paired with a RemoveAt, so a
        // call that completes leaves the list as it found it; a refusal leaves the deeper entries
        // in place.
        if (x is JObj o)
        {
            // Either "num" or "den" alone marks an object as a fraction, and recursion stops
            // there, so nested members are never walked.
            if (o.Has("num") || o.Has("den"))
            {
                // A fraction outside the typed fraction field carries its own
                // path, recorded before the typed decode's verdict.
                if (!FractionPath(path, purpose)) throw Bad(
                    "FractionOutsideTypedField", string.Join("/", path));
                Fraction(o);
                return;
            }
            foreach (var (key, value) in o.Members)
            {
                path.Add(key);
                Fractions(value, path, purpose);
                path.RemoveAt(path.Count - 1);
            }
        }
        else if (x is JArr a)
            for (var i = 0; i < a.Count; i++)
            {
                path.Add(i);
                Fractions(a[i], path, purpose);
                path.RemoveAt(path.Count - 1);
            }
    }

    /// <summary>
    /// Exactly 64 lowercase hex digits.
    /// </summary>
    public static bool IsHash(string s)
    {
        // Rejects uppercase digits and any length other than 64, e.g. 63 or 65 characters.
        return s.Length == 64 && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    // ---- The pure projection model ----

    /// <summary>Rounds to the nearest binary32 value; dyadic by construction.</summary>
    public static Exact Binary32Of(Exact v)
    {
        // A value whose denominator is not a power of two, such as 1/3, fails here, before
        // rounding is tried.
        var d = v.ToDyadic()
            ?? throw new RecordShapeException("a box value that is not dyadic");
        var r = Binary32.Round(d) ?? throw new RecordShapeException("a box value beyond the binary32 range");
        return Exact.FromDyadic(r);
    }

    /// <summary>
    /// Throws, rather than returning false, for values that are non-dyadic or beyond the binary32
    /// range.
    /// </summary>
    public static bool IsBinary32(Exact v) => Binary32Of(v) == v;

    static Dyadic DyadicOf(Exact v) =>
        v.ToDyadic() ?? throw new RecordShapeException("a box value that is not dyadic");

    /// <summary>
    /// Arguments are taken in left, top, width, height order, whatever order the members have in
    /// the object.
    /// </summary>
    public static HostCall Call(JNode box) =>
        new(DyadicOf(Fraction(box["left"])), DyadicOf(Fraction(box["top"])),
            DyadicOf(Fraction(box["width"])), DyadicOf(Fraction(box["height"])));

    /// <summary>
    /// Returns null when the projection gives no placement; QueryFor treats that as a host call
    /// outside the projection's domain.
    /// </summary>
    public static JObj? Predicted(JNode hostCall) =>
        PptEmuProjection.Instance.Predict(Call(hostCall)) is { } q ? Placement(q) : null;

    /// <summary>
    /// Member names match RealizedKeys, so a prediction can be compared directly with a query's
    /// realized object.
    /// </summary>
    public static JObj Placement(HostPlacement p) => new(
        ("extCxEmu", JNode.Of(p.ExtCxEmu)), ("extCyEmu", JNode.Of(p.ExtCyEmu)),
        ("offXEmu", JNode.Of(p.OffXEmu)), ("offYEmu", JNode.Of(p.OffYEmu)));

    public static void Query(JNode q, bool purpose)
    {
        try { RecordJson.Canonical(q); }
        catch (RecordShapeException e) { throw Bad("NonCanonicalValue", e.Message); }
        if (!HasKeys(q, QueryKeys)) throw Bad("QueryMembers");
        if (q["query"].Str != "record" || q["text"] is not JStr text) throw Bad("QueryKindOrText");
        var identity = q["identity"];
        Identity(identity, purpose);
        Box(q["intended"]);
        Box(q["hostCall"]);
        var realized = q["realized"];
        // realized must have exactly the four placement members, and each must be an integer.
        if (!HasKeys(realized, RealizedKeys) || RealizedKeys.Any(k => !realized[k].IsInt))
            throw Bad("RealizedMembers");
        if (RecordJson.TextSha256(text.Value) != identity["textSha256"].Str)
            throw Bad("TextHashMismatch");
        var capture = identity["capture"];
        // A different capture scale or projection gives the UnsupportedContext verdict instead of
        // a refused query, so callers can tell an unsupported context apart from a malformed one.
        if (!JNode.Same(capture["pxPerPt"], JNode.Of(4)) || capture["projection"].Str != "ppt-emu/1")
            throw new NativeRefusal(NativeVerdict.UnsupportedContext, "UnsupportedCaptureContext", "");
        var hostCall = BoxKeys.ToDictionary(k => k, k => Fraction(q["hostCall"][k]), StringComparer.Ordinal);
        // Each host call value must already be exactly representable as binary32.
        if (hostCall.Values.Any(v => !IsBinary32(v))) throw Bad("HostCallNotFloat32");
        // Rounding each intended value must reproduce the host call exactly; e.g. an intended
        // width of 1/10 must appear in the host call as its nearest binary32 value.
        if (BoxKeys.Any(k => Binary32Of(Fraction(q["intended"][k])) != hostCall[k]))
            throw Bad("HostCallNotFloat32OfIntended");
        // Only the size is tied to the identity; left and top are not compared.
        if (hostCall["width"] != Fraction(identity["width"])
            || hostCall["height"] != Fraction(identity["height"]))
            throw Bad("IdentityBoxDiffersFromHostCall");
        if (!JNode.Same(Predicted(q["hostCall"]), realized))
            throw Bad("RealizedNotProjectionOfHostCall");
        // Each capture phase is the realized offset modulo one pixel: offXEmu 10000 gives 10000 −
        // 3 × 3175 = 475, so phaseXemu must be 475.
        var pixel = Exact.Of(EmuPerPixel);
        if (!JNode.Same(capture["realizedCxEmu"], realized["extCxEmu"])
            || !JNode.Same(capture["realizedCyEmu"], realized["extCyEmu"])
            || capture["phaseXemu"].Number() != realized["offXEmu"].Number().Modulo(pixel)
            || capture["phaseYemu"].Number() != realized["offYEmu"].Number().Modulo(pixel))
            throw Bad("CaptureNotProjectionOfHostCall");
    }

    /// <summary>
    /// Builds a record query whose realized member is the projection's prediction, so a query built
    /// from a well-formed observation passes the projection comparisons in Query.
    /// </summary>
    public static JObj QueryFor(JObj observation, string text) => new(
        ("hostCall", observation["hostCall"]), ("identity", observation["identity"]),
        ("intended", observation["intended"]), ("query", JNode.Of("record")),
        ("realized", (JNode)(Predicted(observation["hostCall"])
            ?? throw new RecordShapeException("the host call lies outside the projection's domain"))),
        ("text", JNode.Of(text)));

    /// <summary>
    /// Sorted in ordinal order; when the purpose flag is set, Identity appends PurposeMember to
    /// this list.
    /// </summary>
    public static readonly string[] IdentityKeys =
    [
        "adjustments", "alignment", "anchor", "autofit", "bold", "capture",
        "convention", "epoch", "faceExpected", "faceMapId", "faceRequested",
        "height", "hostId", "hostState", "italic", "margins", "orientation",
        "paragraph", "preset", "role", "rotationDeg", "size", "textSha256",
        "themeId", "width", "wrap",
    ];

    /// <summary>
    /// Checked as an exact member set inside identity.capture.
    /// </summary>
    public static readonly string[] CaptureKeys =
        ["phaseXemu", "phaseYemu", "projection", "pxPerPt", "realizedCxEmu", "realizedCyEmu"];
    // Sorted by UTF-8 bytes: byte order agrees with StringComparer.Ordinal
    // here because every name is 7-bit ASCII.
    public static readonly string[] ParagraphFractions =
        ["firstLineIndent", "leftIndent", "rightIndent", "spaceAfter", "spaceBefore", "spaceWithin"];
    public static readonly string[] ParagraphInts =
        ["baselineAlignment", "bulletType", "indentLevel", "tabStops", "textDirection"];
    public static readonly string[] ParagraphBools =
        ["bulletVisible", "farEastLineBreakLevel", "hangingPunctuation", "lineRuleAfter",
         "lineRuleBefore", "lineRuleWithin", "westernWordWrap"];
    /// <summary>
    /// Sorted ordinally; Box, Call and Query all index boxes by these names.
    /// </summary>
    public static readonly string[] BoxKeys = ["height", "left", "top", "width"];
    public static readonly string[] RealizedKeys = ["extCxEmu", "extCyEmu", "offXEmu", "offYEmu"];

    public static readonly string[] QueryKeys =
        ["hostCall", "identity", "intended", "query", "realized", "text"];
    public static readonly string[] RequiredObservation =
    [
        "acquisition", "boundHost", "breakOpportunities", "evidence", "exportExtentEmu",
        "guard", "guardDoubled", "hostCall", "identity", "identityHash", "inkEmu",
        "inkTouchesWindowEdge", "intended", "lines", "mandatoryLines", "nativeBreaks",
        "nativeParagraphs", "observationId", "outsideWindowInk", "paragraphs",
        "permittedRegionEmu", "predicted", "readBack", "realized", "referenceObservationId",
        "status", "statusReason", "textClass", "type", "visibility", "wallUs", "writtenText",
    ];
    /// <summary>
    /// Exactly the IdentityKeys names without capture, height and width; every name also appears in
    /// NeedIdentityKeys.
    /// </summary>
    public static readonly string[] NeedProbeShared =
    [
        "adjustments", "alignment", "anchor", "autofit", "bold", "convention", "epoch",
        "faceExpected", "faceMapId", "faceRequested", "hostId", "hostState", "italic",
        "margins", "orientation", "paragraph", "preset", "role", "rotationDeg", "size",
        "textSha256", "themeId", "wrap",
    ];
    public static readonly string[] NeedIdentityKeys =
    [
        "adjustments", "alignment", "anchor", "autofit", "bold", "breakOpportunities",
        "convention", "epoch", "faceExpected", "faceMapId", "faceRequested", "floorHeight",
        "floorWidth", "grid", "hostId", "hostState", "italic", "level", "margins",
        "orientation", "paragraph", "paragraphs", "preset", "probeHeight", "role",
        "rotationDeg", "rule", "size", "textSha256", "themeId", "wrap",
    ];
    public static readonly string[] NeedQueryKeys = ["needIdentity", "query", "text"];
    public static readonly string[] RequiredNeedObservation =
    [
        "candidateWidth", "needHash", "needIdentity", "observationId", "probeObservationId",
        "probeRetried", "status", "statusReason", "steps", "type",
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below the three arrays it
    /// concatenates, or it would read them as null.
    /// </summary>
    static readonly string[] ParagraphKeys =
        ParagraphFractions.Concat(ParagraphInts).Concat(ParagraphBools)
            .Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Shared by both identity validators; a member absent from this map is not checked against any
    /// list of values.
    /// </summary>
    static readonly Dictionary<string, string[]> Enums = new(StringComparer.Ordinal)
    {
        ["role"] = ["node", "label", "header"],
        ["faceRequested"] = ["slot:body", "slot:heading"],
        ["orientation"] = ["horizontal", "upward", "downward"],
    };
}
