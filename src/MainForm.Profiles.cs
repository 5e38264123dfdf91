/*
 * Keeps the main form's per-application settings in step with the process chosen in the process
 * combo. Changing the selection first saves the previously loaded profile when autosave is on,
 * then loads the saved profile and automation settings for the new executable or falls back to
 * built-in defaults, and finally applies any remembered manual preset and saved baselines. Saving
 * builds an AppProfile from the current controls and writes both the primary store and the
 * automation store, restoring file snapshots of both if either write fails. The suppression flags
 * are raised while controls are set by code, so their change handlers don't save half-applied
 * state. The rest drives the tray balloon alerts, the audio output choice and bringing the target
 * window forward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public partial class MainForm : Form {
    /// <summary>
    /// Handles a change of selection in the process combo and ignores it while
    /// suppressProcessSelectionEvents is set. It has two paths: a cleared selection resets the form
    /// to generic defaults, and a real selection swaps in that program's stored settings.
    /// </summary>
    private void OnProcessChanged(object sender, EventArgs e) {
        if (suppressProcessSelectionEvents) {
            return;
        }
        // The "as" cast gives null when nothing is selected or the entry is not a ProcessItem, and
        // that sends the code down the reset path.
        ProcessItem selectedItem = processCombo.SelectedItem as ProcessItem;
        if (selectedItem == null) {
            // The outgoing profile must be saved here, before its identity fields are cleared
            // below, because SaveProfileForProcessName needs loadedProfileExecutablePath to find
            // where to save.
            if (autoSaveProfilesCheck.Checked && !string.IsNullOrWhiteSpace(loadedProfileProcessName)) {
                SaveProfileForProcessName(loadedProfileProcessName, false);
            }
            targetProcessName = null;
            loadedProfileProcessName = null;
            loadedProfileExecutablePath = null;
            activeManualPresetName = null;
            // Forgets the lifecycle target (no name, pid 0, start ticks 0) and clears the
            // missing-since time so no stale "target gone" timing carries over.
            SetLifecycleTarget(null, 0, 0L, false);
            monitoringTargetMissingSinceUtc = DateTime.MinValue;
            // Both flags stay raised while defaults are pushed into the controls, so the change
            // events those controls fire don't autosave. The finally clears the flags even if
            // applying throws.
            suppressProfileAutosave = true;
            suppressAutomationSave = true;
            try {
                ApplyGenericProfileDefaults();
                ApplyAutomationSettings(null);
            } finally {
                suppressAutomationSave = false;
                suppressProfileAutosave = false;
            }
            if (manualPresetCombo != null) {
                manualPresetCombo.Text = "";
            }
            RefreshManualPresetList();
            // Only an idle "ready" status is dropped back to idle. A status shown during
            // monitoring is left alone.
            if (!monitoring && statusDisplayMode == "ready") {
                statusReadyTarget = "";
                SetStatusMode("idle");
            }
            UpdateSelectedApplicationUi();
            return;
        }

        // The old profile is saved only when the new selection is a different program by name and
        // path, so choosing the same executable again writes nothing.
        if (autoSaveProfilesCheck.Checked && !string.IsNullOrWhiteSpace(loadedProfileProcessName) && !ProgramIdentity.Same(loadedProfileProcessName, loadedProfileExecutablePath, selectedItem.ProcessName, selectedItem.ExecutablePath)) {
            SaveProfileForProcessName(loadedProfileProcessName, false);
        }
        // globalSettings may still be null at this point, so one is created to record the last
        // selection in.
        if (globalSettings == null) {
            globalSettings = new AppearanceSettings();
        }
        // Global settings are written only when the remembered selection really changes, which
        // avoids a disk write on every reselect of the same program.
        if (!ProgramIdentity.Same(globalSettings.LastSelectedProcessName, globalSettings.LastSelectedExecutablePath, selectedItem.ProcessName, selectedItem.ExecutablePath)) {
            globalSettings.LastSelectedProcessName = selectedItem.ProcessName;
            globalSettings.LastSelectedExecutablePath = selectedItem.ExecutablePath;
            SaveGlobalSettings();
        }
        SetLifecycleTarget(selectedItem.ProcessName, selectedItem.ProcessId, selectedItem.StartUtcTicks, true);
        monitoringTargetMissingSinceUtc = DateTime.MinValue;
        // Everything up to the finally changes controls from code. Without this flag their events
        // would autosave partly applied settings under the new program's name.
        suppressProfileAutosave = true;
        try {
            // The identity fields are set before loading so the legacy-identity helpers and
            // anything they trigger see the new program. They are set again after applying, so
            // they end up naming the selection whatever the apply steps did.
            loadedProfileProcessName = selectedItem.ProcessName;
            loadedProfileExecutablePath = selectedItem.ExecutablePath;
            EnsureLegacyApplicationIdentity(selectedItem);
            EnsureLegacyAutomationIdentity(selectedItem);
            // Profiles are keyed by executable path, so without a path nothing is loaded, the
            // profile stays null and defaults are applied.
            if (string.IsNullOrWhiteSpace(selectedItem.ExecutablePath)) {
                Log(T("Windows could not read this application's EXE path. Its settings and baselines cannot be saved."));
            }
            AppProfile profile = string.IsNullOrWhiteSpace(selectedItem.ExecutablePath) ? null : profileStore.Load(selectedItem.ProcessName, selectedItem.ExecutablePath);
            if (profile != null) {
                ApplyProfile(profile, false);
                Log("Loaded saved settings for " + selectedItem.ProcessName + ".");
            } else {
                ApplyGenericProfileDefaults();
                Log("Selected " + selectedItem.ProcessName + ". Created a new default profile.");
            }
            loadedProfileProcessName = selectedItem.ProcessName;
            loadedProfileExecutablePath = selectedItem.ExecutablePath;
            activeManualPresetName = null;
            // Automation settings come from their own store and are applied separately, because
            // ApplyProfile above was told not to apply them.
            AppProfile automationProfile = string.IsNullOrWhiteSpace(selectedItem.ExecutablePath) ? null : automationProfileStore.Load(selectedItem.ProcessName, selectedItem.ExecutablePath);
            if (!automationProfileStore.StorageHealthy) {
                ShowStorageHealthWarningIfNeeded();
            }
            ApplyAutomationSettings(automationProfile);
            // A program with no saved profile always starts with close-on-exit unchecked.
            // Otherwise the saved profile decides.
            closeNotifierOnGameExitCheck.Checked = profile != null && ResolveCloseNotifierWhenGameExits(profile);
            // A remembered manual preset is only used when autosave is off. With autosave on, the
            // autosaved profile just loaded is what counts.
            if (!autoSaveProfilesCheck.Checked) {
                string rememberedPreset = GetRememberedManualPresetName(selectedItem.ProcessName);
                if (!string.IsNullOrWhiteSpace(rememberedPreset)) {
                    AppProfile presetProfile = manualPresetStore.Load(selectedItem.ProcessName, selectedItem.ExecutablePath, rememberedPreset);
                    if (presetProfile != null) {
                        // The preset is applied and marked active only if its automation settings
                        // were saved first. If that save fails, the profile loaded above stays in
                        // effect and no preset is active.
                        if (SaveOperationalAutomationSettings(presetProfile)) {
                            ApplyProfile(presetProfile, true);
                            activeManualPresetName = rememberedPreset;
                        }
                    } else if (manualPresetStore.StorageHealthy) {
                        SetRememberedManualPresetName(selectedItem.ProcessName, null);
                    } else {
                        ShowStorageHealthWarningIfNeeded();
                    }
                }
            }
        } finally {
            suppressProfileAutosave = false;
        }

        // These steps run after suppression is lifted. The preset combo shows the active preset or
        // is blanked, and the baselines are loaded for the program just selected.
        RefreshAutosaveStatusLocalized();
        if (manualPresetCombo != null) {
            manualPresetCombo.Text = activeManualPresetName ?? "";
        }
        RefreshManualPresetList();
        LoadSavedBaselinesForCurrentContext();
        if (!monitoring && statusDisplayMode == "ready") {
            // The ready status names the window title when there is one, otherwise the process
            // name.
            SetStatusReady(!string.IsNullOrWhiteSpace(selectedItem.WindowTitle) ? selectedItem.WindowTitle : selectedItem.ProcessName);
        }
        UpdateSelectedApplicationUi();
    }

    /// <summary>
    /// Saves the selected program's profile and shows the indicator. It does nothing when no
    /// ProcessItem is selected.
    /// </summary>
    private void SaveCurrentProfile() {
        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        if (item == null) {
            return;
        }
        SaveProfileForProcessName(item.ProcessName, true);
    }

    /// <summary>
    /// Builds a ProcessItem for the program to save. The path is the loaded profile's path when the
    /// names match case-insensitively, otherwise the selected item's path. During a switch, the
    /// outgoing profile is therefore saved under its own executable and not the new one. With no
    /// path it returns without any message.
    /// </summary>
    private void SaveProfileForProcessName(string processName, bool showIndicator) {
        if (string.IsNullOrWhiteSpace(processName)) {
            return;
        }
        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        ProcessItem target = new ProcessItem();
        target.ProcessName = processName;
        target.ExecutablePath = string.Equals(loadedProfileProcessName, processName, StringComparison.OrdinalIgnoreCase) ? loadedProfileExecutablePath : (selected == null ? null : selected.ExecutablePath);
        if (string.IsNullOrWhiteSpace(target.ExecutablePath)) {
            return;
        }
        // The display title is taken from the selection only when the selection is the same
        // program. Otherwise the process name is used as the display name.
        target.WindowTitle = selected != null && ProgramIdentity.Same(processName, target.ExecutablePath, selected.ProcessName, selected.ExecutablePath) ? selected.WindowTitle : processName;
        AppProfile profile = BuildProfile(target);
        // On failure TrySaveProfileAndAutomation has already told the user, so the watcher update
        // and the indicator are skipped.
        if (!TrySaveProfileAndAutomation(profile, false, null)) {
            return;
        }
        ScheduleManagedWatcherStateUpdate(false);
        // The restore-defaults button reflects only the visible selection, so it is refreshed only
        // when the saved profile belongs to it.
        if (selected != null && string.Equals(selected.ProcessName, processName, StringComparison.OrdinalIgnoreCase)) {
            UpdateRestoreDefaultsButtonState();
        }
        if (showIndicator) {
            ShowAutosaveIndicator();
        }
    }

    /// <summary>
    /// Saves a profile as one unit across two JSON files: it checks the path, validates both
    /// stores, snapshots both files, writes the automation settings and then the primary store, and
    /// restores both snapshots if either write fails. It returns true only when both writes
    /// succeed. Every failure path has already shown a dialog or warning.
    /// </summary>
    private bool TrySaveProfileAndAutomation(AppProfile profile, bool manualPreset, string presetName) {
        if (profile == null || string.IsNullOrWhiteSpace(ProgramIdentity.NormalizePath(profile.ExecutablePath))) {
            ShowAppDialog(T("Windows could not read this application's EXE path. Its settings and baselines cannot be saved."), "Game Queue Notifier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // manualPreset chooses which primary store is checked (and below, which file and store are
        // written). The automation store is always involved.
        bool profileStorageReady = manualPreset ? manualPresetStore.ValidateStorage() : profileStore.ValidateStorage();
        bool automationStorageReady = automationProfileStore.ValidateStorage();
        if (!profileStorageReady || !automationStorageReady) {
            ShowStorageHealthWarningIfNeeded();
            return false;
        }

        // Rollback restores exactly these two paths, so they are the files the chosen store and
        // the automation store write.
        string primaryPath = Path.Combine(appDirectory, manualPreset ? "manual-presets.json" : "profiles.json");
        string automationPath = Path.Combine(appDirectory, "automation-profiles.json");
        JsonFileStorage.FileSnapshot primarySnapshot, automationSnapshot;
        string snapshotError;
        // The || short-circuits, so if the first capture fails the second is never tried and
        // snapshotError holds the first error. Nothing has been written yet when this fails.
        if (!JsonFileStorage.FileSnapshot.TryCapture(primaryPath, out primarySnapshot, out snapshotError) || !JsonFileStorage.FileSnapshot.TryCapture(automationPath, out automationSnapshot, out snapshotError)) {
            Log("Could not prepare profile save: " + snapshotError);
            ShowAppDialog(T("Game Queue Notifier cannot safely read or save configuration data in its current folder. Existing damaged configuration files will not be overwritten. Move the application to a writable folder or restore the affected file from its .bak backup, then restart the app."), T("Configuration storage warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The primary write is only tried if the automation write succeeded. For example, if
        // automation succeeds and primary fails, a storage warning is shown and both files are
        // restored. If automation fails, primary is never written and both are still restored.
        bool operationalSaved = SaveOperationalAutomationSettings(profile);
        bool primarySaved = operationalSaved && (manualPreset ? manualPresetStore.Save(profile.ProcessName, presetName, profile) : profileStore.Save(profile));
        if (operationalSaved && primarySaved) {
            return true;
        }
        if (operationalSaved && !primarySaved) {
            ShowStorageHealthWarningIfNeeded();
        }
        // Both snapshots are restored whichever write failed, so neither file keeps half of a
        // save.
        string primaryRollbackError, automationRollbackError;
        bool primaryRestored = primarySnapshot.TryRestore(out primaryRollbackError);
        bool automationRestored = automationSnapshot.TryRestore(out automationRollbackError);
        // Either rollback error may be empty, because only the failing restore sets a message.
        if (!primaryRestored || !automationRestored) {
            Log("Could not fully roll back profile save: " + primaryRollbackError + " " + automationRollbackError);
            ShowAppDialog(T("Game Queue Notifier cannot safely read or save configuration data in its current folder. Existing damaged configuration files will not be overwritten. Move the application to a writable folder or restore the affected file from its .bak backup, then restart the app."), T("Configuration storage warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } else {
            // After a full rollback the stores are validated again, so their health state matches
            // the restored files.
            if (manualPreset) {
                manualPresetStore.ValidateStorage();
            } else {
                profileStore.ValidateStorage();
            }
            automationProfileStore.ValidateStorage();
        }
        return false;
    }

    /// <summary>
    /// Runs on an edit of a profile setting and does nothing while loading is suppressed. Every
    /// real edit stops the active manual preset from matching and refreshes the restore-defaults
    /// button, even with autosave off. Only the save itself depends on the autosave checkbox.
    /// </summary>
    private void AutoSaveCurrentProfile(object sender, EventArgs e) {
        if (suppressProfileAutosave) {
            return;
        }
        ClearActiveManualPresetForCurrentApplication();
        UpdateRestoreDefaultsButtonState();
        if (!autoSaveProfilesCheck.Checked) {
            return;
        }
        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        if (item == null) {
            return;
        }
        // The loaded identity is pointed at the current selection first, so
        // SaveProfileForProcessName resolves this item's executable path.
        loadedProfileProcessName = item.ProcessName;
        loadedProfileExecutablePath = item.ExecutablePath;
        SaveProfileForProcessName(item.ProcessName, true);
    }

    /// <summary>
    /// Turns the autosave label on and starts a one-shot 900 ms Windows Forms timer that turns it
    /// off again. Each call makes its own timer. The tick handler stops and disposes that timer, so
    /// it fires only once.
    /// </summary>
    private void ShowAutosaveIndicator() {
        if (autosaveStatusLabel == null) {
            return;
        }
        autosaveIndicatorActive = true;
        RefreshAutosaveStatusLocalized();
        Timer indicatorTimer = new Timer();
        indicatorTimer.Interval = 900;
        indicatorTimer.Tick += delegate(object sender, EventArgs e) {
            indicatorTimer.Stop();
            indicatorTimer.Dispose();
            autosaveIndicatorActive = false;
            // The form may have closed during the 900 ms wait, so the label is refreshed only
            // while the form is alive.
            if (!IsDisposed && autosaveStatusLabel != null) {
                RefreshAutosaveStatusLocalized();
            }
        };
        indicatorTimer.Start();
    }

    /// <summary>
    /// Resets every profile control to the built-in defaults: threshold 8.0, interval 500 ms, stage
    /// 2 window 45 to 300 seconds and the default sound for each stage. It also clears both screen
    /// regions and disposes their baselines. Callers raise suppressProfileAutosave around it so
    /// these changes are not saved.
    /// </summary>
    private void ApplyGenericProfileDefaults() {
        detectorCombo.SelectedIndex = 0;
        muteOnStartCheck.Checked = false;
        relativeScreenRegion = Rectangle.Empty;
        DisposeBaseline();
        UpdateRegionLabel();
        thresholdNumeric.Value = 8.0m;
        intervalNumeric.Value = 500;
        showLiveDifferenceCheck.Checked = true;
        UpdateLiveDifferenceVisibility();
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
        // By default stage 2 uses the same detection mode as stage 1.
        SelectChoice(stage2DetectionCombo, SelectedDetectorMode());
        stage2ApplicationNameEdited = false;
        stage2ApplicationCombo.SelectedIndex = -1;
        stage2ApplicationCombo.Text = "";
        // A zero pid and zero start ticks mean no stage 2 instance has been picked by hand, so
        // stage 2 matching falls back to configured names.
        explicitlyChosenStage2Pid = 0;
        explicitlyChosenStage2StartUtcTicks = 0L;
        stage2TargetProcessName = null;
        stage2TargetWasRunning = false;
        stage2TargetMissingSinceUtc = DateTime.MinValue;
        stage2VisualConfiguredProcessName = null;
        stage2ConfiguredProcessName = "";
        stage2ConfiguredExecutablePath = "";
        stage2VisualConfiguredExecutablePath = "";
        stage2SeparateVisualCheck.Checked = false;
        stage2ThresholdNumeric.Value = 8.0m;
        stage2IntervalNumeric.Value = 500;
        relativeStage2ScreenRegion = Rectangle.Empty;
        DisposeStage2Baseline();
        UpdateStage2RegionLabel();
        exitNotifierAfterStage2Check.Checked = false;
        // The post-start check is always set to the DuplicateCooldownSeconds constant.
        // BuildProfile and ApplyProfile do the same.
        postStartCheckSecondsNumeric.Value = DuplicateCooldownSeconds;
        // The automation checkboxes are changed with suppressAutomationSave raised, so resetting
        // them doesn't write the automation store.
        suppressAutomationSave = true;
        autoLaunchNotifierCheck.Checked = false;
        startMinimizedOnGameStartCheck.Checked = true;
        muteGameOnLaunchCheck.Checked = false;
        autoMonitorGameCheck.Checked = false;
        closeNotifierOnGameExitCheck.Checked = false;
        runLaunchScriptCheck.Checked = false;
        launchScriptText.Text = "";
        suppressAutomationSave = false;
        // The Update*Ui calls come last so that enabled and visible states are worked out from the
        // final values.
        UpdateLaunchScriptUi();
        UpdateDetectorUi();
        UpdateStage1Ui();
        UpdateStage2Ui();
        UpdateStage2VisualUi();
        UpdatePostStartUi();
    }

    /// <summary>
    /// Copies the current control values into a new AppProfile keyed by the item's process name and
    /// executable path, with its window title as the display name. Seconds and milliseconds are
    /// cast to int. Thresholds stay decimal.
    /// </summary>
    private AppProfile BuildProfile(ProcessItem item) {
        AppProfile profile = new AppProfile();
        profile.ProcessName = item.ProcessName;
        profile.ExecutablePath = item.ExecutablePath;
        profile.DisplayName = item.WindowTitle;
        profile.DetectionMode = SelectedDetectorMode();
        profile.MuteOnStart = muteOnStartCheck.Checked;
        profile.Stage1PlaySound = stage1SoundCheck.Checked;
        profile.Stage1Sound = GetSelectedSoundPath(stage1SoundText, 1);
        profile.Stage1StopFlash = stage1StopFlashCheck.Checked;
        profile.Stage1Unmute = stage1UnmuteCheck.Checked;
        profile.Stage2Enabled = stage2EnabledCheck.Checked;
        profile.Stage2MinSeconds = (int)stage2MinNumeric.Value;
        profile.Stage2MaxSeconds = (int)stage2MaxNumeric.Value;
        profile.Stage2PlaySound = stage2SoundCheck.Checked;
        profile.Stage2Sound = GetSelectedSoundPath(stage2SoundText, 2);
        profile.Stage2StopFlash = stage2StopFlashCheck.Checked;
        profile.Stage2Unmute = stage2UnmuteCheck.Checked;
        profile.Stage2DifferentApplicationEnabled = stage2DifferentApplicationCheck.Checked;
        profile.Stage2ProcessName = Stage2ApplicationProcessNameFromUi();
        profile.Stage2ExecutablePath = Stage2ApplicationExecutablePathFromUi();
        // The stage 2 visual target is the explicitly configured one if present. Otherwise it is
        // the stage 2 application when a different application is used, else the main application.
        // The process name below follows the same rule.
        profile.Stage2VisualExecutablePath = string.IsNullOrWhiteSpace(stage2VisualConfiguredExecutablePath)
            ? (stage2DifferentApplicationCheck.Checked ? profile.Stage2ExecutablePath : item.ExecutablePath)
            : stage2VisualConfiguredExecutablePath;
        profile.Stage2DetectionMode = SelectedStage2DetectionMode();
        profile.Stage2VisualProcessName = string.IsNullOrWhiteSpace(stage2VisualConfiguredProcessName)
            ? (stage2DifferentApplicationCheck.Checked ? profile.Stage2ProcessName : item.ProcessName)
            : NormalizeProcessName(stage2VisualConfiguredProcessName);
        profile.Stage2SeparateVisualEnabled = stage2SeparateVisualCheck.Checked;
        // Empty regions are stored as null. ApplyProfile turns null back into Rectangle.Empty.
        profile.Stage2ScreenRegion = relativeStage2ScreenRegion.IsEmpty ? null : RectData.FromRectangle(relativeStage2ScreenRegion);
        profile.Stage2ScreenThreshold = stage2ThresholdNumeric.Value;
        profile.Stage2ScreenIntervalMs = (int)stage2IntervalNumeric.Value;
        // These two values are never taken from the UI: exit-after-stage-2 is always saved false
        // and the post-start check always uses the constant.
        profile.ExitNotifierAfterStage2 = false;
        profile.PostStartCheckSeconds = DuplicateCooldownSeconds;
        profile.ScreenRegion = relativeScreenRegion.IsEmpty ? null : RectData.FromRectangle(relativeScreenRegion);
        profile.ScreenThreshold = thresholdNumeric.Value;
        profile.ScreenIntervalMs = (int)intervalNumeric.Value;
        profile.ShowLiveDifference = showLiveDifferenceCheck.Checked;
        profile.AutoLaunchNotifierOnGameStart = autoLaunchNotifierCheck.Checked;
        profile.StartMinimizedOnGameStart = startMinimizedOnGameStartCheck.Checked;
        profile.MuteGameOnLaunch = muteGameOnLaunchCheck.Checked;
        // Auto-monitor is saved as true only together with auto-launch. For example, with
        // auto-launch off and auto-monitor checked, false is saved.
        profile.AutoMonitorOnGameStart = autoLaunchNotifierCheck.Checked && autoMonitorGameCheck.Checked;
        profile.CloseNotifierWhenGameExits = closeNotifierOnGameExitCheck.Checked;
        string normalizedLaunchScriptPath = NormalizeLaunchScriptPath(launchScriptText.Text);
        // The run-script flag needs both the checkbox and a script that exists at save time. The
        // normalized path is saved either way.
        profile.RunScriptOnGameStart = runLaunchScriptCheck.Checked && LaunchScriptPathExists(normalizedLaunchScriptPath);
        profile.GameLaunchScriptPath = normalizedLaunchScriptPath;
        return profile;
    }

    /// <summary>
    /// Shorthand that also applies the profile's automation settings.
    /// </summary>
    private void ApplyProfile(AppProfile p) {
        ApplyProfile(p, true);
    }

    /// <summary>
    /// Pushes a profile into the controls and ignores null. Each numeric value is clamped into its
    /// control's Minimum..Maximum first, because NumericUpDown.Value throws
    /// ArgumentOutOfRangeException for values out of range. Automation settings are applied only
    /// when applyAutomationSettings is true.
    /// </summary>
    private void ApplyProfile(AppProfile p, bool applyAutomationSettings) {
        if (p == null) {
            return;
        }
        // A blank detection mode falls back to "Taskbar Flash".
        SelectChoice(detectorCombo, string.IsNullOrWhiteSpace(p.DetectionMode) ? "Taskbar Flash" : p.DetectionMode);
        muteOnStartCheck.Checked = p.MuteOnStart;
        stage1SoundCheck.Checked = p.Stage1PlaySound;
        RefreshSoundChoices(stage1SoundText, 1, p.Stage1Sound);
        stage1StopFlashCheck.Checked = p.Stage1StopFlash;
        stage1UnmuteCheck.Checked = p.Stage1Unmute;
        stage2EnabledCheck.Checked = p.Stage2Enabled;
        // Clamp example: if the control's Maximum were 600 and the saved value 900, the control
        // would get 600. A saved value below Minimum is raised to Minimum.
        int stage2Min = Math.Max((int)stage2MinNumeric.Minimum, Math.Min((int)stage2MinNumeric.Maximum, p.Stage2MinSeconds));
        int stage2Max = Math.Max((int)stage2MaxNumeric.Minimum, Math.Min((int)stage2MaxNumeric.Maximum, p.Stage2MaxSeconds));
        stage2MinNumeric.Value = stage2Min;
        stage2MaxNumeric.Value = stage2Max;
        stage2SoundCheck.Checked = p.Stage2PlaySound;
        RefreshSoundChoices(stage2SoundText, 2, p.Stage2Sound);
        stage2StopFlashCheck.Checked = p.Stage2StopFlash;
        stage2UnmuteCheck.Checked = p.Stage2Unmute;
        // The saved stage 2 mode is used only if stage 2 is enabled. Otherwise the list is built
        // around the stage 1 detector.
        PopulateStage2DetectorChoices(p.Stage2Enabled ? p.Stage2DetectionMode : SelectedDetectorMode());
        stage2ApplicationNameEdited = false;
        stage2ApplicationCombo.SelectedIndex = -1;
        // The stage 2 combo is deselected and given the normalized configured name as text.
        // Clearing the hand-picked pid and start ticks makes stage 2 match by configured name and
        // path again.
        stage2ApplicationCombo.Text = NormalizeProcessName(p.Stage2ProcessName);
        stage2ConfiguredProcessName = NormalizeProcessName(p.Stage2ProcessName);
        stage2ConfiguredExecutablePath = ProgramIdentity.NormalizePath(p.Stage2ExecutablePath);
        explicitlyChosenStage2Pid = 0;
        explicitlyChosenStage2StartUtcTicks = 0L;
        RefreshStage2ApplicationChoices();
        stage2DifferentApplicationCheck.Checked = p.Stage2DifferentApplicationEnabled;
        stage2TargetProcessName = null;
        stage2TargetWasRunning = false;
        stage2TargetMissingSinceUtc = DateTime.MinValue;
        stage2SeparateVisualCheck.Checked = p.Stage2SeparateVisualEnabled;
        // The saved stage 2 region is kept only if it was captured for the application stage 2 now
        // watches. That is the stage 2 application when a different one is enabled, else the main
        // one. A blank visual name counts as the main process. For example, a region captured for
        // the main game is dropped when the profile now watches a different stage 2 application.
        string expectedStageApplicationName = p.Stage2DifferentApplicationEnabled ? NormalizeProcessName(p.Stage2ProcessName) : NormalizeProcessName(p.ProcessName);
        string stageVisualApplicationName = NormalizeProcessName(p.Stage2VisualProcessName);
        if (string.IsNullOrWhiteSpace(stageVisualApplicationName)) {
            stageVisualApplicationName = NormalizeProcessName(p.ProcessName);
        }
        // For a different application the expected path is read back from the UI, which was just
        // filled from this profile.
        string expectedStageExecutablePath = p.Stage2DifferentApplicationEnabled ? Stage2ApplicationExecutablePathFromUi() : ProgramIdentity.NormalizePath(p.ExecutablePath);
        string stageVisualExecutablePath = ProgramIdentity.NormalizePath(p.Stage2VisualExecutablePath);
        if (p.Stage2ScreenRegion != null
            && (string.IsNullOrWhiteSpace(expectedStageApplicationName) || string.Equals(stageVisualApplicationName, expectedStageApplicationName, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(stageVisualExecutablePath) || ProgramIdentity.Same(stageVisualApplicationName, stageVisualExecutablePath, expectedStageApplicationName, expectedStageExecutablePath))) {
            relativeStage2ScreenRegion = p.Stage2ScreenRegion.ToRectangle();
        } else {
            relativeStage2ScreenRegion = Rectangle.Empty;
        }
        // The visual identity is reset to the expected application, so the next BuildProfile
        // records the region against it.
        stage2VisualConfiguredProcessName = expectedStageApplicationName;
        stage2VisualConfiguredExecutablePath = expectedStageExecutablePath;
        UpdateStage2RegionLabel();
        // A stage 2 threshold of zero or less means "not set" and becomes 8.0, and a non-positive
        // interval becomes 500 ms, before clamping. The stage 1 values below are only clamped, so
        // a 0 becomes the control's Minimum.
        decimal stage2Threshold = p.Stage2ScreenThreshold <= 0 ? 8.0m : p.Stage2ScreenThreshold;
        if (stage2Threshold < stage2ThresholdNumeric.Minimum) stage2Threshold = stage2ThresholdNumeric.Minimum;
        if (stage2Threshold > stage2ThresholdNumeric.Maximum) stage2Threshold = stage2ThresholdNumeric.Maximum;
        stage2ThresholdNumeric.Value = stage2Threshold;
        int stage2Interval = p.Stage2ScreenIntervalMs <= 0 ? 500 : p.Stage2ScreenIntervalMs;
        if (stage2Interval < stage2IntervalNumeric.Minimum) stage2Interval = (int)stage2IntervalNumeric.Minimum;
        if (stage2Interval > stage2IntervalNumeric.Maximum) stage2Interval = (int)stage2IntervalNumeric.Maximum;
        stage2IntervalNumeric.Value = stage2Interval;
        // Any stage 2 baseline belongs to the previous settings, so it is disposed and the
        // difference display is set to empty.
        DisposeStage2Baseline();
        SetStage2DiffState("empty");
        exitNotifierAfterStage2Check.Checked = false;
        postStartCheckSecondsNumeric.Value = DuplicateCooldownSeconds;

        if (p.ScreenRegion != null) {
            relativeScreenRegion = p.ScreenRegion.ToRectangle();
            UpdateRegionLabel();
        } else {
            relativeScreenRegion = Rectangle.Empty;
            UpdateRegionLabel();
        }

        decimal threshold = p.ScreenThreshold;
        if (threshold < thresholdNumeric.Minimum) threshold = thresholdNumeric.Minimum;
        if (threshold > thresholdNumeric.Maximum) threshold = thresholdNumeric.Maximum;
        thresholdNumeric.Value = threshold;

        int interval = p.ScreenIntervalMs;
        if (interval < intervalNumeric.Minimum) interval = (int)intervalNumeric.Minimum;
        if (interval > intervalNumeric.Maximum) interval = (int)intervalNumeric.Maximum;
        intervalNumeric.Value = interval;

        // A profile without ShowLiveDifference defaults to showing it.
        showLiveDifferenceCheck.Checked = p.ShowLiveDifference.HasValue ? p.ShowLiveDifference.Value : true;
        UpdateLiveDifferenceVisibility();
        // The stage 1 baseline is disposed because it was captured under the previous region and
        // settings.
        DisposeBaseline();
        if (applyAutomationSettings) {
            ApplyAutomationSettings(p);
        }

        UpdateDetectorUi();
        UpdateStage1Ui();
        UpdateStage2Ui();
        UpdateStage2VisualUi();
        UpdatePostStartUi();
    }

    /// <summary>
    /// Loads the window icon from the assets folder next to the application. If the file is
    /// missing, applicationIcon is left as it was. If loading throws, applicationIcon is set to
    /// null and the form keeps its current icon.
    /// </summary>
    private void LoadApplicationIcon() {
        try {
            string icoPath = Path.Combine(appDirectory, "assets", "GameQueueNotifier.ico");
            if (!File.Exists(icoPath)) {
                return;
            }
            applicationIcon = new Icon(icoPath);
            Icon = applicationIcon;
        } catch {
            applicationIcon = null;
        }
    }

    /// <summary>
    /// Must run after LoadApplicationIcon to pick up the custom icon, and otherwise uses the system
    /// information icon. The tray icon starts hidden. Clicking a balloon brings the alerted window
    /// forward.
    /// </summary>
    private void InitializeNotifyIcon() {
        notifyIcon = new NotifyIcon();
        notifyIcon.Icon = applicationIcon != null ? applicationIcon : SystemIcons.Information;
        notifyIcon.Text = "Game Queue Notifier";
        notifyIcon.Visible = false;
        notifyIcon.BalloonTipClicked += delegate(object sender, EventArgs e) {
            RestoreNotificationTarget();
        };
    }

    /// <summary>
    /// Rebuilds the device list while keeping the current choice, or the saved one when nothing is
    /// selected. Global-settings events are suppressed so that clearing and refilling the combo
    /// doesn't save settings. The flag is put back to its earlier value, not false, so a caller's
    /// own suppression survives. The device with DeviceId -1 is labelled as the default output.
    /// </summary>
    private void RefreshAudioDevices() {
        AudioOutputDevice selected = audioDeviceCombo.SelectedItem as AudioOutputDevice;
        string selectedEndpointId = selected != null ? selected.EndpointId : (globalSettings != null ? globalSettings.AudioEndpointId : null);
        string selectedName = selected != null ? selected.Name : (globalSettings != null ? globalSettings.AudioDeviceName : null);
        bool oldSuppress = suppressGlobalSettingsEvents;
        suppressGlobalSettingsEvents = true;
        try {
            audioDeviceCombo.Items.Clear();
            foreach (AudioOutputDevice device in SoundTools.GetOutputDevices()) {
                if (device != null && device.DeviceId == -1) {
                    device.DisplayName = T("Default Windows output");
                }
                audioDeviceCombo.Items.Add(device);
            }
            SelectAudioOutputPreference(selectedEndpointId, selectedName);
            UpdateComboDropDownWidth(audioDeviceCombo, 760);
        } finally {
            suppressGlobalSettingsEvents = oldSuppress;
        }
    }

    /// <summary>
    /// Drops unavailable and non-device entries, walking backwards so RemoveAt doesn't shift
    /// entries not yet visited. It then lets AudioOutputSelection.Resolve pick from the rest by
    /// endpoint id and name. The result is used without a null check.
    /// </summary>
    private AudioOutputDevice SelectAudioOutputPreference(string endpointId, string name) {
        List<AudioOutputDevice> enumerated = new List<AudioOutputDevice>();
        for (int i = audioDeviceCombo.Items.Count - 1; i >= 0; i--) {
            AudioOutputDevice existing = audioDeviceCombo.Items[i] as AudioOutputDevice;
            if (existing == null || !existing.IsAvailable) {
                audioDeviceCombo.Items.RemoveAt(i);
            }
        }
        foreach (object item in audioDeviceCombo.Items) {
            AudioOutputDevice device = item as AudioOutputDevice;
            if (device != null) {
                enumerated.Add(device);
            }
        }
        AudioOutputDevice selected = AudioOutputSelection.Resolve(enumerated, endpointId, name);
        // A preferred device that is not present is shown as "Unavailable: name" and added to the
        // list, so the user's choice stays visible instead of being swapped silently.
        if (!selected.IsAvailable) {
            selected.DisplayName = string.Format(T("Unavailable: {0}"), selected.Name == "Audio output" ? T("Audio output") : selected.Name);
        } else if (selected.DeviceId == -1) {
            selected.DisplayName = T("Default Windows output");
        }
        if (!audioDeviceCombo.Items.Contains(selected)) {
            audioDeviceCombo.Items.Add(selected);
        }
        audioDeviceCombo.SelectedItem = selected;
        return selected;
    }

    /// <summary>
    /// Applies the saved audio preference and does nothing without global settings. When no
    /// endpoint id was ever saved and the resolved device is available, its endpoint id and name
    /// are recorded and written at once, which ties later runs to that device.
    /// </summary>
    private void ApplySavedAudioDevice() {
        if (globalSettings == null) {
            return;
        }
        bool oldSuppress = suppressGlobalSettingsEvents;
        suppressGlobalSettingsEvents = true;
        try {
            AudioOutputDevice selected = SelectAudioOutputPreference(globalSettings.AudioEndpointId, globalSettings.AudioDeviceName);
            if (globalSettings.AudioEndpointId == null && selected.IsAvailable) {
                globalSettings.AudioEndpointId = selected.EndpointId;
                globalSettings.AudioDeviceName = selected.Name;
                appearanceStore.Save(globalSettings);
            }
            UpdateComboDropDownWidth(audioDeviceCombo, 760);
        } finally {
            suppressGlobalSettingsEvents = oldSuppress;
        }
    }

    /// <summary>
    /// Returns null when nothing is selected. That value is passed on to SoundTools.PlayAsync.
    /// </summary>
    private string SelectedAudioEndpointId() {
        AudioOutputDevice selected = audioDeviceCombo.SelectedItem as AudioOutputDevice;
        return selected != null ? selected.EndpointId : null;
    }

    /// <summary>
    /// Status callback given to SoundTools.PlayAsync, which may run off the UI thread. Off-thread
    /// messages are posted with BeginInvoke and dropped if the window handle doesn't exist yet. The
    /// disposal check is repeated inside because the form may close before the posted call runs.
    /// </summary>
    private void ReportAudioStatus(string message) {
        if (string.IsNullOrWhiteSpace(message) || IsDisposed || Disposing) {
            return;
        }
        try {
            if (InvokeRequired) {
                if (!IsHandleCreated) {
                    return;
                }
                BeginInvoke(new MethodInvoker(delegate {
                    if (!IsDisposed && !Disposing) {
                        Log(message);
                    }
                }));
            } else {
                Log(message);
            }
        } catch (InvalidOperationException) {
        }
    }

    /// <summary>
    /// Tests the stage 2 sound only when notifications are on, limited to the final stage, and
    /// stage 2 is enabled, so the sound matches the notification that would really appear.
    /// Otherwise the stage 1 sound is tested.
    /// </summary>
    private void TestConfiguredAlert() {
        int stage = windowsNotificationCheck.Checked && notifyOnlyFinalStageCheck.Checked && stage2EnabledCheck.Checked ? 2 : 1;
        string soundPath = ResolveSoundPath(GetSelectedSoundPath(stage == 2 ? stage2SoundText : stage1SoundText, stage));
        Log("Test alert started with the configured audio settings.");
        SoundTools.PlayAsync(soundPath, SelectedAudioEndpointId(), (int)alertVolumeNumeric.Value, ReportAudioStatus);
        if (windowsNotificationCheck.Checked) {
            ShowWindowsNotification(stage, true);
        }
    }

    /// <summary>
    /// The final-stage-only option can only be set while Windows notifications are on.
    /// </summary>
    private void UpdateNotificationUi() {
        if (notifyOnlyFinalStageCheck != null) {
            notifyOnlyFinalStageCheck.Enabled = windowsNotificationCheck != null && windowsNotificationCheck.Checked;
        }
    }

    /// <summary>
    /// The final stage is 2 when stage 2 is enabled and 1 otherwise. A null checkbox counts as
    /// stage 2 being off.
    /// </summary>
    private bool IsFinalDetectionStage(int stage) {
        if (stage2EnabledCheck == null || !stage2EnabledCheck.Checked) {
            return stage == 1;
        }
        return stage == 2;
    }

    /// <summary>
    /// Shows or hides the tray icon with the checkbox, then saves the global settings.
    /// </summary>
    private void OnWindowsNotificationChanged(object sender, EventArgs e) {
        if (notifyIcon != null) {
            notifyIcon.Visible = windowsNotificationCheck.Checked;
        }
        UpdateNotificationUi();
        OnGlobalSettingsChanged(sender, e);
    }

    /// <summary>
    /// A test alert skips the final-stage filter. For example, with final-stage-only and stage 2
    /// on, a real stage 1 alert shows nothing. The process name stored here tells
    /// RestoreNotificationTarget which window to bring forward when the balloon is clicked. The
    /// balloon shows for 6000 ms.
    /// </summary>
    private void ShowWindowsNotification(int stage, bool testOnly) {
        if (!windowsNotificationCheck.Checked || notifyIcon == null) {
            return;
        }
        if (!testOnly && notifyOnlyFinalStageCheck != null && notifyOnlyFinalStageCheck.Checked && !IsFinalDetectionStage(stage)) {
            return;
        }
        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        string targetName = stage == 2 && UseDifferentStage2Application() ? ConfiguredStage2ProcessName() : (selected == null ? T("Game or application") : selected.ProcessName);
        notificationTargetProcessName = stage == 2 && UseDifferentStage2Application() ? ConfiguredStage2ProcessName() : targetProcessName;
        notifyIcon.Visible = true;
        notifyIcon.BalloonTipTitle = testOnly ? "Game Queue Notifier - " + T("Test alert") : "Game Queue Notifier";
        notifyIcon.BalloonTipText = targetName + ": " + (stage == 2 ? T("Stage 2") : T("Stage 1")) + ".";
        notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
        notifyIcon.ShowBalloonTip(6000);
    }

    /// <summary>
    /// While monitoring a target with the same name, the tracked instance from GetTargetProcess is
    /// used rather than any process with that name. If nothing is found it falls back to the
    /// selected target. A process with no main window is skipped. The finally disposes the Process
    /// on every path.
    /// </summary>
    private void RestoreNotificationTarget() {
        Process target = null;
        try {
            if (!string.IsNullOrWhiteSpace(notificationTargetProcessName)) {
                target = monitoring && string.Equals(notificationTargetProcessName, targetProcessName, StringComparison.OrdinalIgnoreCase)
                    ? GetTargetProcess()
                    : GetProcessForName(notificationTargetProcessName);
            }
            if (target == null) {
                target = GetTargetProcess();
            }
            if (target == null || target.MainWindowHandle == IntPtr.Zero) {
                return;
            }
            WindowActivationTools.Restore(target.MainWindowHandle);
        } finally {
            if (target != null) {
                target.Dispose();
            }
        }
    }

    /// <summary>
    /// Brings the selected target's main window forward. The Process object is disposed afterwards
    /// even if restoring throws.
    /// </summary>
    private void RestoreSelectedGame() {
        Process target = GetTargetProcess();
        if (target == null) {
            return;
        }
        try {
            WindowActivationTools.Restore(target.MainWindowHandle);
        } finally {
            target.Dispose();
        }
    }

    /// <summary>
    /// Turning autosave on clears the active preset and saves the current profile and baselines at
    /// once, so the stored profile matches what is shown. Turning it off only refreshes the status
    /// text and the preset list. The handler is ignored while global-settings events are
    /// suppressed.
    /// </summary>
    private void OnAutoSaveProfilesChanged(object sender, EventArgs e) {
        if (suppressGlobalSettingsEvents) {
            return;
        }
        UpdateProfileSavingUi();
        SaveGlobalSettings();
        if (autoSaveProfilesCheck.Checked) {
            ClearActiveManualPresetForCurrentApplication();
            SaveCurrentProfile();
            PersistCurrentBaselines();
        } else {
            RefreshAutosaveStatusLocalized();
            RefreshManualPresetList();
        }
    }

    private bool HasSelectedApplication() {
        return processCombo != null && processCombo.SelectedItem is ProcessItem;
    }

}
