using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace Torsavan.Layout.Solver;

/// <summary>
/// A system of difference constraints, accumulated monotonically. Everything added is
/// permanent: the record of constraints only grows. A fix that is refused stays in the
/// record but is marked inactive and leaves the graph the solver reads.
/// </summary>
public sealed partial class DifferenceSystem<TKey, TRule> where TKey : IEquatable<TKey>
{
    public int MaximumVariables { get; }
    public int MaximumConstraints { get; }

    private readonly SystemIdentity _identity = SystemIdentity.Next();
    private readonly GrowableArray<TKey> _keys = new(StoreKind.Keys);
    private readonly GrowableArray<Variable> _variables = new(StoreKind.Variables);
    private readonly ReadOnlyCollection<Variable> _variablesView;
    private readonly Dictionary<TKey, int> _index;
    private int _indexCapacity;
    private readonly PagedList<DifferenceConstraint<TKey, TRule>> _history = new(StoreKind.History);
    private readonly ReadOnlyCollection<DifferenceConstraint<TKey, TRule>> _historyView;
    private readonly PagedList<bool> _active = new(StoreKind.ActiveFlags);
    private readonly ActiveGraph _graph = new();
    private readonly CapacityExceeded<TKey, TRule> _fixCapacityRefusal;
    private StorageObserver? _storage;

    public DifferenceSystem(TKey originKey,
        IEqualityComparer<TKey>? comparer = null)
        : this(originKey, comparer, DefaultMaximumCount, DefaultMaximumCount)
    {
    }

