/*
 * Deletes, reorders, groups and ungroups shapes on a slide, matching them by exact ordinal name.
 * ComShapeLifecycleSource reads the slide's Shapes collection into entry objects and wraps group
 * shapes as group entries. ShapeLifecycleManager works from a fresh GetAll snapshot on every call,
 * so nothing is kept between calls. Shapes that raise a COM error while being read are skipped and
 * logged as breadcrumbs instead of failing the whole call. Z-order failures are also logged and
 * swallowed.
 */
using NetOffice.PowerPointApi;
using OfficePlatform.Contracts.Results;
using OfficePlatform.Implementation.NetOffice.Diagnostics;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Wraps a single non-group shape; Name reads the COM shape on every access, so a rename shows up
/// at once.
/// </summary>
internal sealed class ComShapeLifecycleEntry : IShapeLifecycleEntry
{
    public ComShapeLifecycleEntry(global::NetOffice.PowerPointApi.Shape nativeShape)
    {
        NativeShape = nativeShape ?? throw new ArgumentNullException(nameof(nativeShape));
    }

    public string Name => NativeShape.Name;

    public global::NetOffice.PowerPointApi.Shape NativeShape { get; }

    public void Delete() => NativeShape.Delete();

    public void SetZOrder(int order)
    {
        try
        {
            // The integer is cast straight to MsoZOrderCmd with no range check; ArgumentException,
            // InvalidCastException and COMException are each logged and swallowed, so the caller
            // cannot tell a failed reorder from one that worked.
            NativeShape.ZOrder((global::NetOffice.OfficeApi.Enums.MsoZOrderCmd)order);
        }
        catch (ArgumentException ex)
        {
            ErrorCapture.Breadcrumb("SetZOrder failed: invalid argument", "com.shape-lifecycle", new Dictionary<string, string>
            {
                ["operation"] = "SetZOrder",
                ["exception"] = ex.GetType().Name,
            });
        }
        catch (InvalidCastException ex)
        {
            ErrorCapture.Breadcrumb("SetZOrder failed: invalid cast", "com.shape-lifecycle", new Dictionary<string, string>
            {
                ["operation"] = "SetZOrder",
                ["exception"] = ex.GetType().Name,
            });
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            ErrorCapture.Breadcrumb("SetZOrder failed: COM error", "com.shape-lifecycle", new Dictionary<string, string>
            {
                ["operation"] = "SetZOrder",
                ["exception"] = ex.GetType().Name,
                ["hresult"] = ex.HResult.ToString("X"),
            });
        }
    }
}

/// <summary>
/// Same behaviour as ComShapeLifecycleEntry, but for group shapes, and adds Ungroup.
/// </summary>
internal sealed class ComShapeLifecycleGroupEntry : IShapeLifecycleGroupEntry
{
    public ComShapeLifecycleGroupEntry(global::NetOffice.PowerPointApi.Shape groupShape)
    {
        NativeShape = groupShape ?? throw new ArgumentNullException(nameof(groupShape));
    }

    public string Name => NativeShape.Name;

    public global::NetOffice.PowerPointApi.Shape NativeShape { get; }

    public void Delete() => NativeShape.Delete();

    public void SetZOrder(int order)
    {
        try
        {
            NativeShape.ZOrder((global::NetOffice.OfficeApi.Enums.MsoZOrderCmd)order);
        }
        catch (ArgumentException ex)
        {
            ErrorCapture.Breadcrumb("SetZOrder failed: invalid argument", "com.shape-lifecycle", new Dictionary<string, string>
            {
                ["operation"] = "SetZOrder",
                ["exception"] = ex.GetType().Name,
            });
        }
        catch (InvalidCastException ex)
        {
            ErrorCapture.Breadcrumb("SetZOrder failed: invalid cast", "com.shape-lifecycle", new Dictionary<string, string>
            {
                ["operation"] = "SetZOrder",
                ["exception"] = ex.GetType().Name,
            });
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            ErrorCapture.Breadcrumb("SetZOrder failed: COM error", "com.shape-lifecycle", new Dictionary<string, string>
            {
                ["operation"] = "SetZOrder",
                ["exception"] = ex.GetType().Name,
                ["hresult"] = ex.HResult.ToString("X"),
            });
        }
    }

