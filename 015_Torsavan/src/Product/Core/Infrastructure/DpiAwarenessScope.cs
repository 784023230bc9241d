using System;
using System.Runtime.InteropServices;
using Serilog;

namespace Torsavan.Product.Core.Infrastructure
{
    /// <summary>
    /// Temporarily switches the calling thread's DPI-awareness context and restores the previous
    /// one on <b>Dispose</b>.
    ///
    /// Contract: <b>calling thread only</b> (the value is thread-local). A window created while a
    /// scope is open inherits the pinned context.
    /// </summary>
    public readonly struct DpiAwarenessScope : IDisposable
    {
        /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        /// <summary>DPI_AWARENESS_CONTEXT_SYSTEM_AWARE.</summary>
        private static readonly IntPtr SystemAwareContext = new IntPtr(-2);

        /// <summary>
        /// IntPtr.Zero marks a scope whose pin failed or returned no previous context; Dispose then
        /// does nothing.
        /// </summary>
        private readonly IntPtr _previous;

        /// <summary>Win32 <b>SetThreadDpiAwarenessContext</b>.</summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

        /// <summary>Win32 <b>GetWindowDpiAwarenessContext</b> - read-only; how a window's
        /// coordinates are generated, independent of any thread-local scope.</summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hwnd);

        /// <summary>Win32 <b>GetAwarenessFromDpiAwarenessContext</b>.</summary>
        [DllImport("user32.dll")]
        private static extern uint GetAwarenessFromDpiAwarenessContext(IntPtr value);

        private DpiAwarenessScope(IntPtr previous)
        {
            _previous = previous;
        }

        /// <summary>Pins the thread to per-monitor-v2 awareness until the returned scope is disposed.</summary>
        public static DpiAwarenessScope PerMonitorV2()
        {
            try
            {
                // SetThreadDpiAwarenessContext returns the context the thread had before, which
                // Dispose puts back; it returns null on failure, which leaves nothing to restore.
                return new DpiAwarenessScope(SetThreadDpiAwarenessContext(PerMonitorAwareV2));
            }
            catch (Exception exception)
            {
                // The export is missing on older Windows versions. Falling through leaves the
                // thread in whatever context it already had.
                Log.Debug(exception, "[DpiAwarenessScope] Could not pin PER_MONITOR_AWARE_V2 — coordinates stay in the ambient space for this scope");
                // A zero previous value makes Dispose a no-op, so a failed pin never writes a
                // context back.
                return new DpiAwarenessScope(IntPtr.Zero);
            }
        }

        /// <summary>
        /// Pins the thread to system awareness until the returned scope is disposed.
        /// </summary>
        public static DpiAwarenessScope SystemAware()
        {
            try
            {
                return new DpiAwarenessScope(SetThreadDpiAwarenessContext(SystemAwareContext));
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[DpiAwarenessScope] Could not pin SYSTEM_AWARE — coordinates stay in the ambient space for this scope");
                return new DpiAwarenessScope(IntPtr.Zero);
            }
        }

        /// <summary>
        /// Describes how a window was created, as "unaware" / "system(virtualized)" /
        /// "perMonitor(physical)" / "invalid". Returns "no-hwnd" for a null hwnd and "unreadable"
        /// when the awareness cannot be read.
        /// </summary>
        public static string DescribeWindowAwareness(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return "no-hwnd";
            }

            try
            {
                // An invalid hwnd yields an invalid context, which falls to the default branch
                // rather than throwing.
                uint awareness = GetAwarenessFromDpiAwarenessContext(GetWindowDpiAwarenessContext(hwnd));
                switch (awareness)
                {
                    case 0: return "unaware";
                    case 1: return "system(virtualized)";
                    case 2: return "perMonitor(physical)";
                    default: return "invalid";
                }
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[DpiAwarenessScope] Could not read window awareness");
                return "unreadable";
            }
        }

        public void Dispose()
        {
            // Also reached through default(DpiAwarenessScope), whose field is zero.
            if (_previous == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // Restores whatever context was active when the scope opened, so nested scopes
                // unwind correctly only if disposed in reverse order on the same thread.
                SetThreadDpiAwarenessContext(_previous);
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "[DpiAwarenessScope] Could not restore the previous DPI context");
            }
        }
    }
}
