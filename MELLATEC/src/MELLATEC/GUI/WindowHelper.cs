/*
 * Exposes user32's SetForegroundWindow, which asks Windows to bring a window to the front.
 */
using System;
using System.Runtime.InteropServices;

namespace MELLATEC.GUI
{
    public static class WindowHelper
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
