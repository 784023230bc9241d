/*
 * Immutable record pairing a product's current and new version with a changelog summary.
 */
using System;

namespace BriviNia.Core.Models;

public record UpdateInfo(
    string ProductId,
    string ProductName,
    Version CurrentVersion,
    Version NewVersion,
    string? IconPath,
    string ChangelogSummary
);
