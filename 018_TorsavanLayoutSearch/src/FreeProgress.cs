/*
 * Builds an ordered list of candidate sizes for a request and keeps the search cursor over them,
 * so that a drawing cut off by its budget can pick up where it stopped. The list holds the own
 * size, optional seeded and tight-box variants, own-size row layouts at flatter box aspects, and
 * one entry per uniform shrink scale, and it may then be narrowed by one-run or thin-border rules.
 * The constructor may first derive lanes and return labels, adding that work to Spent. Trials set
 * aside as deferred are replayed later, either step by step along a cheap-first order when _order
 * is set, or size by size otherwise. Both replays restore the main cursor when they finish and
 * write _resume when they stop early.
 */
using System.Globalization;
using System.Threading;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Model;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// The page's sweeps as a drawing leaves the limiter's reach, written down between checks so a
/// drawing that runs out mid-sweep can be resumed later with the sizes already spent still spent.
internal sealed partial class FreeProgress
{
    /// <summary>
    /// The request after any lane and label derivation; LevelOrder and HeldLaneRoom read its lane
    /// count.
    /// </summary>
    readonly AdmittedContext _read;
    readonly FreeRules _rules;
    /// <summary>
    /// Maps a size index to the flatter box aspect it is drawn at; every key is also added to
    /// _rowsAt.
    /// </summary>
    readonly Dictionary<int, (int Step, int Floor)> _aspects = new();

    /// <summary>
    /// Indices of sizes laid out in rows; NoRoom treats these, and every aspect-keyed index, as
    /// having no room.
    /// </summary>
    readonly HashSet<int> _rowsAt = new();
    /// <summary>
    /// Inclusive index range of the own-row sizes when the request has a fan, ending at _ownAt; -1
    /// means there are no rivals.
    /// </summary>
    readonly int _rivalsFrom = -1;
    readonly int _rivalsTo = -1;

    /// <summary>
    /// The candidate sizes in trial order: a display name, the context to draw, and the scale (null
    /// at the own size). TightBoxes, TightRung and SweepCap match on the name text, so the names
    /// carry meaning.
    /// </summary>
    readonly List<(string Name, AdmittedContext Read, UniformScale? Scale)> _sizes;
    /// <summary>
    /// _sized and _refused have one slot per entry of the final _sizes list.
    /// </summary>
    readonly (AdmittedContext Read, AdaptedRequest Request)?[] _sized;
    readonly bool[] _refused;
    int _sweep;
    int _at;
    int _variant;
    int _level;
    int _same;
    bool _defaultOnly;
    /// <summary>
    /// -1 means no sweep cap has been set yet; DeferredSizes and the replacement logic compute it
    /// lazily.
    /// </summary>
    long _sweepCap = -1;

    readonly HashSet<(int At, bool Upper, int Variant, bool Same, int Rows)> _completed = new();
    /// <summary>
    /// -1 while nothing is held; _heldStep indexes _order when the cheap-first order is in use.
    /// </summary>
    int _heldAt = -1;
    int _heldStep = -1;
    readonly HashSet<(int At, bool Upper, int Variant)> _passesTried = new();
    readonly HashSet<(int At, bool Upper, int Variant, int Rows)> _ringNoFit = new();
    readonly Dictionary<int, RingMemo> _ringMemo = new();
    readonly Dictionary<(int, bool, int, bool, bool, int, int), (string, AdaptedRequest, FreeRules, UniformScale, ChargeTape)> _noFit = new();

    readonly RuleRelaxations _relaxations;

    readonly int _ownAt;

    readonly int _growthAt;
    bool _seeking;
    readonly bool _seeding;
    bool _firstCall;
    bool _lastResort;
    string? _nudgeNote;
    long _seekEnd;
    bool _second;
    RecoverySelection<KeptRow>? _selection;
    bool _recovering;

    const int FirstSweeps = 3;
    const int SeekPart = 4;
    const int SeekKept = 8;
    const int SeekTimes = 3;
    internal const double EndSlack = 0.05;

