namespace OfficePlatform.Implementation.NetOffice.Helpers
{
    /// <summary>
    /// A single parsed command from a freeform spec's SVG-style path string.
    /// <para>
    /// PowerPoint's <c>FreeformBuilder.AddNodes</c> only accepts a flat
    /// <c>MsoSegmentType</c> array — it has no concept of Bezier control
    /// points. Path strings authored in SVG style (with <c>C</c>/<c>S</c>
    /// curve verbs) are therefore parsed into this abstract form first,
    /// which the handler can then decompose into vertices and segment types
    /// for the actual COM call.
    /// </para>
    /// </summary>
    /// <seealso cref="StraightSegment"/>
    /// <seealso cref="CurvedSegment"/>
    public interface IVisualSegment
    {
        /// <summary>
        /// Callers branch on this flag to choose the segment type rather than testing the concrete
        /// class.
        /// </summary>
        bool IsCurved { get; }
    }

    /// <summary>
    /// A straight line segment ending at <paramref name="End"/>. Corresponds
    /// to an SVG <c>L</c>/<c>H</c>/<c>V</c> command.
    /// </summary>
    public sealed class StraightSegment : IVisualSegment
    {
        public (double X, double Y) End { get; }
        public bool IsCurved => false;

        public StraightSegment(double endX, double endY)
        {
            // The start point is not stored, so each segment implicitly begins where the previous
            // one ended.
            End = (endX, endY);
        }
    }

    /// <summary>
    /// A cubic Bezier curve segment. <paramref name="Control1"/> applies to
    /// the segment's start point and <paramref name="Control2"/> applies to
    /// <paramref name="End"/>. Corresponds to an SVG <c>C</c>/<c>S</c>
    /// command. Decomposed by <c>FreeFormHandler</c> into
    /// <c>MsoSegmentType.msoSegmentCurve</c> for COM.
    /// </summary>
    public sealed class CurvedSegment : IVisualSegment
    {
        public (double X, double Y) Control1 { get; }
        public (double X, double Y) Control2 { get; }
        public (double X, double Y) End { get; }
        public bool IsCurved => true;

        public CurvedSegment(double control1X, double control1Y,
                             double control2X, double control2Y,
                             double endX, double endY)
        {
            // Control1 shapes the curve near its start and Control2 shapes it near End, so
            // swapping them changes the curve.
            Control1 = (control1X, control1Y);
            Control2 = (control2X, control2Y);
            End = (endX, endY);
        }
    }
}
