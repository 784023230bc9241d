using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>Canonical string keys: every value carries its decimal length, every sequence its count.</summary>
internal static class Keys
{
    /// <summary>Value equality for a pair of identities under the ordinal identity comparer.</summary>
    public sealed class NodePair : IEqualityComparer<(NodeId, NodeId)>
    {
        public static NodePair Instance { get; } = new();
        public bool Equals((NodeId, NodeId) x, (NodeId, NodeId) y) => NodeId.Ordinal.Equals(x.Item1, y.Item1) && NodeId.Ordinal.Equals(x.Item2, y.Item2);
        /// <summary>
        /// Hashes go through the ordinal comparer so pairs equal under Equals always hash alike.
        /// </summary>
        public int GetHashCode((NodeId, NodeId) p) => HashCode.Combine(NodeId.Ordinal.GetHashCode(p.Item1), NodeId.Ordinal.GetHashCode(p.Item2));
    }

    /// <summary>Decimal length of the value, ':', the value. Every segment carries its own length.</summary>
    public static string Enc(string s) => s.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + s;

    /// <summary>A sequence carries its count: the count is written before its '['.</summary>
    public static string Seq(IEnumerable<string> items)
    {
        var a = items.ToList();
        // A count before '[' keeps an empty list ("0[]") distinct from a list holding one empty
        // string ("1[0:]").
        return a.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "[" + string.Concat(a.Select(Enc)) + "]";
    }

    /// <summary>The total order over canonical keys, token by token: numbers ending in ';' compare numerically and
    /// sort before length-prefixed runs; runs compare their characters ordinally, a shorter prefix sorting first;
    /// a key that ends first sorts first.</summary>
    public static int CompareCanonical(string a, string b)
    {
        var i = 0; var j = 0;
        while (true)
        {
            var ea = i >= a.Length; var eb = j >= b.Length;
            // Both keys ending together means every token matched; otherwise the shorter key sorts
            // first, e.g. "3;" before "3;1;".
            if (ea || eb) return ea == eb ? 0 : ea ? -1 : 1;
            var (la, qa, l1a, i1) = Token(a, i);
            var (lb, qb, l1b, j1) = Token(b, j);
            int c;
            // Numbers compare by value, not by text, so "10;" sorts after "9;" and "-2;" before
            // "1;".
            if (la is { } x && lb is { } y) c = x.CompareTo(y);
            else if (la is not null) c = -1;
            else if (lb is not null) c = 1;
            else c = a.AsSpan(qa, l1a).SequenceCompareTo(b.AsSpan(qb, l1b));
            if (c != 0) return c;
            (i, j) = (i1, j1);
        }
        static (long? ahead, int start, int len, int next) Token(string k, int i)
        {
            int s = i; if (k[i] == '-') i++;
            while (i < k.Length && char.IsAsciiDigit(k[i])) i++;
            // The token is an optional '-', then decimal digits; an empty digit run fails the
            // parse, and a key ending right after the digits throws IndexOutOfRange rather than
            // FormatException.
            long n = long.Parse(k.AsSpan(s, i - s), System.Globalization.CultureInfo.InvariantCulture);
            if (k[i] == ';') return (n, 0, 0, i + 1);
            if (k[i] != ':') throw new FormatException("not a canonical key at " + i);
            int l = (int)n;
            // Next token starts past the run and one more character, so a run written by Enc is
            // expected to be followed by a one-character separator; a key built only from Enc
            // segments without one loses its first character per following run.
            return (null, i + 1, l, i + 1 + l + 1);
        }
    }

