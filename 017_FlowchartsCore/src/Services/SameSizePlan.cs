using Flowcharts.Core.Models;

namespace Flowcharts.Core.Services;

/// <summary>
/// A selected shape the resolve step would resize: where its box lands. Left/Top are the outline origin,
/// recentred on the shape's own current centre; Width/Height are the reference dims the target adopts.
/// </summary>
public sealed record SameSizeTarget(
	string Id, float Left, float Top, float Width, float Height);

/// <summary>
/// How the same-size op resolves: the reference shape's own anchors and the selected shapes off that size
/// (the reference itself excluded, shapes without anchors skipped, and shapes already within the
/// per-dimension tolerance of the reference size skipped).
/// </summary>
public sealed record SameSizeResolution(FlowchartShapeAnchorData Reference, IReadOnlyList<SameSizeTarget> Targets);

/// <summary>
/// The same-size op's target resolution: the per-selected-shape decision (which shapes resize, where their
/// boxes land) as a pure function of the reference anchors and the shape's own anchors, with the COM-side
/// pieces (the anchor scan, the rect writes) as callers, so the command runner and the no-COM tests share
/// every rule.
/// </summary>
public static class SameSizePlan
{
	/// <summary>
	/// Resolves the same-size targets from the reference id, the selected outline order, and the document's
	/// <see cref="FlowchartShapeAnchorData"/>. Null only when the reference anchor is absent. The landing
	/// box is the reference's outline size centred on the target's own anchor centre. Selected ids with no
	/// anchor, repeated ids and the reference itself are skipped.
	/// </summary>
	public static SameSizeResolution? Resolve(
		string referenceId,
		IEnumerable<string> selectedIds,
		IReadOnlyList<FlowchartShapeAnchorData> anchors,
		float tolerancePt)
	{
		FlowchartShapeAnchorData? reference = FindAnchor(anchors, referenceId);
		if (reference is null)
		{
			return null;
		}

		List<SameSizeTarget> targets = new();
		// Seeding with the reference id skips the reference even if it was selected, and the same
		// set drops repeated ids.
		HashSet<string> seen = new(StringComparer.Ordinal) { referenceId };
		foreach (string id in selectedIds)
		{
			if (!seen.Add(id))
			{
				continue;
			}

			FlowchartShapeAnchorData? anchor = FindAnchor(anchors, id);
			if (
				anchor is null
				||
				(MathF.Abs(anchor.Width - reference.Width) <= tolerancePt
				 && MathF.Abs(anchor.Height - reference.Height) <= tolerancePt))
			{
				continue;
			}

			float centreX = anchor.X + anchor.Width / 2f;
			float centreY = anchor.Y + anchor.Height / 2f;
			// The new box is centred on the shape's current centre, so resizing does not shift it.
			targets.Add(new(id, centreX - reference.Width / 2f, centreY - reference.Height / 2f,
				reference.Width, reference.Height));
		}

		return new(reference, targets);
	}

	/// <summary>
	/// Linear scan returning the first match, so a duplicated anchor id resolves to its earliest
	/// entry.
	/// </summary>
	private static FlowchartShapeAnchorData? FindAnchor(
		IReadOnlyList<FlowchartShapeAnchorData> anchors, string id)
	{
		foreach (FlowchartShapeAnchorData anchor in anchors)
		{
			if (string.Equals(anchor.Id, id, StringComparison.Ordinal))
			{
				return anchor;
			}
		}

		return null;
	}
}
