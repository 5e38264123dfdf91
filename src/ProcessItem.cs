/*
 * One row of the application list: a running process, its main window and how that window ranks.
 * ToString is the row label, which the list is sorted by and the Stage 2 combo text is compared
 * with: the process name and window title ("(no title)" for an untitled window), then the PID when
 * ShowProcessId is set and the executable path when ShowExecutablePath is set.
 */
using System;

public sealed class ProcessItem
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; }
    public string WindowTitle { get; set; }
    public string ExecutablePath { get; set; }
    public IntPtr WindowHandle { get; set; }
    public long WindowScore { get; set; }
    public long StartUtcTicks { get; set; }
    public bool ShowProcessId { get; set; }
    public bool ShowExecutablePath { get; set; }

    public override string ToString()
    {
        string title = string.IsNullOrWhiteSpace(WindowTitle) ? "(no title)" : WindowTitle;
        string label = ProcessName + " - " + title;
        if (ShowProcessId) label += " (PID " + ProcessId + ")";
        if (ShowExecutablePath && !string.IsNullOrWhiteSpace(ExecutablePath)) label += " - " + ExecutablePath;
        return label;
    }
}
