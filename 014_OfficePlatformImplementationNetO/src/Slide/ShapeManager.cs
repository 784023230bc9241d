/*
 * ShapeManager turns shape specs into slide shapes through an IShapeCollectionAdapter, with Bezier
 * curves built through FreeformBuilder on an IFreeformSessionFactory. When a lookup source is
 * supplied, each AddAutoShape, AddTextBox, AddPolyline and AddBezier call first looks for a shape
 * with the spec's name. A match is then either updated field by field through an IShape wrapper,
 * or deleted by name and created again when its type or path no longer matches. Every branch
 * leaves a breadcrumb in ErrorCapture naming the spec type and shape name. The methods share no
 * state between calls beyond the injected collaborators.
 */
using System;
using System.Collections.Generic;
using OfficePlatform.Contracts;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.Specs;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice.Diagnostics;
using OfficePlatform.Implementation.NetOffice.Helpers;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Creates slide shapes from ShapeSpec values.
/// NetOffice-dependent because it instantiates MsoAutoShapeType enum values;
/// stays internal so callers go through ISlide.
///
/// AutoShape, TextBox, Polyline and Bezier are idempotent by name: an existing
/// shape is updated in place, or deleted and recreated when its type (or, for
/// Polyline / Bezier, its path) no longer matches the spec.
/// Line always creates a new shape.
/// </summary>
internal sealed class ShapeManager
{
    private const int CornerRadiusAdjustmentIndex = 1; // PPT adj[1] = fractional corner radius; effective angular control only for round-corner rectangles.
    private const int MsoTextBoxShapeType = 17; // MsoShapeType.msoTextBox (1-based API value; ≠ Freeform 5).
    private const int MsoFreeformShapeType = 5; // Shape.Type for any Freeform created via BuildFreeform.
    /// <summary>
    /// Target of every creation call, including the corner-radius write on newly added auto shapes.
    /// </summary>
    private readonly IShapeCollectionAdapter _shapes;
    /// <summary>
    /// Used only when a Bezier is created.
    /// </summary>
    private readonly IFreeformSessionFactory _freeformFactory;
    /// <summary>
    /// When null, FindByName always returns null and every Add call creates a new shape; the
    /// production constructor and the two-argument constructor both leave it null.
    /// </summary>
    private readonly IShapeLookupSource? _lookupSource;
    private readonly IShapeDeleteAdapter? _deleteAdapter;
    /// <summary>
    /// Turns a lookup hit's native shape into an IShape, so the update paths can read and apply
    /// geometry, fill, line and text.
    /// </summary>
    private readonly Func<global::NetOffice.PowerPointApi.Shape, IShape>? _wrapShape;

    /// <summary>Production ctor.</summary>
    public ShapeManager(global::NetOffice.PowerPointApi.Slide slide)
        : this(new ComShapeCollectionAdapter(slide), new NetOfficeFreeformSessionFactory(slide))
    {
    }

    /// <summary>Test ctor without lookup (every Add creates a new shape).</summary>
    internal ShapeManager(IShapeCollectionAdapter shapes, IFreeformSessionFactory freeformFactory)
        : this(shapes, freeformFactory, lookupSource: null, deleteAdapter: null, wrapShape: null)
    {
    }

    /// <summary>Test ctor with lookup + delete adapters for name-based idempotency.</summary>
    internal ShapeManager(
        IShapeCollectionAdapter shapes,
        IFreeformSessionFactory freeformFactory,
        IShapeLookupSource? lookupSource,
        IShapeDeleteAdapter? deleteAdapter,
        Func<global::NetOffice.PowerPointApi.Shape, IShape>? wrapShape)
    {
        _shapes = shapes ?? throw new ArgumentNullException(nameof(shapes));
        _freeformFactory = freeformFactory ?? throw new ArgumentNullException(nameof(freeformFactory));
        // The idempotency collaborators must come as a set: once FindByName returns a match, which
        // needs a lookup source, the update and recreate branches dereference _deleteAdapter and
        // _wrapShape with the null-forgiving operator.
        if (lookupSource is not null && (deleteAdapter is null || wrapShape is null))
        {
            throw new ArgumentException("deleteAdapter and wrapShape must be provided when lookupSource is non-null.", nameof(lookupSource));
        }
        _lookupSource = lookupSource;
        _deleteAdapter = deleteAdapter;
        _wrapShape = wrapShape;
    }

