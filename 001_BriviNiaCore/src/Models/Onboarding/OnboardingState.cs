namespace BriviNia.Core.Models.Onboarding;

/// <summary>
/// Snapshot of onboarding progress.
/// </summary>
/// <param name="CurrentStep">The step the user is currently on.</param>
/// <param name="ConsentGiven">true after the user has given consent.</param>
/// <param name="ConsentVersion">The consent version the user accepted, or null.</param>
/// <param name="ConsentGivenUtc">UTC timestamp of consent acceptance, or null.</param>
/// <param name="CompletedUtc">UTC timestamp of onboarding completion, or null.</param>
public sealed record OnboardingState(
    OnboardingStep CurrentStep,
    bool ConsentGiven,
    string? ConsentVersion,
    DateTimeOffset? ConsentGivenUtc,
    DateTimeOffset? CompletedUtc);
