using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Three-way rebase of the close-time document (<c>afterStep</c>) onto the latest structure
/// (<c>mergeBase</c>). It replaces the logical nodes, edges and groups and the node, edge and layout
/// overrides. Every other field keeps the <c>afterStep</c> value.  An item added by the step survives.
/// An item the step's base knew but the latest structure removed is dropped, because removal wins.  An
/// item added elsewhere since the step's base is kept.  For an item present on all sides, each merged
/// field follows whichever side diverged from the step's base, and a tie goes to the
/// <c>afterStep</c> value.
/// </summary>
internal static class OwnStepRebase {
    /// <summary>
    /// Merged items appear in afterStep order, followed by items added elsewhere in mergeBase
    /// order. Other documents' ids are never rechecked, so a kept edge may name a node that was
    /// removed.
    /// </summary>
    public static TorsavanDocument Rebase(
        TorsavanDocument mergeBase,
        TorsavanDocument beforeStep,
        TorsavanDocument afterStep)
    {
        // All three documents are read field by field, so a null one fails here rather than
        // partway through the merge.
        ArgumentNullException.ThrowIfNull(mergeBase);
        ArgumentNullException.ThrowIfNull(beforeStep);
        ArgumentNullException.ThrowIfNull(afterStep);

        var nodes = RebaseItems(
            mergeBase.Logical.Nodes,
            beforeStep.Logical.Nodes,
            afterStep.Logical.Nodes,
            n => n.Id,
            (b, s, a) => a with {
                Label = Pick(b.Label, s.Label, a.Label),
                Kind = Pick(b.Kind, s.Kind, a.Kind),
                GroupId = Pick(b.GroupId, s.GroupId, a.GroupId)
            });
        var edges = RebaseItems(
            mergeBase.Logical.Edges,
            beforeStep.Logical.Edges,
            afterStep.Logical.Edges,
            e => e.Id,
            (b, s, a) => a with {
                From = Pick(b.From, s.From, a.From),
                To = Pick(b.To, s.To, a.To),
                Label = Pick(b.Label, s.Label, a.Label),
                FromAnchor = Pick(b.FromAnchor, s.FromAnchor, a.FromAnchor),
                ToAnchor = Pick(b.ToAnchor, s.ToAnchor, a.ToAnchor)
            });
        var groups = RebaseItems(
            mergeBase.Logical.Groups,
            beforeStep.Logical.Groups,
            afterStep.Logical.Groups,
            g => g.Id,
            (b, s, a) => a with {
                Label = Pick(b.Label, s.Label, a.Label),
                Kind = Pick(b.Kind, s.Kind, a.Kind),
                ParentGroupId = Pick(b.ParentGroupId, s.ParentGroupId, a.ParentGroupId),
                Orient = Pick(b.Orient, s.Orient, a.Orient),
                HdrPos = Pick(b.HdrPos, s.HdrPos, a.HdrPos)
            });

        // Overrides are rebuilt only for ids that survived the item rebase. An override whose node
        // was dropped is discarded with it.
        var nodeOverrides = RebaseOverrides(
            mergeBase.Overrides.Nodes,
            beforeStep.Overrides.Nodes,
            afterStep.Overrides.Nodes,
            nodes.Select(n => n.Id),
            (b, s, a) => {
                var fill = Pick(b?.Fill, s?.Fill, a?.Fill);
                // When the step has no override and no fill survives, the entry is left out. A
                // fresh override with only Fill set is never created for nothing.
                return a is null && fill is null ? null : (a ?? new NodeOverride()) with { Fill = fill };
            });
        var edgeOverrides = RebaseOverrides(
            mergeBase.Overrides.Edges,
            beforeStep.Overrides.Edges,
            afterStep.Overrides.Edges,
            edges.Select(e => e.Id),
            (b, s, a) => {
                var color = Pick(b?.Color, s?.Color, a?.Color);
                var style = Pick(b?.Style, s?.Style, a?.Style);
                var arrowEnd = Pick(b?.ArrowEnd, s?.ArrowEnd, a?.ArrowEnd);
                return a is null && color is null && style is null && arrowEnd is null
                    ? null
                    : (a ?? new EdgeOverride()) with {
                        Color = color,
                        Style = style,
                        ArrowEnd = arrowEnd
                    };
            });

        // Layout is a single optional value and not keyed by id, so it gets the same three-way
        // pick done inline.
        var layoutOverride = mergeBase.Overrides.Layout;
        var beforeLayout = beforeStep.Overrides.Layout;
        var afterLayout = afterStep.Overrides.Layout;
        var algorithm = Pick(layoutOverride?.Algorithm, beforeLayout?.Algorithm, afterLayout?.Algorithm);
        var direction = Pick(layoutOverride?.Direction, beforeLayout?.Direction, afterLayout?.Direction);
        var layout = afterLayout is null && algorithm is null && direction is null
            ? null
            : (afterLayout ?? new LayoutOverride()) with { Algorithm = algorithm, Direction = direction };

        return afterStep with {
            Logical = afterStep.Logical with {
                Nodes = nodes,
                Edges = edges,
                Groups = groups
            },
            Overrides = afterStep.Overrides with {
                Nodes = nodeOverrides,
                Edges = edgeOverrides,
                Layout = layout
            }
        };
    }

