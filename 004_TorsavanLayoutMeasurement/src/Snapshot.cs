/*
 * Loads a canonical snapshot of layout measurements for one host, checks every hash, identity and
 * correction chain in it, and gives each observation a judged verdict. Load hashes the raw bytes,
 * can check them against a pin, and passes the parsed tree to a one-shot Loader. The Loader fills
 * ordinal dictionaries of themes, texts, records and needs, replays corrections into a
 * key-to-current map, rejects reference cycles and, when given an earlier snapshot, checks that
 * this one extends it. Any Refused or CanonException raised inside becomes a refusal outcome
 * instead of escaping. Once the snapshot is built, the two Judge overloads assess each record and
 * need against it, and every verdict is Invalid or Unverified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// A snapshot of measurements from one host and one run. Verification
/// replays the corrections, rehashes every text, recomputes every
/// observation id, and judges every observation from the facts.
/// </summary>
public sealed class Snapshot
{
    /// <summary>
    /// Read from the root's schema member and compared ordinally. Any other string is refused as
    /// UnknownSchema before themes or observations are read.
    /// </summary>
    public const string Schema = "host-native-records/2";

    /// <summary>
    /// Hash of the exact bytes given to Load, not of the parsed tree. Both the pin and a later
    /// snapshot's previous field are compared against this value.
    /// </summary>
    public string Sha256 { get; private init; } = "";
    public string Version { get; private init; } = "";
    public string HostId { get; private init; } = "";
    /// <summary>
    /// Theme id to face map. Each record's and need's identity must name a theme held here and
    /// carry that theme's face map id.
    /// </summary>
    public ImmutableDictionary<string, FaceMap> Themes { get; private init; } = ImmutableDictionary<string, FaceMap>.Empty;
    /// <summary>
    /// Text hash to text. On load, each key is checked to equal Canon.TextSha256 of its value.
    /// </summary>
    public ImmutableDictionary<string, string> Texts { get; private init; } = ImmutableDictionary<string, string>.Empty;
    /// <summary>
    /// Records and Needs are keyed by observation id, which is the hash of the observation object
    /// without its observationId member. An id appears in at most one of the two maps.
    /// </summary>
    public ImmutableDictionary<string, RecordObservation> Records { get; private init; } = ImmutableDictionary<string, RecordObservation>.Empty;
    public ImmutableDictionary<string, NeedObservation> Needs { get; private init; } = ImmutableDictionary<string, NeedObservation>.Empty;
    /// <summary>
    /// Kept in file order, and the order matters: Chain replays corrections in this order, and
    /// Extends requires an earlier snapshot's list to be a prefix of this one.
    /// </summary>
    public ImmutableArray<Correction> Corrections { get; private init; } = ImmutableArray<Correction>.Empty;

    /// <summary>key → current observationId, the chain's end.</summary>
    public ImmutableDictionary<string, string> Current { get; private init; } = ImmutableDictionary<string, string>.Empty;

    /// <summary>observationId → judged status and reasons.</summary>
    public ImmutableDictionary<string, Verdict> Verdicts { get; private init; } = ImmutableDictionary<string, Verdict>.Empty;

    /// <summary>
    /// Private, so that only the nested Loader builds snapshots, through object initializers on the
    /// private init setters.
    /// </summary>
    private Snapshot()
    {
    }

    /// <summary>
    /// The earlier version's hash as the file names it, or null. It is checked against a real
    /// earlier snapshot only when Load is given one.
    /// </summary>
    public string? Previous { get; private init; }

    /// <summary>True iff the observation is the current one of its key.</summary>
    public bool IsCurrent(string observationId) =>
        (Records.TryGetValue(observationId, out var r) && Current.GetValueOrDefault(r.IdentityHash) == observationId) ||
        (Needs.TryGetValue(observationId, out var n) && Current.GetValueOrDefault(n.NeedHash) == observationId);

    /// <summary>
    /// Parses a snapshot and decides whether to replace the version under
    /// verification. Pass <paramref name="pinnedSha256"/> — the census's
    /// committed answer — and the pin is the point: a different file at
    /// the same path is a different snapshot. <paramref name="previous"/>
    /// is the version under query; when given, the new file must extend
    /// it.
    /// </summary>
    public static SnapshotOutcome Load(byte[] bytes, ProviderRun run, string? pinnedSha256 = null, Snapshot? previous = null)
    {
        // Both arguments are required. The pin and previous are optional, and each skips its check
        // when null.
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(run);
        // The pin is compared before parsing, so a file whose hash differs is refused without
        // being parsed.
        var sha = Canon.Sha256(bytes);
        if (pinnedSha256 != null && !string.Equals(sha, pinnedSha256, StringComparison.Ordinal))
            return SnapshotOutcome.Refuse(SnapshotRefusal.SnapshotHashMismatch,
                $"the file's sha256 is {sha}, not the pinned {pinnedSha256}");
        try
        {
            // Only Refused and CanonException become refusal outcomes. Any other exception thrown
            // while loading propagates to the caller.
            return new Loader(sha, run, previous).Load(Canon.Parse(bytes));
        }
        catch (Refused refused)
        {
            // Refused carries the specific reason chosen where the check failed, and its message
            // becomes the detail.
            return SnapshotOutcome.Refuse(refused.Reason, refused.Message);
        }
        catch (CanonException e)
        {
            // CanonException marks structural problems, such as wrong member kinds, bad hashes or
            // a repeated theme, and is reported as Malformed.
            return SnapshotOutcome.Refuse(SnapshotRefusal.Malformed, e.Message);
        }
    }

    /// <summary>A 64-character hash made of one repeated character.</summary>
    public static bool IsPlaceholder(string hash) =>
        hash.Length == 64 && hash.All(c => c == hash[0]);

    /// <summary>
    /// Control flow for the Loader. It is thrown at the first failed check and turned into a
    /// refusal by Load, so a snapshot is either fully loaded or not returned.
    /// </summary>
    private sealed class Refused : Exception
    {
        public Refused(SnapshotRefusal reason, string detail) : base(detail) => Reason = reason;
        public SnapshotRefusal Reason { get; }
    }

    /// <summary>
    /// One Loader serves one Load call. Its dictionaries fill as the tree is read and are copied
    /// into immutable ordinal maps at the end; sha, run and previous are captured from Load.
    /// </summary>
    private sealed class Loader(string sha, ProviderRun run, Snapshot? previous)
    {
        /// <summary>
        /// Ordinal comparers throughout keep hash and key lookups exact and independent of culture.
        /// </summary>
        private readonly Dictionary<string, RecordObservation> _records = new(StringComparer.Ordinal);
        private readonly Dictionary<string, NeedObservation> _needs = new(StringComparer.Ordinal);
        private readonly Dictionary<string, FaceMap> _themes = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);

        /// <summary>
        /// Every check throws, so the first failure ends the load, and the order of the steps below
        /// decides which refusal is reported.
        /// </summary>
        public SnapshotOutcome Load(CanonValue root)
        {
            // The root must hold exactly the RootKeys members.
            Fields.ExactKeys(root, RootKeys, "snapshot");
            if (!string.Equals(Fields.Str(root, "schema", "snapshot"), Schema, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.UnknownSchema,
                    $"the schema is '{Fields.Str(root, "schema", "snapshot")}', not {Schema}");
            var version = Fields.Str(root, "version", "snapshot");
            // previous may be null. When present it must be a lowercase hex hash, and a bad value
            // is Malformed.
            var previousField = Fields.NullableStr(root, "previous", "snapshot");
            if (previousField != null && !Fields.IsHash(previousField))
                throw new CanonException("snapshot.previous is not 64 lowercase hex characters");
            // hostId must equal the sha256 of the canonical host object and then the provider
            // run's host. A snapshot from another host is refused as RunIdentityMismatch.
            var hostId = Fields.Hash(root, "hostId", "snapshot");
            var hostSha = Fields.Obj(root, "host", "snapshot").Sha256();
            if (!string.Equals(hostId, hostSha, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.HostIdMismatch, $"hostId {hostId} is not sha256(canonical(host)) {hostSha}");
            if (!string.Equals(hostId, run.HostId, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.RunIdentityMismatch,
                    $"the snapshot's host {hostId} is not the provider's run host {run.HostId}");

            // Themes and texts load before any observation, because Bound looks them up in _themes
            // and _texts for every record and need.
            Themes(Fields.Arr(root, "themes", "snapshot"));
            Texts(Fields.Get(root, "texts", "snapshot"));

            // Observations are processed in file order. The same object given twice has the same
            // id and fails as DuplicateObservation.
            var observations = Fields.Arr(root, "observations", "snapshot");
            for (var i = 0; i < observations.Length; i++)
                Observation(observations[i], $"snapshot.observations[{I(i)}]", hostId);

            // Corrections are read in file order and kept in that order for Chain and Extends.
            var corrections = ImmutableArray.ToImmutableArray(Fields.Arr(root, "corrections", "snapshot")
                .Select((c, i) => ReadCorrection(c, $"snapshot.corrections[{I(i)}]")));
            // calibration is fetched as an array, and its contents are not kept.
            Fields.Arr(root, "calibration", "snapshot");

            // Chain needs every observation loaded so it can map correction ends to keys. Cycles
            // and Extends run after it and read the same dictionaries.
            var current = Chain(corrections);
            Cycles();
            // Runs only when a previous snapshot is supplied. Otherwise a set previous field is
            // accepted without comparison.
            if (previous != null) Extends(previous, previousField, corrections);

            // This first snapshot has no verdicts. It exists so the Judge methods can look up
            // texts, records and Current through it.
            var snapshot = new Snapshot
            {
                Sha256 = sha,
                Version = version,
                Previous = previousField,
                HostId = hostId,
                Themes = _themes.ToImmutableDictionary(StringComparer.Ordinal),
                Texts = _texts.ToImmutableDictionary(StringComparer.Ordinal),
                Records = _records.ToImmutableDictionary(StringComparer.Ordinal),
                Needs = _needs.ToImmutableDictionary(StringComparer.Ordinal),
                Corrections = corrections,
                Current = current.ToImmutableDictionary(StringComparer.Ordinal),
            };
            // Records and needs share one id space, and ids are unique across both, so neither
            // loop overwrites the other's entries.
            var verdicts = new Dictionary<string, Verdict>(StringComparer.Ordinal);
            foreach (var r in _records.Values) verdicts[r.ObservationId] = Judge(snapshot, r);
            foreach (var n in _needs.Values) verdicts[n.ObservationId] = Judge(snapshot, n);
            // Snapshot is a class with private init setters, so the verdicts are added by building
            // a second instance field by field. A property added to Snapshot must be copied in
            // both initializers.
            return SnapshotOutcome.Ok(new Snapshot
            {
                Sha256 = snapshot.Sha256,
                Version = snapshot.Version,
                Previous = snapshot.Previous,
                HostId = snapshot.HostId,
                Themes = snapshot.Themes,
                Texts = snapshot.Texts,
                Records = snapshot.Records,
                Needs = snapshot.Needs,
                Corrections = snapshot.Corrections,
                Current = snapshot.Current,
                Verdicts = verdicts.ToImmutableDictionary(StringComparer.Ordinal),
            });
        }

        /// <summary>
        /// Invariant culture keeps the index digits in error paths the same under any locale.
        /// </summary>
        private static string I(int i) => i.ToString(CultureInfo.InvariantCulture);

        private void Themes(ImmutableArray<CanonValue> themes)
        {
            for (var i = 0; i < themes.Length; i++)
            {
                var path = $"snapshot.themes[{I(i)}]";
                var t = themes[i];
                // A theme must have exactly these members. how must be one of three fixed strings,
                // and its value is not stored.
                Fields.ExactKeys(t, ["themeId", "how", "bodyFace", "headingFace", "fontFiles", "faceMapId"], path);
                Fields.OneOf(t, "how", path, "deck theme", "Office default theme applied", "face named literally");
                // Each fontFiles value must be a hash string. The map is sorted ordinally by key,
                // so the same members in any order build the same FaceMap.
                var files = Fields.Obj(t, "fontFiles", path);
                var map = new FaceMap(Fields.Str(t, "themeId", path), Fields.Str(t, "bodyFace", path),
                    Fields.Str(t, "headingFace", path),
                    files.Members.ToImmutableSortedDictionary(kv => kv.Key, kv =>
                    {
                        if (kv.Value.Kind != CanonKind.String || !Fields.IsHash(kv.Value.Text))
                            throw new CanonException($"{path}.fontFiles.{kv.Key} is not a sha256");
                        return kv.Value.Text;
                    }, StringComparer.Ordinal));
                // The declared faceMapId must equal the id FaceMap derives from its contents.
                // Editing a face or a font hash without updating the id is refused as
                // FaceMapIdMismatch.
                var declared = Fields.Hash(t, "faceMapId", path);
                if (!string.Equals(declared, map.FaceMapId, StringComparison.Ordinal))
                    throw new Refused(SnapshotRefusal.FaceMapIdMismatch, $"{path}.faceMapId {declared} is not {map.FaceMapId}");
                // A repeated themeId is reported as Malformed, not as a refusal with its own
                // reason.
                if (!_themes.TryAdd(map.ThemeId, map))
                    throw new CanonException($"{path}: the theme {map.ThemeId} is given twice");
            }
        }

        private void Texts(CanonValue texts)
        {
            // texts must be an object whose members map a hash to a string.
            if (texts.Kind != CanonKind.Object) throw new CanonException("snapshot.texts is not an object");
            foreach (var (sha, value) in texts.Members)
            {
                if (value.Kind != CanonKind.String)
                    throw new CanonException($"snapshot.texts.{sha} is not a string");
                // The text is rehashed and must match its key, so a text cannot change under an
                // unchanged hash.
                var computed = Canon.TextSha256(value.Text);
                if (!string.Equals(sha, computed, StringComparison.Ordinal))
                    throw new Refused(SnapshotRefusal.TextHashMismatch, $"the text under {sha} has sha256 {computed}");
                _texts[sha] = value.Text;
            }
        }

        /// <summary>
        /// Returns the object's member names that are not in known. Records and needs keep these as
        /// OtherMembers instead of being refused for them.
        /// </summary>
        private static ImmutableArray<string> Others(CanonValue o, IEnumerable<string> known) =>
            [.. o.Members.Select(m => m.Key).Where(k => !known.Contains(k, StringComparer.Ordinal))];

        /// <summary>The identity's measurement configuration: its host, its
        /// theme's face map, and its text.</summary>
        private void Bound(string path, string hostId, string themeId, string faceMapId, string faceRequested, string faceExpected, string textSha)
        {
            // The first failing check wins. Host and theme are checked against the provider run
            // (RunIdentityMismatch); then theme, face map, face resolution and text are checked
            // against what this snapshot holds (InvalidIdentity).
            if (!string.Equals(hostId, run.HostId, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.RunIdentityMismatch, $"{path} names the host {hostId}, not the provider's {run.HostId}");
            if (!run.ThemeIds.Contains(themeId, StringComparer.Ordinal))
                throw new Refused(SnapshotRefusal.RunIdentityMismatch, $"{path} is measured under {RecordIdentity.ConventionOf(themeId)}, which the provider's run does not have");
            if (!_themes.TryGetValue(themeId, out var map))
                throw new Refused(SnapshotRefusal.InvalidIdentity, $"{path} names the theme {themeId}, which the snapshot does not hold");
            if (!string.Equals(map.FaceMapId, faceMapId, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.InvalidIdentity, $"{path} names the face map {faceMapId}, not its theme's {map.FaceMapId}");
            // The requested face must resolve through the theme's map to exactly the expected
            // face.
            if (!string.Equals(map.FaceOf(faceRequested), faceExpected, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.InvalidIdentity, $"{path} expects the face {faceExpected}, but {faceRequested} resolves to {map.FaceOf(faceRequested)}");
            if (!_texts.ContainsKey(textSha))
                throw new Refused(SnapshotRefusal.InvalidIdentity, $"{path} names the text {textSha}, which the snapshot does not hold");
        }

        private void Observation(CanonValue o, string path, string hostId)
        {
            var type = Fields.OneOf(o, "type", path, "record", "need");
            var id = Fields.Hash(o, "observationId", path);
            // The id is recomputed as the hash of the whole observation minus its observationId
            // member, so a change to any other member changes the id.
            var computed = o.Without("observationId").Sha256();
            if (!string.Equals(id, computed, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.ObservationIdMismatch, $"{path}.observationId {id} is not {computed}");
            // Duplicates are looked for in both dictionaries, because records and needs share one
            // id space.
            if (_records.ContainsKey(id) || _needs.ContainsKey(id))
                throw new Refused(SnapshotRefusal.DuplicateObservation, $"{path} repeats the observation {id}");
            // OneOf has already limited type to record or need, so the else branch is the need
            // case.
            if (type == "record") Record(o, path, id);
            else Need(o, path, id);
        }

        private void Record(CanonValue o, string path, string id)
        {
            // Records are not held to ExactKeys. Each required key is fetched here, and members
            // outside the required and optional lists land in OtherMembers.
            foreach (var k in RecordKeys) Fields.Get(o, k, path);
            RecordIdentity identity;
            // A malformed identity is reported as InvalidIdentity, not Malformed.
            try { identity = RecordIdentity.Read(Fields.Obj(o, "identity", path), $"{path}.identity"); }
            catch (CanonException e) { throw new Refused(SnapshotRefusal.InvalidIdentity, e.Message); }
            // The stored identityHash must equal the hash recomputed from the identity. It becomes
            // the key this record's correction chain is grouped by.
            var idHash = Fields.Hash(o, "identityHash", path);
            if (!string.Equals(idHash, identity.IdentityHash, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.IdentityHashMismatch, $"{path}.identityHash {idHash} is not {identity.IdentityHash}");
            Bound($"{path}.identity", identity.HostId, identity.ThemeId, identity.FaceMapId,
                identity.FaceRequested, identity.FaceExpected, identity.TextSha256);

            // readBack must have exactly ReadBackKeys. Its values are compared with the identity
            // later, in InvalidReasons, where a mismatch makes the record Invalid instead of
            // refusing the snapshot.
            var readBack = Fields.Obj(o, "readBack", path);
            Fields.ExactKeys(readBack, ReadBackKeys, $"{path}.readBack");
            var written = Fields.Obj(o, "writtenText", path);
            Fields.ExactKeys(written, ["sha256", "normalization"], $"{path}.writtenText");
            // Start and length are kept as given. Coverage, contiguity and word breaks are judged
            // in Judge, not refused here.
            var lines = ImmutableArray.ToImmutableArray(Fields.Arr(o, "lines", path).Select((l, i) =>
            {
                var p = $"{path}.lines[{I(i)}]";
                Fields.ExactKeys(l, ["start", "length", "inkBox"], p);
                var start = Fields.Int(l, "start", p);
                var length = Fields.Int(l, "length", p);
                var inkBox = Fields.NullableObj(l, "inkBox", p);
                return new RecordLine(start, length, inkBox != null ? Box.From(inkBox, $"{p}.inkBox") : null);
            }));
            var ink = Fields.NullableObj(o, "ink", path);
            var evidence = Fields.Obj(o, "evidence", path);
            // The reference may be null. When present it must be a hash, but whether it names a
            // held record is judged later.
            var reference = Fields.NullableStr(o, "referenceObservationId", path);
            if (reference != null && !Fields.IsHash(reference))
                throw new CanonException($"{path}.referenceObservationId is not 64 lowercase hex characters");
            // guardDoubled, wallUs and statusReason are type-checked only; their values are not
            // stored.
            Fields.Bool(o, "guardDoubled", path);
            Fields.Int(o, "wallUs", path);
            Fields.Str(o, "statusReason", path);
            // bound must have exactly h, l, t and w. It is stored as the tuple (l, t, w, h), which
            // Window deconstructs in that order.
            var bound = Fields.Obj(o, "bound", path);
            Fields.ExactKeys(bound, ["h", "l", "t", "w"], $"{path}.bound");
            // RenderSha256 is null unless evidence holds a string renderSha256. DeclaredStatus is
            // used only to force Invalid in Judge, never to grant a status.
            _records[id] = new RecordObservation
            {
                ObservationId = id, Identity = identity, IdentityHash = idHash,
                ReadBack = readBack,
                WrittenSha256 = Fields.Str(written, "sha256", $"{path}.writtenText"),
                Normalization = Fields.Str(written, "normalization", $"{path}.writtenText"),
                TextClass = Fields.OneOf(o, "textClass", path, "visible", "empty", "whitespace"),
                Lines = lines, PermittedRegion = Box.From(Fields.Obj(o, "permittedRegion", path), $"{path}.permittedRegion"),
                Ink = ink != null ? Box.From(ink, $"{path}.ink") : null,
                InkTouchesWindowEdge = Fields.Bool(o, "inkTouchesWindowEdge", path),
                Bound = (Fields.Int(bound, "l", $"{path}.bound"), Fields.Int(bound, "t", $"{path}.bound"),
                         Fields.Int(bound, "w", $"{path}.bound"), Fields.Int(bound, "h", $"{path}.bound")),
                GuardMpt = Fields.Int(o, "guardMpt", path),
                NativeParagraphs = Fields.Int(o, "nativeParagraphs", path),
                OutsideWindowInk = Fields.Bool(o, "outsideWindowInk", path),
                ExportExtent = Box.From(Fields.Obj(o, "exportExtent", path), $"{path}.exportExtent"),
                ReferenceObservationId = reference,
                RenderSha256 = evidence.Get("renderSha256") is { Kind: CanonKind.String } r ? r.Text : null,
                DeclaredStatus = Fields.OneOf(o, "status", path, "Complete", "CompleteNoInk", "Unverified", "Invalid"),
                OtherMembers = Others(o, [.. RecordKeys, .. RecordOptionalKeys]),
            };
        }

        private void Need(CanonValue o, string path, string id)
        {
            // Required need members are fetched here. Anything beyond NeedKeys becomes
            // OtherMembers, since needs list no optional keys.
            foreach (var k in NeedKeys) Fields.Get(o, k, path);
            NeedIdentity identity;
            // As for records, a malformed need identity is reported as InvalidIdentity, and its
            // hash must match the stored needHash.
            try { identity = NeedIdentity.Read(Fields.Obj(o, "needIdentity", path), $"{path}.needIdentity"); }
            catch (CanonException e) { throw new Refused(SnapshotRefusal.InvalidIdentity, e.Message); }
            var needHash = Fields.Hash(o, "needHash", path);
            if (!string.Equals(needHash, identity.NeedHash, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.IdentityHashMismatch, $"{path}.needHash {needHash} is not {identity.NeedHash}");
            Bound($"{path}.needIdentity", identity.HostId, identity.ThemeId, identity.FaceMapId,
                identity.FaceRequested, identity.FaceExpected, identity.TextSha256);
            var probe = Fields.NullableStr(o, "probeObservationId", path);
            if (probe != null && !Fields.IsHash(probe))
                throw new CanonException($"{path}.probeObservationId is not 64 lowercase hex characters");
            // Each step must be a hash string. Missing, stale or placeholder steps are not refused
            // here; Judge reports them as reasons.
            var steps = ImmutableArray.ToImmutableArray(Fields.Arr(o, "steps", path)
                .Select((s, i) => s.Kind == CanonKind.String && Fields.IsHash(s.Text) ? s.Text
                    : throw new CanonException($"{path}.steps[{I(i)}] is not an observationId")));
            Fields.Str(o, "statusReason", path);
            _needs[id] = new NeedObservation
            {
                ObservationId = id, Identity = identity, NeedHash = needHash,
                CandidateWidthMpt = Fields.Int(o, "candidateWidthMpt", path),
                ProbeObservationId = probe,
                ProbeRetried = Fields.Bool(o, "probeRetried", path),
                Steps = steps,
                DeclaredStatus = Fields.OneOf(o, "status", path, "Answered", "Unverified", "Invalid"),
                OtherMembers = Others(o, NeedKeys),
            };
        }

        /// <summary>
        /// A correction must have exactly six members. key, replaces and by are hashes, and reason
        /// is one of two fixed strings.
        /// </summary>
        private static Correction ReadCorrection(CanonValue c, string path)
        {
            Fields.ExactKeys(c, ["key", "replaces", "by", "reason", "detail", "version"], path);
            return new Correction(Fields.Hash(c, "key", path), Fields.Hash(c, "replaces", path),
                Fields.Hash(c, "by", path), Fields.OneOf(c, "reason", path, "remeasured-complete", "measurement-bug"),
                Fields.Str(c, "detail", path), Fields.Str(c, "version", path));
        }

        /// <summary>An observation's dependency key, or null when the
        /// snapshot does not hold the observation.</summary>
        private string? KeyOf(string observationId)
        {
            // Records key by identity hash and needs by need hash. Both kinds of key share one map
            // in Chain.
            if (_records.TryGetValue(observationId, out var r)) return r.IdentityHash;
            return _needs.TryGetValue(observationId, out var n) ? n.NeedHash : null;
        }

        /// <summary>Each dependency key leads from exactly one observation
        /// to exactly one current observation through its corrections; any
        /// other shape is ambiguous and refused.</summary>
        private Dictionary<string, string> Chain(ImmutableArray<Correction> corrections)
        {
            // Groups every observation id by its key. Ids are visited in ordinal order, so the
            // lists are built the same way on every run.
            var keys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var id in _records.Keys.Concat(_needs.Keys).Order(StringComparer.Ordinal))
            {
                // KeyOf cannot return null here, because every id comes from the two dictionaries.
                var key = KeyOf(id)!;
                if (!keys.TryGetValue(key, out var list)) keys[key] = list = [];
                list.Add(id);
            }
            var replacements = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in corrections)
            {
                // Both ends of a correction must be held, and both must belong to the correction's
                // own key.
                var replaces = KeyOf(c.Replaces);
                var resulting = KeyOf(c.By);
                if (replaces == null || resulting == null)
                    throw new Refused(SnapshotRefusal.BrokenCorrectionChain, $"the correction of {c.Key} names an observation the snapshot does not hold");
                if (!string.Equals(replaces, c.Key, StringComparison.Ordinal) || !string.Equals(resulting, c.Key, StringComparison.Ordinal))
                    throw new Refused(SnapshotRefusal.BrokenCorrectionChain, $"the correction of {c.Key} names an observation of another key");
                // A given observation may be the result of only one correction.
                if (!replacements.Add(c.By))
                    throw new Refused(SnapshotRefusal.BrokenCorrectionChain, $"the observation {c.By} replaces twice");
            }
            // A chain starts at the one observation of a key that no correction produces. Example:
            // key K holds A, B and C with corrections A→B and B→C; B and C are replacements, so A
            // is the only candidate. Two uncorrected observations give two candidates and
            // AmbiguousKey.
            var current = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, ids) in keys)
            {
                var candidates = ids.Where(i => !replacements.Contains(i)).ToList();
                if (candidates.Count != 1)
                    throw new Refused(SnapshotRefusal.AmbiguousKey,
                        $"the key {key} has {I(ids.Count)} observations and {I(candidates.Count)} of them are selected by no correction");
                current[key] = candidates[0];
            }
            // Replays in file order, and each correction must replace the key's current
            // observation. With A→B then B→C, current goes A, B, C. Listing B→C first fails, since
            // A is current then; A→B plus A→C fails at the second, since B is current.
            foreach (var c in corrections)
            {
                // current[c.Key] is present, because the checks above tied both ends of c to
                // c.Key.
                if (!string.Equals(current[c.Key], c.Replaces, StringComparison.Ordinal))
                    throw new Refused(SnapshotRefusal.BrokenCorrectionChain,
                        $"the correction of {c.Key} replaces {c.Replaces}, which is not current; {current[c.Key]} is");
                current[c.Key] = c.By;
            }
            return current;
        }

        /// <summary>Every reference an observation names: a record's
        /// reference, a need's probe and its steps.</summary>
        private IEnumerable<string> ReferencesOf(string id)
        {
            if (_records.TryGetValue(id, out var r))
            {
                if (r.ReferenceObservationId != null) yield return r.ReferenceObservationId;
            }
            else if (_needs.TryGetValue(id, out var n))
            {
                if (n.ProbeObservationId != null) yield return n.ProbeObservationId;
                foreach (var s in n.Steps) yield return s;
            }
        }

        private void Cycles()
        {
            // Edges run from each observation to the ids it references, keeping only ids this
            // snapshot holds. References to absent ids are left for Judge to report.
            var edges = _records.Keys.Concat(_needs.Keys)
                .ToDictionary<string, string, IReadOnlyList<string>>(id => id, id => [.. ReferencesOf(id).Where(to => KeyOf(to) != null)], StringComparer.Ordinal);
            // FindCycle returns the edge that closed the cycle, and only that pair is named in the
            // refusal.
            if (FindCycle(edges) is (var from, var to))
                throw new Refused(SnapshotRefusal.DependencyCycle, $"the observation {from} references {to}, which references it back");
        }

        /// <summary>
        /// Every observation of the earlier snapshot is in this one, and its
        /// corrections are a prefix of this one's; the named previous must
        /// be its hash.
        /// </summary>
        private void Extends(Snapshot earlier, string? named, ImmutableArray<Correction> corrections)
        {
            // named is compared with the earlier snapshot's byte hash. A null previous field
            // therefore fails whenever an earlier snapshot is supplied.
            if (!string.Equals(named, earlier.Sha256, StringComparison.Ordinal))
                throw new Refused(SnapshotRefusal.PreviousVersionMismatch,
                    $"the snapshot names the previous version {named ?? "null"}, not {earlier.Sha256}");
            // Earlier observations are found by id. Ids hash the observation's content, so a
            // present id means the same observation is present.
            foreach (var id in earlier.Records.Keys.Concat(earlier.Needs.Keys).Order(StringComparer.Ordinal))
                if (!_records.ContainsKey(id) && !_needs.ContainsKey(id))
                    throw new Refused(SnapshotRefusal.PreviousVersionMismatch, $"the earlier observation {id} is missing");
            // Corrections are compared position by position with Correction's != operator. This
            // snapshot may append corrections after the earlier ones, but may not drop, reorder or
            // change them.
            for (var i = 0; i < earlier.Corrections.Length; i++)
                if (i >= corrections.Length || corrections[i] != earlier.Corrections[i])
                    throw new Refused(SnapshotRefusal.PreviousVersionMismatch, $"the earlier correction {I(i)} is missing or changed");
        }
    }

    /// <summary>
    /// The exact set of root members that ExactKeys enforces on the snapshot.
    /// </summary>
    private static readonly string[] RootKeys =
    [
        "schema", "version", "previous", "host", "hostId", "themes",
        "texts", "observations", "corrections", "calibration",
    ];

    /// <summary>
    /// Required record members, fetched one by one in Record and left out of OtherMembers along
    /// with RecordOptionalKeys.
    /// </summary>
    private static readonly string[] RecordKeys =
    [
        "type", "identity", "identityHash", "observationId", "readBack",
        "writtenText", "textClass", "lines", "bound", "permittedRegion",
        "ink", "guardMpt", "guardDoubled", "inkTouchesWindowEdge",
        "referenceObservationId", "evidence", "status", "statusReason",
        "wallUs", "nativeParagraphs", "outsideWindowInk", "exportExtent",
    ];

    /// <summary>Keys a record may add beside its required keys.</summary>
    private static readonly string[] RecordOptionalKeys =
    [
        "lineCorrespondence",
    ];

    /// <summary>
    /// Required need members, which also bound OtherMembers for needs.
    /// </summary>
    private static readonly string[] NeedKeys =
    [
        "type", "needIdentity", "needHash", "observationId", "candidateWidthMpt",
        "probeObservationId", "probeRetried", "steps", "status", "statusReason",
    ];

    /// <summary>
    /// Exact members of a record's readBack. InvalidReasons compares box size and margins within 1
    /// Mpt, the paragraph by its key, the autofit pair against 0, and the rest exactly.
    /// </summary>
    private static readonly string[] ReadBackKeys =
    [
        "face", "sizeCpt", "bold", "italic", "preset", "adjustments", "widthMpt",
        "heightMpt", "rotationDeg", "margins", "orientation", "wrap",
        "autofitBefore", "autofitAfter", "alignment", "anchor", "paragraph",
    ];

    /// <summary>
    /// Every verdict's justification is a stable reason — a prefix up to
    /// the first colon names it — never a free message. The reasons follow
    /// the contract's order: the reasons the fields make Invalid;
    /// Complete's conditions one by one; CompleteNoInk after Complete; the
    /// dependencies; and last the two gated entries.
    /// </summary>
    private static Verdict Judge(Snapshot s, RecordObservation r)
    {
        // Any field-level mismatch makes the record Invalid with those reasons. A declared Invalid
        // alone gives the single DeclaredInvalid reason.
        var invalid = InvalidReasons(s, r);
        if (invalid.Count > 0 || r.DeclaredStatus == "Invalid")
        {
            if (invalid.Count == 0) invalid.Add("DeclaredInvalid: the measurement run declared it Invalid");
            return new Verdict(ObservationStatus.Invalid, [.. invalid]);
        }
        // The text exists because Bound required its hash in the snapshot's texts. visible is the
        // written form, and line ranges are measured against it.
        var text = s.Texts[r.Identity.TextSha256];
        var visible = SourceText.Written(text);
        var reasons = new List<string>();
        // An unsupported capture context adds a blocking reason. A supported one instead gets the
        // projection reason, which is held aside and never blocks the gate.
        if (!r.Identity.Capture.IsSupported)
            reasons.Add("UnsupportedCaptureContext: the capture context names a scale, projection rule or phase that has no exact rule");
        // The run records no predicted placements, so no comparison runs
        // and nothing certifies. Recorded with the Complete block's gates.
        var projection = r.Identity.Capture.IsSupported ? $"ProjectionNotBound: the host-projection rule {r.Identity.Capture.Projection} predicts placements, and no realized placement is compared with its prediction yet, so no capture context certifies" : null;
        // The guard window must fit inside the full render's extent. Otherwise the amount by which
        // it reaches past is reported.
        var window = Window(r);
        if (!window.Inside(r.ExportExtent))
            reasons.Add($"WindowOutsideExport: the scan window reaches {window.Beyond(r.ExportExtent)} Mpt beyond the full render");

        // The empty text's convention: 0 lines, 0 paragraphs, no ink.
        if (text.Length == 0)
        {
            // For the empty text this branch checks only lines, paragraphs and ink, then returns
            // early to the CompleteNoInk gate.
            if (r.Lines.Length != 0 || r.NativeParagraphs != 0)
                reasons.Add($"EmptyTextConvention: the empty text reports {r.Lines.Length} lines and {r.NativeParagraphs} native paragraphs, not 0 and 0");
            if (r.Ink != null) reasons.Add("InkOnEmptyText: an empty or whitespace text has ink");
            return Gated("CompleteNoInkGated: the fields meet CompleteNoInk, and that classification waits for the completeness evidence");
        }
        // A non-empty text that is not visible must report one line per source paragraph and no
        // ink. InvalidReasons has already checked that its class matches the source.
        if (r.TextClass != "visible")
        {
            if (r.Lines.Length != SourceText.Paragraphs(text)) reasons.Add($"LinesNotParagraphs: {r.Lines.Length} lines for {SourceText.Paragraphs(text)} paragraphs");
            if (r.Ink != null) reasons.Add("InkOnEmptyText: an empty or whitespace text has ink");
            return Gated("CompleteNoInkGated: the fields meet CompleteNoInk, and that classification waits for the completeness evidence");
        }

        // Lines cover the written text exactly.
        var before = reasons.Count;
        // Line positions are 1-based code-unit offsets into visible. Example: 'ab cd' (5 units)
        // with lines (1,3) and (4,2) moves expected from 1 to 4 to 6, so end is 5, equal to the
        // length, and the lines cover the text.
        var expected = 1L;
        foreach (var line in r.Lines)
        {
            // Zero-length lines are allowed. A gap, an overlap or a negative length stops the walk
            // at the first fault.
            if (line.Start != expected || line.Length < 0) { reasons.Add("LinesDoNotCover: line ranges are not contiguous from 1"); break; }
            expected = line.Start + line.Length;
        }
        var end = expected - 1;
        // The end check runs only if the walk found no fault, so at most one LinesDoNotCover
        // reason is given.
        if (reasons.Count == before && end != visible.Length)
            reasons.Add($"LinesDoNotCover: the ranges end at {end}, the written text has {visible.Length} code units");
        // The word and ink checks need valid ranges and are skipped when coverage failed.
        // Otherwise the Substring calls below could fall outside visible.
        if (reasons.Count == before)
        {
            for (var i = 0; i + 1 < r.Lines.Length; i++)
            {
                // cut is the 0-based index of line i's last unit. Example: lines (1,1) and (2,4)
                // over 'ab cd' give cut 0, comparing 'a' with 'b', and a reason is added unless
                // IsBreakSpace holds for one of them. A leading empty line gives cut -1 and is
                // skipped.
                var cut = (int)(r.Lines[i].Start + r.Lines[i].Length - 1) - 1;
                if (cut >= 0 && cut + 1 < visible.Length &&
                    !SourceText.IsBreakSpace(visible[cut]) && !SourceText.IsBreakSpace(visible[cut + 1]))
                    reasons.Add($"BrokenWord: line {i + 1} ends inside a word");
            }
            for (var i = 0; i < r.Lines.Length; i++)
            {
                var line = r.Lines[i];
                var span = visible.Substring((int)line.Start - 1, (int)line.Length);
                // Only lines holding a non-whitespace character need their own ink box inside the
                // permitted region. Whitespace-only lines are skipped.
                var hasVisible = span.Any(c => !char.IsWhiteSpace(c));
                if (!hasVisible) continue;
                if (line.InkBox == null) reasons.Add($"LineWithoutInk: line {i + 1} holds text and has no ink");
                else if (!line.InkBox.Inside(r.PermittedRegion))
                    reasons.Add($"LineInkOutside: line {i + 1}'s ink reaches {line.InkBox.Beyond(r.PermittedRegion)} Mpt beyond the permitted region");
            }
        }
        // Visible text must have overall ink inside the permitted region.
        if (r.Ink == null) reasons.Add("VisibleTextWithoutInk: visible text with null ink");
        else if (!r.Ink.Inside(r.PermittedRegion))
        {
            var beyond = r.Ink.Beyond(r.PermittedRegion);
            // Ink up to 500 Mpt beyond the region is InkInUnverifiedBand, and more is InkOutside.
            // For example, 500 is in the band and 501 is outside.
            reasons.Add($"{(beyond <= 500 ? "InkInUnverifiedBand" : "InkOutside")}: the ink reaches {beyond} Mpt beyond the permitted region");
        }
        if (r.InkTouchesWindowEdge) reasons.Add("InkTouchesWindowEdge: the ink touches the guard window's edge");
        // A render hash made of one repeated character names no evidence.
        if (r.RenderSha256 != null && IsPlaceholder(r.RenderSha256))
            reasons.Add($"PlaceholderReference: the render hash {r.RenderSha256} is a placeholder that names no evidence");
        // The reference must match the dependent in every identity field except height and
        // capture, must be strictly taller, and must break its lines at the same ranges.
        reasons.AddRange(ReferenceReasons(s, r.ReferenceObservationId, "reference",
            target =>
            {
                var t = target.Identity;
                var me = r.Identity;
                // Taller window, same everything else: the fit proof's
                // reference, with the same wrap.
                if (!string.Equals((t with { HeightMpt = me.HeightMpt, Capture = me.Capture }).IdentityHash, me.IdentityHash, StringComparison.Ordinal))
                    return $"points at an observation with another identity than its dependent in a field other than height and capture";
                // Strictly taller: an equal height is a mismatch.
                if (t.HeightMpt <= me.HeightMpt) return $"points at an observation that is not taller than its dependent";
                // Lines are compared by start and length only, so ink boxes may differ.
                if (!target.Lines.Select(l => (l.Start, l.Length)).SequenceEqual(r.Lines.Select(l => (l.Start, l.Length))))
                    return $"point at an observation that breaks its lines differently";
                return null;
            }));
        // Reaching this point means every Complete check ran. The gate reason is added only if
        // none of them found a blocking fault.
        return Gated("CompleteGated: the fields meet the Complete contract as far as the provider can check them, and a Complete classification waits for the completeness evidence");

        Verdict Gated(string gate)
        {
            // gated is true when every reason so far is a ReferenceNotComplete wait, including
            // when there are none. The projection reason is appended after this test so it never
            // blocks the gate, and the verdict is always Unverified.
            var gated = reasons.TrueForAll(x => x.StartsWith("ReferenceNotComplete", StringComparison.Ordinal));
            if (projection != null) reasons.Add(projection);
            if (gated) reasons.Add(gate);
            return new Verdict(ObservationStatus.Unverified, [.. reasons]);
        }
    }

    private static Verdict Judge(Snapshot s, NeedObservation n)
    {
        var id = n.Identity;
        var reasons = new List<string>();
        // Candidate widths lie on a 250 Mpt grid. For example, 1250 passes, and 1300 leaves a
        // remainder of 50 and is off grid.
        if (n.CandidateWidthMpt % 250 != 0)
            reasons.Add($"CandidateOffGrid: the candidate width {n.CandidateWidthMpt} is not a multiple of 250");
        if (n.CandidateWidthMpt < id.FloorWidthMpt)
            reasons.Add($"CandidateBelowFloor: the candidate width {n.CandidateWidthMpt} is below the floor {id.FloorWidthMpt}");
        // Grid and floor faults make the need Invalid. A declared Invalid alone gives the single
        // DeclaredInvalid reason.
        if (reasons.Count > 0 || n.DeclaredStatus == "Invalid")
        {
            if (reasons.Count == 0) reasons.Add("DeclaredInvalid: the measurement run declared it Invalid");
            return new Verdict(ObservationStatus.Invalid, [.. reasons]);
        }
        var deps = new List<string>();
        // A missing probe adds NoProbe, a non-wait reason that keeps AnsweredGated from being
        // added below.
        if (n.ProbeObservationId == null) deps.Add("NoProbe: the need names no probe observation");
        deps.AddRange(ReferenceReasons(s, n.ProbeObservationId, "probe", probe =>
        {
            var r = probe.Identity;
            // The probe must be measured at exactly the candidate width.
            if (r.WidthMpt != n.CandidateWidthMpt) return $"has width {r.WidthMpt}, not the candidate width {n.CandidateWidthMpt}";
            // The probe's identity hash must equal that of id.ProbeAt at the probe's own width,
            // height and capture. Any difference is reported as a field other than those three.
            if (!string.Equals(id.ProbeAt(r.WidthMpt, r.HeightMpt, r.Capture).IdentityHash, r.IdentityHash, StringComparison.Ordinal))
                return $"differs from the need in a field other than width, height and capture";
            // An unretried probe must sit exactly at ProbeHeightMpt. A retried one must be taller
            // and on the 250 grid: with a probe height of 2000, a retry at 2250 passes and one at
            // 2100 or 2000 fails.
            if (!n.ProbeRetried && r.HeightMpt != id.ProbeHeightMpt) return $"has height {r.HeightMpt}, not the probe height {id.ProbeHeightMpt}";
            if (n.ProbeRetried && (r.HeightMpt % 250 != 0 || r.HeightMpt <= id.ProbeHeightMpt))
                return $"is a retried probe whose height {r.HeightMpt} is not above the probe height on the grid";
            // The probe may have at most paragraphs + level - 1 lines. For example, 2 paragraphs
            // at level 1 allow 2 lines.
            if (probe.Lines.Length > id.Paragraphs + id.Level - 1)
                return $"has {probe.Lines.Length} lines, more than paragraphs + level - 1 = {id.Paragraphs + id.Level - 1}";
            return null;
        }));
        // Steps are checked one by one, placeholder first. A fault in any step adds a non-wait
        // reason and so blocks the AnsweredGated reason below.
        foreach (var step in n.Steps)
            if (IsPlaceholder(step)) deps.Add($"PlaceholderReference: the step {step} is a placeholder that names no observation");
            else if (!s.Records.ContainsKey(step)) deps.Add($"MissingReference: the step {step} names no record observation of this snapshot");
            else if (!s.IsCurrent(step)) deps.Add($"StaleReference: the step {step} is no longer current");
        // The answer rests on a Complete probe; until the completeness
        // evidence lands no probe classifies Complete, so an Answered
        // need stays gated here too.
        if (deps.TrueForAll(x => x.StartsWith("ReferenceNotComplete", StringComparison.Ordinal)))
            deps.Add($"AnsweredGated: an Answered need rests on a Complete probe, and no record is classified Complete before the completeness evidence");
        // Past the Invalid checks, a need is always Unverified.
        return new Verdict(ObservationStatus.Unverified, [.. deps]);
    }

    /// <summary>The reasons a reference gives: a placeholder, a missing or
    /// stale observation, a mismatch with its dependent, and last the wait
    /// for the referenced observation to be Complete.</summary>
    private static List<string> ReferenceReasons(Snapshot s, string? reference, string what, Func<RecordObservation, string?> relation)
    {
        var reasons = new List<string>();
        // No reference gives no reasons, so each caller decides on its own whether a reference was
        // required.
        if (reference == null) return reasons;
        // A placeholder or missing reference stops here with one reason and no
        // ReferenceNotComplete, so it also blocks its dependent's gate.
        if (IsPlaceholder(reference))
        {
            reasons.Add($"PlaceholderReference: the {what} {reference} is a placeholder that names no observation");
            return reasons;
        }
        // Only records are valid targets. A reference to a need observation is reported as
        // missing.
        if (!s.Records.TryGetValue(reference, out var target))
        {
            reasons.Add($"MissingReference: the {what} {reference} names no record observation of this snapshot");
            return reasons;
        }
        // A stale reference still goes on to the relation check and the wait reason.
        if (!s.IsCurrent(reference))
            reasons.Add($"StaleReference: the {what} {reference} is no longer current; a correction replaced it, and the dependent waits for a new observation");
        if (relation(target) is { } broken) reasons.Add($"ReferenceMismatch: the {what} {broken}");
        // Every held reference ends with this wait, which is the only reason the gates tolerate.
        reasons.Add($"ReferenceNotComplete: the {what} is not Complete, since no record is classified Complete before the completeness evidence");
        return reasons;
    }

    /// <summary>
    /// Within 1 Mpt either way: 5000 and 5001 are near, and 5000 and 5002 are not.
    /// </summary>
    private static bool Near(long a, long b) => Math.Abs(a - b) <= 1;

    /// <summary>
    /// The window widens both the identity's box, which starts at 0, and the realized bound by the
    /// guard, and spans whichever reaches further. Example: guard 500, bound (-200, 0, 1000, 800),
    /// identity 1000 x 800 gives -700, -500, 1500, 1300.
    /// </summary>
    private static Box Window(RecordObservation r)
    {
        var g = r.GuardMpt;
        var (l, t, w, h) = r.Bound;
        var x0 = Math.Min(-g, l - g);
        var y0 = Math.Min(-g, t - g);
        return new Box(x0, y0, Math.Max(r.Identity.WidthMpt + g, l + w + g), Math.Max(r.Identity.HeightMpt + g, t + h + g));
    }

    /// <summary>Everything in the record the identity does not bind:
    /// read-backs off the identity, the text off its hash and convention,
    /// and the written bytes off the source text.</summary>
    private static List<string> InvalidReasons(Snapshot s, RecordObservation r)
    {
        // Collects every reason the record's fields make it Invalid. Judge checks nothing else
        // once this list is non-empty.
        var bad = new List<string>();
        var id = r.Identity;
        var read = r.ReadBack;
        // Each reason names the field and shows both values in their default string form.
        void Eq<T>(string name, T readBack, T expected)
        {
            if (!EqualityComparer<T>.Default.Equals(readBack, expected))
                bad.Add($"ReadBackDiffers: {name} reads {readBack}, the identity has {expected}");
        }
        // The face read back is compared with the expected face, the one the requested face
        // resolves to through the theme.
        Eq("face", Fields.Str(read, "face", "readBack"), id.FaceExpected);
        Eq("sizeCpt", Fields.Int(read, "sizeCpt", "readBack"), id.SizeCpt);
        Eq("bold", Fields.Bool(read, "bold", "readBack"), id.Bold);
        Eq("italic", Fields.Bool(read, "italic", "readBack"), id.Italic);
        Eq("preset", Fields.Int(read, "preset", "readBack"), id.Preset);
        // Adjustments are compared as comma-joined text, so count and order both matter: [1,2] and
        // [2,1] differ.
        Eq("adjustments", string.Join(",", Fields.Ints(read, "adjustments", "readBack")), string.Join(",", id.Adjustments));
        Eq("rotationDeg", Fields.Int(read, "rotationDeg", "readBack"), id.RotationDeg);
        Eq("orientation", Fields.Str(read, "orientation", "readBack"), id.Orientation);
        Eq("wrap", Fields.Bool(read, "wrap", "readBack"), id.Wrap);
        Eq("alignment", Fields.Str(read, "alignment", "readBack"), id.Alignment);
        Eq("anchor", Fields.Str(read, "anchor", "readBack"), id.Anchor);
        var readWidth = Fields.Int(read, "widthMpt", "readBack");
        var readHeight = Fields.Int(read, "heightMpt", "readBack");
        // Box size is compared within 1 Mpt per side, as Near defines it.
        if (!Near(readWidth, id.WidthMpt) || !Near(readHeight, id.HeightMpt))
            bad.Add($"ReadBackDiffers: the box reads {readWidth} x {readHeight} Mpt, the identity has {id.WidthMpt} x {id.HeightMpt}, beyond 1 Mpt");
        var readMargins = Margins.From(Fields.Obj(read, "margins", "readBack"), "readBack.margins");
        // Each of the four margins must be within 1 Mpt of the identity's.
        if (!Near(readMargins.L, id.Margins.L) || !Near(readMargins.R, id.Margins.R) || !Near(readMargins.T, id.Margins.T) || !Near(readMargins.B, id.Margins.B))
            bad.Add("ReadBackDiffers: the margins read beyond 1 Mpt of the identity's");
        // Both autofit values must read exactly 0.
        if (Fields.Int(read, "autofitBefore", "readBack") != 0 || Fields.Int(read, "autofitAfter", "readBack") != 0)
            bad.Add("AutofitNotOff: autofit before or after the measurement is not 0");
        var paragraph = ParagraphContext.From(Fields.Obj(read, "paragraph", "readBack"), "readBack.paragraph");
        // Paragraph settings are compared only through their Key strings.
        if (!string.Equals(paragraph.Key, id.Paragraph.Key, StringComparison.Ordinal))
            bad.Add("ReadBackDiffers: the paragraph settings read back differ from the identity's");
        if (r.OutsideWindowInk) bad.Add("InkOutsideWindow: the full render has foreground ink outside the scan window");
        // The text is present because Bound checked its hash when the record loaded.
        var text = s.Texts[id.TextSha256];
        // The normalization must be exactly ppt-breaks/1. Only then is the written hash compared
        // with the hash of the source's written form.
        if (!string.Equals(r.Normalization, "ppt-breaks/1", StringComparison.Ordinal))
            bad.Add($"WrittenTextDiffers: the normalization is '{r.Normalization}', not ppt-breaks/1");
        else if (!string.Equals(r.WrittenSha256, Canon.TextSha256(SourceText.Written(text)), StringComparison.Ordinal))
            bad.Add("WrittenTextDiffers: the written text's hash is not that of ppt-breaks/1 of the source");
        // The declared text class must equal the class derived from the source text.
        if (!string.Equals(r.TextClass, SourceText.ClassOf(text), StringComparison.Ordinal))
            bad.Add($"TextClassDiffers: the record says {r.TextClass}, the source is {SourceText.ClassOf(text)}");
        return bad;
    }

    /// <summary>
    /// An ordered walk under a colour mark finds a cycle: gray means on the
    /// walk now, so meeting gray is meeting a cycle.
    /// </summary>
    internal static (string From, string To)? FindCycle(IReadOnlyDictionary<string, IReadOnlyList<string>> edges)
    {
        // Nodes absent from mark are unvisited, Gray nodes are on the current path, and Black
        // nodes are finished.
        var mark = new Dictionary<string, int>(StringComparer.Ordinal);
        // Roots are taken in ordinal order, so the same edges always report the same pair.
        foreach (var root in edges.Keys.Order(StringComparer.Ordinal))
        {
            if (mark.ContainsKey(root)) continue;
            // An explicit stack of (node, next target index) pairs replaces recursion, so long
            // reference chains do not deepen the call stack.
            var walk = new Stack<(string Id, int Next)>();
            mark[root] = Gray;
            walk.Push((root, 0));
            while (walk.Count > 0)
            {
                // A popped node is pushed back with its next index before its target is examined,
                // so the stack always holds the current path.
                var (id, next) = walk.Pop();
                var targets = edges[id];
                // A node with no targets left is finished and marked Black.
                if (next >= targets.Count) { mark[id] = Black; continue; }
                walk.Push((id, next + 1));
                var to = targets[next];
                // Targets that have no entry of their own are not nodes and are ignored.
                if (!edges.ContainsKey(to)) continue;
                if (mark.TryGetValue(to, out var state))
                {
                    // A Gray target is on the current path, so this edge closes a cycle. A
                    // self-reference A→A returns (A, A).
                    if (state == Gray) return (id, to);
                    continue;
                }
                mark[to] = Gray;
                walk.Push((to, 0));
            }
        }
        return null;
    }

    /// <summary>
    /// Unvisited nodes are simply absent from mark, so no third constant is needed.
    /// </summary>
    private const int Gray = 1, Black = 2;
}
