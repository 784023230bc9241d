namespace Flowcharts.Core.Services;

/// <summary>
/// In-memory Lucide SVG assets: the CLI selects an icon by name and recolours an icon shape's blip,
/// with no file I/O on the SVG path.
/// </summary>
public static class LucideSvg
{
	/// <summary>The stroke token every vendored Lucide asset spells in place of a concrete stroke colour.</summary>
	public const string ColorToken = "currentColor";

	/// <summary>
	/// Recolours a Lucide SVG by substituting the <see cref="ColorToken"/> stroke with
	/// <paramref name="hexColor"/>. Returns an empty string for a null or empty SVG.
	/// </summary>
	public static string WithColor(string svg, string hexColor) =>
		string.IsNullOrEmpty(svg) ? string.Empty : svg.Replace(ColorToken, hexColor);
}
