/*
 * Immutable record of one prerequisite: its presence, detected version if any, and source.
 */
namespace BriviNia.Core.Models.Prerequisites;

public sealed record PrerequisiteStatus(
    PrerequisiteId Id,
    bool Present,
    string? DetectedVersion,
    PrerequisiteSource Source);
