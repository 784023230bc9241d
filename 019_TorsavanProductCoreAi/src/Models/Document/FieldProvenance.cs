/*
 * Records which actor set a value and why; the constants name three actors, but Actor takes any
 * string.
 */
namespace Torsavan.Product.Core.Ai.Models.Document;

public sealed record FieldProvenance(string Actor, string Intent)
{
    public const string ActorUser = "user";
    public const string ActorAi = "ai";
    public const string ActorEngine = "engine";
}
