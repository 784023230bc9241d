/*
 * Lists the three onboarding steps in declared order: start, installing, complete.
 */
namespace BriviNia.Core.Models.Onboarding;

public enum OnboardingStep
{
    Start,
    Installing,
    Complete,
}
