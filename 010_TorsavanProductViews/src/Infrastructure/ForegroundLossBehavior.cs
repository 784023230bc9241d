namespace Torsavan.Product.Views.Infrastructure;

/// <summary>What a WebView overlay does when PowerPoint loses the foreground.</summary>
public enum ForegroundLossBehavior
{
    /// <summary>Asks to be dismissed, like a dropdown.</summary>
    Dismiss,

    /// <summary>Only drops out of the topmost band until PowerPoint is back in front.</summary>
    DemoteOnly,
}
