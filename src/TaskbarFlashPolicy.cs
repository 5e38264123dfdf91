/*
 * Decides which taskbar flashes count. TaskbarWindowInfo reads the process that owns a window
 * (null for a zero, dead or unreadable handle). TaskbarFlashPolicy.Matches accepts a flash window
 * only when both it and the window resolved for the watched process belong to that process, and
 * CanStartMonitoring allows monitoring without the shell watcher only when no enabled stage waits
 * for a taskbar flash.
 */
using System;
using System.Runtime.InteropServices;

public sealed class TaskbarWindowInfo
{
    public int ProcessId { get; set; }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int GetWindowThreadProcessId(IntPtr window, out int processId);

    /// <summary>
    /// Never throws: a zero handle, a window that no longer exists or a failed call gives null.
    /// </summary>
    public static TaskbarWindowInfo Read(IntPtr window)
    {
        if (window == IntPtr.Zero) return null;
        try
        {
            if (!IsWindow(window)) return null;
            int processId;
            if (GetWindowThreadProcessId(window, out processId) == 0 || processId <= 0) return null;
            TaskbarWindowInfo info = new TaskbarWindowInfo();
            info.ProcessId = processId;
            return info;
        }
        catch
        {
            return null;
        }
    }
}

public static class TaskbarFlashPolicy
{
    public static bool Matches(int processId, TaskbarWindowInfo resolved, TaskbarWindowInfo eventWindow)
    {
        return processId > 0
            && resolved != null && resolved.ProcessId == processId
            && eventWindow != null && eventWindow.ProcessId == processId;
    }

    /// <summary>
    /// Taskbar flash detection is needed only when an enabled stage uses it: Stage 1 always runs,
    /// Stage 2 only when enabled.
    /// </summary>
    public static bool CanStartMonitoring(bool watcherAvailable, bool stage1UsesFlash, bool stage2Enabled, bool stage2UsesFlash)
    {
        if (watcherAvailable) return true;
        return !stage1UsesFlash && !(stage2Enabled && stage2UsesFlash);
    }
}
