namespace Flowcharts.Core.Models;

/// <summary>
/// Outcome of creating a shape; the name of the created shape on success, the error otherwise.
/// </summary>
public sealed record ShapeCreateResult
{
    public required bool Success { get; init; }
    public string? Id { get; init; }
    public string? Error { get; init; }
}
