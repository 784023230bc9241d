using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>The rule-closed, span-walked, budgeted search of ADR 0014.
/// A cheap normalized floor judges every size; the reference pass judges
/// only the first rows of that floor order and resumes until the known
/// best covers the group key with return-ascending return-family rows
/// already judged (ADR 0011). A budget that ends first is Interrupted
/// with no candidate. The provider inside the budget must stay
/// deterministic and pay Cost(n) for a call with n open descriptors. The
/// unit declares no provider per family. This file is composition glue:
/// the family providers and the committed-candidate filter must succeed
/// before an explicit semantics version reaches its entry point. The
/// named boundaries are one provider per token union, one
/// departure-preserving adapter, the empty measurement token, opposite
/// return-to-worse-mixed family geometry, exact keys without exact
/// invocation, the single port carrier, and bounded wave terms, proposal
/// vectors, and the 768-entry fragment vocabulary. The three profiles
/// deal in displacements, and where a candidate family yields a
/// displacement its decision cannot compose, the boundary is the
/// adapter's: where a boundary declaration would need an out-of-scope
/// family ahead of it, that family is read as in the tree but declares
/// no grid, and a section whose own wave term is out of scope declares
/// no boundary in that direction, either way visibly in the trunk
/// column.</summary>
internal static partial class ThirdProfileSearch
{
    public const long ProviderCallUnits = 64;
    private const int UnitProposalCeiling = 96;
    private const int NewStage = 4;
    private const int LaneStage = 6;

    // A structural result is a composition of folded geometry. Its ranking
    // keys are not the lower token keys, and the rule has no fold-composition
    // contract, so it rejects rather than deciding orders.
    internal const int StructuralStage = 8;
    internal const string NoStructuralSlot =
        "named boundary: no structural slot in this build (the global-row multiway part and the region part offer none)";

    internal const string RegionMultiwayBoundary =
        "named boundary RegionMultiwayOutOfScope: a multiway family decision needs its multiway block inside the region slots, which this build does not compose; no region slot is offered";
    internal const string FoldedStructuralBoundary =
        "named boundary: the folded structural stages S2 regions and S4 regions wait for the fold composition contract";

    // isolation may read staged candidates from any thread, but no
    // conforming user guide is tagged isolated; the mode exists for a
    // caller that names the prefix. A phase E or tree-waves run is a
    // named boundary, and a versioned claim of this mode rejects through
    // the stale contract.
    internal const string IsolatedPrefix =
        "structural-isolated/1: phase E and tree-waves not run; never a production result";

    internal static bool CompleteKeyCovers(
        ProposalSlot best,
        ProposalSlot group,
        bool placing,
        long returnFamily,
        bool earlierRowsJudged,
        bool vectorsOpen = false)
    {
        // A complete key yields no margin early exit: the ascending
        // floor's own covering prefix settles the cross-family order
        // first, so a judgment after that prefix is too late.
        if (best.Gap != group.Gap ||
            best.Spacing != group.Spacing ||
            best.Arrangement != group.Arrangement ||
            best.Roles != group.Roles ||
            best.Forks != group.Forks ||
            best.Incoming != group.Incoming ||
            best.Constructions != group.Constructions)
        {
            // A key field that differs means best cannot decide this group's order, so the group
            // counts as covered and the stop does not wait on it.
            return true;
        }

        // One side carrying an open coordinate position iterates vectors:
        // a group whose side is still iterating is never covered, a
        // concluded side fixes its zero vector, and a best with one open
        // side a second group fixes contributes no early exit either.
        if (vectorsOpen)
        {
            return false;
        }

        // When not placing, a matching key always covers. When placing, it also needs the earlier
        // rows judged and best.Place no greater than the least place. For returnFamily 2 that
        // bound is -2.
        return !placing ||
               earlierRowsJudged &&
               !(best.Place > LeastPlace(returnFamily));
    }

    /// <summary>The return-ascending least place: zero in a one-row
    /// group, the negated offset in a two-row group.</summary>
    internal static int LeastPlace(long returnFamily)
    {
        // Non-positive families give 0. The int cast truncates a long that is outside the int
        // range.
        return returnFamily <= 0 ? 0 : -(int)returnFamily;
    }

    internal static GroupStop StopDecision(
        ProposalSlot? best,
        ProposalSlot group,
        bool placing,
        long returnFamily,
        bool earlierRowsJudged,
        bool floorRule,
        bool atFloor,
        bool vectorsOpen = false)
    {
        if (best is null ||
            CompleteKeyCovers(
                best,
                group,
                placing,
                returnFamily,
                earlierRowsJudged,
                vectorsOpen))
        {
            // The floor rule keeps the search going until the floor is reached, whether best is
            // covered or missing. Only after that does coverage choose between Stop and Defer.
            return floorRule && !atFloor ? GroupStop.Continue : GroupStop.Stop;
        }

        return floorRule && !atFloor ? GroupStop.Continue : GroupStop.Defer;
    }

