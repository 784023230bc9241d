/*
 * Immutable report bundling prerequisite statuses, an all-satisfied flag and the check time.
 */
namespace BriviNia.Core.Models.Prerequisites;

public sealed record PrerequisiteReport(
    IReadOnlyList<PrerequisiteStatus> Statuses,
    bool AllSatisfied,
    DateTime CheckedAtUtc);
