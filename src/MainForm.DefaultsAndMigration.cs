/*
 * Decides whether the selected game's on-screen settings, its saved automatic profile and its
 * saved automation settings still match the built-in defaults, and uses that to enable the
 * restore-defaults button. It keeps which manual preset is remembered per program identity, built
 * from process name plus executable path, and it controls which manual-preset controls are
 * enabled. It moves settings saved under a bare process name onto an exact executable path only
 * after the user agrees. The files involved are snapshotted first, and both the files and the
 * in-memory settings are rolled back if any step fails. The shared state is globalSettings, the
 * profile stores, the currently loaded profile identity and a reentrancy flag for migrations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public partial class MainForm : Form
{
    private bool IsCurrentGameAtDefaults()
    {
        // With no game or application selected, the UI counts as being at defaults, so this check
        // alone never enables the restore button.
        if (!HasSelectedApplication()) return true;
        if (detectorCombo.SelectedIndex != 0 || muteOnStartCheck.Checked) return false;
        // The numbers here match CreateDefaultProfile: threshold 8.0 and 500 ms interval, with no
        // region and no baseline captured.
        if (!relativeScreenRegion.IsEmpty || baselineBitmap != null || thresholdNumeric.Value != 8.0m || intervalNumeric.Value != 500 || !showLiveDifferenceCheck.Checked) return false;
        if (!stage1SoundCheck.Checked || !SoundPathsEqual(GetSelectedSoundPath(stage1SoundText, 1), DefaultSoundPath(1)) || !stage1StopFlashCheck.Checked || !stage1UnmuteCheck.Checked) return false;
        // Stage 2 is only at defaults when its detection mode equals Stage 1's mode, whatever that
        // mode is. It also needs the 45–300 second window and an empty second-application box.
        if (stage2EnabledCheck.Checked || stage2MinNumeric.Value != 45 || stage2MaxNumeric.Value != 300 || !stage2SoundCheck.Checked || !SoundPathsEqual(GetSelectedSoundPath(stage2SoundText, 2), DefaultSoundPath(2)) || !stage2StopFlashCheck.Checked || !stage2UnmuteCheck.Checked || stage2DifferentApplicationCheck.Checked || SelectedStage2DetectionMode() != SelectedDetectorMode() || !String.IsNullOrWhiteSpace(stage2ApplicationCombo.Text)) return false;
        if (stage2SeparateVisualCheck.Checked || !relativeStage2ScreenRegion.IsEmpty || stage2BaselineBitmap != null || stage2ThresholdNumeric.Value != 8.0m || stage2IntervalNumeric.Value != 500) return false;
        // Game-start automation defaults: everything is off except start-minimized, and no script
        // path is entered.
        if (autoLaunchNotifierCheck.Checked || !startMinimizedOnGameStartCheck.Checked || muteGameOnLaunchCheck.Checked || autoMonitorGameCheck.Checked || closeNotifierOnGameExitCheck.Checked || runLaunchScriptCheck.Checked || !String.IsNullOrWhiteSpace(launchScriptText.Text)) return false;
        return true;
    }

    /// <summary>
    /// Builds a fresh profile from a process entry. The literal values set here are the ones the
    /// two at-defaults checks compare against, so a change here must be repeated there. The Stage 2
    /// visual target starts as the same process, with its name normalized.
    /// </summary>
    private AppProfile CreateDefaultProfile(ProcessItem item)
    {
        return new AppProfile {
            ProcessName = item.ProcessName,
            ExecutablePath = item.ExecutablePath,
            DisplayName = item.WindowTitle,
            DetectionMode = "Taskbar Flash",
            Stage1PlaySound = true,
            Stage1Sound = DefaultSoundPath(1),
            Stage1StopFlash = true,
            Stage1Unmute = true,
            Stage2MinSeconds = 45,
            Stage2MaxSeconds = 300,
            Stage2PlaySound = true,
            Stage2Sound = DefaultSoundPath(2),
            Stage2StopFlash = true,
            Stage2Unmute = true,
            Stage2DetectionMode = "Taskbar Flash",
            Stage2VisualProcessName = NormalizeProcessName(item.ProcessName),
            Stage2ScreenThreshold = 8.0m,
            Stage2ScreenIntervalMs = 500,
            PostStartCheckSeconds = DuplicateCooldownSeconds,
            ScreenThreshold = 8.0m,
            ScreenIntervalMs = 500,
            ShowLiveDifference = true,
            StartMinimizedOnGameStart = true,
            CloseNotifierWhenGameExits = false,
            GameLaunchScriptPath = ""
        };
    }

    private bool IsSavedAutomaticProfileAtDefaults(string processName)
    {
        // With no executable path there is no exact profile to inspect, so the saved state counts
        // as changed and the restore button stays available.
        if (String.IsNullOrWhiteSpace(CurrentProfileExecutablePath())) return false;
        var profile = profileStore.Load(processName, CurrentProfileExecutablePath());
        var automation = automationProfileStore.Load(processName, CurrentProfileExecutablePath());
        // The health flags are read after both loads. Unreadable storage reports "not at defaults"
        // rather than treating missing data as default.
        if (!profileStore.StorageHealthy || !automationProfileStore.StorageHealthy) return false;
        if (profile != null)
        {
            // A blank detection mode is accepted the same as "Taskbar Flash", because a profile
            // saved without the field loads with it blank.
            if (!(String.IsNullOrWhiteSpace(profile.DetectionMode) ||
                  String.Equals(profile.DetectionMode, "Taskbar Flash", StringComparison.OrdinalIgnoreCase)))
                return false;
            if (profile.MuteOnStart) return false;
            if (!profile.Stage1PlaySound || !SoundPathsEqual(profile.Stage1Sound, DefaultSoundPath(1)) || !profile.Stage1StopFlash || !profile.Stage1Unmute) return false;
            if (profile.Stage2Enabled || profile.Stage2MinSeconds != 45 || profile.Stage2MaxSeconds != 300 || !profile.Stage2PlaySound || !SoundPathsEqual(profile.Stage2Sound, DefaultSoundPath(2)) || !profile.Stage2StopFlash || !profile.Stage2Unmute || profile.Stage2DifferentApplicationEnabled || !String.IsNullOrWhiteSpace(profile.Stage2ProcessName)) return false;
            // Stage 2 accepts three default spellings: blank, "Taskbar Flash" or "Same as Stage
            // 1".
            if (!(String.IsNullOrWhiteSpace(profile.Stage2DetectionMode) ||
                  String.Equals(profile.Stage2DetectionMode, "Taskbar Flash", StringComparison.OrdinalIgnoreCase) ||
                  String.Equals(profile.Stage2DetectionMode, "Same as Stage 1", StringComparison.OrdinalIgnoreCase))) return false;
            if (profile.Stage2SeparateVisualEnabled) return false;
            // A stored region counts as set only when it converts to a non-empty rectangle. A null
            // region and an empty one both count as default.
            if (profile.Stage2ScreenRegion != null && !profile.Stage2ScreenRegion.ToRectangle().IsEmpty) return false;
            if (profile.Stage2ScreenThreshold != 8.0m || profile.Stage2ScreenIntervalMs != 500) return false;
            if (profile.ScreenRegion != null && !profile.ScreenRegion.ToRectangle().IsEmpty) return false;
            if (profile.ScreenThreshold != 8.0m || profile.ScreenIntervalMs != 500) return false;
            if (profile.ShowLiveDifference == false || profile.AutoLaunchNotifierOnGameStart || profile.StartMinimizedOnGameStart == false || profile.MuteGameOnLaunch || profile.AutoMonitorOnGameStart || ResolveCloseNotifierWhenGameExits(profile) || profile.RunScriptOnGameStart || !String.IsNullOrWhiteSpace(profile.GameLaunchScriptPath)) return false;
        }
        // Automation settings live in a separate store, so they are checked on their own. A
        // missing record (null) counts as default.
        if (automation != null)
        {
            if (automation.AutoLaunchNotifierOnGameStart || automation.StartMinimizedOnGameStart == false || automation.MuteGameOnLaunch || automation.AutoMonitorOnGameStart || ResolveCloseNotifierWhenGameExits(automation) || automation.RunScriptOnGameStart || !String.IsNullOrWhiteSpace(automation.GameLaunchScriptPath)) return false;
        }
        // Automatic baseline images are kept as files outside the JSON stores. Any file matching
        // the game's prefix and "__auto__stage*.png" means a captured baseline exists, so the game
        // is not at defaults.
        string baselineDirectory = Path.Combine(appDirectory, "baselines");
        if (Directory.Exists(baselineDirectory))
        {
            string prefix = GetBaselineFilePrefix(processName);
            try
            {
                if (Directory.GetFiles(baselineDirectory, prefix + "__auto__stage*.png").Length > 0) return false;
            }
            catch { return false; }
        }
        return true;
    }

    private void UpdateRestoreDefaultsButtonState()
    {
        if (resetProfileButton == null) return;
        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        // Enabled only with a game selected and monitoring stopped, and then only if something can
        // be restored. That means the live UI differs, the saved profile differs, or a manual
        // preset is active.
        resetProfileButton.Enabled = item != null && !monitoring && (!IsCurrentGameAtDefaults() || !IsSavedAutomaticProfileAtDefaults(item.ProcessName) || !String.IsNullOrWhiteSpace(activeManualPresetName));
    }

    private void UpdateSelectedApplicationUi()
    {
        bool hasApplication = HasSelectedApplication();
        // While monitoring, the start button's state belongs to the monitoring code, so it is left
        // alone here.
        if (startButton != null && !monitoring) startButton.Enabled = hasApplication;
        if (detectorCombo != null) detectorCombo.Enabled = hasApplication && !monitoring;
        if (muteOnStartCheck != null) muteOnStartCheck.Enabled = hasApplication;
        if (muteSelectedGameButton != null) muteSelectedGameButton.Enabled = hasApplication;
        UpdateProfileSavingUi();
        if (automationGroup != null) automationGroup.Enabled = true;
        UpdateAutomationUi();
        UpdateStage1Ui();
        UpdateStage2Ui();
        UpdateDetectorUi();
        if (closeNotifierOnGameExitCheck != null) closeNotifierOnGameExitCheck.Enabled = hasApplication;
        if (captureHealthTestButton != null) UpdateCaptureHealthTestUi();
        // Runs after the other UI updates so it sees their final state. It also calls both
        // at-defaults checks, which read the stores again.
        UpdateRestoreDefaultsButtonState();
        if (captureHealthStatusLabel != null)
        {
            // The capture-health labels only change in two cases: when no application is selected,
            // and when leaving that prompt state. Any earlier real test result is kept as it is.
            if (!hasApplication)
            {
                SetCaptureHealthInlineState("select a game", false);
                SetCaptureHealthDetailedState("Capture health: select a game or application first", "", false);
            }
            else if (captureHealthDetailedStateKey == "Capture health: select a game or application first")
            {
                SetCaptureHealthInlineState("not tested", false);
                SetCaptureHealthDetailedState("Capture health: not tested", "", false);
            }
        }
    }

    private void UpdateProfileSavingUi()
    {
        if (autoSaveProfilesCheck == null) return;
        autoSaveProfilesCheck.Enabled = !monitoring;
        // Manual presets can be used only with a game selected, autosave off and monitoring
        // stopped. Autosave and manual presets are mutually exclusive ways of saving.
        bool manualSaving = HasSelectedApplication() && !autoSaveProfilesCheck.Checked && !monitoring;
        manualPresetCombo.Enabled = manualSaving;
        saveManualPresetButton.Enabled = manualSaving;
        loadManualPresetButton.Enabled = manualSaving;
        deleteManualPresetButton.Enabled = manualSaving;
        RefreshAutosaveStatusLocalized();
    }

    private string GetRememberedManualPresetName(string processName)
    {
        // The lookup key is the process name combined with the current executable path, so the
        // same name at two paths remembers different presets.
        processName = ProgramIdentity.SettingsKey(processName, CurrentProfileExecutablePath());
        if (globalSettings == null || globalSettings.ActiveManualPresets == null || String.IsNullOrWhiteSpace(processName)) return null;
        // This is a case-insensitive linear scan rather than a dictionary lookup, so keys that
        // differ from the computed key only in case still match. A blank stored value is reported
        // as no preset.
        foreach (KeyValuePair<string, string> pair in globalSettings.ActiveManualPresets)
        {
            if (String.Equals(pair.Key, processName, StringComparison.OrdinalIgnoreCase))
            {
                return String.IsNullOrWhiteSpace(pair.Value) ? null : pair.Value;
            }
        }
        return null;
    }

    private bool SetRememberedManualPresetName(string processName, string presetName)
    {
        processName = ProgramIdentity.SettingsKey(processName, CurrentProfileExecutablePath());
        if (String.IsNullOrWhiteSpace(processName)) return false;
        if (globalSettings == null) globalSettings = new AppearanceSettings();
        if (globalSettings.ActiveManualPresets == null) globalSettings.ActiveManualPresets = new Dictionary<string, string>();
        string existingKey = null;
        // Finds any existing key that differs only in case, so that one entry per identity remains
        // after the write below.
        foreach (string key in globalSettings.ActiveManualPresets.Keys)
        {
            if (String.Equals(key, processName, StringComparison.OrdinalIgnoreCase))
            {
                existingKey = key;
                break;
            }
        }
        if (existingKey != null) globalSettings.ActiveManualPresets.Remove(existingKey);
        // A null or blank preset name only removes the entry, which is how a remembered preset is
        // cleared.
        if (!String.IsNullOrWhiteSpace(presetName)) globalSettings.ActiveManualPresets[processName] = presetName;
        // The settings are saved straight away. The storage warning is shown only once the form is
        // visible, because the caller may run during startup.
        bool saved = appearanceStore.Save(globalSettings);
        if (!saved && Visible) ShowStorageHealthWarningIfNeeded();
        return saved;
    }

    private string CurrentProfileExecutablePath()
    {
        // Once a profile is loaded, its recorded executable path wins over whatever the process
        // combo now shows. The identity stays tied to the loaded profile until that profile
        // changes.
        if (!String.IsNullOrWhiteSpace(loadedProfileProcessName)) return ProgramIdentity.NormalizePath(loadedProfileExecutablePath);
        ProcessItem item = processCombo == null ? null : processCombo.SelectedItem as ProcessItem;
        if (item != null) return ProgramIdentity.NormalizePath(item.ExecutablePath);
        return "";
    }

    /// <summary>
    /// Collects the distinct normalized executable paths, ignoring case, of every listed process
    /// with the given name. A blank name gives an empty set.
    /// </summary>
    private HashSet<string> KnownPathsForName(IEnumerable<ProcessItem> items, string name)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (String.IsNullOrWhiteSpace(name)) return result;
        foreach (ProcessItem item in items)
        {
            if (String.Equals(item.ProcessName, name, StringComparison.OrdinalIgnoreCase))
                result.Add(ProgramIdentity.NormalizePath(item.ExecutablePath));
        }
        return result;
    }

    // Zero or multiple matching processes are ambiguous.
    private string UniqueVisibleExecutablePath(string processName)
    {
        Process[] matches = null;
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only processes that are still running and have a main window count. Background
            // instances of the same name are ignored.
            matches = Process.GetProcessesByName(processName);
            foreach (Process process in matches)
            {
                try
                {
                    if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                        paths.Add(ProgramIdentity.FromProcess(process));
                }
                catch { paths.Add(""); }
            }
        }
        catch { return ""; }
        finally
        {
            // Every Process object from GetProcessesByName is disposed, even when enumeration
            // fails partway through.
            if (matches != null)
                foreach (Process process in matches) { try { process.Dispose(); } catch { } }
        }
        if (paths.Count != 1) return "";
        foreach (string path in paths) return path;
        return "";
    }

    /// <summary>
    /// Resolves the Stage 2 application's path in order of precedence. First comes a selected list
    /// item whose text has not been edited. Next comes the typed text, if it normalizes to a path.
    /// Then the configured path, if the name still matches the configured name. Last, the single
    /// visible running process with that name.
    /// </summary>
    private string Stage2ApplicationExecutablePathFromUi()
    {
        if (stage2ApplicationCombo == null) return "";
        string name = Stage2ApplicationProcessNameFromUi();
        ProcessItem selected = stage2ApplicationCombo.SelectedItem as ProcessItem;
        // The ordinal text comparison finds out whether the user typed over the selected item. If
        // they did, the item's path no longer applies.
        if (selected != null && String.Equals(stage2ApplicationCombo.Text, selected.ToString(), StringComparison.Ordinal))
            return ProgramIdentity.NormalizePath(selected.ExecutablePath);
        string pathText = ProgramIdentity.NormalizePath(stage2ApplicationCombo.Text);
        if (!String.IsNullOrWhiteSpace(pathText)) return pathText;
        if (String.Equals(name, stage2ConfiguredProcessName, StringComparison.OrdinalIgnoreCase) && !String.IsNullOrWhiteSpace(stage2ConfiguredExecutablePath))
            return ProgramIdentity.NormalizePath(stage2ConfiguredExecutablePath);
        if (String.IsNullOrWhiteSpace(name)) return "";
        return UniqueVisibleExecutablePath(name);
    }

    private string DesiredStage2VisualExecutablePath()
    {
        // Stage 2 uses Stage 1's executable path unless a different application is both enabled
        // and named.
        if (stage2DifferentApplicationCheck == null || !stage2DifferentApplicationCheck.Checked || String.IsNullOrWhiteSpace(Stage2ApplicationProcessNameFromUi()))
            return CurrentProfileExecutablePath();
        return Stage2ApplicationExecutablePathFromUi();
    }

    /// <summary>
    /// Returns the executable path recorded when the user accepted settings migration for this
    /// process name, matched without regard to case. Null means no migration has been claimed yet.
    /// </summary>
    private string ClaimedLegacyExecutablePath(string processName)
    {
        if (globalSettings == null || globalSettings.LegacyApplicationPaths == null) return null;
        foreach (KeyValuePair<string, string> pair in globalSettings.LegacyApplicationPaths)
            if (String.Equals(pair.Key, processName, StringComparison.OrdinalIgnoreCase)) return pair.Value;
        return null;
    }

    private void EnsureLegacyApplicationIdentity(ProcessItem item)
    {
        // The flag blocks a nested migration while this one's modal dialog is open.
        if (item == null || String.IsNullOrWhiteSpace(item.ExecutablePath) || identityMigrationInProgress) return;
        // A name that already has a claimed path is never offered again, even for a different
        // executable.
        if (ClaimedLegacyExecutablePath(item.ProcessName) != null) return;
        // Declines are recorded per name-plus-path key. Refusing for one executable still allows
        // the offer for another executable with the same name.
        string identityKey = ProgramIdentity.SettingsKey(item.ProcessName, item.ExecutablePath);
        if (declinedLegacyIdentityKeys.Contains(identityKey)) return;

        AppProfile legacyProfile = profileStore.Load(item.ProcessName);
        List<string> legacyManualPresets = manualPresetStore.GetNames(item.ProcessName);
        // Absence is unknown, not proof that there are no legacy settings.
        if (!profileStore.StorageHealthy || !manualPresetStore.StorageHealthy)
        {
            ShowStorageHealthWarningIfNeeded();
            return;
        }
        // Nothing is offered unless a name-only profile or name-only presets actually exist.
        if (legacyProfile == null && legacyManualPresets.Count == 0) return;
        identityMigrationInProgress = true;
        try
        {
            string prompt = String.Format(T("Use the older saved settings for {0} with this application?"), item.ProcessName)
                + Environment.NewLine + Environment.NewLine + item.ExecutablePath
                + Environment.NewLine + Environment.NewLine + T("The original settings and images will be kept.");
            // The default button is No, so pressing Enter does not accept the migration.
            if (ShowAppDialog(prompt, "Game Queue Notifier", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                declinedLegacyIdentityKeys.Add(identityKey);
                return;
            }
            // Settings are reloaded and checked before anything is written, so the migration
            // starts from current, healthy data.
            appearanceStore.Load();
            if (!appearanceStore.StorageHealthy) { ShowStorageHealthWarningIfNeeded(); return; }
            var serializer = new JavaScriptSerializer();
            // Makes a deep copy through a JSON round trip. This is the in-memory state put back if
            // the commit fails.
            var oldGlobal = serializer.Deserialize<AppearanceSettings>(serializer.Serialize(globalSettings));
            var transactionSnapshots = new List<JsonFileStorage.FileSnapshot>();
            // All three files form one logical state; capture before mutating anything.
            foreach (string stateFileName in new[] { "profiles.json", "manual-presets.json", "settings.json" })
            {
                JsonFileStorage.FileSnapshot snapshot; string captureError;
                if (!JsonFileStorage.FileSnapshot.TryCapture(Path.Combine(appDirectory, stateFileName), out snapshot, out captureError))
                {
                    Log("Could not prepare profile save: " + captureError);
                    ShowIdentityMigrationStorageFailure();
                    return;
                }
                // A snapshot of every file is captured before any store is touched. If one capture
                // fails, the method returns while nothing has changed.
                transactionSnapshots.Add(snapshot);
            }
            // Stays false on every path except a successful final save. The early return below
            // therefore also goes through the rollback in the finally block.
            bool committed = false;
            try
            {
                // Copy the old selected app.
                if (!profileStore.CopyLegacyToPath(item.ProcessName, item.ExecutablePath) ||
                    !manualPresetStore.CopyLegacyToPath(item.ProcessName, item.ExecutablePath))
                    return;
                // Records the claim. From then on ClaimedLegacyExecutablePath stops this prompt
                // for the name, and CanMigrateLegacyBaseline can compare against it.
                if (globalSettings.LegacyApplicationPaths == null) globalSettings.LegacyApplicationPaths = new Dictionary<string, string>();
                globalSettings.LegacyApplicationPaths[item.ProcessName] = item.ExecutablePath;
                // A preset remembered under the bare name is copied to the name-plus-path key. The
                // bare-name entry stays, which matches the promise that the original settings are
                // kept.
                if (globalSettings.ActiveManualPresets != null)
                {
                    foreach (KeyValuePair<string, string> pair in oldGlobal.ActiveManualPresets)
                    {
                        if (String.Equals(pair.Key, item.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                            !String.IsNullOrWhiteSpace(pair.Value))
                            globalSettings.ActiveManualPresets[identityKey] = pair.Value;
                    }
                }
                committed = appearanceStore.Save(globalSettings);
            }
            finally
            {
                // On failure, the in-memory settings and all captured files are restored. The
                // stores then revalidate and reload, so their health flags describe the restored
                // files.
                if (!committed)
                {
                    globalSettings = oldGlobal;
                    foreach (JsonFileStorage.FileSnapshot snapshot in transactionSnapshots)
                    {
                        string restoreError;
                        if (!snapshot.TryRestore(out restoreError)) Log("Could not fully roll back profile save: " + restoreError);
                    }
                    profileStore.ValidateStorage();
                    manualPresetStore.ValidateStorage();
                    appearanceStore.Load();
                    ShowIdentityMigrationStorageFailure();
                }
            }
        }
        finally
        {
            identityMigrationInProgress = false;
        }
    }

    private void EnsurePathAwareAutomationHelperInitialized()
    {
        // A version of 1 or higher means this step is already done. Missing global settings also
        // skip it.
        if (globalSettings == null || globalSettings.AutomationIdentityVersion >= 1) return;
        // Do not stamp "already current" while the shared files are unreadable or
        // unwritable; otherwise damaged configuration can never be migrated later.
        if (!profileStore.StorageHealthy || !automationProfileStore.StorageHealthy || !appearanceStore.StorageHealthy)
        {
            ShowStorageHealthWarningIfNeeded();
            return;
        }
        // A running watcher must be restarted after the migration.
        bool heartbeatExists = File.Exists(Path.Combine(appDirectory, "watcher.heartbeat"));
        if (heartbeatExists)
        {
            lock (watcherSyncGate) watcherRestartRequiredAfterMigration = true;
        }
    }

    // Automation identity is deliberately separate from Configure/profile identity.
    // Cancel means "not this exact executable," not "delete old game-start settings."
    private void EnsureLegacyAutomationIdentity(ProcessItem item)
    {
        // Blank paths are checked after normalization, because only an exact identity can receive
        // the copied automation settings.
        if (item == null || String.IsNullOrWhiteSpace(ProgramIdentity.NormalizePath(item.ExecutablePath)) || identityMigrationInProgress) return;
        string automationKey = ProgramIdentity.SettingsKey(item.ProcessName, item.ExecutablePath);
        // The "automation|" prefix keeps declines separate from the profile-migration declines in
        // the same set. Declining one prompt does not hide the other.
        string promptKey = "automation|" + automationKey;
        if (declinedLegacyIdentityKeys.Contains(promptKey)) return;
        // A name whose path can be inspected already has an exact automation profile or
        // an explicit "no legacy fallback" marker.  Prompting for its raw-name rows would
        // expose profiles owned by a different executable with the same Process.Name.
        if (globalSettings != null && globalSettings.LegacyAutomationPaths != null)
        {
            foreach (KeyValuePair<string, string> pair in globalSettings.LegacyAutomationPaths)
                if (String.Equals(pair.Key, item.ProcessName, StringComparison.OrdinalIgnoreCase)) return;
        }
        // If an exact-path automation record already exists, nothing is migrated. Each load is
        // followed by a health check, so unreadable storage stops the process instead of counting
        // as "no record".
        AppProfile exactAutomation = automationProfileStore.Load(item.ProcessName, item.ExecutablePath);
        if (!automationProfileStore.StorageHealthy) { ShowStorageHealthWarningIfNeeded(); return; }
        if (exactAutomation != null) return;

        AppProfile legacy = automationProfileStore.Load(item.ProcessName);
        if (!automationProfileStore.StorageHealthy) { ShowStorageHealthWarningIfNeeded(); return; }
        if (legacy == null) return;
        // A name-only record is offered only if it would do something at game start, that is,
        // auto-launch the notifier or run a script.
        if (!legacy.AutoLaunchNotifierOnGameStart && !legacy.RunScriptOnGameStart) return;
        identityMigrationInProgress = true;
        try
        {
            string prompt = T("Game-start automation") + Environment.NewLine + Environment.NewLine +
                String.Format(T("Use the older saved settings for {0} with this application?"), item.ProcessName)
                + Environment.NewLine + Environment.NewLine + item.ExecutablePath
                + Environment.NewLine + Environment.NewLine + T("The original settings and images will be kept.");
            if (ShowAppDialog(prompt, "Game Queue Notifier", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                declinedLegacyIdentityKeys.Add(promptKey); return;
            }
            appearanceStore.Load();
            if (!appearanceStore.StorageHealthy) { ShowStorageHealthWarningIfNeeded(); return; }
            var serializer = new JavaScriptSerializer();
            // A deep copy of the settings, used for the in-memory rollback. Only the automation
            // store and the settings file are snapshotted, because this path changes no other
            // files.
            AppearanceSettings oldGlobal = serializer.Deserialize<AppearanceSettings>(serializer.Serialize(globalSettings));
            var transactionSnapshots = new List<JsonFileStorage.FileSnapshot>();
            foreach (string stateFileName in new[] { "automation-profiles.json", "settings.json" })
            {
                JsonFileStorage.FileSnapshot snapshot; string captureError;
                if (!JsonFileStorage.FileSnapshot.TryCapture(Path.Combine(appDirectory, stateFileName), out snapshot, out captureError))
                {
                    Log("Could not prepare profile save: " + captureError);
                    ShowIdentityMigrationStorageFailure();
                    return;
                }
                transactionSnapshots.Add(snapshot);
            }
            bool committed = false;
            try
            {
                // An early return here leaves committed false, so the finally block still rolls
                // back any partial copy.
                if (!automationProfileStore.CopyLegacyToPath(item.ProcessName, item.ExecutablePath)) return;
                if (globalSettings.LegacyAutomationPaths == null) globalSettings.LegacyAutomationPaths = new Dictionary<string, string>();
                // The claimed path is stored normalized. That is the form
                // EnsureLegacyAutomationIdentity checks by name on later calls.
                globalSettings.LegacyAutomationPaths[item.ProcessName] = ProgramIdentity.NormalizePath(item.ExecutablePath);
                committed = appearanceStore.Save(globalSettings);
            }
            finally
            {
                if (!committed)
                {
                    globalSettings = oldGlobal;
                    foreach (JsonFileStorage.FileSnapshot snapshot in transactionSnapshots)
                    {
                        string restoreError;
                        if (!snapshot.TryRestore(out restoreError)) Log("Could not fully roll back profile save: " + restoreError);
                    }
                    automationProfileStore.ValidateStorage();
                    appearanceStore.Load();
                    ShowIdentityMigrationStorageFailure();
                }
            }
            // The watcher state update is scheduled only after a successful commit, never after a
            // rollback.
            if (committed) ScheduleManagedWatcherStateUpdate(false);
        }
        finally
        {
            identityMigrationInProgress = false;
        }
    }

    /// <summary>
    /// Both migration methods show this message when a snapshot or a commit fails.
    /// </summary>
    private void ShowIdentityMigrationStorageFailure()
    {
        ShowAppDialog(T("Game Queue Notifier cannot safely read or save configuration data in its current folder. Existing damaged configuration files will not be overwritten. Move the application to a writable folder or restore the affected file from its .bak backup, then restart the app."), T("Configuration storage warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // Do not make the new selected-path profile reuse a baseline whose legacy
    // profile was owned by some other executable carrying the same Process.Name.
    private bool CanMigrateLegacyBaseline(string processName)
    {
        // The current profile path must be the same program as the path claimed during migration.
        // If nothing has been claimed, that path is null and the baseline is refused.
        if (!ProgramIdentity.Same(processName, CurrentProfileExecutablePath(), processName, ClaimedLegacyExecutablePath(processName))) return false;
        var knownProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool nameOnlyRecordExists = false;
        // Process names are gathered from every saved profile and preset. It also notes whether
        // any of them matches this name under MatchesStored with an empty path, meaning a
        // name-only record exists.
        foreach (AppProfile profile in profileStore.LoadAll().Profiles)
        {
            if (profile == null) continue;
            knownProcessNames.Add(profile.ProcessName);
            if (ProgramIdentity.MatchesStored(profile.ProcessName, profile.ExecutablePath, processName, ""))
                nameOnlyRecordExists = true;
        }
        foreach (NamedAppPreset preset in manualPresetStore.LoadAll().Presets)
        {
            if (preset == null || preset.Profile == null) continue;
            knownProcessNames.Add(preset.ProcessName);
            if (ProgramIdentity.MatchesStored(preset.ProcessName, preset.ExecutablePath, processName, ""))
                nameOnlyRecordExists = true;
        }
        // Health is checked after both LoadAll calls. Unreadable stores, or no name-only record,
        // both refuse the baseline.
        if (!profileStore.StorageHealthy || !manualPresetStore.StorageHealthy || !nameOnlyRecordExists) return false;
        if (processCombo != null)
            foreach (object item in processCombo.Items)
            {
                ProcessItem process = item as ProcessItem;
                if (process != null) knownProcessNames.Add(process.ProcessName);
            }
        // Names from storage and from the live process list are compared after SafeName. If a
        // different name gives the same SafeName text as this one, the two would share baseline
        // files, so migration is refused.
        foreach (string stored in knownProcessNames)
        {
            if (!String.Equals(stored, processName, StringComparison.OrdinalIgnoreCase) &&
                String.Equals(SafeName(stored), SafeName(processName), StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private bool CanMigrateLegacyStage2Baseline()
    {
        string stage2Name = DesiredStage2VisualProcessName();
        string stage2Path = DesiredStage2VisualExecutablePath();
        // If Stage 2 watches the same process name as Stage 1 and resolves to the loaded profile's
        // identity, it can reuse the legacy baseline under the same rules as Stage 1.
        if (String.Equals(stage2Name, CurrentStage1ProcessNameForConfiguration(), StringComparison.OrdinalIgnoreCase) &&
            ProgramIdentity.Same(stage2Name, stage2Path, loadedProfileProcessName, CurrentProfileExecutablePath()))
            return true;
        // For another application, the desired path must match the single visible running
        // instance. Zero or several instances give "", which only matches an identical desired
        // path.
        return ProgramIdentity.Same(stage2Name, stage2Path, stage2Name, UniqueVisibleExecutablePath(stage2Name));
    }

    private AppProfile FindRememberedPreset(string key, string presetName)
    {
        foreach (NamedAppPreset preset in manualPresetStore.LoadAll().Presets)
        {
            // Presets saved without a path are keyed by bare name. Presets with a path use the
            // name-plus-path key, so the caller's key decides which kind can match.
            string storedKey = String.IsNullOrWhiteSpace(preset.ExecutablePath) ? preset.ProcessName : ProgramIdentity.SettingsKey(preset.ProcessName, preset.ExecutablePath);
            // The preset name is also compared without regard to case. The first matching preset
            // in storage order is returned, and null means none matched.
            if (String.Equals(storedKey, key, StringComparison.OrdinalIgnoreCase) && String.Equals(preset.PresetName, presetName, StringComparison.OrdinalIgnoreCase))
                return preset.Profile;
        }
        return null;
    }

    private bool ClearRememberedManualPresetsForIdentity(string processName, string executablePath)
    {
        // With no dictionary there is nothing to clear, so it reports success without saving.
        if (globalSettings == null || globalSettings.ActiveManualPresets == null) return true;
        string key = String.IsNullOrWhiteSpace(executablePath) ? processName : ProgramIdentity.SettingsKey(processName, executablePath);
        if (String.IsNullOrWhiteSpace(key)) return false;
        // The keys are copied to a list first, because removing entries while enumerating the
        // dictionary itself would throw.
        var keys = new List<string>(globalSettings.ActiveManualPresets.Keys);
        foreach (string storedKey in keys)
        {
            if (String.Equals(storedKey, key, StringComparison.OrdinalIgnoreCase)) globalSettings.ActiveManualPresets.Remove(storedKey);
        }
        // The settings are saved even when no key matched, so the return value shows whether
        // storage is writable.
        bool saved = appearanceStore.Save(globalSettings);
        if (!saved) ShowStorageHealthWarningIfNeeded();
        return saved;
    }

    private void ClearActiveManualPresetForCurrentApplication()
    {
        if (String.IsNullOrWhiteSpace(activeManualPresetName)) return;
        ProcessItem item = processCombo == null ? null : processCombo.SelectedItem as ProcessItem;
        // Without a selected process, only the in-memory name and the combo text are cleared. No
        // identity exists to clear a remembered entry under.
        if (item == null)
        {
            activeManualPresetName = null;
            if (manualPresetCombo != null) manualPresetCombo.Text = "";
            return;
        }
        activeManualPresetName = null;
        if (manualPresetCombo != null) manualPresetCombo.Text = "";
        // Passing null removes the remembered entry. This method ignores the save result;
        // SetRememberedManualPresetName shows the warning itself when the form is visible.
        SetRememberedManualPresetName(item.ProcessName, null);
    }

    private void RefreshManualPresetList()
    {
        if (manualPresetCombo == null) return;
        // The typed text is saved first, because clearing the items can reset the combo's text.
        string typed = manualPresetCombo.Text;
        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        manualPresetCombo.BeginUpdate();
        manualPresetCombo.Items.Clear();
        // Executable content is the manual-preset identity. Never enumerate by name alone.
        if (selected != null && !String.IsNullOrWhiteSpace(ProgramIdentity.NormalizePath(selected.ExecutablePath)))
        {
            foreach (string item in manualPresetStore.GetNames(selected.ProcessName, selected.ExecutablePath))
                manualPresetCombo.Items.Add(item);
        }
        manualPresetCombo.EndUpdate();
        // An active preset's name takes priority over whatever was typed.
        if (!String.IsNullOrWhiteSpace(activeManualPresetName)) manualPresetCombo.Text = activeManualPresetName;
        else manualPresetCombo.Text = typed;
    }

    private void MaybeShowFirstRunOnboarding()
    {
        // Skipped when the app was started by game automation or the quick start was already
        // marked as seen.
        if (startedFromGameAutomation || globalSettings == null || globalSettings.QuickStartSeen) return;
        // BeginInvoke posts the onboarding to run after the current message, so the caller
        // finishes before the overlay is built.
        this.BeginInvoke((MethodInvoker)delegate { ShowQuickStartOnboarding(false); });
    }

    private void CloseQuickStartOverlay(CheckBox dontShowAgain)
    {
        if (globalSettings == null) globalSettings = new AppearanceSettings();
        // Without a checkbox the seen flag is left as it is. With one, an unchecked box sets it
        // back to false, so the quick start shows again on the next run.
        if (dontShowAgain != null) globalSettings.QuickStartSeen = dontShowAgain.Checked;
        // A failed save only warns. The overlay still closes.
        if (!appearanceStore.Save(globalSettings)) ShowStorageHealthWarningIfNeeded();
        if (quickStartOverlay != null)
        {
            Panel overlay = quickStartOverlay;
            // The field is cleared before Remove and Dispose, so a second close call finds nothing
            // and cannot dispose the panel twice.
            quickStartOverlay = null;
            this.Controls.Remove(overlay);
            overlay.Dispose();
        }
        Activate();
    }
}
