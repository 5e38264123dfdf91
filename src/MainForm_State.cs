/*
 * Restores every setting to its defaults, ranks windows for selection and keeps the application
 * combo in step with the running processes. A refresh timer updates helper status and can restart
 * the game-start helper once on a background thread. The same timer rebuilds the process list
 * unless monitoring or another selection step is in progress. RefreshProcessList enumerates
 * windowed processes, filters and labels them, and skips the rebuild when nothing changed.
 * Otherwise it reselects the previous, preserved or remembered target with selection events
 * suppressed, and raises a single change at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

public partial class MainForm : Form {
    /// <summary>
    /// Each suppress flag is true only while its own group of controls is written and is cleared
    /// right after. Controls outside those groups are set with their change events live.
    /// </summary>
    private void ApplyDefaults() {
        suppressAppearanceEvents = true;
        SelectChoice(themeCombo, "Dark");
        SelectChoice(accentCombo, "Blue");
        suppressAppearanceEvents = false;
        suppressLanguageEvents = true;
        SelectChoice(languageCombo, "en");
        suppressLanguageEvents = false;
        suppressGlobalSettingsEvents = true;
        autoSaveProfilesCheck.Checked = true;
        saveBaselinesCheck.Checked = true;
        alertVolumeNumeric.Value = 100;
        windowsNotificationCheck.Checked = false;
        notifyOnlyFinalStageCheck.Checked = true;
        captureHealthCheck.Checked = true;
        if (experimentalApplicationFilterCheck != null) experimentalApplicationFilterCheck.Checked = false;
        suppressGlobalSettingsEvents = false;
        detectorCombo.SelectedIndex = 0;
        muteOnStartCheck.Checked = false;
        stage1SoundCheck.Checked = true;
        RefreshSoundChoices(stage1SoundText, 1, DefaultSoundPath(1));
        stage1StopFlashCheck.Checked = true;
        stage1UnmuteCheck.Checked = true;
        stage2EnabledCheck.Checked = false;
        stage2MinNumeric.Value = 45;
        stage2MaxNumeric.Value = 300;
        stage2SoundCheck.Checked = true;
        RefreshSoundChoices(stage2SoundText, 2, DefaultSoundPath(2));
        stage2StopFlashCheck.Checked = true;
        stage2UnmuteCheck.Checked = true;
        stage2DifferentApplicationCheck.Checked = false;
        // Runs after detectorCombo is reset to its first entry, so the stage 2 detection choice
        // copies the restored detector mode.
        SelectChoice(stage2DetectionCombo, SelectedDetectorMode());
        stage2ApplicationNameEdited = false;
        stage2ApplicationCombo.SelectedIndex = -1;
        stage2ApplicationCombo.Text = "";
        // Clears the stored stage 2 target identity and its configured names and paths, so no
        // earlier stage 2 application stays attached after a reset.
        explicitlyChosenStage2Pid = 0; explicitlyChosenStage2StartUtcTicks = 0;
        stage2TargetProcessName = null; stage2TargetWasRunning = false;
        stage2TargetMissingSinceUtc = DateTime.MinValue;
        stage2VisualConfiguredProcessName = null;
        stage2ConfiguredProcessName = "";
        stage2ConfiguredExecutablePath = "";
        stage2VisualConfiguredExecutablePath = "";
        stage2SeparateVisualCheck.Checked = false;
        stage2ThresholdNumeric.Value = 8.0m;
        stage2IntervalNumeric.Value = 500;
        // The region is emptied and the baseline disposed before the label update, so the label
        // reflects that no region is set.
        relativeStage2ScreenRegion = Rectangle.Empty;
        DisposeStage2Baseline();
        UpdateStage2RegionLabel();
        exitNotifierAfterStage2Check.Checked = false;
        postStartCheckSecondsNumeric.Value = DuplicateCooldownSeconds;
        suppressAutomationSave = true;
        autoLaunchNotifierCheck.Checked = false;
        startMinimizedOnGameStartCheck.Checked = true;
        muteGameOnLaunchCheck.Checked = false;
        autoMonitorGameCheck.Checked = false;
        closeNotifierOnGameExitCheck.Checked = false;
        runLaunchScriptCheck.Checked = false;
        launchScriptText.Text = "";
        suppressAutomationSave = false;
        // Called after the automation flag is cleared and the script text emptied, so the launch
        // script controls match the restored values.
        UpdateLaunchScriptUi();
        thresholdNumeric.Value = 8.0m;
        intervalNumeric.Value = 500;
        showLiveDifferenceCheck.Checked = true;
        UpdateLiveDifferenceVisibility();
        // The Update...Ui calls come last, so each one sees the final default value of every
        // control it reads.
        UpdateDetectorUi();
        UpdateStage1Ui();
        UpdateStage2Ui();
        UpdateStage2VisualUi();
        UpdatePostStartUi();
    }

    /// <summary>
    /// Ranks a window so that a titled window always outranks an untitled one. The score is 1 plus
    /// the area capped at 1.5e9, plus 2e9 for a title and 1e9 when the window is not minimized. A
    /// titled, restored 1920x1080 window scores 1 + 2,073,600 + 2e9 + 1e9 = 3,002,073,601. A zero
    /// handle scores 0, below any real window.
    /// </summary>
    private long ScoreProcessWindow(IntPtr hwnd, string windowTitle) {
        if (hwnd == IntPtr.Zero) return 0;
        long score = 1;
        try {
            Rectangle bounds = WindowTools.GetWindowRectangle(hwnd);
            // The area is computed in long and negative sizes count as 0, so a huge rectangle
            // cannot overflow int.
            long area = (long)Math.Max(0, bounds.Width) * Math.Max(0, bounds.Height);
            score += Math.Min(area, 1500000000L);
            if (!string.IsNullOrWhiteSpace(windowTitle)) score += 2000000000L;
            if (!WindowTools.IsMinimized(hwnd)) score += 1000000000L;
        } catch {}
        return score;
    }

    private long ScoreProcessWindow(Process process) {
        // Returns 0 when the process is null or when reading its main window handle or title
        // throws.
        if (process == null) return 0;
        try { return ScoreProcessWindow(process.MainWindowHandle, process.MainWindowTitle); }
        catch { return 0; }
    }

    /// <summary>
    /// True when the previous selection's exact process, matched by PID, start ticks and name,
    /// still exists, or when the close-on-exit lifecycle is tracking a running game. The process
    /// found is disposed right after the check.
    /// </summary>
    private bool ShouldPreserveMissingSelectedApplication(ProcessItem previous) {
        if (previous == null || string.IsNullOrWhiteSpace(previous.ProcessName)) return false;
        using (Process process = GetProcessForIdentity(previous.ProcessId,
            previous.StartUtcTicks, previous.ProcessName)) {
            if (process != null) return true;
        }
        // Once close-on-exit observed this game running, never discard its selected
        // PID/start key merely because a refresh did not enumerate it.
        return closeNotifierOnGameExitCheck != null && closeNotifierOnGameExitCheck.Checked
            && lifecycleGameWasRunning && lifecycleTrackedPid > 0;
    }

    /// <summary>
    /// Helper status and watcher recovery run on every tick. The list rebuild is skipped while
    /// monitoring, during identity migration or startup resolution, after disposal, or while the
    /// combo's drop-down is open, so its items are not replaced under the user. Timer refreshes
    /// never restore the remembered application and never log.
    /// </summary>
    private void OnProcessRefreshTimer(object sender, EventArgs e) {
        UpdateHelperStatusUi();
        CheckWatcherRecovery();
        if (IsDisposed || processCombo == null || identityMigrationInProgress
            || monitoring || processCombo.DroppedDown
            || (startupResolveTimer != null && startupResolveTimer.Enabled)) return;
        RefreshProcessList(false, false);
    }

    private void CheckWatcherRecovery() {
        // Checks at most once every 5 seconds, and does nothing while the helper ran recently or
        // its enabled flag file is absent.
        DateTime utcNow = DateTime.UtcNow;
        if (utcNow < watcherRecoveryNextCheckUtc) return;
        watcherRecoveryNextCheckUtc = utcNow.AddSeconds(5);
        if (WatcherManager.IsRunningRecently(appDirectory)
            || !File.Exists(WatcherManager.EnabledFlagPath(appDirectory))) return;
        int generation;
        // Once an attempt is latched in watcherRecoveryAttempted, no further recovery starts. None
        // starts while another recovery or a sync worker runs or a sync timer is pending. The sync
        // generation is captured so that a later sync makes this attempt stale.
        lock (watcherSyncGate) {
            if (mainFormClosing || watcherRecoveryAttempted || watcherRecoveryWorkerRunning
                || watcherSyncWorkerRunning || (watcherSyncTimer != null && watcherSyncTimer.Enabled)) return;
            generation = watcherSyncGeneration;
            watcherRecoveryWorkerRunning = true;
        }
        // The worker holds watcherSyncOperationGate so the restart cannot overlap a sync
        // operation. It re-checks every condition inside the gate because state may change before
        // the thread runs. A check or restart that throws counts as attempted, so it is not
        // retried.
        Thread worker = new Thread(delegate() {
            bool attempted = false; bool recovered = false;
            try {
                bool lockTaken = false;
                try {
                    Monitor.Enter(watcherSyncOperationGate, ref lockTaken);
                    if (IsWatcherSyncGenerationCurrent(generation)
                        && AnySavedProfileNeedsWatcher()
                        && File.Exists(WatcherManager.EnabledFlagPath(appDirectory))
                        && !WatcherManager.IsRunningRecently(appDirectory))
                    { attempted = true; recovered = WatcherManager.TryRestartAfterUnexpectedExit(appDirectory); }
                } finally { if (lockTaken) Monitor.Exit(watcherSyncOperationGate); }
            } catch { attempted = true; }
            try {
                // Completion runs on the UI thread via BeginInvoke. It clears the running flag and
                // latches the attempt under the gate. It logs and updates status only when the
                // form is not closing, and it logs only while the generation is still current.
                MethodInvoker complete = delegate() {
                    lock (watcherSyncGate) {
                        watcherRecoveryWorkerRunning = false;
                        if (attempted) watcherRecoveryAttempted = true;
                        if (mainFormClosing) return;
                    }
                    if (attempted && IsWatcherSyncGenerationCurrent(generation)) Log(recovered
                        ? "Game-start helper: recovered after an unexpected stop."
                        : "Game-start helper: automatic restart failed. See watcher.log.");
                    UpdateHelperStatusUi();
                };
                BeginInvoke(complete);
            } catch {
                lock (watcherSyncGate) { watcherRecoveryWorkerRunning = false; if (attempted) watcherRecoveryAttempted = true; }
            }
        });
        worker.IsBackground = true;
        worker.Name = "Game Queue Notifier helper recovery";
        // If the thread cannot start, recovery is marked attempted and the failure is logged at
        // once.
        try { worker.Start(); }
        catch { lock (watcherSyncGate) { watcherRecoveryWorkerRunning = false; watcherRecoveryAttempted = true; } Log("Game-start helper: automatic restart failed. See watcher.log."); }
    }

    /// <summary>
    /// Captures the previous and remembered selection first, because the rebuild below clears every
    /// combo item. allowRememberedRestore lets the last saved application be picked, and logRefresh
    /// writes the refresh messages to the log.
    /// </summary>
    private void RefreshProcessList(bool allowRememberedRestore, bool logRefresh) {
        ProcessItem previous = processCombo.SelectedItem as ProcessItem;
        string previousName = previous == null ? null : previous.ProcessName;
        int previousPid = previous == null ? 0 : previous.ProcessId;
        string previousRememberedName = globalSettings == null ? null : globalSettings.LastSelectedProcessName;
        string previousRememberedPath = globalSettings == null ? null : globalSettings.LastSelectedExecutablePath;
        // The filter checkbox decides when it exists; otherwise the saved global setting does.
        bool useExperimentalApplicationFilter = experimentalApplicationFilterCheck != null
            ? experimentalApplicationFilterCheck.Checked
            : globalSettings != null && globalSettings.ExperimentalApplicationFilter;
        List<ProcessItem> items = new List<ProcessItem>();
        try {
            using (Process currentProcess = Process.GetCurrentProcess()) { int currentProcessId = currentProcess.Id;
            foreach (Process process in Process.GetProcesses()) {
                try {
                    if (process.Id == currentProcessId) continue;
                    // Only processes with a main window are listed; the notifier's own process and
                    // untitled explorer windows are dropped.
                    if (process.MainWindowHandle == IntPtr.Zero) continue;
                    string processName = process.ProcessName; string title = process.MainWindowTitle;
                    if (string.Equals(processName, "explorer", StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrWhiteSpace(title)) continue;
                    // With the experimental filter on, a window that does not look like a user
                    // application is still kept when its name matches the previous selection, the
                    // remembered name or the loaded profile. It is also kept when it matches the
                    // complete startup automatic request by PID and name, so a current target is
                    // not filtered out.
                    if (useExperimentalApplicationFilter
                        && !WindowTools.IsLikelyUserApplicationWindow(process.MainWindowHandle, title, processName)
                        && !(!string.IsNullOrWhiteSpace(previousName) && string.Equals(processName, previousName, StringComparison.OrdinalIgnoreCase))
                        && !(!string.IsNullOrWhiteSpace(previousRememberedName) && string.Equals(processName, previousRememberedName, StringComparison.OrdinalIgnoreCase))
                        && !(AutomaticLaunchIdentity.IsComplete(startupAutomaticRequest)
                            && process.Id == startupAutomaticRequest.ProcessId
                            && string.Equals(processName, startupAutomaticRequest.ProcessName, StringComparison.OrdinalIgnoreCase))
                        && !(!string.IsNullOrWhiteSpace(loadedProfileProcessName)
                            && string.Equals(processName, loadedProfileProcessName, StringComparison.OrdinalIgnoreCase))) continue;
                    ProcessItem item = new ProcessItem();
                    item.ProcessId = process.Id; item.ProcessName = processName; item.WindowTitle = title;
                    item.WindowHandle = process.MainWindowHandle;
                    item.WindowScore = ScoreProcessWindow(process.MainWindowHandle, title);
                    item.StartUtcTicks = ProcessStartUtcTicks(process);
                    // An existing combo item with the same PID, the same non-zero start ticks and
                    // the same name is the same instance, so its executable path is reused instead
                    // of queried again. A zero start time never matches, so a reused PID cannot
                    // inherit another program's path.
                    ProcessItem existing = null;
                    foreach (object entry in processCombo.Items) {
                        ProcessItem old = entry as ProcessItem;
                        if (old != null && old.ProcessId == item.ProcessId && item.StartUtcTicks != 0
                            && old.StartUtcTicks == item.StartUtcTicks
                            && string.Equals(old.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
                        { existing = old; break; }
                    }
                    item.ExecutablePath = existing != null && !string.IsNullOrWhiteSpace(existing.ExecutablePath)
                        ? existing.ExecutablePath : ProgramIdentity.FromProcess(process);
                    items.Add(item);
                } catch {}
                finally { try { process.Dispose(); } catch {} }
            }
            }
        } catch {}
        // Counts rows per name and title, joined with a NUL so that name "ab" with title "c" and
        // name "a" with title "bc" stay distinct. Untitled windows share the label "(no title)".
        Dictionary<string, int> titleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (ProcessItem item in items) {
            string labelTitle = string.IsNullOrWhiteSpace(item.WindowTitle) ? "(no title)" : item.WindowTitle;
            string labelKey = item.ProcessName + "\0" + labelTitle;
            int count; titleCounts.TryGetValue(labelKey, out count); titleCounts[labelKey] = count + 1;
        }
        foreach (ProcessItem item in items) {
            string labelTitle = string.IsNullOrWhiteSpace(item.WindowTitle) ? "(no title)" : item.WindowTitle;
            // Two notepad windows both titled "Untitled" give a count of 2, so both rows show
            // their PID.
            item.ShowProcessId = titleCounts[item.ProcessName + "\0" + labelTitle] > 1;
        }
        // Show the installation folder only when runtime identity has a real
        // path ambiguity under one executable name. Keep ordinary rows concise.
        foreach (ProcessItem item in items) {
            foreach (ProcessItem other in items) {
                if (string.Equals(item.ProcessName, other.ProcessName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(item.ExecutablePath) && !string.IsNullOrWhiteSpace(other.ExecutablePath)
                    && !ProgramIdentity.Same(item.ProcessName, item.ExecutablePath, other.ProcessName, other.ExecutablePath)) {
                    item.ShowExecutablePath = true;
                }
            }
        }
        // A remembered name without a saved path is trusted only when the list shows exactly one
        // path for that name.
        bool rememberedHasSinglePath = KnownPathsForName(items, previousRememberedName).Count == 1;
        // Sorted by display text before the comparison below, which expects the combo to hold the
        // placeholder followed by rows in this same order.
        items.Sort(delegate(ProcessItem a, ProcessItem b) {
                return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            });
        // A plain timer refresh with no startup game pending leaves the combo untouched when every
        // row matches in order. Rows must agree on PID, start ticks, path, path display, score,
        // name and title, so the selection is kept and no events fire. The placeholder is compared
        // in the current language, so a language change forces a rebuild.
        if (!allowRememberedRestore && !logRefresh && string.IsNullOrWhiteSpace(startupAutoGameName)
            && processCombo.Items.Count == items.Count + 1
            && processCombo.Items[0] is string
            && string.Equals((string)processCombo.Items[0], T("Start a game or application, then select it here"), StringComparison.Ordinal))
        {
            bool identical = true;
            for (int i = 0; i < items.Count; i++) {
                ProcessItem candidate = processCombo.Items[i + 1] as ProcessItem;
                if (candidate == null || candidate.ProcessId != items[i].ProcessId
                    || candidate.StartUtcTicks != items[i].StartUtcTicks
                    || !string.Equals(candidate.ExecutablePath, items[i].ExecutablePath, StringComparison.OrdinalIgnoreCase)
                    || candidate.ShowExecutablePath != items[i].ShowExecutablePath
                    || candidate.WindowScore != items[i].WindowScore
                    || !string.Equals(candidate.ProcessName, items[i].ProcessName, StringComparison.Ordinal)
                    || !string.Equals(candidate.WindowTitle, items[i].WindowTitle, StringComparison.Ordinal)) {
                    identical = false; break;
                }
            }
            if (identical) return;
        }
        // Both best scores start at long.MinValue, so any qualifying row can be chosen, even one
        // whose window scored 0.
        int selectedIndex = -1; int rememberedIndex = -1; long bestAutomaticScore = long.MinValue; long bestRememberedScore = long.MinValue;
        // Preserve lifecycle's selected PID/start key when it still exists. While
        // the lifecycle trigger is armed, only the exact tracked game instance may
        // be preserved; other windows of the same executable name are never forced.
        bool requireTrackedGameProcess = previous != null && closeNotifierOnGameExitCheck != null
            && closeNotifierOnGameExitCheck.Checked && lifecycleGameWasRunning && lifecycleTrackedPid > 0;
        // Selection events stay off during the rebuild, and EndUpdate and the flag reset run in
        // finally even if it throws. A real change is raised once further below.
        suppressProcessSelectionEvents = true;
        processCombo.BeginUpdate();
        try {
            processCombo.Items.Clear();
            processCombo.Items.Add(T("Start a game or application, then select it here"));
            for (int i = 0; i < items.Count; i++) {
                int index = processCombo.Items.Add(items[i]);
                if (!string.IsNullOrEmpty(previousName) && string.Equals(items[i].ProcessName, previousName, StringComparison.OrdinalIgnoreCase)) {
                    // The same PID alone is not enough: the start ticks must match too, so a PID
                    // reused by a new process can only match by path.
                    bool samePidEntry = items[i].ProcessId == previousPid && items[i].StartUtcTicks == previous.StartUtcTicks;
                    bool samePath = ProgramIdentity.Same(previousName, previous.ExecutablePath, items[i].ProcessName, items[i].ExecutablePath);
                    if ((samePidEntry || samePath) && (!requireTrackedGameProcess || samePidEntry)) {
                        // Prefer the exact preserved PID/start key; otherwise prefer the
                        // highest-scoring window of the matching executable+path.
                        long score = samePidEntry ? long.MaxValue : items[i].WindowScore;
                        if (score > bestAutomaticScore) { bestAutomaticScore = score; selectedIndex = index; }
                    }
                }
                // Remembered restore takes the highest-scoring row with the remembered name whose
                // path matches. When no path was saved, it takes any row that has a path, provided
                // only one path is known for that name.
                if (allowRememberedRestore && !string.IsNullOrWhiteSpace(previousRememberedName)
                    && string.Equals(items[i].ProcessName, previousRememberedName, StringComparison.OrdinalIgnoreCase)
                    && (ProgramIdentity.Same(previousRememberedName, previousRememberedPath, items[i].ProcessName, items[i].ExecutablePath)
                        || (string.IsNullOrWhiteSpace(previousRememberedPath) && rememberedHasSinglePath
                            && !string.IsNullOrWhiteSpace(items[i].ExecutablePath)))
                    && items[i].WindowScore > bestRememberedScore) { bestRememberedScore = items[i].WindowScore; rememberedIndex = index; }
            }
            // Priority: the matching previous row, then the preserved missing previous item, then
            // the remembered row, then the placeholder at index 0, which always exists at this
            // point.
            if (selectedIndex >= 0) processCombo.SelectedIndex = selectedIndex;
            else if (ShouldPreserveMissingSelectedApplication(previous)) {
                // Preserve the user selection without falsely claiming that this
                // unique process is currently enumerable.  Idle may keep showing
                // the preserved PID/start item as a single unavailable selection.
                int missingIndex = processCombo.Items.Add(previous);
                processCombo.SelectedIndex = missingIndex;
            }
            else if (allowRememberedRestore && rememberedIndex >= 0) { processCombo.SelectedIndex = rememberedIndex; if (logRefresh) Log("Restored last selected game or application: " + previousRememberedName + "."); }
            else if (processCombo.Items.Count > 0) processCombo.SelectedIndex = 0;
        } finally { processCombo.EndUpdate(); suppressProcessSelectionEvents = false; }
        UpdateComboDropDownWidth(processCombo, 760);
        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        // A change means a switch between the placeholder and an application, or a different PID,
        // start ticks, name or path.
        bool processSelectionChanged = (previous == null) != (selected == null);
        if (!processSelectionChanged && previous != null && selected != null) {
            processSelectionChanged = previous.ProcessId != selected.ProcessId
                || previous.StartUtcTicks != selected.StartUtcTicks
                || !string.Equals(previous.ProcessName, selected.ProcessName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(previous.ExecutablePath, selected.ExecutablePath, StringComparison.OrdinalIgnoreCase);
        }
        // True when the previous and new rows are the same executable and that executable is also
        // the loaded profile's.
        bool sameSelectedExecutableHidden = previous != null && selected != null
            && ProgramIdentity.Same(previous.ProcessName, previous.ExecutablePath, selected.ProcessName, selected.ExecutablePath)
            && ProgramIdentity.Same(loadedProfileProcessName, loadedProfileExecutablePath, selected.ProcessName, selected.ExecutablePath);
        // A real change goes to OnProcessChanged unless it only moves to another PID of the loaded
        // profile's executable. When the placeholder stays selected, only the selected application
        // UI is refreshed.
        if (processSelectionChanged && !sameSelectedExecutableHidden) OnProcessChanged(processCombo, EventArgs.Empty);
        else if (selected != null) {
            if (processSelectionChanged && sameSelectedExecutableHidden) {
                // A helper/window fallback may briefly expose a different PID of the
                // same executable. If the user has already explicitly mapped that
                // executable path to a profile, this is an identity upgrade rather
                // than a new target: keep the hidden complete profile and refresh its status.
                if (string.Equals(lifecycleTrackedProcessName, selected.ProcessName, StringComparison.OrdinalIgnoreCase))
                    SetLifecycleTarget(selected.ProcessName, selected.ProcessId, selected.StartUtcTicks, true);
                // While idle in the ready state, the status shows the window title, or the process
                // name when the window is untitled.
                if (!monitoring && statusDisplayMode == "ready") SetStatusReady(!string.IsNullOrWhiteSpace(selected.WindowTitle) ? selected.WindowTitle : selected.ProcessName);
            }
        } else UpdateSelectedApplicationUi();
        // The preservation message is written only when no listed row matched and the selection is
        // the re-added previous object.
        if (logRefresh) { if (previous != null && selectedIndex < 0 && object.ReferenceEquals(selected, previous)) Log("Application list refreshed: the selected process/window is temporarily unavailable, so its profile/lifecycle selection was preserved."); Log("Application list refreshed (visible windows: " + items.Count + ")."); }
    }
}
