using System.Diagnostics;

namespace Torsavan.Product.Core.Infrastructure;

/// <summary>
/// Measures one latency at a time: Start marks the moment, Arm lets the next TryConsume report
/// the time since then, once.
/// </summary>
public sealed class OneShotLatencyProbe
{
    private readonly Func<long> _clock;
    private long _startedAt;
    private bool _armed;

    /// <param name="clock">Timestamp source in Stopwatch ticks; null uses <see cref="Stopwatch.GetTimestamp"/>.</param>
    public OneShotLatencyProbe(Func<long>? clock)
    {
        _clock = clock ?? Stopwatch.GetTimestamp;
    }

    /// <summary>Marks the start; a probe that was armed but not consumed is disarmed.</summary>
    public void Start()
    {
        _startedAt = _clock();
        _armed = false;
    }

    public void Arm() => _armed = true;

    /// <summary>Reports the milliseconds since Start when armed, and disarms; false otherwise.</summary>
    public bool TryConsume(out double elapsedMs)
    {
        elapsedMs = 0;
        if (!_armed)
            return false;
        _armed = false;
        elapsedMs = (_clock() - _startedAt) * 1000.0 / Stopwatch.Frequency;
        return true;
    }
}
