/*
 * Exposes three MCP tools. Each one fetches the current turn from the registered TorsavanMcpServer
 * and records its request on that turn's builder. setStyle maps the target kind and each change's
 * dim to typed records. It checks each change against the matching style registry, then appends a
 * single SetStyleOp. setLayout requires at least one of direction, spacing or constraints, copies
 * any constraints into wire entries and appends a SetLayoutOp. setIntent hands its text straight
 * to the builder. Bad input is reported as an ArgumentException whose message lists the accepted
 * values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Torsavan.Product.Core.Ai.Models.ChangeOps;
using Torsavan.Product.Core.Ai.Registries;
using Torsavan.Product.Core.Ai.Services;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace Torsavan.Product.Core.Ai.Mcp.Tools;

/// <summary>Styling + layout MCP tools: <c>setStyle</c>, <c>setLayout</c>, <c>setIntent</c>.</summary>
[McpServerToolType]
public static class StyleTools
{
    /// <summary>
    /// The op is appended only after the loop has checked every change, so one invalid change
    /// throws and nothing from the call is recorded. A node target given a color change and an edge
    /// target given color plus arrowhead changes both produce one op, holding one and two changes.
    /// </summary>
    [McpServerTool(Name = "setStyle", Title = "Set style",
        Idempotent = false, Destructive = false, OpenWorld = false, ReadOnly = false)]
    [Description("Write one or more semantic style changes against a node or edge. Bundle related dims into one call: a color change and an arrowhead change on the same edge are one setStyle with two changes. Never invent hex codes or style words; use semantic names from the per-product registry, which is the authority on which values each dim accepts. The exception: forward a user-typed literal (e.g. #FF5500) verbatim.")]
    public static void SetStyle(
        IServiceProvider services,
        StyleTargetInput target,
        IReadOnlyList<StyleChangeInput> changes,
        string? reason = null)
    {
        // The turn is fetched before any validation, so a failure to get a turn surfaces ahead of
        // input errors.
        TurnContext ctx = services.GetRequiredService<TorsavanMcpServer>().RequireTurn();

        // Resolve the target kind.
        StyleTarget resolvedTarget = target.Kind switch
        {
            "node" => new NodeStyleTarget(target.Id),
            "edge" => new EdgeStyleTarget(target.Id),
            _ => throw new ArgumentException(
                $"Unknown StyleTarget kind '{target.Kind}'. Use \"node\" or \"edge\".",
                nameof(target)),
        };

        // Validate each change against the registry and resolve the dim.
        var registries = services.GetRequiredService<TorsavanStyleRegistries>();
        // Each accepted input yields exactly one resolved change, so the list is sized to the
        // input count and keeps input order.
        var resolvedChanges = new List<StyleChange>(changes.Count);
        foreach (var input in changes)
        {
            // Dim matching is exact and case-sensitive, so "Color" falls to the throwing arm,
            // before the target-compatibility check runs.
            StyleDimRegistry registry = input.Dim switch
            {
                "color" => registries.Color,
                "line" => registries.Line,
                "arrowhead" => registries.Arrowhead,
                _ => throw new ArgumentException(
                    $"Unknown StyleChange dim '{input.Dim}'. Use \"color\" | \"line\" | \"arrowhead\".",
                    nameof(changes)),
            };

            // Dim-vs-target compatibility. Nodes carry only "color"; a line or
            // arrowhead change on a node is nonsense.
            if (!ConflictResolver.IsDimSupportedForTarget(target.Kind, input.Dim))
            {
                // The error is attributed to the changes argument rather than the target, because
                // the dim in one change is what is rejected.
                throw new ArgumentException(
                    $"The '{input.Dim}' dimension is not supported on a {target.Kind}. " +
                    "Nodes accept only 'color'; edges accept 'color', 'line', and 'arrowhead'.",
                    nameof(changes));
            }

            if (!ConflictResolver.IsKnownStyleValue(input.Value, registry))
            {
                // Ordinal sorting gives the message a stable order of values, independent of how
                // the registry stores its set.
                string semanticList = string.Join(", ",
                    registry.SemanticValues.OrderBy(v => v, StringComparer.Ordinal));
                // The hex hint is added only when the dim's registry defines a literal pattern.
                string literalSuffix = registry.LiteralPattern is null
                    ? ""
                    : ", or a literal #RRGGBB hex";
                throw new ArgumentException(
                    $"Unknown {input.Dim} value '{input.Value}'. Use one of: {semanticList}{literalSuffix}.",
                    nameof(changes));
            }

            // The value is carried into the typed change exactly as given, so a user-typed literal
            // reaches the op unchanged.
            StyleChange resolved = input.Dim switch
            {
                "color" => new ColorChange(input.Value),
                "line" => new LineChange(input.Value),
                "arrowhead" => new ArrowheadChange(input.Value),
                _ => throw new ArgumentException(
                    $"Unknown StyleChange dim '{input.Dim}'. Use \"color\" | \"line\" | \"arrowhead\".",
                    nameof(changes)),
            };
            resolvedChanges.Add(resolved);
        }

        // All changes for the target share one op and one reason.
        ctx.Builder.AppendSetStyle(new SetStyleOp(
            Target: resolvedTarget,
            Changes: resolvedChanges,
            Reason: reason));
    }

    /// <summary>
    /// Only an argument check runs before the turn is fetched, so an empty call fails without
    /// touching the turn. A call carrying only repositionPinned=true still throws, because the flag
    /// alone does not count as a layout request.
    /// </summary>
    [McpServerTool(Name = "setLayout", Title = "Set layout",
        Idempotent = false, Destructive = false, OpenWorld = false, ReadOnly = false)]
    [Description("Re-run the diagram layout. Set direction and / or spacing and / or per-node ordering constraints. Never call this for pixel positioning — the AI does not write coordinates. User-dragged nodes stay pinned on a same-axis re-run; a direction change that flips the lane axis (e.g. TD↔LR) repositions all nodes, since their pinned coordinates are in the old orientation.")]
    public static void SetLayout(
        IServiceProvider services,
        [Description("TB | BT | LR | RL | auto. Omit to keep the current direction.")]
        string? direction = null,
        [Description("compact | normal | loose | optimized. Omit for normal.")]
        string? spacing = null,
        [Description("Set true ONLY after the user confirms they want their manually-dragged nodes repositioned on a SAME-AXIS re-run. Omit/false keeps manual positions pinned for same-axis re-runs. A direction change that flips the lane axis (e.g. TD↔LR) always repositions pinned nodes regardless of this flag.")]
        bool repositionPinned = false,
        IReadOnlyList<SetLayoutConstraintInput>? constraints = null,
        string? reason = null)
    {
        // A valid call carries at least one of direction / spacing / constraints.
        if (direction is null && spacing is null && (constraints is null || constraints.Count == 0))
        {
            throw new ArgumentException(
                "setLayout requires at least one of direction, spacing, or constraints.");
        }

        TurnContext ctx = services.GetRequiredService<TorsavanMcpServer>().RequireTurn();

        // This stays null when constraints are absent or empty, so an empty list is never passed
        // on.
        IReadOnlyList<SetLayoutConstraintEntry>? wireConstraints = null;
        if (constraints is { Count: > 0 })
        {
            var list = new List<SetLayoutConstraintEntry>(constraints.Count);
            foreach (var c in constraints)
            {
                // Target id, relation and anchor id are copied as given, with no check against the
                // diagram here.
                list.Add(new SetLayoutConstraintEntry(c.TargetId, c.Relation, c.AnchorId));
            }
            wireConstraints = list;
        }

        // This tool always writes a diagram-wide layout. Direction and spacing are passed through
        // unchanged, and null means "keep current" or the default.
        ctx.Builder.AppendSetLayout(new SetLayoutOp(
            Direction: direction,
            Spacing: spacing,
            RepositionPinned: repositionPinned,
            Constraints: wireConstraints,
            Reason: reason));
    }

    [McpServerTool(Name = "setIntent", Title = "Set turn intent",
        Idempotent = true, Destructive = false, OpenWorld = false, ReadOnly = false)]
    [Description("The one sentence the user reads in the chat for this turn, in the language the user wrote in. Say what you did, or why you did not do it. Called once per turn; truncated to 200 chars.")]
    public static void SetIntent(
        IServiceProvider services,
        [Description("One plain-text sentence, in the language the user wrote in (e.g. \"Added a finance review step before approval\").")]
        string text)
    {
        // The text goes to the builder unchanged, so any trimming or length limit is not applied
        // in this method.
        TurnContext ctx = services.GetRequiredService<TorsavanMcpServer>().RequireTurn();
        ctx.Builder.SetIntent(text);
    }
}
