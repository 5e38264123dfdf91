/*
 * Supports the monitoring lifecycle: checks whether a process name is running, closes the notifier
 * when the tracked game exits, and decides whether a monitoring stop should wait for the Stage 2
 * application handoff.
 */
using System.Diagnostics;

public partial class MainForm
{
    /// <summary>
    /// A blank name or any exception from the process query gives false. All Process objects
    /// returned are disposed in finally.
    /// </summary>
    private bool IsProcessNameRunning(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return false;
        Process[] matches = null;
        try
        {
            matches = Process.GetProcessesByName(processName);
            return matches != null && matches.Length > 0;
        }
        catch { return false; }
        finally
        {
            if (matches != null)
                foreach (Process process in matches)
                    try { process.Dispose(); } catch { }
        }
    }

    private void CloseNotifierForTrackedGameExit()
    {
        string gameName = lifecycleTrackedProcessName;
        // The running flag is cleared before Exit, so later lifecycle checks do not act on this
        // exit again.
        lifecycleGameWasRunning = false;
        Log("Selected game or application exited: " + gameName + ". Closing Game Queue Notifier.");
        SetStatusMode("closing");
        System.Windows.Forms.Application.Exit();
    }

    private bool ShouldDeferMonitoringStopForStage2Handoff()
    {
        // True only while monitoring with a separate Stage 2 application, either waiting for Stage
        // 2 or already in post-start mode after the Stage 2 target was seen running.
        return monitoring && UseDifferentStage2Application() &&
            (waitingForSecondStage || (postStartMode && stage2TargetWasRunning));
    }
}
