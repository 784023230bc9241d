using System.Collections.Generic;
using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>
/// Outcome of list import: the columns, rows and people that were read, and every warning
/// raised on the way in.
/// </summary>
public sealed class PeopleListResult
{
	public required PeopleListColumns Columns { get; init; }
	public required IReadOnlyList<PeopleListRow> Rows { get; init; }
	/// <summary>
	/// People can be fewer than Rows, since merged duplicate rows do not add a person.
	/// </summary>
	public required IReadOnlyList<OrgPerson> People { get; init; }
	public required IReadOnlyList<PeopleListWarning> Warnings { get; init; }

	/// <summary>Set when no chart could be built at all.</summary>
	public PeopleListRefusal Refusal { get; init; }

	/// <summary>
	/// Only a set Refusal marks the import as refused; warnings alone never do.
	/// </summary>
	public bool Refused => Refusal is not null;
}
