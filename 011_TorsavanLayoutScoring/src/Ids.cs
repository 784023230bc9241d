/*
 * Turns raw id text into the model's typed ids by calling each type's Create and taking the value
 * when the outcome holds one. The four methods share one shape: on a rejected id they set the
 * refusal to InvalidId, with a message naming the text and the model's own rejection. They then
 * return what refusal.Set returns, so the caller's && chain stops there.
 */
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using IdOutcome = Torsavan.Layout.Model.ModelOutcome<Torsavan.Layout.Model.Identity.NodeId>;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// An identifier as m1 spells it, and no other way: the model's own grammar accepts it or the
/// read is refused as an invalid id.
/// </summary>
internal static class Ids
{
    /// <summary>
    /// Only this method spells the outcome type through the IdOutcome alias; the other three name
    /// ModelOutcome directly.
    /// </summary>
    public static bool Node(string text, Refusal refusal, out NodeId id)
    {
        IdOutcome outcome = NodeId.Create(text);
        if (outcome.TryGetValue(out id))
        {
            return true;
        }

        return refusal.Set(ScoreRejection.InvalidId, $"node id '{text}' is refused by m1 ({outcome.Rejection})");
    }

    public static bool Edge(string text, Refusal refusal, out EdgeId id)
    {
        ModelOutcome<EdgeId> outcome = EdgeId.Create(text);
        if (outcome.TryGetValue(out id))
        {
            return true;
        }

        return refusal.Set(ScoreRejection.InvalidId, $"edge id '{text}' is refused by m1 ({outcome.Rejection})");
    }

    public static bool Lane(string text, Refusal refusal, out LaneId id)
    {
        ModelOutcome<LaneId> outcome = LaneId.Create(text);
        if (outcome.TryGetValue(out id))
        {
            return true;
        }

        return refusal.Set(ScoreRejection.InvalidId, $"lane id '{text}' is refused by m1 ({outcome.Rejection})");
    }

    public static bool Obstacle(string text, Refusal refusal, out ObstacleId id)
    {
        ModelOutcome<ObstacleId> outcome = ObstacleId.Create(text);
        if (outcome.TryGetValue(out id))
        {
            return true;
        }

        return refusal.Set(ScoreRejection.InvalidId, $"obstacle id '{text}' is refused by m1 ({outcome.Rejection})");
    }
}
