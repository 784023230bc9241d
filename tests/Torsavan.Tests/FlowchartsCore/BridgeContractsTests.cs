/*
 * Checks the BridgeContracts catalogue that maps bridge message names to their request and
 * response types. It covers exact-name lookups, null for unknown names, and name uniqueness.
 */
using Flowcharts.Core.Bridge;
using Flowcharts.Core.Models;
using Xunit;

namespace Torsavan.Tests.FlowchartsCore;

public class BridgeContractsTests
{
    [Fact]
    public void KnownName_GivesItsRequestAndResponseTypes()
    {
        var entry = BridgeContracts.Find("syncCreateShape")!;

        Assert.Equal(typeof(ShapeCreateRequest), entry.Request);
        Assert.Equal(typeof(ShapeCreateResult), entry.Response);
        Assert.Equal(typeof(FlowchartDiagramSettings), BridgeContracts.Find("getDiagramSettings")!.Response);
    }

    /// <summary>
    /// Lookup is case-sensitive: SyncCreateShape differs from syncCreateShape only in its first
    /// letter and still finds nothing.
    /// </summary>
    [Theory]
    [InlineData("SyncCreateShape")]
    [InlineData("noSuchMessage")]
    [InlineData("")]
    public void UnknownOrWrongCaseName_GivesNone(string name) => Assert.Null(BridgeContracts.Find(name));

    [Fact]
    public void Catalogue_NamesEachMessageOnce() =>
        Assert.Equal(BridgeContracts.All.Count, BridgeContracts.All.Select(e => e.Name).Distinct(StringComparer.Ordinal).Count());
}
