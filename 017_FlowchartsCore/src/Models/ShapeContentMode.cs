namespace Flowcharts.Core.Models;

/// <summary>What kinds of content a shape presents.</summary>
public enum ShapeContentMode
{
    /// <summary>No content mode stamped yet: neither icon nor text is set up.</summary>
    None,

    /// <summary>Text only (classic / markdown-assigned shapes).</summary>
    Text,

    /// <summary>Icon only.</summary>
    Icon,

    /// <summary>Both.</summary>
    IconText,
}
