/*
 * Tests the diagram family pieces. DiagramFamilyRegistry routes shape names to families by prefix
 * and refuses clashing registrations; FamilyShapeData stores versioned JSON records under
 * per-family tag keys. The IT template and icon catalogues are also checked. The Family fake
 * records every batch passed to OnShapesChanged so routing can be counted, and FamilyShapeData
 * runs over a dictionary through its read and write callbacks.
 */
using Flowcharts.Core.Families;
using Flowcharts.Core.Families.It;
using Torsavan.Product.Core.Containers;
using Xunit;

namespace Torsavan.Tests.FlowchartsCore;

public class FamiliesTests
{
    /// <summary>
    /// Its only behaviour is recording the change batches routed to it; every other member returns
    /// an empty or false answer.
    /// </summary>
    private sealed class Family(DiagramFamily id, params FamilyPrefix[] prefixes) : IDiagramFamily
    {
        public readonly List<IReadOnlyList<ShapeChange>> Batches = [];
        public DiagramFamily Id => id;
        public string FlagKey => "flag-" + id;
        public IReadOnlyList<FamilyPrefix> Prefixes => prefixes;
        public ContainerKindPolicy? ContainerPolicy(string containerName) => null;
        public IEnumerable<string> Companions(string shapeName, IReadOnlyList<string> slideNames) => [];
        public void RegisterActions(IFamilyActionRegistrar registrar) { }
        public IReadOnlySet<string> PlusOnly => new HashSet<string>();
        public bool HasContextualTab => false;
        public void OnShapesChanged(IReadOnlyList<ShapeChange> changes) => Batches.Add(changes);
    }

    /// <summary>
    /// Only the name matters for routing, so the other fields are filled with defaults.
    /// </summary>
    private static ShapeChange Change(string name) => new(name, default!, default!, true, false);

    [Fact]
    public void Registry_RoutesShapesToTheFamilyOwningTheirPrefix()
    {
        var registry = new DiagramFamilyRegistry();
        var flow = new Family(DiagramFamily.Flowchart, new FamilyPrefix("fc", ShapeRoles.Node));
        var it = new Family(DiagramFamily.It, new FamilyPrefix(ItPrefixes.Shape, ShapeRoles.Node), new FamilyPrefix(ItPrefixes.Zone, ShapeRoles.Container));
        Assert.True(registry.Register(DiagramFamily.Flowchart, () => flow, () => true));
        Assert.True(registry.Register(DiagramFamily.It, () => it, () => true));

        // Four changes: two IT names (a node and a zone), one fc name, and one name no family
        // claims.
        registry.NotifyShapesChanged([Change("IT_web"), Change("fc_1"), Change("other"), Change("ITLANE|dmz")]);

        // The IT family gets one batch holding both its names and flow gets one batch, while other
        // reaches no family.
        Assert.Equal(2, it.Batches.Single().Count);
        Assert.Single(flow.Batches);
        Assert.Equal(DiagramFamily.It, registry.Classify("IT_db")!.Value.Family);
        Assert.True(registry.IsOnContainer("ITLANE|dmz"));
        Assert.True(registry.IsOtherFamilyFrame("IT_db"));
        Assert.False(registry.IsOtherFamilyFrame("fc_1"));
        // With three IT names against one fc name, Resolve settles on It.
        Assert.Equal(DiagramFamily.It, DiagramFamilies.Resolve(["IT_a", "IT_b", "fc_1", "ITLANE|z"], registry.Classify));
    }

    [Fact]
    public void Registry_RefusesTakenIdsAndPrefixes_AndHidesFamiliesThatAreOff()
    {
        var registry = new DiagramFamilyRegistry();
        // The IT family registers with its flag off, since the last delegate returns false.
        registry.Register(DiagramFamily.It, () => new Family(DiagramFamily.It, new FamilyPrefix("IT_", ShapeRoles.Node)), () => false);

        // Four refusals in turn: a prefix already taken (IT_), an id already taken, a factory
        // whose family reports an id other than the one registered, and a factory that throws.
        Assert.False(registry.Register(DiagramFamily.Org, () => new Family(DiagramFamily.Org, new FamilyPrefix("IT_", ShapeRoles.Node)), () => true));
        Assert.False(registry.Register(DiagramFamily.It, () => new Family(DiagramFamily.It, new FamilyPrefix("X_", ShapeRoles.Node)), () => true));
        Assert.False(registry.Register(DiagramFamily.Org, () => new Family(DiagramFamily.It, new FamilyPrefix("O_", ShapeRoles.Node)), () => true));
        Assert.False(registry.Register(DiagramFamily.Org, () => throw new InvalidOperationException(), () => true));
        // The off family's shapes are not routed to it, yet the name still counts as a Torsavan
        // shape, and starting that family's diagram fails with render_failed.
        Assert.Null(registry.ForShape("IT_web"));
        Assert.True(registry.IsTorsavanShape("IT_web"));
        Assert.Equal("render_failed", registry.CreateStarter(DiagramFamily.It).FailureCode);
    }