    /// <summary>Stable bottom-up merge sort. It never reorders what the comparison calls equal; it polls the meter
    /// once per pass and steps it once per comparison.</summary>
    public static List<T> Sort<T>(IReadOnlyList<T> items, Func<T, T, int> compare, SearchMeter m)
    {
        var a = items.ToList();
        var aux = new T[a.Count];
        // Widths 1, 2, 4, ... give ceil(log2 n) passes; for 5 items that is 3 passes and 3 polls,
        // and zero or one item polls never.
        for (int width = 1; width < a.Count; width *= 2)
        {
            // Polling here lets a budget or cancellation stop end the sort between passes; Step
            // charges each comparison.
            m.Poll();
            for (int lo = 0; lo < a.Count; lo += 2 * width)
            {
                int mid = Math.Min(lo + width, a.Count), hi = Math.Min(lo + 2 * width, a.Count);
                int p = lo, q = mid, k = lo;
                // The right element is taken only when strictly smaller, so equal elements keep
                // their left-run order; this is what makes the sort stable.
                while (p < mid && q < hi) { m.Step(); aux[k++] = compare(a[q], a[p]) < 0 ? a[q++] : a[p++]; }
                while (p < mid) aux[k++] = a[p++];
                while (q < hi) aux[k++] = a[q++];
                // Copying the merged range back keeps the next pass reading from the list, so aux
                // never needs swapping.
                for (int x = lo; x < hi; x++) a[x] = aux[x];
            }
        }
        return a;
    }
}

/// <summary>The whole-search driver: checks the options and the domain, optionally proves eligibility, adapts the
/// context, runs a quota-limited first stage and a fallback stage over one shared cache under the budget, and
/// reports the result.</summary>
public static class Layout
{
    /// <summary>Runs the search over an admitted context.</summary>
    public static LayoutResult Run(AdmittedContext context, long budget, CancellationToken cancellation, SearchOptions? options = null) => Run(context, budget, cancellation, options ?? SearchOptions.Default, null);

