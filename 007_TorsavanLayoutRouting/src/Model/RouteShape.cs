/*
 * Turns a list of float route vertices into a validated orthogonal route with exact coordinates,
 * per-segment inks, a target arrow and overall bounds. TryCreate checks the points and builds
 * segments that must alternate axis, then derives the inks. On the first failure it returns null
 * with an error code and detail. Work is charged to the MeterGate: one unit for a too-short list,
 * otherwise one bulk admission ticked once per point, once per segment and once per ink.
 * ButtEndInk and RemainderInk are public helpers that TryCreate also uses to precompute the
 * end-specific inks stored on the shape.
 */
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using System.Collections.Immutable;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Built orthogonal route geometry, metadata, and ready conservative consumer shapes.</summary>
internal sealed class RouteShape
{
  /// <summary>
  /// Private, so within this file instances come only from TryCreate after every validation step
  /// has passed.
  /// </summary>
  private RouteShape(SceneEdge edge,
    Side fromSide,
    Side toSide,
    ImmutableArray<Point> points,
    ImmutableArray<ExactPoint> exactPoints,
    ImmutableArray<RouteSegment> segments,
    ImmutableArray<ConvexShape> inks,
    ConvexShape arrow,
    ConvexShape firstButtInk,
    ConvexShape lastButtInk,
    ConvexShape? sourceRemainderInk,
    ConvexShape? targetRemainderInk,
    ExactRect bounds)
  {
    Edge = edge;
    FromSide = fromSide;
    ToSide = toSide;
    Points = points;
    ExactPoints = exactPoints;
    Segments = segments;
    Inks = inks;
    Arrow = arrow;
    FirstButtInk = firstButtInk;
    LastButtInk = lastButtInk;
    SourceRemainderInk = sourceRemainderInk;
    TargetRemainderInk = targetRemainderInk;
    Bounds = bounds;
  }

  /// <summary>The source edge.</summary>
  public SceneEdge Edge { get; }

  /// <summary>The source edge's router index.</summary>
  public int EdgeIndex => Edge.Index;

  /// <summary>The source edge's identity.</summary>
  public string EdgeId => Edge.Id;

  /// <summary>The effective source-node side.</summary>
  public Side FromSide { get; }

  /// <summary>The effective target-node side.</summary>
  public Side ToSide { get; }

  /// <summary>The published finite route vertices.</summary>
  public ImmutableArray<Point> Points { get; }

  /// <summary>The exact binary values of the finite route vertices.</summary>
  public ImmutableArray<ExactPoint> ExactPoints { get; }

  /// <summary>The canonical exact segment views.</summary>
  public ImmutableArray<RouteSegment> Segments { get; }

  /// <summary>The semantic orthogonal segment count.</summary>
  public int SegmentCount => Segments.Length;

  /// <summary>The adjacent segment orientation changes.</summary>
  public int BendCount => Segments.Length - 1;

  /// <summary>The first segment.</summary>
  public RouteSegment FirstSegment => Segments[0];

  /// <summary>The last segment.</summary>
  public RouteSegment LastSegment => Segments[^1];

  /// <summary>The square-cap ink for each segment.</summary>
  public ImmutableArray<ConvexShape> Inks { get; }

  /// <summary>The analytic target arrow triangle.</summary>
  public ConvexShape Arrow { get; }

  /// <summary>The final first-segment ink with its interior cap square.</summary>
  public ConvexShape FirstButtInk { get; }

  /// <summary>The final last-segment ink with its interior cap square.</summary>
  public ConvexShape LastButtInk { get; }

  /// <summary>The endpoint-exempt source remainder ink.</summary>
  public ConvexShape? SourceRemainderInk { get; }

  /// <summary>The endpoint-exempt target remainder ink.</summary>
  public ConvexShape? TargetRemainderInk { get; }

  /// <summary>The exact bounds of every segment ink including the target arrow.</summary>
  public ExactRect Bounds { get; }