    /// <summary>
    /// Takes <paramref name="afterStep" /> when the step changed the value.  Otherwise it takes
    /// <paramref name="mergeBase" />.  When both sides moved, the step's value wins.
    /// </summary>
    private static string? Pick(string? mergeBase, string? beforeStep, string? afterStep) =>
        string.Equals(beforeStep, afterStep, StringComparison.Ordinal) ? mergeBase : afterStep;

    private static List<T> RebaseItems<T>(
        IReadOnlyList<T> mergeBase,
        IReadOnlyList<T> beforeStep,
        IReadOnlyList<T> afterStep,
        Func<T, string> id,
        Func<T, T, T, T> merge) where T : class
    {
        var mergeBaseById = IndexById(mergeBase, id);
        var beforeById = IndexById(beforeStep, id);
        var afterById = IndexById(afterStep, id);
        var rebased = new List<T>();
        foreach (var item in afterStep) {
            var itemId = id(item);
            // Both the latest structure and the step's base must hold the id before a three-way
            // merge runs. Missing from mergeBase but known to beforeStep means it was removed
            // elsewhere.
            if (mergeBaseById.TryGetValue(itemId, out var baseItem) && beforeById.TryGetValue(itemId, out var beforeItem)) {
                rebased.Add(merge(baseItem, beforeItem, item));
            } else if (!beforeById.ContainsKey(itemId)) {
                // Added by the step itself — survives.
                rebased.Add(item);
            }
            // else: present at the step's base but gone from the latest structure → removal wins.
        }

        // An id in afterStep was already handled above, so it is skipped here to avoid adding it
        // twice.
        foreach (var item in mergeBase) {
            var itemId = id(item);
            // An item the step itself deleted is in beforeStep, so it is not revived.
            if (!beforeById.ContainsKey(itemId) && !afterById.ContainsKey(itemId)) {
                // Added elsewhere since the step's base: keep it.
                rebased.Add(item);
            }
        }

        return rebased;
    }

    private static Dictionary<string, T> RebaseOverrides<T>(
        IReadOnlyDictionary<string, T> mergeBase,
        IReadOnlyDictionary<string, T> beforeStep,
        IReadOnlyDictionary<string, T> afterStep,
        IEnumerable<string> itemIds,
        Func<T?, T?, T?, T?> merge) where T : class
    {
        var rebased = new Dictionary<string, T>(StringComparer.Ordinal);
        // Ids come from the rebased item list, so duplicates there would only overwrite the same
        // key.
        foreach (var itemId in itemIds) {
            mergeBase.TryGetValue(itemId, out var baseItem);
            beforeStep.TryGetValue(itemId, out var beforeItem);
            afterStep.TryGetValue(itemId, out var afterItem);
            var merged = merge(baseItem, beforeItem, afterItem);
            if (merged is not null) {
                rebased[itemId] = merged;
            }
        }

        return rebased;
    }

    private static Dictionary<string, T> IndexById<T>(IEnumerable<T> items, Func<T, string> id)
    {
        var index = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var item in items) {
            // On duplicate ids the first occurrence wins and later ones are ignored for lookup.
            index.TryAdd(id(item), item);
        }

        return index;
    }
}
