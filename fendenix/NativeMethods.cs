/*
 * Declares two user32 SendMessage overloads: one passes lParam as a Unicode string, the other as a
 * raw pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace fendenix
{
    static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
