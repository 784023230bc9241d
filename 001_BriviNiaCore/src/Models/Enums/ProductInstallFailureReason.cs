/*
 * Lists why a product install can fail: fetching, verification, extraction, registration, disk
 * space, runtime majors, launcher age or cancellation. Unknown comes last and covers anything that
 * fits none of these.
 */
using System.Text.Json.Serialization;

namespace BriviNia.Core.Models.Enums;

public enum ProductInstallFailureReason
{
    ProductNotFoundInCatalog,
    PackageSourceUnavailable,
    Sha256Mismatch,
    PackageExtractFailed,
    ManifestMalformed,
    HostProcessLocked,
    ComRegistrationFailed,
    SuiteInstallFailed,
    InsufficientDiskSpace,
    CancelledByUser,
    PrerequisitesMissing,
    JunctionSwapFailed,
    LauncherTooOldForPackage,
    RuntimeMajorMissing,
    RuntimeMajorSetFailed,
    PackageRuntimeTooOld,
    Unknown
}
