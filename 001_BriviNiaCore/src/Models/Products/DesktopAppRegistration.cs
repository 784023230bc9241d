/*
 * Immutable value record holding registration settings for a desktop executable.
 */
namespace BriviNia.Core.Models.Products;

public sealed record DesktopAppRegistration(
    string ExecutableRelativePath,
    string Arguments,
    bool AddToStartMenu);