    bool[]? _noRunTried;
    /// <summary>
    /// When non-null, deferred trials are replayed by walking this order (DeferredSteps); when
    /// null, they are replayed size by size (DeferredSizes).
    /// </summary>
    List<(int At, bool Upper, int Weight, int Rank)>? _order;
    int _step;
    int _heldRank;

    int _ownSteps;
    bool _heldUpper;
    bool _behind;

    int _replaceStep;
    bool _onwardUpper;
    bool _fewestUpper;
    bool _sameOpen;
    PassAt? _sameDeferred;
    (string Name, int At, bool Upper)? _unmirror;
    (string Name, int At)? _unroom;
    (string Name, int At, bool Upper)? _unside;
    int _onwardAt = -1;
    int _fewestAt = -1;

    int _onwardRaw = -1;
    int _onwardRawSteps;
    readonly HashSet<int> _tightLeft = new();
    bool _tightAfter;
    (AdmittedContext Read, AdaptedRequest Request)?[]? _halfSized;
    bool[]? _halfRefused;

    bool[]? _tightRung;

    bool _withFlow;
    long _seedWork;

    int _stackedLevel;
    List<(int At, int Rank, int Steps, bool Closed)>? _stackedOrder;
    int _stackedStep;
    long _stackedSpent;

    long _seedSpent;

    double _heldDisplacement;
    bool _cutShort;
    int _cutVariant;
    (FreeHeld Held, int Added, bool Cut, double Word) _beforeCut;
    bool[]? _stepTried;
    /// <summary>
    /// Deferred entries are (size index, upper level) pairs; _pruned keeps those dropped by Prune
    /// so SetAsideTight can restore them.
    /// </summary>
    readonly List<(int At, bool Upper)> _deferred = [];
    readonly List<(int At, bool Upper)> _pruned = [];
    readonly HashSet<(int At, bool Upper)> _deferredTried = new();
    (int Step, int Variant, int Same, bool Open, long SweepCap) _resume = (0, 0, 0, false, -1);
    int _deferredStep;
    bool _trialsHeld;

    bool[]? _waits;

    /// <summary>
    /// Suffix carried by the seeded size names; SweepCap checks it to decide whether seed work is
    /// subtracted.
    /// </summary>
    const string SeededSize = ", seeded";
    public const int SeedShare = 16;

    internal const string OneRunReserveVersion = "one-run-reserve/1";
    internal const string OneRunFirstVersion = "one-run-first/1";
    internal const string BendsBeforeTextVersion = "bends-before-text/1";
    internal const string FewerBendsOnwardVersion = "fewer-bends-onward/1";

    public FreeProgress(AdmittedContext read, FreeRules rules) : this(read, rules, RuleRelaxations.None)
    {
    }

