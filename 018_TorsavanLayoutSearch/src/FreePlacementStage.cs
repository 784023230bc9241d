using System.Globalization;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

/// <summary>
/// free-placement/1: the free layout stage beside the grid stages of profile link-compact-lanes/5.
/// A request without obstacles or pins, sized through a content-need provider, that the grid
/// stages and the ladder leave undrawn gets the stage's drawing; with a ladder the stage runs
/// first under its own share and holds its drawing, and a grid drawing replaces it only when it
/// ranks ahead.
/// </summary>
internal static class FreePlacementStage
{
    /// <summary>The share of W the stage's first call takes without a recorded ladder.</summary>
    private const long OwnSizeShare = 64;

    /// <summary>The free layout rules the run's options leave on.</summary>
    public static FreeRules Rules(StructuralOptions opt) => FreeRules.Default with
    {
        SidewaysTail = !opt.WithoutSidewaysTail,
        ReadingFirst = !opt.WithoutReadingDirection,
        StrictReading = !opt.WithoutStrictReading,
        ReadingKinds = !opt.WithoutReadingKinds,
        Orientation = !opt.WithoutOrientation,
        LinesAgainstFlow = opt.WithLinesAgainstFlow,
        ClearanceEight = opt.WithClearanceEight,
        TextNeedSizing = !opt.WithoutTextBoxSizing,
        TurnAllowance = opt.ReadingTurnAllowance,
        FarBranches = opt.WithFarBranches,
        LaneBus = opt.WithLaneBus,
    };

    /// <summary>Whether the stage runs on the request: no obstacles, no pins, a known inner
    /// rectangle, content needs to size from and no diagnostic slot.</summary>
    public static bool InScope(AdmittedContext admitted, StructuralOptions opt, ISizeProvider provider)
        => provider is IContentNeedProvider && opt.DiagnosticSlot is null && admitted.ObstacleCount == 0
           && (admitted.Request.Pins is null || admitted.Request.Pins.Count == 0) && admitted.InnerRectangle() is not null;

    /// <summary>
    /// The stage's first call, before the grid stages: under a recorded ladder its whole ladder,
    /// otherwise the request's own size only, within the ceiling.
    /// </summary>
    public static FreeProgress First(AdmittedContext admitted, long ceiling, CancellationToken token, StructuralOptions opt,
        ISizeProvider provider, bool recorded)
    {
        var progress = Start(admitted, opt);
        progress.Continue(ceiling - progress.Spent, token, (ISyntheticSizeProvider)provider, ownSizeOnly: !recorded);
        return progress;
    }

    /// <summary>
    /// What the first call keeps of its ceiling from the grid stages: the whole ceiling when it
    /// stopped or left a size waiting, otherwise the work it spent.
    /// </summary>
    public static long Kept(FreeProgress? progress, long ceiling)
        => progress is null ? 0 : progress.Stopped || progress.Deferred ? ceiling : Math.Min(ceiling, progress.Spent);

