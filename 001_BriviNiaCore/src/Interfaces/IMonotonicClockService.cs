/*
 * Keeps a last known good trusted timestamp and checks whether the system clock has moved back by
 * more than a given tolerance.
 */
namespace BriviNia.Core.Interfaces;

public interface IMonotonicClockService
{
    Task<DateTimeOffset?> GetLastKnownGoodAsync(CancellationToken ct = default);

    Task RecordTrustedTimestampAsync(DateTimeOffset trustedUtc, CancellationToken ct = default);

    Task<bool> IsClockRolledBackAsync(TimeSpan tolerance, CancellationToken ct = default);
}