    public FreeProgress(AdmittedContext read, FreeRules rules, RuleRelaxations relaxations)
    {
        var derived = false;
        // Lanes are derived only when the reading is not already derived, under an unlimited
        // budget whose spending still counts toward Spent.
        if (read.LaneReading is { Derived: false })
        {
            var laneBudget = StageBudget.Unlimited();
            if (EffectiveLanes.TryDerive(read, laneBudget, out derived)?.Context is { } laned)
                read = laned;
            Spent += laneBudget.Spent;
        }

        // Return and process labels are derived together when either one is not yet derived; the
        // spending is charged the same way.
        if (read.ReturnLabels is { Derived: false } || read.ProcessLabels is { Derived: false })
        {
            var labelBudget = StageBudget.Unlimited();
            if (ReturnLabelAuthority.TryDerive(read, labelBudget, out derived) is { } labelled)
                read = labelled.Context;
            Spent += labelBudget.Spent;
        }

        _read = read;
        // With shared trunks, a fresh FreeTrials is supplied when none was given, so trial
        // spending can be kept apart in Taken.
        _rules = !rules.SharedTrunks || rules.Trials is not null
            ? rules
            : rules with { Trials = new FreeTrials() };
        _rules = _rules.WithLabelSource(read);
        // A fresh Seen set is added only when a label source exists, LastResort is at its default
        // and no Seen was given.
        if (_rules.LabelSource is not null && _rules.LastResort == default && _rules.Seen is null)
            _rules = _rules with { Seen = new LaneTrunkSeen() };
        _relaxations = relaxations;
        _sizes = new();

        // Seeding needs the stability-seed rule, fresh geometry with at least two nodes and no
        // loose nodes; the seeded own size then takes index 0.
        var seeded = rules.StabilitySeed && read.CurrentGeometry is { Stale: false } geometry
            && geometry.Nodes.Length >= 2 && read.LooseNodeCount == 0;
        if (seeded) _sizes.Add(("own size, seeded", read, null));
        _seeding = seeded;

        // A grid has neither loose nodes nor lanes. With a fan, the own-row sizes come before the
        // own size, so the rival range closes at _ownAt.
        var grid = read.LooseNodeCount == 0 && read.LaneCount == 0;
        var fan = grid && read.HasFan;
        if (fan)
        {
            _rivalsFrom = _sizes.Count;
            AddOwnRows(read, rules);
        }

        // Index of the plain own size, which the cheap-first order uses to count _ownSteps.
        _ownAt = _sizes.Count;
        _sizes.Add(("own size", read, null));
        if (fan) _rivalsTo = _ownAt;

        if (rules.TextNeedSizing)
        {
            if (seeded) _sizes.Add(("own size, tight boxes, seeded", read, null));
            _sizes.Add((TightOwnSize, read, null));
        }

        // On a grid without a fan, the own-row sizes follow the own size and its tight variants.
        if (grid && !fan) AddOwnRows(read, rules);

        // Each scale adds a shrink size and, with text sizing and tight rungs and no loose nodes,
        // a tight-box twin for every scale except the last. For example, with scales A and B and
        // no grid, the entries are shrink A, shrink A with tight boxes, then shrink B.
        var scales = read.UniformScales();
        foreach (var scale in scales)
        {
            var scaled = read.UnderUniformScale(scale);
            _sizes.Add(("shrink " + scale.Text, scaled, scale));
            if (rules.TextNeedSizing && rules.TightRungs && read.LooseNodeCount == 0
                && !ReferenceEquals(scale, scales[scales.Length - 1]))
                _sizes.Add(("shrink " + scale.Text + TightRungBoxes, scaled, scale));

            // On a grid, each scale also gets one row entry per flatter aspect, keyed in both
            // _aspects and _rowsAt.
            if (grid)
            {
                foreach (var aspect in FlatterAspects())
                {
                    _aspects[_sizes.Count] = aspect;
                    _rowsAt.Add(_sizes.Count);
                    _sizes.Add(("shrink " + scale.Text + " at " + BoxAspects.Text(aspect), scaled, scale));
                }
            }
        }

        // With loose nodes, the whole list is replaced by the LooseSizes result.
        if (read.LooseNodeCount > 0) _sizes = LooseSizes(_sizes);

        // A one-run limit keeps only sizes at or above it; the own sizes count as 1024 steps. The
        // rival bounds are passed by ref so KeepSizes can remap them, and _ownAt becomes 0.
        if (rules.OneRunAbove is int above)
        {
            KeepSizes([.. Enumerable.Range(0, _sizes.Count).Where(at => RunsAbove(at, above))],
                ref _rivalsFrom, ref _rivalsTo);
            _ownAt = 0;
        }

        // Thin lane borders keep only the last size, and only when that size is a scaled one.
        if (rules.ThinLaneBorders && _sizes.Count > 1 && _sizes[^1].Scale is not null)
        {
            KeepSizes([_sizes.Count - 1], ref _rivalsFrom, ref _rivalsTo);
            _ownAt = 0;
        }

        // These arrays are allocated after all pruning, so their indices line up with the final
        // _sizes.
        _sized = new (AdmittedContext Read, AdaptedRequest Request)?[_sizes.Count];
        _refused = new bool[_sizes.Count];

        var labelBound = new HashSet<string>(StringComparer.Ordinal);
        foreach (var bound in read.LabelBoundScales()) labelBound.Add(bound.Text);

        // Walks down from the last size past row and aspect sizes and past scales that are not
        // label-bound, stopping at 0. For example, with own size, shrink a (bound) and shrink b
        // (not bound), the walk stops at 1.
        _growthAt = _sizes.Count - 1;
        while (_growthAt > 0
               && (NoRoom(_growthAt) || _sizes[_growthAt].Scale is { } grown && !labelBound.Contains(grown.Text)))
            _growthAt--;
    }

