/*
 * SlideMetadataStore checks its key, value and prefix arguments for null, then forwards adding,
 * reading and deleting string key-value pairs to an ISlideMetadataSource. The production
 * constructor wraps the slide in a ComSlideMetadataSource, and the internal one accepts any
 * source. Deleting by prefix reads all keys once, then deletes each matching key.
 */
using System;
using OfficePlatform.Contracts;
using OfficePlatform.Implementation.NetOffice.Helpers;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Reserved — metadata API is currently scoped to shape level (<see cref="IShape.GetMetadata(string)"/>,
/// <c>SetMetadata</c>). Slide-level metadata is a deferred feature; this class remains in the internal
/// primitive for a future roadmap item.
/// </summary>
internal sealed partial class ComSlideMetadataSource : ISlideMetadataSource
{
    private readonly global::NetOffice.PowerPointApi.Slide _slide;

    public ComSlideMetadataSource(global::NetOffice.PowerPointApi.Slide slide)
    {
        _slide = slide ?? throw new ArgumentNullException(nameof(slide));
    }
}

/// <summary>
/// Reserved — see <see cref="ComSlideMetadataSource"/> for scope notes.
/// </summary>
internal sealed class SlideMetadataStore
{
    private readonly ISlideMetadataSource _source;

    public SlideMetadataStore(global::NetOffice.PowerPointApi.Slide slide)
        : this(new ComSlideMetadataSource(slide ?? throw new ArgumentNullException(nameof(slide))))
    {
    }

    internal SlideMetadataStore(ISlideMetadataSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public void SetProperty(string key, string value)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }
        // Key and value must both be non-null; empty strings reach the source unchanged.
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }
        _source.Add(key, value);
    }

    public string? GetProperty(string key)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }
        return _source.Get(key);
    }

    public void DeleteProperty(string key)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }
        _source.Delete(key);
    }

    /// <summary>
    /// Returns how many keys were deleted. Matching is ordinal and case-sensitive: the prefix "ab."
    /// deletes "ab.x" but not "AB.x", and an empty prefix matches, and deletes, every key.
    /// </summary>
    public int DeletePropertiesByPrefix(string prefix)
    {
        if (prefix is null)
        {
            throw new ArgumentNullException(nameof(prefix));
        }

        // Keys are fetched once up front, and each matching key then costs one Delete call on the
        // source.
        var allKeys = _source.GetAllKeys();
        var deletedCount = 0;
        foreach (var key in allKeys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                _source.Delete(key);
                deletedCount++;
            }
        }
        return deletedCount;
    }
}
