using System.Diagnostics.CodeAnalysis;

namespace Flowcharts.Core.Models;

/// <summary>
/// Marks a Flowcharts-generated shape so downstream helpers can find it without
/// re-shape-typing it.
/// </summary>
/// <remarks>
/// Every field after <see cref="ShapeType"/> is optional — caller may persist minimal
/// metadata if later icon/content-mode mutations are not needed. Defaults: label = "",
/// content-mode = None, icon-position = Left, schema-version = 3.
/// </remarks>
public sealed record FlowchartShapeMetadata
{
	/// <summary>Product shape id, e.g. <c>torsavan_17_2</c>.</summary>
	public required string Id { get; init; }

	/// <summary>Shape type recorded at generation time.</summary>
	public required FlowchartShapeType ShapeType { get; init; }

	/// <summary>Visible label, if any (e.g. process label). Default <c>""</c>.</summary>
	public string Label { get; init; } = string.Empty;

	/// <summary>
	/// Controls visible content. Default <see cref="ShapeContentMode.None"/>: text only, no icon
	/// until one is stamped.
	/// </summary>
	public ShapeContentMode ContentMode { get; init; }

	/// <summary>Icon name.</summary>
	public string? IconName { get; init; }

	/// <summary>Inline SVG markup for the icon, if available at generation time.</summary>
	public string? IconSvg { get; init; }

	/// <summary>Where the icon sits relative to the text. Default <see cref="IconPosition.Left"/>.</summary>
	public IconPosition IconPosition { get; init; } = IconPosition.Left;

	/// <summary>Multiplier over auto-derived icon height.</summary>
	public float? IconScale { get; init; }

	/// <summary>Absolute icon height in points.</summary>
	public float? IconSizePt { get; init; }

	/// <summary>Uniform <c>#RRGGBB</c> tint applied to the icon SVG. Null → raw SVG.</summary>
	public string? IconTintHex { get; init; }

	/// <summary>Schema version for forward-compat. Default = 3. Do not change.</summary>
	public int SchemaVersion { get; init; } = FlowchartContracts.CurrentSchemaVersion;
}
