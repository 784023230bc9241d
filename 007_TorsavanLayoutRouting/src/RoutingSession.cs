/*
 * Drives one routing problem through validation, scene preparation, search-space building and a
 * continuing coupled search, handing out one deduplicated solution per TryNext call. The first
 * call builds the rule context, candidate pool, choice rules and edge order, and later calls
 * resume the same search object. An invalid problem, exhaustion, or a rejected budget charge
 * latches a stop and releases the search state. Any other exception marks the session faulted and
 * is rethrown. All charging goes through one meter gate, and the units it reports are attributed
 * to whichever phase was active at each phase boundary.
 */
using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Preparation;
using Torsavan.Layout.Routing.Rules;
using Torsavan.Layout.Routing.Search;
using Torsavan.Layout.Routing.Sessions;
using Torsavan.Layout.Routing.Validation;

namespace Torsavan.Layout.Routing;

/// <summary>Holds real routing state so every result comes from one continuing search rather than a
/// rerun from the start. Single-threaded by construction (DF′) and latching: once it stops it stays
/// stopped and returns the same outcome without re-running anything.</summary>
public sealed class RoutingSession
{
    /// <summary>
    /// Passed into every RoutingStop this session creates, alongside the stop kind and detail.
    /// </summary>
    private const string RuleVersion = "torsavan-router-search/3;domain=sp1;segments=ascending-uncapped;pairs=supplied-distinct;tracks=near-midpoint-lower-first;events=ev5;midpoints=1;labels=lb5;order=or3;backtrack=chronological";

    internal RoutingSession(RoutingProblem problem, IRouterMeter meter)
    {
        Problem = problem;
        Meter = meter;
        // Validation, preparation, search-space building, deduplication and identity computation
        // all charge through this gate.
        _gate = new MeterGate(meter);
    }

    private readonly MeterGate _gate;
    /// <summary>
    /// Lives across calls, so an alternative whose key was already returned by an earlier call is
    /// skipped rather than returned again.
    /// </summary>
    private readonly AlternativeDedup _dedup = new AlternativeDedup();
    private SessionPhase _phase;
    private RoutingStop? _stop;
    /// <summary>
    /// Set for the duration of a call so that a meter callback re-entering TryNext throws instead
    /// of corrupting the search.
    /// </summary>
    private bool _busy;
    private RuleContext? _ctx;
    private CoupledSearch? _search;
    private SearchDiagnostics? _diagnostics;

    // Units spent per phase. Charging is unaffected; this is measurement only.
    private readonly long[] _phaseUnits = new long[8];
    /// <summary>
    /// The gate's Spent total at the last phase boundary; the difference from it is what the
    /// current phase has consumed.
    /// </summary>
    private long _phaseMark;

    /// <summary>Units the session spent during one lifecycle phase.</summary>
    internal long GetPhaseUnits(SessionPhase phase)
    {
        var index = (int)phase;
        // A phase value outside the eight slots yields 0 rather than throwing.
        return index < 0 || index >= _phaseUnits.Length ? 0 : _phaseUnits[index];
    }

    internal RoutingProblem Problem { get; }
    internal IRouterMeter Meter { get; }

