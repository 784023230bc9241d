using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>The class of a warning the editor reports, which is the same in every language.</summary>
public enum PeopleListWarningKind
{
    NoHeader,
    NoName,
    MissingManager,
    AmbiguousManager,
    SelfManager,
    TwoManagers,
    DuplicateRow,
    DuplicateName,
    /// <summary>
    /// The parser in this file never reports this kind; an id shared by rows is merged and reported
    /// as DuplicateRow or TwoManagers.
    /// </summary>
    DuplicateId,
}

/// <summary>Something the list rule could not hold, reported so the editor can name the row.</summary>
public sealed record PeopleListWarning(PeopleListWarningKind Kind, string Message, int RowNumber);

/// <summary>
/// Why a list would not become an organisation chart.
/// </summary>
/// <remarks>
/// This is distinct from a warning. A warning is a row the reader lost and can say so; the
/// editor in fact draws what the reader kept and names what it left out. A refusal is the one
/// answer that says there is no chart at all: a reference loop leaves no one who can be drawn
/// first, so the whole list is reported as the problem rather than any single row.
/// </remarks>
public sealed record PeopleListRefusal(IReadOnlyList<string> Loop, string Message);

/// <summary>
/// The result of reading a list: the chart it produces, every row as the reader decided it was
/// read, and what it could not decide.
/// </summary>
public sealed class PeopleListResult
{
    /// <summary>What each column of the list was read as.</summary>
    public required PeopleListColumns Columns { get; init; }

    /// <summary>
    /// Every row and the decision made about it: the person it became, or that it was
    /// skipped, or just where its reference and its photo point. Nothing is left out -
    /// the editor lists the whole sheet so an administrator can see what "the Manager
    /// column" meant to a reader who named much the same thing a different way.
    /// </summary>
    public required IReadOnlyList<PeopleListRow> Rows { get; init; }

    /// <summary>The people the list became, in the order the administrator wrote them.</summary>
    public required IReadOnlyList<OrgPerson> People { get; init; }

    /// <summary>
    /// Warnings keep the order in which the passes ran: header, names, managers, merges, then
    /// duplicate names.
    /// </summary>
    public required IReadOnlyList<PeopleListWarning> Warnings { get; init; }

    /// <summary>Why there is no chart, or <c>null</c> when there is one.</summary>
    public PeopleListRefusal? Refusal { get; init; }

    /// <summary>
    /// A count of warnings does not mean a chart exists; a refusal can come with a count of zero.
    /// </summary>
    public int WarningCount => Warnings.Count;
}

/// <summary>One row of the list and what the import did with it.</summary>
public sealed class PeopleListRow
{
    /// <summary>Where the row is in the list, counting from 1 at the first person - the header is
    /// not a row - so it is the number the administrator sees against it in the sheet.</summary>
    public required int RowNumber { get; init; }

    /// <summary>The person the row became, or <c>null</c> when nothing was taken from it.</summary>
    public OrgPerson? Person { get; init; }

    /// <summary>The manager reference as the row itself wrote it.</summary>
    public required string ManagerRef { get; init; }

    /// <summary>Where the person who is this manager is, or 0 when there is none.</summary>
    public required int ManagerRow { get; init; }

    /// <summary>The row this one merged into after they were recognised as one person, or 0.</summary>
    public required int MergedIntoRow { get; init; }

    /// <summary>The photo name the row supplied, followed when the photos are shipped.</summary>
    public required string PhotoSource { get; init; }

    /// <summary>The cells as read (after trimming) - every column by the name the header gave it.</summary>
    public required IReadOnlyList<string> Cells { get; init; }
}
