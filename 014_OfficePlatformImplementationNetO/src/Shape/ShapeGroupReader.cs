using System;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Shape;

/// <summary>
/// Production source — wraps a <see cref="global::NetOffice.PowerPointApi.Shape"/> COM proxy. The <c>ParentGroup.Name</c> accessor chain
/// is wrapped into a single <see cref="ParentGroupName"/> property so <see cref="ShapeGroupReader"/> can
/// short-circuit before evaluating COM (COM calls on unparented shapes throw).
/// </summary>
internal sealed class ComShapeGroupSource : IShapeGroupSource
{
    private readonly global::NetOffice.PowerPointApi.Shape _shape;

    public ComShapeGroupSource(global::NetOffice.PowerPointApi.Shape shape)
    {
        _shape = shape ?? throw new ArgumentNullException(nameof(shape));
    }

    public MsoTriState Child => _shape.Child;

    /// <summary>
    /// The null-conditional returns null when ParentGroup is null instead of dereferencing it.
    /// </summary>
    public string? ParentGroupName => _shape.ParentGroup?.Name;

    public MsoShapeType ShapeType => _shape.Type;

    public int GroupItemCount => _shape.GroupItems.Count;

    public object GetGroupItem(int oneBasedIndex) => _shape.GroupItems[oneBasedIndex];
}

/// <summary>
/// Read group-membership information for a shape — COM references stay out of <c>OfficePlatform.Contracts</c>.
///
/// Two ctors: production takes a NetOffice Shape and wraps it; test ctor takes
/// <see cref="IShapeGroupSource"/> for mock injection.
/// </summary>
internal sealed class ShapeGroupReader
{
    private readonly IShapeGroupSource _source;

    public ShapeGroupReader(global::NetOffice.PowerPointApi.Shape shape)
        : this(new ComShapeGroupSource(shape))
    {
    }

    internal ShapeGroupReader(IShapeGroupSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>True when this shape is a child of a group (i.e., has a ParentGroup).</summary>
    public bool IsChildOfGroup()
    {
        return _source.Child == MsoTriState.msoTrue;
    }

    /// <summary>Returns the parent group's name, or null if this shape is not in a group.</summary>
    public string? GetParentGroupName()
    {
        // The Child flag is checked first, so ParentGroup is only read for shapes that report
        // being a child.
        if (!IsChildOfGroup())
        {
            return null;
        }
        return _source.ParentGroupName;
    }

    /// <summary>True when THIS shape is itself a group (msoGroup).</summary>
    public bool IsGroup()
    {
        return _source.ShapeType == MsoShapeType.msoGroup;
    }

    /// <summary>Returns the number of child shapes in this group; 0 if this shape is not a group.</summary>
    public int GroupItemCount()
    {
        // GroupItems is only touched for group shapes; other shapes report 0 without a COM call.
        if (!IsGroup())
        {
            return 0;
        }
        return _source.GroupItemCount;
    }

    /// <summary>Gets a child shape from this group by 0-based index.</summary>
    public global::NetOffice.PowerPointApi.Shape GetGroupItem(int index)
    {
        if (!IsGroup())
        {
            throw new InvalidOperationException("Cannot get group items from a non-group shape.");
        }
        // The caller uses 0-based indexes and GroupItems is 1-based, so index 0 reads item 1. The
        // upper bound is not checked here.
        return (global::NetOffice.PowerPointApi.Shape)_source.GetGroupItem(index + 1);
    }
}