    public global::NetOffice.PowerPointApi.Shape AddAutoShape(AutoShapeSpec spec)
    {
        if (spec is null)
        {
            throw new ArgumentNullException(nameof(spec));
        }

        // Decision order: no match creates a shape; a match whose native auto-shape type differs
        // from the spec's is deleted by name and then created again under that name; any other
        // match is updated in place and its existing native shape is returned.
        var existing = FindByName(spec.Name);
        if (existing is not null)
        {
            var handle = _wrapShape!(existing.NativeShape);
            // Both sides are compared as ints: the spec's ShapeType, mapped through MsoEnumMapper
            // and cast, against the handle's NativeAutoShapeType.
            var expectedMsoType = (int)MsoEnumMapper.ToMsoAutoShapeType(spec.ShapeType);
            if (handle.NativeAutoShapeType != expectedMsoType)
            {
                ErrorCapture.Breadcrumb($"Recreating {spec.GetType().Name}: '{spec.Name}' (type mismatch)", category: "com.shape-factory");
                _deleteAdapter!.Delete(spec.Name);
                return CreateNewAutoShape(spec);
            }
            ErrorCapture.Breadcrumb($"Updating {spec.GetType().Name}: '{spec.Name}' in-place", category: "com.shape-factory");
            UpdateAutoShapeInPlace(handle, spec);
            return existing.NativeShape;
        }

        ErrorCapture.Breadcrumb($"Creating {spec.GetType().Name}: '{spec.Name}'", category: "com.shape-factory");
        return CreateNewAutoShape(spec);
    }

    private void UpdateAutoShapeInPlace(IShape handle, AutoShapeSpec spec)
    {
        // Geometry is compared as one value, and only position and size are written back,
        // whichever field made the comparison fail.
        if (!handle.ReadGeometry().Equals(spec.Geometry))
        {
            handle.SetPosition(spec.Geometry.Left, spec.Geometry.Top);
            handle.SetSize(spec.Geometry.Width, spec.Geometry.Height);
        }
        // Fill, line and text follow one rule: a null spec value leaves the shape's current value
        // alone, and a write happens only when the value read back differs, so a repeat run with
        // the same spec makes no writes.
        if (spec.Fill is not null && !spec.Fill.Equals(handle.ReadFill()))
        {
            handle.ApplyFill(spec.Fill);
        }
        if (spec.Line is not null && !spec.Line.Equals(handle.ReadLine()))
        {
            handle.ApplyLine(spec.Line);
        }
        if (spec.Text is not null && !spec.Text.Equals(handle.ReadText()))
        {
            handle.ApplyText(spec.Text);
        }
        if (spec.CornerRadiusAdjustment is not null)
        {
            // Written unconditionally, without reading the current value back.
            handle.SetAdjustment(CornerRadiusAdjustmentIndex, spec.CornerRadiusAdjustment.Value);
        }
    }

    // Create-new AutoShape path. Reached for new names and for type-mismatch recreate.
    private global::NetOffice.PowerPointApi.Shape CreateNewAutoShape(AutoShapeSpec spec)
    {
        var msoType = MsoEnumMapper.ToMsoAutoShapeType(spec.ShapeType);
        var shape = _shapes.AddShape(
            msoType,
            spec.Name,
            spec.Geometry.Left,
            spec.Geometry.Top,
            spec.Geometry.Width,
            spec.Geometry.Height);
        // The corner-radius value goes through the collection adapter right after AddShape rather
        // than through the returned shape, and it is skipped when the spec has none.
        if (spec.CornerRadiusAdjustment is not null)
        {
            _shapes.ApplyAdjustment(CornerRadiusAdjustmentIndex, spec.CornerRadiusAdjustment.Value);
        }
        return shape;
    }

    private IShapeLookupEntry? FindByName(string name)
    {
        if (_lookupSource is null)
        {
            return null;
        }
        // Linear scan with an ordinal name match.
        var all = _lookupSource.GetAll();
        // The first ordinal match wins: "Box" and "box" count as different names, and when two
        // shapes share a name the earlier entry in GetAll's list is returned.
        for (var i = 0; i < all.Count; i++)
        {
            if (string.Equals(all[i].Name, name, StringComparison.Ordinal))
            {
                return all[i];
            }
        }
        return null;
    }

