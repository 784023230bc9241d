/*
 * Checks how a native record set is built from one in-memory JSON file and how it answers
 * final-box queries. The default file holds one theme, no texts and no observations, so a
 * well-formed query can only come back as a missing measurement. NativeMissingQueries is expected
 * to merge equal queries into one key. Each theory changes one field in a query or in the file and
 * checks the verdict and rule it is refused with. Query faults come back as an answer; file faults
 * throw from Assemble.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Measurement;
using Xunit;

namespace Torsavan.Tests.LayoutMeasurement;

public class NativeRecordSetTests
{
    /// <summary>
    /// The hash of this object is the host id carried both by Context and by the file's hostId, so
    /// a file whose host object differs from it is refused with HostIdMismatch.
    /// </summary>
    private static readonly JObj Host = new(("machine", JNode.Of("test-host")));
    /// <summary>
    /// The one font-file value, 64 'a' characters, is repeated in ThemeEntry so that the file's
    /// theme matches this FaceMap.
    /// </summary>
    private static readonly FaceMap Theme = new("office", "Body Face", "Heading Face",
        ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal).Add("body.ttf", new string('a', 64)));
    /// <summary>
    /// Used both to build queries and to fill the file's hostId, so queries and the default file
    /// agree on host and theme.
    /// </summary>
    private static readonly NativeContextClass Context = new(RecordJson.Hash(Host), "idle", Theme);

    /// <summary>
    /// Adds up the units each call charges, so a test can assert what an answer cost.
    /// </summary>
    private sealed class Meter : IMeasurementMeter
    {
        public long Spent;
        public void Charge(long units) => Spent += units;
    }

    /// <summary>
    /// Repeats Theme field by field; passing another faceMapId makes the entry disagree with the
    /// theme, which assembly refuses as FaceMapIdMismatch.
    /// </summary>
    private static JObj ThemeEntry(string faceMapId) => new(("themeId", JNode.Of(Theme.ThemeId)),
        ("bodyFace", JNode.Of(Theme.BodyFace)), ("headingFace", JNode.Of(Theme.HeadingFace)),
        ("fontFiles", new JObj(("body.ttf", JNode.Of(new string('a', 64))))), ("faceMapId", JNode.Of(faceMapId)));

    /// <summary>
    /// With no arguments the file is valid; each optional parameter brings in exactly one fault for
    /// the record-set theory.
    /// </summary>
    private static JObj RecordSetFile(string schema = "host-native-records/2", JNode? host = null, string? faceMapId = null) => new(
        ("schema", JNode.Of(schema)), ("binding", JNode.Of("exact-dyadic/1")), ("host", host ?? Host),
        ("hostId", JNode.Of(Context.HostId)), ("themes", new JArr([ThemeEntry(faceMapId ?? Theme.FaceMapId)])),
        ("texts", new JObj()), ("observations", new JArr([])));

    private static NativeRecordSet Assemble(JObj file) =>
        NativeRecordSet.Assemble([("native-records-1/snapshot.json", file)], [], new NativeFiles(Path.GetTempPath()));

    /// <summary>A final-box query for one node, at the epoch a resolver would bind it to.</summary>
    private static JObj Query(string epoch = "session-1/1")
    {
        var intent = NativeQueries.FinalIntent(Context, new NativeFinalInput("Approve", "node", "slot:body", Theme.BodyFace,
            Exact.Of(11), false, false, 1, [], NativeQueries.NodeMarginSide, NativeQueries.NodeMarginSide,
            NativeQueries.NodeMarginEnd, NativeQueries.NodeMarginEnd, "horizontal", 0, true,
            Exact.Ratio(145, 2), Exact.Of(36), Exact.Of(120), Exact.Of(48)));
        // The resolver-bound epoch inside the identity is overwritten, "session-1/1" by default;
        // Exact.Ratio(145, 2) above is 72.5 exactly.
        return intent.With("identity", ((JObj)intent["identity"]).With("epoch", JNode.Of(epoch)));
    }

    [Fact]
    public void A_query_the_record_set_has_not_measured_is_missing_and_queued()
    {
        var set = Assemble(RecordSetFile());
        var meter = new Meter();
        var query = Query();

        var answer = set.Answer(query, meter);

        Assert.Equal(NativeVerdict.MissingMeasurement, answer.Verdict);
        Assert.Equal("NoCurrentObservation", answer.Rule);
        // Even a query that finds no observation charges the meter 64 units.
        Assert.Equal(64, meter.Spent);
        var missing = new NativeMissingQueries();
        missing.Add(query);
        // A second query built on its own but equal in value must add no key, so one key remains:
        // "record" paired with the hash of the identity.
        missing.Add(Query());
        Assert.Equal(("record", RecordJson.Hash(query["identity"])), Assert.Single(missing.Keys));
    }

    [Theory]
    [InlineData("text", NativeVerdict.QueryRefused, "TextHashMismatch")]
    [InlineData("epoch", NativeVerdict.QueryRefused, "IdentityMembers")]
    [InlineData("float", NativeVerdict.QueryRefused, "NonCanonicalValue")]
    [InlineData("scale", NativeVerdict.UnsupportedContext, "UnsupportedCaptureContext")]
    [InlineData("line feed", NativeVerdict.QueryRefused, "FractionLeadingZeroOrNotDecimal")]
    public void A_malformed_query_is_refused_with_its_rule(string fault, NativeVerdict verdict, string rule)
    {
        var query = Query();
        var identity = (JObj)query["identity"];
        // Each fault changes one thing: text that no longer matches the identity, a dropped epoch,
        // a float rotation, a size numerator ending in a line feed, or a pxPerPt of 2.
        query = fault switch
        {
            "text" => query.With("text", JNode.Of("Reject")),
            "epoch" => query.With("identity", identity.Without("epoch")),
            "float" => query.With("identity", identity.With("rotationDeg", new JFloat(0.5))),
            "line feed" => query.With("identity", identity.With("size",
                new JObj(("den", JNode.Of("1")), ("num", JNode.Of("9007199254740993\n"))))),
            _ => query.With("identity", identity.With("capture", ((JObj)identity["capture"]).With("pxPerPt", JNode.Of(2L)))),
        };

        var answer = Assemble(RecordSetFile()).Answer(query, new Meter());

        Assert.Equal(verdict, answer.Verdict);
        Assert.Equal(rule, answer.Rule);
        // No refusal, including an unsupported context, counts as answered.
        Assert.False(answer.Answered);
    }

    [Theory]
    [InlineData("schema", "OldSchema")]
    [InlineData("host", "HostIdMismatch")]
    [InlineData("float", "NonCanonicalValue")]
    [InlineData("faceMap", "FaceMapIdMismatch")]
    public void A_malformed_record_set_is_refused(string fault, string rule)
    {
        var file = fault switch
        {
            "schema" => RecordSetFile(schema: "host-native-records/1"),
            "host" => RecordSetFile(host: new JObj(("machine", JNode.Of("other-host")))),
            "float" => RecordSetFile(host: new JObj(("scale", new JFloat(1.5)))),
            _ => RecordSetFile(faceMapId: new string('f', 64)),
        };

        // Faults in the record-set file surface as a NativeRefusal thrown during assembly, not as
        // a query answer.
        var refusal = Assert.Throws<NativeRefusal>(() => Assemble(file));

        Assert.Equal(NativeVerdict.SnapshotRefused, refusal.Verdict);
        Assert.Equal(rule, refusal.Rule);
    }
}
