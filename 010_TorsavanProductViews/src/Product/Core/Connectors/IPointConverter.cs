namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// Converts slide points (y-down) to physical screen pixels for the overlays drawn over the slide.
/// </summary>
public interface IPointConverter
{
    /// <summary>Converts through the host's view; null when the slide view cannot be read.</summary>
    (float X, float Y)? PointsToScreen(float ptX, float ptY);

    /// <summary>Converts from the cached view origin and zoom; null when nothing is cached.</summary>
    (float X, float Y)? PointsToScreenViaCache(float ptX, float ptY);

    /// <summary>Re-reads the view origin so the cache follows scrolling; true when it moved.</summary>
    bool TrackViewOrigin();
}
