/*
 * Imports the Win32 call that brings a given window to the foreground.
 */
namespace weldavik.webupdate.client
{
    using System;
    using System.Runtime.InteropServices;
    public static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
