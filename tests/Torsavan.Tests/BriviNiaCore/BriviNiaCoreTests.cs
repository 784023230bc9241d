/*
 * Covers three parts of BriviNia.Core: upgrading stored activation-state documents to the current
 * schema, parsing update channel names with a fallback, and the allow-list of Office host
 * processes.
 */
using System.Text.Json;
using BriviNia.Core;
using BriviNia.Core.Models.Updates;
using BriviNia.Core.Updates;
using Xunit;

namespace Torsavan.Tests.BriviNiaCore;

public class BriviNiaCoreTests
{
    [Fact]
    public void Migration_upgrades_unversioned_documents_and_passes_newer_ones_through()
    {
        var old = JsonSerializer.Deserialize<ActivationStateDocument>(
            """{"productActive":{"flowcharts":true},"futureField":7}""")!;
        // A document without schemaVersion is upgraded to version 2, and its productActive flags
        // are kept.
        var upgraded = ActivationStateMigrator.UpgradeToCurrent(old);
        Assert.Equal(2, upgraded.SchemaVersion);
        Assert.True(upgraded.ProductActive!["flowcharts"]);
        // The unknown futureField survives serialization, so fields this code doesn't model are
        // carried along.
        Assert.Contains("\"futureField\":7", JsonSerializer.Serialize(upgraded));
        // The source still has no version, so UpgradeToCurrent leaves its input unmodified and
        // returns a different object.
        Assert.Null(old.SchemaVersion);

        var newer = new ActivationStateDocument { SchemaVersion = 9 };
        // A document newer than the current version comes back as the very same instance.
        Assert.Same(newer, ActivationStateMigrator.UpgradeToCurrent(newer));
    }

    /// <summary>
    /// Names are trimmed and matched in any case; an unknown name such as nightly, and null, both
    /// fall back to the supplied default.
    /// </summary>
    [Theory]
    [InlineData(" Beta ", UpdateChannel.Beta)]
    [InlineData("INTERNAL", UpdateChannel.Internal)]
    [InlineData("nightly", UpdateChannel.Stable)]
    [InlineData(null, UpdateChannel.Stable)]
    public void Update_channels_parse_trimmed_in_any_case_with_fallback(string? text, UpdateChannel expected)
    {
        var channel = UpdateChannelExtensions.ParseOrDefault(text, UpdateChannel.Stable);
        Assert.Equal(expected, channel);
        // Parsing the wire string with a different default (Beta) must give the same channel, so
        // for Stable the test cannot pass through the fallback alone.
        Assert.Equal(channel, UpdateChannelExtensions.ParseOrDefault(channel.ToWireString(), UpdateChannel.Beta));
    }

    /// <summary>
    /// Matching ignores case (lower-case powerpnt.exe passes), null is refused, and Word's process
    /// is not on the list.
    /// </summary>
    [Theory]
    [InlineData("powerpnt.exe", true)]
    [InlineData("EXCEL.EXE", true)]
    [InlineData("WINWORD.EXE", false)]
    [InlineData(null, false)]
    public void Only_allowed_office_hosts_are_accepted(string? process, bool allowed) =>
        Assert.Equal(allowed, Constants.IsAllowedOfficeHostProcess(process));
}
