/*
 * Turns an immutable Overrides into editable node, edge and layout collections and later builds a
 * fresh Overrides from them. From copies the node and edge dictionaries and every constraint list,
 * so edits never reach the source. The override values themselves are records and are shared, not
 * cloned. Provenance is passed through unchanged in both directions and cannot be edited here.
 */
namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Mutable builder for <see cref="Overrides"/>.
/// </summary>
public sealed class MutableOverrides
{
    public Dictionary<string, NodeOverride> Nodes { get; }
    public Dictionary<string, EdgeOverride> Edges { get; }
    public MutableLayoutOverride Layout           { get; }

    /// <summary>
    /// Kept only so ToImmutable can hand it back; nothing in this class reads or changes it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, FieldProvenance>? _provenance;

    private MutableOverrides(
        Dictionary<string, NodeOverride> nodes,
        Dictionary<string, EdgeOverride> edges,
        MutableLayoutOverride            layout,
        IReadOnlyDictionary<string, FieldProvenance>? provenance)
    {
        Nodes       = nodes;
        Edges       = edges;
        Layout      = layout;
        _provenance = provenance;
    }

    public static MutableOverrides From(Overrides? source)
    {
        // A null source gives empty ordinal collections, no algorithm or direction, and null
        // provenance; ToImmutable on that result yields a null Layout.
        if (source is null)
            return new MutableOverrides(
                new Dictionary<string, NodeOverride>(StringComparer.Ordinal),
                new Dictionary<string, EdgeOverride>(StringComparer.Ordinal),
                new MutableLayoutOverride(null, null,
                    new Dictionary<string, List<LayoutConstraint>>(StringComparer.Ordinal)),
                provenance: null);

        // New dictionaries, so adding or removing keys leaves the source untouched.
        var nodes = new Dictionary<string, NodeOverride>(source.Nodes, StringComparer.Ordinal);
        var edges = new Dictionary<string, EdgeOverride>(source.Edges, StringComparer.Ordinal);
        var constraints = new Dictionary<string, List<LayoutConstraint>>(StringComparer.Ordinal);

        // A null source Layout leaves constraints empty.
        var sourceConstraints = source.Layout?.Constraints;
        if (sourceConstraints is not null)
        {
            // ToList gives each key its own list, so appends stay in the builder.
            foreach (var (k, v) in sourceConstraints)
                constraints[k] = v.ToList();
        }

        var layout = new MutableLayoutOverride(
            source.Layout?.Algorithm,
            source.Layout?.Direction,
            constraints);

        return new MutableOverrides(nodes, edges, layout, source.Provenance);
    }

    public Overrides ToImmutable()
    {
        // Layout stays null unless something is set. A key whose list is empty still counts,
        // because only the key count is checked.
        LayoutOverride? layout = null;
        if (Layout.Algorithm is not null
            || Layout.Direction is not null
            || Layout.Constraints.Count > 0)
        {
            // Constraints stays null when there are no keys, even if Algorithm or Direction is
            // set.
            Dictionary<string, IReadOnlyList<LayoutConstraint>>? constraints = null;
            if (Layout.Constraints.Count > 0)
            {
                constraints = new Dictionary<string, IReadOnlyList<LayoutConstraint>>(StringComparer.Ordinal);
                foreach (var (k, v) in Layout.Constraints)
                    constraints[k] = v.ToArray();
            }
            layout = new LayoutOverride(Layout.Algorithm, Layout.Direction, constraints);
        }

        return new Overrides(
            new Dictionary<string, NodeOverride>(Nodes, StringComparer.Ordinal),
            new Dictionary<string, EdgeOverride>(Edges, StringComparer.Ordinal),
            layout,
            _provenance);
    }

    /// <summary>
    /// mutate gets the stored override, or an all-null one, and its return value replaces the
    /// entry. For example, with "n1" absent and a mutate that sets Fill, the stored override has
    /// only Fill set. If mutate throws, the dictionary is left unchanged.
    /// </summary>
    public void UpdateNode(string id, Func<NodeOverride, NodeOverride> mutate)
    {
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("id required", nameof(id));
        ArgumentNullException.ThrowIfNull(mutate);

        var current = Nodes.GetValueOrDefault(id) ?? new NodeOverride();
        Nodes[id]   = mutate(current);
    }

    /// <summary>
    /// Same flow as UpdateNode, over Edges.
    /// </summary>
    public void UpdateEdge(string id, Func<EdgeOverride, EdgeOverride> mutate)
    {
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("id required", nameof(id));
        ArgumentNullException.ThrowIfNull(mutate);

        var current = Edges.GetValueOrDefault(id) ?? new EdgeOverride();
        Edges[id]   = mutate(current);
    }
}

/// <summary>
/// Algorithm and Direction can be reassigned, but the Constraints dictionary itself is fixed and
/// only its contents change.
/// </summary>
public sealed class MutableLayoutOverride
{
    public string? Algorithm { get; set; }
    public string? Direction { get; set; }
    public Dictionary<string, List<LayoutConstraint>> Constraints { get; }

    internal MutableLayoutOverride(
        string? algorithm,
        string? direction,
        Dictionary<string, List<LayoutConstraint>> constraints)
    {
        Algorithm   = algorithm;
        Direction   = direction;
        Constraints = constraints;
    }
}
