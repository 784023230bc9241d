using Flowcharts.Core.Models;

namespace Flowcharts.Core.Services;

/// <summary>
/// A sized box: where a no-wrap shape's outline lands horizontally.
/// </summary>
/// <param name="Left">Left edge, PowerPoint points.</param>
/// <param name="Width">Width, PowerPoint points.</param>
public readonly record struct NoWrapWidthTarget(float Left, float Width);

/// <summary>
/// The per-shape fit record across the fixed-point pass's iterations.
/// </summary>
/// <param name="Floor">The floor width, carried forward across iterations.</param>
/// <param name="LastWidth">The last width verified to fit, PowerPoint points.</param>
public readonly record struct NoWrapFitRecord(float Floor, float LastWidth);

/// <summary>
/// The plan's verdict for one iteration: the sized target (<c>null</c> only when no width should change)
/// and the fit record to carry forward.
/// </summary>
public readonly record struct NoWrapFitPlan(NoWrapWidthTarget? Target, NoWrapFitRecord Record);

/// <summary>
/// The no-wrap fixed-point sub-pass's target policy: a pure decision with the COM-side pieces (the fit
/// reads, the outline writes) as callers, so the command runner and the no-COM tests share every rule. A
/// shape whose one-line text outgrew its frame gets its OWN frame widened about its centre. Later passes
/// re-measure; a pass whose measurement is unchanged may only tighten back toward the floor.
/// </summary>
public static class NoWrapWidthPlan
{
	/// <summary>
	/// The frame width a no-wrap shape needs: the measured line width plus both margins, over the
	/// text-area width fraction (a non-positive fraction counts as 1). Shared by the sizing plan and the
	/// verify probe, so neither re-derives the rule.
	/// </summary>
	public static float RequiredWidth(NoWrapTextFit fit)
	{
		// A zero or negative fraction would divide by zero or flip the sign, so it falls back to
		// the whole frame width.
		float fraction = fit.TextAreaWidthFraction > 0f ? fit.TextAreaWidthFraction : 1f;
		// Example: a 90pt line with 7.2pt margins each side over a 0.8 fraction needs (90 + 14.4)
		// / 0.8 = 130.5pt.
		return (fit.LineWidth + fit.MarginLeft + fit.MarginRight) / fraction;
	}

	/// <summary>
	/// Plans one shape from one iteration's measurement.
	/// </summary>
	/// <param name="fit">The shape's held outline and the measured fit (wrap off).</param>
	/// <param name="record">The fit record across earlier iterations (<c>null</c> on the shape's first one).</param>
	/// <param name="tolerancePt">
	/// The layout tolerance doing two jobs: it decides whether this iteration's width is unchanged from
	/// the last verified one (then this iteration may only tighten), and it is the slack nothing else
	/// moves for.
	/// </param>
	/// <param name="minWidth">The absolute minimum frame width, PowerPoint points.</param>
	/// <returns>The verdict: no target once nothing should change, the shape is settled.</returns>
	public static NoWrapFitPlan Plan(
		NoWrapTextFit fit,
		NoWrapFitRecord? record,
		float tolerancePt,
		float minWidth)
	{
		// An unchanged width means the measurement is of the same frame as the last pass: keep the
		// carried floor, and only tighten, never re-widen past what is required.
		bool sameText = record is { LastWidth: var width } && MathF.Abs(fit.Width - width) <= tolerancePt;
		// Once the width moves beyond tolerance, the floor resets to the newly measured width, so
		// an earlier floor never pins a frame that was resized.
		float floor = sameText ? record!.Value.Floor : fit.Width;

		float required = RequiredWidth(fit);
		// Tolerance absorbs measurement noise: a need up to tolerancePt over the width still
		// counts as fitting, so the shape does not grow by slivers every pass.
		bool fits = required <= fit.Width + tolerancePt;
		NoWrapWidthTarget? target = null;
		if (!fits)
		{
			// Overflow always widens, whatever the floor or record say; growth wins over
			// tightening.
			target = Centred(fit, required);
		}
		else if (sameText)
		{
			// Shrink back toward the floor when the frame is wider than needed; otherwise nothing moves
			// and the shape settles.
			float restored = MathF.Max(required, MathF.Max(floor, minWidth));
			// Example: width 150, required 120, floor 130, min 100 gives restored 130, so it
			// shrinks by 20 only when the tolerance is under 20.
			if (fit.Width - restored > tolerancePt)
			{
				target = Centred(fit, restored);
			}
		}

		// The recorded LastWidth is the width the shape will have after this pass, so the next
		// pass's same-width check compares against the written frame.
		return new(target, new(floor, target?.Width ?? fit.Width));
	}

	/// <summary>
	/// The edit-loop placement target: the same <see cref="Plan"/> width decision, extended to a full
	/// outline with the frame's own top, height and shape type.
	/// </summary>
	/// <param name="frame">The shape's edit frame: held outline, reflow record, shape type.</param>
	/// <param name="line">The measured line, frame-aligned.</param>
	/// <param name="tolerancePt">See <see cref="Plan"/>.</param>
	/// <param name="minWidth">The absolute minimum frame width, PowerPoint points.</param>
	/// <returns>The restored outline, or <c>null</c> when nothing should move.</returns>
	public static NoWrapEditOutline? EditEndOutline(
		NoWrapEditFrame frame,
		NoWrapEditLine line,
		float tolerancePt,
		float minWidth)
	{
		// Only the horizontal decision is shared with Plan; top and height come from the frame
		// unchanged, so this path never moves a shape vertically.
		NoWrapWidthTarget? target = Plan(
				new NoWrapTextFit(
					line.Left,
					line.Width,
					line.LineWidth,
					frame.MarginLeft,
					frame.MarginRight,
					frame.TextAreaWidthFraction),
				frame.Record,
				tolerancePt,
				minWidth)
			.Target;
		if (target is not { } t)
		{
			return null;
		}

		return new(t.Left, frame.Top, t.Width, frame.Height, frame.ShapeType);
	}

	/// <summary>The frame centred on the fit, so growth expands both ways.</summary>
	private static NoWrapWidthTarget Centred(NoWrapTextFit fit, float width) =>
		new(fit.Left + fit.Width / 2f - width / 2f, width);
}
