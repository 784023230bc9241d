namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>Wrapped card text.</summary>
public sealed record OrgCardText(string Id, IReadOnlyList<string> NameLines, IReadOnlyList<string> TitleLines,
                                 IReadOnlyList<string> FieldLines);
