using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Sha256 = System.Security.Cryptography.SHA256;

namespace Torsavan.Layout.Evaluation;

// PRD §40.3, §§40.9–40.14. Exported library version evidence for the single
// opaque router adapter. The source tree and validator hashes are released
// source/test facts.
public static class RouterAdapterIdentity
{
    /// <summary>
    /// Fixed adapter identity values are compared as exact strings, so any edit to one separates
    /// new output from records made under the old value.
    /// </summary>
    public const string Adapter = "router-adapter/1";

    public const string LibraryFolder = "src/Torsavan.Layout.Routing";

    /// <summary>
    /// The file count and the hash describe the library folder together; change one without the
    /// other and the two no longer agree.
    /// </summary>
    public const int LibraryFiles = 75;
    public const string Library = "f718e7274c463f5442c46d99e0fae3796e3c18bdeade8cfd7c64b4808a56925e";

    // Deterministic driver configurations, exhausted as a declared enumeration (PRD §40.2).
    public const string SearchSpace =
        "torsavan-router-search/3;domain=sp1" +
        ";segments=ascending-uncapped" +
        ";pairs=supplied-distinct" +
        ";tracks=near-midpoint-lower-first" +
        ";events=ev5;midpoints=1;labels=lb5" +
        ";order=or3;backtrack=chronological";

    // PRD §40.19 alternative ordering (PRD §27.4).
    public const string AlternativeOrder = "router-alternative-order/1";

    // PRD §40.20 evidence quota: at most EvidenceQuotaSolutions evidence-bearing callee validations per
    // problem.
    public const string EvidenceQuota = "evidence-quota/1";
    /// <summary>
    /// Per problem, no more than 8 callee validations that carry evidence are allowed.
    /// </summary>
    public const int EvidenceQuotaSolutions = 8;

    public const string RetentionBound = "retention-bound/1";
}

internal enum RouterIdentityRefusal
{
    None,
    NotFinite,
    UndefinedValue,
    MissingValue,
    StaleFixedIdentity,
    NotCanonical,
    Stopped,
    NotReproducible,
}