    /// <summary>Conforming user guide consumer path 10: judge a group's
    /// remaining coordinate vectors in provider-reach row order, once
    /// enabled. The driver has none: zero is the documented value of
    /// every opened coordinate position, so no visible rule yet fixes
    /// the domains bound by the opener 1 rule, the draw and trunk bound
    /// by the full-structure providers' non-unit boundary, and the unit
    /// driver takes no coordinate position at all. Until then the
    /// vectorless zero identity keeps the reach empty and this walk
    /// unused; a future visible rule must invoke it with the exhaustive
    /// generator, the draw style where provider reach is not stated, the
    /// tentative stop, the group cap gated like the walk's own order,
    /// and global keys before moving a row.</summary>
    internal static T? JudgeRowVectors<T>(
        RowReach reach,
        Func<bool> charge,
        Func<OrdinalVector, T?> judge,
        Func<T> interrupted) where T : struct
    {
        // A snapshot whose top steps grew is read again just down to its
        // older floor, never from zero: a vector judged at the older
        // snapshot judges the same inside the grown one, since all three
        // providers are per-invocation deterministic and continuations
        // are judged once. The charge meters every row before judging;
        // the cap order comes from the tentative and group stops above.
        static bool Grew(int[] bounds, int[] judged)
        {
            for (var g = 0; g < bounds.Length; g++)
            {
                if (bounds[g] > judged[g]) return true;
            }

            return false;
        }

        static bool Inside(int[] rows, int[] judged)
        {
            for (var h = 0; h < rows.Length; h++)
            {
                if (rows[h] >= judged[h]) return false;
            }

            return true;
        }

        reach.ZeroVectorJudged();
        int[]? judged = null;
        while (reach.Domains is { } domains &&
               (judged is null || Grew(domains, judged)))
        {
            // Cloned so that the bounds saved as judged stay fixed even if the reach later returns
            // a grown array.
            var counts = (int[])domains.Clone();
            var rows = new int[counts.Length];
            while (NextVector(rows, counts))
            {
                // The charge comes before the Inside skip, so a row that was already judged still
                // costs budget. A failed charge returns the interrupted value instead of a partial
                // result.
                if (!charge())
                {
                    return interrupted();
                }

                if (judged is not null && Inside(rows, judged))
                {
                    continue;
                }

                // Copies the odometer state, because NextVector keeps mutating rows in place after
                // the judge returns.
                var outcome = judge(new OrdinalVector(rows.ToArray().ToImmutableArray()));
                if (outcome is not null)
                {
                    return outcome;
                }
            }

            // Records the bounds of the pass that has just completed. On the next pass, a vector
            // with every position below these bounds was already judged and is skipped, so only
            // rows reaching into the grown part get judged.
            judged = counts;
        }

        return null;
    }

    /// <summary>The provider-reach odometer: the last position varies
    /// fastest, zero in reach first.</summary>
    internal static bool NextVector(int[] v, IReadOnlyList<int> counts)
    {
        // Walks from the last position back, carrying on overflow. With counts {2,3} the order is
        // 00,01,02,10,11,12, and then false with v reset to all zeros. Any zero count makes the
        // first call fail without a vector.
        for (var i = v.Length - 1; i >= 0; i--)
        {
            if (++v[i] < counts[i]) return true;
            v[i] = 0;
        }

        return false;
    }

    // Checked arithmetic: decision terms leaving the representable
    // domain reject rather than wrap, and store no value of their own.
    private static Dyadic Add(Dyadic a, Dyadic b)
    {
        // Throws instead of clamping, so an out-of-range term aborts the decision and stores no
        // value.
        return Dyadic.TryAdd(a, b, out var sum) ? sum : throw new InvalidOperationException("sum outside the domain");
    }

    private static Dyadic Sub(Dyadic a, Dyadic b)
    {
        return Add(a, -b);
    }

    private static Dyadic Half(Dyadic a)
    {
        return a.TryScaleByPowerOfTwo(-1, out var half) ? half : throw new InvalidOperationException("half outside the domain");
    }

    public static List<SizeDescriptor> Descriptors(AdmittedContext context, DomainRequest request)
    {
        return Descriptors(context, request.Nodes);
    }