    /// <summary>Returns the next non-duplicate complete solution. Returns <c>false</c> with a stop
    /// reason on exhaustion, budget or cancellation; an invalid problem stops the same way.
    /// Once stopped, every later call returns the same stop.</summary>
    public bool TryNext([NotNullWhen(true)] out RoutingSolution? solution, [NotNullWhen(false)] out RoutingStop? stop)
    {
        if (_phase == SessionPhase.Stopped)
        {
            solution = null;
            stop = _stop;
            return false;
        }
        // A faulted session throws on every later call instead of returning a stop.
        if (_phase == SessionPhase.Faulted)
        {
            throw new InvalidOperationException("The routing session faulted on an earlier call and cannot continue.");
        }
        if (_busy)
        {
            throw new InvalidOperationException("TryNext cannot be called reentrantly, for example from inside the meter.");
        }

        _busy = true;
        try
        {
            var firstCall = _phase == SessionPhase.Created;
            // Only the first call validates; later calls resume directly in the Search phase.
            EnterPhase(firstCall ? SessionPhase.Validation : SessionPhase.Search);
            _gate.Poll(); // a cancelled session stops before doing any further work
            if (firstCall)
            {
                var failure = ProblemValidator.Validate(Problem, _gate);
                if (failure is not null)
                {
                    // The stop message is the validator's code and detail joined by ": ", together
                    // with the failing edge id.
                    stop = Latch(new RoutingStop(RoutingStopKind.InvalidProblem, failure.EdgeId,
                        failure.Code + ": " + failure.Detail, RuleVersion));
                    solution = null;
                    return false;
                }
                EnterPhase(SessionPhase.Preparation);
                // Order matters: the context needs the prepared scene, and the search-space
                // builder, edge order and choice rules all need the context.
                var scene = ScenePreparer.Prepare(Problem, _gate);
                _ctx = new RuleContext(scene, _gate);
                EnterPhase(SessionPhase.SearchSpace);
                var space = SearchSpaceBuilder.Build(_ctx);
                _diagnostics = space.Diagnostics;
                _search = new CoupledSearch(_ctx, new EdgeCandidatePool(_ctx, space), new ChoiceRules(_ctx),
                    EdgeOrder.Compute(_ctx), space.Diagnostics);
                EnterPhase(SessionPhase.Search);
            }
            // These are set after the first call and cleared only by Latch, and a latched session
            // already returned above.
            var context = _ctx!;
            var search = _search!;

            SearchStep step;
            AlternativeKey alternative;
            // Each found step is identified in the Output phase. If its key duplicates an earlier
            // one, the phase drops back to Search and the search is asked for its next step.
            while (true)
            {
                step = search.Next();
                if (!step.Found)
                {
                    var exhaustion = step.Exhaustion!;
                    stop = Latch(new RoutingStop(RoutingStopKind.Exhausted, exhaustion.EdgeId,
                        exhaustion.Code + ": " + exhaustion.Detail, RuleVersion));
                    solution = null;
                    return false;
                }
                EnterPhase(SessionPhase.Output);
                alternative = AlternativeIdentity.Compute(_gate, step.Choices!);
                if (_dedup.TryAdd(_gate, alternative))
                {
                    break;
                }
                EnterPhase(SessionPhase.Search);
            }
            // Metrics and the solution are built while still in the Output phase, so their charges
            // are counted there.
            var metrics = MetricsCalculator.Compute(context, step.Choices!);
            solution = SolutionFactory.Create(context, step.Choices!, alternative, metrics);
            stop = null;
            return true;
        }
        catch (RoutingBudgetException ex)
        {
            stop = LatchBudget(ex.RequestedUnits);
            solution = null;
            return false;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is RoutingBudgetException inner)
        {
            stop = LatchBudget(inner.RequestedUnits);
            solution = null;
            return false;
        }
        catch (Exception)
        {
            // Units are recorded before the phase becomes Faulted, so they count toward the phase
            // where the failure happened.
            RecordPhaseUnits();
            _phase = SessionPhase.Faulted;
            throw;
        }
        finally
        {
            RecordPhaseUnits();
            _busy = false;
        }
    }

    private RoutingStop LatchBudget(long units)
    {
        // Because the stop is latched only afterwards, _phase still names the phase that was
        // running, for example "charge of 500 units rejected during Search".
        var detail = FormattableString.Invariant($"BudgetOrCancelled: charge of {units} units rejected during {PhaseName(_phase)}");
        var diagnostics = _diagnostics;
        var ctx = _ctx;
        // Only a session that got as far as building its search space has diagnostics to describe
        // the cutoff.
        if (diagnostics is not null && ctx is not null)
        {
            detail += diagnostics.DescribeCutoff(ctx.Scene);
        }
        return Latch(new RoutingStop(RoutingStopKind.BudgetOrCancelled, null, detail, RuleVersion));
    }

    private RoutingStop Latch(RoutingStop stop)
    {
        // Units are recorded first so that they go to the phase that was running rather than to
        // Stopped.
        RecordPhaseUnits();
        _stop = stop;
        _phase = SessionPhase.Stopped;
        _search = null; // live search state is released on stop (FR-030)
        _ctx = null;
        _diagnostics = null;
        return stop;
    }

    private void EnterPhase(SessionPhase next)
    {
        RecordPhaseUnits();
        _phase = next;
    }

    /// <summary>Attributes every unit spent since the last boundary to the phase that was active.</summary>
    private void RecordPhaseUnits()
    {
        var spent = _gate.Spent;
        var delta = spent - _phaseMark;
        _phaseMark = spent;
        // The mark still advances when delta is zero or negative, but nothing is attributed to the
        // phase.
        if (delta <= 0)
        {
            return;
        }
        var index = (int)_phase;
        // The addition saturates: if a slot already holds long.MaxValue - 10 and delta is 20, it
        // is clamped to long.MaxValue instead of overflowing.
        _phaseUnits[index] = _phaseUnits[index] > long.MaxValue - delta ? long.MaxValue : _phaseUnits[index] + delta;
    }

    private static string PhaseName(SessionPhase phase)
    {
        // Any value outside the listed phases maps to "Unknown".
        return phase switch
        {
            SessionPhase.Created => nameof(SessionPhase.Created),
            SessionPhase.Validation => nameof(SessionPhase.Validation),
            SessionPhase.Preparation => nameof(SessionPhase.Preparation),
            SessionPhase.SearchSpace => nameof(SessionPhase.SearchSpace),
            SessionPhase.Search => nameof(SessionPhase.Search),
            SessionPhase.Output => nameof(SessionPhase.Output),
            SessionPhase.Stopped => nameof(SessionPhase.Stopped),
            SessionPhase.Faulted => nameof(SessionPhase.Faulted),
            _ => "Unknown",
        };
    }
}
