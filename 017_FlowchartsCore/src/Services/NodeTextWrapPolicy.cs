namespace Flowcharts.Core.Services;

/// <summary>
/// The text wrap/overflow policy, the single source of truth for both ends of it: semantic editing turns wrap
/// off with the autofit the editor already uses when a node's text does not fit, and the layouter restores wrap
/// and sizes a node to its text on reflow. Pure data and decisions, no COM, so the two ends and the probes
/// share one spelling of every rule.
/// </summary>
public static class NodeTextWrapPolicy
{
	/// <summary>Office's <c>msoTrue</c>, written on for wrapping and for <c>AutoSize</c>.</summary>
	public const int MsoTrue = -1;

	/// <summary>Office's <c>msoFalse</c>.</summary>
	public const int MsoFalse = 0;

	/// <summary>
	/// Office's <c>AutoSize</c> mode off: the shape keeps its drawn frame, promising nothing about text fit. The
	/// writer spells its own copy of these two to stay free of Office interop.
	/// </summary>
	public const int AutoSizeNone = 0;

	/// <summary>Office's <c>AutoSize</c> mode on: the text autofits by shrinking when it overflows the frame.</summary>
	public const int AutoSizeShrinkTextOnOverflow = 2;

	/// <summary>
	/// Whether the frame is in the exact no-wrap state: only <c>msoFalse</c> counts. The legacy
	/// <c>msoTriStateMixed</c> (-2) state is left out on purpose: it names no state this project can
	/// produce, and absorbing it would manufacture no-wrap states out of reads nothing wrote.
	/// </summary>
	/// <param name="wordWrap"><c>TextFrame2.WordWrap</c>, read as written.</param>
	public static bool IsWrapOff(int wordWrap) => wordWrap == MsoFalse;

	/// <summary>
	/// Whether the shape still declares its text can grow: wrap on, so autofit does the shrinking it
	/// needs. On the write path this is the semantic editor engaging its overflow-retry autofit only after
	/// its own rewrap; the verifier positively flags the opposite, a wrapping node that stayed single-lined
	/// after text changed without shrink engaged.
	/// </summary>
	public static bool ShouldEngageShrinkOnOverflow(int wordWrap) => !IsWrapOff(wordWrap);

	/// <summary>
	/// A wrapping-declared node whose autofit is off: the verifier's finding for the autofit ratchet, a
	/// node that has shrunk once and can never grow back.
	/// </summary>
	/// <param name="autoSize"><c>TextFrame2.AutoSize</c>, read as written.</param>
	/// <param name="wordWrap"><c>TextFrame2.WordWrap</c>, read as written.</param>
	public static bool IsMissingShrinkOnOverflow(int autoSize, int wordWrap) =>
		autoSize != AutoSizeShrinkTextOnOverflow && ShouldEngageShrinkOnOverflow(wordWrap);

	/// <summary>
	/// The written frame for a reflow: wrap back on with autofit engaged, or the exact no-wrap state over
	/// a node the renderer fits in one line. Packing and stamping write and record THIS pair, never a
	/// literal.
	/// </summary>
	public static (int WordWrap, int AutoSize) FrameFor(bool wrap)
	{
		// Both elements of each pair are returned together so a caller can never write wrap on
		// with autofit off, the state IsMissingShrinkOnOverflow flags.
		return wrap
			? (MsoTrue, AutoSizeShrinkTextOnOverflow)
			: (MsoFalse, AutoSizeNone);
	}

	/// <summary>
	/// Whether every node in a selection is in the settled wrap state, all-wrap. Unreadable per-node
	/// states (<c>null</c>) are skipped, and a selection with no readable state is not all-wrap.
	/// </summary>
	public static bool AllWrap(IEnumerable<bool?> nodeWrapStates)
	{
		bool any = false;
		foreach (bool? state in nodeWrapStates)
		{
			// A null state counts neither for nor against, so one unreadable node cannot veto an
			// otherwise all-wrap selection.
			if (state is null)
			{
				continue;
			}

			if (!state.Value)
			{
				// A single no-wrap node settles the answer, so the rest of the sequence is not
				// read.
				return false;
			}

			any = true;
		}

		// False for an empty sequence or one holding only nulls.
		return any;
	}
}
