namespace Torsavan.Product.Core.Ai.Interfaces;

/// <summary>
/// Adopts a <b>stored but unrecorded</b> slide edit into the undo chain.
/// </summary>
/// <remarks>
/// Protocol: <see cref="Capture"/> the slide's step bracket, perform the unrecorded write,
/// then either <see cref="AdoptAsync"/> to append a step or <see cref="Rebase"/> the outer
/// bracket. The two are mutually exclusive; the untaken result is simply discarded.
/// </remarks>
public interface IUnrecordedEditAdopter
{
    /// <summary>
    /// Snapshots the slide's pending-step bracket.
    /// </summary>
    object Capture(string slideId);

    /// <summary>
    /// Rebases an outer bracket over a nested unrecorded write between
    /// <paramref name="beforeStep"/> and <paramref name="afterStep"/>. The caller performs the
    /// single outer write.
    /// </summary>
    object Rebase(object baseline, object beforeStep, object afterStep);

    /// <summary>
    /// Appends a step adopting the unrecorded write since <paramref name="baseline"/>
    /// onto the tip.
    /// </summary>
    Task AdoptAsync(string slideId, object baseline, CancellationToken cancellationToken);
}
