/*
 * Keeps the saved game-start automations and the background helper that acts on them in step.
 * Automation profiles live in their own store. That store is seeded once from legacy profiles and
 * remembered presets, and it is then updated from the automation checkboxes, each change
 * scheduling a helper sync. Helper syncs report back through a generation number and a rerun flag
 * under watcherSyncGate, which decide whether a result is applied and whether the sync timer fires
 * again; on shutdown a final sync runs on a foreground thread. Commands from local processes are
 * classified by process id, queued, and drained on the UI thread in batches, with helper commands
 * first replaced by what the saved settings allow. A manager dialog, a launch-script picker and a
 * capture-health test round out the automation controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using System.Web.Script.Serialization;

public partial class MainForm : Form
{
    /// <summary>
    /// Applies a finished sync worker's result on the UI thread. watcherSyncWorkerRunning is
    /// cleared on every path: early exit, normal completion, and the catch when BeginInvoke fails,
    /// so the flag never stays set after this worker.
    /// </summary>
    private void CompleteWatcherSyncWorker(int generation, bool showError, bool needed, bool success, bool running, bool stale, bool identityUpgradeReady)
    {
        try
        {
            lock (watcherSyncGate)
            {
                // Without a live window handle BeginInvoke cannot deliver the result, so both
                // flags are dropped here and the result is discarded.
                if (mainFormClosing || IsDisposed || !IsHandleCreated) { watcherSyncWorkerRunning = false; watcherSyncRerunRequested = false; return; }
            }
            BeginInvoke((MethodInvoker)(() =>
            {
                bool rerun;
                // Marks the worker done and decides on a rerun: either one was requested while it
                // ran, or the generation moved on. Example: a worker started at generation 4, a
                // toggle raises watcherSyncGeneration to 5, so rerun is true and the block below
                // is skipped.
                lock (watcherSyncGate) { watcherSyncWorkerRunning = false; if (mainFormClosing) { watcherSyncRerunRequested=false; return; } rerun = watcherSyncRerunRequested || generation != watcherSyncGeneration; watcherSyncRerunRequested=false; }
                // Only a current result is applied: not flagged stale and still on the latest
                // generation, so an outdated worker cannot overwrite the settings of a newer
                // request.
                if (!stale && generation == watcherSyncGeneration)
                {
                    if (needed)
                    {
                        if (success) Log("Game-start helper: active and registered for Windows sign-in.");
                        else
                        {
                            Log("Game-start helper: FAILED to start or verify after retry. See watcher.log.");
                            if (showError)
                            {
                                // The advice depends on WatcherManager.SafetyIssue: "helper" and
                                // "folder" each get a specific instruction, and any other value
                                // gets the generic wait-and-retry text.
                                ShowAppDialog(T("The game-start helper could not be started or verified after two attempts.") + Environment.NewLine + Environment.NewLine + T(WatcherManager.SafetyIssue(appDirectory) == "helper" ? "Restore the helper file from the matching release package." : WatcherManager.SafetyIssue(appDirectory) == "folder" ? "Use a private local folder for GQN and your script. Other Windows accounts must not be able to change its files." : "Your setting was saved. Wait a moment and toggle it once more. If it still fails, restart Game Queue Notifier and check watcher.log in the application folder."), T("Game-start automation"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                    }
                    else if (!success) Log("Game-start helper: could not be fully stopped. See watcher.log.");
                    // GameLaunchWatcherEnabled records whether the helper was seen running,
                    // StartWatcherWithWindows whether any profile needs it; the identity version
                    // is raised only after a successful sync that was marked ready for it.
                    if (globalSettings != null)
                    {
                        globalSettings.GameLaunchWatcherEnabled = running;
                        globalSettings.StartWatcherWithWindows = needed;
                        if (success && identityUpgradeReady) globalSettings.AutomationIdentityVersion = 1;
                        appearanceStore.Save(globalSettings);
                    }
                }
                UpdateHelperStatusUi();
                // Stop then Start resets the timer's interval, so the rerun happens one full
                // interval later and several requests in that span collapse into a single sync.
                if (rerun && watcherSyncTimer != null)
                {
                    watcherSyncTimer.Stop();
                    watcherSyncTimer.Start();
                }
            }));
        }
        catch { lock(watcherSyncGate) { watcherSyncWorkerRunning=false; watcherSyncRerunRequested=false; } }
    }
    /// <summary>
    /// Runs a last sync on a foreground thread, because IsBackground is false, so the process stays
    /// alive until it finishes; watcherSyncOperationGate keeps it from overlapping another sync
    /// operation.
    /// </summary>
    private void BeginFinalWatcherSyncForShutdown()
    {
        new Thread(() =>
        {
            try
            {
                lock (watcherSyncOperationGate)
                {
                    bool needed = AnySavedProfileNeedsWatcher();
                    // Reading the migration flag clears it. When it was set, the helper is stopped
                    // first so it can be started again cleanly; when no restart is needed, success
                    // starts as true without any call.
                    bool restartRequired = ConsumeWatcherRestartRequiredAfterMigration();
                    bool success = !restartRequired || WatcherManager.Disable(appDirectory);
                    // A failed stop puts the flag back so a later sync tries the restart again.
                    if (restartRequired && !success)
                    {
                        lock (watcherSyncGate) { watcherRestartRequiredAfterMigration = true; }
                    }
                    // Starts the helper when some profile needs it; otherwise stops it only if it
                    // left its own state behind. With nothing needed and no state, nothing is
                    // touched.
                    if (success && needed) success = WatcherManager.EnsureEnabled(appDirectory);
                    else if (success && WatcherManager.HasOwnState(appDirectory)) success = WatcherManager.Disable(appDirectory);
                    // Also restores the flag if the enable or disable step failed after a restart
                    // was due.
                    if (restartRequired && !success)
                    {
                        lock (watcherSyncGate) { watcherRestartRequiredAfterMigration = true; }
                    }
                    if (globalSettings != null)
                    {
                        // The running state is read back from the helper rather than inferred from
                        // success.
                        globalSettings.GameLaunchWatcherEnabled = WatcherManager.IsRunningRecently(appDirectory);
                        globalSettings.StartWatcherWithWindows = needed;
                        if (success) globalSettings.AutomationIdentityVersion = 1;
                        appearanceStore.Save(globalSettings);
                    }
                }
            }
            catch { }
        }) { IsBackground = false, Name = "Game Queue Notifier final helper sync" }.Start();
    }
    /// <summary>
    /// Shared handler for the automation checkboxes.
    /// </summary>
    private void OnAutomationSettingsChanged(object sender, EventArgs e)
    {
        // Turning close-on-exit off clears the recorded missing timestamp.
        if (closeNotifierOnGameExitCheck != null && !closeNotifierOnGameExitCheck.Checked) lifecycleMissingTimestamp = 0;
        // The checkbox changes below raise this same handler; suppressAutomationSave makes those
        // nested calls return here instead of saving half-updated state.
        if (suppressAutomationSave) return;
        ClearActiveManualPresetForCurrentApplication();
        suppressAutomationSave = true;
        try
        {
            // Keeps the rule that monitoring needs auto-launch. Unchecking auto-launch clears
            // monitoring, and checking monitoring while auto-launch is off turns auto-launch on.
            if (sender == autoLaunchNotifierCheck && !autoLaunchNotifierCheck.Checked)
            {
                autoMonitorGameCheck.Checked = false;
            }
            else if (autoMonitorGameCheck.Checked && !autoLaunchNotifierCheck.Checked)
            {
                autoLaunchNotifierCheck.Checked = true;
            }
        }
        finally
        {
            suppressAutomationSave = false;
        }

        UpdateAutomationUi();
        UpdateRestoreDefaultsButtonState();

        // Saving and the helper update happen only while profile auto-save is on.
        if (autoSaveProfilesCheck.Checked)
        {
            AutoSaveCurrentProfile(sender, e);
            ScheduleManagedWatcherStateUpdate(true);
        }
    }
    /// <summary>
    /// Builds an automation profile from the live controls when source is null, or from a saved
    /// profile otherwise. Two fields are derived. Monitoring stays on only with auto-launch.
    /// Run-script stays on only if the script path exists. Example: a source with
    /// RunScriptOnGameStart true whose script was deleted yields false, though the path itself is
    /// kept.
    /// </summary>
    private AppProfile BuildAutomationProfile(string processName, string displayName, AppProfile source)
    {
        AppProfile profile = new AppProfile();
        profile.ProcessName = processName;
        profile.ExecutablePath = ProgramIdentity.NormalizePath(source == null ? CurrentProfileExecutablePath() : source.ExecutablePath);
        // A null display name falls back to the process name.
        profile.DisplayName = displayName ?? processName;

        if (source == null)
        {
            string scriptPath = NormalizeLaunchScriptPath(launchScriptText.Text);
            profile.AutoLaunchNotifierOnGameStart = autoLaunchNotifierCheck.Checked;
            profile.StartMinimizedOnGameStart = startMinimizedOnGameStartCheck.Checked;
            profile.MuteGameOnLaunch = muteGameOnLaunchCheck.Checked;
            profile.AutoMonitorOnGameStart = autoLaunchNotifierCheck.Checked && autoMonitorGameCheck.Checked;
            profile.CloseNotifierWhenGameExits = closeNotifierOnGameExitCheck.Checked;
            profile.RunScriptOnGameStart = runLaunchScriptCheck.Checked && LaunchScriptPathExists(scriptPath);
            profile.GameLaunchScriptPath = scriptPath;
        }
        else
        {
            string scriptPath = NormalizeLaunchScriptPath(source.GameLaunchScriptPath);
            profile.AutoLaunchNotifierOnGameStart = source.AutoLaunchNotifierOnGameStart;
            profile.StartMinimizedOnGameStart = source.StartMinimizedOnGameStart;
            profile.MuteGameOnLaunch = source.MuteGameOnLaunch;
            profile.AutoMonitorOnGameStart = source.AutoLaunchNotifierOnGameStart && source.AutoMonitorOnGameStart;
            profile.CloseNotifierWhenGameExits = ResolveCloseNotifierWhenGameExits(source);
            profile.RunScriptOnGameStart = source.RunScriptOnGameStart && LaunchScriptPathExists(scriptPath);
            profile.GameLaunchScriptPath = scriptPath;
        }

        return profile;
    }
    /// <summary>
    /// With no process name in source, the selected Detection item is used, with its window title
    /// as display name; with no selection nothing is saved and false is returned.
    /// </summary>
    private bool SaveOperationalAutomationSettings(AppProfile source)
    {
        string processName = source == null ? null : source.ProcessName;
        string displayName = source == null ? null : source.DisplayName;
        if (string.IsNullOrWhiteSpace(processName))
        {
            ProcessItem selected = processCombo.SelectedItem as ProcessItem;
            if (selected == null) return false;
            processName = selected.ProcessName;
            displayName = selected.WindowTitle;
        }

        AppProfile profile = BuildAutomationProfile(processName, displayName, source);
        // A profile without a readable executable path is refused, since identity matching relies
        // on it.
        if (string.IsNullOrWhiteSpace(ProgramIdentity.NormalizePath(profile.ExecutablePath)))
        {
            ShowAppDialog(T("Windows could not read this application's EXE path. Its settings and baselines cannot be saved."), "Game Queue Notifier", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return false;
        }

        bool saved = automationProfileStore.Save(profile);
        if (!saved) ShowStorageHealthWarningIfNeeded();
        return saved;
    }
    /// <summary>
    /// One-time migration into the automation store. It runs only while neither
    /// automation-profiles.json nor its .bak backup exists.
    /// </summary>
    private void EnsureAutomationProfileStoreInitialized()
    {
        string path = Path.Combine(appDirectory, "automation-profiles.json");
        if (File.Exists(path) || File.Exists(path + ".bak")) return;

        ProfileContainer legacy = profileStore.LoadAll();
        // If legacy storage is unhealthy, the migration stops before creating the file, so it is
        // attempted again next time.
        if (!profileStore.StorageHealthy) { ShowStorageHealthWarningIfNeeded(); return; }
        List<AppProfile> profiles = new List<AppProfile>();
        foreach (AppProfile saved in legacy.Profiles)
        {
            if (saved == null || string.IsNullOrWhiteSpace(saved.ProcessName)) continue;
            // Walking backwards lets RemoveAt drop every earlier entry with the same identity
            // without skipping any; the later profile wins. Example: two legacy entries for one
            // program leave only the second.
            for (int i = profiles.Count - 1; i >= 0; i--)
            {
                if (ProgramIdentity.MatchesStored(profiles[i].ProcessName, profiles[i].ExecutablePath, saved.ProcessName, saved.ExecutablePath)) profiles.RemoveAt(i);
            }
            profiles.Add(BuildAutomationProfile(saved.ProcessName, saved.DisplayName, saved));
        }

        // Active manual presets are applied after the legacy profiles, so a preset replaces a
        // legacy profile of the same identity.
        if (globalSettings != null && globalSettings.ActiveManualPresets != null)
        {
            foreach (KeyValuePair<string,string> activePreset in globalSettings.ActiveManualPresets)
            {
                AppProfile preset = FindRememberedPreset(activePreset.Key, activePreset.Value);
                if (preset == null) continue;
                for (int i = profiles.Count - 1; i >= 0; i--)
                {
                    if (ProgramIdentity.MatchesStored(profiles[i].ProcessName, profiles[i].ExecutablePath, preset.ProcessName, preset.ExecutablePath)) profiles.RemoveAt(i);
                }
                profiles.Add(BuildAutomationProfile(preset.ProcessName, preset.DisplayName, preset));
            }
        }

        if (!automationProfileStore.ReplaceAll(profiles)) { ShowStorageHealthWarningIfNeeded(); return; }
        // A helper that was running or registered before migration is flagged for a restart, which
        // the shutdown sync consumes.
        if (WatcherManager.IsRunningRecently(appDirectory) || WatcherManager.IsStartupEntryInstalled(appDirectory))
        {
            lock (watcherSyncGate) { watcherRestartRequiredAfterMigration = true; }
        }
    }
    /// <summary>
    /// Returns profiles that auto-launch or run a script, or an empty list when storage is
    /// unhealthy. They are sorted by process name, culture-aware and case-insensitive, and ties are
    /// ordered by executable path; null names and paths compare as empty.
    /// </summary>
    private List<AppProfile> GetSavedHelperAutomationProfiles()
    {
        List<AppProfile> selected = new List<AppProfile>();
        ProfileContainer container = automationProfileStore.LoadAll();
        if (!automationProfileStore.StorageHealthy) { ShowStorageHealthWarningIfNeeded(); return selected; }
        foreach (AppProfile profile in container.Profiles)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.ProcessName)) continue;
            if (!profile.AutoLaunchNotifierOnGameStart && !profile.RunScriptOnGameStart) continue;
            selected.Add(profile);
        }

        selected.Sort(delegate(AppProfile a, AppProfile b) {
            int c = StringComparer.CurrentCultureIgnoreCase.Compare(a == null ? "" : a.ProcessName ?? "", b == null ? "" : b.ProcessName ?? "");
            if (c == 0) return StringComparer.OrdinalIgnoreCase.Compare(a == null ? "" : a.ExecutablePath ?? "", b == null ? "" : b.ExecutablePath ?? "");
            return c;
        });
        return selected;
    }
    /// <summary>
    /// identity is the key the manager dialog stores: SettingsKey of name and path, or the bare
    /// process name when no path is saved. The loop below rebuilds the same key to find the
    /// profile.
    /// </summary>
    private bool DisableSavedHelperAutomation(string identity)
    {
        if (string.IsNullOrWhiteSpace(identity)) return false;
        ProfileContainer automationContainer = automationProfileStore.LoadAll();
        ProfileContainer presetContainer = profileStore.LoadAll();
        appearanceStore.Load();
        // All three stores must load healthy before anything is written.
        if (!automationProfileStore.StorageHealthy || !profileStore.StorageHealthy || !appearanceStore.StorageHealthy) { ShowStorageHealthWarningIfNeeded(); return false; }
        AppProfile target = null;
        foreach (AppProfile profile in automationContainer.Profiles)
        {
            if (profile == null) continue;
            string key = string.IsNullOrWhiteSpace(profile.ExecutablePath) ? profile.ProcessName : ProgramIdentity.SettingsKey(profile.ProcessName, profile.ExecutablePath);
            if (string.Equals(key, identity, StringComparison.OrdinalIgnoreCase)) { target = profile; break; }
        }
        if (target == null) return false;

        string processName = target.ProcessName;
        string executablePath = target.ExecutablePath;
        JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
        // A JSON round trip makes an independent copy of globalSettings to restore if the change
        // cannot be committed.
        AppearanceSettings settingsBackup = javaScriptSerializer.Deserialize<AppearanceSettings>(javaScriptSerializer.Serialize(globalSettings));
        List<JsonFileStorage.FileSnapshot> snapshots = new List<JsonFileStorage.FileSnapshot>();
        // All three files are snapshotted first; a failed capture aborts before any write.
        string[] storageFiles = new string[] { "automation-profiles.json", "profiles.json", "settings.json" };
        foreach (string storageFile in storageFiles)
        {
            JsonFileStorage.FileSnapshot snapshot;
            string error;
            if (!JsonFileStorage.FileSnapshot.TryCapture(Path.Combine(appDirectory, storageFile), out snapshot, out error)) { Log("Could not prepare profile save: " + error); ShowIdentityMigrationStorageFailure(); return false; }
            snapshots.Add(snapshot);
        }
        // committed becomes true only when clearing remembered presets succeeds. Any return inside
        // the try leaves it false, so the finally block rolls back settings and all three files.
        bool committed = false;
        try
        {
            target.AutoLaunchNotifierOnGameStart = false;
            target.MuteGameOnLaunch = false;
            target.AutoMonitorOnGameStart = false;
            target.RunScriptOnGameStart = false;
            target.GameLaunchScriptPath = "";
            if (!automationProfileStore.Save(target)) return false;

            // The same launch actions are cleared in every manual preset that matches the
            // identity.
            foreach (AppProfile profile in presetContainer.Profiles)
        {
            if (profile == null || !ProgramIdentity.MatchesStored(profile.ProcessName, profile.ExecutablePath, processName, executablePath)) continue;
            profile.AutoLaunchNotifierOnGameStart = false;
            profile.MuteGameOnLaunch = false;
            profile.AutoMonitorOnGameStart = false;
            profile.RunScriptOnGameStart = false;
            profile.GameLaunchScriptPath = "";
            if (!profileStore.Save(profile)) return false;
        }

        committed = ClearRememberedManualPresetsForIdentity(processName, executablePath);
        if (!committed) return false;
        }
        finally
        {
            // Rollback restores the settings copy and each file, logging any file that cannot be
            // restored, then revalidates the stores and reloads settings so memory matches disk.
            if (!committed)
            {
                globalSettings = settingsBackup;
                string rollbackError;
                foreach (JsonFileStorage.FileSnapshot snapshot in snapshots) { if (!snapshot.TryRestore(out rollbackError)) Log("Could not fully roll back profile save: " + rollbackError); }
                automationProfileStore.ValidateStorage(); profileStore.ValidateStorage(); appearanceStore.Load(); ShowIdentityMigrationStorageFailure();
            }
        }

        ProcessItem selectedItem = processCombo == null ? null : processCombo.SelectedItem as ProcessItem;
        // The visible controls are reset only when the currently selected program is this
        // identity.
        if (selectedItem != null && ProgramIdentity.Same(selectedItem.ProcessName, selectedItem.ExecutablePath, processName, executablePath))
        {
            // Saving is suppressed while the boxes are cleared so the handler does not save again,
            // and the previous flag value is restored afterward.
            bool oldSuppress = suppressAutomationSave;
            suppressAutomationSave = true;
            try
            {
                autoLaunchNotifierCheck.Checked = false;
                muteGameOnLaunchCheck.Checked = false;
                autoMonitorGameCheck.Checked = false;
                runLaunchScriptCheck.Checked = false;
                launchScriptText.Text = "";
            }
            finally
            {
                suppressAutomationSave = oldSuppress;
            }
            activeManualPresetName = null;
            if (manualPresetCombo != null) manualPresetCombo.Text = "";
            UpdateAutomationUi();
            UpdateRestoreDefaultsButtonState();
        }

        ScheduleManagedWatcherStateUpdate(false);
        Log("Disabled saved game-start background automation for " + processName + ".");
        return true;
    }
    /// <summary>
    /// Modal manager dialog. Each list item holds the identity key as its value and a readable
    /// label for display.
    /// </summary>
    private void ShowSavedAutomationManager()
    {
        using (var dialog = new Form())
        {
            dialog.Text = T("Saved game-start automations");
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MinimizeBox = false;
            dialog.MaximizeBox = false;
            dialog.ShowInTaskbar = false;
            dialog.ClientSize = new Size(650, 390);
            dialog.Font = this.Font;
            dialog.BackColor = darkTheme ? Color.FromArgb(27, 30, 36) : Color.White;
            dialog.ForeColor = darkTheme ? Color.WhiteSmoke : Color.FromArgb(25, 25, 25);

            Label intro = new Label();
            intro.Text = T("Saved game-start automations can be disabled here.");
            intro.Location = new Point(18, 18);
            intro.Size = new Size(614, 54);
            intro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            dialog.Controls.Add(intro);

            ListBox list = new ListBox();
            list.Location = new Point(18, 82);
            list.Size = new Size(614, 225);
            list.HorizontalScrollbar = true;
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dialog.Controls.Add(list);

            // This label sits inside the list's area and is shown in place of the list when it has
            // no items.
            Label empty = new Label();
            empty.Text = T("No saved game-start automations require the background helper.");
            empty.Location = new Point(18, 158);
            empty.Size = new Size(614, 48);
            empty.TextAlign = ContentAlignment.MiddleCenter;
            empty.Tag = "muted";
            dialog.Controls.Add(empty);

            Button disable = new Button();
            disable.Text = T("Disable selected");
            disable.Location = new Point(18, 330);
            disable.Size = new Size(170, 32);
            disable.Tag = "accentButton";
            dialog.Controls.Add(disable);

            Button ok = new Button();
            ok.Text = T("OK");
            ok.Location = new Point(532, 330);
            ok.Size = new Size(100, 32);
            ok.DialogResult = DialogResult.OK;
            dialog.AcceptButton = ok;
            dialog.CancelButton = ok;
            dialog.Controls.Add(ok);

            // Rebuilds the list from the store. A label reads "DisplayName [ProcessName]" when the
            // names differ, for example "Queue Game [qgame]". Profiles without an executable path
            // are keyed by process name and marked as older launch actions.
            Action refresh = delegate()
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (AppProfile profile in GetSavedHelperAutomationProfiles())
                {
                    string display = profile.ProcessName;
                    if (!string.IsNullOrWhiteSpace(profile.DisplayName) && !string.Equals(profile.DisplayName, profile.ProcessName, StringComparison.OrdinalIgnoreCase)) display = profile.DisplayName + " [" + profile.ProcessName + "]";
                    string value;
                    if (string.IsNullOrWhiteSpace(profile.ExecutablePath))
                    {
                        value = profile.ProcessName;
                        display += " — " + T("Select the application in Detection to use these older launch actions.");
                    }
                    else
                    {
                        value = ProgramIdentity.SettingsKey(profile.ProcessName, profile.ExecutablePath);
                        display += " — " + profile.ExecutablePath;
                    }
                    if (!string.IsNullOrWhiteSpace(value)) list.Items.Add(new UiChoice(value, display));
                }
                list.EndUpdate();
                empty.Visible = list.Items.Count == 0;
                list.Visible = list.Items.Count > 0;
                // Clearing the items also clears the selection, so after a refresh the button
                // stays off until an item is selected.
                disable.Enabled = list.Items.Count > 0 && list.SelectedItem != null;
            };

            list.SelectedIndexChanged += delegate(object sender, EventArgs e) { disable.Enabled = list.SelectedItem != null; };
            disable.Click += delegate(object sender, EventArgs e)
            {
                UiChoice choice = list.SelectedItem as UiChoice;
                if (choice == null) return;
                // The confirmation defaults to No (Button2).
                DialogResult answer = ShowAppDialog(
                    string.Format(T("Disable saved game-start automation for {0}?"), choice.Display) + Environment.NewLine +
                    Environment.NewLine +
                    T("This disables only the saved background launch actions for this application. Detection profiles, Manual Presets and visual baselines are kept."),
                    T("Saved game-start automations"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes) return;
                // The list is rebuilt only after a successful disable.
                if (DisableSavedHelperAutomation(choice.Value)) refresh();
            };

            refresh();
            // Selecting the first item raises SelectedIndexChanged, which enables the disable
            // button.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            ApplyThemeToControl(dialog);
            FitLocalizedButtonText(disable);
            FitLocalizedButtonText(ok);
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Only fills the script text box; the path is normalized and checked for existence later, when
    /// the profile is built.
    /// </summary>
    private void BrowseLaunchScript()
    {
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Title = T("Choose script or program to run when the game starts");
            dialog.Filter = T("Scripts and programs|*.ps1;*.bat;*.cmd;*.exe|All files|*.*");
            dialog.CheckFileExists = true;
            dialog.CheckPathExists = true;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                launchScriptText.Text = dialog.FileName;
            }
        }
    }


    /// <summary>
    /// Decides whether the helper must stay running. If the store cannot be read, the answer is
    /// whether the helper still has its own state, so an unreadable store leaves an existing helper
    /// in place.
    /// </summary>
    private bool AnySavedProfileNeedsWatcher()
    {
        ProfileContainer container = automationProfileStore.LoadAll();
        if (!automationProfileStore.StorageHealthy) return WatcherManager.HasOwnState(appDirectory);
        foreach (AppProfile profile in container.Profiles)
        {
            // Entries without a process name or readable executable path never count, and
            // run-script counts only while its script exists.
            if (profile == null || string.IsNullOrWhiteSpace(profile.ProcessName) || string.IsNullOrWhiteSpace(ProgramIdentity.NormalizePath(profile.ExecutablePath))) continue;
            if (profile.AutoLaunchNotifierOnGameStart || (profile.RunScriptOnGameStart && LaunchScriptPathExists(profile.GameLaunchScriptPath))) return true;
        }
        return false;
    }
    /// <summary>
    /// A blank inline state is shown as "--"; the detailed text is replaced only when it is
    /// non-null.
    /// </summary>
    private void SetCaptureHealthDisplay(string inlineState, string detailedText)
    {
        SetCaptureHealthInlineState(string.IsNullOrWhiteSpace(inlineState) ? "--" : inlineState, false);
        if (detailedText != null) SetCaptureHealthDetailedState(detailedText, "", false);
    }
    private void SetCaptureHealthInline(string inlineState)
    {
        SetCaptureHealthInlineState(string.IsNullOrWhiteSpace(inlineState) ? "--" : inlineState, false);
    }
    private void RunCaptureHealthTest()
    {
        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        if (selected == null) { ShowAppDialog(T("Start a game or application, then select it in Detection."), T("Capture Health"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (!CanTestCaptureHealth()) { ShowAppDialog(T("Choose Window Region Change for Stage 1 or Stage 2 first."), T("Capture Health"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Stage 2 is tested only when Stage 1 is not visual and Stage 2 is enabled and visual; in
        // every other case the Stage 1 region is used.
        bool testStage2 = !Stage1UsesVisual() && stage2EnabledCheck.Checked && Stage2UsesVisual();
        Rectangle region = testStage2 ? relativeStage2ScreenRegion : relativeScreenRegion;
        if (region.IsEmpty) { ShowAppDialog(T(testStage2 ? "Choose a Stage 2 monitored area before running the capture test." : "Choose a Stage 1 monitored area in Detection first, then run the capture test again."), T("Capture Health"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        bool capturingStage2Application = testStage2 && UseDifferentStage2Application();
        // The Stage 2 process is used when Stage 2 watches a different application; otherwise the
        // selected target. A process without a main window is disposed before returning.
        Process target = capturingStage2Application ? GetProcessForName(ConfiguredStage2ProcessName()) : GetTargetProcess();
        if (target == null || target.MainWindowHandle == IntPtr.Zero)
        {
            if (target != null) target.Dispose();
            SetCaptureHealthDisplay("unavailable", "Capture health: window unavailable");
            ShowAppDialog(capturingStage2Application ? T("Open the Stage 2 application's main window, then run the capture test again.") : T("The selected application's main window is not available yet.") + Environment.NewLine + Environment.NewLine + T("Make sure the game is running and its main window has opened, then run Capture Test again."), T("Capture Health"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (testStage2) Log("Capture Health: testing the Stage 2 visual area.");
        StartCaptureOperation(CapturePurpose.Health, testStage2, target, region, null, true);
    }
    /// <summary>
    /// The server's callback only queues work: it returns false when the inbox refuses the
    /// envelope, and otherwise schedules a drain on the UI thread.
    /// </summary>
    private void StartCommandPipeServer()
    {
        commandServer = new LocalCommandServer(AuthenticateLocalCommandPeer,
            delegate(LocalCommandEnvelope envelope, LocalCommandPeerKind kind)
            {
                if (!commandInbox.TryEnqueue(envelope, kind)) return false;
                ScheduleLocalCommandDrain();
                return true;
            });
        commandServer.Start();
    }
    /// <summary>
    /// Classifies a connecting process by id: this application's executable in appDirectory, the
    /// managed helper, or untrusted.
    /// </summary>
    private LocalCommandPeerKind AuthenticateLocalCommandPeer(int processId)
    {
        string applicationPath = Path.Combine(appDirectory, "GameQueueNotifier.exe");
        if (LocalCommandChannel.IsApplicationProcess(processId, applicationPath)) return LocalCommandPeerKind.Application;
        return WatcherManager.IsManagedCommandPeer(appDirectory, processId) ? LocalCommandPeerKind.Helper : LocalCommandPeerKind.Untrusted;
    }
    /// <summary>
    /// commandDispatchPosted keeps at most one drain queued on the UI thread; if BeginInvoke
    /// throws, the flag is reset so a later call can post again.
    /// </summary>
    private void ScheduleLocalCommandDrain()
    {
        if (!commandDispatchReady || IsDisposed || !IsHandleCreated || commandInbox.PendingCount == 0) return;
        lock (commandDispatchGate)
        {
            if (commandDispatchPosted) return;
            commandDispatchPosted = true;
        }
        try
        {
            BeginInvoke((MethodInvoker)DrainLocalCommands);
        }
        catch
        {
            lock (commandDispatchGate) { commandDispatchPosted = false; }
        }
    }
    private void DrainLocalCommands()
    {
        // The flag is cleared before taking commands, so envelopes arriving during this pass can
        // schedule another drain.
        lock (commandDispatchGate) { commandDispatchPosted = false; }
        if (!commandDispatchReady || mainFormClosing || IsDisposed) return;

        // At most 16 commands per pass keep the message loop responsive; the call at the end
        // reschedules if more remain.
        for (int i = 0; i < 16; i++)
        {
            LocalCommandEnvelope envelope;
            LocalCommandPeerKind kind;
            if (!commandInbox.TryTake(out envelope, out kind)) break;

            GameLaunchCommand command = envelope.Command;
            // A helper's command is not used as sent: it is replaced by the command derived from
            // the saved settings, and dropped when those are missing or disabled.
            if (kind == LocalCommandPeerKind.Helper)
            {
                GameLaunchCommand savedCommand;
                if (!TryApplySavedHelperCommand(command, out savedCommand)) { Log("Game-start automation ignored: its saved settings are unavailable or disabled."); continue; }
                command = savedCommand;
            }
            HandleExternalGameLaunchCommand(command);
            // A handled command may close the form, so the loop stops as soon as that happens.
            if (mainFormClosing || IsDisposed) return;
        }
        ScheduleLocalCommandDrain();
    }
}
