/*
 * Finds slide shapes by exact name or by name prefix, comparing ordinally. ComSlideShapesAdapter
 * exposes the slide's Shapes collection by one-based index. ComShapeLookupSource turns that
 * collection into a list of name and shape entries, skipping and logging indexes that raise COM
 * errors. ShapeLocator searches a freshly built list on every call, and because results follow
 * collection order, the first match is the lowest-index shape.
 */
using NetOffice.PowerPointApi;
using OfficePlatform.Implementation.NetOffice.Diagnostics;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Thin adapter exposing a Slide's shape collection for name-based search.
/// </summary>
internal sealed class ComSlideShapesAdapter : IComSlideShapes
{
    private readonly global::NetOffice.PowerPointApi.Slide _slide;

    public ComSlideShapesAdapter(global::NetOffice.PowerPointApi.Slide slide)
    {
        _slide = slide ?? throw new ArgumentNullException(nameof(slide));
    }

    public int Count => _slide.Shapes.Count;

    /// <summary>
    /// Each call indexes the live collection again, so the name and the shape come from two
    /// separate COM lookups.
    /// </summary>
    public string GetName(int oneBasedIndex) => _slide.Shapes[oneBasedIndex].Name;

    public global::NetOffice.PowerPointApi.Shape GetShape(int oneBasedIndex) => _slide.Shapes[oneBasedIndex];
}

internal sealed class ShapeLookupEntry : IShapeLookupEntry
{
    public string Name { get; }

    public global::NetOffice.PowerPointApi.Shape? NativeShape { get; }

    public ShapeLookupEntry(string name, global::NetOffice.PowerPointApi.Shape? nativeShape)
    {
        // A null name throws ArgumentNullException here, and GetAll catches only COMException.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        NativeShape = nativeShape;
    }
}

internal sealed class ComShapeLookupSource : IShapeLookupSource
{
    private readonly IComSlideShapes _shapes;

    public ComShapeLookupSource(global::NetOffice.PowerPointApi.Slide slide)
        : this(new ComSlideShapesAdapter(slide ?? throw new ArgumentNullException(nameof(slide))))
    {
    }

    /// <exception cref="ArgumentNullException"><paramref name="shapes"/> is null.</exception>
    internal ComShapeLookupSource(IComSlideShapes shapes)
    {
        _shapes = shapes ?? throw new ArgumentNullException(nameof(shapes));
    }

    public IReadOnlyList<IShapeLookupEntry> GetAll()
    {
        var count = _shapes.Count;
        // The capacity comes from Count; skipped indexes leave the list shorter than that.
        var result = new List<IShapeLookupEntry>(count);
        for (var i = 1; i <= count; i++)
        {
            try
            {
                // The name and the shape are read separately, and a COMException from either one
                // skips that index entirely, so no entry is half filled.
                var name = _shapes.GetName(i);
                var shape = _shapes.GetShape(i);
                result.Add(new ShapeLookupEntry(name, shape));
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ErrorCapture.Breadcrumb($"Shape at index {i} unavailable", "com.shape-lookup", new Dictionary<string, string>
                {
                    ["hresult"] = ex.HResult.ToString("X"),
                });
            }
        }

        return result;
    }
}

internal sealed class ShapeLocator
{
    private readonly IShapeLookupSource _source;

    public ShapeLocator(global::NetOffice.PowerPointApi.Slide slide)
        : this(new ComShapeLookupSource(slide))
    {
    }

    /// <exception cref="ArgumentNullException"><paramref name="source"/> is null.</exception>
    internal ShapeLocator(IShapeLookupSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public IShapeLookupEntry? FindByName(string name)
    {
        if (name is null)
            throw new ArgumentNullException(nameof(name));

        // Takes a fresh snapshot on every call; with two shapes both named "Box", the one at the
        // lower index is returned.
        var snapshot = _source.GetAll();
        for (var i = 0; i < snapshot.Count; i++)
        {
            if (string.Equals(snapshot[i].Name, name, StringComparison.Ordinal))
                return snapshot[i];
        }

        return null;
    }

    public IShapeLookupEntry? FindFirstByPrefix(string prefix)
    {
        if (prefix is null)
            throw new ArgumentNullException(nameof(prefix));

        var snapshot = _source.GetAll();
        for (var i = 0; i < snapshot.Count; i++)
        {
            // An empty prefix matches the first shape, and on an empty slide the result is null.
            if (snapshot[i].Name.StartsWith(prefix, StringComparison.Ordinal))
                return snapshot[i];
        }

        return null;
    }

    public IReadOnlyList<IShapeLookupEntry> FindAllByPrefix(string prefix)
    {
        if (prefix is null)
            throw new ArgumentNullException(nameof(prefix));

        var snapshot = _source.GetAll();
        var matches = new List<IShapeLookupEntry>();
        for (var i = 0; i < snapshot.Count; i++)
        {
            if (snapshot[i].Name.StartsWith(prefix, StringComparison.Ordinal))
                matches.Add(snapshot[i]);
        }

        // Returns an empty list, not null, when nothing matches.
        return matches;
    }

    public IReadOnlyList<IShapeLookupEntry> GetAll()
        => _source.GetAll();

    public bool Exists(string name)
    {
        if (name is null)
            throw new ArgumentNullException(nameof(name));

        // Builds a full snapshot through FindByName, so the cost is the same as a lookup.
        return FindByName(name) is not null;
    }
}
