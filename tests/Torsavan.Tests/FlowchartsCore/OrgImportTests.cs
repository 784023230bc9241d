/*
 * Tests the people-list import. The parser turns pasted header-led tab or comma text into
 * OrgPerson records, refuses the whole list when it contains a reporting loop, and only warns
 * about rows it cannot place. The tests also check the delimited-text reader's quoting and
 * separator detection. Finally, ListMatcher compares an imported list with an existing chart,
 * reports joiners, movers and leavers, and applies the chosen changes.
 */
using Flowcharts.Core.Families.Org.Import;
using Flowcharts.Core.Families.Org.Model;
using Xunit;

namespace Torsavan.Tests.FlowchartsCore;

public class OrgImportTests
{
    /// <summary>
    /// Shared by every test, so each generated id ("p1", "p2", …) is distinct; because ids never
    /// come from the text, tests find people by name.
    /// </summary>
    private static int _next;
    /// <summary>
    /// Interlocked.Increment keeps the numbering distinct even when calls overlap.
    /// </summary>
    private static PeopleListParser Parser() => new(() => "p" + Interlocked.Increment(ref _next));

    [Fact]
    public void PastedTabList_BecomesOrgTree()
    {
        // An empty Manager cell makes Ada a top person, and the Manager column is matched against
        // names, not ids.
        var result = Parser().Parse("Name\tTitle\tManager\nAda\tCEO\t\nBob\tCTO\tAda\nCy\tDeveloper\tBob\n");

        Assert.Null(result.Refusal);
        Assert.Empty(result.Warnings);
        var tree = OrgTree.Build(result.People).Tree!;
        var ada = result.People.Single(p => p.Name == "Ada").Id;
        var bob = result.People.Single(p => p.Name == "Bob").Id;
        var cy = result.People.Single(p => p.Name == "Cy");
        Assert.Equal([ada], tree.Roots);
        Assert.Equal([bob], tree.Children(ada));
        // Cy's depth is 2 because Ada is depth 0 and Bob is depth 1.
        Assert.Equal(2, tree.Depth(cy.Id));
        Assert.Equal("Developer", cy.Title);
    }

    [Fact]
    public void ReportingLoop_RefusesTheWholeList()
    {
        // Ada and Bob manage each other; Cy hangs off that loop, yet the whole list is refused
        // with no people, and only the loop members are named.
        var result = Parser().Parse("Name,Manager\nAda,Bob\nBob,Ada\nCy,Ada\n");

        Assert.True(result.Refused);
        Assert.Empty(result.People);
        Assert.Equal(["Ada", "Bob"], result.Refusal!.LoopNames);
    }

    /// <summary>
    /// Row numbers count data rows from 1 after the header (the second data row is row 2), and 0
    /// marks a whole-list warning such as a missing header.
    /// </summary>
    [Theory]
    [InlineData("Name,Manager\nAda,\nBob,Zed\n", PeopleListWarningKind.MissingManager, 2)]
    [InlineData("Name,Manager\nAda,Ada\n", PeopleListWarningKind.SelfManager, 1)]
    [InlineData("Name,Manager\nAda,\n,Ada\n", PeopleListWarningKind.NoName, 2)]
    [InlineData("Name,Email,Manager\nAda,a@x.io,\nAda,a@x.io,\n", PeopleListWarningKind.DuplicateRow, 2)]
    [InlineData("Ada\tCEO\nBob\tCTO\n", PeopleListWarningKind.NoHeader, 0)]
    public void RowsTheReaderCannotHold_AreWarnedNotRefused(string text, PeopleListWarningKind kind, int row)
    {
        var result = Parser().Parse(text);

        Assert.False(result.Refused);
        var warning = Assert.Single(result.Warnings);
        Assert.Equal(kind, warning.Kind);
        Assert.Equal(row, warning.RowNumber);
    }

    [Fact]
    public void MissingManager_PutsThePersonAtTheTop()
    {
        // Zed is not in the list, so Bob becomes a top person alongside Ada instead of being
        // dropped.
        var result = Parser().Parse("Name,Manager\nAda,\nBob,Zed\n");

        Assert.All(result.People, p => Assert.True(p.IsTop));
    }

    [Fact]
    public void DelimitedText_HonoursQuotesAndDetectsTheSeparator()
    {
        // The input has a byte-order mark, semicolons as separators, CRLF line ends, a quoted
        // separator, a doubled quote standing for one quote, a newline inside quotes, and a
        // trailing blank line that yields no row.
        const string text = "\uFEFFName;Title\r\n\"Smith; Jr.\";\"Says \"\"hi\"\"\nthere\"\r\n\r\n";

        var separator = DelimitedText.DetectSeparator(text);
        var rows = DelimitedText.ReadRows(text, separator);

        Assert.Equal(';', separator);
        Assert.Equal(2, rows.Count);
        Assert.Equal(["Smith; Jr.", "Says \"hi\"\nthere"], rows[1]);
    }

    [Fact]
    public void ListMatcher_FindsJoinedMovedAndLeavers()
    {
        OrgPerson P(string id, string name, string? manager) => new() { Id = id, Name = name, ManagerId = manager };
        // The existing chart has Ada at the top, Bob and Dan under Ada, and Cy under Bob.
        IReadOnlyList<OrgPerson> chart = [P("a", "Ada", null), P("b", "Bob", "a"), P("c", "Cy", "b"), P("d", "Dan", "a")];
        // In the list Cy now reports to Ada, Eve is new under Bob, and Dan is absent.
        var list = Parser().Parse("Name,Manager\nAda,\nBob,Ada\nCy,Ada\nEve,Bob\n");

        var match = ListMatcher.Match(chart, list);

        Assert.True(match.CanApply);
        Assert.Equal("Eve", Assert.Single(match.Joined).Name);
        Assert.Equal("c", Assert.Single(match.Moved).PersonId);
        Assert.Equal("d", Assert.Single(match.Leavers).Id);
        // The argument is the set of leaver ids chosen for removal; "0 changed" means no matched
        // person differs other than by manager.
        Assert.Equal("1 joined, 1 left, 1 moved, 0 changed", match.Summary(["d"]));
        // Applying the list drops Dan, moves Cy to Ada's chart id "a", and gives Eve Bob's
        // existing id "b", so names resolve to chart ids.
        var applied = match.Apply(["d"]);
        Assert.DoesNotContain(applied, p => p.Id == "d");
        Assert.Equal("a", applied.Single(p => p.Id == "c").ManagerId);
        Assert.Equal("b", applied.Single(p => p.Name == "Eve").ManagerId);
    }

    [Fact]
    public void ListMatcher_RefusesAListThatLoops()
    {
        var list = Parser().Parse("Name,Manager\nAda,Bob\nBob,Ada\n");

        // Any loop in the list refuses the match, and Apply then throws instead of writing a
        // partial result.
        var match = ListMatcher.Match([new OrgPerson { Id = "a", Name = "Ada" }], list);

        Assert.True(match.Refused);
        Assert.False(match.CanApply);
        Assert.Throws<InvalidOperationException>(() => match.Apply());
    }
}
