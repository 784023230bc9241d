using System;
using System.Collections.Generic;
using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>
/// One usable person row.
/// </summary>
public sealed record PeopleListRow
{
	public required int RowNumber { get; init; }
	public OrgPerson Person { get; init; }
	/// <summary>
	/// Empty string when the row names no manager; the raw text as read, kept for warnings.
	/// </summary>
	public string ManagerRef { get; init; } = "";
	// >0 when ManagerRef resolved exactly to one other row.
	public int ManagerRow { get; init; }

	// >0 when this row is a duplicate identity merged into that row.
	public int MergedIntoRow { get; init; }

	/// <summary>
	/// Empty string when the row gives no photo.
	/// </summary>
	public string PhotoSource { get; init; } = "";

	/// <summary>
	/// Raw cell texts of the row in column order; empty by default.
	/// </summary>
	public IReadOnlyList<string> Cells { get; init; } = Array.Empty<string>();
}