  /// <summary>Materializes a route shape, validates its coordinates and checks its cooperative budget.</summary>
  public static RouteShape? TryCreate(MeterGate gate,
    Scene scene,
    SceneEdge edge,
    Side fromSide,
    Side toSide,
    ImmutableArray<Point> points,
    out string? errorCode,
    out string? errorDetail)
  {
    // The out parameters start as null so a successful build reports no error; each failure path
    // sets both before returning null.
    errorCode = null;
    errorDetail = null;
    if (points.IsDefault || points.Length < 2)
    {
      // A missing or one-point list still costs one unit before the bulk admission is taken, so
      // rejected calls are not free.
      gate.Charge(1L);
      errorCode = "RoutePoints";
      errorDetail = "A route needs at least two points.";
      return null;
    }

    // The bulk admission is sized from the point count; the three loops below tick it, giving 3n-2
    // ticks for n points (n points, n-1 segments, n-1 inks).
    BulkAdmission admission = gate.AdmitBulk(1L, WorkUnits.RouteShapeBuild(points.Length));
    ImmutableArray<Point>.Builder publishedPoints = ImmutableArray.CreateBuilder<Point>(points.Length);
    ImmutableArray<ExactPoint>.Builder exactPoints = ImmutableArray.CreateBuilder<ExactPoint>(points.Length);
    for (int index = 0; index < points.Length; index++)
    {
      admission.Tick();
      Point point = points[index];
      // Checked before conversion, so ExactPoint.FromPoint only ever sees finite floats; the first
      // bad index is the one reported.
      if (!float.IsFinite(point.X) || !float.IsFinite(point.Y))
      {
        errorCode = "NonFiniteCoordinate";
        errorDetail = string.Create(
          System.Globalization.CultureInfo.InvariantCulture,
          $"Point {index} is not finite.");
        return null;
      }

      // Adding +0f turns a negative zero into positive zero under IEEE rounding, so published
      // coordinates never carry -0.
      publishedPoints.Add(new Point(point.X + 0f, point.Y + 0f));
      exactPoints.Add(ExactPoint.FromPoint(point));
    }

    int segmentCount = points.Length - 1;
    ImmutableArray<RouteSegment>.Builder segments = ImmutableArray.CreateBuilder<RouteSegment>(segmentCount);
    for (int index = 0; index < segmentCount; index++)
    {
      admission.Tick();
      ExactPoint start = exactPoints[index];
      ExactPoint end = exactPoints[index + 1];
      // Coincident exact points are rejected here, before RouteSegment.TryCreate runs, so they get
      // their own error code rather than "Orthogonal".
      if (start == end)
      {
        errorCode = "ZeroLengthSegment";
        errorDetail = string.Create(
          System.Globalization.CultureInfo.InvariantCulture,
          $"Points {index} and {index + 1} coincide.");
        return null;
      }

      // The two flags tell the segment whether another segment precedes it and whether another
      // follows it; for three points, segment 0 gets (false, true) and segment 1 gets (true,
      // false).
      if (!RouteSegment.TryCreate(
        index,
        start,
        end,
        index > 0,
        index < segmentCount - 1,
        out RouteSegment segment))
      {
        errorCode = "Orthogonal";
        errorDetail = string.Create(
          System.Globalization.CultureInfo.InvariantCulture,
          $"Segment {index} is not axis-aligned.");
        return null;
      }

      // Adjacent segments must differ in axis. This is what makes BendCount equal Segments.Length
      // - 1: every joint is a real turn.
      if (index > 0 && segments[index - 1].Axis == segment.Axis)
      {
        errorCode = "CollinearSegments";
        errorDetail = string.Create(
          System.Globalization.CultureInfo.InvariantCulture,
          $"Segments {index - 1} and {index} are collinear.");
        return null;
      }

      segments.Add(segment);
    }

    ImmutableArray<RouteSegment> builtSegments = segments.MoveToImmutable();
    ImmutableArray<ConvexShape>.Builder inks = ImmutableArray.CreateBuilder<ConvexShape>(segmentCount);
    ExactRect bounds = default;
    for (int index = 0; index < segmentCount; index++)
    {
      admission.Tick();
      ConvexShape ink = Shapes.SegmentInk(
        builtSegments[index].Start,
        builtSegments[index].End,
        CapStyle.Square,
        CapStyle.Square);
      inks.Add(ink);
      // The first ink replaces the default rectangle instead of being unioned with it, so a
      // default value never enlarges the bounds.
      bounds = index == 0 ? ink.Bounds : bounds.Union(ink.Bounds);
    }

    RouteSegment first = builtSegments[0];
    RouteSegment last = builtSegments[^1];
    // The arrow sits at the last vertex, pointing along the last segment's axis and sign, and its
    // bounds are folded into the route bounds.
    ConvexShape arrow = Shapes.Arrow(last.End, last.Axis, last.Sign);
    bounds = bounds.Union(arrow.Bounds);

    // With one segment, that segment is both first and last, so it gets square caps at both ends
    // and lastButtInk reuses the same shape.
    bool singleSegment = segmentCount == 1;
    ConvexShape firstButtInk = ButtEndInk(first, isFirst: true, isLast: singleSegment);
    ConvexShape lastButtInk = singleSegment ? firstButtInk : ButtEndInk(last, false, true);
    // The source end exempts the scene departure length D, and the target end exempts the fixed
    // target contact zone; either remainder may be null.
    ConvexShape? sourceRemainderInk = RemainderInk(first, true, scene.D);
    ConvexShape? targetRemainderInk = RemainderInk(last, false, GeometryConstants.TargetContactZone);

    return new RouteShape(edge,
      fromSide,
      toSide,
      publishedPoints.MoveToImmutable(),
      exactPoints.MoveToImmutable(),
      builtSegments,
      inks.MoveToImmutable(),
      arrow,
      firstButtInk,
      lastButtInk,
      sourceRemainderInk,
      targetRemainderInk,
      bounds);
  }

