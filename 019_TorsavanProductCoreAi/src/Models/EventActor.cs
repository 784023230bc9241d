namespace Torsavan.Product.Core.Ai.Models;

/// <summary>Who made a change: the actor type (<c>"ai"</c>, <c>"user"</c>...), its id and
/// name when known, the transaction it belongs to, the model's confidence, the surface it came
/// through and, for history steps, the operation (<c>undo</c> / <c>redo</c>).</summary>
public sealed record EventActor(
    string Type,
    string? Id = null,
    string? Name = null,
    string? TransactionId = null,
    double? Confidence = null,
    string? Surface = null,
    string? Operation = null);
