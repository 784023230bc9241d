/*
 * Computes jittered reconnect delays for a relay and defines a report record for remote tool
 * calls. RelayBackoff keeps one retry step, which doubles up to a ceiling and resets after a
 * stable session or an own drop.
 */
using System;

namespace Torsavan.Product.Core.Ai.Relay;

public sealed record RemoteToolCallReport(
    string ToolName,
    string Outcome,
    string RefusalReason,
    long BusyWaitMs,
    long DurationMs,
    bool IsError);

internal sealed class RelayBackoff
{
    internal static readonly TimeSpan RetryFirst = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan RetryCeiling = TimeSpan.FromSeconds(60);
    private const double RetryJitterFraction = 0.2;

    internal static readonly TimeSpan StableSessionAge = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan StableFloor = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan StableSpread = TimeSpan.FromSeconds(55);

    internal static readonly TimeSpan LongFloor = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan LongSpread = TimeSpan.FromMinutes(1);

    private const double MaxJitter = 0.999999;

    private readonly Func<double> _jitter;
    private TimeSpan _nextRetry = RetryFirst;

    public RelayBackoff(Func<double> jitter) => _jitter = jitter ?? throw new ArgumentNullException(nameof(jitter));

    public TimeSpan NextRetry(TimeSpan? sessionLifetime)
    {
        // A session that lived at least 60 s counts as stable: reset the step and wait between 5
        // and 60 s.
        if (sessionLifetime is { } lifetime && lifetime >= StableSessionAge)
        {
            _nextRetry = RetryFirst;
            return StableFloor + (StableSpread * Jitter());
        }

        // Returns the current step, then doubles it for the next call: 5, 10, 20, 40, 60, 60 s,
        // each scaled by a factor from 0.8 to just under 1.2.
        var delay = _nextRetry;
        var doubled = delay * 2;
        _nextRetry = doubled < RetryCeiling ? doubled : RetryCeiling;
        var factor = 1 - RetryJitterFraction + (2 * RetryJitterFraction * Jitter());
        return delay * factor;
    }

    public TimeSpan AfterOwnDrop()
    {
        _nextRetry = RetryFirst;
        return TimeSpan.Zero;
    }

    public TimeSpan NextLong() => LongFloor + (LongSpread * Jitter());

    /// <summary>
    /// NaN or negative draws become 0, and draws of 1 or more become just under 1, so a delay never
    /// reaches its full spread.
    /// </summary>
    private double Jitter()
    {
        var draw = _jitter();
        if (double.IsNaN(draw) || draw < 0) return 0;
        return draw >= 1 ? MaxJitter : draw;
    }
}