    /// <summary>One descriptor family for the request's node table,
    /// expanded per probe size (ADR 0008).</summary>
    public static List<SizeDescriptor> Descriptors(
        AdmittedContext context,
        ImmutableArray<NodeSpec> nodes,
        bool oneClassPerGroup = false)
    {
        var n = nodes.Length;
        // n minus the number of distinct kinds bounds the first index, so a table with one kind
        // per node yields only i = 0.
        var classes = nodes.Select(x => x.Kind).Distinct().Count();
        // Starts at 1, so every size keeps at least one line count even when no label text is
        // found.
        var jTop = 1;
        var byId = context.Records.Where(r => r.Kind ==
                                              CarrierKind.EdgeLabel).ToDictionary(r =>
            r.Id, r => r.Text ?? "", StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            if (byId.TryGetValue(node.Id.Value, out var text))
            {
                // The number of lines is the number of break opportunities plus one. For "a b  c"
                // that is 2 + 1 = 3.
                jTop = Math.Max(jTop, BreakOpportunities(text) + 1);
            }
        }

        var list = new List<SizeDescriptor>();
        // Produces (n - classes + 1) * jTop descriptors, for example 3 nodes of 2 kinds with jTop
        // 2 giving (0,1),(0,2),(1,1),(1,2). With oneClassPerGroup it produces jTop descriptors
        // with i = 0.
        for (var i = 0; i <= (oneClassPerGroup ? 0 : n - classes); i++)
        {
            for (var j = 1; j <= jTop; j++)
            {
                list.Add(new SizeDescriptor(i, j));
            }
        }

        return list;
    }

    /// <summary>Break opportunities in text: the maximal non-break runs
    /// preceded by a positive white-space run, counted against the
    /// normalization control classes.</summary>
    public static int BreakOpportunities(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var n = 0;
        var inContent = false;
        var awaitGap = false;
        foreach (var c in text)
        {
            // Line feed, vertical tab and carriage return reset the state, so content after a hard
            // break counts no opportunity until a later gap.
            if (c is '\n' or '\u000B' or '\r')
            {
                inContent = false;
                awaitGap = false;
                continue;
            }

            // No-break space, figure space and narrow no-break space count as content, so they
            // never open a break.
            if (char.IsWhiteSpace(c) &&
                c != '\u00A0' &&
                c != '\u2007' &&
                c != '\u202F')
            {
                // Leading white space opens no gap, so " a" counts 0 and "a b" counts 1.
                if (inContent)
                {
                    awaitGap = true;
                }

                continue;
            }

            if (awaitGap)
            {
                n++;
            }

            awaitGap = false;
            inContent = true;
        }

        return n;
    }

    /// <summary>The start cost of one sealing run: the scanned values of
    /// the geometry plus the coverage record's values.</summary>
    /// <exception cref="System.ArgumentNullException">Either argument
    /// null.</exception>
    public static long SealCost(string geometryJson, CoverageRecord coverage)
    {
        ArgumentNullException.ThrowIfNull(geometryJson);
        ArgumentNullException.ThrowIfNull(coverage);
        return ScanSeal(geometryJson).Values + coverage.Values;
    }

    internal static SealScan ScanSeal(string geometryJson)
    {
        ArgumentNullException.ThrowIfNull(geometryJson);
        long tokens = 0, geometryTokens = 0, labelBytes = 0, points = 0;
        var rootRouteField = false;
        var onPoints = false;
        var inRoutes = false;
        var reader = new Utf8JsonReader(
            System.Text.Encoding.UTF8.GetBytes(geometryJson),
            new JsonReaderOptions());
        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.PropertyName:
                    // Only the points under the root route field count as
                    // point units; routes, nodes, lanes and labels at depth 1
                    // are geometry.
                    if (reader.CurrentDepth == 1)
                    {
                        onPoints = false;
                        (rootRouteField, inRoutes) = (
                            reader.ValueTextEquals("routes"u8),
                            reader.ValueTextEquals("routes"u8) ||
                            reader.ValueTextEquals("nodes"u8) ||
                            reader.ValueTextEquals("lanes"u8) ||
                            reader.ValueTextEquals("labels"u8));
                    }
                    else if (reader.CurrentDepth == 3)
                    {
                        // A points name counts only at depth 3, meaning routes -> array -> route
                        // object -> points.
                        onPoints = rootRouteField && reader.ValueTextEquals("points"u8);
                    }

                    break;
                case JsonTokenType.StartObject:
                    // Counts each object element of a points array. Scalar or nested array
                    // elements are not counted.
                    if (onPoints && reader.CurrentDepth == 4)
                    {
                        points++;
                    }

                    break;
                case JsonTokenType.String:
                case JsonTokenType.Number:
                case JsonTokenType.True:
                case JsonTokenType.False:
                case JsonTokenType.Null:
                    tokens++;
                    // Every scalar value under the four geometry root fields is a geometry token.
                    // Label bytes count the raw UTF-8 span of strings, which still holds their
                    // escapes.
                    if (inRoutes)
                    {
                        geometryTokens++;
                        if (reader.TokenType == JsonTokenType.String)
                        {
                            labelBytes += reader.ValueSpan.Length;
                        }
                    }

                    break;
            }
        }

        return new SealScan(tokens, geometryTokens, labelBytes, points);
    }

    private static float DepartureOf(Result r) =>
        r.Row.Slot.D == Convention.DepartureDefault ? 14f : 8f;

    internal enum GroupStop
    {
        Continue,
        Stop,
        Defer
    }
}
