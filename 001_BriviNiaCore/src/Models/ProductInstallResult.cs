/*
 * Lists the results of an install request: in progress, missing prerequisites, not found, or
 * failed.
 */
namespace BriviNia.Core.Models;

public enum ProductInstallResult
{
    Installing,
    PrerequisitesMissing,
    NotFound,
    Failed
}
