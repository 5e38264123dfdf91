/*
 * Reads and restores top-level windows through user32 and dwmapi. WindowTools answers whether a
 * window is minimised, where it is on the screen and whether it looks like a user's application
 * (for the "filter unlikely applications" setting). WindowActivationTools.Restore brings a window
 * back from the taskbar and to the front. Every native call is guarded: where Windows cannot answer,
 * a window counts as not minimised, has an empty rectangle and is kept in the list.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

public static class WindowTools
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int DWMWA_CLOAKED = 14;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr window, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);

    public static bool IsMinimized(IntPtr window)
    {
        if (window == IntPtr.Zero) return false;
        try { return IsIconic(window); }
        catch { return false; }
    }

    /// <summary>
    /// The window's outer rectangle in screen coordinates; Rectangle.Empty for a zero handle, a
    /// failed call or an empty window.
    /// </summary>
    public static Rectangle GetWindowRectangle(IntPtr window)
    {
        if (window == IntPtr.Zero) return Rectangle.Empty;
        try
        {
            RECT rect;
            if (!GetWindowRect(window, out rect)) return Rectangle.Empty;
            if (rect.Right <= rect.Left || rect.Bottom <= rect.Top) return Rectangle.Empty;
            return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
        catch
        {
            return Rectangle.Empty;
        }
    }

    /// <summary>
    /// A visible window that is neither a tool window nor cloaked (a suspended store app or a window
    /// on another virtual desktop), with a title or owned by the named process. When Windows cannot
    /// be asked, the window is kept.
    /// </summary>
    public static bool IsLikelyUserApplicationWindow(IntPtr window, string title, string processName)
    {
        if (window == IntPtr.Zero) return false;
        try
        {
            if (!IsWindowVisible(window)) return false;
            if ((GetWindowLong(window, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return false;
        }
        catch
        {
            return true;
        }
        try
        {
            int cloaked;
            if (DwmGetWindowAttribute(window, DWMWA_CLOAKED, out cloaked, sizeof(int)) == 0 && cloaked != 0) return false;
        }
        catch { }
        if (!string.IsNullOrWhiteSpace(title)) return true;
        TaskbarWindowInfo info = TaskbarWindowInfo.Read(window);
        if (info == null || string.IsNullOrWhiteSpace(processName)) return false;
        try
        {
            using (Process owner = Process.GetProcessById(info.ProcessId))
            {
                return string.Equals(owner.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            return false;
        }
    }
}

public static class WindowActivationTools
{
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// Restores the window if it is minimised, then brings it to the foreground.
    /// </summary>
    public static void Restore(IntPtr window)
    {
        if (window == IntPtr.Zero) return;
        try
        {
            if (WindowTools.IsMinimized(window)) ShowWindow(window, SW_RESTORE);
            SetForegroundWindow(window);
        }
        catch { }
    }
}
