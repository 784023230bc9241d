/*
 * Validates a set of native measurement snapshot documents and overlay documents, then answers
 * record and need queries against them. Assemble loads every snapshot in ordinal file order,
 * checking hashes, themes, texts and each observation's shape, and indexes record and need
 * observations by id and by identity hash. Overlays then add downgrades and
 * reference-transformation declarations; the declarations are cross-checked against native
 * evidence files before any downgrade is applied. Each record's effective status is computed on
 * demand by EffectivePre, which recurses through referenceObservationId, runs FieldStatus and
 * caches the result in _pre, while _post holds any downgraded status that takes precedence.
 * Answer, AnswerNeed, Statuses and NeedStatuses all read these maps, and an optional
 * NativeBaseline lets a later assembly reuse observations and field outcomes that were already
 * checked.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Torsavan.Layout.Measurement;

/// <summary>Assembles native measurement snapshots and overlays into one record set:
/// validates every observation, derives each one's effective status, and answers
/// measurement and need queries.</summary>
public sealed class NativeRecordSet
{
    /// <summary>
    /// Higher rank is worse. Complete and CompleteNoInk share rank 0, so Worse treats them as
    /// equal. A status string outside these four keys has no rank: EffectivePre maps it to Invalid,
    /// and the downgrade pass refuses it.
    /// </summary>
    private static readonly Dictionary<string, int> Rank = new(StringComparer.Ordinal)
    {
        ["Complete"] = 0, ["CompleteNoInk"] = 0, ["Unverified"] = 1, ["Invalid"] = 2,
    };

    /// <summary>
    /// FieldStatus compares against this with a strict greater-than, so a read-back width, height,
    /// size or margin that differs from the identity by exactly 1/1000 still passes.
    /// </summary>
    private static readonly Exact ReadBackTolerance = Exact.Ratio(BigInteger.One, (BigInteger)1000);

    /// <summary>
    /// A downgrade entry whose snapshot value matches this prefix, for example
    /// "native-records-12/a.json", names a snapshot path directly. Any other value is taken
    /// relative to the overlay's first path segment.
    /// </summary>
    private static readonly Regex RecordsFolder = new("^native-records-[0-9]+/", RegexOptions.CultureInvariant);

    // Unicode White_Space code points.
    private static readonly HashSet<int> WhiteSpace = new(Enumerable.Range(9, 5)
        .Concat(new[] { 32, 133, 160, 5760 })
        .Concat(Enumerable.Range(8192, 11))
        .Concat(new[] { 8232, 8233, 8239, 8287, 12288 }));

    // White space without the no-break spaces.
    private static readonly HashSet<int> BreakSpace = new(WhiteSpace.Where(c => c is not (160 or 8199 or 8239)));

    /// <summary>
    /// A line that ends on one of these characters, with no breaking space on either side, is
    /// accepted as a hyphen seam. Its position goes into the expected nativeBreaks list instead of
    /// being reported as a BrokenWord.
    /// </summary>
    private static readonly HashSet<int> Hyphens = new() { 45, 8208, 8211, 8212 };

    // White space plus the information separators.
    private static readonly HashSet<int> SpaceLike = new(WhiteSpace.Concat(new[] { 28, 29, 30, 31 }));

    /// <summary>
    /// As with Rank, a higher number is worse. NeedStatus keeps whichever of the declared and the
    /// computed need status ranks higher.
    /// </summary>
    private static readonly Dictionary<string, int> NeedRank = new(StringComparer.Ordinal)
    {
        ["Answered"] = 0, ["Unverified"] = 1, ["Invalid"] = 2,
    };

    /// <summary>
    /// Index clamps JSON integers into these bounds before Slice bounds them again to the text
    /// length.
    /// </summary>
    private const long MaxIndex = 2305843009213693951L;
    private const long MinIndex = -2305843009213693952L;

    /// <summary>
    /// Kept as passed in. Load reads them in ordinal order of File, not in list order.
    /// </summary>
    private readonly IReadOnlyList<(string File, JNode Document)> _snapshots;
    /// <summary>
    /// Kept as passed in. Load orders them by File and dispatches on each overlay's Kind.
    /// </summary>
    private readonly IReadOnlyList<NativeOverlay> _overlays;
    /// <summary>
    /// Lookups of evidence and listings for plan, intent, native and search files. Every
    /// probe-evidence or declaration check that reads a file goes through it.
    /// </summary>
    private readonly NativeFiles _files;
    /// <summary>
    /// Rule switches that turn individual checks on or off. NativeRules.Current is used when
    /// Assemble receives null.
    /// </summary>
    public NativeRules Rules { get; }
    // One run's verification sharing; null reproduces the unbaselined behaviour.
    private readonly NativeBaseline? _baseline;

    // Need observations, keyed by observation id.
    private readonly Dictionary<string, (string File, int Position, JObj Observation)> _needObs = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each need hash to its need observation id. TryAdd in LoadNeed refuses a second
    /// observation for the same need, and AnswerNeed resolves queries through this map.
    /// </summary>
    private readonly Dictionary<string, string> _currentNeed = new(StringComparer.Ordinal);
    /// <summary>
    /// The snapshot texts object each need observation came from; NeedStatus looks up the need's
    /// text here.
    /// </summary>
    private readonly Dictionary<string, JObj> _needTextOf = new(StringComparer.Ordinal);

    // Request-need intents per intent file, first occurrence per hash.
    private readonly ConcurrentDictionary<string, Dictionary<string, JObj>> _intents =
        new(StringComparer.Ordinal);
    // Record intents per intent file, first occurrence per hash.
    private readonly ConcurrentDictionary<string, Dictionary<string, JObj>> _recordIntents =
        new(StringComparer.Ordinal);

    // Record observations, keyed by observation id.
    private readonly Dictionary<string, (string File, int Position, JObj Observation)> _obs = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each identity hash to its record observation id, across all snapshots. A second
    /// observation of the same identity refuses with IdentityAnsweredTwice, and Answer resolves a
    /// query by hashing its identity into this map.
    /// </summary>
    private readonly Dictionary<string, string> _current = new(StringComparer.Ordinal);
    /// <summary>
    /// The snapshot texts object for each record observation. FieldStatus reads it, and it is part
    /// of the baseline field key.
    /// </summary>
    private readonly Dictionary<string, JObj> _textOf = new(StringComparer.Ordinal);
    /// <summary>
    /// Declarations that passed the overlay pass, kept with their file and entry position so that
    /// Load can check each one against the native evidence afterwards.
    /// </summary>
    private readonly List<(string File, int Position, JObj Transformation)> _declarations = new();
    /// <summary>
    /// The (final id, reference id) pair of each declaration. FieldStatus lets such a pair differ
    /// in adjustments, and EffectivePre puts whether a pair is present into the baseline key.
    /// </summary>
    private readonly HashSet<(string, string)> _declared = new();

    // Pre-downgrade closure: status, pre-fields, phase-2 failures — plus the
    // post-downgrade status.
    private readonly Dictionary<string, (string Status, string ClaimStatus, List<string> PreFailures)> _pre =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Only Load's downgrade pass writes here. Each value is the worse of the status before the
    /// downgrade and the overlay's target status, and queries read it through EffectivePost.
    /// </summary>
    private readonly Dictionary<string, string> _post = new(StringComparer.Ordinal); // absent = pre

    /// <summary>
    /// Only stores its arguments. All validation happens in Load, which Assemble calls straight
    /// after construction.
    /// </summary>
    private NativeRecordSet(IReadOnlyList<(string File, JNode Document)> snapshots,
        IReadOnlyList<NativeOverlay> overlays, NativeFiles files, NativeRules? rules, NativeBaseline? baseline)
    {
        _snapshots = snapshots;
        _overlays = overlays;
        _files = files;
        Rules = rules ?? NativeRules.Current;
        _baseline = baseline;
    }

    /// <summary>
    /// Builds the set and runs Load once. The returned set has every observation indexed and every
    /// overlay applied; statuses that loading did not need are computed later, on demand.
    /// </summary>
    public static NativeRecordSet Assemble(IReadOnlyList<(string File, JNode Document)> snapshots,
        IReadOnlyList<NativeOverlay> overlays, NativeFiles files, NativeRules? rules = null,
        NativeBaseline? baseline = null)
    {
        // Argument errors precede the refusal wrapper.
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(overlays);
        ArgumentNullException.ThrowIfNull(files);
        var set = new NativeRecordSet(snapshots, overlays, files, rules, baseline);
        // The first filter lets a SnapshotRefused refusal out with its own rule. A NativeRefusal
        // with any other verdict falls to the second clause and is rewrapped as
        // MalformedStructure, keeping only its message. Exception types outside the list propagate
        // unchanged.
        try
        {
            // Load fills every index and applies the overlays. After assembly, queries keep adding
            // entries to _pre and to the intent caches.
            set.Load();
        }
        catch (NativeRefusal refusal) when (refusal.Verdict == NativeVerdict.SnapshotRefused)
        {
            throw; // specific refusals are already refusals
        }
        catch (Exception caught) when (caught is NativeRefusal or RecordShapeException
                                       or FractionRefusal or InvalidCastException or ArgumentException
                                       or InvalidOperationException or FormatException
                                       or KeyNotFoundException)
        {
            // Any runtime-level surprise over a structurally valid snapshot is a
            // typed refusal — never an untyped escape.
            throw Refused("MalformedStructure", caught.Message);
        }
        return set;
    }

    /// <summary>A fresh baseline holding every observation of this record set as verified.</summary>
    public NativeBaseline Baseline()
    {
        // Only record observations go in; need observations are never baselined and are validated
        // in full on every assembly. A later Assemble given this baseline skips the shape and hash
        // checks in LoadObservation for any of these nodes.
        var baseline = new NativeBaseline();
        foreach (var observation in _obs.Values.Select(obs => obs.Observation))
            baseline.Verified.Add(observation);
        return baseline;
    }

    /// <summary>The number of record observations.</summary>
    public int Count => _obs.Count;

    /// <summary>
    /// Every load-time refusal carries the SnapshotRefused verdict, so Assemble's first catch lets
    /// these refusals through untouched.
    /// </summary>
    private static NativeRefusal Refused(string rule, string detail = "") =>
        new(NativeVerdict.SnapshotRefused, rule, detail);

    /// <summary>
    /// On a tie the first argument wins: Worse("Complete", "CompleteNoInk") gives "Complete", and
    /// Worse("Unverified", "Invalid") gives "Invalid". Both arguments must be Rank keys.
    /// </summary>
    private static string Worse(string a, string b) => Rank[a] >= Rank[b] ? a : b;

    // ---- load -----------------------------------------------------------------------

    private void Load()
    {
        // Each snapshot adds its host id here. Once every snapshot has been read, more than one
        // distinct id refuses the whole set.
        var hostIds = new HashSet<string>(StringComparer.Ordinal);
        // Ordinal file order makes the refusals for duplicate ids and identities always name the
        // later file, whatever order the caller passed.
        foreach (var (rel, node) in _snapshots.OrderBy(s => s.File, StringComparer.Ordinal))
        {
            // A snapshot that is not an object refuses. Within an object, every member except
            // observations must serialize canonically; CheckedOnce does the check, so a baseline
            // can skip values it has already seen. Observations are left out here because
            // LoadObservation checks each one through ObservationId.
            if (node is not JObj snap)
                throw Refused("MalformedStructure", $"{rel} is not an object");
            // Every snapshot value other than the observations must serialize canonically.
            foreach (var (member, value) in snap.Members)
                if (member != "observations"
                    && !CheckedOnce(value, () => RecordJson.Canonical(value).Length >= 0))
                {
                    throw Refused("NonCanonicalValue", $"{rel}.{member}");
                }
            // Both the schema string and the binding string must match exactly. A missing member
            // reads as null and refuses.
            if (snap.Get("schema")?.Str != "host-native-records/2"
                || snap.Get("binding")?.Str != "exact-dyadic/1")
                throw Refused("OldSchema", $"{rel} is not an exact-dyadic/1 snapshot");
            var hostId = snap["hostId"];
            // The host id must equal the hash of the host object. Its string value then joins
            // hostIds; a non-string id adds the empty string.
            if (!JNode.Same(JNode.Of(RecordJson.Hash(snap["host"])), hostId))
                throw Refused("HostIdMismatch", rel);
            hostIds.Add(hostId.Str ?? "");
            var themes = new Dictionary<string, JNode>(StringComparer.Ordinal);
            if (snap["themes"] is not JArr tarr)
                throw Refused("MalformedStructure", $"{rel}.themes");
            // Every theme's faceMapId must be the hash of exactly its four face members before any
            // theme is indexed.
            foreach (var theme in tarr.Items)
            {
                if (!JNode.Same(
                        JNode.Of(RecordJson.Hash(new JObj(("themeId", theme["themeId"]),
                            ("bodyFace", theme["bodyFace"]), ("headingFace", theme["headingFace"]),
                            ("fontFiles", theme["fontFiles"])))),
                        theme["faceMapId"]))
                    throw Refused("FaceMapIdMismatch", rel);
            }
            // Themes are keyed by themeId, and a later duplicate id replaces the earlier theme. A
            // theme without a string id refuses.
            foreach (var theme in tarr.Items)
                themes[theme["themeId"].Str ?? throw Refused("MalformedStructure", $"{rel}.themes")] = theme;
            if (snap["texts"] is not JObj texts)
                throw Refused("MalformedStructure", $"{rel}.texts");
            // Each text must be keyed by the SHA-256 of its own value. A non-string value or a
            // mismatching key refuses.
            foreach (var (textSha, textNode) in texts.Members)
                if (!((textNode as JStr)?.Value is { } textValue)
                    || RecordJson.TextSha256(textValue) != textSha)
                    throw Refused("TextHashMismatch", rel);
            if (snap["observations"] is not JArr observations)
                throw Refused("MalformedStructure", $"{rel}.observations");
            // Record and need observations arrive in one array. LoadObservation routes each one by
            // its type and keeps its position for ordered reports.
            for (var position = 0; position < observations.Count; position++)
                LoadObservation(rel, position, observations[position], snap, texts, themes);
            var corrections = snap.Get("corrections");
            // A truthy corrections member refuses; an absent or falsy one is accepted.
            if (corrections is not null && corrections.Truthy)
                throw Refused("UnsupportedCorrections", $"{rel} carries schema corrections");
        }
        if (hostIds.Count > 1)
            throw Refused("RunIdentityMismatch", "the record set spans hosts");
        // Overlays.
        var downgrades = new List<(string File, int Position, JObj Downgrade)>();
        // Downgrades are only collected in this loop. They are applied after every overlay has
        // been read and every declaration checked.
        foreach (var overlay in _overlays.OrderBy(o => o.File, StringComparer.Ordinal))
        {
            // The statusUpgrades kind refuses outright, before its document is even looked at.
            if (overlay.Kind == "statusUpgrades")
                throw Refused("OverlayRaisesStatus", $"{overlay.File}: no status-upgrade path through an overlay");
            if (overlay.Document is not JObj doc)
                throw Refused("OverlayMalformed", overlay.File);
            switch (overlay.Kind)
            {
                case "statusCorrections":
                    // Correction entries are only checked for shape here. Their ids, snapshot
                    // names and statuses are resolved in the downgrade pass below.
                    foreach (var (entry, position) in Entries(doc, "corrections", overlay.File))
                    {
                        if (entry is not JObj correction
                            || !new[] { "observationId", "snapshot", "from", "to" }.All(correction.Has))
                            throw Refused("OverlayMalformed", overlay.File);
                        downgrades.Add((overlay.File, position, correction));
                    }
                    break;
                // Both ids must name record observations that are already loaded; need observation
                // ids are not in _obs. Only one rule string is accepted.
                case "referenceTransformations":
                    foreach (var (entry, position) in Entries(doc, "transformations", overlay.File))
                    {
                        if (entry is not JObj declaration
                            || !new[] { "finalObservationId", "referenceObservationId", "rule", "changes" }.All(declaration.Has))
                            throw Refused("OverlayMalformed", overlay.File);
                        var declFinal = Key(declaration["finalObservationId"]);
                        var declRef = Key(declaration["referenceObservationId"]);
                        if (declFinal is null || !_obs.ContainsKey(declFinal)
                            || declRef is null || !_obs.ContainsKey(declRef))
                            throw Refused("OverlayNamesUnknownObservation", overlay.File);
                        if (declaration["rule"].Str != "label-corner-preserving/1")
                            throw Refused("OverlayUnknownRule", overlay.File);
                        _declarations.Add((overlay.File, position, declaration));
                        _declared.Add((declFinal, declRef));
                    }
                    break;
                // Transfers are only checked to name two loaded records; nothing from them is
                // kept.
                case "transfers":
                    foreach (var (entry, position) in Entries(doc, "transfers", overlay.File))
                    {
                        if (entry is not JObj transfer
                            || Key(transfer.Get("originalObservationId")) is not { } original
                            || !_obs.ContainsKey(original)
                            || Key(transfer.Get("newObservationId")) is not { } target
                            || !_obs.ContainsKey(target))
                            throw Refused("OverlayNamesUnknownObservation", overlay.File);
                    }
                    break;
                default:
                    throw Refused("OverlayMalformed", $"{overlay.File}: unknown overlay kind {overlay.Kind}");
            }
        }
        // Declarations are checked only now, once _declared holds every pair. DeclarationErrors
        // calls EffectivePre, which caches its result, so a status computed before a pair was
        // registered would stay cached without the transformation's allowance. Any finding
        // refuses, with all the findings joined into the detail.
        foreach (var (file, position, declaration) in _declarations)
        {
            var errors = DeclarationErrors(declaration);
            if (errors.Count > 0)
                throw Refused("DeclarationEvidenceDoesNotCheck",
                    $"{file}[{position}]: {string.Join("; ", errors)}");
        }
        // Downgrades apply in overlay file order, then entry order. A second downgrade of the same
        // observation starts from the first one's result in _post.
        foreach (var (file, _, downgrade) in downgrades)
        {
            var observationId = Key(downgrade["observationId"]);
            if (observationId is null || !_obs.TryGetValue(observationId, out var cited))
                throw Refused("OverlayNamesUnknownObservation", file);
            // Example: overlay "native-records-3/overlays/d.json" with snapshot "s.json" names
            // "native-records-3/s.json", while snapshot "native-records-7/s.json" is used
            // unchanged. The result must be the file the observation was loaded from.
            var fileForName = file.Split('/', 2)[0];
            var snapshot = downgrade["snapshot"].Str ?? "";
            var named = RecordsFolder.IsMatch(snapshot) ? snapshot : fileForName + "/" + snapshot;
            if (named != cited.File)
                throw Refused("OverlayNamesWrongFile", file);
            // The status before this downgrade: an earlier downgrade's result, or else the
            // pre-downgrade status, computed here if no query has computed it yet.
            var effectivePre = _post.GetValueOrDefault(observationId) ?? EffectivePre(observationId, new());
            // Depending on the rule switch, the from value must match either the status stored in
            // the observation or this effective status.
            var expectedFrom = Rules.DowngradeFromStoredStatus
                ? cited.Observation["status"]
                : JNode.Of(effectivePre);
            if (!JNode.Same(downgrade["from"], expectedFrom))
                throw Refused("OverlayFromStatusMismatch", file);
            var fromStatus = downgrade["from"].Str;
            var toStatus = downgrade["to"].Str;
            // The target must be a known status that ranks no better than from. Equal rank is
            // accepted, so a downgrade from Complete to CompleteNoInk passes.
            if (toStatus is null || !Rank.TryGetValue(toStatus, out var toRank)
                || !Rank.TryGetValue(fromStatus!, out var fromRank) || toRank < fromRank)
                throw Refused("OverlayRaisesStatus", file);
            // Taking the worse of the target and the effective status keeps a downgrade from
            // raising the status. Example: with a stored from of Complete, a target of Unverified
            // and an effective Invalid, the result stays Invalid.
            _post[observationId] = Worse(effectivePre, toStatus);
        }
    }

    /// <summary>
    /// A missing or falsy member yields no entries, and a present non-array refuses. Each entry
    /// comes with its zero-based index, which is used in error locations.
    /// </summary>
    private static IEnumerable<(JNode Entry, int Position)> Entries(JObj overlay, string member, string rel)
    {
        var entries = overlay.Get(member);
        if (entries is null || !entries.Truthy) return Array.Empty<(JNode, int)>();
        if (entries is not JArr array) throw Refused("OverlayMalformed", rel);
        return array.Items.Select((entry, index) => (entry, index));
    }

    /// <summary>
    /// With a baseline, a node that passed before returns true without running the check. Only
    /// passes are cached, so a failing node is checked again each time. A RecordShapeException
    /// counts as a failure; any other exception escapes to the caller.
    /// </summary>
    private bool CheckedOnce(JNode node, Func<bool> check)
    {
        if (_baseline is not null && _baseline.Checked.ContainsKey(node)) return true;
        // RecordShapeException is the canonical-serialization refusal.
        bool ok;
        try
        {
            ok = check();
        }
        catch (RecordShapeException)
        {
            return false;
        }
        if (ok) _baseline?.Checked.TryAdd(node, true);
        return ok;
    }

    /// <summary>
    /// Only a string node yields a key. Any other node, or null, gives null, which callers treat as
    /// an unknown or absent observation.
    /// </summary>
    private static string? Key(JNode? node) => (node as JStr)?.Value;

    private void LoadObservation(string rel, int i, JNode node, JObj s, JObj texts, Dictionary<string, JNode> themes)
    {
        var where = $"{rel} observation {i}";
        // Need observations are routed away before the baseline check, so they are always
        // validated in full.
        if (node is JObj needCandidate
            && JNode.Same(needCandidate.Get("type") ?? JNull.Instance, JNode.Of("need")))
        {
            LoadNeed(rel, i, needCandidate, s, texts, themes);
            return;
        }
        // A baselined node keeps only the duplicate-id check and the identity check, because both
        // depend on the other snapshots of this run. Its stored observationId and identityHash are
        // used as they stand.
        if (_baseline is not null && _baseline.Verified.Contains(node))
        {
            // The whole observation was already derived and checked in an earlier run.
            var obs = (JObj)node;
            var known = obs["observationId"].Str!;
            if (_obs.ContainsKey(known))
                throw Refused("DuplicateObservation", where);
            if (!_current.TryAdd(obs["identityHash"].Str!, known))
                throw Refused("IdentityAnsweredTwice", where);
            _obs[known] = (rel, i, obs);
            _textOf[known] = texts;
            return;
        }
        if (node is not JObj o)
            throw Refused("MissingObservationMember", $"{where} is not an object");
        // A missing required member refuses, and the detail names the member.
        foreach (var key in NativeShape.RequiredObservation)
            if (!o.Has(key))
                throw Refused("MissingObservationMember", $"{where} has no {key}");
        if (!JNode.Same(o["type"], JNode.Of("record")))
            throw Refused("UnknownObservationType", where);
        string oid;
        // The id is recomputed from the observation's content. A value that cannot serialize
        // canonically refuses as NonCanonicalValue, and a stored id that differs from the
        // recomputed one refuses as ObservationIdMismatch.
        try { oid = RecordJson.ObservationId(o); }
        catch (RecordShapeException caught)
        {
            throw Refused("NonCanonicalValue", $"{where}: {caught.Message}");
        }
        if (o["observationId"].Str != oid) throw Refused("ObservationIdMismatch", where);
        if (_obs.ContainsKey(oid)) throw Refused("DuplicateObservation", where);
        try
        {
            // These shape validators report through NativeRefusal. Each refusal is rethrown with
            // the same rule and with the observation's location put before its detail.
            NativeShape.Fractions(o, new List<object>(), Rules.MeasurementPurpose);
            NativeShape.Identity(o["identity"], Rules.MeasurementPurpose);
            NativeShape.Box(o["intended"]);
            NativeShape.Box(o["hostCall"]);
        }
        catch (NativeRefusal refusal)
        {
            throw Refused(refusal.Rule, $"{where}: {refusal.Detail}");
        }
        var identity = (JObj)o["identity"];
        // The identity must hash to identityHash, share the snapshot's host id, name a loaded
        // theme with the same faceMapId, and cite a text that the snapshot holds.
        if (!JNode.Same(JNode.Of(RecordJson.Hash(identity)), o["identityHash"]))
            throw Refused("IdentityHashMismatch", where);
        if (!JNode.Same(identity["hostId"], s["hostId"]))
            throw Refused("RunIdentityMismatch", where);
        if (!themes.TryGetValue(identity["themeId"].Str!, out var theme)
            || !JNode.Same(theme["faceMapId"], identity["faceMapId"]))
            throw Refused("FaceMapMismatch", where);
        if (!texts.Has(identity["textSha256"].Str!))
            throw Refused("TextMissing", where);
        // predicted must have every realized key, and each of those values must be an integer.
        if (!NativeShape.HasKeys(o["predicted"], NativeShape.RealizedKeys)
            || NativeShape.RealizedKeys.Any(k => !o["predicted"][k].IsInt))
            throw Refused("PredictedMalformed", where);
        // realized and visibility may each be null or an object. dependency may be null, an
        // object, or absent.
        if (o["realized"] is not (JNull or JObj))
            throw Refused("RealizedMalformed", where);
        if (o["visibility"] is not (JNull or JObj))
            throw Refused("VisibilityMalformed", where);
        if (o["acquisition"] is not JObj)
            throw Refused("AcquisitionMalformed", where);
        var dependency = o.Get("dependency");
        if (dependency is not null && dependency is not (JNull or JObj))
            throw Refused("DependencyMalformed", where);
        // The identity is registered last, after every check has passed.
        if (!_current.TryAdd(o["identityHash"].Str!, oid))
            throw Refused("IdentityAnsweredTwice", where);
        _obs[oid] = (rel, i, o);
        _textOf[oid] = texts;
    }

    // ---- the assembly's two fixed points ---------------------------------------------

    private string EffectivePre(string oid, HashSet<string> stack)
    {
        // Cached results return before the cycle check, so a shared reference is computed once and
        // can be reached again without a false cycle.
        if (_pre.TryGetValue(oid, out var cached)) return cached.Status;
        // Meeting an id that is still on the stack means the reference chain loops, for example A
        // naming B and B naming A; this refuses as ReferenceCycle.
        if (!stack.Add(oid)) throw Refused("ReferenceCycle", oid);
        var o = _obs[oid].Observation;
        var refKey = Key(o["referenceObservationId"]);
        // A reference id that names no loaded record leaves both reference and refEff null, and
        // FieldStatus then reports the reference as missing.
        var reference = refKey is not null && _obs.TryGetValue(refKey, out var referenced)
            ? referenced.Observation : null;
        var refEff = reference is null ? null : EffectivePre(refKey!, stack);
        var transform = refKey is not null && _declared.Contains((oid, refKey));
        var textOf = _textOf[oid];
        // A memoized entry serves only when both records were verified.
        var verified = _baseline is not null
            && _baseline.Verified.Contains(o)
            && (reference is null || _baseline.Verified.Contains(reference));
        // The cache key gathers the inputs of FieldStatus that vary per observation: the
        // observation itself, its reference and that reference's status, whether a transformation
        // is declared, and the texts object.
        var key = new NativeBaseline.FieldKey(o, refEff, reference, transform, textOf);
        (string, List<string>) outcome;
        // A stored outcome is reused only when the observation, and any reference it has, were
        // both verified in the baseline.
        if (verified && _baseline!.Fields.TryGetValue(key, out var stored))
        {
            outcome = stored;
        }
        else
        {
            try
            {
                // Any field check that throws one of the listed types refuses the observation as
                // MalformedObservation, with its id in the detail.
                outcome = FieldStatus(oid, o, refEff);
            }
            catch (Exception caught) when (caught is NativeRefusal or RecordShapeException
                                           or FractionRefusal or InvalidCastException or ArgumentException
                                           or InvalidOperationException or FormatException
                                           or KeyNotFoundException or IndexOutOfRangeException
                                           or OverflowException or DivideByZeroException)
            {
                throw Refused("MalformedObservation", $"{oid}: {caught.Message}");
            }
            if (verified) _baseline?.Fields.TryAdd(key, outcome);
        }
        var (claimStatus, preFailures) = outcome;
        var recordStatus = o["status"].Str;
        // The field checks can only lower the stored status: a stored Complete with a claim of
        // Unverified gives Unverified. A stored status that is not a Rank key makes the result
        // Invalid.
        var status = recordStatus is not null && Rank.ContainsKey(recordStatus)
            ? Worse(recordStatus, claimStatus) : "Invalid";
        _pre[oid] = (status, claimStatus, preFailures);
        // The id is removed on the way out, so the stack only ever holds the current reference
        // chain.
        stack.Remove(oid);
        return status;
    }

    /// <summary>
    /// A downgrade overrides the computed status; otherwise this returns the pre-downgrade status,
    /// computing it on first use.
    /// </summary>
    private string EffectivePost(string oid) =>
        _post.GetValueOrDefault(oid) ?? EffectivePre(oid, new());

    /// <summary>
    /// Null when the identity has no measurementPurpose member.
    /// </summary>
    private static string? PurposeOf(JObj o) => o["identity"].Get("measurementPurpose")?.Str;

    /// <summary>
    /// Collects two kinds of findings. A failure makes the result Invalid; a prefail entry, or any
    /// finding added after the failure gate, makes it Unverified. The list returned with the status
    /// is what _pre stores as PreFailures, so an Invalid result drops the prefail entries.
    /// </summary>
    private (string Status, List<string> PreFailures)
        FieldStatus(string oid, JObj o, string? refEff)
    {
        var idn = (JObj)o["identity"];
        var rb = o["readBack"];
        var failures = new List<string>();
        var prefail = new List<string>();
        // Nine read-back members must equal the identity's exactly, and the read-back face must
        // equal faceExpected.
        foreach (var key in new[] { "bold", "italic", "preset", "rotationDeg", "orientation", "wrap", "alignment", "anchor", "paragraph" })
            if (!JNode.Same(rb[key], idn[key])) failures.Add($"readBack {key} differs");
        if (!JNode.Same(rb["face"], idn["faceExpected"])) failures.Add("readBack face differs from faceExpected");
        // AdjustmentsDiffer lets each adjustment move by at most 1.
        if (AdjustmentsDiffer(rb["adjustments"], idn["adjustments"]))
            failures.Add("readBack adjustments differ");
        foreach (var key in new[] { "width", "height", "size" })
            if ((NativeShape.Fraction(rb[key]) - NativeShape.Fraction(idn[key])).Abs() > ReadBackTolerance)
                failures.Add($"readBack {key} differs by more than 1 Mpt");
        // The margins yield at most one finding: the first side beyond tolerance adds it and ends
        // the loop.
        foreach (var key in new[] { "l", "r", "t", "b" })
            if ((NativeShape.Fraction(rb["margins"][key]) - NativeShape.Fraction(idn["margins"][key])).Abs() > ReadBackTolerance)
            { failures.Add("readBack margins differ by more than 1 Mpt"); break; }
        // Both autofit read-backs must be the integer 0.
        if (!JNode.Same(rb["autofitBefore"], JNode.Of(0L)) || !JNode.Same(rb["autofitAfter"], JNode.Of(0L)))
            failures.Add("autofit not 0");
        // A missing text returns Invalid with that one finding, dropping any failures already
        // gathered.
        if (_textOf[oid].Get(idn["textSha256"].Str!) is not JStr textStr)
            return ("Invalid", new() { "text missing from snapshot" });
        string text = textStr.Value;
        // The written form of the text, not the raw text, is what gets hashed here and measured
        // against the line ranges below.
        var written = SourceText.Written(text);
        var writtenExpected = new JObj(
            ("sha256", JNode.Of(RecordJson.TextSha256(written))),
            ("normalization", JNode.Of("ppt-breaks/1")));
        if (!JNode.Same(o["writtenText"], writtenExpected))
            failures.Add("written text hash does not match ppt-breaks/1");
        // Every hostCall box member must be exactly representable as a binary32, and the call's
        // width and height must equal the identity's exactly.
        var call = NativeShape.BoxKeys.ToDictionary(k => k, k => NativeShape.Fraction(o["hostCall"][k]), StringComparer.Ordinal);
        if (call.Values.Any(v => !NativeShape.IsBinary32(v))) failures.Add("hostCall not float32");
        if (call["width"] != NativeShape.Fraction(idn["width"]) || call["height"] != NativeShape.Fraction(idn["height"]))
            failures.Add("identity box differs from hostCall");
        var hostCall = NativeShape.Call(o["hostCall"]);
        // The placement the projection predicts from the host call must equal the stored predicted
        // member. A null prediction is a failure too.
        var prediction = PptEmuProjection.Instance.Predict(hostCall);
        if (prediction is null || !JNode.Same(NativeShape.Placement(prediction), o["predicted"]))
            failures.Add("prediction does not follow from hostCall");
        var realized = o["realized"];
        var capture = idn["capture"];
        // Missing realized geometry is only a prefail, so the record can still end as Unverified
        // rather than Invalid.
        if (realized is JNull)
            prefail.Add("no realized geometry");
        else
        {
            // actual is built only when every realized key is an integer. PptEmuProjection.Guard
            // returns non-null when the realized placement does not follow from the call.
            var actual = NativeShape.RealizedKeys.All(k => realized.Get(k) is JInt)
                ? new HostPlacement(
                    (long)((JInt)realized["offXEmu"]).Value, (long)((JInt)realized["offYEmu"]).Value,
                    (long)((JInt)realized["extCxEmu"]).Value, (long)((JInt)realized["extCyEmu"]).Value)
                : null;
            if (actual is null || PptEmuProjection.Guard(hostCall, actual) is not null)
                prefail.Add("realized geometry differs from the ppt-emu/1 prediction");
            // The capture phases are the realized offsets modulo 3175. An offXEmu of 10000 gives
            // 10000 - 3*3175 = 475, which must equal phaseXemu. The captured extents must also
            // equal the realized ones.
            var bucket = Exact.Of(3175L);
            var phaseX = (realized.Get("offXEmu")?.Number() ?? Exact.Zero).Modulo(bucket);
            var phaseY = (realized.Get("offYEmu")?.Number() ?? Exact.Zero).Modulo(bucket);
            if (capture["phaseXemu"].Number() != phaseX
                || capture["phaseYemu"].Number() != phaseY
                || !JNode.Same(capture["realizedCxEmu"], realized.Get("extCxEmu") ?? JNull.Instance)
                || !JNode.Same(capture["realizedCyEmu"], realized.Get("extCyEmu") ?? JNull.Instance))
                failures.Add("capture context differs from the realized geometry");
        }
        var acquisition = o["acquisition"];
        // The epoch must be a string equal to the identity's epoch, and it must begin with the
        // session id plus a slash: session "s1" accepts "s1/4" but rejects "s10/4". The ordinal
        // only has to be an integer.
        if (!(acquisition.Get("epoch") is JStr epochStr
              && acquisition.Get("ordinal") is JInt
              && acquisition.Get("sessionId") is JStr session
              && JNode.Same(epochStr, idn.Get("epoch") ?? JNull.Instance)
              && epochStr.Value.StartsWith(session.Value + "/", StringComparison.Ordinal)))
            failures.Add("acquisition epoch or ordinal");
        // The export size in pixels, floored: an extent whose r - l is 1016000 gives 320.
        var extent = o["exportExtentEmu"];
        var bucketEmu = Exact.Of(3175L);
        var exportPxW = (extent["r"].Number() - extent["l"].Number()).FloorDivide(bucketEmu);
        var exportPxH = (extent["b"].Number() - extent["t"].Number()).FloorDivide(bucketEmu);
        // The guard margin, doubled when guardDoubled is truthy.
        var width = NativeShape.Fraction(o["guard"]) * Exact.Of(o["guardDoubled"].Truthy ? 2L : 1L);
        var box = new[] { "l", "t", "w", "h" }.ToDictionary(k => k, k => NativeShape.Fraction(o["boundHost"][k]), StringComparer.Ordinal);
        var scale = Exact.Of(4L);
        // The host-call box and the boundHost box are each widened by the guard on every side,
        // multiplied by 4 and rounded outward. Example: left 10, width 100 and guard 2 give
        // floor(32) = 32 and ceil(448) = 448.
        var window = (Floor((call["left"] - width) * scale), Floor((call["top"] - width) * scale),
            Ceil((call["left"] + call["width"] + width) * scale), Ceil((call["top"] + call["height"] + width) * scale));
        var boundWindow = (Floor((box["l"] - width) * scale), Floor((box["t"] - width) * scale),
            Ceil((box["l"] + box["w"] + width) * scale), Ceil((box["t"] + box["h"] + width) * scale));
        // The union of both windows must lie within 0 and the export size on each axis, with the
        // bounds included.
        bool inWindow = Min(window.Item1, boundWindow.Item1) >= Exact.Zero
            && Min(window.Item2, boundWindow.Item2) >= Exact.Zero
            && Max(window.Item3, boundWindow.Item3) <= exportPxW
            && Max(window.Item4, boundWindow.Item4) <= exportPxH;
        // The ink flags make the record Invalid only when the window fits the export. When it does
        // not fit, that is a prefail, and the same flags are counted as skew further down.
        if (inWindow && (o["inkTouchesWindowEdge"].Truthy || o["outsideWindowInk"].Truthy))
            failures.Add("MissingMeasurement: ink touches or leaves the scan window");
        if (!inWindow)
            prefail.Add("scan window does not lie inside the export");

        // Any failure ends the checks here with Invalid. The text-class checks below can only add
        // findings that make the result Unverified.
        if (failures.Count > 0) return ("Invalid", failures);

        var skew = new List<string>(prefail);
        var reg = new[] { "l", "r", "t", "b" }.ToDictionary(k => k, k => NativeShape.Fraction(o["permittedRegionEmu"][k]), StringComparer.Ordinal);
        var rawText = written;
        var lines = o["lines"];
        var textClass = o["textClass"];
        // Empty text needs no characters, falsy lines, zero native paragraphs and null ink;
        // otherwise it is Unverified. Empty text that meets all four is CompleteNoInk.
        if (JNode.Same(textClass, JNode.Of("empty")))
        {
            if (text.Length != 0 || lines.Truthy || !JNode.Same(o["nativeParagraphs"], JNode.Of(0L)) || o["inkEmu"] is not JNull)
                skew.Add("empty text convention not met");
            return (skew.Count > 0 ? "Unverified" : "CompleteNoInk", skew);
        }
        // Whitespace text needs one line per paragraph of the written text, split at carriage
        // returns: "\r \r" has two of them and needs three lines. Ink must be null.
        if (JNode.Same(textClass, JNode.Of("whitespace")))
        {
            bool carriageReturn(char c) => c == '\r';
            if (!IsSpaceText(text) || Length(lines) != rawText.Count(carriageReturn) + 1
                || o["inkEmu"] is not JNull)
                skew.Add("whitespace text: lines do not equal paragraphs, or ink present");
            return (skew.Count > 0 ? "Unverified" : "CompleteNoInk", skew);
        }
        // Non-empty text that is not all space-like must be classed as visible. Any other mismatch
        // between class and text is Invalid.
        if (!JNode.Same(textClass, JNode.Of("visible")) || text.Length == 0 || IsSpaceText(text))
            return ("Invalid", new() { "text class does not match the text" });
        // ---- visible text: lines, scope, inks, construction of every certifying field ----
        var expected = Exact.Of(1L);
        // Lines must start at 1 and follow each other without gaps. Example: lengths 5 and 3 over
        // 8 characters need starts 1 and 6; expected ends at 9, and 9 - 1 must equal the written
        // length.
        bool contiguous = lines.Truthy;
        foreach (var line in Iterate(lines))
        {
            contiguous = contiguous && line["start"].IsNumeric && line["start"].Number() == expected;
            expected += line["length"].Number();
        }
        if (!contiguous || expected - Exact.Of(1L) != Exact.Of((long)rawText.Length))
            skew.Add("line ranges do not cover the written text");
        // Word-safety scope: whitespace and the hyphen seams.
        if (lines is not JArr linesArray)
            throw new RecordShapeException("lines is not an array");
        // lines is known to be an array here, because a non-array threw above and EffectivePre
        // turns that into MalformedObservation. Each boundary between consecutive lines is checked
        // for a legal break; the last line has no boundary to check.
        var breaks = new List<JNode>();
        for (var li = 0; li < linesArray.Count - 1; li++)
        {
            // endInText is the 1-based position of the line's last character. Boundaries outside
            // the text are skipped here, because the coverage check above already reports them.
            var endInText = linesArray[li]["start"].Number() + linesArray[li]["length"].Number() - Exact.Of(1L);
            if (Exact.Of(1L) <= endInText && endInText <= Exact.Of((long)rawText.Length))
            {
                var endIndex = (int)endInText.Num;
                var last = rawText[endIndex - 1];
                int? next = endIndex < rawText.Length ? rawText[endIndex] : null;
                // A break is legal after a line feed, vertical tab, carriage return or breaking
                // space, or before a breaking space. No-break spaces do not count.
                bool boundary = last is '\n' or '\v' or '\r' || BreakSpace.Contains(last)
                    || (next is int succ && BreakSpace.Contains(succ));
                if (!boundary)
                {
                    // After a hyphen, the break is recorded as the next line's 1-based start:
                    // "well-" followed by "known" gives endIndex 5 and break 6.
                    if (Hyphens.Contains(last)) breaks.Add(JNode.Of((long)(endIndex + 1)));
                    else skew.Add($"BrokenWord: line {li + 1} breaks inside a word");
                }
            }
        }
        // nativeBreaks must list exactly these positions, in order, and must be an empty array
        // when there are none.
        if (!JNode.Same(new JArr(breaks), o["nativeBreaks"]))
            skew.Add("nativeBreaks field disagrees with the lines");
        // Visible text must have ink, and the ink must lie inside the permitted region on all four
        // sides, edges included.
        if (o["inkEmu"] is JNull) skew.Add("visible text with no ink");
        else if (!Inside(o["inkEmu"], reg)) skew.Add("ink beyond the permitted region");
        for (var li = 0; li < linesArray.Count; li++)
        {
            var line = linesArray[li];
            // Index clamps the JSON integers and Slice bounds the 0-based range to the text, so a
            // wrong start or length cannot index past the string.
            var (sliceStart, sliceStop) = Slice(rawText.Length,
                Index(line["start"]) - 1L, Index(line["start"]) - 1L + Index(line["length"]));
            bool hasInk = false;
            // Only a line holding a non-white-space character must have an inkBoxEmu inside the
            // region. A missing box counts as outside.
            for (var row = sliceStart; row < sliceStop; row++)
                if (!WhiteSpace.Contains(rawText[row])) { hasInk = true; break; }
            if (hasInk && !Inside(line.Get("inkBoxEmu"), reg))
                skew.Add($"line {li + 1} without ink or with ink beyond the permitted region");
        }
        // Here the ink flags count whether or not the window fitted the export.
        if (o["inkTouchesWindowEdge"].Truthy || o["outsideWindowInk"].Truthy)
            skew.Add("ink at or beyond the scan window");
        // permittedRegionEmu must equal, side by side, the region RegionExact derives from the
        // native evidence. A region that cannot be derived is itself a finding.
        var regionExact = RegionExact(o);
        if (regionExact is null) skew.Add("permitted region evidence missing or changed");
        else if (regionExact.Any(kv => kv.Value != reg[kv.Key]))
            skew.Add("permitted region is not the exact region derived from the native evidence");
        // Effect evidence: a failed run, or a declared reference absent from the evidence.
        var dependency = o.Get("dependency");
        var refId = o["referenceObservationId"];
        var visibility = o["visibility"];
        // A non-null failed member is a finding. So is a required reference when
        // referenceObservationId is null.
        if (dependency is JObj depObj)
        {
            var failed = depObj.Get("failed");
            if (failed is not null && failed is not JNull) skew.Add("failed dependency carried in the record");
            if (depObj.Get("referenceRequired")?.Truthy == true && refId is JNull) skew.Add("a reference is required and none is current");
        }
        var refKey = Key(refId);
        // reference is null both when no reference id is given and when the id names no loaded
        // record.
        var reference = refKey is not null && _obs.TryGetValue(refKey, out var refPair) ? refPair.Observation : null;
        // Each measurement purpose has its own reference rule.
        if (Rules.MeasurementPurpose)
        {
            // With purposes on, a probe may carry neither a reference nor visibility, and it must
            // pass its probe evidence. A final must name a reference, and any loaded reference
            // must itself be a probe.
            var purpose = PurposeOf(o);
            if (purpose == "probe")
            {
                if (refId is not JNull || visibility is not JNull)
                    skew.Add("a probe carries no reference");
                skew.AddRange(ProbeEvidenceFailures(o, 0));
            }
            else if (purpose == "final" && refId is JNull)
                skew.Add("a final needs its valid current reference; none is present");
            if (reference is not null && PurposeOf(reference) != "probe")
                skew.Add("the reference is not a probe");
        }
        // Wide-label reference adjacency is excluded.
        if (Rules.WideLabelReference && reference is not null
            && JNode.Same(idn["preset"], JNode.Of(5L))
            && NativeShape.Fraction(idn["width"]) > NativeShape.Fraction(idn["height"])
            && JNode.Same(reference["identity"]["adjustments"], idn["adjustments"]))
            skew.Add("rounded label with W > H and a reference of the same adjustments: " +
                     "it cannot prove completeness (measure-amendment-03 section 2)");
        // Without a reference, visibility must be null. With one, the reference must be loaded and
        // effectively Complete, break into the same line ranges, and share the identity apart from
        // height, capture and purpose. It must also be strictly taller and carry a passing
        // visibility certificate.
        if (refId is JNull)
        {
            if (visibility is not JNull) skew.Add("visibility without a reference");
        }
        else
        {
            var refKeyLocal = Key(refId);
            var reference2 = refKeyLocal is not null && _obs.TryGetValue(refKeyLocal, out var r2) ? r2.Observation : null;
            if (reference2 is null) skew.Add("reference missing or stale");
            else
            {
                // refEff was computed by EffectivePre before this call. Only exactly Complete
                // passes, so a CompleteNoInk reference is reported too.
                if (refEff != "Complete") skew.Add($"reference is {refEff}");
                if (!SameBreaks(reference2["lines"], lines))
                    skew.Add("reference breaks differently");
                // A declared transformation may differ in the adjustments alone.
                var idLocal = (JObj)reference2["identity"];
                // Rest drops the three members that may differ between a record and its reference.
                JObj Rest(JObj x) => x.Without("height").Without("capture").Without("measurementPurpose");
                var i1 = Rest(idn);
                var i2 = Rest(idLocal);
                var differing = i1.Keys.Union(i2.Keys, StringComparer.Ordinal)
                    .Where(k => !JNode.Same(i1.Get(k) ?? JNull.Instance, i2.Get(k) ?? JNull.Instance))
                    .ToList();
                // A declared transformation clears the finding only when adjustments is the single
                // differing key. A difference in both adjustments and wrap is still reported,
                // naming both.
                if (_declared.Contains((oid, refKeyLocal!)) && differing.Count == 1 && differing[0] == "adjustments") differing.Clear();
                if (differing.Count > 0)
                    skew.Add("reference identity differs in " + string.Join(", ", differing.Order(StringComparer.Ordinal)));
                if (!(NativeShape.Fraction(reference2["identity"]["height"]) > NativeShape.Fraction(idn["height"])))
                    skew.Add("reference is not taller");
                // The certificate must name this reference and report equal masks, zero differing
                // pixels, covered source and containment. Each flag must be a real boolean true,
                // and the pixel count the integer 0.
                if (!(visibility is JObj v
                      && JNode.Same(v.Get("referenceObservationId") ?? JNull.Instance, refId)
                      && v.Get("masksEqual") is JBool me && me.Value
                      && JNode.Same(v.Get("differingPixels") ?? JNull.Instance, JNode.Of(0L))
                      && v.Get("sourceCovered") is JBool sc && sc.Value
                      && v.Get("contained") is JBool co && co.Value))
                    skew.Add("visibility certificate missing or failing");
            }
        }
        // Any finding gives Unverified; no findings give Complete.
        return (skew.Count > 0 ? "Unverified" : "Complete", skew);
    }

    /// <summary>Probe-completeness findings via the native file ledger.</summary>
    private List<string> ProbeEvidenceFailures(JObj o, int depth)
    {
        // Problems come back as findings, never as refusals: missing evidence, and any of the
        // listed exceptions, each become one finding. Probe evidence can therefore only lower a
        // status to Unverified.
        if (o.Get("probeEvidence") is not JObj pe)
            return new List<string> { "probe-completeness evidence missing" };
        try { return ProbeEvidenceFailures(o, pe, depth); }
        catch (Exception caught) when (caught is NativeRefusal or RecordShapeException or FractionRefusal or InvalidCastException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            return new List<string> { "probe-completeness evidence malformed: " + caught.Message };
        }
    }

    /// <summary>
    /// Dispatches on the evidence kind. Every branch returns a list, which is empty when the probe
    /// checks out.
    /// </summary>
    private List<string> ProbeEvidenceFailures(JObj o, JObj pe, int depth)
    {
        var idn = (JObj)o["identity"];
        var kind = pe.Get("kind")?.Str;
        if (kind == "probe-height")
        {
            // The plan file is fetched by name and hash. Its probeHeightPt must equal both the
            // stated probe height and the identity's height.
            var probePlan = pe["plan"]["file"].Str ?? throw new RecordShapeException("plan file");
            if (_files.Evidence(probePlan, pe["plan"]["sha256"], true) is not JObj planAtTransport)
                return new List<string> { "probe plan file missing or changed" };
            var planned = planAtTransport["probeHeightPt"].Number();
            if (NativeShape.Fraction(pe["probeHeight"]) != planned
                || NativeShape.Fraction(idn["height"]) != planned)
                return new List<string> { "the record is not at its plan's probe height" };
            return new List<string>();
        }
        // A retry must share its source's identity apart from capture and height, and it may not
        // be lower. A phase-matched copy must share the identity apart from capture alone. The
        // source's own evidence is then checked, with "source probe: " in front of each finding.
        // From depth 8 on, these two kinds no longer match and end at the unknown-kind finding.
        if ((kind == "retry" || kind == "phase-matched") && depth < 8)
        {
            // The named source is validated as a probe in its own right.
            var previousRef = kind == "retry" ? Key(pe["retryOf"]) : Key(pe["copyOf"]);
            var previous = previousRef is not null && _obs.TryGetValue(previousRef, out var prevPair) ? prevPair.Observation : null;
            if (previous is null || PurposeOf(previous) != "probe")
                return new List<string> { "probe evidence names no current probe" };
            var idPrev = (JObj)previous["identity"];
            var a = kind == "retry" ? idn.Without("capture").Without("height") : idn.Without("capture");
            var b = kind == "retry" ? idPrev.Without("capture").Without("height") : idPrev.Without("capture");
            if (!JNode.Same(a, b)) return new List<string> { "probe evidence names a probe of another identity" };
            if (kind == "retry" && NativeShape.Fraction(idn["height"]) < NativeShape.Fraction(idPrev["height"]))
                return new List<string> { "a retry lower than the probe it retries" };
            return ProbeEvidenceFailures(previous, depth + 1).Select(r => "source probe: " + r).ToList();
        }
        if (kind == "header-bracket-intent")
        {
            var atFile = pe["source"]["file"].Str ?? throw new RecordShapeException("intent file");
            if (_files.Evidence(atFile, pe["source"]["sha256"], false) is not JObj intents)
                return new List<string> { "intent file missing or changed" };
            // Record intents are indexed once per intent file name, by the hash of each identity,
            // keeping the first query for each hash.
            var map = _recordIntents.GetOrAdd(atFile, _ => ((JArr)intents["queries"]).Items
                .Where(q => q.Get("query") is JStr { Value: "record" } && q.Get("identity") is JObj)
                .GroupBy(q => RecordJson.Hash(q["identity"]), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (JObj)g.First()["identity"], StringComparer.Ordinal));
            var intentHash = pe["intentHash"].Str;
            if (intentHash is null || !map.TryGetValue(intentHash, out var identity))
                return new List<string> { "the named bracket intent is not in the intent file" };
            // The record's identity without its epoch must equal the intent identity.
            if (!JNode.Same(idn.Without("epoch"), identity))
                return new List<string> { "the record's identity differs from its bracket intent" };
            return new List<string>();
        }
        if (kind == "request-probe-height")
        {
            var atFile = pe["source"]["file"].Str ?? throw new RecordShapeException("intent file");
            if (_files.Evidence(atFile, pe["source"]["sha256"], false) is not JObj intents)
                return new List<string> { "intent file missing or changed" };
            // The height check runs before the intent file is indexed, and a mismatch ends the
            // branch.
            if (NativeShape.Fraction(idn["height"]) != NativeShape.Fraction(pe["probeHeight"]))
                return new List<string> { "the record is not at its stated probe height" };
            // Need intents are indexed once per intent file name, by the hash of their
            // needIdentity, keeping the first query for each hash.
            var requestMap = _intents.GetOrAdd(atFile, _ => ((JArr)intents["queries"]).Items
                .Where(q => q.Get("needIdentity") is JObj)
                .GroupBy(q => RecordJson.Hash(q["needIdentity"]), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (JObj)g.First()["needIdentity"], StringComparer.Ordinal));
            foreach (var queryHashNode in ((JArr)pe["intentHashes"]).Items)
            {
                // The probe is cleared by the first named hash whose need agrees with the identity
                // on every shared member except epoch and whose probeHeight equals the identity's
                // height. Members the identity lacks are not compared.
                if (queryHashNode.Str is { } queryHash && requestMap.TryGetValue(queryHash, out var need)
                    && need.Members.Where(kv => kv.Key != "epoch" && idn.Has(kv.Key))
                        .All(kv => JNode.Same(kv.Value, idn[kv.Key]))
                    && NativeShape.Fraction(need["probeHeight"]) == NativeShape.Fraction(idn["height"]))
                    return new List<string>();
            }
            return new List<string> { "no named intent matches the record at its probe height" };
        }
        return new List<string> { "probe-completeness evidence of unknown kind" };
    }

    /// <summary>
    /// Floor and Ceil return exact integers; Min and Max return the first argument on a tie.
    /// </summary>
    private static Exact Floor(Exact v) => Exact.Of(v.Floor());
    private static Exact Ceil(Exact v) => Exact.Of(v.Ceiling());
    private static Exact Min(Exact a, Exact b) => a <= b ? a : b;
    private static Exact Max(Exact a, Exact b) => a >= b ? a : b;

    /// <summary>
    /// The lengths must match, and each pair of values may differ by at most 1: [10, 20] against
    /// [11, 22] differs, because the second pair is 2 apart.
    /// </summary>
    private static bool AdjustmentsDiffer(JNode readBack, JNode identity)
    {
        if (Length(readBack) != Length(identity)) return true;
        var a = Iterate(readBack).ToList();
        var b = Iterate(identity).ToList();
        for (var index = 0; index < a.Count; index++)
            if ((a[index].Number() - b[index].Number()).Abs() > Exact.Of(1L)) return true;
        return false;
    }

    /// <summary>
    /// For strings this counts Unicode scalar values, so a surrogate pair counts once. A value
    /// without a length throws, which callers report as malformed.
    /// </summary>
    private static int Length(JNode? v) => v switch
    {
        JArr a => a.Count,
        JObj o => o.Count,
        JStr str => str.Value.EnumerateRunes().Count(),
        _ => throw new RecordShapeException("a value without a length"),
    };

    /// <summary>
    /// Arrays yield their items, objects yield their keys as string nodes, and strings yield one
    /// node per scalar value.
    /// </summary>
    private static IEnumerable<JNode> Iterate(JNode v) => v switch
    {
        JArr a => a.Items,
        JObj o => o.Keys.Select(JNode.Of),
        JStr str => str.Value.EnumerateRunes().Select(r => JNode.Of(r.ToString())),
        _ => throw new RecordShapeException("a value that cannot be iterated"),
    };

    /// <summary>
    /// Integers beyond the bounds are clamped to them, and true and false read as 1 and 0. Any
    /// other value throws.
    /// </summary>
    private static long Index(JNode v) => v switch
    {
        JInt number => number.Value > MaxIndex ? MaxIndex
            : number.Value < MinIndex ? MinIndex
            : (long)number.Value,
        JBool b => b.Value ? 1L : 0L,
        _ => throw new RecordShapeException("an index that is not an integer"),
    };

    /// <summary>
    /// Negative bounds count back from the end, and every bound is clamped into 0..length; the
    /// range is empty when stop comes before start. Example: Slice(10, -3, 15) gives (7, 10), and
    /// Slice(10, 5, 2) gives (5, 5).
    /// </summary>
    private static (int Start, int Stop) Slice(int length, long start, long stop)
    {
        int Clamp(long value, int n) => (int)(value < 0 ? Math.Max(0, value + n) : Math.Min(value, n));
        var a = Clamp(start, length);
        var b = Clamp(stop, length);
        return (a, Math.Max(a, b));
    }

    /// <summary>
    /// The empty string is not space text. Otherwise every scalar value must be white space or an
    /// information separator.
    /// </summary>
    private static bool IsSpaceText(string s) =>
        s.Length > 0 && s.EnumerateRunes().All(r => SpaceLike.Contains(r.Value));

    /// <summary>
    /// A box that is not an object is never inside. Sides equal to the region's sides count as
    /// inside.
    /// </summary>
    private static bool Inside(JNode? box, Dictionary<string, Exact> reg) =>
        box is JObj b && b["l"].Number() >= reg["l"] && b["t"].Number() >= reg["t"]
        && b["r"].Number() <= reg["r"] && b["b"].Number() <= reg["b"];

    /// <summary>
    /// Compares only the start and length of each line, pairwise and in order.
    /// </summary>
    private static bool SameBreaks(JNode referenceLines, JNode lines)
    {
        var left = Iterate(referenceLines).Select(x => (x["start"], x["length"])).ToList();
        var right = Iterate(lines).Select(x => (x["start"], x["length"])).ToList();
        return left.Count == right.Count
            && left.Zip(right).All(p => JNode.Same(p.First.Item1, p.Second.Item1)
                && JNode.Same(p.First.Item2, p.Second.Item2));
    }

    /// <summary>
    /// Reads the native evidence file named in the record's extra members, under its evidence root,
    /// checked against the stated hash. Names that are not strings, or a shape exception, give
    /// null.
    /// </summary>
    private JNode? Native(JObj o)
    {
        try
        {
            var extra = o["extra"];
            if (extra["convertedFrom"]["evidenceRoot"] is not JStr root) return null;
            var pair = extra["nativeEvidence"];
            if (pair["file"] is not JStr file) return null;
            return _files.Evidence(root.Value + "/" + file.Value, pair["sha256"], false);
        }
        catch (RecordShapeException) { return null; }
    }

    /// <summary>Detection regions in integer EMU from native files.</summary>
    private Dictionary<string, Exact>? RegionExact(JObj o)
    {
        // The region is the native text rectangle inset by the identity's margins, multiplied by
        // 12700, then shifted by dx and dy: the call position times 12700 minus the realized
        // offset. Example: left 10, offXEmu 127000, textRect l 5 and margin 2 give (5 + 2) * 12700
        // + 0 = 88900.
        if (Native(o) is not JObj native || o.Get("realized") is not JObj
            || native.Get("textRect") is not JObj textRect) return null;
        var idn = o["identity"];
        var margins = new[] { "l", "r", "t", "b" }.ToDictionary(
            k => k, k => NativeShape.Fraction(idn["margins"][k]), StringComparer.Ordinal);
        var call = o["hostCall"];
        var scale = Exact.Of(12700L);
        var dx = NativeShape.Fraction(call["left"]) * scale - o["realized"]["offXEmu"].Number();
        var dy = NativeShape.Fraction(call["top"]) * scale - o["realized"]["offYEmu"].Number();
        return new Dictionary<string, Exact>(StringComparer.Ordinal)
        {
            ["l"] = (textRect["l"].Number() + margins["l"]) * scale + dx,
            ["t"] = (textRect["t"].Number() + margins["t"]) * scale + dy,
            ["r"] = (textRect["r"].Number() - margins["r"]) * scale + dx,
            ["b"] = (textRect["b"].Number() - margins["b"]) * scale + dy,
        };
    }

    /// <summary>Native cross-checks of a declaration, read back from the evidence files.</summary>
    private List<string> DeclarationErrors(JObj transformation)
    {
        // Both ids were resolved in the overlay pass, so these lookups succeed. Missing native
        // evidence for either record is reported on its own.
        var final = _obs[Key(transformation["finalObservationId"])!].Observation;
        var reference = _obs[Key(transformation["referenceObservationId"])!].Observation;
        var nativeFinal = Native(final);
        var nativeReference = Native(reference);
        if (nativeFinal is null || nativeReference is null)
            return new List<string> { "native evidence missing or changed" };
        var errors = new List<string>();
        try
        {
            if (!JNode.Same(final["referenceObservationId"], reference["observationId"]))
                errors.Add("the final does not name this reference");
            // With purposes on, a declaration passes this check only when it links a final to a
            // probe.
            if (Rules.MeasurementPurpose
                && (PurposeOf(final) != "final" || PurposeOf(reference) != "probe"))
                errors.Add("a declaration links a final to a probe");
            // Only a preset-5 label that is wider than it is tall may carry a declaration.
            if (!JNode.Same(final["identity"]["preset"], JNode.Of(5L))
                || !(NativeShape.Fraction(final["identity"]["width"])
                    > NativeShape.Fraction(final["identity"]["height"])))
                errors.Add("not a W > H preset-5 label");
            // changes must list, for height and then for adjustments, the final's value followed
            // by the reference's.
            var expectedChanges = new JObj(
                ("height", new JArr([final["identity"]["height"], reference["identity"]["height"]])),
                ("adjustments", new JArr([final["identity"]["adjustments"], reference["identity"]["adjustments"]])));
            if (!JNode.Same(transformation["changes"], expectedChanges))
                errors.Add("declared changes differ from the records");
            // The left sides and right sides of the two native text rectangles must be identical
            // values.
            if (!JNode.Same(nativeFinal["textRect"]["l"], nativeReference["textRect"]["l"])
                || !JNode.Same(nativeFinal["textRect"]["r"], nativeReference["textRect"]["r"]))
                errors.Add("measured horizontal regions differ");
            if (!JNode.Same(reference["readBack"]["adjustments"], reference["identity"]["adjustments"]))
                errors.Add("reference read-back adjustments differ from its identity");
            // The reference must stand on its own: no reference of its own, no visibility, and
            // Complete before downgrades, which are applied only after all declarations pass.
            if (reference["referenceObservationId"] is not JNull || reference["visibility"] is not JNull
                || EffectivePre(reference["observationId"].Str!, new()) != "Complete")
                errors.Add("reference is not independently Complete");

            // The line ranges and bound widths must match pairwise; only then are the line offsets
            // compared.
            var finalLines = Iterate(nativeFinal["lines"]).Select(x => (x["start"], x["length"], x["boundWidth"])).ToList();
            var referenceLines = Iterate(nativeReference["lines"]).Select(x => (x["start"], x["length"], x["boundWidth"])).ToList();
            if (finalLines.Count != referenceLines.Count
                || finalLines.Zip(referenceLines).Any(p => !JNode.Same(p.First.Item1, p.Second.Item1)
                    || !JNode.Same(p.First.Item2, p.Second.Item2) || !JNode.Same(p.First.Item3, p.Second.Item3)))
                errors.Add("line ranges or widths differ");
            else
            {
                var left1 = Iterate(nativeFinal["lines"]).ToList();
                var left2 = Iterate(nativeReference["lines"]).ToList();
                // Without lines there is no offset to compare, and the exception becomes a
                // "declaration not computable" finding.
                if (left1.Count == 0) throw new RecordShapeException("no lines to compare offsets on");
                // The largest difference between the two records' line offsets from
                // their read-back left edges.
                double offsetDifference = left1.Zip(left2).Select(p =>
                        Math.Abs(Diff(p.First["boundLeft"], nativeFinal["readBack"]["left"])
                               - Diff(p.Second["boundLeft"], nativeReference["readBack"]["left"])))
                    .Max();
                // The tolerance is the largest binary64 ulp among the four coordinates, scaled by
                // 2^29, the difference between the binary64 and binary32 fraction widths. For
                // 100.0 that is 2^-46 * 2^29 = 2^-17, which is the binary32 ulp there.
                double tolerance = new[] {
                        nativeFinal["readBack"]["left"], left1[0]["boundLeft"], nativeReference["readBack"]["left"], left2[0]["boundLeft"] }
                    .Select(v => Ulp(v.Binary64())).Max() * Math.Pow(2.0, 29);
                if (offsetDifference > tolerance)
                    errors.Add("line offsets differ beyond one float32 ulp of the read-back coordinates");
            }
            // The measured block is optional. When present, its regions, its chosen candidate and
            // its evidence references must all match the native files.
            var measured = transformation.Get("measured");
            if (measured is not null && measured is not JNull)
            {
                if (NativeShape.Fraction(measured["finalTextRect"]["l"]) != nativeFinal["textRect"]["l"].Number()
                    || NativeShape.Fraction(measured["finalTextRect"]["r"]) != nativeFinal["textRect"]["r"].Number()
                    || NativeShape.Fraction(measured["referenceTextRect"]["l"]) != nativeReference["textRect"]["l"].Number()
                    || NativeShape.Fraction(measured["referenceTextRect"]["r"]) != nativeReference["textRect"]["r"].Number())
                    errors.Add("declared measured regions differ from the native evidence");
                // The first candidate whose adj equals chosenAdjustment must be marked
                // horizontally equal and match the sides of the final's text rectangle. The
                // reference's adjustments must be exactly that one value in an array.
                var chosen = Iterate(measured["candidates"]).Where(c => JNode.Same(c["adj"], measured["chosenAdjustment"])).ToList();
                if (chosen.Count == 0 || !chosen[0]["horizontalEqual"].Truthy
                    || NativeShape.Fraction(chosen[0]["l"]) != nativeFinal["textRect"]["l"].Number()
                    || NativeShape.Fraction(chosen[0]["r"]) != nativeFinal["textRect"]["r"].Number()
                    || !JNode.Same(reference["identity"]["adjustments"], new JArr([measured["chosenAdjustment"]])))
                    errors.Add("chosen adjustment is not an exact candidate match");
                if (!JNode.Same(measured["nativeEvidence"]["final"], final["extra"]["nativeEvidence"])
                    || !JNode.Same(measured["nativeEvidence"]["reference"], reference["extra"]["nativeEvidence"]))
                    errors.Add("declared native evidence differs from the records'");
                // The search file's listed hash, or null when the file is not listed, must equal
                // the declared sha256.
                if (measured.Get("search") is { } search and not JNull)
                {
                    var searchAt = (final["extra"]["convertedFrom"]["evidenceRoot"].Str ?? throw new RecordShapeException("evidence root"))
                        + "/" + (search["file"].Str ?? throw new RecordShapeException("search file"));
                    var witness = _files.Listed(searchAt);
                    if (!JNode.Same(witness is null ? JNull.Instance : JNode.Of(witness), search["sha256"]))
                        errors.Add("search rows missing or changed");
                }
            }
            // An overflow control that does not resolve returns that finding alone, discarding the
            // findings gathered before it.
            if (transformation.Get("overflowControlObservationId") is { } overflowId and not JNull)
            {
                var overflowKey = Key(overflowId);
                if (overflowKey is null || !_obs.TryGetValue(overflowKey, out var control2))
                    return new List<string> { "overflow control does not resolve" };
                var control = control2.Observation;
                // The control's identity, apart from text, capture and purpose, must equal the
                // reference's.
                static JObj Rest(JObj x) => x.Without("textSha256").Without("capture").Without("measurementPurpose");
                if (!JNode.Same(Rest((JObj)control["identity"]), Rest((JObj)reference["identity"])))
                    errors.Add("overflow control not at the reference geometry");
                if (Rules.MeasurementPurpose && PurposeOf(control) != "control")
                    errors.Add("the overflow control is not a control");
                var reg = new[] { "l", "r", "t", "b" }.ToDictionary(k => k,
                    k => NativeShape.Fraction(control["permittedRegionEmu"][k]), StringComparer.Ordinal);
                var inkBox = control["inkEmu"];
                // The control must show ink beyond the region on at least one side, and it must
                // not be Complete before downgrades.
                if (inkBox is JNull
                    || (inkBox["l"].Number() >= reg["l"] && inkBox["t"].Number() >= reg["t"]
                        && inkBox["r"].Number() <= reg["r"] && inkBox["b"].Number() <= reg["b"])
                    || EffectivePre(overflowKey, new()) == "Complete")
                    errors.Add("overflow control does not show ink beyond the permitted region");
            }
        }
        catch (Exception caught) when (caught is NativeRefusal or RecordShapeException or FractionRefusal
                                        or InvalidCastException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            // Errors thrown while checking, including refusals from EffectivePre, become a single
            // finding, which Load then reports under DeclarationEvidenceDoesNotCheck.
            errors.Add("declaration not computable: " + caught.Message);
        }
        return errors;
    }

    /// <summary>
    /// Float operands subtract as binary64. Exact operands subtract exactly, and the difference's
    /// Num is converted to a double.
    /// </summary>
    private static double Diff(JNode a, JNode b) =>
        a is JFloat || b is JFloat ? a.Binary64() - b.Binary64()
        : (double)(a.Number() - b.Number()).Num;

    /// <summary>The distance from |v| to the next binary64; NaN for non-finite values.</summary>
    private static double Ulp(double v)
    {
        // Example: Ulp(1.0) is 2^-52, and Ulp(-1.0) is the same because the sign is dropped.
        double a = Math.Abs(v);
        return !double.IsFinite(a) ? double.NaN : Math.BitIncrement(a) - a;
    }

    /// <summary>Answer one native query, charging the meter first, so a budget guard
    /// fires before any answer work.</summary>
    public NativeAnswer Answer(JNode query, IMeasurementMeter meter)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(meter);
        // A need query costs 1024 and anything else costs 64, including a query that is not an
        // object. The charge comes before any shape check.
        var need = query is JObj q && q.Get("query") is JStr qs && qs.Value == "need";
        meter.Charge(need ? 1024L : 64L);
        if (!need) return Answer(query);
        return AnswerNeed(query).ToAnswer();
    }

    /// <summary>
    /// Shape problems become rejected answers, never exceptions. Only a refusal raised while
    /// computing the status ends as SnapshotRefused.
    /// </summary>
    public NativeAnswer Answer(JNode query)
    {
        ArgumentNullException.ThrowIfNull(query);
        try { NativeShape.Query(query, Rules.MeasurementPurpose); }
        catch (NativeRefusal refusal)
        {
            return NativeAnswer.Rejected(refusal.Verdict, refusal.Rule, refusal.Detail);
        }
        catch (Exception caught) when (caught is RecordShapeException or FractionRefusal or InvalidCastException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            return NativeAnswer.Rejected(NativeVerdict.QueryRefused, "QueryMalformed", caught.Message);
        }
        // The query identity is hashed the same way as the stored identityHash values, so equal
        // identities meet here.
        if (!_current.TryGetValue(RecordJson.Hash(query["identity"]), out var oid))
            return NativeAnswer.Rejected(NativeVerdict.MissingMeasurement, "NoCurrentObservation", "");
        var obs = _obs[oid].Observation;
        // A record answers only a query at its own hostCall and placement, or at a relocation that
        // Reusable accepts.
        if (!Reusable(obs, query))
            return NativeAnswer.Rejected(NativeVerdict.MissingMeasurement, "RecordNotReusable",
                "the intent converts to another hostCall or placement than the record's");
        // A translated answer stays inside the transfer domain; outside it, the miss stands.
        if (Translated(obs, query) && Rules.TransferDomain)
        {
            // With the transfer-domain rule on, a relocated answer needs both the captured and the
            // requested box inside the domain.
            if (!InTransferDomain(obs["hostCall"]) || !InTransferDomain(query["hostCall"]))
                return NativeAnswer.Rejected(NativeVerdict.MissingMeasurement, "TransferOutsideDomain",
                    $"a translated capture answers only when the captured and the requested host-call boxes lie inside 0 to {1024L} pt");
        }
        try
        {
            var effective = EffectivePost(oid);
            var refKey = Key(obs["referenceObservationId"]);
            var certifies = Certifies(obs, effective, refKey);
            // _pre holds this id at this point: either EffectivePost has just computed it, or the
            // downgrade pass computed it before writing _post.
            var failures = new List<string>(_pre[oid].PreFailures);
            if (_post.ContainsKey(oid)) failures.Add("downgrade overlay");
            // The status name is parsed into the verdict enum. Certification is reported
            // separately from the status.
            return new NativeAnswer(Enum.Parse<NativeVerdict>(effective), oid, certifies,
                "effective status", failures);
        }
        catch (NativeRefusal refusal)
        {
            return NativeAnswer.Rejected(NativeVerdict.SnapshotRefused, refusal.Rule, refusal.Detail);
        }
    }

    /// <summary>
    /// An exact match of hostCall and placement is reused directly. Otherwise, with relocation
    /// allowed, the shift must be a multiple of 1/4 (or of 1 without the pixel rule), the sizes
    /// must match, and the predicted offsets must equal the query's plus the shift times 12700.
    /// Example: record left 10.5 against query left 10 gives dx 0.5, so predicted offXEmu must be
    /// the query's plus 6350.
    /// </summary>
    private bool Reusable(JObj rec, JNode query)
    {
        if (JNode.Same(rec["hostCall"], query["hostCall"]) && JNode.Same(rec["predicted"], query["realized"]))
            return true;
        if (!Rules.RelocatedCapture) return false;
        var recCall = rec["hostCall"];
        var queryCall = query["hostCall"];
        var dx = NativeShape.Fraction(recCall["left"]) - NativeShape.Fraction(queryCall["left"]);
        var dy = NativeShape.Fraction(recCall["top"]) - NativeShape.Fraction(queryCall["top"]);
        var pixel = Rules.PixelRelocatedCapture
            ? Exact.Ratio(BigInteger.One, (BigInteger)4)
            : Exact.Of(1L);
        if (dx.Modulo(pixel) != Exact.Zero || dy.Modulo(pixel) != Exact.Zero) return false;
        if (NativeShape.Fraction(recCall["width"]) != NativeShape.Fraction(queryCall["width"])
            || NativeShape.Fraction(recCall["height"]) != NativeShape.Fraction(queryCall["height"])) return false;
        var guard = Exact.Of(12700L);
        var recP = rec["predicted"];
        var qR = query["realized"];
        return recP["offXEmu"].Number() == qR["offXEmu"].Number() + dx * guard
            && recP["offYEmu"].Number() == qR["offYEmu"].Number() + dy * guard
            && JNode.Same(recP["extCxEmu"], qR["extCxEmu"])
            && JNode.Same(recP["extCyEmu"], qR["extCyEmu"]);
    }

    /// <summary>Whether the query asks for the record at another host-call box or placement
    /// than the record's own.</summary>
    public static bool Translated(JNode rec, JNode query)
    {
        // True exactly when Reusable's first, exact branch would not match.
        ArgumentNullException.ThrowIfNull(rec);
        ArgumentNullException.ThrowIfNull(query);
        return !JNode.Same(rec["hostCall"], query["hostCall"])
            || !JNode.Same(rec["predicted"], query["realized"]);
    }

    /// <summary>
    /// Both edges of the box must lie within 0 and 1024 inclusive: left 1000 with width 24 fits,
    /// while width 25 does not.
    /// </summary>
    public static bool InTransferDomain(JNode hostCall)
    {
        ArgumentNullException.ThrowIfNull(hostCall);
        var x = NativeShape.Fraction(hostCall["left"]);
        var y = NativeShape.Fraction(hostCall["top"]);
        var limit = Exact.Of(1024L);
        return x >= Exact.Zero && y >= Exact.Zero
            && x + NativeShape.Fraction(hostCall["width"]) <= limit
            && y + NativeShape.Fraction(hostCall["height"]) <= limit;
    }

    /// <summary>
    /// A Complete record certifies only with a loaded reference that is itself effectively Complete
    /// after downgrades; with purposes on, the record must be a final and the reference a probe. A
    /// CompleteNoInk status takes the no-ink path instead.
    /// </summary>
    private bool Certifies(JObj o, string effective, string? refKey)
    {
        if (effective == "CompleteNoInk") return NoInkCertifies(o, refKey);
        if (effective != "Complete" || refKey is null || !_obs.TryGetValue(refKey, out var reference))
            return false;
        if (EffectivePost(refKey) != "Complete") return false;
        return !Rules.MeasurementPurpose
               || (PurposeOf(o) == "final" && PurposeOf(reference.Observation) == "probe");
    }

    /// <summary>The no-ink verdict certifies a final with empty or whitespace text, no ink
    /// at all, a natively verified permitted region, and either no reference or an
    /// effectively complete probe as its reference.</summary>
    private bool NoInkCertifies(JObj o, string? refKey)
    {
        // Every check must pass. The region is recomputed from native evidence the same way
        // FieldStatus does it.
        if (!Rules.MeasurementPurpose || PurposeOf(o) != "final") return false;
        var textClass = o["textClass"].Str;
        if (textClass != "empty" && textClass != "whitespace") return false;
        if (o["inkTouchesWindowEdge"].Truthy || o["outsideWindowInk"].Truthy || o["inkEmu"] is not JNull) return false;
        var reg = new[] { "l", "r", "t", "b" }.ToDictionary(k => k,
            k => NativeShape.Fraction(o["permittedRegionEmu"][k]), StringComparer.Ordinal);
        var exact = RegionExact(o);
        if (exact is null || exact.Any(kv => kv.Value != reg[kv.Key])) return false;
        if (refKey is null) return true;
        // Here the reference may also be CompleteNoInk, unlike the reference of a Complete record.
        return _obs.TryGetValue(refKey, out var reference) && PurposeOf(reference.Observation) == "probe"
               && EffectivePost(refKey) is "Complete" or "CompleteNoInk";
    }

    /// <summary>Findings against a record cited by a need as its probe or a step.</summary>
    public IReadOnlyList<string> NeedRecordFailures(string observationId, bool answeringProbe)
    {
        // A cited id that is not a loaded record returns one finding. A probe is checked for
        // having no reference and for its evidence, and answeringProbe adds the requirement of an
        // effective Complete; NeedStatus passes false and checks that itself.
        if (!_obs.TryGetValue(observationId, out var cited))
            return new[] { "not a current observation" };
        var o = cited.Observation;
        var failures = new List<string>();
        if (PurposeOf(o) != "probe")
            failures.Add($"not a probe: {PurposeOf(o) ?? "no purpose"}");
        else
        {
            if (o["referenceObservationId"] is not JNull)
                failures.Add("a probe carries no reference");
            failures.AddRange(ProbeEvidenceFailures(o, 0));
        }
        if (answeringProbe && EffectivePost(observationId) != "Complete")
            failures.Add("not effectively Complete");
        return failures;
    }

    // ---- need observations: load, answer ----------------------------------------------

    private void LoadNeed(string rel, int position, JObj o, JObj snap, JObj texts,
        Dictionary<string, JNode> themes)
    {
        // Need observations share the duplicate-id check with the records loaded so far. Their
        // need identity is validated against the same snapshot's host, themes and texts.
        var where = $"{rel} need observation {position}";
        foreach (var key in NativeShape.RequiredNeedObservation)
            if (!o.Has(key)) throw Refused("MissingObservationMember", $"{where} has no {key}");
        string oid;
        try { oid = RecordJson.ObservationId(o); }
        catch (RecordShapeException caught)
        {
            throw Refused("NonCanonicalValue", $"{where}: {caught.Message}");
        }
        if (o["observationId"].Str != oid) throw Refused("ObservationIdMismatch", where);
        if (_needObs.ContainsKey(oid) || _obs.ContainsKey(oid))
            throw Refused("DuplicateObservation", where);
        JObj identity;
        try
        {
            // Refusals from these validators are rethrown with the same rule and with the need's
            // location in front of the detail.
            NativeShape.NeedIdentity(o["needIdentity"]);
            NativeShape.Fraction(o["candidateWidth"]);
        }
        catch (NativeRefusal refusal)
        {
            throw Refused(refusal.Rule, $"{where}: {refusal.Detail}");
        }
        identity = (JObj)o["needIdentity"];
        if (!JNode.Same(JNode.Of(RecordJson.Hash(identity)), o["needHash"]))
            throw Refused("NeedHashMismatch", where);
        if (!JNode.Same(identity["hostId"], snap["hostId"]))
            throw Refused("RunIdentityMismatch", where);
        if (!themes.TryGetValue(identity["themeId"].Str!, out var theme)
            || !JNode.Same(theme["faceMapId"], identity["faceMapId"]))
            throw Refused("FaceMapMismatch", where);
        if (!texts.Has(identity["textSha256"].Str!))
            throw Refused("TextMissing", where);
        // probeRetried must be a boolean, steps an array of strings, probeObservationId a string
        // or null, and status a NeedRank key.
        if (o["probeRetried"] is not JBool || o["steps"] is not JArr steps
            || steps.Items.Any(x => x is not JStr)
            || o["probeObservationId"] is not (JStr or JNull)
            || o["status"].Str is not { } need || !NeedRank.ContainsKey(need))
            throw Refused("NeedObservationMalformed", where);
        if (!_currentNeed.TryAdd(o["needHash"].Str!, oid))
            throw Refused("IdentityAnsweredTwice", where);
        _needObs[oid] = (rel, position, o);
        _needTextOf[oid] = texts;
    }

    /// <summary>(observationId, file, status, failures) of every need observation, in file
    /// and position order — the CLI's deterministic report.</summary>
    public IReadOnlyList<(string ObservationId, string File, string Status, IReadOnlyList<string> Failures)>
        NeedStatuses()
    {
        // Rows are ordered by file, then position. Exceptions from NeedStatus propagate from here,
        // unlike in AnswerNeed.
        var rows = new List<(string, string, string, IReadOnlyList<string>)>();
        rows.AddRange(_needObs.OrderBy(kv => kv.Value.File, StringComparer.Ordinal)
                              .ThenBy(kv => kv.Value.Position)
            .Select(kv =>
            {
                var (effective, failures, _) = NeedStatus(kv.Key);
                return (kv.Key, kv.Value.File, effective, (IReadOnlyList<string>)failures);
            }));
        return rows;
    }

    /// <summary>The observation's JSON object, or null (the CLI's report source).</summary>
    public JObj? Observation(string observationId) =>
      _obs.TryGetValue(observationId, out var row) ? row.Observation : null;

    public int NeedCount => _needObs.Count;

    /// <summary>Answer one need query from its current need observation.</summary>
    public NativeNeedAnswer AnswerNeed(JNode query)
    {
        ArgumentNullException.ThrowIfNull(query);
        try { NativeShape.NeedQuery(query); }
        catch (NativeRefusal refusal)
        {
            return NativeNeedAnswer.Rejected(refusal.Verdict, refusal.Rule, refusal.Detail);
        }
        catch (Exception caught) when (caught is RecordShapeException or FractionRefusal
                                       or InvalidCastException or ArgumentException
                                       or InvalidOperationException or KeyNotFoundException)
        {
            return NativeNeedAnswer.Rejected(NativeVerdict.QueryRefused, "QueryMalformed", caught.Message);
        }
        // A need hash with no current need observation is answered as MissingMeasurement.
        if (!_currentNeed.TryGetValue(RecordJson.Hash(query["needIdentity"]), out var oid))
            return NativeNeedAnswer.Rejected(NativeVerdict.MissingMeasurement, "NoCurrentNeedObservation", "");
        try
        {
            var (effective, failures, probe) = NeedStatus(oid);
            var obs = _needObs[oid].Observation;
            // A status other than Answered carries no widths or lines. When the status is
            // Answered, probe is not null, because a missing probe adds a finding that keeps the
            // computed status below Answered.
            if (effective != "Answered")
                return new NativeNeedAnswer(Enum.Parse<NativeVerdict>(effective), oid, null, null, null, "effective status", failures);
            // The answer gives the candidate width, the probe's boundHost height and the probe's
            // line count.
            return new NativeNeedAnswer(NativeVerdict.Answered, oid,
                NativeShape.Fraction(obs["candidateWidth"]), NativeShape.Fraction(probe!["boundHost"]["h"]), Length(probe["lines"]),
                "effective status", failures);
        }
        catch (NativeRefusal refusal)
        {
            return NativeNeedAnswer.Rejected(NativeVerdict.SnapshotRefused, refusal.Rule, refusal.Detail);
        }
        catch (Exception caught) when (caught is RecordShapeException or FractionRefusal
                                       or InvalidCastException or ArgumentException
                                       or InvalidOperationException or KeyNotFoundException)
        {
            return NativeNeedAnswer.Rejected(NativeVerdict.SnapshotRefused, "MalformedObservation", oid + ": " + caught.Message);
        }
    }

    /// <summary>
    /// Example: "a\r\nb\nc" gives 3, because CRLF counts once, and "\r\r" also gives 3.
    /// </summary>
    private static int MandatoryLines(string text)
    {
        // Every row boundary: LF, VT and bare CR each count one; CRLF counts one.
        int count = 1;
        for (int index = 0; index < text.Length; index++)
        {
            if (text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
            if (text[index] is '\n' or '\v' or '\r') count++;
        }
        return count;
    }

    private (string Status, List<string> Failures, JObj? Probe) NeedStatus(string oid)
    {
        var row = _needObs[oid];
        var o = row.Observation;
        var idn = (JObj)o["needIdentity"];
        var failures = new List<string>();
        var text = _needTextOf[oid][idn["textSha256"].Str!].Str!; // identity/text link verified at load
        // Empty or all space-like text counts as having no ink.
        var inkClass = text.Length == 0 || IsSpaceText(text);
        var candidate = NativeShape.Fraction(o["candidateWidth"]);
        var floor = NativeShape.Fraction(idn["floorWidth"]);
        var probeHeight = NativeShape.Fraction(idn["probeHeight"]);
        // The grid is exactly a quarter point.
        var gridPt = NativeShape.Fraction(idn["grid"]);
        // Example: with the quarter-point grid, 12.75 is accepted and 12.3 is off the grid.
        if (gridPt != Exact.Ratio(BigInteger.One, (BigInteger)4)) failures.Add("the grid is not a quarter point");
        else if (candidate.Modulo(gridPt) != Exact.Zero) failures.Add("candidate width off the grid");
        if (candidate < floor) failures.Add("candidate width below the floor width");
        // Only the content rule checks the floor against the preset's geometry bracket; a preset
        // with no bracket is itself a finding.
        if (idn["rule"].Str == "bisect-widest-word-to-content/1")
        {
            var bracket = NativeQueries.GeometryBracket((int)idn["preset"].Number().Num);
            if (bracket is (var bracketWidth, var bracketHeight))
            {
                if (floor < bracketWidth || NativeShape.Fraction(idn["floorHeight"]) < bracketHeight)
                    failures.Add("the floor is below the preset's geometry bracket");
            }
            else failures.Add("the content need rule names a preset with no geometry bracket");
        }
        // Empty and whitespace text has no ink width: the candidate width is the floor.
        if (inkClass && candidate != floor)
            failures.Add("an empty or whitespace text: the candidate width is not the floor width");
        // intentHash must equal the hash of the identity without its epoch. A missing member reads
        // as null and fails.
        if (!JNode.Same(o.Get("intentHash") ?? JNull.Instance, JNode.Of(RecordJson.Hash(idn.Without("epoch")))))
            failures.Add("intentHash is not the hash of the identity without its epoch");
        // A retried probe always adds a finding, so such a need never becomes Answered.
        if (o["probeRetried"].Truthy) failures.Add("a retried probe is not checked yet");

        var probeKey = Key(o["probeObservationId"]);
        JObj? probe = probeKey is not null && _obs.TryGetValue(probeKey, out var probeRow)
            ? probeRow.Observation : null;
        if (probe is null) failures.Add("probe missing or stale");
        else
        {
            var pidn = (JObj)probe["identity"];
            // The probe must agree with the need on the shared keys, have the candidate width and
            // sit at the probe height. It must pass the probe checks without the Complete
            // requirement, which is checked next with its CompleteNoInk allowance.
            var mismatches = NativeShape.NeedProbeShared
                .Where(key => !JNode.Same(pidn.Get(key) ?? JNull.Instance, idn[key])).ToList();
            if (mismatches.Count > 0) failures.Add("probe identity differs in " + string.Join(", ", mismatches));
            if (NativeShape.Fraction(pidn["width"]) != candidate)
                failures.Add("probe width is not the candidate width");
            if (NativeShape.Fraction(pidn["height"]) != probeHeight)
                failures.Add("probe is not at the probe height");
            failures.AddRange(NeedRecordFailures(probeKey!, false).Select(r => $"probe: {r}"));
            var probeEffective = EffectivePost(probeKey!);
            // An empty or whitespace text's probe may also stand as CompleteNoInk.
            if (probeEffective != "Complete" && !(inkClass && probeEffective == "CompleteNoInk"))
                failures.Add($"probe is {probeEffective}");
            // Line bound: mandatory lines + level - 1.
            var lines = Exact.Of((long)MandatoryLines(text)) + idn["level"].Number() - Exact.Of(1L);
            if (Exact.Of((long)Length(probe["lines"])) > lines)
                failures.Add($"probe has {Length(probe["lines"])} lines, more than " +
                             $"mandatory lines + level - 1 = {lines}");
        }
        // A named probe must also appear among the steps.
        if (probeKey is not null && !((JArr)o["steps"]).Items.Any(s => s.Str == probeKey))
            failures.Add("the probe is not listed among the steps");
        // Every step must be a loaded probe in the need's epoch that matches the shared keys other
        // than epoch and sits at the probe height. A missing step is reported and skipped.
        foreach (var step in ((JArr)o["steps"]).Items)
        {
            var sid = step.Str!;
            if (!_obs.TryGetValue(sid, out var stepRow))
            {
                failures.Add($"step {sid} missing or stale");
                continue;
            }
            failures.AddRange(NeedRecordFailures(sid, false).Select(r => $"step {sid}: {r}"));
            var sidn = (JObj)stepRow.Observation["identity"];
            if (!JNode.Same(sidn["epoch"], idn["epoch"]))
                failures.Add($"step {sid} lies in another epoch");
            var differing = NativeShape.NeedProbeShared
                .Where(key => key != "epoch" && !JNode.Same(sidn.Get(key) ?? JNull.Instance, idn[key])).ToList();
            if (differing.Count > 0)
                failures.Add($"step {sid} differs from the need in " + string.Join(", ", differing));
            if (NativeShape.Fraction(sidn["height"]) != probeHeight)
                failures.Add($"step {sid} is not at the probe height");
        }
        // Example: declared Invalid over a computed Answered gives Invalid plus "declared
        // Invalid". Declared Answered over a computed Unverified gives Unverified with no extra
        // finding.
        var computed = failures.Count == 0 ? "Answered" : "Unverified";
        var declared = o["status"].Str!;
        var effective = NeedRank[declared] >= NeedRank[computed] ? declared : computed;
        // A declaration worse than the computed status stands, and is recorded.
        if (effective != computed) failures.Add($"declared {declared}");
        return (effective, failures, probe);
    }

    /// <summary>The status row of every record observation, in file and position order.</summary>
    public IReadOnlyList<NativeStatusRow> Statuses()
    {
        // Builds one row per record, in file and position order. Each row holds the stored status,
        // the pre-downgrade claim status, the effective status, whether it certifies, and the pre
        // failures; recordId comes from extra when present.
        var rows = new List<NativeStatusRow>();
        foreach (var (oid, (file, _, o)) in _obs.OrderBy(kv => kv.Value.File, StringComparer.Ordinal)
                                                 .ThenBy(kv => kv.Value.Position))
        {
            // EffectivePost computes _pre for this id if needed, so the _pre lookup below
            // succeeds.
            var effective = EffectivePost(oid);
            var refKey = Key(o["referenceObservationId"]);
            var certifies = Certifies(o, effective, refKey);
            var (_, claimStatus, preFailures) = _pre[oid];
            rows.Add(new NativeStatusRow(oid, file, (o.Get("extra") as JObj)?.Get("recordId")?.Str,
                o["status"].Str ?? "", claimStatus, effective, certifies, preFailures));
        }
        return rows;
    }
}
