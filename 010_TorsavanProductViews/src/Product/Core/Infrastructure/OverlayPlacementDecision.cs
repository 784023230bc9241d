using Serilog;
using ScreenRect = Torsavan.Product.Core.Services.ShapeBoundsCache.ScreenRect;

namespace Torsavan.Product.Core.Infrastructure;

/// <summary>
/// Where an overlay window goes: pinned over the content viewport when it has a usable one,
/// else over the padded box of what it draws; and what a watch tick does about drift.
/// </summary>
public static class OverlayPlacementDecision
{
    /// <summary>Windows parks minimised windows at -32000; a viewport out there is not on screen.</summary>
    private const int MinimizedCoordinate = -32000;

    public enum PlacementMode
    {
        Viewport,
        ContentBox,
    }

    public enum DriftTickAction
    {
        /// <summary>Leave the window where it is.</summary>
        None,

        /// <summary>Probe a drawn point and re-place only if it moved on screen.</summary>
        Probe,

        /// <summary>The viewport moved or resized since the last placement: re-place now.</summary>
        ViewportCorrection,
    }

    public readonly record struct Result(bool ShouldApply, ScreenRect Target, PlacementMode Mode);

    /// <summary>A viewport with area that is not parked off screen.</summary>
    public static bool IsPinnable(ScreenRect rect) =>
        rect.Right > rect.Left && rect.Bottom > rect.Top && rect.Left > MinimizedCoordinate && rect.Top > MinimizedCoordinate;

    /// <summary>
    /// The target rect and whether it differs from the last one applied. Without a pinnable
    /// viewport the content box, padded on every side, is the target.
    /// </summary>
    public static Result Decide(ScreenRect? viewport, ScreenRect content, int paddingPx, ScreenRect? lastApplied, string overlayTag, bool sourceThrew)
    {
        if (viewport is { } vp && IsPinnable(vp))
            return new Result(vp != lastApplied, vp, PlacementMode.Viewport);

        if (viewport is not null || sourceThrew)
            Log.Debug("[{Overlay}] viewport {Viewport} not usable (source threw={Threw}) — placing over the content box",
                overlayTag, viewport, sourceThrew);
        var target = new ScreenRect(content.Left - paddingPx, content.Top - paddingPx, content.Right + paddingPx, content.Bottom + paddingPx);
        return new Result(target != lastApplied, target, PlacementMode.ContentBox);
    }

    /// <summary>
    /// The rect to remember after a placement: the target when it was applied; unknown (null) when
    /// applying failed, so the next placement is applied again; the old one when nothing was applied.
    /// </summary>
    public static ScreenRect? NextAppliedRect(Result decision, bool applied, ScreenRect? lastApplied) =>
        !decision.ShouldApply ? lastApplied : applied ? decision.Target : null;

    /// <summary>
    /// Nothing moves while the primary button is held (a drag is in progress); a pinnable viewport
    /// that differs from the last placement is corrected; otherwise the drawn point is probed.
    /// </summary>
    public static DriftTickAction DecideDriftTick(ScreenRect? viewport, ScreenRect? lastApplied, bool primaryButtonDown)
    {
        if (primaryButtonDown)
            return DriftTickAction.None;
        if (viewport is { } vp && IsPinnable(vp) && vp != lastApplied)
            return DriftTickAction.ViewportCorrection;
        return DriftTickAction.Probe;
    }
}
