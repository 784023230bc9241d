/*
 * Immutable value pairing an install phase with a completion percentage and message.
 */
namespace BriviNia.Core.Models.Prerequisites;

public sealed record InstallProgress(InstallPhase Phase, int PercentComplete, string Message);