    bool NoRoom(int at) => _rowsAt.Contains(at) || _aspects.ContainsKey(at);

    /// <summary>
    /// The own-row sizes: the request at its own size laid out in rows, then in rows at each box
    /// aspect flatter than the default.
    /// </summary>
    void AddOwnRows(AdmittedContext read, FreeRules rules)
    {
        // The plain row layout comes first, then one entry per flatter aspect, each marked as a
        // row size.
        _rowsAt.Add(_sizes.Count);
        _sizes.Add(("own size in rows", read, null));
        foreach (var aspect in FlatterAspects())
        {
            _aspects[_sizes.Count] = aspect;
            _rowsAt.Add(_sizes.Count);
            _sizes.Add(("own size at " + BoxAspects.Text(aspect), read, null));
        }
    }

    /// <summary>The box aspects flatter than the default one, in box-aspect/1's order.</summary>
    static IEnumerable<(int P, int Q)> FlatterAspects()
        => BoxAspects.All.Where(a => a.P * BoxAspects.Default.Q > BoxAspects.Default.P * a.Q);

    /// <summary>Whether a size stands at or above a one-run limit: its rung's step count, the own
    /// sizes at 1024, reaches the limit.</summary>
    bool RunsAbove(int at, int above) => (_sizes[at].Scale?.StepCount ?? 1024) >= above;

    /// <summary>
    /// The cheap-sweeps-first order: at every size, own sizes first, each level's cheap places
    /// (the first three sweeps in both departures), then every size's other places; a step ranks
    /// by its size. The own-size steps of the cheap block are counted in _ownSteps.
    /// </summary>
    List<(int At, bool Upper, int Weight, int Rank)> CheapFirstOrder(int sweeps, int passes)
    {
        // The cheap block takes the first min(3, sweeps) places, doubled when passes exceed
        // sweeps, and is capped at passes. For example, with sweeps 5 and passes 10, places 0–5 of
        // every size and level come first, then places 6–9.
        int cheap = Math.Min(3, sweeps) * (passes > sweeps ? 2 : 1);
        var upper = new[] { false, true };
        var order = new List<(int At, bool Upper, int Weight, int Rank)>();
        for (int at = 0; at < _sizes.Count; at++)
            foreach (var level in upper)
                for (int place = 0; place < Math.Min(cheap, passes); place++)
                    order.Add((at, level, place, at));
        // Counted right after the cheap block, so the count covers only cheap steps at sizes up to
        // _ownAt.
        _ownSteps = order.Count(o => o.At <= _ownAt);
        for (int at = 0; at < _sizes.Count; at++)
            foreach (var level in upper)
                for (int place = cheap; place < passes; place++)
                    order.Add((at, level, place, at));
        return order;
    }

    public bool HeldNoRoom => Held is not null && NoRoom(_heldAt);

    /// <summary>
    /// True when a drawing is held at the upper level and the request has lanes.
    /// </summary>
    public bool HeldLaneRoom => Held is not null && _read.LaneCount > 0 && _heldUpper;

    bool Rival(int at) =>
        _rivalsFrom >= 0 && at >= _rivalsFrom && at <= _rivalsTo;