    public IReadOnlyList<IShapeLifecycleEntry> Ungroup()
    {
        // The children come back as a range indexed from 1 to Count; a child that raises
        // COMException while being wrapped is logged and left out, so the result can be shorter
        // than the range.
        var children = NativeShape.Ungroup();
        var merged = new List<IShapeLifecycleEntry>(children.Count);
        for (var i = 1; i <= children.Count; i++)
        {
            try
            {
                merged.Add(new ComShapeLifecycleEntry(children[i]));
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ErrorCapture.Breadcrumb("Ungroup failed for shape item", "com.shape-lifecycle", new Dictionary<string, string>
                {
                    ["operation"] = "Ungroup",
                    ["hresult"] = ex.HResult.ToString("X"),
                });
            }
        }

        return merged;
    }
}

/// <summary>
/// Reads the live slide every time; entries are not cached.
/// </summary>
internal sealed class ComShapeLifecycleSource : IShapeLifecycleSource
{
    private readonly global::NetOffice.PowerPointApi.Slide _slide;

    public ComShapeLifecycleSource(global::NetOffice.PowerPointApi.Slide slide)
    {
        _slide = slide ?? throw new ArgumentNullException(nameof(slide));
    }

    public IReadOnlyList<IShapeLifecycleEntry> GetAll()
    {
        var result = new List<IShapeLifecycleEntry>();
        // Count is read once before the loop, and indexes start at 1 as the COM collection
        // expects.
        var count = _slide.Shapes.Count;
        for (var i = 1; i <= count; i++)
        {
            try
            {
                var shape = _slide.Shapes[i];
                // The group check here is what lets the manager's Ungroup find groups with a plain
                // type test on the entry.
                result.Add(shape.Type == global::NetOffice.OfficeApi.Enums.MsoShapeType.msoGroup ? new ComShapeLifecycleGroupEntry(shape) : new ComShapeLifecycleEntry(shape));
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ErrorCapture.Breadcrumb($"Shape at index {i} unavailable", "com.shape-lifecycle", new Dictionary<string, string>
                {
                    ["hresult"] = ex.HResult.ToString("X"),
                    ["operation"] = "GetAll",
                });
            }
        }

        return result;
    }

    public IShapeLifecycleGroupEntry? Group(IEnumerable<string> names, string groupName)
    {
        if (groupName is null)
            throw new ArgumentNullException(nameof(groupName));

        // Ordinal set, so name case matters, and duplicate requested names collapse to one.
        var wanted = new HashSet<string>(
            names ?? throw new ArgumentNullException(nameof(names)),
            StringComparer.Ordinal);
        var indices = new List<int>();
        var count = _slide.Shapes.Count;
        for (var i = 1; i <= count; i++)
        {
            try
            {
                // Every shape whose name is in the set is collected, so two shapes that share a
                // requested name both join the group.
                if (wanted.Contains(_slide.Shapes[i].Name))
                    indices.Add(i);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ErrorCapture.Breadcrumb($"Shape at index {i} unavailable during group lookup", "com.shape-lifecycle", new Dictionary<string, string>
                {
                    ["hresult"] = ex.HResult.ToString("X"),
                    ["operation"] = "Group",
                });
            }
        }

        // Fewer than two matches returns null without grouping; for example, names {"a","b"} with
        // only "a" on the slide gives null. Requested names that are not on the slide are ignored
        // as long as at least two match.
        if (indices.Count < 2)
            return null;

        indices.Sort();
        // The matched one-based indexes form one range, which becomes a single new group shape and
        // is then given groupName.
        var grouped = _slide.Shapes.Range(indices.ToArray()).Group();
        grouped.Name = groupName;
        return new ComShapeLifecycleGroupEntry(grouped);
    }
}

internal sealed class ShapeLifecycleManager : IShapeDeleteAdapter
{
    private readonly IShapeLifecycleSource _source;

    /// <summary>
    /// Production constructor — backed by the COM slide.
    /// </summary>
    public ShapeLifecycleManager(global::NetOffice.PowerPointApi.Slide slide)
        : this(new ComShapeLifecycleSource(slide))
    {
    }

