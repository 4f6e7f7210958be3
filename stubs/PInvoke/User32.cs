// Replacement of the package PInvoke.User32, which can't be had here: the calls this project makes,
// as P/Invoke to user32.
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class User32
    {
        public enum WindowShowStyle
        {
            SW_RESTORE = 9,
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint FindWindow(string? lpClassName, string? lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(nint hWnd, WindowShowStyle nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        public static extern bool BringWindowToTop(nint hWnd);
    }
}
