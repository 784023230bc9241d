using OfficePlatform.Contracts;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Production implementation of <see cref="IRenderCycle"/>.
/// Manages PowerPoint screen-updating state and the position snapshot store.
/// </summary>
internal sealed class RenderCycleController : IRenderCycle
{
    private readonly Action<bool> _setScreenUpdating;
    private readonly SlideSnapshotStore _store;
    private readonly Func<IReadOnlyList<IShape>> _getShapes;
    private int _batchDepth;
    private bool _inRenderCycle;

    /// <summary>
    /// Initializes the render cycle controller.
    /// </summary>
    /// <param name="setScreenUpdating">Application.ScreenUpdating setter.</param>
    /// <param name="store">Position snapshot store.</param>
    /// <param name="getShapes">Function to snapshot current slide shapes.</param>
    internal RenderCycleController(
        Action<bool> setScreenUpdating,
        SlideSnapshotStore store,
        Func<IReadOnlyList<IShape>> getShapes)
    {
        _setScreenUpdating = setScreenUpdating ?? throw new ArgumentNullException(nameof(setScreenUpdating));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _getShapes = getShapes ?? throw new ArgumentNullException(nameof(getShapes));
    }

    /// <inheritdoc />
    public void BeginBatch()
    {
        if (_batchDepth == 0)
        {
            _setScreenUpdating(false);
        }
        _batchDepth++;
    }

    /// <inheritdoc />
    public void CommitBatch()
    {
        // An unmatched Commit is ignored, so the depth never goes below zero.
        if (_batchDepth <= 0)
        {
            return;
        }
        _batchDepth--;
        if (_batchDepth == 0)
        {
            _setScreenUpdating(true);
        }
    }

    /// <inheritdoc />
    public void BeginRenderCycle()
    {
        // A render cycle does not look at the batch depth; ending it turns screen updating on even
        // while a batch is still open.
        _setScreenUpdating(false);
        _store.Snapshot(_getShapes());
        _inRenderCycle = true;
    }

    /// <inheritdoc />
    public void EndRenderCycle()
    {
        // Ending when no cycle is active does nothing, so the snapshot is not cleared and screen
        // updating is not touched.
        if (!_inRenderCycle)
        {
            return;
        }
        _store.Clear();
        _inRenderCycle = false;
        _setScreenUpdating(true);
    }
}
