/*
 * Immutable record describing one product and its install state, including installed and latest
 * versions.
 */
using BriviNia.Core.Models.Enums;
using System;
using System.Collections.Generic;

namespace BriviNia.Core.Models;

/// <summary>
/// Either version may be null, and the install path, launch command and images are optional.
/// </summary>
public record Product(
    string Id,
    string Name,
    string Description,
    Version? InstalledVersion,
    Version? LatestVersion,
    ProductType Type,
    InstallState State,
    string? InstallPath,
    string? LaunchCommand,
    string? IconPath,
    string? CoverImagePath,
    IReadOnlyList<string> PlatformBadges
);
