/*
 * Collects developer-panel entries (actions, toggles, choices, selectors, tab markers) and status
 * providers from callers, and opens a panel window built from them when a global hotkey fires.
 * Start creates a message-only window, hooks its window procedure and registers the chord, and
 * WndProc turns the hotkey message into ShowPanel. ShowPanel reads every provider into plain
 * values, closes any open window, and builds a new one grouped into tabs, carrying over the old
 * window's bounds and selected tab. Changes made through the panel call RefreshOpen, which
 * rebuilds the window the same way. Dispose unregisters the hotkey and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Torsavan.Product.Core.DevPanel;
using Torsavan.Product.Views.Views;
using Serilog;

namespace Torsavan.Product.Views.Services;

public sealed class DevPanelService : IDisposable
{
    /// <summary>
    /// Win32 modifier flags: 7 is Alt (1) plus Ctrl (2) plus Shift (4), and 68 is the virtual-key
    /// code for D, matching HotkeyLabel.
    /// </summary>
    public const uint HotkeyModifiers = 7u;
    public const uint HotkeyVk = 68u;
    public const string HotkeyLabel = "Ctrl + Shift + Alt + D";

    /// <summary>
    /// Start and WndProc use these values as literals; MOD_NOREPEAT stops a held chord from firing
    /// repeatedly.
    /// </summary>
    private const int WM_HOTKEY = 786;
    private const int HotkeyId = 7872;
    private const uint MOD_NOREPEAT = 16384u;

    /// <summary>
    /// Entries are kept in registration order, tab markers included; ShowPanel passes the whole
    /// list to DevPanelLayout.Group with "General" as the default tab name.
    /// </summary>
    private readonly List<DevPanelEntry> _entries = new List<DevPanelEntry>();
    /// <summary>
    /// Tab status providers and placements are keyed by exact, case-sensitive tab name; registering
    /// the same name again replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, Func<IReadOnlyList<DevPanelStatusRow>>> _tabStatus = new Dictionary<string, Func<IReadOnlyList<DevPanelStatusRow>>>(StringComparer.Ordinal);
    private readonly Dictionary<string, DevPanelStatusPlacement> _tabStatusPlacement = new Dictionary<string, DevPanelStatusPlacement>(StringComparer.Ordinal);
    private Func<string>? _statusProvider;
    private Func<IReadOnlyList<DevPanelVersionRow>>? _versionProvider;
    /// <summary>
    /// _source is the hidden window that receives the hotkey message; _window is the open panel, or
    /// null once it has closed.
    /// </summary>
    private HwndSource? _source;
    private DevPanelWindow? _window;
    private bool _registered;
    private bool _disposed;

    public void AddAction(string label, Action invoke)
    {
        // The fixed label is wrapped in a lambda so both overloads store the same Func<string>
        // form.
        _entries.Add(DevPanelEntry.ForAction(() => label, invoke));
    }

    public void AddAction(Func<string> label, Action invoke)
    {
        _entries.Add(DevPanelEntry.ForAction(label, invoke));
    }

    public void AddDestructiveAction(string label, Action invoke)
    {
        _entries.Add(DevPanelEntry.ForAction(() => label, invoke, destructive: true));
    }

    public void AddChoice(string name, IReadOnlyList<string> options, Func<string?> get, Action<string> set)
    {
        _entries.Add(DevPanelEntry.ForChoice(new DevPanelChoice(name, options, get, set)));
    }

    public DevPanelSelector AddSelector(string name, IReadOnlyList<string> items, Action<string>? onSelected = null)
    {
        // A missing callback becomes a no-op so the selector always has one to call; the selector
        // is returned so the caller can keep a reference to it.
        var selector = new DevPanelSelector(name, items, onSelected ?? (_ => { }));
        _entries.Add(DevPanelEntry.ForSelector(selector));
        return selector;
    }

    public void AddToggle(string name, Func<bool> get, Action<bool> set, Action? onChanged = null)
    {
        // A toggle is an action whose label is computed from get() each time it is evaluated, e.g.
        // "Verbose:  ON". Invoking it flips the value, runs onChanged, then rebuilds the open
        // panel so the label shows the new state.
        AddAction(() => name + ":  " + (get() ? "ON" : "OFF"), delegate
        {
            // A throwing setter or callback is logged instead of propagated, and the refresh still
            // runs so the panel shows whatever state resulted.
            try
            {
                set(!get());
                onChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[DevPanel] toggle '{Name}' threw", name);
            }
            RefreshOpen();
        });
    }

    public void AddTab(string title)
    {
        _entries.Add(DevPanelEntry.ForTab(title));
    }

    /// <summary>
    /// Installs the single-line status summary the panel shows when it opens.
    /// </summary>
    public void SetStatusProvider(Func<string> provider)
    {
        _statusProvider = provider;
    }

    public void SetVersionProvider(Func<IReadOnlyList<DevPanelVersionRow>> provider)
    {
        _versionProvider = provider;
    }

    /// <summary>
    /// Installs the provider for a tab's inline read-only section:
    /// re-evaluated on open and after every change.
    /// </summary>
    public void SetTabStatus(string tabName, Func<IReadOnlyList<DevPanelStatusRow>> provider, DevPanelStatusPlacement placement = DevPanelStatusPlacement.Above)
    {
        // Both dictionaries are written together, so a tab registered through this overload always
        // has a placement.
        _tabStatus[tabName] = provider;
        _tabStatusPlacement[tabName] = placement;
    }

    /// <summary>
    /// Convenience adapter for a tab with a single value line: wrapped as one
    /// unlabelled row.
    /// </summary>
    public void SetTabStatus(string tabName, Func<string> provider)
    {
        // Only the provider is stored here; any placement already recorded for the tab stays as it
        // was. Blank or whitespace text gives no rows, and other text becomes one row with an
        // empty label.
        _tabStatus[tabName] = () =>
        {
            string line = provider();
            return string.IsNullOrWhiteSpace(line)
                ? Array.Empty<DevPanelStatusRow>()
                : new DevPanelStatusRow[] { new DevPanelStatusRow(string.Empty, line) };
        };
    }

    public void Start()
    {
        // Calling Start again after a successful registration does nothing, and a disposed service
        // never registers.
        if (_registered || _disposed)
        {
            return;
        }
        try
        {
            // A zero-size window parented to HWND_MESSAGE (-3) is message-only: it is never shown
            // but has a handle that can own the hotkey.
            HwndSourceParameters hwndSourceParameters = new HwndSourceParameters("TorsavanDevHotkey")
            {
                Width = 0,
                Height = 0,
                WindowStyle = 0,
                ParentWindow = HWND_MESSAGE
            };
            _source = new HwndSource(hwndSourceParameters);
            _source.AddHook(WndProc);
            // 16391 is MOD_NOREPEAT (16384) plus the Ctrl+Shift+Alt flags (7), and 7872 equals
            // HotkeyId, the id WndProc and Dispose check. Registration fails when another process
            // already holds the chord.
            if (RegisterHotKey(_source.Handle, 7872, 16391u, HotkeyVk))
            {
                _registered = true;
                Log.Information("[DevPanel] hotkey registered ({Chord}).", "Ctrl + Shift + Alt + D");
            }
            else
            {
                // On failure the hook and window are torn down and _registered stays false, so the
                // panel never opens.
                Log.Warning("[DevPanel] RegisterHotKey failed (win32={Err}) — chord taken (another product/app owns it); this panel stays dormant.", Marshal.GetLastWin32Error());
                _source.RemoveHook(WndProc);
                _source.Dispose();
                _source = null;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[DevPanel] hotkey wiring failed — dev panel disabled");
            // Each cleanup step has its own try so a failing RemoveHook still lets Dispose run,
            // and _source is cleared either way.
            if (_source != null)
            {
                try
                {
                    _source.RemoveHook(WndProc);
                }
                catch (Exception exception)
                {
                    Log.Debug(exception, "[DevPanel] RemoveHook during cleanup threw");
                }
                try
                {
                    _source.Dispose();
                }
                catch (Exception exception2)
                {
                    Log.Debug(exception2, "[DevPanel] HwndSource dispose during cleanup threw");
                }
                _source = null;
            }
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only this hotkey id is handled; every other message keeps handled unchanged and passes
        // through.
        if (msg == 786 && wParam.ToInt32() == 7872)
        {
            handled = true;
            try
            {
                // Exceptions while building the window are caught so they never leave the window
                // procedure.
                ShowPanel();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[DevPanel] panel show failed");
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Re-reads one tab's status provider and updates that tab's block IF the
    /// panel is open (no-op when closed — the next open re-reads everything).
    /// </summary>
    public void RefreshTabStatus(string tabName)
    {
        // The open window is captured now; the queued work bails out if a different window, or
        // none, is current when it runs, e.g. after a rebuild replaced it.
        DevPanelWindow? window = _window;
        if (window == null || !_tabStatus.TryGetValue(tabName, out Func<IReadOnlyList<DevPanelStatusRow>>? provider))
        {
            return;
        }
        // BeginInvoke queues the read and update on the window's dispatcher, so this returns
        // before the provider runs.
        window.Dispatcher.BeginInvoke((Action)delegate
        {
            if (_window != window)
            {
                return;
            }
            IReadOnlyList<DevPanelStatusRow> rows;
            try
            {
                // A null result counts as no rows and a throwing provider as one placeholder row,
                // matching ShowPanel.
                rows = provider() ?? Array.Empty<DevPanelStatusRow>();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[DevPanel] tab status '{Tab}' re-read threw", tabName);
                rows = new DevPanelStatusRow[] { new DevPanelStatusRow(string.Empty, "(status read failed)") };
            }
            window.ReplaceTabStatus(tabName, rows);
        });
    }

    private void RefreshOpen()
    {
        // With no panel open nothing happens; the next open reads the current state anyway.
        if (_window != null)
        {
            ShowPanel();
        }
    }

    private void ShowPanel()
    {
        // The old window's position, size and selected tab are read before it is closed so the
        // rebuilt panel reappears in place on the same tab; each read is guarded so a failure only
        // loses that detail.
        DevPanelWindow? previous = _window;
        System.Windows.Rect? retainedFrame = null;
        string? retainedTab = null;
        if (previous != null)
        {
            try
            {
                retainedFrame = new System.Windows.Rect(previous.Left, previous.Top, previous.Width, previous.Height);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[DevPanel] prior window frame read threw");
            }
            try
            {
                retainedTab = previous.SelectedTabName;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[DevPanel] prior window tab read threw");
            }
        }
        try
        {
            // The old window's Closed handler may clear _window here; it is reassigned to the new
            // window below.
            _window?.Close();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[DevPanel] prior window close threw");
        }
        // String copy, never the provider itself. Read failure → no status,
        // panel still opens.
        string? statusLine = null;
        if (_statusProvider != null)
        {
            try
            {
                statusLine = _statusProvider();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[DevPanel] global status read threw");
            }
        }
        // Every tab provider is evaluated now into a fresh dictionary, so the window only receives
        // snapshot rows; a failing provider shows "(status read failed)" and the panel still
        // opens.
        Dictionary<string, IReadOnlyList<DevPanelStatusRow>> tabStatus = new Dictionary<string, IReadOnlyList<DevPanelStatusRow>>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, Func<IReadOnlyList<DevPanelStatusRow>>> provider in _tabStatus)
        {
            try
            {
                tabStatus[provider.Key] = provider.Value() ?? Array.Empty<DevPanelStatusRow>();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[DevPanel] tab status '{Tab}' read threw", provider.Key);
                tabStatus[provider.Key] = new DevPanelStatusRow[] { new DevPanelStatusRow(string.Empty, "(status read failed)") };
            }
        }
        IReadOnlyList<DevPanelVersionRow> versionRows = Array.Empty<DevPanelVersionRow>();
        if (_versionProvider != null)
        {
            try
            {
                versionRows = _versionProvider() ?? Array.Empty<DevPanelVersionRow>();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[DevPanel] version read threw");
            }
        }
        IReadOnlyList<DevPanelTab> tabs = DevPanelLayout.Group(_entries, "General");
        DevPanelWindow win = new DevPanelWindow(tabs, versionRows, statusLine, tabStatus, _tabStatusPlacement, "Ctrl + Shift + Alt + D");
        // A refresh requested by the window runs RefreshOpen, which closes it and builds a
        // replacement.
        win.RequestRefresh = RefreshOpen;
        win.SelectTab(retainedTab);
        if (retainedFrame.HasValue)
        {
            // Bounds only: win.Topmost is never overridden.
            System.Windows.Rect frame = retainedFrame.GetValueOrDefault();
            // Manual startup location makes WPF use the Left and Top set below instead of its own
            // startup placement.
            win.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            win.Left = frame.Left;
            win.Top = frame.Top;
            win.Width = frame.Width;
            win.Height = frame.Height;
        }
        // _window is cleared only if it still refers to this window, so a Closed event from a
        // replaced window cannot wipe out its successor.
        win.Closed += delegate
        {
            if (_window == win)
            {
                _window = null;
            }
        };
        _window = win;
        win.Show();
    }

    public void Dispose()
    {
        // Set first so any later Start refuses to register.
        _disposed = true;
        try
        {
            // Unregistering is attempted only after a successful registration; each teardown step
            // has its own try so one failure does not skip the rest.
            if (_registered && _source != null)
            {
                UnregisterHotKey(_source.Handle, 7872);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[DevPanel] UnregisterHotKey threw");
        }
        try
        {
            _source?.RemoveHook(WndProc);
            _source?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[DevPanel] HwndSource dispose threw");
        }
        try
        {
            _window?.Close();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[DevPanel] window close threw");
        }
        _registered = false;
    }

    private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

    public const string DefaultTab = "General";

    /// <summary>
    /// SetLastError lets Start read the failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
