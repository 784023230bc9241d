/*
 * Tracks first-run onboarding: it reads onboarding state, records consent with a version and an
 * auth method, logs shown surfaces and skips, and marks onboarding complete.
 */
using BriviNia.Core.Models.Onboarding;

namespace BriviNia.Core.Interfaces;

public interface IOnboardingService
{
    Task<OnboardingState> GetStateAsync(CancellationToken ct = default);

    Task<bool> RecordConsentAsync(
        string version,
        string authMethod,
        CancellationToken ct = default);

    Task MarkCompleteAsync(CancellationToken ct = default);

    Task RecordShownAsync(OnboardingSurface surface, CancellationToken ct = default);

    Task RecordSkippedAsync(string reason, CancellationToken ct = default);

    /// <summary>
    /// The only synchronous member, so callers can check completion without awaiting.
    /// </summary>
    bool IsOnboardingComplete();
}
