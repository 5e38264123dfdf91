/*
 * Stores and reloads per-stage baseline screenshots as PNG files whose names combine a hash of the
 * selected program's executable identity, a profile or preset key, the stage number and the
 * monitored region. It also copies legacy-named images into that scheme unless a marker file
 * blocks it. Path builders return null when identity or region data is missing, and that null
 * stops both saving and loading. The same partial class explains why controls are disabled, fills
 * the game-launch automation controls from a profile and shows the background helper's status.
 * Helper sync requests are debounced by a timer and a generation counter, then run on a background
 * thread that enables, disables or restarts the helper through WatcherManager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public partial class MainForm : Form {
    /// <summary>
    /// Hashes the upper-cased name into a 32-bit value written as eight lowercase hex digits, so
    /// preset names that differ only in case share one key. Each UTF-16 char contributes its low
    /// byte and then its high byte; each byte is XORed in and then multiplied, with 32-bit
    /// wraparound. A null name hashes the same as an empty one.
    /// </summary>
    private string StablePresetHash(string value) {
        string text = (value ?? "").ToUpperInvariant();
        uint hash = 2166136261;
        for (int i = 0; i < text.Length; i++) {
            char ch = text[i];
            // For 'A' (0x0041), the low byte 0x41 is mixed in here and the high byte 0x00 on the
            // next line. Mixing both bytes lets characters that share a low byte still hash
            // differently.
            hash = unchecked((hash ^ ((byte)(ch & 0xff))) * 16777619u);
            hash = unchecked((hash ^ ((byte)((ch >> 8) & 0xff))) * 16777619u);
        }
        // "x8" pads with leading zeros, so the suffix is always exactly eight characters.
        return hash.ToString("x8");
    }

    /// <summary>
    /// The key joins SafeName's form of the name with the hash of the unaltered name, so the hash
    /// part depends on the exact name (ignoring case), whatever SafeName returns.
    /// </summary>
    private string ManualPresetBaselineKey(string presetName) {
        return "preset_" + SafeName(presetName) + "_" + StablePresetHash(presetName);
    }

    /// <summary>
    /// Automatic profile saving takes precedence over an active manual preset. With neither, all
    /// manual work shares the "manual" key, so switching between these modes points at different
    /// baseline files.
    /// </summary>
    private string CurrentBaselineKey() {
        if (autoSaveProfilesCheck.Checked) return "auto";
        if (!String.IsNullOrWhiteSpace(activeManualPresetName)) return ManualPresetBaselineKey(activeManualPresetName);
        return "manual";
    }

    /// <summary>
    /// SHA-256 yields 32 bytes. Only the first 12 are kept, which gives 24 lowercase hex characters
    /// once the dashes are removed. The input is upper-cased first, so case differences in the path
    /// or name do not change the result.
    /// </summary>
    private string BaselineIdentityHash(string value) {
        using (SHA256 sha = SHA256.Create()) {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes((value ?? "").ToUpperInvariant()));
            return BitConverter.ToString(hash, 0, 12).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Baselines are tied to the executable path of the current profile, not only to the process
    /// name. With no usable path this returns null, which makes every path builder below return
    /// null, so nothing is saved or loaded.
    /// </summary>
    private string GetBaselineFilePrefix(string processName) {
        string identity = ProgramIdentity.NormalizePath(CurrentProfileExecutablePath());
        if (String.IsNullOrWhiteSpace(identity)) return null;
        return "app_" + BaselineIdentityHash(ProgramIdentity.SettingsKey(processName, identity));
    }

    private string GetBaselinePathForKey(string processName, string key, int stage) {
        string prefix = GetBaselineFilePrefix(processName);
        if (String.IsNullOrWhiteSpace(prefix)) return null;
        // Example: the prefix "app_" plus 24 hex characters, key "auto" and stage 1 give
        // baselines\app_…__auto__stage1.png under appDirectory.
        return Path.Combine(appDirectory, "baselines", prefix + "__" + key + "__stage" + stage + ".png");
    }

    private string GetBaselinePath(string processName, int stage) {
        return GetBaselinePathForKey(processName, CurrentBaselineKey(), stage);
    }

    private string GetRegionBoundBaselinePath(string processName, int stage) {
        Rectangle region = stage == 1 ? relativeScreenRegion : relativeStage2ScreenRegion;
        if (region.IsEmpty) return null;
        string path = GetBaselinePath(processName, stage);
        if (path == null) return null;
        // The region's position and size become part of the file name. A stage 1 region at (10,
        // 20) sized 300×40 adds "__area_10_20_300_40", so redrawing the region leads to a
        // different file and an image captured for another area is never picked up.
        string suffix = "__area_" + region.X + "_" + region.Y + "_" + region.Width + "_" + region.Height;
        // Stage 2 can watch another application, so its file name also carries a hash of the
        // target's process name and executable path. If either is missing, no path is produced.
        if (stage == 2) {
            string targetProcess = NormalizeProcessName(DesiredStage2VisualProcessName());
            string targetExecutable = ProgramIdentity.NormalizePath(DesiredStage2VisualExecutablePath());
            if (String.IsNullOrWhiteSpace(targetProcess) || String.IsNullOrWhiteSpace(targetExecutable)) return null;
            suffix += "__target_" + BaselineIdentityHash(ProgramIdentity.SettingsKey(targetProcess, targetExecutable));
        }
        return Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + suffix + ".png");
    }

    /// <summary>
    /// Builds the same string as ManualPresetBaselineKey, using an inline copy of the same hashing
    /// loop. It feeds the legacy-path lookups below.
    /// </summary>
    private string LegacyManualPresetBaselineKey(string presetName) {
        string text = (presetName ?? "").ToUpperInvariant();
        uint hash = 2166136261;
        for (int i = 0; i < text.Length; i++) {
            char ch = text[i];
            hash = unchecked((hash ^ ((byte)(ch & 0xff))) * 16777619u);
            hash = unchecked((hash ^ ((byte)((ch >> 8) & 0xff))) * 16777619u);
        }
        return "preset_" + SafeName(presetName) + "_" + hash.ToString("x8");
    }

    private string LegacyCurrentBaselineKey() {
        if (autoSaveProfilesCheck.Checked) return "auto";
        if (!String.IsNullOrWhiteSpace(activeManualPresetName)) return LegacyManualPresetBaselineKey(activeManualPresetName);
        return "manual";
    }

    /// <summary>
    /// Legacy-style names use SafeName of the process name instead of the executable identity
    /// prefix. This path is therefore never null, and it is shared by every executable with the
    /// same process name.
    /// </summary>
    private string GetLegacyBaselinePathForKey(string processName, string key, int stage) {
        return Path.Combine(appDirectory, "baselines", SafeName(processName) + "__" + key + "__stage" + stage + ".png");
    }

    private string GetLegacyManualPresetBaselinePath(string processName, string presetName, int stage) {
        return GetLegacyBaselinePathForKey(processName, SafeName(presetName), stage);
    }

    /// <summary>
    /// Mirrors GetRegionBoundBaselinePath for legacy-named files. Here the stage 2 target hash
    /// covers only the target process name, not its executable path.
    /// </summary>
    private string GetLegacyRegionBoundBaselinePath(string processName, int stage) {
        Rectangle region = stage == 1 ? relativeScreenRegion : relativeStage2ScreenRegion;
        if (region.IsEmpty) return null;
        string path = GetLegacyBaselinePathForKey(processName, LegacyCurrentBaselineKey(), stage);
        string suffix = "__area_" + region.X + "_" + region.Y + "_" + region.Width + "_" + region.Height;
        if (stage == 2) {
            string targetProcess = NormalizeProcessName(DesiredStage2VisualProcessName());
            if (String.IsNullOrWhiteSpace(targetProcess)) return null;
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(targetProcess.ToUpperInvariant()));
                suffix += "__target_" + BitConverter.ToString(hash, 0, 12).Replace("-", "").ToLowerInvariant();
            }
        }
        return Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + suffix + ".png");
    }

    /// <summary>
    /// The marker sits next to the new-style baseline with the same base name, with ".png" swapped
    /// for ".legacy-import-disabled". Its presence alone, not its content, stops migration for that
    /// key and stage.
    /// </summary>
    private string LegacyBaselineImportDisabledPath(string processName, string key, int stage) {
        string path = GetBaselinePathForKey(processName, key, stage);
        return path == null ? null : Path.ChangeExtension(path, ".legacy-import-disabled");
    }

    /// <summary>
    /// Returns true when the marker exists afterwards, whether it was written now or earlier.
    /// Callers treat false as meaning legacy import could not be blocked.
    /// </summary>
    private bool DisableLegacyBaselineImport(string processName, string key, int stage) {
        string path = LegacyBaselineImportDisabledPath(processName, key, stage);
        if (path == null) return false;
        try {
            if (File.Exists(path)) return true;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // CreateNew throws if the file appeared after the Exists check. The catch then finds
            // the file and still reports success.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] bytes = Encoding.UTF8.GetBytes("Legacy baseline import disabled.\r\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            return true;
        } catch (Exception ex) {
            if (File.Exists(path)) return true;
            Log("Could not save baseline: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// True when a legacy file exists under the legacy key without an area suffix, or, for an
    /// active manual preset with automatic saving off, under a name keyed only by SafeName of the
    /// preset. It is used only to decide whether to tell the user to recapture.
    /// </summary>
    private bool HasUnboundLegacyBaseline(string processName, int stage) {
        if (File.Exists(GetLegacyBaselinePathForKey(processName, LegacyCurrentBaselineKey(), stage))) return true;
        return !autoSaveProfilesCheck.Checked && !String.IsNullOrWhiteSpace(activeManualPresetName) &&
            File.Exists(GetLegacyManualPresetBaselinePath(processName, activeManualPresetName, stage));
    }

    /// <summary>
    /// Copies a legacy region-bound image to the new destination when migration is allowed, the
    /// stage's marker is absent and the image size equals the current region. The legacy file is
    /// copied, never moved, so it stays on disk.
    /// </summary>
    private bool TryMigrateLegacyBaseline(string processName, int stage, string destination) {
        if (String.IsNullOrWhiteSpace(destination) || !CanMigrateLegacyBaseline(processName)) return false;
        if (stage == 2 && !CanMigrateLegacyStage2Baseline()) return false;
        string marker = LegacyBaselineImportDisabledPath(processName, CurrentBaselineKey(), stage);
        if (marker == null || File.Exists(marker)) return false;
        string source = GetLegacyRegionBoundBaselinePath(processName, stage);
        if (source == null || !File.Exists(source)) return false;
        // The temporary file is created in the destination folder, so the following Move stays
        // within one directory and the destination only ever appears complete.
        string temporary = Path.Combine(Path.GetDirectoryName(destination),
            "gqn-migrate-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            Rectangle region = stage == 1 ? relativeScreenRegion : relativeStage2ScreenRegion;
            using (Bitmap candidate = new Bitmap(source)) {
                // A size mismatch means the legacy image was taken for a region of another size.
                // Returning here still runs the finally, which finds no temporary file.
                if (candidate.Width != region.Width || candidate.Height != region.Height) return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // Another writer may already have produced the destination. That file is kept and
            // counted as success instead of being overwritten.
            if (File.Exists(destination)) return true;
            File.Copy(source, temporary, false);
            // File.Move throws if the destination appeared after the check above. That lands in
            // the catch and returns false, and the finally removes the leftover temporary copy.
            File.Move(temporary, destination);
            return true;
        } catch (Exception ex) {
            Log("Could not load Stage " + stage + " baseline: " + ex.Message);
            return false;
        } finally {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch {}
        }
    }

    /// <summary>
    /// For each stage the marker is written before anything is deleted, and deletion is skipped
    /// when the marker cannot be written. Without the marker, TryMigrateLegacyBaseline could copy a
    /// legacy image back under the deleted preset's name on the next load.
    /// </summary>
    private void DeleteManualPresetBaselines(string processName, string presetName) {
        for (int stage = 1; stage <= 2; stage++) {
            string key = ManualPresetBaselineKey(presetName);
            string path = GetBaselinePathForKey(processName, key, stage);
            if (path == null || !DisableLegacyBaselineImport(processName, key, stage)) continue;
            try {
                if (File.Exists(path)) File.Delete(path);
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory)) continue;
                // The wildcard matches every region-bound variant of this key and stage, including
                // stage 2 files whose target hash follows the area suffix.
                foreach (string boundPath in Directory.GetFiles(directory,
                        Path.GetFileNameWithoutExtension(path) + "__area_*.png"))
                    File.Delete(boundPath);
            } catch (Exception ex) {
                Log("Could not save baseline: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes the in-memory baselines only when saving is turned on and an application is selected,
    /// using the region-bound path of the current key. Both stages share one try, so an error on
    /// stage 1 skips stage 2. Errors are logged, not thrown.
    /// </summary>
    private void PersistCurrentBaselines() {
        if (!saveBaselinesCheck.Checked) return;
        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        if (item == null) return;
        try {
            string stage1Path = GetRegionBoundBaselinePath(item.ProcessName, 1);
            string stage2Path = GetRegionBoundBaselinePath(item.ProcessName, 2);
            if (baselineBitmap != null && stage1Path != null) {
                Directory.CreateDirectory(Path.GetDirectoryName(stage1Path));
                baselineBitmap.Save(stage1Path, ImageFormat.Png);
            }
            if (stage2BaselineBitmap != null && stage2Path != null) {
                Directory.CreateDirectory(Path.GetDirectoryName(stage2Path));
                stage2BaselineBitmap.Save(stage2Path, ImageFormat.Png);
            }
        } catch (Exception ex) {
            Log("Could not save baseline: " + ex.Message);
        }
    }

    private void LoadSavedBaselinesForCurrentContext() {
        LoadSavedBaselineForStage(1);
        LoadSavedBaselineForStage(2);
    }

    private void LoadSavedBaselineForStage(int stage) {
        // The current baseline is discarded and the diff state reset before anything else. This
        // way a baseline from the previous game, preset or region never survives a context change,
        // even when no file is found.
        if (stage == 1) { DisposeBaseline(); SetStage1DiffState("empty"); } else { DisposeStage2Baseline(); SetStage2DiffState("empty"); }
        if (!saveBaselinesCheck.Checked) return;
        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        if (item == null) return;
        string path = GetRegionBoundBaselinePath(item.ProcessName, stage);
        if (path == null) return;
        // An existing new-style file is used first. Otherwise a successful migration creates that
        // file, and the same load step then reads it.
        if (File.Exists(path) || TryMigrateLegacyBaseline(item.ProcessName, stage, path)) {
            TryLoadBaselineFile(path, stage);
        } else if (!File.Exists(LegacyBaselineImportDisabledPath(item.ProcessName, CurrentBaselineKey(), stage)) &&
                   CanMigrateLegacyBaseline(item.ProcessName) && HasUnboundLegacyBaseline(item.ProcessName, stage)) {
            Log("The saved Stage " + stage + " baseline is from an older version. Capture it again for this area; the old image is kept.");
        }
    }

    /// <summary>
    /// Loads the PNG and rejects it when its size differs from the stage's current region.
    /// Otherwise it stores a copy as the stage baseline and sets the diff state to "baseline". Load
    /// errors are logged and leave the stage empty.
    /// </summary>
    private void TryLoadBaselineFile(string path, int stage) {
        try {
            if (!File.Exists(path)) return;
            using (Bitmap loaded = new Bitmap(path)) {
                Rectangle region = stage == 1 ? relativeScreenRegion : relativeStage2ScreenRegion;
                if (region.IsEmpty || loaded.Width != region.Width || loaded.Height != region.Height) {
                    Log("Saved Stage " + stage + " baseline size no longer matches its region; recapture it.");
                    return;
                }
                // The copy is independent of the file-backed bitmap. Disposing loaded at the end
                // of the using releases the file while the form keeps the pixels.
                Bitmap copy = new Bitmap(loaded);
                if (stage == 1) { baselineBitmap = copy; SetStage1DiffState("baseline"); } else { stage2BaselineBitmap = copy; SetStage2DiffState("baseline"); }
            }
            Log("Loaded saved Stage " + stage + " baseline.");
        } catch (Exception ex) {
            Log("Could not load Stage " + stage + " baseline: " + ex.Message);
        }
    }

    /// <summary>
    /// A value set on the profile overrides the global setting, and a profile without one inherits
    /// the global value. A null profile yields false.
    /// </summary>
    private bool ResolveCloseNotifierWhenGameExits(AppProfile p) {
        if (p == null) return false;
        if (p.CloseNotifierWhenGameExits.HasValue) return p.CloseNotifierWhenGameExits.Value;
        return globalSettings != null && globalSettings.CloseNotifierWhenGameExits;
    }

    /// <summary>
    /// The status text follows a fixed priority: a safety issue shows "paused", then a helper that
    /// is not running shows "inactive", then a running helper with an automation read error shows
    /// "configuration error", and otherwise "active". A safety issue is looked up only when the
    /// helper is not running and starting with Windows is enabled; otherwise it stays empty.
    /// </summary>
    private void UpdateHelperStatusUi() {
        if (launchAutomationHintLabel == null || launchAutomationHintLabel.IsDisposed) return;
        bool running = WatcherManager.IsRunningRecently(appDirectory);
        bool automationError = running && WatcherManager.HasAutomationReadError(appDirectory);
        string safetyIssue = !running && globalSettings != null && globalSettings.StartWatcherWithWindows ? WatcherManager.SafetyIssue(appDirectory) : "";
        launchAutomationHintLabel.Text = T(safetyIssue.Length > 0 ? "Background helper: paused" :
            !running ? "Background helper: inactive" : automationError ? "Background helper: configuration error" :
            "Background helper: active");
        // The tool tip follows the same priority, and the safetyIssue values "helper" and "folder"
        // each get their own advice.
        string helperToolTip = safetyIssue == "helper" ? "Restore the helper file from the matching release package." :
            safetyIssue == "folder" ? "Use a private local folder for GQN and your script. Other Windows accounts must not be able to change its files." :
            automationError ? "Saved automations cannot be read. Check watcher.log in the GQN folder." :
            "Managed automatically, including startup with Windows when needed.";
        string previousToolTip;
        // The tool tip is reapplied only when it differs from the stored one, so repeated status
        // refreshes skip redundant updates.
        if (!localizedToolTips.TryGetValue(launchAutomationHintLabel, out previousToolTip) || !String.Equals(previousToolTip, helperToolTip, StringComparison.Ordinal))
            SetLocalizedToolTip(launchAutomationHintLabel, helperToolTip);
    }

    /// <summary>
    /// These membership tests let GetDisabledControlToolTip give one reason to a whole group of
    /// related controls.
    /// </summary>
    private bool IsStage1VisualControl(Control control) {
        return control == selectRegionButton || control == captureBaselineButton || control == thresholdNumeric ||
               control == intervalNumeric || control == showLiveDifferenceCheck;
    }

    private bool IsStage1PerGameControl(Control control) {
        return control == stage1SoundCheck || control == stage1SoundText || control == stage1StopFlashCheck ||
               control == stage1UnmuteCheck || control == testStage1Button;
    }

    private bool IsManualPresetControl(Control control) {
        return control == manualPresetCombo || control == saveManualPresetButton ||
               control == loadManualPresetButton || control == deleteManualPresetButton;
    }

    private bool IsStage2DependentControl(Control control) {
        return control == stage2MinNumeric || control == stage2MaxNumeric || control == stage2SoundCheck ||
               control == stage2SoundText || control == stage2StopFlashCheck || control == stage2UnmuteCheck ||
               control == stage2DifferentApplicationCheck || control == stage2ApplicationCombo ||
               control == stage2DetectionCombo || control == testStage2Button;
    }

    private bool IsStage2VisualControl(Control control) {
        return control == stage2SeparateVisualCheck || control == stage2SelectRegionButton ||
               control == stage2CaptureBaselineButton || control == stage2ThresholdNumeric ||
               control == stage2IntervalNumeric;
    }

    /// <summary>
    /// Explains why a control is disabled, and returns null for controls that are enabled, disposed
    /// or null. Checks run top to bottom and the first match wins, so within each group the
    /// missing-application reason is tested before monitoring and stage reasons.
    /// </summary>
    private string GetDisabledControlToolTip(Control control) {
        if (control == null || control.IsDisposed || control.Enabled) return null;
        if (control == stage2ApplicationCombo) return null;

        bool hasApp = HasSelectedApplication();
        if (control == processCombo) return T("Stop monitoring to change this setting.");
        if (control == startButton) return monitoring ? T("Monitoring is already running.") : T("Choose a game or application first.");
        if (control == stopButton) return T("Monitoring is not running.");
        if (control == detectorCombo) return hasApp ? T("Stop monitoring to change this setting.") : T("Choose a game or application first.");

        // When an application is selected and the flash is not required, this falls through to the
        // per-game check below, the group that stage1StopFlashCheck belongs to.
        if (control == stage1StopFlashCheck) {
            if (!hasApp) return T("Choose a game or application first.");
            if (Stage1StopFlashIsRequired()) return T("Required when both stages use Taskbar Flash for the same application.");
        }
        if (control == muteOnStartCheck || control == muteSelectedGameButton || IsStage1PerGameControl(control)) return T("Choose a game or application first.");
        if (control == captureHealthTestButton) return hasApp ? T("Choose Window Region Change for Stage 1 or Stage 2 first.") : T("Choose a game or application first.");
        if (IsStage1VisualControl(control)) {
            if (!hasApp) return T("Choose a game or application first.");
            return T("Choose Window Region Change as the detection method first.");
        }
        if (control == notifyOnlyFinalStageCheck) return T("Turn on Windows notifications first.");
        if (control == autoSaveProfilesCheck && monitoring) return T("Stop monitoring to change this setting.");
        if (IsManualPresetControl(control)) {
            if (!hasApp) return T("Choose a game or application first.");
            if (monitoring) return T("Stop monitoring to change this setting.");
            return T("Turn off automatic profile saving to use Manual Presets.");
        }
        if (control == resetProfileButton) {
            if (!hasApp) return T("Choose a game or application first.");
            if (monitoring) return T("Stop monitoring to change this setting.");
            return T("Default settings are already in use.");
        }
        if (control == autoLaunchNotifierCheck || control == closeNotifierOnGameExitCheck) return T("Choose a game or application first.");
        if (control == runLaunchScriptCheck) return hasApp ? T("Choose script or program to run when the game starts") : T("Choose a game or application first.");
        if (control == startMinimizedOnGameStartCheck || control == muteGameOnLaunchCheck || control == autoMonitorGameCheck) {
            if (!hasApp) return T("Choose a game or application first.");
            return T("Turn on Open GQN when this game starts first.");
        }
        if (control == launchScriptText || control == browseLaunchScriptButton) return T("Choose a game or application first.");

        if (control == stage2EnabledCheck) {
            if (!hasApp) return T("Choose a game or application first.");
            return T("Stop monitoring to change this setting.");
        }
        // Within the Stage 2 group, a disabled control whose conditions all hold gets null, so no
        // tool tip is shown rather than a misleading one.
        if (IsStage2DependentControl(control)) {
            if (!hasApp) return T("Choose a game or application first.");
            if (stage2EnabledCheck == null || !stage2EnabledCheck.Checked) return T("Turn on Stage 2 first.");
            if (monitoring && (control == stage2MinNumeric || control == stage2MaxNumeric)) return T("Stop monitoring to change this setting.");
            if ((control == stage2DifferentApplicationCheck || control == stage2ApplicationCombo || control == stage2DetectionCombo) && monitoring) return T("Stop monitoring to change this setting.");
            if (control == stage2ApplicationCombo && (stage2DifferentApplicationCheck == null || !stage2DifferentApplicationCheck.Checked)) return T("Turn on Use a different application for Stage 2 first.");
            return null;
        }
        if (IsStage2VisualControl(control)) {
            if (!hasApp) return T("Choose a game or application first.");
            if (stage2EnabledCheck == null || !stage2EnabledCheck.Checked) return T("Turn on Stage 2 first.");
            if (!Stage2UsesVisual()) return T("Choose Window Region Change for Stage 2 first.");
            bool usesDifferentApp = stage2DifferentApplicationCheck != null && stage2DifferentApplicationCheck.Checked;
            // A separate Stage 2 area is forced when Stage 1 does not use visual detection or
            // Stage 2 watches another application. In that case the checkbox itself explains why
            // it is locked.
            bool separateAlreadyRequired = !Stage1UsesVisual() || usesDifferentApp;
            if (control == stage2SeparateVisualCheck && separateAlreadyRequired) return T("A separate Stage 2 visual area is required for this setup.");
            if (monitoring) return T("Stop monitoring to change this setting.");
            // The other visual controls need the separate-area option. Once it is on and nothing
            // else applies, the method falls through to null.
            if (control != stage2SeparateVisualCheck && (stage2SeparateVisualCheck == null || !stage2SeparateVisualCheck.Checked)) return T("Turn on Use a different monitored area for Stage 2 first.");
        }
        return null;
    }

    /// <summary>
    /// Fills the automation controls from the profile while saving is suppressed, so the checkbox
    /// changes made here are not treated as user edits. The finally clears the flag even if a
    /// setter throws.
    /// </summary>
    private void ApplyAutomationSettings(AppProfile p) {
        if (autoLaunchNotifierCheck == null) return;
        suppressAutomationSave = true;
        try {
            autoLaunchNotifierCheck.Checked = p != null && p.AutoLaunchNotifierOnGameStart;
            // Start minimized defaults to on when there is no profile or the profile leaves it
            // unset.
            startMinimizedOnGameStartCheck.Checked = p == null || (!p.StartMinimizedOnGameStart.HasValue || p.StartMinimizedOnGameStart.Value);
            muteGameOnLaunchCheck.Checked = p != null && p.MuteGameOnLaunch;
            // Auto-monitoring shows as on only together with opening GQN on game start, which
            // matches UpdateAutomationUi disabling it otherwise.
            autoMonitorGameCheck.Checked = p != null && p.AutoLaunchNotifierOnGameStart && p.AutoMonitorOnGameStart;
            closeNotifierOnGameExitCheck.Checked = ResolveCloseNotifierWhenGameExits(p);
            string launchScriptPath = NormalizeLaunchScriptPath(p == null ? null : p.GameLaunchScriptPath);
            // The run-script option is restored only when the stored path points at an existing
            // file after normalization.
            runLaunchScriptCheck.Checked = p != null && p.RunScriptOnGameStart && LaunchScriptPathExists(launchScriptPath);
            launchScriptText.Text = launchScriptPath;
        } finally {
            suppressAutomationSave = false;
        }
        UpdateLaunchScriptUi();
    }

    /// <summary>
    /// Trims the path, returns "" for blank input, and resolves relative paths against
    /// appDirectory, so "scripts\go.bat" becomes the full path of appDirectory\scripts\go.bat. If
    /// GetFullPath rejects the text, the trimmed text is returned unchanged.
    /// </summary>
    private string NormalizeLaunchScriptPath(string path) {
        string value = (path ?? "").Trim();
        if (String.IsNullOrWhiteSpace(value)) return "";
        try { return Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(appDirectory, value)); }
        catch { return value; }
    }

    private bool LaunchScriptPathExists(string path) {
        string normalized = NormalizeLaunchScriptPath(path);
        return !String.IsNullOrWhiteSpace(normalized) && File.Exists(normalized);
    }

    /// <summary>
    /// Enables controls from the current state. The launch-dependent options need both a selected
    /// application and Open GQN checked.
    /// </summary>
    private void UpdateAutomationUi() {
        bool hasApp = HasSelectedApplication();
        autoLaunchNotifierCheck.Enabled = hasApp;
        bool openGqn = hasApp && autoLaunchNotifierCheck.Checked;
        startMinimizedOnGameStartCheck.Enabled = openGqn;
        muteGameOnLaunchCheck.Enabled = openGqn;
        autoMonitorGameCheck.Enabled = openGqn;
        bool scriptExists = LaunchScriptPathExists(launchScriptText.Text);
        // A missing script forces the run option off. The previous suppression value is restored
        // rather than cleared, so calls made while another step suppresses saving stay suppressed.
        if (!scriptExists && runLaunchScriptCheck.Checked) {
            bool oldSuppress = suppressAutomationSave;
            suppressAutomationSave = true;
            try { runLaunchScriptCheck.Checked = false; } finally { suppressAutomationSave = oldSuppress; }
        }
        runLaunchScriptCheck.Enabled = hasApp && scriptExists;
        UpdateLaunchScriptUi();
    }

    private void UpdateLaunchScriptUi() {
        if (runLaunchScriptCheck == null) return;
        bool hasApp = HasSelectedApplication();
        launchScriptText.Enabled = hasApp;
        browseLaunchScriptButton.Enabled = hasApp;
    }

    /// <summary>
    /// Debounces helper sync requests: each call bumps the generation and restarts the timer, so a
    /// burst of changes produces one timer tick that works on the newest generation. showError is
    /// ORed in, so if any request in the burst wanted errors shown, the combined run shows them.
    /// </summary>
    private void ScheduleManagedWatcherStateUpdate(bool showError) {
        lock (watcherSyncGate) {
            if (mainFormClosing) return;
            watcherSyncGeneration++;
            pendingWatcherSyncShowError = pendingWatcherSyncShowError || showError;
        }
        // The generation is still recorded when no timer exists, so a later run sees the newest
        // value.
        if (watcherSyncTimer == null) return;
        watcherSyncTimer.Stop();
        watcherSyncTimer.Start();
    }

    private void OnWatcherSyncTimer(object sender, EventArgs e) {
        // Stopping the timer first makes it fire once per scheduled request.
        watcherSyncTimer.Stop();
        int generation;
        bool showError;
        lock (watcherSyncGate) {
            if (mainFormClosing) return;
            generation = watcherSyncGeneration;
            // The error flag is read and cleared under the same lock, so exactly one run consumes
            // it.
            showError = pendingWatcherSyncShowError;
            pendingWatcherSyncShowError = false;
            // A settings change can arrive while the current worker is checking the
            // last one. Re-run from the latest generation instead of dropping it.
            if (watcherSyncWorkerRunning) { pendingWatcherSyncShowError = showError; watcherSyncRerunRequested = true; return; }
            watcherSyncWorkerRunning = true;
        }
        BeginWatcherSyncWorker(generation, showError);
    }

    /// <summary>
    /// Workers compare their generation with the newest one to tell whether a later request has
    /// superseded them.
    /// </summary>
    private bool IsWatcherSyncGenerationCurrent(int generation) {
        lock (watcherSyncGate) return generation == watcherSyncGeneration;
    }

    /// <summary>
    /// Reads and clears the restart flag atomically. Callers set it again when the restart does not
    /// succeed, so a later sync retries it.
    /// </summary>
    private bool ConsumeWatcherRestartRequiredAfterMigration() {
        lock (watcherSyncGate) {
            bool required = watcherRestartRequiredAfterMigration;
            watcherRestartRequiredAfterMigration = false;
            return required;
        }
    }

    /// <summary>
    /// Runs the sync on a background thread, off the UI thread, so it does not keep the process
    /// alive on exit. watcherSyncOperationGate keeps the WatcherManager operations of different
    /// workers from overlapping, while watcherSyncGate only guards the shared counters and flags.
    /// </summary>
    private void BeginWatcherSyncWorker(int generation, bool showError) {
        new Thread(delegate() {
            bool desired = false;
            bool ok = true;
            bool runtimeHealthy = false;
            bool superseded = false;
            bool identityUpgradeReady = false;
            try {
                lock (watcherSyncOperationGate) {
                    desired = AnySavedProfileNeedsWatcher();
                    // If a newer request exists, this run skips all changes, but it still reads
                    // runtime health and reports its results below.
                    superseded = !IsWatcherSyncGenerationCurrent(generation);
                    if (!superseded) {
                        bool retryMigrationRestart = ConsumeWatcherRestartRequiredAfterMigration();
                        bool restartOk = true;
                        // A pending restart is carried out by disabling the helper first. On
                        // failure the flag is put back for another attempt.
                        if (retryMigrationRestart) {
                            restartOk = WatcherManager.Disable(appDirectory);
                            if (!restartOk) lock (watcherSyncGate) watcherRestartRequiredAfterMigration = true;
                        }
                        // identityUpgradeReady is true both when no restart was pending and when
                        // the Disable succeeded.
                        identityUpgradeReady = restartOk;
                        superseded = !IsWatcherSyncGenerationCurrent(generation);
                        if (!superseded && !restartOk) ok = false;
                        else if (!superseded && desired) {
                            // When any saved profile needs the helper, enabling is tried. If the
                            // first try fails and this request is still the newest, it is retried
                            // once after 750 ms.
                            ok = WatcherManager.EnsureEnabled(appDirectory);
                            if (!ok && IsWatcherSyncGenerationCurrent(generation)) {
                                Thread.Sleep(750);
                                if (IsWatcherSyncGenerationCurrent(generation)) ok = WatcherManager.EnsureEnabled(appDirectory);
                            }
                        }
                        else if (!superseded) { ok = restartOk; if (WatcherManager.HasOwnState(appDirectory)) ok = WatcherManager.Disable(appDirectory) && ok; }
                        // Any failure after a pending restart puts the restart request back, so
                        // the next sync retries it.
                        if (retryMigrationRestart && !ok) lock (watcherSyncGate) watcherRestartRequiredAfterMigration = true;
                    }
                    // Health is read inside the operation lock, so it reflects the state after
                    // this run's changes.
                    runtimeHealthy = WatcherManager.IsRunningRecently(appDirectory);
                }
            } catch { ok = false; }
            // The generation is checked again after the work, since a new request may have arrived
            // while it ran. All results then go to CompleteWatcherSyncWorker.
            superseded = superseded || !IsWatcherSyncGenerationCurrent(generation);
            CompleteWatcherSyncWorker(generation, showError, desired, ok, runtimeHealthy, superseded, identityUpgradeReady);
        }) { IsBackground = true, Name = "Game Queue Notifier helper sync" }.Start();
    }
}