    public global::NetOffice.PowerPointApi.Shape AddTextBox(TextBoxSpec spec)
    {
        if (spec is null)
        {
            throw new ArgumentNullException(nameof(spec));
        }

        var existing = FindByName(spec.Name);
        if (existing is not null)
        {
            var handle = _wrapShape!(existing.NativeShape);
            var actualType = handle.NativeShapeType;
            // A name match that is not a text box, for example an auto shape with the spec's name,
            // is deleted and then created again as a text box.
            if (actualType != MsoTextBoxShapeType)
            {
                ErrorCapture.Breadcrumb($"Recreating {spec.GetType().Name}: '{spec.Name}' (type mismatch)", category: "com.shape-factory");
                _deleteAdapter!.Delete(spec.Name);
                return CreateNewTextBox(spec);
            }
            ErrorCapture.Breadcrumb($"Updating {spec.GetType().Name}: '{spec.Name}' in-place", category: "com.shape-factory");
            UpdateTextBoxInPlace(handle, spec);
            return existing.NativeShape;
        }

        ErrorCapture.Breadcrumb($"Creating {spec.GetType().Name}: '{spec.Name}'", category: "com.shape-factory");
        return CreateNewTextBox(spec);
    }

    // Create-new TextBox path. Reached for new names and for type-mismatch recreate.
    private global::NetOffice.PowerPointApi.Shape CreateNewTextBox(TextBoxSpec spec)
    {
        return _shapes.AddTextbox(
            spec.Name,
            spec.Geometry.Left,
            spec.Geometry.Top,
            spec.Geometry.Width,
            spec.Geometry.Height);
    }

    // Field-by-field update — geometry + text only.
    private void UpdateTextBoxInPlace(IShape handle, TextBoxSpec spec)
    {
        if (!handle.ReadGeometry().Equals(spec.Geometry))
        {
            handle.SetPosition(spec.Geometry.Left, spec.Geometry.Top);
            handle.SetSize(spec.Geometry.Width, spec.Geometry.Height);
        }
        if (!spec.Text.Equals(handle.ReadText()))
        {
            handle.ApplyText(spec.Text);
        }
    }

    public global::NetOffice.PowerPointApi.Shape AddPolyline(PolylineSpec spec)
    {
        if (spec is null)
        {
            throw new ArgumentNullException(nameof(spec));
        }
        // This check runs before the lookup, so a spec with fewer than two points throws without
        // ever deleting an existing shape.
        if (spec.Points.Count < 2)
        {
            throw new ArgumentException($"PolylineSpec '{spec.Name}' requires at least 2 points, but {spec.Points.Count} were provided.", nameof(spec));
        }

        var existing = FindByName(spec.Name);
        if (existing is not null)
        {
            var handle = _wrapShape!(existing.NativeShape);
            var actualType = handle.NativeShapeType;
            if (actualType != MsoFreeformShapeType)
            {
                ErrorCapture.Breadcrumb($"Recreating {spec.GetType().Name}: '{spec.Name}' (type mismatch)", category: "com.shape-factory");
                _deleteAdapter!.Delete(spec.Name);
                return CreateNewPolyline(spec);
            }
            // A matching type is not enough for a freeform: the points read from the shape are
            // compared with the spec's points through FreeformComparer.PathChanged, with 0.5 as
            // its last argument. A changed path means the shape is deleted and created again,
            // because the in-place update only touches the line style.
            if (FreeformComparer.PathChanged(handle.ReadPolylinePoints(), spec.Points, 0.5f))
            {
                ErrorCapture.Breadcrumb($"Recreating {spec.GetType().Name}: '{spec.Name}' (path changed)", category: "com.shape-factory");
                _deleteAdapter!.Delete(spec.Name);
                return CreateNewPolyline(spec);
            }
            ErrorCapture.Breadcrumb($"Updating {spec.GetType().Name}: '{spec.Name}' in-place", category: "com.shape-factory");
            UpdatePolylineInPlace(handle, spec);
            return existing.NativeShape;
        }

        ErrorCapture.Breadcrumb($"Creating {spec.GetType().Name}: '{spec.Name}'", category: "com.shape-factory");
        return CreateNewPolyline(spec);
    }

