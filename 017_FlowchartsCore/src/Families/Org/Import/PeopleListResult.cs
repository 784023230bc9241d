using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>Something the list rule could not hold, reported so the editor can name the row.</summary>
public sealed record PeopleListWarning(PeopleListWarningKind Kind, string Message, int RowNumber);
