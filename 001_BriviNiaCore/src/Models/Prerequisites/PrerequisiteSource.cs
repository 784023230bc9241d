/*
 * Records where a prerequisite was found: nowhere, system-wide, or per user.
 */
namespace BriviNia.Core.Models.Prerequisites;

public enum PrerequisiteSource
{
    None,
    SystemWide,
    PerUser,
}