    internal DifferenceSystem(TKey originKey, IEqualityComparer<TKey>? comparer,
        int maximumVariables, int maximumConstraints,
        StorageObserver? storage = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumVariables, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumVariables, DefaultMaximumCount);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumConstraints);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumConstraints, DefaultMaximumCount);
        MaximumVariables = maximumVariables;
        MaximumConstraints = maximumConstraints;
        // Only a system at the default constraint ceiling may share the static refusal, because
        // that refusal carries the ceiling.
        _fixCapacityRefusal = maximumConstraints == DefaultMaximumCount
            ? s_fixCapacityAtDefault
            : new CapacityExceeded<TKey, TRule>(
                CapacityKind.Constraints, maximumConstraints, FixStagingCost);
        _index = new Dictionary<TKey, int>(comparer ?? EqualityComparer<TKey>.Default);
        _variablesView = new ReadOnlyCollection<Variable>(_variables);
        Storage = storage;
        _historyView = new ReadOnlyCollection<DifferenceConstraint<TKey, TRule>>(_history);
        // Room for one fix is kept from the start, so staging a fix never has to grow the graph
        // while its handles are being written.
        _graph.EnsureCapacity(FixStagingCost);
        Origin = AddVariable(originKey);
    }

    internal SolveProbe? Probe { get; set; }

    internal StorageObserver? Storage
    {
        get => _storage;
        set
        {
            _storage = value;
            _keys.Observer = value;
            _variables.Observer = value;
            _graph.SetObserver(value);
        }
    }

    internal PagedWriteObserver? PagedWrites
    {
        get => _history.Writes;
        set
        {
            _history.Writes = value;
            _active.Writes = value;
        }
    }

    public Variable Origin { get; }

    /// <summary>
    /// The variables in the order they were added, by ordinal. This order is fixed for
    /// the life of the system: nothing renumbers a variable.
    /// </summary>
    public IReadOnlyList<Variable> Variables => _variablesView;

    public int VariableCount => _variables.Count;

    /// <summary>
    /// Every constraint ever added, active or not, in the order added.
    /// </summary>
    public IReadOnlyList<DifferenceConstraint<TKey, TRule>> Constraints => _historyView;

    /// <summary>
    /// The largest number of fraction bits among the weights of the active constraints.
    /// </summary>
    public int ScaleBits
    {
        get
        {
            int bits = 0;
            for (int i = 0; i < _graph.Count; i++)
            {
                bits = Math.Max(bits, _graph.W[i].FractionBits);
            }

            return bits;
        }
    }

    public TKey KeyOf(Variable v) => _keys[CheckVariable(v)];

    public AddOutcome TryAddVariable(TKey key, out Variable variable)
    {
        variable = default;
        // A null key is a presentation problem, not an admission or a limit: no
        // dictionary may receive one.
        if (key is null) return AddOutcome.NullKey;
        // A duplicate is a question, not a mistake: answering it is the purpose of
        // TryGetOrAddVariable.
        if (_index.ContainsKey(key)) return AddOutcome.DuplicateKey;
        int ordinal = _keys.Count;
        if (ordinal >= MaximumVariables) return AddOutcome.VariableLimitReached;
        // Capacity for every store is reserved before any of them is written.
        _keys.EnsureCapacity(ordinal + 1);
        _variables.EnsureCapacity(ordinal + 1);
        if (ordinal >= _indexCapacity) GrowIndex(ordinal + 1);
        variable = new Variable(ordinal, _identity);
        _keys.Add(key);
        _variables.Add(variable);
        _index.Add(key, ordinal);
        // The dictionary may have grown on its own while adding.
        if (_storage is { } observer) ObserveIndexAfterAdd(observer);
        return AddOutcome.Added;
    }

    /// <summary>
    /// Grows the index by doubling, never past the declared maximum of variables.
    /// </summary>
    private void GrowIndex(int needed)
    {
        // The arithmetic uses long so that doubling a capacity near 2^30 cannot overflow before
        // the cap at MaximumVariables; for example 3 gives 6 and 600 with a maximum of 1000 gives
        // 1000.
        int target = (int)Math.Min(Math.Max(2L * _indexCapacity, (long)needed), (long)MaximumVariables);
        int capacity = _index.EnsureCapacity(target);
        // Only a capacity that actually changed is reported.
        if (capacity != _indexCapacity) _storage?.Invoke(StoreKind.Index, StorageEvent.Resized, capacity);
        _indexCapacity = capacity;
    }

    /// <summary>
    /// Attributes an index growth that Dictionary chose on its own.
    /// </summary>
    private void ObserveIndexAfterAdd(StorageObserver observer)
    {
        // EnsureCapacity(0) grows nothing and only returns the capacity the dictionary has now.
        int capacity = _index.EnsureCapacity(0);
        if (capacity == _indexCapacity) return;
        observer.Invoke(StoreKind.Index, StorageEvent.Resized, capacity);
        _indexCapacity = capacity;
    }

    public AddOutcome TryGetOrAddVariable(TKey key, out Variable variable)
    {
        if (key is null) { variable = default; return AddOutcome.NullKey; }
        // An existing key is reported as Added as well, so a caller sees the same outcome whether
        // or not the variable was new.
        if (TryGetVariable(key, out variable)) return AddOutcome.Added;
        return TryAddVariable(key, out variable);
    }

    /// <summary>Adds a variable for a previously unseen key; throws on a duplicate.</summary>
    public Variable AddVariable(TKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The duplicate check comes first so that a duplicate throws ArgumentException and not the
        // limit exception raised below.
        if (_index.ContainsKey(key)) throw new ArgumentException($"A variable with key {key} already exists.", nameof(key));
        if (TryAddVariable(key, out var variable) != AddOutcome.Added) throw VariableLimit();
        return variable;
    }

    /// <summary>Returns the variable for an existing key, or adds a new one.</summary>
    public Variable GetOrAddVariable(TKey key) =>
        TryGetVariable(key, out var existing) ? existing : AddVariable(key);

    public bool TryGetVariable(TKey key, out Variable variable)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (_index.TryGetValue(key, out int ordinal))
        {
            variable = _variables[ordinal];
            return true;
        }

        variable = default;
        return false;
    }

    public AddOutcome TryAddConstraint(Variable from, Variable to, Dyadic weight,
        ConstraintProvenance<TKey, TRule> provenance, out ConstraintHandle handle)
    {
        handle = default;
        var refusal = Refusal(from, to, provenance, cost: 1);
        if (refusal is not AddOutcome.Added) return refusal;
        Reserve(1);
        handle = Commit(Make(offset: 0, from, to, weight, provenance));
        return AddOutcome.Added;
    }

    /// <summary>
    /// The precondition that both variables belong to this system and that the
    /// provenance is present is established before any handle numbering and before any
    /// sequence grows: a failed call changes nothing, and no handle it returned
    /// describes a constraint that was not added.
    /// </summary>
    public AddOutcome TryAddEquality(Variable from, Variable to, Dyadic difference,
        ConstraintProvenance<TKey, TRule> provenance,
        out ConstraintHandle lower, out ConstraintHandle upper)
    {
        lower = default;
        upper = default;
        var refusal = Refusal(from, to, provenance, cost: 2);
        if (refusal is not AddOutcome.Added) return refusal;
        Reserve(2);
        var ab = Make(offset: 0, from, to, difference, provenance);
        // Both records take their ordinals from the history count before either is committed, so
        // the offset keeps them consecutive.
        var ba = Make(offset: 1, to, from, -difference, provenance);
        lower = Commit(ab);
        upper = Commit(ba);
        return AddOutcome.Added;
    }

    public AddOutcome TryAddLowerBound(Variable v, Dyadic value,
        ConstraintProvenance<TKey, TRule> provenance, out ConstraintHandle handle) =>
        TryAddConstraint(Origin, v, value, provenance, out handle);

    public AddOutcome TryAddUpperBound(Variable v, Dyadic value,
        ConstraintProvenance<TKey, TRule> provenance, out ConstraintHandle handle) =>
        TryAddConstraint(v, Origin, -value, provenance, out handle);

    public AddOutcome TryFix(Variable v, Dyadic value, ConstraintProvenance<TKey, TRule> provenance,
        out ConstraintHandle lower, out ConstraintHandle upper) =>
        TryAddEquality(Origin, v, value, provenance, out lower, out upper);

    public ConstraintHandle AddConstraint(Variable from, Variable to, Dyadic weight,
        ConstraintProvenance<TKey, TRule> provenance)
    {
        CheckVariable(from, nameof(from));
        CheckVariable(to, nameof(to));
        ArgumentNullException.ThrowIfNull(provenance);
        if (TryAddConstraint(from, to, weight, provenance, out var handle) != AddOutcome.Added)
            throw ConstraintLimit(requested: 1);
        return handle;
    }

    public (ConstraintHandle Lower, ConstraintHandle Upper) AddEquality(Variable from, Variable to,
        Dyadic difference, ConstraintProvenance<TKey, TRule> provenance)
    {
        CheckVariable(from, nameof(from));
        CheckVariable(to, nameof(to));
        ArgumentNullException.ThrowIfNull(provenance);
        if (TryAddEquality(from, to, difference, provenance, out var lower, out var upper)
            != AddOutcome.Added)
            throw ConstraintLimit(requested: 2);
        return (lower, upper);
    }

    public ConstraintHandle AddLowerBound(Variable v, Dyadic value, ConstraintProvenance<TKey, TRule> provenance) =>
        AddConstraint(Origin, v, value, provenance);

    public ConstraintHandle AddUpperBound(Variable v, Dyadic value, ConstraintProvenance<TKey, TRule> provenance) =>
        AddConstraint(v, Origin, -value, provenance);

    public (ConstraintHandle Lower, ConstraintHandle Upper) Fix(Variable v, Dyadic value, ConstraintProvenance<TKey, TRule> provenance) =>
        AddEquality(Origin, v, value, provenance);

    public DifferenceConstraint<TKey, TRule> GetConstraint(ConstraintHandle handle)
        => _history[CheckConstraint(handle)];

    public bool IsActive(ConstraintHandle handle)
        => _active[CheckConstraint(handle)];

    /// <summary>
    /// Fixes a variable, but never at the cost of the layout already decided.
    ///
    /// The two constraints of the fix are staged and the system is solved with them. If
    /// the solve yields an assignment, the fix is kept; otherwise its records stay in the
    /// append-only history but are marked inactive and removed from the graph, and the
    /// outcome of the solve is returned.
    /// </summary>
    public SolveOutcome<TKey, TRule> FixAt(Variable v, Dyadic value,
        ConstraintProvenance<TKey, TRule> provenance, long workLimit,
        CancellationToken cancellation)
    {
        CheckVariable(v);
        ArgumentNullException.ThrowIfNull(provenance);
        ArgumentOutOfRangeException.ThrowIfNegative(workLimit);
        // Capacity is checked before cancellation and budget, so a full system reports that first,
        // whatever the token.
        if (!HasRoom(FixStagingCost)) return _fixCapacityRefusal;
        if (cancellation.IsCancellationRequested) return s_fixCancelledAtStart;
        if (workLimit == 0) return s_fixExhaustedAtStart;

        var meter = new Meter(workLimit, cancellation);
        // Staging costs two units of work, charged before the history changes, so a refused charge
        // leaves the system untouched.
        if (!meter.Charge(FixStagingCost)) return Stop(meter, SolvePhase.FixStaging);

        _history.Reserve(FixStagingCost);
        _active.Reserve(FixStagingCost);
        // The graph count is recorded before staging so that the finally block can cut it back to
        // this exact length.
        int restored = _graph.Count;
        var lower = Make(offset: 0, Origin, v, value, provenance);
        var upper = Make(offset: 1, v, Origin, -value, provenance);
        var lowerHandle = Commit(lower);
        var upperHandle = Commit(upper);
        bool retained = false;
        try
        {
            var outcome = SolveMetered(meter);
            // A retained fix keeps room in the graph for the next staging.
            if (outcome is Solution<TKey, TRule>) { _graph.EnsureCapacity(_graph.Count + FixStagingCost); retained = true; }
            return outcome;
        }
        finally
        {
            // A fix refused for any reason, or abandoned because something was thrown
            // through this method, restores exactly the constraints this call staged:
            // the history is append-only, so their records stay appended, their active
            // flags go false, and the graph discards the entries it grew with them.
            if (!retained)
            {
                _active.SetAt(lowerHandle.Ordinal, false);
                _active.SetAt(upperHandle.Ordinal, false);
                _graph.TruncateTo(restored);
            }
        }
    }

    /// <summary>
    /// Solves the system within a budget of work units. A cancelled token or a budget of
    /// zero stops before any work is done.
    /// </summary>
    public SolveOutcome<TKey, TRule> Solve(long workLimit, CancellationToken cancellation)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(workLimit);
        if (cancellation.IsCancellationRequested) return s_cancelledAtStart;
        if (workLimit == 0) return s_exhaustedAtStart;
        return SolveMetered(new Meter(workLimit, cancellation));
    }

    /// <summary>
    /// May be entered with constraints already staged by the caller (<see cref="FixAt"/>),
    /// and leaves that to the caller: this method neither adds nor discards a constraint
    /// and decides from the system exactly as it stands, reading the record and the
    /// graph.
    /// </summary>
    private SolveOutcome<TKey, TRule> SolveMetered(Meter meter)
    {
        // n counts every variable, including ones with no constraints, which therefore still get
        // values and unbounded intervals.
        var graph = _graph;
        int n = _keys.Count;
        int r = Origin.Ordinal;
        var probe = Probe;
        probe?.Invoke(ProbePoint.PhaseStart, SolvePhase.Feasibility, meter.Spent);
        if (!meter.Charge(n)) return Stop(meter, SolvePhase.Feasibility);
        var x = new Dyadic?[n];
        var pred = new int[n];
        var mutable = new bool[n];
        // Every variable starts at zero, as if an implicit source reached each one with weight
        // zero, so feasibility is decided for the whole graph and not only for what the origin
        // reaches.
        for (int i = 0; i < n; i++) { x[i] = Dyadic.Zero; pred[i] = -1; mutable[i] = true; }
        var status = Relax(graph, n, x, mutable, forward: true, pred, meter, probe, SolvePhase.Feasibility, out int lastRelaxed);
        if (status == PassStatus.Interrupted) return Stop(meter, SolvePhase.Feasibility);
        // Values still moving in pass n mean a positive cycle: with no such cycle, every longest
        // path has at most n-1 edges and the pass converges sooner.
        if (status == PassStatus.StillRelaxing) return ExtractConflict(graph, n, pred, lastRelaxed, meter, probe);
        var fixedMask = new bool[n];
        // Only the origin is frozen here, so low[v] becomes the longest path from the origin; a
        // variable the origin does not reach keeps null, meaning no lower bound.
        for (int i = 0; i < n; i++) fixedMask[i] = i != r;
        probe?.Invoke(ProbePoint.PhaseStart, SolvePhase.LowerBounds, meter.Spent);
        if (!meter.Charge(n)) return Stop(meter, SolvePhase.LowerBounds);
        var low = new Dyadic?[n];
        low[r] = Dyadic.Zero;
        status = Relax(graph, n, low, fixedMask, forward: true, null, meter, probe, SolvePhase.LowerBounds, out _);
        if (status != PassStatus.Converged) return Unfinished(status, meter, SolvePhase.LowerBounds);
        probe?.Invoke(ProbePoint.PhaseStart, SolvePhase.UpperBounds, meter.Spent);
        if (!meter.Charge(n)) return Stop(meter, SolvePhase.UpperBounds);
        var high = new Dyadic?[n];
        high[r] = Dyadic.Zero;
        // The backward pass gives high[v] as the origin minus the longest path from v to the
        // origin; a null value means no upper bound.
        status = Relax(graph, n, high, fixedMask, forward: false, null, meter, probe, SolvePhase.UpperBounds, out _);
        if (status != PassStatus.Converged) return Unfinished(status, meter, SolvePhase.UpperBounds);
        probe?.Invoke(ProbePoint.PhaseStart, SolvePhase.Assignment, meter.Spent);
        if (!meter.Charge(n)) return Stop(meter, SolvePhase.Assignment);
        var y = new Dyadic?[n];
        var settled = new bool[n];
        // Each value starts at its lower bound, and the backward pass lowers only variables that
        // had none, so a proven lower bound is never moved.
        for (int i = 0; i < n; i++) { y[i] = low[i]; settled[i] = low[i] is null; }
        status = Relax(graph, n, y, settled, forward: false, null, meter, probe, SolvePhase.Assignment, out _);
        if (status != PassStatus.Converged) return Unfinished(status, meter, SolvePhase.Assignment);
        if (!meter.Charge(n)) return Stop(meter, SolvePhase.Assignment);
        var reseed = new bool[n];
        for (int i = 0; i < n; i++)
        {
            // A variable left without any value after the backward pass gets zero, and the forward
            // pass then raises only those reseeded variables until every constraint holds.
            if (y[i] is null) { reseed[i] = true; y[i] = Dyadic.Zero; }
        }
        status = Relax(graph, n, y, reseed, forward: true, null, meter, probe, SolvePhase.Assignment, out _);
        if (status != PassStatus.Converged) return Unfinished(status, meter, SolvePhase.Assignment);
        probe?.Invoke(ProbePoint.PhaseStart, SolvePhase.Verification, meter.Spent);
        var values = new Dyadic[n];
        var provenLow = new Bound[n];
        var provenHigh = new Bound[n];
        for (int v = 0; v < n; v++)
        {
            if (!meter.Charge(1)) return Stop(meter, SolvePhase.Verification);
            probe?.Invoke(ProbePoint.SelfCheck, SolvePhase.Verification, meter.Spent);
            var value = y[v] ?? throw Defect($"variable {v} has no value after the assignment phase");
            // Arithmetic during relaxation is unchecked, so this is the first point where a value
            // or bound outside the domain is turned into an outcome and not a wrong number.
            if (!value.IsInDomain || (low[v] is { } minimum && !minimum.IsInDomain) || (high[v] is { } maximum && !maximum.IsInDomain)) return new DomainExceeded<TKey, TRule>(SolvePhase.Verification, meter.Spent);
            if (low[v] is { } lower && value < lower
                || high[v] is { } upper && value > upper)
                throw Defect($"variable {v} has value {value} outside its interval");
            values[v] = value;
            provenLow[v] = low[v] is { } lo ? Bound.Finite(lo) : Bound.Unbounded;
            provenHigh[v] = high[v] is { } hi ? Bound.Finite(hi) : Bound.Unbounded;
        }
        if (!values[r].IsZero) throw Defect("the origin is not at zero");
        for (int i = 0; i < graph.Count; i++)
        {
            if (!meter.Charge(1)) return Stop(meter, SolvePhase.Verification);
            probe?.Invoke(ProbePoint.SelfCheck, SolvePhase.Verification, meter.Spent);
            // Each edge stands for values[To] >= values[From] + W; a negative comparison means the
            // assignment breaks it.
            if (Dyadic.CompareToSum(values[graph.To[i]], values[graph.From[i]], graph.W[i]) < 0)
                throw Defect($"constraint c{graph.Ordinal[i]} is violated by the assignment");
        }
        return new Solution<TKey, TRule>(_identity, _variables, values, provenLow, provenHigh, meter.Spent);
    }

    /// <summary>
    /// Following the predecessor chain back n steps from a value moved in the last pass
    /// lands on a cycle. The cycle is collected, put in forward order and rotated so that
    /// the constraint with the smallest ordinal leads, which gives one representation of
    /// the same contradiction wherever the walk started.
    /// </summary>
    private SolveOutcome<TKey, TRule> ExtractConflict(ActiveGraph g, int n, int[] pred, int start,
        Meter meter, SolveProbe? probe)
    {
        int cur = start;
        for (int i = 0; i < n; i++)
        {
            if (!meter.Charge(1)) return Stop(meter, SolvePhase.WitnessExtraction);
            if (pred[cur] < 0) throw Defect("a predecessor chain from a pass-n relaxation reached the implicit source");
            cur = g.From[pred[cur]];
        }

        // `cycle` holds the edges of the cycle, collected backwards along the
        // predecessor chain and then reversed into forward order.
        var cycle = new List<int>();
        int head = cur;
        do
        {
            if (!meter.Charge(1)) return Stop(meter, SolvePhase.WitnessExtraction);
            // A closed cycle has at most n edges, so a longer walk or a missing predecessor can
            // only come from a solver defect.
            if (pred[head] < 0 || cycle.Count > n)
                throw Defect("the predecessor walk did not close");
            cycle.Add(pred[head]);
            head = g.From[pred[head]];
            if (probe is not null) probe(ProbePoint.WitnessStep, SolvePhase.WitnessExtraction, meter.Spent);
        } while (head != cur);
        cycle.Reverse();
        // k picks the edge with the smallest constraint ordinal; for example ordinals [7, 3, 5]
        // are rotated to [3, 5, 7].
        int k = 0;
        for (int i = 1; i < cycle.Count; i++)
            if (g.Ordinal[cycle[i]] < g.Ordinal[cycle[k]]) k = i;

        var edges = new List<DifferenceConstraint<TKey, TRule>>(cycle.Count);
        Dyadic total = Dyadic.Zero;
        for (int j = 0; j < cycle.Count; j++)
        {
            if (!meter.Charge(1)) return Stop(meter, SolvePhase.Verification);
            int a = cycle[(k + j) % cycle.Count];
            int b = cycle[(k + j + 1) % cycle.Count];
            // After rotation each edge must end where the next one starts, the last one wrapping
            // round to the first.
            if (g.To[a] != g.From[b])
                throw Defect("the conflict walk is not connected head to tail");
            edges.Add(_history[g.Ordinal[a]]);
            total = Dyadic.AddUnchecked(total, g.W[a]);
        }
        // The cycle total must be positive: x[to] >= x[from] + w summed round a loop gives 0 >=
        // total, which is a contradiction exactly when total > 0.
        if (total.Sign <= 0)
            throw Defect("the extracted cycle does not have a positive total weight");
        if (!total.IsInDomain) return new DomainExceeded<TKey, TRule>(SolvePhase.WitnessExtraction, meter.Spent);

        return new Conflict<TKey, TRule>(edges, total, meter.Spent);
    }

    /// <summary>
    /// Runs up to n passes over the edges, raising values forward or lowering them
    /// backward. Only variables marked mutable are updated, and only from a source that
    /// already has a value.
    /// </summary>
    private static PassStatus Relax(ActiveGraph g, int n, Dyadic?[] d, bool[] mutable,
        bool forward, int[]? pred, Meter meter, SolveProbe? probe, SolvePhase phase,
        out int lastRelaxed)
    {
        lastRelaxed = -1;
        for (int pass = 1; pass <= n; pass++)
        {
            bool movedThisPass = false;
            for (int i = 0; i < g.Count; i++)
            {
                if (!meter.Charge(1)) return PassStatus.Interrupted;
                int from = forward ? g.From[i] : g.To[i];
                int to = forward ? g.To[i] : g.From[i];
                // A target that is frozen is skipped, and so is a source without a value, which
                // would carry no bound.
                if (!mutable[to] || d[from] is not { } start) continue;
                // Values outside the domain are caught by the verification phase.
                var candidate = Dyadic.AddUnchecked(start, forward ? g.W[i] : -g.W[i]);
                // Forward passes only raise a value and backward passes only lower one, so each
                // pass is monotone and n passes are enough without a positive cycle.
                if (d[to] is not { } current || (forward ? candidate > current : candidate < current))
                {
                    d[to] = candidate;
                    if (pred is not null) pred[to] = i;
                    movedThisPass = true;
                    // Only the last move is recorded; the conflict walk starts from it.
                    lastRelaxed = to;
                    if (probe is not null) probe(ProbePoint.Relaxation, phase, meter.Spent);
                }
            }

            if (!movedThisPass) return PassStatus.Converged;
        }

        return PassStatus.StillRelaxing;
    }
}
