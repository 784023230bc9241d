using System.Collections.Generic;

namespace Flowcharts.Core.Bridge;

/// <summary>
/// Request shape for <c>drawer.extract_from_image</c>. The caller forwards the image bytes
/// here as base64 + media type.
/// </summary>
/// <remarks>
/// Why base64 instead of a raw <c>byte[]</c>: JSON has no native binary type, so the
/// bytes travel pre-encoded.
/// </remarks>
public sealed record AiExtractFromImageRequest
{
    public required string MediaType { get; init; }
    public required string ImageBase64 { get; init; }
}

/// <summary>node extracted by the AI from the image.</summary>
public sealed record AiExtractedNode
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string ShapeHint { get; init; } // "rectangle" | "diamond" | "ellipse"
    public required AiExtractedBbox Bbox { get; init; }
    public required double Confidence { get; init; }
    /// <summary>
    /// Null means the node sits in no lane; when set, it is expected to match the Id of an entry in
    /// Lanes.
    /// </summary>
    public string? LaneId { get; init; }
}

/// <summary>axis-aligned bounding box.</summary>
public sealed record AiExtractedBbox
{
    public required double X { get; init; }
    public required double Y { get; init; }
    public required double W { get; init; }
    public required double H { get; init; }
}

/// <summary>edge extracted by the AI.</summary>
public sealed record AiExtractedEdge
{
    public required string Id { get; init; }
    /// <summary>
    /// From and To hold node Ids, not labels, so an edge is tied to boxes by Id and a renamed label
    /// does not break it.
    /// </summary>
    public required string From { get; init; }
    public required string To { get; init; }
    public required string Arrow { get; init; } // "default" | "none"
    public required string StyleHint { get; init; } // "orthogonal" | "direct" | "arc"
    public required double Confidence { get; init; }
    public string? Label { get; init; }
}

/// <summary>
/// swimlane detected by AI vision.
/// </summary>
public sealed record AiExtractedLane
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Orient { get; init; } // "LEFT" | "RIGHT" | "TOP" | "BOTTOM"
    public required AiExtractedBbox Bbox { get; init; }
}

/// <summary>
/// warning emitted during extraction.
/// </summary>
public sealed record AiExtractedWarning
{
    public required string Kind { get; init; } // "isolated-node" | "wild-card" | "low-confidence" | custom
    /// <summary>
    /// NodeId and EdgeId are both optional, so a warning can point at a node, an edge, or the graph
    /// as a whole.
    /// </summary>
    public string? NodeId { get; init; }
    public string? EdgeId { get; init; }
    public string? Note { get; init; }
}

/// <summary>
/// graph extracted by the AI from the image.
/// </summary>
public sealed record AiExtractedGraph
{
    /// <summary>
    /// SchemaVersion is required, so a payload without it fails to build rather than defaulting to
    /// zero.
    /// </summary>
    public required int SchemaVersion { get; init; }
    public required IReadOnlyList<AiExtractedNode> Nodes { get; init; }
    public required IReadOnlyList<AiExtractedEdge> Edges { get; init; }
    public required IReadOnlyList<AiExtractedWarning> Warnings { get; init; }
    // Optional with default empty list.
    public IReadOnlyList<AiExtractedLane> Lanes { get; init; } = [];
}