    /// <summary>
    /// After the grid stages: a run that drew nothing gets the stage's drawing, the stage going on
    /// from where it stopped under the work the run left.
    /// </summary>
    public static StructuralLayoutResult After(StructuralLayoutResult result, AdmittedContext admitted, long cap,
        CancellationToken token, StructuralOptions opt, ISizeProvider provider, FreeProgress? progress)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Materialized is not null || !InScope(admitted, opt, provider))
            return result;
        progress ??= Start(admitted, opt);
        long spent = progress.Spent;
        if (!token.IsCancellationRequested && !progress.Done)
            progress.Continue(Math.Max(0L, cap - result.Spent - progress.Spent), token, (ISyntheticSizeProvider)provider, lastResort: true);
        if (progress.Held is not { } held)
            return result.WithWorkBeside(progress.Spent - spent, Note(progress, "no drawing"));
        return Published(result, held, progress, progress.Spent - spent, "the grid stages drew nothing");
    }

    /// <summary>
    /// A grid drawing against the stage's held one: the held drawing replaces it when it stands at
    /// less shrink within 0.2 bends per line more, or otherwise with fewer bends.
    /// </summary>
    public static StructuralLayoutResult Ranked(StructuralLayoutResult result, AdmittedContext admitted, long cap,
        CancellationToken token, StructuralOptions opt, ISizeProvider provider, FreeProgress? progress)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Materialized is not { } grid || progress?.Held is not { } held)
            return result;
        int gridSteps = Steps(admitted, result.UniformScale), heldSteps = held.Rung?.StepCount ?? int.MaxValue;
        int gridBends = grid.Routes.Sum(r => r.Points.Length - 2);
        double perLine = grid.Routes.Length == 0 ? 0 : (held.Drawn.Bends - gridBends) / (double)grid.Routes.Length;
        bool ahead = heldSteps > gridSteps ? perLine <= 0.2 : heldSteps == gridSteps && held.Drawn.Bends < gridBends;
        return ahead ? Published(result, held, progress, 0, "it ranks ahead of the grid stages' drawing") : result;
    }

    /// <summary>Whether the held drawing is folded at the ladder's last rung.</summary>
    public static bool LastRungFold(FreeProgress progress, FreeHeld held)
        => held.Drawn.Record is { Runs.Length: > 1 } && held.Rung is { } rung
           && progress.Read.UniformScales() is { IsEmpty: false } rungs && rung.StepCount >= rungs[^1].StepCount;

    /// <summary>
    /// The request sized by a content-need provider: each node in the least box of its kind's
    /// ratio, or of the given aspect, that holds its need at some line level, a provider call
    /// charged for each level asked, then adapted. Under <paramref name="shareClasses"/> the nodes
    /// of one kind share the kind's largest box. Null with the reason when a node has no need, the
    /// sizes are not admitted, the request is not adapted or the budget ends.
    /// </summary>
    public static (AdmittedContext Read, AdaptedRequest Request)? Sized(AdmittedContext read, ISyntheticSizeProvider provider,
        bool shareClasses, long budget, CancellationToken token, out long work, out string? why, (int P, int Q)? aspect = null)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(provider);
        long used = 0;
        why = null;
        var first = new StageBudget(budget, token);
        var plain = ContextAdapter.Adapt(read, StructuralScope.Convention, AdmissionCapability.NaturalReturns, first);
        used += first.Spent;
        if (plain.Adapted is not { } adapted)
        {
            why = plain.Refusal + ": " + plain.Detail;
            { work = used; return null; }
        }
        var boxes = new Dictionary<NodeId, (ShapeKind Kind, TextBox Box, Func<int, ScriptedNeed> Need)>();
        foreach (var node in adapted.SizedNodes)
        {
            ScriptedNeed? NeedAt(int level)
            {
                used += ThirdProfileSearch.ProviderCallUnits;
                return provider is IContentNeedProvider content
                    ? content.Need(read, node.Id, level)
                    : provider.Need(adapted, node.Id, level) is { } pair ? new ScriptedNeed(pair.Width, pair.Height, 1) : null;
            }
            int levels = provider is IContentNeedProvider counted ? counted.Levels(read, node.Id) : 1;
            var box = TextBoxSizing.Of(node.Kind, TextBoxSizing.LowerScale(read, node.Id, node.Kind), levels, NeedAt, aspect);
            if (used > budget || token.IsCancellationRequested)
            {
                why = "the sizing's budget of " + budget.ToString(CultureInfo.InvariantCulture) + " units ended";
                { work = used; return null; }
            }
            if (box is null)
            {
                why = "node " + node.Id.Value + " has no need at some line level";
                { work = used; return null; }
            }
            boxes[node.Id] = (node.Kind, box, level => NeedAt(level)!);
        }
        var sizings = new Dictionary<NodeId, NodeSizing>();
        foreach (var (id, (kind, box, need)) in boxes)
        {
            long scale = shareClasses ? boxes.Values.Where(b => b.Kind == kind).Max(b => b.Box.Scale) : box.Scale;
            sizings[id] = TextBoxSizing.InClassBox(kind, KindRatio.Box(kind, scale, aspect), box, need, aspect);
        }
        if (!read.WithNodeSizes(sizings).TryGetValue(out var sized))
        {
            why = "the sizes are not admitted";
            { work = used; return null; }
        }
        var second = new StageBudget(Math.Max(0L, budget - used), token);
        var outcome = ContextAdapter.Adapt(sized, StructuralScope.Convention, AdmissionCapability.NaturalReturns, second);
        used += second.Spent;
        if (outcome.Adapted is not { } request)
        {
            why = outcome.Refusal + ": " + outcome.Detail;
            { work = used; return null; }
        }
        work = used;
        return (sized, request);
    }

    private static FreeProgress Start(AdmittedContext admitted, StructuralOptions opt)
        => new(admitted, Rules(opt), opt.Relaxations) { Bank = opt.Bank };

    private static int Steps(AdmittedContext admitted, string? scale)
        => scale is null ? int.MaxValue : admitted.UniformScales().FirstOrDefault(s => s.Text == scale)?.StepCount ?? int.MaxValue;

    private static string Note(FreeProgress progress, string what)
        => "; free-placement/1: " + what + ", work " + progress.Spent.ToString(CultureInfo.InvariantCulture)
           + (progress.Notes.Count == 0 ? "" : " (" + string.Join("; ", progress.Notes) + ")");

    /// <summary>The run's result with the stage's held drawing published in place of its own.</summary>
    private static StructuralLayoutResult Published(StructuralLayoutResult result, FreeHeld held, FreeProgress progress,
        long work, string why) => new()
    {
        Scope = result.Scope,
        Outcome = result.StoppedByToken ? StructuralSearchOutcome.Cancelled : StructuralSearchOutcome.FirstValidInDeclaredOrder,
        Detail = result.Detail + Note(progress, held.Name + " published, " + why),
        Drawing = held.Certificate,
        Materialized = held.Drawing,
        DrawingContext = held.Published,
        DepartureLength = (float)Math.ScaleB((double)held.Departure.Mantissa, held.Departure.Exponent),
        UniformScale = held.Rung?.Text,
        FreePlacement = held.Drawn.Record,
        FreeBends = held.Drawn.Bends,
        FreeRouteLength = held.Drawn.RouteLength,
        ElapsedTicks = result.ElapsedTicks,
        Spent = result.Spent + work,
        UsableArea = result.UsableArea,
        LaneReading = result.LaneReading,
        ReturnLabels = result.ReturnLabels,
        Fingerprint = result.Fingerprint,
        StoppedByToken = result.StoppedByToken,
    };
}
