/*
 * Tests JSON persistence of flowchart shape metadata and diagram settings, and checks how settings
 * are read from tags, then legacy text, then defaults. It also covers connector adjustment
 * records: their round trip, reversing them when a connector flips, their version and axis checks,
 * and how foreign text stored in the same slot is tolerated.
 */
using Flowcharts.Core.Models;
using Flowcharts.Core.Utils;
using Xunit;

namespace Torsavan.Tests.FlowchartsCore;

public class SettingsSerializationTests
{
    [Fact]
    public void ShapeMetadata_RoundTripsWithEnumNamesAndTheCurrentSchema()
    {
        var metadata = new FlowchartShapeMetadata { Id = "torsavan_17_2", ShapeType = FlowchartShapeType.Decision, Label = "Ok?", IconName = "check" };

        var json = FlowchartMetadataSerializer.Serialize(metadata);
        var read = FlowchartMetadataSerializer.TryDeserialize(json);

        // Enums are written by name, and every record carries schema version 3.
        Assert.Contains("\"shapeType\":\"Decision\"", json);
        Assert.Contains("\"schemaVersion\":3", json);
        Assert.Equal(metadata, read);
        // Malformed or blank input yields null rather than an exception.
        Assert.Null(FlowchartMetadataSerializer.TryDeserialize("{broken"));
        Assert.Null(FlowchartMetadataSerializer.TryDeserialize(" "));
    }

    [Fact]
    public void DiagramSettings_RoundTripCamelCase()
    {
        var settings = new FlowchartDiagramSettings { LayoutMode = FlowchartLayoutMode.Hybrid, LayoutDirection = FlowchartLayoutDirection.LeftToRight }
            .WithDiagramType("swimlane");

        var json = FlowchartDiagramSettingsSerializer.Serialize(settings);
        var read = FlowchartDiagramSettingsSerializer.TryDeserialize(json)!;

        // Enum values are written in camelCase.
        Assert.Contains("\"layoutDirection\":\"leftToRight\"", json);
        // Spacing was never set, so it reads back as Normal.
        Assert.Equal((FlowchartLayoutMode.Hybrid, FlowchartLayoutDirection.LeftToRight, FlowchartLayoutSpacing.Normal, "swimlane"),
            (read.LayoutMode, read.LayoutDirection, read.LayoutSpacing, read.DiagramType));
        // Default settings omit diagramType entirely.
        Assert.DoesNotContain("diagramType", FlowchartDiagramSettingsSerializer.Serialize(FlowchartDiagramSettings.Defaults()));
    }

    /// <summary>
    /// Valid tags win even when legacy text is present; broken or missing tags fall back to the
    /// legacy JSON; tags holding JSON null together with non-JSON legacy text give the defaults,
    /// whose mode is AutoLayout.
    /// </summary>
    [Theory]
    [InlineData("{\"layoutMode\":\"hybrid\"}", "{\"layoutMode\":\"aiLayout\"}", FlowchartDiagramSettingsMigration.ReadOutcome.FromTags, FlowchartLayoutMode.Hybrid)]
    [InlineData("{oops", "{\"layoutMode\":\"aiLayout\"}", FlowchartDiagramSettingsMigration.ReadOutcome.FromLegacy, FlowchartLayoutMode.AiLayout)]
    [InlineData(null, "{\"layoutMode\":\"aiLayout\"}", FlowchartDiagramSettingsMigration.ReadOutcome.FromLegacy, FlowchartLayoutMode.AiLayout)]
    [InlineData("null", "plain alt text", FlowchartDiagramSettingsMigration.ReadOutcome.Defaults, FlowchartLayoutMode.AutoLayout)]
    public void Migration_ReadsTagsThenLegacyThenDefaults(string? tags, string? legacy, FlowchartDiagramSettingsMigration.ReadOutcome outcome, FlowchartLayoutMode mode)
    {
        var result = FlowchartDiagramSettingsMigration.Decide(tags, legacy);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(mode, result.Settings.LayoutMode);
    }

    [Fact]
    public void ConnectorAdjustments_RoundTripAndMirrorWhenReversed()
    {
        // The mask 0b0011 is written and read back as 3.
        var json = ConnectorAdjustmentSerializer.Serialize([new ConnectorAdjustmentState(0, true, 0.3f, 2f, 5, 0b0011)]);

        var read = Assert.Single(ConnectorAdjustmentSerializer.TryDeserialize(json));
        // Reversing maps point index 0 to 3 and t to 1 − 0.3 = 0.7, moves the two low axis-mask
        // bits to the two high ones, and leaves O at 2.
        var reversed = Assert.Single(ConnectorAdjustmentSerializer.TryDeserialize(ConnectorAdjustmentSerializer.Reverse(json)));

        Assert.Equal(new ConnectorAdjustmentState(0, true, 0.3f, 2f, 5, 3), read);
        // 5 and 3 are the values stored in the record, so the topology matches.
        Assert.True(read.MatchesTopology(5, 3));
        Assert.Equal((3, 0.7f, 0b1100, 2f), (reversed.PointIndex, reversed.T, reversed.AxisMask, reversed.O));
    }

    [Theory]
    [InlineData("{\"fcadj\":2,\"adjs\":[{\"pi\":0,\"axis\":\"X\",\"t\":0.5}]}")]
    [InlineData("{\"fcadj\":3,\"adjs\":[{\"pi\":0,\"axis\":\"Z\",\"t\":0.5}]}")]
    [InlineData("{\"fcadj\":3,\"adjs\":{}}")]
    [InlineData("user alt text")]
    public void ConnectorAdjustments_RejectOtherVersionsAndForeignText(string alt) =>
        Assert.Null(ConnectorAdjustmentSerializer.TryDeserialize(alt));

    [Fact]
    public void ConnectorAdjustments_ClampTAndLeaveForeignTextAloneOnReverse()
    {
        // t of 1.7 is clamped to 1, and the non-object entry 7 is skipped, leaving a single
        // adjustment.
        var read = Assert.Single(ConnectorAdjustmentSerializer.TryDeserialize("{\"fcadj\":3,\"adjs\":[{\"pi\":1,\"axis\":\"y\",\"t\":1.7},7]}"));

        Assert.Equal(1f, read.T);
        Assert.False(read.Vertical);
        // Text that is not an adjustment record is returned unchanged by Reverse.
        Assert.Equal("user alt text", ConnectorAdjustmentSerializer.Reverse("user alt text"));
    }
}