    /// <summary>
    /// Testable constructor — accepts any <see cref="IShapeLifecycleSource"/>.
    /// </summary>
    internal ShapeLifecycleManager(IShapeLifecycleSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <inheritdoc />
    public bool Delete(string name)
    {
        if (name is null)
            throw new ArgumentNullException(nameof(name));

        // Scans a fresh snapshot and deletes only the first ordinal match; later shapes with the
        // same name stay.
        var entry = _source.GetAll()
            .FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));

        // A missing name returns false and does not throw.
        if (entry is null)
            return false;

        entry.Delete();
        return true;
    }

    /// <inheritdoc />
    public DeleteResult Delete(IEnumerable<string> names)
    {
        if (names is null)
            throw new ArgumentNullException(nameof(names));

        // Where two shapes share a name the first is kept, the one Delete(name) would remove.
        var comShapes = _source.GetAll().DistinctBy(s => s.Name, StringComparer.Ordinal).ToDictionary(s => s.Name, StringComparer.Ordinal);
        var deleted = 0;
        var notFound = new List<string>();

        // An exception from Delete is not caught here and ends the batch, leaving earlier
        // deletions in place.
        foreach (var name in names)
        {
            if (comShapes.TryGetValue(name, out var entry))
            {
                entry.Delete();
                deleted++;
            }
            else
            {
                notFound.Add(name);
            }
        }

        // For example, with shapes "a" and "b" and names ["a","c"], this returns deleted 1 and
        // notFound ["c"].
        return new DeleteResult(deleted, notFound);
    }

    /// <inheritdoc />
    public int DeleteAllByPrefix(string prefix)
    {
        if (prefix is null)
            throw new ArgumentNullException(nameof(prefix));

        // Matches are copied to a list before any deletion; an empty prefix matches every shape
        // that GetAll returned.
        var toDelete = _source.GetAll()
            .Where(s => s.Name.StartsWith(prefix, StringComparison.Ordinal))
            .ToList();

        foreach (var entry in toDelete)
            entry.Delete();

        return toDelete.Count;
    }

    /// <inheritdoc />
    public int DeleteAll()
    {
        // The count covers only entries GetAll could read; shapes it skipped are neither deleted
        // nor counted.
        var all = _source.GetAll().ToList();
        foreach (var entry in all)
            entry.Delete();
        return all.Count;
    }

    /// <inheritdoc />
    public ZOrderResult ApplyZOrders(Dictionary<string, int> orders)
    {
        if (orders is null)
            throw new ArgumentNullException(nameof(orders));

        // This uses the default string comparer, which is ordinal; where two shapes share a name
        // the first is kept, as in the batch delete.
        var comShapes = _source.GetAll().DistinctBy(s => s.Name).ToDictionary(s => s.Name);
        var missing = new List<string>();
        var applied = 0;

        foreach (var pair in orders)
        {
            if (comShapes.TryGetValue(pair.Key, out var entry))
            {
                entry.SetZOrder(pair.Value);
                // Counts every shape that was found, even when SetZOrder logged and swallowed a
                // failure.
                applied++;
            }
            else
            {
                missing.Add(pair.Key);
            }
        }

        return new ZOrderResult(applied, missing);
    }

    /// <inheritdoc />
    public IShapeLifecycleGroupEntry Group(IEnumerable<string> names, string groupName)
    {
        if (names is null) throw new ArgumentNullException(nameof(names));
        if (groupName is null) throw new ArgumentNullException(nameof(groupName));

        // The source returns null when fewer than two names matched, and this turns that case into
        // InvalidOperationException.
        var grouped = _source.Group(names, groupName);
        if (grouped is null)
            throw new InvalidOperationException("Group operation returned null.");

        return grouped;
    }

    /// <inheritdoc />
    public IReadOnlyList<IShapeLifecycleEntry> Ungroup(string groupName)
    {
        if (groupName is null)
            throw new ArgumentNullException(nameof(groupName));

        // GetAll in ComShapeLifecycleSource makes group entries for group shapes; a name that is
        // missing or not a group gives an empty list.
        var target = _source.GetAll()
            .FirstOrDefault(s =>
                string.Equals(s.Name, groupName, StringComparison.Ordinal)) as IShapeLifecycleGroupEntry;

        if (target is not null)
            return target.Ungroup();

        return [];
    }
}
