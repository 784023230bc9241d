using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Helpers
{
    /// <summary>
    /// Seam around <c>NetOffice.PowerPointApi.FreeformBuilder</c> so
    /// unit tests can drive <c>FreeFormHandler.Add</c> without a live COM
    /// instance. The real implementation is the one place that still touches
    /// <c>CreateFreeformBuilder</c>, <c>AddNodes</c>, and <c>Convert</c>.
    /// </summary>
    internal interface IFreeformSession
    {
        /// <summary>
        /// Coordinates are passed as float, so double values from parsed segments lose precision
        /// here.
        /// </summary>
        void AddStraight(float endX, float endY);
        void AddCurve(float control1X, float control1Y,
                      float control2X, float control2Y,
                      float endX, float endY);
        /// <summary>
        /// Build ends the session and returns the shape. The session is not meant to take more
        /// nodes afterwards.
        /// </summary>
        global::NetOffice.PowerPointApi.Shape Build(string name);
    }

    internal interface IFreeformSessionFactory
    {
        /// <summary>
        /// The start point is fixed when the session begins, so later nodes only supply end and
        /// control points.
        /// </summary>
        IFreeformSession Begin(float startX, float startY);
    }
}
