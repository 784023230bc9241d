
namespace Flowcharts.Core.Families.Org.Import;

/// <summary>
/// One meaningful row on the list-import side: a row whose move label is recognised on the
/// named person. The people a list carries but leaves unmarked are not changes.
/// </summary>
/// <param name="Kind">The label on the row.</param>
/// <param name="PersonId">The person's id.</param>
/// <param name="Name">The person's name.</param>
/// <param name="Line">The raw text of the row.</param>
public sealed record ListChange(ListChangeKind Kind, string PersonId, string Name, string Line);

/// <summary>
/// A problem the list side cannot resolve on its own, so it is not included in what the list says
/// to apply.
/// </summary>
/// <param name="RowNumber">Row number within the list, so the reader can find it.</param>
/// <param name="Message">What is wrong with the row.</param>
/// <param name="StopsApply">
/// <see langword="true"/> when nothing applies at all; <see langword="false"/> when only this row
/// is affected.
/// </param>
public sealed record ListMatchProblem(int RowNumber, string Message, bool StopsApply);
