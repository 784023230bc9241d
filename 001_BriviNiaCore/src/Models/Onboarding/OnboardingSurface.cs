/*
 * Lists the onboarding screens that IOnboardingService.RecordShownAsync can record as shown.
 */
namespace BriviNia.Core.Models.Onboarding;

public enum OnboardingSurface
{
    Start,
    OfficeRequired,
    Installing,
}
