using System;
using System.Collections.Generic;
using OfficePlatform.Contracts;
using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Per-shape snapshot captured by <see cref="SlideSnapshotStore.Snapshot"/>.
/// Immutable.
/// </summary>
internal sealed class ShapeSnapshot
{
    public ShapeSnapshot(
        FillSpec? fill,
        LineSpec? line,
        TextSpec? text,
        EffectsSpec effects,
        ShapeGeometry geometry)
    {
        Fill = fill;
        Line = line;
        Text = text;
        Effects = effects;
        Geometry = geometry;
    }

    public FillSpec? Fill { get; }
    public LineSpec? Line { get; }
    public TextSpec? Text { get; }
    public EffectsSpec Effects { get; }
    public ShapeGeometry Geometry { get; }
}

/// <summary>
/// In-memory store holding per-shape snapshots of the render target. No NetOffice
/// dependency — operates on plain value objects — but kept internal alongside the
/// other slide primitives so the class surface stays a cohesive group.
///
/// Snapshot is a "before edit" capture. The orchestration layer does not
/// automatically snapshot the target before user edits; that decision belongs
/// to the consumer.
/// </summary>
/// <remarks>
/// This class must stay internal; never reference it from a public-surface signature.
/// </remarks>
internal sealed class SlideSnapshotStore
{
    /// <summary>
    /// Keys are shape names compared ordinally; shapes with the same name overwrite each other's
    /// snapshot.
    /// </summary>
    private readonly Dictionary<string, ShapeSnapshot> _snapshots
        = new Dictionary<string, ShapeSnapshot>(StringComparer.Ordinal);

    /// <summary>
    /// Captures the current state of every supplied shape. Each snapshot replaces
    /// any earlier snapshot stored under the same name.
    /// </summary>
    public void Snapshot(IReadOnlyList<IShape> shapes)
    {
        // Shapes are read one by one and stored at once, so a failing read leaves earlier shapes
        // in the list already stored.
        foreach (var shape in shapes)
        {
            var snapshot = new ShapeSnapshot(
                fill: shape.ReadFill(),
                line: shape.ReadLine(),
                text: shape.ReadText(),
                effects: shape.ReadEffects(),
                geometry: shape.ReadGeometry());

            _snapshots[shape.Name] = snapshot;
        }
    }

    /// <summary>Returns the stored snapshot or null when none has been captured for <paramref name="shapeName"/>.</summary>
    public ShapeSnapshot? Get(string shapeName)
    {
        // On a miss, TryGetValue leaves snapshot null, which is the documented "none captured"
        // result.
        _snapshots.TryGetValue(shapeName, out var snapshot);
        return snapshot;
    }

    /// <summary>Drops every captured snapshot.</summary>
    public void Clear()
    {
        _snapshots.Clear();
    }
}
