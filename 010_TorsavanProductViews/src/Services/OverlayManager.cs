using System.Windows;
using Serilog;
using Torsavan.Product.Core.Connectors;
using Torsavan.Product.Core.Services;
using Torsavan.Product.Views.Connectors;
using Torsavan.Product.Views.Views;

namespace Torsavan.Product.Views.Services;

/// <summary>
/// The add-in's overlays over PowerPoint. It makes the surfaces drawn over the slide (anchor
/// dots, connector preview, endpoint handles, snap guides), owned by PowerPoint's main window,
/// and makes a new one when the last was closed (a closed window cannot be shown again). And it
/// keeps one popup (colour picker, context menu ...) open at a time, or one stacked on a parent:
/// showing a popup closes the others unless it stacks on them.
/// </summary>
public sealed class OverlayManager
{
    private readonly IPointConverter _converter;
    private readonly Func<nint> _pptMainWindow;
    private readonly Dictionary<Type, Window> _surfaces = new();
    private readonly Dictionary<string, Action> _dismissers = new(StringComparer.Ordinal);
    // Open popups, parent first; the last one is the active one.
    private readonly List<string> _open = new();

    public OverlayManager(IPointConverter converter, Func<nint> pptMainWindow)
    {
        _converter = converter ?? throw new ArgumentNullException(nameof(converter));
        _pptMainWindow = pptMainWindow ?? throw new ArgumentNullException(nameof(pptMainWindow));
    }

    public AnchorDotOverlay AnchorDots => Surface(() =>
    {
        var overlay = new AnchorDotOverlay(_converter);
        overlay.SetOwner(_pptMainWindow());
        return overlay;
    });

    public ConnectorLivePreviewWindow ConnectorPreview => Surface(() =>
    {
        var window = new ConnectorLivePreviewWindow(_converter);
        window.SetOwner(_pptMainWindow());
        return window;
    });

    public ConnectorEndpointHandleOverlay EndpointHandles => Surface(() =>
    {
        var overlay = new ConnectorEndpointHandleOverlay(_converter);
        overlay.SetOwner(_pptMainWindow());
        return overlay;
    });

    public SnapGuideWindow SnapGuides => Surface(() =>
    {
        var window = new SnapGuideWindow();
        window.SetOwner(_pptMainWindow());
        return window;
    });

    /// <summary>The popup in front, or null when none is open.</summary>
    public string? ActiveKind => _open.Count > 0 ? _open[^1] : null;

    /// <summary>True when the popup in front is stacked on another one.</summary>
    public bool HasStackedParent => _open.Count > 1;

    /// <summary>How a kind of popup is closed when another one takes its place.</summary>
    public void Register(string kind, Action dismiss) => _dismissers[kind] = dismiss;

    /// <summary>
    /// Makes the colour picker: its coordinator shows it as a popup here, and a picker whose
    /// window was closed is made again by the factory.
    /// </summary>
    public RibbonColorPickerCoordinator CreateColorPicker(Func<ColorPickerOverlay> overlayFactory, SlideEventService? slideEvents)
    {
        var coordinator = new RibbonColorPickerCoordinator(overlayFactory(), this, slideEvents) { OverlayFactory = overlayFactory };
        Register(RibbonColorPickerCoordinator.OverlayKind, coordinator.Dismiss);
        return coordinator;
    }

    /// <summary>A popup is about to show: the others close first unless it stacks on them.</summary>
    public void RequestShow(string kind, bool stackOnParent)
    {
        _open.Remove(kind);
        if (!stackOnParent)
            DismissOpen();
        _open.Add(kind);
    }

    /// <summary>A popup closed by itself.</summary>
    public void NotifyDismissed(string kind) => _open.Remove(kind);

    /// <summary>Closes every open popup, the one in front first.</summary>
    public void DismissAll() => DismissOpen();

    /// <summary>The add-in is unloading: closes the popups and every surface, as an expected close.</summary>
    public void Shutdown()
    {
        DismissOpen();
        foreach (var window in _surfaces.Values.ToList())
        {
            try
            {
                (window as AnchorDotOverlay)?.MarkCloseExpected();
                (window as ConnectorEndpointHandleOverlay)?.MarkCloseExpected();
                window.Close();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[OverlayManager] close of {Window} threw", window.GetType().Name);
            }
        }
        _surfaces.Clear();
    }

    private T Surface<T>(Func<T> create) where T : Window
    {
        if (_surfaces.TryGetValue(typeof(T), out var live))
            return (T)live;
        var window = create();
        // A closed surface is dropped so the next use makes a new one.
        window.Closed += (_, _) =>
        {
            if (_surfaces.TryGetValue(typeof(T), out var current) && ReferenceEquals(current, window))
                _surfaces.Remove(typeof(T));
        };
        _surfaces[typeof(T)] = window;
        return window;
    }

    private void DismissOpen()
    {
        var open = _open.ToArray();
        _open.Clear();
        for (var i = open.Length - 1; i >= 0; i--)
        {
            if (!_dismissers.TryGetValue(open[i], out var dismiss))
                continue;
            try
            {
                dismiss();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[OverlayManager] dismiss of {Kind} threw", open[i]);
            }
        }
    }
}
