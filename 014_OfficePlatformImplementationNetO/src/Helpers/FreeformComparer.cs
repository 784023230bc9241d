using System;
using System.Collections.Generic;

namespace OfficePlatform.Implementation.NetOffice.Helpers
{
    /// <summary>
    /// Pure C# comparison utility for freeform point sets — no COM dependency, no .NET 8+ APIs.
    /// <para>
    /// Used by <c>FreeFormHandler.EnsureFreeformPath</c> to decide whether the existing shape's
    /// path matches the spec before destroying and recreating. Compares bounding boxes rather than
    /// raw point lists because the spec uses normalised unit-space points while the .pptx stores
    /// actual inch coordinates — the starting reference point differs but the shape outline is the
    /// same when bounding boxes are equal within tolerance.
    /// </para>
    /// </summary>
    internal static class FreeformComparer
    {
        /// <summary>
        /// Returns <c>true</c> if the existing freeform path differs meaningfully from the spec.
        /// <para>
        /// Compares bounding boxes (min/max X and Y) rather than absolute coordinates, because
        /// <c>existingPoints</c> are stored in inch coordinates while <c>specPoints</c> are in
        /// normalised unit space — the absolute values differ even when the shape outline is
        /// identical. Point count mismatch is always treated as "changed" regardless of bounds.
        /// </para>
        /// </summary>
        /// <param name="existingPoints">
        /// Vertex coordinates read from the shape via <c>IShapePropertyReader.ReadPolylinePoints()</c>.
        /// Values are in inch coordinates as stored in the .pptx file.
        /// </param>
        /// <param name="specPoints">
        /// Vertex coordinates from the freeform spec (unit space, typically 0.0–1.0).
        /// </param>
        /// <param name="tolerance">
        /// Maximum allowed difference in bounding box extent (in unit-space) before the paths are
        /// considered changed. Default <c>0.5</c> — absorbs minor floating-point rounding differences.
        /// </param>
        /// <returns>
        /// <c>true</c>  — paths differ and the shape must be destroyed and recreated.<br/>
        /// <c>false</c> — paths are equivalent within tolerance; leave the shape in place.
        /// </returns>
        public static bool PathChanged(
            IReadOnlyList<(float X, float Y)> existingPoints,
            IReadOnlyList<(float X, float Y)> specPoints,
            float tolerance = 0.5f)
        {
            // Both lists are checked before any count test, so a null on either side throws rather
            // than being read as "changed".
            if (existingPoints == null) throw new ArgumentNullException(nameof(existingPoints));
            if (specPoints == null) throw new ArgumentNullException(nameof(specPoints));

            // Two empty lists are reported as changed, so an empty path is always rebuilt rather
            // than kept.
            if (existingPoints.Count == 0 && specPoints.Count == 0)
                return true;

            // A vertex count mismatch wins over the bounds test: four points versus five is
            // "changed" even when the boxes match exactly.
            if (existingPoints.Count != specPoints.Count)
                return true;

            // Both lists are non-empty at this point, because the equal-count check has already
            // rejected the case where only one side was empty.
            ComputeBoundingBox(existingPoints, out float eMinX, out float eMinY, out float eMaxX, out float eMaxY);
            ComputeBoundingBox(specPoints, out float sMinX, out float sMinY, out float sMaxX, out float sMaxY);

            // Each edge is compared on its own against the tolerance. With the default of 0.5,
            // existing X from 0.2 to 1.0 and spec X from 0.0 to 1.0 differ by 0.2 per edge, so
            // that axis counts as unchanged.
            return Math.Abs(eMinX - sMinX) > tolerance ||
                   Math.Abs(eMinY - sMinY) > tolerance ||
                   Math.Abs(eMaxX - sMaxX) > tolerance ||
                   Math.Abs(eMaxY - sMaxY) > tolerance;
        }

        /// <summary>
        /// The caller must pass at least one point, because the seed values are read from index 0
        /// and an empty list would throw.
        /// </summary>
        private static void ComputeBoundingBox(
            IReadOnlyList<(float X, float Y)> points,
            out float minX, out float minY, out float maxX, out float maxY)
        {
            minX = points[0].X;
            minY = points[0].Y;
            maxX = points[0].X;
            maxY = points[0].Y;

            // The loop starts at 1 because point 0 already seeded all four extremes. A single
            // point gives a zero-size box.
            for (int i = 1; i < points.Count; i++)
            {
                float x = points[i].X;
                float y = points[i].Y;
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }
        }
    }
}