    /// <summary>
    /// Whether a trial still waits, held where what follows it cannot be better, to be made up
    /// afterwards if nothing passes while the held drawing still falls short.
    /// </summary>
    public bool Deferred => _deferred.Count > 0;

    /// <summary>
    /// With an order, a step is behind when none of its order entries ranks at or ahead of the held
    /// one. Without one, in a lane-ordered search at a different level only the upper level is
    /// behind; otherwise any size at or after the held index is behind.
    /// </summary>
    bool Behind(int at, bool upper)
    {
        if (Held is null) return false;
        return _order is not null
            ? _order.All(o => o.At != at || o.Upper != upper || o.Rank > _heldRank)
            : !(LevelOrder().Lanes && upper != _heldUpper ? !upper
                : at < _heldAt);
    }

    /// <summary>
    /// A held drawing is dropped once the own size is drawn, if it sits at a tight-box or row size
    /// and is not a rival. The cursor resets, and pruned entries go back to the front of the
    /// deferred list so they are weighed again.
    /// </summary>
    public void SetAsideTight()
    {
        if (OwnSizeDrawn && Held is { } own && !Rival(_heldAt)
            && (TightBoxes(_heldAt) || NoRoom(_heldAt)))
        {
            Notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"{own.Name} variant {own.Variant} set aside, the grid stages drew at the own size"));
            Held = null;
            _heldAt = -1;
            _sweepCap = -1;
            _variant = 0;
            _same = 0;
            _sameOpen = false;
            Done = false;
            _seeking = false;
            _deferred.InsertRange(0, _pruned.Except(_deferred));
            _pruned.Clear();
            if (_order is not null)
            {
                _resume = (0, 0, 0, false, -1);
                _deferredStep = 0;
                _deferredTried.Clear();
                // With an order, the main walk resumes right after the step the dropped drawing
                // was held at.
                _step = _heldStep + 1;
                _heldStep = -1;
                _replaceStep = 0;
            }
        }
    }

    public void Prune()
    {
        // ToList takes a snapshot first, because Let removes entries from _deferred while the loop
        // runs.
        foreach (var entry in _deferred.Where(d => Behind(d.At, d.Upper)).ToList())
        {
            Let(entry.At, entry.Upper);
            _pruned.Add(entry);
        }
    }

    void Let(int at, bool upper)
    {
        _deferred.Remove((at, upper));
        Notes.Add($"{_sizes[at].Item1}{(upper ? " at the second level" : "")}: not tried with tight boxes, the held drawing ranks ahead");
    }

    void Defer(int at, bool upper, string note)
    {
        // A duplicate deferral is ignored, so its note is added only once.
        if (_deferred.Contains((at, upper))) return;
        _deferred.Add((at, upper));
        Notes.Add(note);
    }

    bool RunDeferred(ref long spent, long budget, CancellationToken token,
        ISyntheticSizeProvider? provider, int sweeps, int passes)
        => _order is not null
            ? DeferredSteps(ref spent, budget, token, provider, sweeps)
            : DeferredSizes(ref spent, budget, token, provider, sweeps, passes);

    bool DeferredSteps(ref long spent, long budget, CancellationToken token,
        ISyntheticSizeProvider? provider, int sweeps)
    {
        // The main cursor's variant fields are swapped out for the resume values and restored in
        // the finally block, so the replay leaves the main walk untouched.
        var saved = (_variant, _same, _sameOpen);
        (_variant, _same, _sameOpen) = (_resume.Variant, _resume.Same, _resume.Open);
        try
        {
            // Only steps the main walk has already passed are replayed.
            while (_deferredStep < Math.Min(_step, _order!.Count))
            {
                var step = _order[_deferredStep];
                var deferred = _deferred.Contains((step.At, step.Upper));
                // A step is skipped if it was never deferred, or if it ranks behind a held drawing
                // from another step.
                if (!deferred || (Held is not null && _heldStep != _deferredStep && step.Rank > _heldRank))
                {
                    _deferredStep++;
                    _variant = 0;
                    _same = 0;
                    continue;
                }

                _deferredTried.Add((step.At, step.Upper));
                var beforeStep = Held;
                var outcome = Try(step.At, step.Upper, step.Weight, sweeps, ref spent, budget, token, provider,
                    ownSizeOnly: false, out var pass);
                // Held changed identity, so this step produced the new held drawing; its step and
                // rank become the reference for later skips.
                if (!ReferenceEquals(Held, beforeStep))
                {
                    if (beforeStep is not null && _heldStep != _deferredStep)
                        Notes.Add(string.Create(CultureInfo.InvariantCulture,
                            $"{beforeStep.Name} variant {beforeStep.Variant} replaced by {Held.Name} variant {Held.Variant}, which ranks ahead"));
                    _heldStep = _deferredStep;
                    _heldRank = step.Rank;
                    _replaceStep = 0;
                    Done = false;
                    if (_rules.SweepReplacement) _sweepCap = SweepCap(spent);
                }

                if (outcome == Tried.Stop)
                {
                    // The step index is kept in _deferredStep itself, so only the variant state is
                    // stored for resuming.
                    _resume = (0, _variant, _same, _sameOpen, -1);
                    return false;
                }

                // On the held step, with newspaper runs on, a same-direction follow-up runs.
                // _sameOpen marks it in progress so that a stop resumes it.
                if (outcome != Tried.SizeRefused && _heldStep == _deferredStep &&
                    (_sameOpen || Held is { Drawn: { SameDirection: false, OneWay: false } }
                        || SameDirectionHeldOnward) && _rules.NewspaperRuns)
                {
                    _sameOpen = true;
                    if (!SameDirection(ref spent, budget, token, pass))
                    {
                        _resume = (0, _variant, _same, _sameOpen, -1);
                        return false;
                    }

                    _sameOpen = false;
                }

                _deferredStep++;
                _variant = 0;
                _same = 0;
            }

            // Deferred entries that were never tried and do not appear later in the order are let
            // go with a note; the list is then cleared.
            foreach (var d in _deferred.Where(x => !_deferredTried.Contains(x)
                         && !_order.Skip(_step).Any(o => o.At == x.At && o.Upper == x.Upper)).ToList())
            {
                Let(d.At, d.Upper);
            }
            _deferred.Clear();
            _resume = (0, 0, 0, false, -1);
            return true;
        }
        finally
        {
            (_variant, _same, _sameOpen) = saved;
        }
    }

    bool DeferredSizes(ref long spent, long budget, CancellationToken token,
        ISyntheticSizeProvider? provider, int sweeps, int passes)
    {
        // The whole size cursor is saved and restored in finally, because the loop reuses those
        // fields.
        var saved = (_level, _at, _sweep, _variant, _same, _sameOpen, _sweepCap);
        var hasUpper = LevelOrder().Upper;
        try
        {
            while (_deferred.Count > 0)
            {
                var (at, upper) = _deferred[0];
                if (Behind(at, upper)) Let(at, upper);
                else
                {
                    (_level, _at, _sweep, _variant, _same, _sameOpen, _sweepCap) =
                        (upper ? 1 : 0, at, _resume.Step, _resume.Variant, _resume.Same, _resume.Open, _resume.SweepCap);
                    // A lower-level entry runs twice as many sweeps when an upper level exists:
                    // with passes 4, sweeps 0–3 are lower and sweeps 4–7 are upper with weights
                    // 0–3.
                    var last = (hasUpper && !upper) ? passes * 2 : passes;
                    while (_sweep < last)
                    {
                        var outcome = Try(at, upper || _sweep >= passes, _sweep % passes, sweeps, ref spent, budget, token,
                            provider, ownSizeOnly: false, out var pass);
                        if (outcome == Tried.Stop)
                        {
                            // Resume state is kept unless a drawing is held at this size under
                            // sweep replacement and was not cut short; in that case the search
                            // ends.
                            if (_cutShort || _heldAt != at || Held is null ||
                                !_rules.SweepReplacement)
                                _resume = (_sweep, _variant, _same, _sameOpen, _sweepCap);
                            else
                                Ended();

                            return false;
                        }
                        // A refused size takes no further sweeps.
                        if (outcome == Tried.SizeRefused) break;
                        if (_heldAt == at)
                        {
                            if ((_sameOpen || Held is { Drawn: { SameDirection: false, OneWay: false } }
                                    || SameDirectionHeldOnward) && _rules.NewspaperRuns && !pass.Ring)
                            {
                                _sameOpen = true;
                                if (!SameDirection(ref spent, budget, token, pass))
                                {
                                    _resume = (_sweep, _variant, _same, _sameOpen, _sweepCap);
                                    return false;
                                }

                                _sameOpen = false;
                            }

                            // Without sweep replacement the first hold ends this size. With it,
                            // the cap is set at the first hold and sweeps stop once Taken reaches
                            // it.
                            if (!_rules.SweepReplacement) break;
                            if (_sweepCap < 0) _sweepCap = SweepCap(spent);
                            if (Taken(spent) >= _sweepCap) break;
                        }

                        _sweep++;
                        _variant = 0;
                        _same = 0;
                    }

                    _deferred.RemoveAt(0);
                    _resume = (0, 0, 0, false, -1);
                    // A hold at the entry just finished ends the search; the remaining deferred
                    // entries are let go.
                    if (_heldAt == at && Held is not null)
                    {
                        Ended();
                        return true;
                    }
                }
            }

            return true;
        }
        finally
        {
            (_level, _at, _sweep, _variant, _same, _sameOpen, _sweepCap) = saved;
        }
    }

    /// <summary>
    /// There is nothing left to better, so the held drawing stands and the sizes still waiting
    /// are let go of rather than weighed.
    /// </summary>
    void Ended()
    {
        foreach (var d in _deferred.ToList()) Let(d.At, d.Upper);
        _resume = (0, 0, 0, false, -1);
        Done = true;
    }

    (bool Lanes, bool Upper) LevelOrder()
    {
        // Returns neither flag without the lane or ring rule, or with lanes under
        // cheap-sweeps-first. Otherwise "at each size" sets Upper, and its absence sets Lanes.
        var lanes = _read.LaneCount > 0;
        var owned = lanes ? _rules.RowsPerLane : _rules.Ring;
        if (!owned || (lanes && _rules.CheapSweepsFirst))
            return (Lanes: false, Upper: false);

        var two = lanes ? _rules.RowsPerLaneAtEachSize : _rules.RingAtEachSize;
        return (!two, two);
    }

    /// <summary>
    /// Work charged so far, leaving out what trials spent.
    /// </summary>
    long Taken(long spent) => Spent + spent - (_rules.Trials?.Spent ?? 0);

    long SweepCap(long spent)
    {
        var taken = Taken(spent);
        // Twice the work taken, less the seed work when the held drawing is not seeded. For
        // example, with 1000 taken and 300 seed work the cap is 1700; with nothing held, nothing
        // is subtracted.
        return 2 * taken - (Held?.Name.Contains(SeededSize, StringComparison.Ordinal) == false
            ? _seedWork : 0);
    }

    /// <summary>
    /// Prefix match, so the seeded tight own size also counts.
    /// </summary>
    bool TightBoxes(int at) => _sizes[at].Name.StartsWith(TightOwnSize, StringComparison.Ordinal);

    /// <summary>
    /// A size is inset when it is the tight own size, a tight rung, or marked in _tightRung.
    /// </summary>
    bool Inset(int at) => TightBoxes(at) || TightRung(at) || (_tightRung?[at] == true);

    bool TightRung(int at) =>
        _sizes[at].Scale is not null && _sizes[at].Name.EndsWith(TightRungBoxes, StringComparison.Ordinal);

    const string TightOwnSize = "own size, tight boxes";
    const string TightRungBoxes = ", tight boxes";
}
