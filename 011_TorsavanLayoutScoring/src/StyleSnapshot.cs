using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>The admitted font face of a text: family and size in points.</summary>
/// <param name="Family">The font family name.</param>
/// <param name="SizePt">The size in points, a dyadic rational.</param>
internal sealed record AdmittedFont(string Family, Dyadic SizePt);

/// <summary>
/// The admitted styling of a text (INV-42 standing): the three-valued bold and italic flags
/// (<c>null</c> when unset) and the alignment literal of the field, verbatim.
/// </summary>
/// <param name="Bold">Whether the text is to be bold; <c>null</c> when unset.</param>
/// <param name="Italic">Whether the text is to be italic; <c>null</c> when unset.</param>
/// <param name="Alignment">The raw alignment literal.</param>
internal sealed record AdmittedStyle(bool? Bold, bool? Italic, string Alignment);

/// <summary>
/// The admitted styling of a styled text at the scoring seat: the verbatim text, the typed
/// face, and the styling flags.
/// </summary>
/// <param name="Text">The verbatim text string.</param>
/// <param name="Font">The admitted font face.</param>
/// <param name="Style">The admitted bold/italic flags.</param>
internal sealed record AdmittedText(string Text, AdmittedFont Font, AdmittedStyle Style);
