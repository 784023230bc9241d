/*
 * ShapeGeometryAccessor reads and changes a shape's position, size, rotation, flip state,
 * adjustment values and stacking order through an IShapeGeometrySource. ComShapeGeometrySource
 * forwards each of those members straight to the PowerPoint COM shape, while the accessor holds
 * the argument checks, the flip-state comparison and the mapping from ZOrderCommand to the Office
 * enum. Tests can hand the accessor another source through the internal constructor.
 */
using System;
using OfficePlatform.Contracts;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice.Helpers;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Shape;

/// <summary>
/// Production source — wraps a <see cref="global::NetOffice.PowerPointApi.Shape"/> COM proxy. Pure pass-through; all validation lives in <see cref="ShapeGeometryAccessor"/>.
/// </summary>
internal sealed class ComShapeGeometrySource : IShapeGeometrySource
{
    /// <summary>
    /// The one COM proxy every member forwards to; nothing is cached, so each read goes back to
    /// PowerPoint.
    /// </summary>
    private readonly global::NetOffice.PowerPointApi.Shape _shape;

    public ComShapeGeometrySource(global::NetOffice.PowerPointApi.Shape shape)
    {
        _shape = shape ?? throw new ArgumentNullException(nameof(shape));
    }

    public float Left { get => _shape.Left; set => _shape.Left = value; }

    public float Top { get => _shape.Top; set => _shape.Top = value; }

    public float Width { get => _shape.Width; set => _shape.Width = value; }

    public float Height { get => _shape.Height; set => _shape.Height = value; }

    public float Rotation { get => _shape.Rotation; set => _shape.Rotation = value; }

    public void Flip(MsoFlipCmd cmd) => _shape.Flip(cmd);

    public void ZOrder(MsoZOrderCmd cmd) => _shape.ZOrder(cmd);

    /// <summary>
    /// The index reaches the Adjustments collection unchanged; the lower-bound check lives in
    /// ShapeGeometryAccessor.SetAdjustment.
    /// </summary>
    public void SetAdjustment(int oneBasedIndex, float value) => _shape.Adjustments[oneBasedIndex] = value;

    public float ReadAdjustment(int oneBasedIndex) => _shape.Adjustments[oneBasedIndex];

    /// <summary>
    /// Only msoTrue counts as flipped; every other tri-state value reads as false.
    /// </summary>
    public bool IsFlippedHorizontally => _shape.HorizontalFlip == MsoTriState.msoTrue;

    public bool IsFlippedVertically => _shape.VerticalFlip == MsoTriState.msoTrue;
}

/// <summary>
/// NetOffice-dependent geometry helper kept internal.
/// Callers go through <see cref="IShape"/>.
///
/// Two ctors: production takes a NetOffice Shape and wraps it; test ctor takes
/// <see cref="IShapeGeometrySource"/> for mock injection.
/// </summary>
internal sealed class ShapeGeometryAccessor
{
    private readonly IShapeGeometrySource _source;

    /// <summary>
    /// Production path: a null shape makes the ComShapeGeometrySource constructor throw
    /// ArgumentNullException.
    /// </summary>
    public ShapeGeometryAccessor(global::NetOffice.PowerPointApi.Shape shape)
        : this(new ComShapeGeometrySource(shape))
    {
    }

    internal ShapeGeometryAccessor(IShapeGeometrySource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>
    /// Builds a new ShapeGeometry from five separate source reads; flip state is not part of it and
    /// is read through ReadFlip instead.
    /// </summary>
    public ShapeGeometry Read()
    {
        return new ShapeGeometry(
            _source.Left,
            _source.Top,
            _source.Width,
            _source.Height,
            _source.Rotation);
    }

    public void SetPosition(float left, float top)
    {
        _source.Left = left;
        _source.Top = top;
    }

    public void SetSize(float width, float height)
    {
        _source.Width = width;
        _source.Height = height;
    }

    public void SetRotation(float degrees)
    {
        _source.Rotation = degrees;
    }

    /// <summary>
    /// Example: asking for (true, false) on a shape flipped only vertically flips horizontally
    /// (false differs from true) and flips vertically (true differs from false), ending at (true,
    /// false); a second identical call makes no Flip call.
    /// </summary>
    public void SetFlip(bool horizontal, bool vertical)
    {
        // Flip toggles the current state, so each axis is flipped only when its current state
        // differs from the requested one.
        if (horizontal != _source.IsFlippedHorizontally)
        {
            _source.Flip(MsoFlipCmd.msoFlipHorizontal);
        }
        if (vertical != _source.IsFlippedVertically)
        {
            _source.Flip(MsoFlipCmd.msoFlipVertical);
        }
    }

    public void SetAdjustment(int oneBasedIndex, float value)
    {
        // Indexes below 1 throw before any COM call, so 0 throws while 1 reaches Adjustments[1].
        if (oneBasedIndex < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(oneBasedIndex));
        }
        _source.SetAdjustment(oneBasedIndex, value);
    }

    public float ReadAdjustment(int oneBasedIndex)
    {
        if (oneBasedIndex < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(oneBasedIndex));
        }
        return _source.ReadAdjustment(oneBasedIndex);
    }

    public (bool HorizontalFlip, bool VerticalFlip) ReadFlip()
    {
        return (_source.IsFlippedHorizontally, _source.IsFlippedVertically);
    }

    public void SetZOrder(ZOrderCommand command)
    {
        var cmd = MapZOrder(command);
        _source.ZOrder(cmd);
    }

    /// <summary>
    /// Each of the four ZOrderCommand values has one MsoZOrderCmd counterpart; any other value,
    /// such as an undefined integer cast to the enum, throws ArgumentOutOfRangeException before the
    /// source is called.
    /// </summary>
    private static MsoZOrderCmd MapZOrder(ZOrderCommand command)
    {
        return command switch
        {
            ZOrderCommand.BringToFront => MsoZOrderCmd.msoBringToFront,
            ZOrderCommand.SendToBack => MsoZOrderCmd.msoSendToBack,
            ZOrderCommand.BringForward => MsoZOrderCmd.msoBringForward,
            ZOrderCommand.SendBackward => MsoZOrderCmd.msoSendBackward,
            _ => throw new ArgumentOutOfRangeException(nameof(command))
        };
    }
}
