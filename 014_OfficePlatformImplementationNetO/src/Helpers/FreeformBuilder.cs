/*
 * Builds a freeform PowerPoint shape from a start point and a sequence of straight or cubic curve
 * segments. FreeformBuilder enforces the call order: Begin once, then any number of AddSegment
 * calls, then Build once. It hands each step to an IFreeformSession obtained from its
 * IFreeformSessionFactory. The default factory opens a PowerPoint freeform builder on a slide, and
 * NetOfficeFreeformSession drives that COM object by reflection, finding methods by name and
 * unwrapping exceptions thrown inside them. Coordinates arrive as doubles and are narrowed to
 * float at this boundary.
 */
using System;
using System.Linq;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;
using OfficePlatform.Implementation.NetOffice.Diagnostics;

namespace OfficePlatform.Implementation.NetOffice.Helpers;

public sealed class FreeformBuilder
{
    private readonly IFreeformSessionFactory _sessionFactory;
    /// <summary>
    /// Null until Begin runs; AddSegment and Build check it to enforce the call order.
    /// </summary>
    private IFreeformSession? _session;
    /// <summary>
    /// Set once Build starts; from then on every public method throws through EnsureNotBuilt.
    /// </summary>
    private bool _built;

    public FreeformBuilder(global::NetOffice.PowerPointApi.Slide slide) : this(new NetOfficeFreeformSessionFactory(slide))
    {
    }

    /// <summary>
    /// Accepts any IFreeformSessionFactory, so the call-order rules do not depend on the NetOffice
    /// factory.
    /// </summary>
    internal FreeformBuilder(IFreeformSessionFactory sessionFactory)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
    }

    public FreeformBuilder Begin(double startX, double startY)
    {
        EnsureNotBuilt();
        if (_session != null)
            throw new InvalidOperationException("Begin has already been called.");

        _session = _sessionFactory.Begin((float)startX, (float)startY);
        return this;
    }

    public FreeformBuilder AddSegment(IVisualSegment segment)
    {
        EnsureNotBuilt();
        if (_session == null)
            throw new InvalidOperationException("Begin must be called before AddSegment.");

        if (segment == null)
            throw new ArgumentNullException(nameof(segment));

        // Dispatches on the runtime segment type, reading each tuple as (x, y). A StraightSegment
        // sends only its end point; a CurvedSegment sends both control points and then the end.
        switch (segment)
        {
            case StraightSegment straight:
                _session.AddStraight((float)straight.End.Item1, (float)straight.End.Item2);
                break;
            case CurvedSegment curved:
                _session.AddCurve(
                    (float)curved.Control1.Item1,
                    (float)curved.Control1.Item2,
                    (float)curved.Control2.Item1,
                    (float)curved.Control2.Item2,
                    (float)curved.End.Item1,
                    (float)curved.End.Item2);
                break;
            default:
                throw new InvalidOperationException($"Unsupported visual segment type '{segment.GetType().Name}'.");
        }

        return this;
    }

    public global::NetOffice.PowerPointApi.Shape Build(string name)
    {
        EnsureNotBuilt();
        if (_session == null)
            throw new InvalidOperationException("Begin must be called before Build.");

        // Marked built before the session converts the freeform, so if that conversion throws, the
        // builder still cannot be retried.
        _built = true;
        return _session.Build(name);
    }

    private void EnsureNotBuilt()
    {
        if (_built)
            throw new InvalidOperationException("FreeformBuilder cannot be reused after Build().");
    }
}

internal sealed class NetOfficeFreeformSessionFactory : IFreeformSessionFactory
{
    private readonly global::NetOffice.PowerPointApi.Slide _slide;

    public NetOfficeFreeformSessionFactory(global::NetOffice.PowerPointApi.Slide slide)
    {
        _slide = slide ?? throw new ArgumentNullException(nameof(slide));
    }

    public IFreeformSession Begin(float startX, float startY)
    {
        // The freeform starts at the given point with corner editing; the session keeps the
        // returned COM builder untyped.
        var builder = _slide.Shapes.BuildFreeform(MsoEditingType.msoEditingCorner, startX, startY);
        return new NetOfficeFreeformSession(builder);
    }
}

internal sealed class NetOfficeFreeformSession : IFreeformSession
{
    /// <summary>
    /// Held as object and driven only by reflection; _builderType caches its runtime type for
    /// method lookup.
    /// </summary>
    private readonly object _comBuilder;
    private readonly Type _builderType;

    public NetOfficeFreeformSession(object comBuilder)
    {
        _comBuilder = comBuilder ?? throw new ArgumentNullException(nameof(comBuilder));
        _builderType = _comBuilder.GetType();
    }

    public void AddStraight(float endX, float endY)
    {
        // A straight segment uses automatic editing and passes only the end point, four arguments
        // in all.
        InvokeVoid("AddNodes", MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, endX, endY);
    }

    public void AddCurve(float control1X, float control1Y, float control2X, float control2Y, float endX, float endY)
    {
        // A curve segment uses corner editing and passes both control points before the end, eight
        // arguments in all. Invoke uses that count to pick an AddNodes overload.
        InvokeVoid(
            "AddNodes",
            MsoSegmentType.msoSegmentCurve,
            MsoEditingType.msoEditingCorner,
            control1X,
            control1Y,
            control2X,
            control2Y,
            endX,
            endY);
    }

    public global::NetOffice.PowerPointApi.Shape Build(string name)
    {
        // ConvertToShape ends the freeform and returns the new shape, which is then given the
        // requested name.
        var shape = (global::NetOffice.PowerPointApi.Shape)Invoke("ConvertToShape");
        shape.Name = name;
        return shape;
    }

    private void InvokeVoid(string methodName, params object[] args)
    {
        Invoke(methodName, args);
    }

    private object Invoke(string methodName, params object[] args)
    {
        // Looks up public methods by exact name. A single match is used as is. With several
        // matches, the first whose parameter count equals args.Length wins, otherwise the first
        // one found; e.g. AddStraight's four arguments select a four-parameter AddNodes if one
        // exists. No match throws.
        var candidates = _builderType.GetMethods()
            .Where(m => m.Name == methodName)
            .ToArray();

        System.Reflection.MethodInfo? method = null;
        if (candidates.Length == 1)
        {
            method = candidates[0];
        }
        else if (candidates.Length > 1)
        {
            method = candidates.FirstOrDefault(m => m.GetParameters().Length == args.Length) ?? candidates[0];
        }

        if (method == null)
            throw new InvalidOperationException($"Method '{methodName}' was not found on NetOffice freeform builder.");

        object? result;
        try
        {
            ErrorCapture.Breadcrumb($"Invoking COM method: {methodName}", "com.freeform");
            result = method.Invoke(_comBuilder, args);
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Rethrows the COM call's own exception with its original stack trace, instead of the
            // reflection wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw; // unreachable but satisfies compiler
        }

        // A void method yields null from Invoke and passes this check; a null from a method with a
        // return type is treated as a failure.
        if (result == null && method.ReturnType != typeof(void))
            throw new InvalidOperationException($"Method '{methodName}' returned null unexpectedly.");

        return result!;
    }
}
