/*
 * Declares two user32 window calls, the ancestor lookup and the foreground window query, for the
 * task pane's window handling.
 */
using System;
using System.Runtime.InteropServices;

namespace Torsavan.AiTaskPane
{
    /// <summary>Win32 window calls the task pane uses.</summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();
    }
}
