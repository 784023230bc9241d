using Flowcharts.Core.Models;

namespace Flowcharts.Core.Services;

/// <summary>
/// Containment-based swimlane membership, band-clamped: a shape belongs to the
/// band whose rect contains its centre, ties broken by nearest band centre.
/// </summary>
public static class LaneMembership
{
	/// <summary>The lane index meaning "in no lane".</summary>
	public const int None = -1;

	/// <summary>
	/// Resolves every shape's swimlane by containment, band-clamped. The walker this replaces leaked loose shapes into
	/// a lane by proximity — a shape parked beside a boundary picked up a nearby lane it does not sit in. The
	/// re-layouter threads this into its lane rect; the property selection runner threads the same result into its
	/// lookup, so the two can never disagree.
	/// </summary>
	public static Dictionary<string, int> Compute(
		IReadOnlyList<ExistingShapeInfo> shapes, IReadOnlyList<ExistingSwimlaneInfo> orderedLanes)
	{
		// Ordinal keys, so ids differing only in case stay separate; a repeated shape id keeps the
		// lane of its last occurrence.
		Dictionary<string, int> membership = new(shapes.Count, StringComparer.Ordinal);
		foreach (ExistingShapeInfo shape in shapes)
		{
			// Only the centre is tested, so a shape straddling a boundary belongs to the lane
			// holding its centre point, never to two lanes.
			membership[shape.Id] = IndexForCentre(
				shape.X + shape.Width / 2f, shape.Y + shape.Height / 2f, orderedLanes);
		}

		return membership;
	}

	/// <summary>The index of the band whose rect contains the given PowerPoint-coordinate point (nearest
	/// centre on ties), or <see cref="None"/> when no band contains it.</summary>
	public static int IndexForCentre(
		float centreX, float centreY, IReadOnlyList<ExistingSwimlaneInfo> orderedLanes)
	{
		int best = None;
		float bestDistance = float.MaxValue;
		for (int i = 0; i < orderedLanes.Count; i++)
		{
			ExistingSwimlaneInfo lane = orderedLanes[i];
			// Edges are inclusive, so a centre exactly on a shared boundary is contained by both
			// bands and the nearest-centre tie-break decides.
			bool contains = centreX >= lane.X && centreX <= lane.X + lane.Width
				&& centreY >= lane.Y && centreY <= lane.Y + lane.Height;
			if (!contains)
			{
				continue;
			}

			float deltaX = centreX - (lane.X + lane.Width / 2f);
			float deltaY = centreY - (lane.Y + lane.Height / 2f);
			// Squared distance is enough for comparing, and it avoids a square root.
			float distance = deltaX * deltaX + deltaY * deltaY;
			// Strict less-than keeps the earlier band on an exact tie, so lane order decides equal
			// distances.
			if (distance < bestDistance)
			{
				bestDistance = distance;
				best = i;
			}
		}

		// Stays None for an empty lane list or a centre outside every band.
		return best;
	}
}
