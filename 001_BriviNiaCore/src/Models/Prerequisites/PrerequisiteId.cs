/*
 * Identifies the prerequisite passed to IPrerequisiteService.InstallAsync: the .NET desktop
 * runtime or the Office version.
 */
namespace BriviNia.Core.Models.Prerequisites;

public enum PrerequisiteId
{
    DotNetDesktop,
    OfficeVersion,
}
