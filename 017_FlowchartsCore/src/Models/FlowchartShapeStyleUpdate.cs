namespace Flowcharts.Core.Models;

/// <summary>
/// Fields for style patch on an existing Flowcharts shape. Each null → unchanged.
/// </summary>
/// <remarks>
/// Color values are BGR-packed Int32 (<c>(B &lt;&lt; 16) | (G &lt;&lt; 8) | R</c>).
/// </remarks>
public sealed record FlowchartShapeStyleUpdate
{
	/// <summary>
	/// Explicit constructor with all-optional named parameters, so a patch can set only the fields
	/// it touches; omitted colours, sizes and flags stay null and leave the shape unchanged.
	/// </summary>
	public FlowchartShapeStyleUpdate(
		int? FillColorBgr = null,
		int? LineColorBgr = null,
		int? FontColorBgr = null,
		float? LineWeightPt = null,
		string? FontName = null,
		float? FontSizePt = null,
		float? FillTransparency = null,
		float? LineTransparency = null,
		bool? Bold = null,
		bool? Italic = null,
		bool? Underline = null,
		int? HighlightColorBgr = null,
		int? ParagraphAlignment = null,
		FontSizeWriter FontSizeWriter = FontSizeWriter.Product)
	{
		// Assigns each argument straight through with no range or format checks, so any clamping
		// or validation happens where the patch is applied.
		this.FillColorBgr = FillColorBgr;
		this.LineColorBgr = LineColorBgr;
		this.FontColorBgr = FontColorBgr;
		this.LineWeightPt = LineWeightPt;
		this.FontName = FontName;
		this.FontSizePt = FontSizePt;
		this.FillTransparency = FillTransparency;
		this.LineTransparency = LineTransparency;
		this.Bold = Bold;
		this.Italic = Italic;
		this.Underline = Underline;
		this.HighlightColorBgr = HighlightColorBgr;
		this.ParagraphAlignment = ParagraphAlignment;
		this.FontSizeWriter = FontSizeWriter;
	}

	/// <summary>BGR-packed Int32 (<c>(B &lt;&lt; 16) | (G &lt;&lt; 8) | R</c>).</summary>
    public int? FillColorBgr { get; init; }

	/// <summary>BGR-packed Int32 (<c>(B &lt;&lt; 16) | (G &lt;&lt; 8) | R</c>).</summary>
    public int? LineColorBgr { get; init; }

	/// <summary>BGR-packed Int32 (<c>(B &lt;&lt; 16) | (G &lt;&lt; 8) | R</c>).</summary>
    public int? FontColorBgr { get; init; }

    /// <summary>
    /// Line weight in points; null keeps the current weight.
    /// </summary>
    public float? LineWeightPt { get; init; }
    /// <summary>
    /// Font face name; null keeps the current font, unlike an empty string, which is passed through
    /// as given.
    /// </summary>
    public string? FontName { get; init; }

    /// <summary>Font size in pt.</summary>
    public float? FontSizePt { get; init; }

    /// <summary>
    /// Transparency for fill and line; null on either leaves that part as it is, independent of the
    /// other.
    /// </summary>
    public float? FillTransparency { get; init; }
    public float? LineTransparency { get; init; }

    /// <summary>
    /// Tri-state flags: true sets, false clears, null leaves the current text formatting alone.
    /// </summary>
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public bool? Underline { get; init; }

	/// <summary>BGR-packed Int32 (<c>(B &lt;&lt; 16) | (G &lt;&lt; 8) | R</c>).</summary>
    public int? HighlightColorBgr { get; init; }

    /// <summary>0=Left, 1=Center, 2=Right, 3=Justify, 4=Distribute.</summary>
    public int? ParagraphAlignment { get; init; }

    /// <summary>Writer for <see cref="FontSizePt"/>. Default <see cref="FontSizeWriter.Product"/>.</summary>
    public FontSizeWriter FontSizeWriter { get; init; } = FontSizeWriter.Product;

	/// <summary>
	/// Mirrors the constructor's parameter order, so positional deconstruction lines up with
	/// construction; keep both lists in step when adding a field.
	/// </summary>
	public void Deconstruct(
		out int? FillColorBgr,
		out int? LineColorBgr,
		out int? FontColorBgr,
		out float? LineWeightPt,
		out string? FontName,
		out float? FontSizePt,
		out float? FillTransparency,
		out float? LineTransparency,
		out bool? Bold,
		out bool? Italic,
		out bool? Underline,
		out int? HighlightColorBgr,
		out int? ParagraphAlignment,
		out FontSizeWriter FontSizeWriter)
	{
		// Copies every property out, including FontSizeWriter, which is never null and defaults to
		// Product.
		FillColorBgr = this.FillColorBgr;
		LineColorBgr = this.LineColorBgr;
		FontColorBgr = this.FontColorBgr;
		LineWeightPt = this.LineWeightPt;
		FontName = this.FontName;
		FontSizePt = this.FontSizePt;
		FillTransparency = this.FillTransparency;
		LineTransparency = this.LineTransparency;
		Bold = this.Bold;
		Italic = this.Italic;
		Underline = this.Underline;
		HighlightColorBgr = this.HighlightColorBgr;
		ParagraphAlignment = this.ParagraphAlignment;
		FontSizeWriter = this.FontSizeWriter;
	}
}
