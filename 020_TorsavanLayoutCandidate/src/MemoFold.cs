using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

/// <summary>What one fold's visit of the free sweep left, kept per request and key so a later
/// sweep replays it instead of routing again: the measured grid's and the last grid's inputs,
/// the state the visit ended on (bans, claims, join order, sides), the failure it reported, the
/// no-fit text and failed index when the visit changed them (the two flags), and the work the
/// chain cost.</summary>
internal sealed record MemoFold(
    FreeBuild.MemoAttempt Grid,
    FreeBuild.MemoAttempt Last,
    HashSet<(int, int, Side)> Banned,
    bool ClaimsOff,
    List<int>[] JoinOrder,
    int Failed,
    bool NoFitSet,
    string NoFit,
    bool FailedSet,
    int LastFailed,
    FreeBuild.MemoSides Sides,
    long ChainWork);
