namespace Torsavan.Layout.Routing.Rules;

using Torsavan.Layout.Routing.Metering;

/// <summary>One concrete hard-rule (or later affinity) finding. An internal value, never a mutable artefact field. Carries
/// only the two positions (string ids); the caller resolves them back to sorted positions for on-screen reporting.
/// Invariant <c>Detail</c> text is empty on the stop-at-first path and is populated only when collecting all findings
/// (an observation, not a read; concern 15).</summary>
/// <param name="Code">Stable diagnostic code (e.g. <c>invalid-anchor-transition</c>).</param>
/// <param name="EdgeId">The edge the finding is attributed to (or the first edge of a pair).</param>
/// <param name="OtherId">The second edge of a pair (or <c>null</c> for a single-edge finding).</param>
/// <param name="Detail">Diagnostic placeholders; empty on the stop-at-first path (built only on demand).</param>
internal sealed record Violation(string Code, string EdgeId, string? OtherId, string Detail);

/// <summary>Canonical ordinal, ordered-pair, invariant comparer over <c>(EdgeId, Code, OtherId, Detail)</c> (R329/R207),
/// so collect-all output order never depends on iteration accident. <c>null</c> sorts first.</summary>
internal sealed class ViolationComparer : IComparer<Violation>
{
    public static readonly ViolationComparer Instance = new();

    public int Compare(Violation? x, Violation? y)
    {
        if (ReferenceEquals(x, y)) { return 0; }
        if (x is null) { return -1; }
        if (y is null) { return 1; }
        // A null EdgeId compares equal to an empty one, so two findings differing only there fall
        // through to Code.
        var command = string.CompareOrdinal(x.EdgeId ?? string.Empty, y.EdgeId ?? string.Empty);
        if (command != 0) { return command; }
        command = string.CompareOrdinal(x.Code, y.Code);
        if (command != 0) { return command; }
        command = string.CompareOrdinal(x.OtherId ?? string.Empty, y.OtherId ?? string.Empty);
        // Detail is the last tie-breaker, so findings with equal code and edges still get a fixed
        // order in collect-all output.
        return command != 0 ? command : string.CompareOrdinal(x.Detail, y.Detail);
    }
}

/// <summary>Sink for hard-rule findings (R228). <see cref="FirstOnly"/> yields only the first finding (early return;
/// exact under metering by R153/R205/R256); <see cref="CollectAll"/> yields every finding. Each report charges its
/// bounded metadata (R207). Detail text is built only on <see cref="CollectAll"/> (observation, not a read; concern 15),
/// never on the early-return path. <see cref="First"/> after a walk is the caller's single, shared predicate.</summary>
internal sealed class ViolationSink
{
    private readonly MeterGate _gate;
    private readonly List<Violation> _violations = [];

    private ViolationSink(MeterGate gate, bool stopAtFirst)
    {
        _gate = gate;
        StopAtFirst = stopAtFirst;
    }

    public static ViolationSink FirstOnly(MeterGate gate) => new(gate, stopAtFirst: true);

    public static ViolationSink CollectAll(MeterGate gate) => new(gate, stopAtFirst: false);

    public bool StopAtFirst { get; }

    public bool HasViolation => _violations.Count > 0;

    /// <summary>The first recorded finding, or <c>null</c> (the caller's shared readiness predicate, concern 06/15).</summary>
    public Violation? First => _violations.Count > 0 ? _violations[0] : null;

    /// <summary>Every recorded finding in insertion order (sort by <see cref="ViolationComparer.Instance"/> for canonical).</summary>
    public IReadOnlyList<Violation> Violations => _violations;

    /// <summary>Records one finding. Charges bounded metadata (code + edge-id scans). Detail text is built only on the
    /// collecting path (R228). Returns <c>false</c> under <see cref="StopAtFirst"/> so the walk short-circuits early.</summary>
    public bool Report(string code, string edgeId, string? otherId, Func<string>? detail = null)
    {
        // The charge happens before the stop-at-first check, so even the single finding of an
        // early-return walk is metered; a null edge or other id costs as length zero.
        this._gate.Charge(MeterGate.Add(8, MeterGate.Add(WorkUnits.StringScan(edgeId?.Length ?? 0), WorkUnits.StringScan(otherId?.Length ?? 0))));
        // The detail factory is never invoked when stopping at first, which keeps Detail empty on
        // that path.
        var text = !this.StopAtFirst && detail is not null ? detail() : string.Empty;
        // Findings keep insertion order; sort with ViolationComparer.Instance for canonical
        // output.
        _violations.Add(new Violation(code, edgeId, otherId, text));
        // False tells the walker to stop; true means keep collecting.
        return !this.StopAtFirst;
    }

    /// <summary>
    /// Clear only drops findings; work already charged to the gate stays charged.
    /// </summary>
    public void Clear() => _violations.Clear();
}
