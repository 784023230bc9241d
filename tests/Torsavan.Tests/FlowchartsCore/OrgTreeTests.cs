/*
 * Tests OrgTree editing: adding reports and peers, reparenting, folding, and removal that promotes
 * the removed person's reports. The tests also check a save-and-reload round trip through
 * OrgPerson JSON records, Build's loop refusal and its warnings on broken records, and how the
 * JSON codecs handle foreign or partial input.
 */
using Flowcharts.Core.Families.Org.Model;
using Xunit;

namespace Torsavan.Tests.FlowchartsCore;

public class OrgTreeTests
{
    /// <summary>
    /// Name is the upper-cased id; Order positions a person among siblings.
    /// </summary>
    private static OrgPerson P(string id, string? manager = null, int order = 0) =>
        new() { Id = id, Name = id.ToUpperInvariant(), ManagerId = manager, Order = order };

    /// <summary>
    /// a is the root, b and c report to a, and d and e report to b.
    /// </summary>
    private static OrgTree Sample() =>
        OrgTree.Build([P("a"), P("b", "a", 0), P("c", "a", 1), P("d", "b"), P("e", "b", 1)]).Tree!;

    [Fact]
    public void EditSaveAndLoad_KeepsTheTree()
    {
        var tree = Sample();

        Assert.True(tree.AddReport("c", P("f")));
        // Moving e under c puts it after f, which is why removing c later promotes ["f", "e"].
        Assert.Equal(OrgTreeRefusal.None, tree.Reparent("e", "c"));
        // After e has moved, b's only hidden report is d.
        Assert.Equal(1, tree.Fold("b").HiddenCount);
        var removal = tree.Remove("c")!;

        // The promoted reports take c's place under a, after b.
        Assert.Equal(["f", "e"], removal.PromotedIds);
        var json = tree.ToRecords().Select(p => p.ToJson()).ToList();
        var loaded = OrgTree.Build(json.Select(j => OrgPerson.FromJson(j)!)).Tree!;
        Assert.Equal(["b", "f", "e"], loaded.Children("a"));
        // Fold state travels in the records, so d is still hidden after reload.
        Assert.True(loaded.IsHidden("d"));
        Assert.Equal(["a", "b", "f", "e"], loaded.VisibleRecords().Select(p => p.Id));
    }

    /// <summary>
    /// The rows cover: a placed under its own descendant d, b placed under itself, an unknown
    /// manager, and an unknown person. Each is refused and leaves a's children untouched.
    /// </summary>
    [Theory]
    [InlineData("a", "d", OrgTreeRefusal.Loop)]
    [InlineData("b", "b", OrgTreeRefusal.Loop)]
    [InlineData("b", "zz", OrgTreeRefusal.UnknownPerson)]
    [InlineData("zz", "a", OrgTreeRefusal.UnknownPerson)]
    public void Reparent_RefusesLoopsAndStrangers_LeavingTheTree(string id, string manager, OrgTreeRefusal refusal)
    {
        var tree = Sample();

        Assert.Equal(refusal, tree.Reparent(id, manager));
        Assert.Equal(["b", "c"], tree.Children("a"));
    }

    [Fact]
    public void Build_RefusesALoopAndWarnsOfBrokenRecords()
    {
        var loop = OrgTree.Build([P("a", "b"), P("b", "a")]);
        // A duplicate id, an unknown manager and a self-manager each give one warning; only one
        // "a" survives, and x and s become roots.
        var broken = OrgTree.Build([P("a"), P("a"), P("x", "nobody"), P("s", "s")]);

        Assert.True(loop.Refused);
        Assert.Equal(3, broken.Warnings.Count);
        Assert.Equal(["a", "x", "s"], broken.Tree!.Roots);
    }

    [Fact]
    public void AddingUnderAFoldedManager_UnfoldsThem()
    {
        var tree = Sample();
        tree.Fold("b");

        // Adding a peer of d under the folded b inserts g right after d and unfolds b, so g is
        // visible.
        Assert.Equal(OrgTreeRefusal.None, tree.AddPeer("d", P("g")));
        Assert.False(tree.IsHidden("g"));
        Assert.Equal(["d", "g", "e"], tree.Children("b"));
        // a has no manager, so it cannot have peers.
        Assert.Equal(OrgTreeRefusal.TopPersonHasNoPeers, tree.AddPeer("a", P("h")));
        Assert.Equal(OrgTreeRefusal.DuplicateId, tree.AddPeer("d", P("e")));
    }

    [Theory]
    [InlineData("{\"v\":2,\"id\":\"a\"}")]
    [InlineData("{\"v\":\"1\",\"id\":\"a\"}")]
    [InlineData("[1]")]
    [InlineData("not json")]
    [InlineData("  ")]
    public void FromJson_RefusesForeignRecords(string json) => Assert.Null(OrgPerson.FromJson(json));

    [Fact]
    public void Codec_KeepsUnknownFieldsAndNormalisesNulls()
    {
        // A null name reads as "", an empty managerId reads as no manager, and the unknown
        // "future" field is carried back out by ToJson.
        var read = OrgPerson.FromJson("{\"v\":1,\"id\":\"a\",\"name\":null,\"managerId\":\"\",\"future\":7}")!;

        Assert.Equal("", read.Name);
        Assert.Null(read.ManagerId);
        Assert.Contains("\"future\":7", read.ToJson());
        // Settings round-trip their Fields list, and Shows checks it by field name.
        var settings = OrgDiagramSettings.FromJson(new OrgDiagramSettings { Fields = ["department"] }.ToJson())!;
        Assert.True(settings.Shows(OrgDiagramSettings.FieldNames.Department));
    }
}
