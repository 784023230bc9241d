namespace Torsavan.Layout.Scoring;

/// <summary>
/// One run's single rejection channel: the first reason wins and every later one is discarded, so a run
/// names the input's first fault instead of an arbitrary last.
/// </summary>
internal sealed class Refusal
{
    public ScoreRejection Reason { get; private set; }

    public string? Detail { get; private set; }

    /// <summary>
    /// Nothing is refused while Reason equals NoOutcome, so that value must never be passed to
    /// Set as a real reason.
    /// </summary>
    public bool Any => Reason != ScoreRejection.NoOutcome;

    /// <summary>Record the reason unless one is already recorded, and answer 'nothing was scored',
    /// which is always false, so every read path can end with <c>return refusal.Set(...)</c>.</summary>
    public bool Set(ScoreRejection reason, string detail)
    {
        // A later Set leaves both Reason and Detail as they were, so the kept detail always
        // matches the kept reason.
        if (!Any) { Reason = reason; Detail = detail; }
        return false;
    }
}
