/*
 * Handles region selection, baselines, validation and the start and stop of monitoring for both
 * stages. Regions are stored relative to the target window's top-left corner, so they still apply
 * after the window moves. OnStartMonitoring first runs ValidateMonitoringConfiguration, then
 * checks that the exact selected process instance still runs. It then resets the per-session
 * stage, visual and capture-health state, and StopMonitoring resets the same state again. The
 * monitoring flag gates region picking and baseline capture, which return early while a session is
 * active.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

public partial class MainForm
{
    /// <summary>
    /// Picks the Stage 2 area on either the Stage 1 process or the separate Stage 2 application. It
    /// rejects missing, minimized or unreadable windows, then hides the form while the picker runs.
    /// </summary>
    private void OnSelectStage2Region(object sender, EventArgs e)
    {
        if (monitoring) return;

        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        if (selected == null)
        {
            ShowAppDialog(T("Start a game or application, then select it in Detection."), "Game Queue Notifier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Without a separate Stage 2 application, GetTargetProcess below must resolve the
        // currently selected process, so the target name is updated first.
        if (!UseDifferentStage2Application())
            targetProcessName = selected.ProcessName;

        Process stage2VisualProcess = UseDifferentStage2Application()
            ? GetProcessForName(ConfiguredStage2ProcessName())
            : GetTargetProcess();

        if (stage2VisualProcess == null || stage2VisualProcess.MainWindowHandle == IntPtr.Zero)
        {
            if (stage2VisualProcess != null) stage2VisualProcess.Dispose();
            ShowAppDialog(
                T("The selected application's main window is not available yet. Start or restore the application, then try again."),
                T("Stage 2 Visual Detector"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
            return;
        }

        IntPtr stage2VisualHandle = stage2VisualProcess.MainWindowHandle;
        // Both values are read before the Process is disposed. A minimized window does not report
        // its normal on-screen rectangle.
        bool minimized = WindowTools.IsMinimized(stage2VisualHandle);
        Rectangle windowRect = WindowTools.GetWindowRectangle(stage2VisualHandle);
        stage2VisualProcess.Dispose();

        if (minimized)
        {
            ShowAppDialog(T("Restore the selected application before choosing the Stage 2 area."), T("Stage 2 Visual Detector"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (windowRect.IsEmpty)
        {
            ShowAppDialog(
                T("Windows could not read the selected application's window position. Restore its window, wait until it has opened, then try again."),
                T("Stage 2 Visual Detector"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
            return;
        }

        // The form is hidden and given a short pause so it is not left over the window while the
        // picker covers it.
        Hide();
        Thread.Sleep(250);

        using (RegionPicker picker = new RegionPicker(T("Drag inside the selected application window. Press Esc to cancel."), windowRect))
        {
            DialogResult result = picker.ShowDialog();
            Show();
            Activate();

            if (result == DialogResult.OK && !picker.Selection.IsEmpty)
            {
                // The selection is clipped to the window. Anything smaller than 4 pixels on a side
                // after clipping, including a drag wholly outside the window, is rejected.
                Rectangle selection = Rectangle.Intersect(picker.Selection, windowRect);
                if (selection.Width < 4 || selection.Height < 4)
                {
                    ShowAppDialog(
                        T("The selected Stage 2 area must be inside the application's window."),
                        T("Stage 2 Visual Detector"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    return;
                }

                // Example: window at (100, 50) and selection (300, 200, 80, 40) give a relative
                // region of (200, 150, 80, 40).
                relativeStage2ScreenRegion = new Rectangle(selection.Left - windowRect.Left, selection.Top - windowRect.Top, selection.Width, selection.Height);
                stage2VisualConfiguredProcessName = DesiredStage2VisualProcessName();
                stage2VisualConfiguredExecutablePath = DesiredStage2VisualExecutablePath();
                // A new area makes the old baseline invalid. Disposing it also invalidates any
                // pending capture before a saved baseline for this area is loaded.
                DisposeStage2Baseline();
                UpdateStage2RegionLabel();
                SetStage2DiffState("empty");
                AutoSaveCurrentProfile(this, EventArgs.Empty);
                LoadSavedBaselineForStage(2);
                if (stage2BaselineBitmap == null) Log("Stage 2 area selected. Capture its baseline before starting monitoring.");
            }
        }
    }

    private void UpdateStage2RegionLabel()
    {
        if (stage2RegionLabel == null) return;
        stage2RegionLabel.Text = relativeStage2ScreenRegion.IsEmpty
            ? T("Stage 2 area: not selected")
            : T("Stage 2 area") + ": X=" + relativeStage2ScreenRegion.X + " Y=" + relativeStage2ScreenRegion.Y + " W=" + relativeStage2ScreenRegion.Width + " H=" + relativeStage2ScreenRegion.Height;
    }

    /// <summary>
    /// showMessage off makes failures silent, for callers that report problems themselves. With a
    /// separate Stage 2 application, the baseline is taken from that process instead of the Stage 1
    /// target.
    /// </summary>
    private bool CaptureStage2Baseline(bool showMessage)
    {
        if (monitoring) return false;
        if (relativeStage2ScreenRegion.IsEmpty)
        {
            if (showMessage) ShowAppDialog(T("Choose a Stage 2 monitored area first, then capture the Stage 2 baseline again."), T("Stage 2 Visual Detector"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        Process process = UseDifferentStage2Application() ? GetProcessForName(ConfiguredStage2ProcessName()) : GetTargetProcess();
        return StartCaptureOperation(CapturePurpose.Stage2Baseline, true, process, relativeStage2ScreenRegion, null, showMessage);
    }

    private void DisposeStage2Baseline()
    {
        InvalidatePendingCapture();
        if (stage2BaselineBitmap != null) { stage2BaselineBitmap.Dispose(); stage2BaselineBitmap = null; }
    }

    private void UpdateRegionLabel()
    {
        regionLabel.Text = relativeScreenRegion.IsEmpty
            ? T("Monitored area: not selected")
            : T("Monitored area") + ": X=" + relativeScreenRegion.X + " Y=" + relativeScreenRegion.Y + " W=" + relativeScreenRegion.Width + " H=" + relativeScreenRegion.Height;
    }

    /// <summary>
    /// Unlike the Stage 2 capture, this always shows its dialogs and always captures from the Stage
    /// 1 target process.
    /// </summary>
    private bool CaptureBaseline()
    {
        if (monitoring) return false;
        if (relativeScreenRegion.IsEmpty)
        {
            ShowAppDialog(T("Choose a monitored area in Detection first, then capture the baseline again."), T("Window Region Detector"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        return StartCaptureOperation(CapturePurpose.Stage1Baseline, false, GetTargetProcess(), relativeScreenRegion, null, true);
    }

    /// <summary>
    /// Collects every problem found instead of stopping at the first, then joins them into one
    /// bulleted message. message is null only when the result is true.
    /// </summary>
    private bool ValidateMonitoringConfiguration(out string message)
    {
        System.Collections.Generic.List<string> problems = new System.Collections.Generic.List<string>();

        // Taskbar flash detection is required only when an enabled stage does not use visual
        // detection. Using visual detection in every enabled stage lets monitoring start without
        // the shell watcher.
        if (!TaskbarFlashPolicy.CanStartMonitoring(
            shellWatcher != null && shellWatcher.IsAvailable,
            !Stage1UsesVisual(),
            stage2EnabledCheck.Checked,
            !Stage2UsesVisual()))
        {
            problems.Add(T("Taskbar flashing detection is unavailable. Restart GQN or use image detection in every enabled stage."));
        }

        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        if (selected == null) problems.Add(T("Select a game or application."));

        // Equal delays are rejected as well, so the Stage 2 delay window always has a positive
        // width.
        if (stage2EnabledCheck.Checked && stage2MaxNumeric.Value <= stage2MinNumeric.Value)
            problems.Add(T("Stage 2 maximum delay must be greater than its minimum delay."));

        if (stage2EnabledCheck.Checked && stage2DifferentApplicationCheck.Checked)
        {
            string stage2Process = Stage2ApplicationProcessNameFromUi();
            if (string.IsNullOrWhiteSpace(stage2Process))
            {
                problems.Add(T("Choose or enter the Stage 2 application."));
            }
            else if (string.Equals(stage2Process, Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add(T("The Stage 2 application cannot be Game Queue Notifier itself."));
            }
            else if (selected != null && string.Equals(stage2Process, selected.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                     !(!string.IsNullOrWhiteSpace(selected.ExecutablePath) && !string.IsNullOrWhiteSpace(Stage2ApplicationExecutablePathFromUi()) && !ProgramIdentity.Same(selected.ProcessName, selected.ExecutablePath, stage2Process, Stage2ApplicationExecutablePathFromUi()))) {
                problems.Add(T("The Stage 2 application must be different from the Stage 1 application, or disable the separate application option."));
            }
        }

        bool stage1Visual = detectorCombo.SelectedItem != null && Stage1UsesVisual();
        bool stage2Visual = stage2EnabledCheck.Checked && Stage2UsesVisual();

        if (stage1Visual)
        {
            if (relativeScreenRegion.IsEmpty) problems.Add(T("Choose a Stage 1 monitored area."));
            if (baselineBitmap == null) problems.Add(T("Capture a Stage 1 baseline."));
        }

        if (stage2Visual)
        {
            // When Stage 1 is not visual, or Stage 2 runs in another application, the Stage 1 area
            // cannot serve Stage 2, so a separate area is required. Otherwise Stage 2 may reuse
            // the Stage 1 area and baseline checked in the else branch.
            bool requiresDedicatedStage2Area = !stage1Visual || stage2DifferentApplicationCheck.Checked;
            if (requiresDedicatedStage2Area && !stage2SeparateVisualCheck.Checked)
                problems.Add(T("Stage 2 Visual Detection requires a dedicated Stage 2 monitored area for this configuration."));

            if (stage2SeparateVisualCheck.Checked)
            {
                if (relativeStage2ScreenRegion.IsEmpty)
                    problems.Add(T("Choose a Stage 2 monitored area."));
                if (stage2BaselineBitmap == null)
                    problems.Add(T("Capture a Stage 2 baseline."));
            }
            else
            {
                if (relativeScreenRegion.IsEmpty) problems.Add(T("Choose a Stage 1 monitored area."));
                if (baselineBitmap == null) problems.Add(T("Capture a Stage 1 baseline."));
            }
        }

        // Sound files are checked only for alerts that are switched on; a Stage 2 sound also
        // requires Stage 2 to be enabled.
        if (stage1SoundCheck.Checked)
        {
            string soundPath = ResolveSoundPath(GetSelectedSoundPath(stage1SoundText, 1));
            if (string.IsNullOrWhiteSpace(soundPath) || !System.IO.File.Exists(soundPath)) problems.Add(T("The selected Stage 1 sound file is missing."));
        }

        if (stage2EnabledCheck.Checked && stage2SoundCheck.Checked)
        {
            string stage2SoundPath = ResolveSoundPath(GetSelectedSoundPath(stage2SoundText, 2));
            if (string.IsNullOrWhiteSpace(stage2SoundPath) || !System.IO.File.Exists(stage2SoundPath)) problems.Add(T("The selected Stage 2 sound file is missing."));
        }

        if (problems.Count == 0)
        {
            message = null;
            return true;
        }

        message = T("Monitoring cannot start yet:") + Environment.NewLine + Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", problems.ToArray());
        return false;
    }

    private string CurrentDetectorStatusName()
    {
        if (detectorCombo == null || detectorCombo.SelectedItem == null) return T("Detection");
        // Only the background window-region mode counts as visual; every other mode is shown as
        // Taskbar Flash.
        return ActiveDetectionMode() == "Window Region Change (Background)" ? T("Visual") : T("Taskbar Flash");
    }

    private string CurrentTargetStatusName()
    {
        string processName = ActiveMonitoringProcessName();
        ProcessItem selectedItem = processCombo == null ? null : processCombo.SelectedItem as ProcessItem;
        // The window title is used only when the selected item is the process currently monitored.
        // While a different Stage 2 application is active, the process name is shown instead.
        if (selectedItem != null && !string.IsNullOrWhiteSpace(selectedItem.WindowTitle) && string.Equals(selectedItem.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
            return selectedItem.WindowTitle;
        return !string.IsNullOrWhiteSpace(processName) ? processName : T("selected application");
    }

    private void UpdateMonitoringStatus(string phase)
    {
        // A blank phase defaults to Stage 1, and the display mode follows the monitoring flag at
        // the time of the call.
        monitoringPhaseKey = string.IsNullOrWhiteSpace(phase) ? "Stage 1" : phase;
        statusDisplayMode = monitoring ? "monitoring" : "idle";
        RefreshStatusLabelLocalized();
    }

    private void OnMuteSelectedGame(object sender, EventArgs e)
    {
        ProcessItem selected = processCombo == null ? null : processCombo.SelectedItem as ProcessItem;
        if (selected == null || string.IsNullOrWhiteSpace(selected.ProcessName)) return;

        int mutedPid;
        // The returned count is the number of audio sessions changed, and it is written to the
        // log; zero means no session was muted.
        int changed = AudioController.MuteForProcessIdentity(audioMuteTracker, AudioTargetFromItem(selected), out mutedPid);
        Log("Manual mute requested for " + selected.ProcessName + ". Audio sessions changed: " + changed + ".");
    }

    private void OnStartMonitoring(object sender, EventArgs e)
    {
        // Shell watcher setup is retried only when some enabled stage depends on taskbar flashes.
        if (shellWatcher != null && !shellWatcher.IsAvailable &&
            (!Stage1UsesVisual() || (stage2EnabledCheck.Checked && !Stage2UsesVisual())))
        {
            shellWatcher.TryInitialize();
        }

        // Any correction to the Stage 2 visual target is saved before validation, so the checks
        // below use the saved configuration.
        if (EnsureStage2VisualTargetMatchesConfiguration()) AutoSaveCurrentProfile(this, EventArgs.Empty);

        string message;
        if (!ValidateMonitoringConfiguration(out message))
        {
            ShowAppDialog(message, T("Monitoring setup incomplete"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Log("Monitoring did not start because the configuration is incomplete.");
            return;
        }

        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        // The process is found again by ID, start time and name, so a different process that
        // reused the same ID is not monitored in its place.
        Process runningProcess = GetProcessForIdentity(selected.ProcessId, selected.StartUtcTicks, selected.ProcessName);
        if (runningProcess == null)
        {
            RefreshProcessList(false, false);
            RefreshStage2ApplicationChoices();
            string missingMessage = "The selected game or application is no longer running. Start it again, then select it from the list.";
            ShowAppDialog(T(missingMessage), "Game Queue Notifier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Log(missingMessage);
            return;
        }

        long processStartTicks;
        // The Process is disposed after its start time, audio target and flash window are read.
        // Later checks use the stored ID and start ticks instead.
        using (runningProcess)
        {
            processStartTicks = ProcessStartUtcTicks(runningProcess);
            monitoringAudioTarget = AudioTargetFromProcess(runningProcess);
            monitoringTargetWindow = ResolveFlashWindow(runningProcess, selected.WindowHandle);
        }
        targetProcessName = selected.ProcessName;
        // Without a separate application, Stage 2 watches the same process name as Stage 1.
        stage2TargetProcessName = stage2DifferentApplicationCheck.Checked ? Stage2ApplicationProcessNameFromUi() : targetProcessName;
        stage2TargetWasRunning = false;
        stage2TargetMissingSinceUtc = DateTime.MinValue;
        monitoringTargetPid = selected.ProcessId;
        monitoringTargetStartUtcTicks = processStartTicks;
        SetLifecycleTarget(targetProcessName, monitoringTargetPid, monitoringTargetStartUtcTicks, true);
        lifecycleMissingTimestamp = 0;
        // Stage 2 process identity starts empty and is filled in only once a Stage 2 process is
        // found during the session.
        monitoringStage2Pid = 0;
        monitoringStage2StartUtcTicks = 0;
        monitoringStage2Window = IntPtr.Zero;
        bool visualMonitoring = detectorCombo.SelectedItem != null && Stage1UsesVisual();

        waitingForSecondStage = false;
        firstStageTimestamp = 0;
        lastAcceptedTimestamp = 0;
        pendingFlashReadyLog = false;
        ResetVisualDetector(false);
        postStartMode = false;
        postStartUsesStage2Visual = false;
        captureHealthErrorCount = 0;
        if (captureHealthCheck.Checked)
        {
            if (visualMonitoring) SetCaptureHealthDisplay("checking", "Capture health: monitoring");
        }

        if (muteOnStartCheck.Checked)
        {
            int mutedOnStartPid;
            int changedOnStart = AudioController.MuteForProcessIdentity(audioMuteTracker, monitoringAudioTarget, out mutedOnStartPid);
            Log("Mute-on-start requested. Audio sessions changed: " + changedOnStart + ".");
        }

        // The screen timer drives only Stage 1 visual polling, with its interval in milliseconds
        // from the interval control. Taskbar-flash monitoring stops it.
        if (visualMonitoring)
        {
            screenTimer.Interval = (int)intervalNumeric.Value;
            screenTimer.Start();
        }
        else
            screenTimer.Stop();

        // monitoring is set only after all state is reset, and the selection controls are locked
        // so the target cannot change during the session.
        monitoring = true;
        monitoringTargetMissingSinceUtc = DateTime.MinValue;
        startButton.Enabled = false;
        stopButton.Enabled = true;
        processCombo.Enabled = false;
        detectorCombo.Enabled = false;
        UpdateMonitoringStatus("Stage 1");
        UpdateSelectedApplicationUi();
        Log("Monitoring started using " + SelectedDetectorMode() + ".");
    }

    /// <summary>
    /// Restores muted audio and flushes batched log entries before clearing the session state that
    /// OnStartMonitoring set up.
    /// </summary>
    private void StopMonitoring(string message)
    {
        CancelStartupGameMute(null);
        // Audio is restored only when the mute tracker still holds pending sessions, and before
        // the audio target is cleared.
        if (audioMuteTracker.PendingCount > 0) RestoreOwnedAudio(null, true);
        monitoringAudioTarget = null;
        FlushRepeatedCaptureErrors();
        FlushRepeatedEarlyStage2Signals();
        monitoring = false;
        monitoringTargetMissingSinceUtc = DateTime.MinValue;
        monitoringTargetPid = 0;
        monitoringTargetStartUtcTicks = 0;
        monitoringTargetWindow = IntPtr.Zero;
        monitoringStage2Pid = 0;
        monitoringStage2StartUtcTicks = 0;
        monitoringStage2Window = IntPtr.Zero;
        screenTimer.Stop();
        waitingForSecondStage = false;
        firstStageTimestamp = 0;
        lastAcceptedTimestamp = 0;
        pendingFlashReadyLog = false;
        stage2TargetWasRunning = false;
        stage2TargetMissingSinceUtc = DateTime.MinValue;
        ResetVisualDetector(false);
        postStartMode = false;
        postStartUsesStage2Visual = false;
        SetStage1DiffState("empty");
        SetStage2DiffState("empty");
        // Start is re-enabled only when an application is still selected.
        startButton.Enabled = HasSelectedApplication();
        stopButton.Enabled = false;
        processCombo.Enabled = true;
        detectorCombo.Enabled = true;
        SetStatusMode("idle");
        SetCaptureHealthInlineState("idle", false);
        // Only states produced during monitoring are replaced with the stopped message. Other
        // capture-health states stay on screen.
        if (captureHealthDetailedStateKey == "Capture health: monitoring" ||
            captureHealthDetailedStateKey == "Capture health: recovered" ||
            captureHealthDetailedStateKey == "Capture health: image captured; freshness is unconfirmed" ||
            captureHealthDetailedStateKey == "Capture health: capture works; frame is static (inconclusive for staleness)" ||
            captureHealthDetailedStateKey == "Capture health: GOOD - capture succeeded and frames are updating" ||
            captureHealthDetailedStateKey == "Capture health: FAILED" ||
            captureHealthDetailedStateKey == "Capture health: FAILED repeatedly - see Activity Log")
            SetCaptureHealthDetailedState("Capture health: monitoring stopped", "", false);
        UpdateSelectedApplicationUi();
        Log(message);
    }
}
