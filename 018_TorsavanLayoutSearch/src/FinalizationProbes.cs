using System;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>Probe hooks for the finalization: each, when set, observes or replaces one intermediate
/// value.</summary>
internal sealed class FinalizationProbes
{
    /// <summary>
    /// Called with no arguments before the recount, so it can only observe the moment.
    /// </summary>
    public Action? BeforeRecount { get; init; }

    /// <summary>
    /// Receives the computed recount and must return the one to use, which may be the same value.
    /// </summary>
    public Func<UsableAreaRecount, UsableAreaRecount>? Recount { get; init; }

    public Func<int, SealedCandidate, SealedCandidate>? Candidate { get; init; }

    /// <summary>
    /// Keyed by an int; a null result is a valid answer distinct from an unset hook.
    /// </summary>
    public Func<int, long?>? ReserveCap { get; init; }

    public Action<int, HeldCandidate>? Held { get; init; }
}
