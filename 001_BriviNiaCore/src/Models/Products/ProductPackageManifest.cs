using System;
using System.Collections.Generic;
using System.Text.Json;
using BriviNia.Core.Models.Enums;

namespace BriviNia.Core.Models.Products;

/// <summary>
/// Describes a catalog entry for a product and its latest package.
/// </summary>
public sealed record ProductManifestEntry(
    string ProductId,
    string DisplayName,
    string Description,
    string Category,
    string LatestVersion,
    string Sha256,
    long PackageBytes,
    string IconRelativePath,
    string CoverImageRelativePath,
    string PackageRelativePath,
    string Channel,
    string? BuildId = null,
    string? WhatsNew = null,
    int? RuntimeMajor = null);

/// <summary>
/// Describes a package manifest served to the launcher.
/// </summary>
public sealed record ProductPackageManifest(
    int SchemaVersion,
    string ProductId,
    string Version,
    string DisplayName,
    string Description,
    ProductType ProductType,
    string HostProcess,
    ComRegistration ComRegistration,
    DesktopAppRegistration DesktopApp,
    WebAppRegistration WebApp,
    IReadOnlyList<ProductTemplateEntry> Templates);

/// <summary>
/// A template a product ships.
/// </summary>
public sealed record ProductTemplateEntry(
    string TemplateId,
    string DisplayName,
    string? Description,
    string? ThumbnailRelativePath);

/// <summary>
/// Registration for products that ship as web apps.
/// </summary>
public sealed record WebAppRegistration(
    string Url);
