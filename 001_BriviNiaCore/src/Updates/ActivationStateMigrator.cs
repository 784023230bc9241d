using BriviNia.Core.Models.Updates;

namespace BriviNia.Core.Updates;

/// <summary>
/// Forward-only schema migrator for <see cref="ActivationStateDocument"/>.
/// A document with no <c>SchemaVersion</c> is treated as v1; v1 → v2 only
/// bumps the version. Documents newer than the current version pass through.
/// </summary>
public static class ActivationStateMigrator
{
    public const int CurrentSchemaVersion = 2;
    public const int MinimumSupportedSchemaVersion = 1;

    public static ActivationStateDocument UpgradeToCurrent(ActivationStateDocument source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A missing version is read as 1, so documents saved before versioning still run through
        // V1ToV2.
        var current = source.SchemaVersion ?? MinimumSupportedSchemaVersion;
        if (current > CurrentSchemaVersion)
        {
            // Newer than the running code knows about. Pass through; the caller can detect via SchemaVersion.
            return source;
        }

        // Each step builds a new document, so the caller's source is left unchanged.
        var doc = source;
        // A version 0 or below is also upgraded here rather than rejected.
        if (current < 2)
        {
            doc = V1ToV2(doc);
        }
        return doc;
    }

    /// <summary>
    /// Extras is carried over as the same reference, not copied.
    /// </summary>
    public static ActivationStateDocument V1ToV2(ActivationStateDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        return new ActivationStateDocument
        {
            SchemaVersion = 2,
            ProductActive = doc.ProductActive,
            CapturedAtUtc = doc.CapturedAtUtc,
            Extras = doc.Extras,
        };
    }
}
