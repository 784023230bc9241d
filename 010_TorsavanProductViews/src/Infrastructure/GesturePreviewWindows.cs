using System.Windows;

namespace Torsavan.Product.Views.Infrastructure;

/// <summary>
/// The windows that preview a gesture on the slide (connector previews, snap guides). Each
/// registers with how it hides; <see cref="HideAll"/> clears every preview at once when the
/// gesture ends. Closed windows drop out.
/// </summary>
public static class GesturePreviewWindows
{
    private static readonly List<(WeakReference<Window> Window, Action? Hide)> Registered = new();

    /// <param name="hide">How the window hides and clears its preview; null hides the window.</param>
    public static void Register(Window window, Action? hide)
    {
        lock (Registered)
            Registered.Add((new WeakReference<Window>(window), hide));
        window.Closed += (_, _) =>
        {
            lock (Registered)
                Registered.RemoveAll(r => !r.Window.TryGetTarget(out var w) || ReferenceEquals(w, window));
        };
    }

    public static void HideAll()
    {
        List<(WeakReference<Window> Window, Action? Hide)> snapshot;
        lock (Registered)
            snapshot = Registered.ToList();
        foreach (var (reference, hide) in snapshot)
        {
            if (!reference.TryGetTarget(out var window))
                continue;
            try
            {
                if (hide != null) hide();
                else if (window.IsVisible) window.Hide();
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[GesturePreviewWindows] hide of {Window} threw", window.GetType().Name);
            }
        }
    }
}
