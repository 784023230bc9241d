namespace Torsavan.Product.Core.Infrastructure;

/// <summary>
/// Which host frame window an overlay belongs to. An overlay shown for one frame hides when
/// another frame of the host comes to the front, and comes back only over its own frame.
/// </summary>
public static class OverlayFrameScope
{
    /// <summary>
    /// True when both frames are known and differ. An overlay shown without a known frame, or a
    /// foreground that is not a host frame, is no mismatch.
    /// </summary>
    public static bool IsFrameMismatch(IntPtr shownForFrame, IntPtr foregroundFrame) =>
        shownForFrame != IntPtr.Zero && foregroundFrame != IntPtr.Zero && shownForFrame != foregroundFrame;

    /// <summary>
    /// True while the overlay should not come back yet: no host frame is in front, or the frame in
    /// front is not the one it was shown for.
    /// </summary>
    public static bool ShouldDeferRegain(IntPtr shownForFrame, IntPtr foregroundFrame) =>
        foregroundFrame == IntPtr.Zero || IsFrameMismatch(shownForFrame, foregroundFrame);
}
