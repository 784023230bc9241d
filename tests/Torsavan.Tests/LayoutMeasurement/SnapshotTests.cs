/*
 * Builds canonical snapshot documents and loads them as encoded bytes through Snapshot.Load
 * against a ProviderRun. Each document carries a host, one theme, a text table and need
 * observations whose ids are hashes over their other members. Snapshot.Load returns either a
 * snapshot or a refusal. The tests cover the provider answering a stored need, and also recording
 * a probe query it cannot answer in a missing-queries file. They also check which needs are judged
 * Invalid and how a correction changes the current observation for a key. A theory feeds one fault
 * at a time and checks the refusal reason.
 */
using System.Collections.Immutable;
using System.Text;
using Torsavan.Layout.Measurement;
using Xunit;

namespace Torsavan.Tests.LayoutMeasurement;

public class SnapshotTests
{
    /// <summary>
    /// The hash of this text is both the need's TextSha256 and the key of the texts table, so
    /// changing the key alone gives TextHashMismatch.
    /// </summary>
    private const string Text = "Review the order";
    private static readonly CanonValue Host = CanonValue.Object(("machine", CanonValue.Of("test-host")));
    /// <summary>
    /// Stored in the run as well as the root; the otherHost case swaps only the run's copy.
    /// </summary>
    private static readonly string HostId = Host.Sha256();
    private static readonly FaceMap Theme = new("office", "Body Face", "Heading Face",
        ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal).Add("body.ttf", new string('a', 64)));
    private static readonly ProviderRun Run = new(HostId, ["office"]);

    private sealed class Meter : IMeasurementMeter
    {
        public long Spent;
        public void Charge(long units) => Spent += units;
    }

    /// <summary>
    /// The baseline need; FloorWidthMpt 1000 is why a candidate width of 750 is judged below floor.
    /// </summary>
    private static NeedIdentity Need(string text = Text) => new()
    {
        HostId = HostId, ThemeId = Theme.ThemeId, FaceRequested = "slot:body", FaceMapId = Theme.FaceMapId,
        FaceExpected = Theme.BodyFace, SizeCpt = 1100, Bold = false, Italic = false, TextSha256 = Canon.TextSha256(text),
        Preset = 1, Adjustments = [], Margins = new Margins(7200, 7200, 3600, 3600), Orientation = "horizontal",
        RotationDeg = 0, FloorWidthMpt = 1000, FloorHeightMpt = 500, ProbeHeightMpt = 1000, Paragraphs = 1,
        BreakOpportunities = 2, Level = 1,
        Paragraph = new ParagraphContext(ImmutableSortedDictionary.Create<string, long>(StringComparer.Ordinal)),
    };

    /// <summary>A need observation with its id computed over the rest of it.</summary>
    private static CanonValue Observation(long candidateWidthMpt = 2750, string status = "Answered", string reason = "")
    {
        // The body is built without an id, then its Sha256 is appended as observationId, so any
        // later change to the body must recompute the id or loading refuses it.
        var need = Need();
        var body = CanonValue.Object(("type", CanonValue.Of("need")), ("needIdentity", need.ToCanon()),
            ("needHash", CanonValue.Of(need.NeedHash)), ("candidateWidthMpt", CanonValue.Of(candidateWidthMpt)),
            ("probeObservationId", CanonValue.Null), ("probeRetried", CanonValue.False),
            ("steps", CanonValue.Array()), ("status", CanonValue.Of(status)), ("statusReason", CanonValue.Of(reason)));
        return CanonValue.Object(body.Members.Append(new("observationId", CanonValue.Of(body.Sha256()))));
    }

    private static CanonValue Theme0() => CanonValue.Object(("themeId", CanonValue.Of(Theme.ThemeId)),
        ("how", CanonValue.Of("deck theme")), ("bodyFace", CanonValue.Of(Theme.BodyFace)),
        ("headingFace", CanonValue.Of(Theme.HeadingFace)),
        ("fontFiles", CanonValue.Object(("body.ttf", CanonValue.Of(new string('a', 64))))),
        ("faceMapId", CanonValue.Of(Theme.FaceMapId)));

    /// <summary>
    /// With defaults the root loads cleanly; schema and textKey each bring in one fault for the
    /// refusal theory.
    /// </summary>
    private static CanonValue Root(CanonValue[] observations, CanonValue[]? corrections = null, string schema = Snapshot.Schema,
        string? textKey = null) => CanonValue.Object(
        ("schema", CanonValue.Of(schema)), ("version", CanonValue.Of("1")), ("previous", CanonValue.Null),
        ("host", Host), ("hostId", CanonValue.Of(HostId)), ("themes", CanonValue.Array(Theme0())),
        ("texts", CanonValue.Object((textKey ?? Canon.TextSha256(Text), CanonValue.Of(Text)))),
        ("observations", CanonValue.Array(observations)), ("corrections", CanonValue.Array(corrections ?? [])),
        ("calibration", CanonValue.Array()));

    private static Snapshot Loaded(CanonValue root)
    {
        var outcome = Snapshot.Load(root.Encode(), Run);
        // The outcome's text is the failure message, so a wrong refusal shows up in the test
        // output.
        Assert.True(outcome.Refusal is null, outcome.ToString());
        return outcome.Snapshot!;
    }

    [Fact]
    public void Provider_answers_a_bound_need_and_records_a_missing_record_query()
    {
        var observation = Observation();
        var provider = new SnapshotProvider(Loaded(Root([observation])));
        var meter = new Meter();

        var need = provider.Answer(new NeedQuery(Need(), Text), meter);
        Assert.Equal(observation.Get("observationId")!.Text, need.ObservationId);
        // No probe is named, so the need cannot be more than Unverified.
        Assert.Equal(ObservationStatus.Unverified, need.Verdict!.Status);
        // The need is answered but marked Unverified, with exactly one reason, which starts
        // "NoProbe:".
        Assert.StartsWith("NoProbe:", Assert.Single(need.Verdict.Reasons));

        // A probe identity that no stored observation holds, so the provider reports it as missing
        // instead of answering.
        var record = new RecordQuery(Need().ProbeAt(2750, 1000, new CaptureContext(4, "ppt-emu/1", 0, 0)), Text);
        Assert.True(provider.Answer(record, meter).Missing);
        // The two answers together cost exactly one need query and one measurement call, as the
        // provider's constants price them.
        Assert.Equal(SnapshotProvider.NeedQueryUnits + SnapshotProvider.MeasurementCallUnits, meter.Spent);
        var missing = Canon.Parse(provider.MissingFile());
        // The missing file lists this single query, whose identity hashes to record.Key, and it
        // names the hash of the loaded snapshot.
        Assert.Equal(record.Key, missing.Get("queries")!.Items.Single().Get("identity")!.Sha256());
        Assert.Equal(provider.Snapshot.Sha256, missing.Get("snapshot")!.Text);
    }

    [Theory]
    [InlineData(2800, "Answered", "CandidateOffGrid:")]
    [InlineData(750, "Answered", "CandidateBelowFloor:")]
    [InlineData(2750, "Invalid", "DeclaredInvalid:")]
    public void A_need_breaking_its_rules_is_judged_Invalid(long width, string status, string reason)
    {
        var observation = Observation(width, status);
        var snapshot = Loaded(Root([observation]));
        // Verdicts are keyed by observation id, so an Invalid need is still loaded and is reported
        // only in its verdict.
        var verdict = snapshot.Verdicts[observation.Get("observationId")!.Text!];
        Assert.Equal(ObservationStatus.Invalid, verdict.Status);
        Assert.StartsWith(reason, verdict.Reasons[0]);
    }

    [Fact]
    public void A_correction_makes_its_replacement_current()
    {
        var first = Observation();
        // It differs only in statusReason, so it has its own id but shares the need hash that both
        // observations are keyed by.
        var second = Observation(reason: "remeasured");
        string Id(CanonValue o) => o.Get("observationId")!.Text!;
        // The correction names the need hash as its key, the observation it replaces and the one
        // that takes its place.
        var correction = CanonValue.Object(("key", CanonValue.Of(Need().NeedHash)), ("replaces", CanonValue.Of(Id(first))),
            ("by", CanonValue.Of(Id(second))), ("reason", CanonValue.Of("remeasured-complete")),
            ("detail", CanonValue.Of("")), ("version", CanonValue.Of("2")));

        var snapshot = Loaded(Root([first, second], [correction]));

        // Current maps each need hash to the id of its current observation; the replaced one is no
        // longer current.
        Assert.Equal(Id(second), snapshot.Current[Need().NeedHash]);
        Assert.False(snapshot.IsCurrent(Id(first)));
    }

    public static TheoryData<string, SnapshotRefusal> Malformed => new()
    {
        { "schema", SnapshotRefusal.UnknownSchema },
        { "observationId", SnapshotRefusal.ObservationIdMismatch },
        { "textKey", SnapshotRefusal.TextHashMismatch },
        { "twoWithoutCorrection", SnapshotRefusal.AmbiguousKey },
        { "otherHost", SnapshotRefusal.RunIdentityMismatch },
        { "pinned", SnapshotRefusal.SnapshotHashMismatch },
        { "fraction", SnapshotRefusal.Malformed },
    };

    [Theory]
    [MemberData(nameof(Malformed))]
    public void A_malformed_snapshot_is_refused_with_its_reason(string fault, SnapshotRefusal expected)
    {
        var observation = Observation();
        // Same members, but the id is replaced with 64 'b' characters, which no longer matches the
        // hash of the body.
        var tampered = CanonValue.Object(observation.Members
            .Select(m => m.Key == "observationId" ? new(m.Key, CanonValue.Of(new string('b', 64))) : m));
        var bytes = (fault switch
        {
            "schema" => Root([observation], schema: "host-native-records/1"),
            "observationId" => Root([tampered]),
            "textKey" => Root([observation], textKey: new string('c', 64)),
            "twoWithoutCorrection" => Root([observation, Observation(reason: "again")]),
            _ => Root([observation]),
        }).Encode();
        // Every "2750" in the encoded text becomes "2750.5", so candidateWidthMpt is no longer an
        // integer and the snapshot is rejected as Malformed.
        if (fault == "fraction") bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("2750", "2750.5"));

        // otherHost changes only the run's host id, and pinned asks for a snapshot hash that the
        // bytes cannot have.
        var outcome = Snapshot.Load(bytes, fault == "otherHost" ? Run with { HostId = new string('d', 64) } : Run,
            pinnedSha256: fault == "pinned" ? new string('e', 64) : null);

        // A refused load carries no snapshot, only its reason.
        Assert.Null(outcome.Snapshot);
        Assert.Equal(expected, outcome.Refusal);
    }
}
