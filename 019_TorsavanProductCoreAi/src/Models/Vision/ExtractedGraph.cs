/*
 * Immutable records for an extracted graph tagged with a schema version: nodes with bounding boxes
 * and confidence scores, edges with endpoint ids and confidence, and warnings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Torsavan.Product.Core.Ai.Models.Vision;

public sealed record ExtractedGraph(
    int SchemaVersion,
    IReadOnlyList<ExtractedNode> Nodes,
    IReadOnlyList<ExtractedEdge> Edges,
    IReadOnlyList<ExtractedWarning> Warnings);

public sealed record ExtractedNode(string Id, string? Label, string? ShapeHint, ExtractedBoundingBox Bbox, double Confidence);

public sealed record ExtractedBoundingBox(double X, double Y, double W, double H);

public sealed record ExtractedEdge(
    string Id,
    [property: JsonPropertyName("from")] string FromId,
    [property: JsonPropertyName("to")] string ToId,
    string? Arrow,
    string? StyleHint,
    double Confidence,
    string? Label = null);
