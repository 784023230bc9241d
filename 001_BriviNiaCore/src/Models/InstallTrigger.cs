/*
 * Records what started an install: a manual request or onboarding.
 */
namespace BriviNia.Core.Models;

public enum InstallTrigger
{
    Manual,

    Onboarding,
}