    private sealed class Note : FamilyShapeRecord
    {
        public string Text { get; set; } = "";
    }

    [Fact]
    public void ShapeData_WritesAndReadsRecordsInTheFamilyNamespace()
    {
        var tags = new Dictionary<(string, string), string>();
        // The writer callback treats a null value as a delete and reports success.
        var data = new FamilyShapeData(DiagramFamily.It,
            (shape, key) => tags.TryGetValue((shape, key), out var v) ? ShapeTagRead.Found(v) : ShapeTagRead.Absent,
            (shape, key, value) => { if (value is null) tags.Remove((shape, key)); else tags[(shape, key)] = value; return true; });
        // Key builds the tag name from the family and the record name: It plus Note gives
        // torsavan.it.note.
        var key = data.Key("Note");

        Assert.True(data.Write("IT_web", key, new Note { Text = "front door" }, writerVersion: 2));

        Assert.Equal("torsavan.it.note", key);
        Assert.Equal("front door", data.Read<Note>("IT_web", key, readerVersion: 2)!.Text);
        // A record written at version 2 reports NeedsNewerReader to a version 1 reader.
        Assert.Equal(FamilyRecordStatus.NeedsNewerReader, data.ReadWithStatus<Note>("IT_web", key, readerVersion: 1).Status);
        Assert.Equal(FamilyRecordStatus.Absent, data.ReadWithStatus<Note>("IT_db", key, 2).Status);
        // A key from another family's namespace throws ArgumentException instead of being read.
        Assert.Throws<ArgumentException>(() => data.Read<Note>("IT_web", "torsavan.org.note", 2));
    }

    [Fact]
    public void ShapeData_KeepsANewerWritersFields_AndRefusesToOverwriteNewerFormats()
    {
        // Record a is at schema 1 with an extra field; record b is at schema 3, newer than the
        // writer's 2.
        var tags = new Dictionary<(string, string), string>
        {
            [("s", "torsavan.it.a")] = "{\"schemaVersion\":1,\"text\":\"old\",\"extra\":true}",
            [("s", "torsavan.it.b")] = "{\"schemaVersion\":3,\"text\":\"new\"}",
        };
        var data = new FamilyShapeData(DiagramFamily.It,
            (shape, key) => tags.TryGetValue((shape, key), out var v) ? ShapeTagRead.Found(v) : ShapeTagRead.Absent,
            (shape, key, value) => { tags[(shape, key)] = value!; return true; });

        // Rewriting a keeps its unknown extra field alongside the new text.
        Assert.True(data.Write("s", "torsavan.it.a", new Note { Text = "rewritten" }, 2));
        // b is refused and left as it was, since writer 2 would overwrite a newer format.
        Assert.False(data.Write("s", "torsavan.it.b", new Note { Text = "lost" }, 2));
        // A text of MaxRecordChars characters pushes the serialized record past the limit, so the
        // write fails and no tag is created.
        Assert.False(data.Write("s", "torsavan.it.c", new Note { Text = new string('x', FamilyShapeData.MaxRecordChars) }, 2));

        Assert.Contains("\"extra\":true", tags[("s", "torsavan.it.a")]);
        Assert.Contains("rewritten", tags[("s", "torsavan.it.a")]);
        Assert.Contains("new", tags[("s", "torsavan.it.b")]);
        Assert.False(tags.ContainsKey(("s", "torsavan.it.c")));
    }

    [Fact]
    public void ItTemplates_NameBothLayoutFiles()
    {
        var hybrid = ItTemplateCatalog.All.Single(t => t.Id == "hybrid-cloud");

        // Each template names a widescreen file and a 4x3 one, and template ids are unique.
        Assert.Equal("hybrid-cloud.json", hybrid.WidescreenFile);
        Assert.Equal("hybrid-cloud.4x3.json", hybrid.StandardFile);
        Assert.Equal(ItTemplateCatalog.All.Count, ItTemplateCatalog.All.Select(t => t.Id).Distinct().Count());
    }

    /// <summary>
    /// Find matches in any case and through search words, such as kafka for Queue.
    /// </summary>
    [Theory]
    [InlineData("Load Balancer", "Load balancer")]
    [InlineData("kafka", "Queue")]
    [InlineData("compute", "Server")]
    [InlineData("database", "Database")]
    public void ItIcons_FindTheIconNamedByText(string text, string label) =>
        Assert.Equal(label, ItIconCatalog.Find(text)!.Label);

    /// <summary>
    /// Guess works from resource names like WebServer01 or OrdersDB; compute, which Find maps to
    /// Server, gives no guess here.
    /// </summary>
    [Theory]
    [InlineData("WebServer01", "Server")]
    [InlineData("OrdersDB", "Database")]
    [InlineData("compute", null)]
    [InlineData("--", null)]
    public void ItIcons_GuessFromAResourceName_WithoutSearchWords(string name, string? label) =>
        Assert.Equal(label, ItIconCatalog.Guess(name)?.Label);
}
