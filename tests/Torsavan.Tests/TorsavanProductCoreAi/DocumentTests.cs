/*
 * Checks the document model's hashing and its override provenance. The hash must follow the
 * logical graph and ignore layout. Patching overrides through the store must stamp each changed
 * field with who changed it and bump the revision. Stamping must drop entries whose field was
 * cleared or whose element was removed.
 */
using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Models.Document;
using Torsavan.Product.Core.Ai.Services;
using Xunit;

namespace Torsavan.Tests.TorsavanProductCoreAi;

public sealed class DocumentTests
{
    [Fact]
    public void LogicalHashFollowsTheGraphNotTheLayout()
    {
        var doc = Ai.Doc(new LogicalNode("a", "process", "Start"));
        // Only the layout scale changes here; the rename changes only the node label.
        var moved = doc with { Layout = doc.Layout with { ScaleFactor = 2f } };
        var renamed = doc with { Logical = doc.Logical with { Nodes = [new LogicalNode("a", "process", "Begin")] } };

        // The hash is 64 uppercase hex characters.
        Assert.Matches("^[0-9A-F]{64}$", TorsavanDocumentHasher.ComputeLogicalHash(doc));
        Assert.Equal(TorsavanDocumentHasher.ComputeLogicalHash(doc), TorsavanDocumentHasher.ComputeLogicalHash(moved));
        Assert.NotEqual(TorsavanDocumentHasher.ComputeLogicalHash(doc), TorsavanDocumentHasher.ComputeLogicalHash(renamed));
    }

    [Fact]
    public async Task PatchedOverridesCarryWhoChangedThem()
    {
        IDocumentStore store = new InMemoryDocumentStore();
        await store.SaveAsync("slide-1", Ai.Doc(new LogicalNode("a", "process", "Start")));

        // A patch to a stored slide returns true and stamps the changed field with the actor and
        // reason given. An unknown slide returns false.
        Assert.True(await store.PatchOverridesAsync("slide-1", o => o.UpdateNode("a", n => n with { Fill = "accent" }), "user", "recolor"));
        Assert.False(await store.PatchOverridesAsync("slide-2", _ => { }));

        var doc = (await store.GetAsync("slide-1"))!;
        Assert.Equal("accent", doc.Overrides.Nodes["a"].Fill);
        Assert.Equal(new FieldProvenance("user", "recolor"), doc.Overrides.Provenance![ProvenanceKeys.Node("a", "Fill")]);
        // One successful patch leaves the revision at 2.
        Assert.Equal(2, doc.Header.Revision);
    }

    [Fact]
    public void ProvenanceGoesWithAClearedFieldOrARemovedElement()
    {
        var stamp = new FieldProvenance("user", "earlier");
        var before = new Overrides(
            new Dictionary<string, NodeOverride> { ["a"] = new(Fill: "accent"), ["b"] = new(Stroke: "muted") },
            new Dictionary<string, EdgeOverride>(), new LayoutOverride(Direction: "TB"),
            new Dictionary<string, FieldProvenance>
            {
                [ProvenanceKeys.Node("a", "Fill")] = stamp, [ProvenanceKeys.Node("b", "Stroke")] = stamp,
                [ProvenanceKeys.Layout("Direction")] = stamp,
            });
        // Node a's Fill is cleared and a FontSize is set. Node b is removed. Direction changes
        // from TB to LR.
        var after = before with
        {
            Nodes = new Dictionary<string, NodeOverride> { ["a"] = new(FontSize: 12) },
            Layout = new LayoutOverride(Direction: "LR"),
        };

        // Worked result: a.FontSize and Layout.Direction get the AI stamp. a.Fill loses its stamp
        // because the field was cleared, and b.Stroke because b is gone. Nothing else remains.
        var stamped = OverrideProvenance.StampChangedFields(before, after, FieldProvenance.ActorAi, "tidy").Provenance!;

        var ai = new FieldProvenance(FieldProvenance.ActorAi, "tidy");
        Assert.Equal(new Dictionary<string, FieldProvenance>
        {
            [ProvenanceKeys.Node("a", "FontSize")] = ai,
            [ProvenanceKeys.Layout("Direction")] = ai,
        }, stamped);
    }
}