    internal static LayoutResult Run(AdmittedContext context, long budget, CancellationToken cancellation, SearchOptions options, Action<long>? afterCharge)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);
        // Option values are checked before the meter starts, so a refusal spends no budget.
        if (SearchOptions.Check(options) is { } opt) throw new SearchOptionsRefusedException(opt, "the search options hold an undefined value: " + options.Provenance);
        var clock = Stopwatch.StartNew();
        var m = new SearchMeter(budget, cancellation) { AfterCharge = afterCharge };
        var stages = new List<StageRecord>();
        var cache = new Dictionary<string, Evaluated>(StringComparer.Ordinal);
        var stageRuns = new List<StageRun>();
        // The domain check runs before any charged work; a mismatch throws and spends nothing.
        if (context.Profile != ConventionProfiles.DomainOf(options.Convention)) throw new DomainProfileMismatchException($"the search runs {options.Convention} on {DomainProfiles.NameOf(ConventionProfiles.DomainOf(options.Convention))}, but the context was admitted under {DomainProfiles.NameOf(context.Profile)}");
        FirstDomainEligibility? eligibility = null;
        if (options.Policy == ComparisonPolicy.ReadingForwardDagV2)
        {
            var e = FirstDomainEligibilityCheck.Check(context, context.Profile, m.Available, cancellation);
            // The check spends against what is available, and its spending is absorbed so the
            // stage quotas below start after it.
            m.Absorb(e.Spent);
            switch (e.Kind)
            {
                case EligibilityKind.Eligible: eligibility = e.Proof; break;
                case EligibilityKind.Refused: throw new UnsupportedPolicyDomainException(e.Cause, e.Detail);
                case EligibilityKind.Cancelled: return Mk(SearchStatus.Cancelled, null, null, null);
                case EligibilityKind.BudgetExhausted: return Mk(SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, null, null);
                default: throw new InvalidOperationException("the eligibility check ended " + e);
            }
        }

        // A stop during the adaptation ends the search as cancelled or as out of budget.
        AdaptedRequest adapted;
        try
        {
            var ab = new StageBudget(m.Available, cancellation);
            var ar = ContextAdapter.Adapt(context, options.Convention, ab);
            m.Absorb(ab.Spent);
            // A collaborator fault is turned into the meter's own stop, so it reports as cancelled
            // or out of budget like any other stop.
            if (ar.Refusal == AdaptRefusal.Interrupted) throw new SearchStopException(m.StopKind);
            if (ar.Refusal is { } refused) throw new ArgumentException("the admitted context is outside the first domain: " + refused + " " + ar.Detail, nameof(context));
            adapted = ar.Adapted!;
        }
        catch (SearchStopException e) { return e.Kind == MeterStop.Cancelled ? Mk(SearchStatus.Cancelled, null, null, null) : Mk(SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, null, null); }

        // Stage 1: priority target 14 at the default departure, limited to the declared quota of the budget.
        long quotaLength = (long)(m.Total * (decimal)options.QuotaPercent / 100m);
        // Stage 1 may spend its quota beyond what is already spent, never past the total; with
        // 1000 total, 100 spent and quota 250 the limit is 350.
        m.Limit = Math.Min(m.Total, m.Spent + quotaLength);
        var da = Convention.DepartureDefault;
        var s1 = new StageRun(context, adapted, 14f, da, options, m, cache, quotaLength, isFirstStage: true, eligibility).Run();
        stages.Add(s1.Record); stageRuns.Add(s1);
        // A drawing from stage 1 ends the search even if its quota ran out; stage 2 runs only
        // without one.
        if (s1.Incumbent is { } v1) return Mk(StatusOf(s1.Record.End), null, v1, 14f);
        if (s1.Record.End == StageEnd.Cancelled) return Mk(SearchStatus.Cancelled, null, null, null);
        // Only the total budget ending stops here; the quota ending alone falls through to stage
        // 2.
        if (s1.Record.End == StageEnd.TotalBudgetEnded) return Mk(SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, null, null);

        // Stage 2: priority target 8 at the tight departure, with the whole remaining budget and the same cache.
        m.Limit = m.Total;
        var s2 = new StageRun(context, adapted, 8f, Convention.DepartureTight, options, m, cache, null, isFirstStage: false, eligibility).Run();
        stages.Add(s2.Record); stageRuns.Add(s2);
        if (s2.Incumbent is { } v2) return Mk(StatusOf(s2.Record.End), null, v2, 8f);
        return s2.Record.End switch
        {
            StageEnd.Cancelled => Mk(SearchStatus.Cancelled, null, null, null),
            StageEnd.OfferedSpaceExhausted => Mk(SearchStatus.NoValidDrawing, NoValidReason.OfferedSpaceExhausted, null, null),
            StageEnd.RestartsExhaustedWithoutIncumbent => Mk(SearchStatus.NoValidDrawing, NoValidReason.RestartsExhaustedWithoutIncumbent, null, null),
            _ => Mk(SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, null, null),
        };

        LayoutResult Mk(SearchStatus status, NoValidReason? reason, Evaluated? winner, float? d)
        {
            var l = new LayoutResult
            {
                Status = status, NoValidReason = reason,
                Drawing = winner?.Outcome.Validated, Vector = winner?.Outcome.Vector, Materialized = winner?.Outcome.Materialized,
                WinnerLeaf = winner is null ? null : stageRuns.Last(x => ReferenceEquals(x.Incumbent, winner)).IncumbentLeaf,
                DepartureLength = winner is null ? null : d, WinnerFoundAt = winner is null ? null : stageRuns.Last(x => ReferenceEquals(x.Incumbent, winner)).IncumbentAt,
                CacheEntries = cache.Count,
                WinnerKey = winner?.Key, Stages = [.. stages], Counts = stages.Aggregate(new SearchCounts(), (a, s) => a + s.Counts),
                Budget = m.Total, Spent = m.Spent, ElapsedMs = clock.ElapsedMilliseconds, Options = options,
            };
            return l;
        }
    }

    /// <summary>The status a stage's end selects when the stage holds a drawing.</summary>
    private static SearchStatus StatusOf(StageEnd end) => end switch { StageEnd.Exhausted => SearchStatus.Exhausted, StageEnd.LocalOptimum => SearchStatus.LocalOptimum, StageEnd.Cancelled => SearchStatus.Cancelled, _ => SearchStatus.BudgetEnded };
}
