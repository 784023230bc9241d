using System.Collections.Generic;
using System.Linq;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>
/// The things the list import says about itself, kept in one place so the wording cannot
/// drift apart.
/// </summary>
public static class PeopleListTexts
{
	public static readonly string NoHeader = "No header row found; reading the columns as name, title, manager.";

	public static string NoName(int row) => $"Row {row} has no name, so it was skipped.";

	public static string MissingManager(string name, string manager) =>
		$"{name}'s manager \"{manager}\" is not in the list; {name} is shown at the top.";

	public static string DuplicateName(string name) =>
		$"Two people are called {name}; add an ID or email column to tell them apart.";

	public static string SelfManager(string name) =>
		$"{name} is listed as their own manager; {name} is shown at the top.";

	public static string TwoManagers(string name, string first, string second, bool shownAtTop = false) =>
		shownAtTop
			? $"{name} is listed under {first} and under {second}; neither is in the list, so {name} is shown at the top."
			: $"{name} is listed under {first} and under {second}; {name} is shown under {first}.";

	public static string DuplicateRow(string name, int firstRow) =>
		$"{name} is listed twice; the row {firstRow} entry is kept.";

	public static string AmbiguousManager(string name, string manager) =>
		$"{name}'s manager \"{manager}\" matches more than one person in the list; " +
		$"{name} is shown at the top. {TellManagersApart}";

	/// <summary>
	/// Defined after AmbiguousManager yet read by it at call time, so the static order does no harm
	/// here.
	/// </summary>
	public static readonly string TellManagersApart =
		"Tell them apart with employee IDs (an ID column and a Manager ID column) or with " +
		"emails (an Email column, and the manager's email in the Manager column).";

	// A circular reporting line cannot be drawn at all, so the import refuses and says who is
	// in it: each name then its manager, the last one reporting to the first to show it closes.
	public static string Loop(IReadOnlyList<string> names)
	{
		// An empty list yields no lines and would hit lines[-1] below, so callers must pass at
		// least one name.
		var lines = new List<string>();
		for (var i = 0; i < names.Count; i++)
		{
			// Modulo wraps the last name back to the first, e.g. for A, B, C it gives "C reports
			// to A".
			lines.Add($"{names[i]} reports to {names[(i + 1) % names.Count]}");
		}
		// One line stands alone; more get commas and a final "and", e.g. "A reports to B and B
		// reports to A".
		var joined = lines.Count == 1
			? lines[0]
			: $"{string.Join(", ", lines.Take(lines.Count - 1))} and {lines[lines.Count - 1]}";

		return $"{joined}, so the list can't be drawn as a chart.";
	}
}
