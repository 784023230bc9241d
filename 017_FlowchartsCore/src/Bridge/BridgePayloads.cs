using System.Collections.Generic;

namespace Flowcharts.Core.Bridge;

/// <summary>The payload of a bridge message direction that carries nothing.</summary>
public sealed record EmptyPayload;

/// <summary>One shape's new position.</summary>
public sealed record ShapeMove
{
    /// <summary>
    /// Identifies the shape to move. It is required, so a move cannot be built without saying which
    /// shape it applies to.
    /// </summary>
    public required string Id { get; init; }

    public required float X { get; init; }

    public required float Y { get; init; }
}

/// <summary>Request for <c>syncMoveShapes</c>: the shapes to move and where to.</summary>
public sealed record SyncMoveShapesRequest
{
    /// <summary>
    /// Several shapes can move in one message. Moved in the result reports how many of them took
    /// effect.
    /// </summary>
    public required IReadOnlyList<ShapeMove> Moves { get; init; }
}

/// <summary>Response for <c>syncMoveShapes</c>.</summary>
public sealed record SyncMoveShapesResult
{
    public required bool Success { get; init; }

    /// <summary>
    /// A count of shapes actually moved, which can be lower than Moves.Count when Success is false.
    /// </summary>
    public required int Moved { get; init; }
}
