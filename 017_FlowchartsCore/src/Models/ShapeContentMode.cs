namespace Flowcharts.Core.Models;

/// <summary>What kinds of content a shape presents.</summary>
public enum ShapeContentMode
{
    /// <summary>Text only (classic / markdown-assigned shapes).</summary>
    Text,

    /// <summary>Icon only.</summary>
    Icon,

    /// <summary>Both.</summary>
    IconText,

    /// <summary>The name icon layout and metadata use for <see cref="Text"/>: no icon.</summary>
    None = Text,
}
