using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

/// <summary>Corrections durability policy: append-only, no deletion (criteria
/// NFR-5.1--NFR-5.3) -- the same correction also proves a full SHA-256
/// Recorded value is retirable by exact key while its replacement remains.</summary>
public sealed record Correction(string Key, string Replaces, string By, string Reason, string Detail,
    string Version);
