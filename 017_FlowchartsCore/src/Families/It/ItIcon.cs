using System.Collections.Generic;

namespace Flowcharts.Core.Families.It;

/// <summary>
/// One spec-sheet glyph for the picker: the exact label the sheet prints with it, its
/// Lucide name, and the words it carries so it is findable by any of them.
/// </summary>
public sealed record ItIcon(
	string                Label,
	string                LucideName,
	IReadOnlyList<string> Words,
	// Every label the sheet uses this glyph under, so a search finds it by any of them.
	IReadOnlyList<string> SearchWords);
