using System;
using System.Globalization;
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

/// <summary>
/// A complete, per-engine, identified proof value. Exists only through
/// construction locally. A partial result is never reachable from here.
/// The drawing is the engine's own frozen member, referenced, not copied
/// (L9).
/// </summary>
public sealed class ValidatedDrawing
{
    /// <summary>
    /// This profile is the same for every convention; only the convention id below changes.
    /// </summary>
    public const string ProfileId = "a-domain-v1";
    public const string ConventionId = "drawing-convention-v4.5-r4";
    public const string ConventionR7Id = "drawing-convention-v4.5-r7";
    public const string ConventionR8Id = "drawing-convention-v4.5-r8";
    public const string ConventionR9Id = "drawing-convention-v4.5-r9";
    /// <summary>
    /// Holds Identity once it has been computed, and stays null until the first read.
    /// </summary>
    private string? _identity;

    /// <summary>The exact wire string for a convention's own id
    /// constant.</summary>
    public static string IdOf(DrawingConvention convention) =>
        convention switch
        {
            DrawingConvention.V45R9 => ConventionR9Id,
            DrawingConvention.V45R8 => ConventionR8Id,
            DrawingConvention.V45R7 => ConventionR7Id,
            _ => ConventionId,
        };

    /// <summary>
    /// Builds the drawing with no authorized transitions; it passes an empty array, not a default
    /// one, so callers can enumerate it without a check.
    /// </summary>
    internal ValidatedDrawing(
        string contextIdentity, float departureLength, FinalDrawing drawing,
        string drawingJson, ImmutableArray<string> checksRun,
        ImmutableArray<RealizedCrossing> crossings, long spent, long reads,
        DrawingConvention convention)
        : this(
            contextIdentity, departureLength, drawing, drawingJson,
            checksRun, crossings, spent, reads, convention,
            ImmutableArray<AuthorizedTransition>.Empty) { }

    /// <summary>Default ordering verdict: no check has constructed one
    /// yet.</summary>
    public ImmutableArray<OrderingVerdict> Ordering { get; internal init; }
        = ImmutableArray<OrderingVerdict>.Empty;

    internal ValidatedDrawing(
        string contextIdentity, float departureLength, FinalDrawing drawing,
        string drawingJson, ImmutableArray<string> checksRun,
        ImmutableArray<RealizedCrossing> crossings, long spent, long reads,
        DrawingConvention convention,
        ImmutableArray<AuthorizedTransition> authorizedTransitions)
    {
        AuthorizedTransitions = authorizedTransitions;
        ContextIdentity = contextIdentity;
        DepartureLength = departureLength;
        ConventionKind = convention;
        Drawing = drawing;
        DrawingJson = drawingJson;
        ChecksRun = checksRun;
        Crossings = crossings;
        Spent = spent;
        Reads = reads;
    }

    /// <summary>
    /// This is always the constant ProfileId; it is not a field of the instance.
    /// </summary>
    public string Profile => ProfileId;

    /// <summary>This convention's own drawing-convention id (L35). The
    /// profile string stays <c>a-domain-v1</c>.</summary>
    public string Convention => IdOf(ConventionKind);

    /// <summary>The convention kind itself (L35).</summary>
    public DrawingConvention ConventionKind { get; }

    /// <summary>The rule-affecting context's lossless identity only (L35);
    /// no convention bit lives here.</summary>
    public string ContextIdentity { get; }

    public float DepartureLength { get; }

    /// <summary>
    /// Computed on first read and cached. Relaxations is an init property, so it is already set by
    /// then, and later reads return the same string.
    /// </summary>
    public string Identity =>
        _identity ??= IdentityOf(
            ConventionKind, ContextIdentity, DepartureLength, Relaxations);

    private static string IdentityOf(
        DrawingConvention convention, string contextIdentity,
        float departureLength, RuleRelaxations? relaxations)
    {
        // The parts are joined with "|" and the relaxations suffix also starts with "|", so a
        // context identity that contains "|" could run into the next part.
        const string Delimiter = "|";
        // The suffix is added only when relaxations exist and Any is true, so a null or empty set
        // gives the same hash as a drawing with no relaxations.
        var relaxationsPart = relaxations is { Any: true } r
            ? "|relaxations" + r.Text : "";
        // Example with contextIdentity "c": "a-domain-v1|drawing-convention-v4.5-r4|c|D=3f800000"
        // for a departure length of 1.0f.
        var identity = string.Join(Delimiter, new[]
        {
            ProfileId,
            IdOf(convention),
            contextIdentity,
            "D=" + BitConverter.SingleToInt32Bits(departureLength)
                .ToString("x8", CultureInfo.InvariantCulture),
        }) + relaxationsPart;
        // The SHA-256 digest becomes 64 lowercase hex characters, which keeps the identity stable
        // whatever the case rules of the calling culture.
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                JsonCodeUnits.Canonical(identity)))
            .ToLowerInvariant();
    }

    /// <summary>The frozen member itself, reference not copy (L9).</summary>
    public FinalDrawing Drawing { get; }

    /// <summary>The normalized per-engine evidence copy: what flowed
    /// through, bound in into the proof (L40).</summary>
    public string DrawingJson { get; }

    public ImmutableArray<string> ChecksRun { get; }

    /// <summary>The engine's own module-native realized crossing
    /// accounting (L11).</summary>
    public ImmutableArray<RealizedCrossing> Crossings { get; }

    /// <summary>The crossing-count ceiling this proof was produced
    /// under (L19).</summary>
    public ValidationCapability Capability { get; internal init; }

    /// <summary>The per-boundary relaxation lineage this proof's wider
    /// identity carries, `null` when none was requested (L44,
    /// PROPOSE_RELAXATION.md) — a wider, explicit proof, never a
    /// different contract of this same context identity.</summary>
    public RuleRelaxations? Relaxations { get; internal init; }

    /// <summary>Opted-in transitions a real layout's own evidenced rank
    /// legitimately leaves unseparated (P160). Empty without opt-in, or
    /// when no transition qualified.</summary>
    public ImmutableArray<AuthorizedTransition> AuthorizedTransitions { get; }

    public long Spent { get; }

    public long Reads { get; }
}
