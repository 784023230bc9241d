using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Serilog;

namespace Torsavan.Product.Views.Infrastructure;

/// <summary>
/// A low-level mouse hook that reports a button press outside a popup, so the popup can close
/// like a dropdown. The check runs on the popup's dispatcher; a press while suppressed, or
/// inside, is ignored. The press itself always passes on to the window under the pointer.
/// </summary>
public sealed class OutsideClickMouseHook
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;

    private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public POINT Pt; public uint MouseData; public uint Flags; public uint Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    private readonly Dispatcher _dispatcher;
    private readonly Func<int, int, bool> _isInside;
    private readonly Action _onOutsideClick;
    private readonly Func<bool> _isSuppressed;
    private readonly string _tag;
    // Held in a field so the delegate handed to Windows is not collected while hooked.
    private readonly LowLevelMouseProc _proc;
    private IntPtr _hook;

    public OutsideClickMouseHook(Dispatcher dispatcher, Func<int, int, bool> isInside, Action onOutsideClick, Func<bool> isSuppressed, string tag)
    {
        _dispatcher = dispatcher;
        _isInside = isInside;
        _onOutsideClick = onOutsideClick;
        _isSuppressed = isSuppressed;
        _tag = tag;
        _proc = HookProc;
    }

    /// <summary>True when the screen point lies in the window's rectangle.</summary>
    public static bool PointInWindow(IntPtr hwnd, int x, int y) =>
        hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var r) && x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom;

    /// <summary>Installs the hook; a second Install while installed does nothing.</summary>
    public void Install()
    {
        if (_hook != IntPtr.Zero)
            return;
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
        if (_hook == IntPtr.Zero)
            Log.Warning("[{Tag}] outside-click hook install failed (win32={Err}); outside clicks will not dismiss", _tag, Marshal.GetLastWin32Error());
    }

    public void Uninstall()
    {
        var hook = _hook;
        _hook = IntPtr.Zero;
        if (hook != IntPtr.Zero && !UnhookWindowsHookEx(hook))
            Log.Debug("[{Tag}] outside-click hook uninstall failed (win32={Err})", _tag, Marshal.GetLastWin32Error());
    }

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        var message = (int)wParam;
        if (nCode >= 0 && message is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN)
        {
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            // The hook must return quickly, so the decision runs later on the dispatcher.
            _dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (!_isSuppressed() && !_isInside(info.Pt.X, info.Pt.Y))
                        _onOutsideClick();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[{Tag}] outside-click handling threw", _tag);
                }
            });
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