    // Create-new Polyline path. Bulk-delegates through IShapeCollectionAdapter.AddPolyline.
    private global::NetOffice.PowerPointApi.Shape CreateNewPolyline(PolylineSpec spec)
    {
        var sourcePts = spec.Points;
        // Example: points (10,20), (30,40), (50,60) become a 3×2 array whose row i holds X in
        // column 0 and Y in column 1, so flat[1,0] is 30 and flat[1,1] is 40.
        var flat = new float[sourcePts.Count, 2];
        for (var i = 0; i < sourcePts.Count; i++)
        {
            flat[i, 0] = sourcePts[i].X;
            flat[i, 1] = sourcePts[i].Y;
        }
        return _shapes.AddPolyline(spec.Name, flat);
    }

    public global::NetOffice.PowerPointApi.Shape AddLine(LineShapeSpec spec)
    {
        if (spec is null)
        {
            throw new ArgumentNullException(nameof(spec));
        }
        ErrorCapture.Breadcrumb($"Creating {spec.GetType().Name}: '{spec.Name}'", category: "com.shape-factory");
        // There is no name lookup here, so two calls with the same spec add two lines that carry
        // the same name.
        return _shapes.AddLine(spec.Name, spec.X1, spec.Y1, spec.X2, spec.Y2);
    }

    private void UpdatePolylineInPlace(IShape handle, PolylineSpec spec)
    {
        ApplyLineIfChanged(handle, spec.Line);
    }

    public global::NetOffice.PowerPointApi.Shape AddBezier(BezierSpec spec)
    {
        if (spec is null)
        {
            throw new ArgumentNullException(nameof(spec));
        }

        var existing = FindByName(spec.Name);
        if (existing is not null)
        {
            var handle = _wrapShape!(existing.NativeShape);
            var actualType = handle.NativeShapeType;
            if (actualType != MsoFreeformShapeType)
            {
                ErrorCapture.Breadcrumb($"Recreating {spec.GetType().Name}: '{spec.Name}' (type mismatch)", category: "com.shape-factory");
                _deleteAdapter!.Delete(spec.Name);
                return CreateNewBezier(spec);
            }
            // The spec's four points are compared with the shape's points in the order Start,
            // ControlPoint1, ControlPoint2, End.
            var bezierPoints = BezierSpecPoints(spec);
            if (FreeformComparer.PathChanged(handle.ReadPolylinePoints(), bezierPoints, 0.5f))
            {
                ErrorCapture.Breadcrumb($"Recreating {spec.GetType().Name}: '{spec.Name}' (path changed)", category: "com.shape-factory");
                _deleteAdapter!.Delete(spec.Name);
                return CreateNewBezier(spec);
            }
            ErrorCapture.Breadcrumb($"Updating {spec.GetType().Name}: '{spec.Name}' in-place", category: "com.shape-factory");
            UpdateBezierInPlace(handle, spec);
            return existing.NativeShape;
        }

        ErrorCapture.Breadcrumb($"Creating {spec.GetType().Name}: '{spec.Name}'", category: "com.shape-factory");
        return CreateNewBezier(spec);
    }

    // Create-new Bezier path (BezierSpec). Single cubic segment via FreeformBuilder as one CurvedSegment.
    private global::NetOffice.PowerPointApi.Shape CreateNewBezier(BezierSpec spec)
    {
        return new Helpers.FreeformBuilder(_freeformFactory)
            .Begin(spec.Start.X, spec.Start.Y)
            .AddSegment(new CurvedSegment(
                spec.ControlPoint1.X, spec.ControlPoint1.Y,
                spec.ControlPoint2.X, spec.ControlPoint2.Y,
                spec.End.X, spec.End.Y))
            .Build(spec.Name);
    }

    // Bezier update keeps the existing freeform when the rendered path matches. Line changes are applied in place; all other geometry fields are equal by the path check.
    private void UpdateBezierInPlace(IShape handle, BezierSpec spec)
    {
        ApplyLineIfChanged(handle, spec.Line);
    }

    // Shared Line-equality guard. Apply only when actual != spec.
    private static void ApplyLineIfChanged(IShape handle, LineSpec? specLine)
    {
        // A null Line means "leave as is", as in the auto-shape path.
        if (specLine is not null && !specLine.Equals(handle.ReadLine()))
        {
            handle.ApplyLine(specLine);
        }
    }

    // 4-point reading order: Start, ControlPoint1, ControlPoint2, End — the same points CreateNewBezier feeds to the CurvedSegment.
    private static IReadOnlyList<(float X, float Y)> BezierSpecPoints(BezierSpec spec)
    {
        return new[] { spec.Start, spec.ControlPoint1, spec.ControlPoint2, spec.End };
    }
}
