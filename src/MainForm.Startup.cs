/*
 * Game-start requests: the one passed on the command line, and the ones a second copy or the
 * background helper sends over the local command channel. A request names a game, and by process
 * id, start time and executable path also the exact launch when the helper or launcher knew it.
 * Until that game has a visible window, the resolve timer rebuilds the application list every
 * 500 ms; then the game is selected, its profile loads and monitoring starts when asked. A game
 * that stops running before its window appears ends the request after a short grace. Muting on
 * launch starts at once and retries on its own timer (MainForm.Audio.cs). While one request is
 * unresolved, and for a few seconds after it settles, it owns the startup and requests for other
 * games are ignored. A helper's command is replaced by what the saved automation settings allow.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

public partial class MainForm
{
    /// <summary>
    /// Starts on the pending request: logs a minimized start, begins the launch mute, then tries
    /// to resolve the game and leaves the resolve timer running when it is not there yet. Returns
    /// true when the request settled at once.
    /// </summary>
    private bool TryHandleStartupRequest()
    {
        GameLaunchCommand request = startupAutomaticRequest;
        if (request == null || startupRequestResolved || mainFormClosing || IsDisposed) return false;
        string name = NormalizeProcessName(request.ProcessName);
        if (startupStartMinimized && WindowState == FormWindowState.Minimized)
            Log("Automatic startup: notifier started minimized for " + name + ".");
        if (startupMuteGameOnLaunch)
        {
            CancelStartupGameMute(null);
            startupMuteRequest = request;
            startupMuteProcessName = name;
            startupMuteSucceeded = false;
            startupMuteDeadlineUtc = DateTime.UtcNow.AddSeconds(30);
            Log("Automatic startup: mute-on-game-start enabled for " + name + ".");
            startupMuteTimer.Start();
            OnStartupMuteTimer(startupMuteTimer, EventArgs.Empty);
        }
        startupProcessMissingSinceUtc = DateTime.MinValue;
        if (ResolveStartupRequest()) return true;
        startupResolveTimer.Start();
        return false;
    }

    private void OnStartupResolveTimer(object sender, EventArgs e)
    {
        if (startupAutomaticRequest == null || startupRequestResolved || mainFormClosing || IsDisposed || ResolveStartupRequest())
            startupResolveTimer.Stop();
    }

    /// <summary>
    /// Returns true once the request is settled: its game selected, or given up because the game
    /// stopped running or monitoring was started by hand. A complete request matches only its
    /// exact launch; a name-only request takes the best-scoring visible window of that name (and
    /// path, when one was given).
    /// </summary>
    private bool ResolveStartupRequest()
    {
        GameLaunchCommand request = startupAutomaticRequest;
        string name = NormalizeProcessName(request.ProcessName);
        // Monitoring started by hand takes over: selecting the game now would change its target.
        if (monitoring)
        {
            SettleStartupRequest();
            return true;
        }
        bool exact = AutomaticLaunchIdentity.IsComplete(request);
        string path = ProgramIdentity.NormalizePath(request.ExecutablePath);
        RefreshProcessList(false, false);
        ProcessItem match = null;
        foreach (object entry in processCombo.Items)
        {
            ProcessItem item = entry as ProcessItem;
            if (item == null || !String.Equals(item.ProcessName, name, StringComparison.OrdinalIgnoreCase)) continue;
            if (exact ? item.ProcessId != request.ProcessId || item.StartUtcTicks != request.StartUtcTicks
                      : !String.IsNullOrWhiteSpace(path) && !ProgramIdentity.Same(name, path, item.ProcessName, item.ExecutablePath)) continue;
            if (match == null || item.WindowScore > match.WindowScore) match = item;
        }

        if (match == null)
        {
            bool running;
            if (exact)
            {
                using (Process process = GetProcessForIdentity(request.ProcessId, request.StartUtcTicks, name)) running = process != null;
            }
            else running = IsProcessNameRunning(name);
            if (running)
            {
                startupProcessMissingSinceUtc = DateTime.MinValue;
                if (statusDisplayMode != "waiting")
                {
                    SetStatusMode("waiting");
                    Log("Automatic game start: " + name + " is running, but its visible main window is not ready yet. The notifier will keep waiting while the process is running.");
                }
                return false;
            }
            // The game may not have started yet; it is given up only after it stays missing.
            if (startupProcessMissingSinceUtc == DateTime.MinValue) startupProcessMissingSinceUtc = DateTime.UtcNow;
            if ((DateTime.UtcNow - startupProcessMissingSinceUtc).TotalSeconds < LifecycleTargetExitGraceSeconds) return false;
            Log("Automatic game start ended before a usable main window appeared for " + name + ".");
            SettleStartupRequest();
            if (statusDisplayMode == "waiting") SetStatusMode("idle");
            return true;
        }

        SettleStartupRequest();
        if (!exact) Log("Game-start automation selected the best visible window for " + match.ProcessName + " (PID " + match.ProcessId + ").");
        processCombo.SelectedItem = match;
        SetStatusReady(!String.IsNullOrWhiteSpace(match.WindowTitle) ? match.WindowTitle : match.ProcessName);
        if (startupAutoMonitor && startupAutoMonitorRequested)
        {
            startupAutoMonitorRequested = false;
            OnStartMonitoring(this, EventArgs.Empty);
        }
        return true;
    }

    /// <summary>
    /// Ends the pending request. Its owner keeps the startup for StartupRequestSettledHoldSeconds
    /// more, so a second game starting at the same moment does not take the selection over.
    /// </summary>
    private void SettleStartupRequest()
    {
        startupRequestResolved = true;
        startupAutoGameName = null;
        startupProcessMissingSinceUtc = DateTime.MinValue;
        startupRequestOwnerHoldUntilUtc = DateTime.UtcNow.AddSeconds(StartupRequestSettledHoldSeconds);
    }

    /// <summary>
    /// A command from a second copy or the helper. Activate-only brings this window forward. A
    /// named command becomes the pending startup request, as if this copy had been started with
    /// it, unless another game owns the startup or monitoring is running.
    /// </summary>
    private void HandleExternalGameLaunchCommand(GameLaunchCommand command)
    {
        if (command == null || mainFormClosing || IsDisposed) return;
        if (command.ActivateOnly || String.IsNullOrWhiteSpace(command.ProcessName))
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            return;
        }
        string name = NormalizeProcessName(command.ProcessName);
        string owner = null;
        if (monitoring) owner = targetProcessName;
        else if (startupRequestOwner != null && DateTime.UtcNow < startupRequestOwnerHoldUntilUtc)
        {
            // A repeat of the owner's own launch changes nothing.
            if (String.Equals(NormalizeProcessName(startupRequestOwner.ProcessName), name, StringComparison.OrdinalIgnoreCase) &&
                (startupRequestOwner.ProcessId == 0 || startupRequestOwner.ProcessId == command.ProcessId)) return;
            owner = startupRequestOwnerProcessName;
        }
        if (owner != null)
        {
            Log("Game-start automation ignored for " + name + ": simultaneous startup is already owned by " + owner + ".");
            return;
        }

        startupResolveTimer.Stop();
        startupAutomaticRequest = command;
        startupRequestOwner = command;
        startupRequestOwnerProcessName = name;
        startupRequestOwnerHoldUntilUtc = DateTime.MaxValue;
        startupAutoGameName = name;
        startupAutoMonitor = command.AutoMonitor;
        startupAutoMonitorRequested = command.AutoMonitor;
        startupStartMinimized = command.StartMinimized;
        startupMuteGameOnLaunch = command.MuteGameOnLaunch;
        startupRequestResolved = false;
        if (!command.StartMinimized)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }
        TryHandleStartupRequest();
    }

    /// <summary>
    /// Builds the command a helper's launch report stands for, from the exact program's saved
    /// automation settings: only its identity is taken from the report. False when the report is
    /// incomplete or no longer matches a running launch, the settings cannot be read, or opening
    /// GQN on game start is off.
    /// </summary>
    private bool TryApplySavedHelperCommand(GameLaunchCommand command, out GameLaunchCommand savedCommand)
    {
        savedCommand = null;
        GameLaunchCommand bound;
        // Only a report of a launch that is still running, as reported, is acted on.
        if (command == null || command.ActivateOnly || !AutomaticLaunchIdentity.IsComplete(command) || !AutomaticLaunchIdentity.TryBind(command, out bound)) return false;
        string name = NormalizeProcessName(bound.ProcessName);
        AppProfile automation = automationProfileStore.Load(name, bound.ExecutablePath);
        if (!automationProfileStore.StorageHealthy || automation == null || !automation.AutoLaunchNotifierOnGameStart) return false;
        savedCommand = new GameLaunchCommand
        {
            ProcessName = name,
            ProcessId = bound.ProcessId,
            StartUtcTicks = bound.StartUtcTicks,
            ExecutablePath = ProgramIdentity.NormalizePath(bound.ExecutablePath),
            AutoMonitor = automation.AutoMonitorOnGameStart,
            StartMinimized = !automation.StartMinimizedOnGameStart.HasValue || automation.StartMinimizedOnGameStart.Value,
            MuteGameOnLaunch = automation.MuteGameOnLaunch
        };
        Log("Received game-start automation from the background helper for " + name + ".");
        return true;
    }

    /// <summary>
    /// The process the status line names: while a separate Stage 2 application is awaited it is
    /// that application, otherwise the Stage 1 game locked at start. "" when not monitoring.
    /// </summary>
    private string ActiveMonitoringProcessName()
    {
        if (!monitoring) return "";
        if (waitingForSecondStage && UseDifferentStage2Application() && !String.IsNullOrWhiteSpace(stage2TargetProcessName)) return stage2TargetProcessName;
        return targetProcessName ?? "";
    }
}