  /// <summary>Returns one ink for one route segment using the supplied end caps.</summary>
  public static ConvexShape ButtEndInk(RouteSegment segment, bool isFirst, bool isLast) =>
    Shapes.SegmentInk(segment.Start,
      segment.End,
      isFirst ? CapStyle.Square : CapStyle.Butt,
      isLast ? CapStyle.Square : CapStyle.Butt);

  /// <summary>Returns the ordinary port/bundle remainder for one endpoint of a segment.</summary>
  public static ConvexShape? RemainderInk(RouteSegment segment, bool fromStart, RouterDyadic exempt)
  {
    // The remainder is the part of the segment outside the exempt zone at the chosen endpoint,
    // extended by half a stroke past the opposite endpoint, with bounds ordered low to high.
    RouterDyadic half = GeometryConstants.HalfStroke;
    RouterDyadic along0;
    RouterDyadic along1;
    if (fromStart)
    {
      RouterDyadic before = segment.AlongStart;
      // From the start, the exempt zone runs forward along the travel direction. For example, with
      // sign +1, along 0 to 10, exempt 4 and a half stroke of 1, the remainder spans 4 to 11.
      RouterDyadic exemptStart = segment.Sign > 0 ? before + exempt : before - exempt;
      RouterDyadic remainderEnd = segment.Sign > 0 ? segment.AlongEnd + half : segment.AlongEnd - half;
      along0 = segment.Sign > 0 ? exemptStart : remainderEnd;
      along1 = segment.Sign > 0 ? remainderEnd : exemptStart;
    }
    else
    {
      // From the end, the exempt zone runs backwards from AlongEnd. With the same numbers, along0
      // is -1 and along1 is 6.
      RouterDyadic remainderStart = segment.AlongEnd;
      RouterDyadic exemptEnd = segment.Sign > 0 ? remainderStart - exempt : remainderStart + exempt;
      RouterDyadic after = segment.Sign > 0 ? segment.AlongStart - half : segment.AlongStart + half;
      along0 = segment.Sign > 0 ? after : exemptEnd;
      along1 = segment.Sign > 0 ? exemptEnd : after;
    }

    // An exempt length larger than the segment plus half a stroke inverts the interval, and then
    // no remainder ink exists; equal bounds still yield a zero-length rectangle.
    if (along0 > along1)
    {
      return null;
    }

    return ConvexShape.FromRect(
      Shapes.InkAlongRect(segment.Axis, segment.Track, along0, along1));
  }
}
