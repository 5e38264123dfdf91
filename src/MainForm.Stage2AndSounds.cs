/*
 * Holds the part of the main window that handles Stage 2 settings, notification sounds and process
 * identity. The Stage 2 handlers change check boxes and then call UpdateStage2Ui, which enables
 * controls from the current selection and the monitoring flag, and then save the profile. Sound
 * paths are stored relative to appDirectory. Older stored forms are normalized before the sound
 * lists are rebuilt, so a saved choice either maps to an entry or shows as missing. Processes are
 * pinned by PID plus start time. Stage 2 binds to a single window instance once found, and a Stage
 * 1 that is replaced during the hand-off stops monitoring.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;

public partial class MainForm : Form
{
    private void OnStage2DetectionMethodChanged(object sender, EventArgs e)
    {
        // Returns before touching any other control when the combo or its selection is not there
        // yet, so nothing is saved from a half-built state.
        if (stage2DetectionCombo == null || stage2DetectionCombo.SelectedItem == null) { return; }
        // With Stage 2 off, only the enabled states and the profile need refreshing. The
        // visual-target rules below apply only to an active Stage 2.
        if (stage2EnabledCheck == null || !stage2EnabledCheck.Checked)
        {
            UpdateStage2Ui();
            AutoSaveCurrentProfile(sender, e);
            return;
        }

        if (Stage2UsesVisual())
        {
            // Pixel/color Stage 2 needs its own region when Stage 1 is not visual or when it watches
            // a different application window.
            if (!Stage1UsesVisual() || stage2DifferentApplicationCheck != null && stage2DifferentApplicationCheck.Checked)
            {
                // Forcing this check here keeps the Stage 2 visual settings from falling back to
                // the Stage 1 region in a configuration where that region cannot serve Stage 2.
                stage2SeparateVisualCheck.Checked = true;
            }
        }

        // Runs after the separate-region check may have changed, so the visual target is rebuilt
        // from the final check states before the UI and the profile read them.
        EnsureStage2VisualTargetMatchesConfiguration();
        UpdateStage2Ui();
        AutoSaveCurrentProfile(sender, e);
    }

    private void OnStage2DifferentApplicationChanged(object sender, EventArgs e)
    {
        // Watching another application means Stage 1's region refers to the wrong window, so
        // visual Stage 2 gets its own region.
        if (stage2DifferentApplicationCheck.Checked && Stage2UsesVisual()) { stage2SeparateVisualCheck.Checked = true; }
        EnsureStage2VisualTargetMatchesConfiguration();
        UpdateStage2Ui();
        AutoSaveCurrentProfile(sender, e);
    }

    private void UpdateStage2Ui()
    {
        // Every Stage 2 control depends on a selected Stage 1 application. Settings that shape
        // detection are also locked while monitoring, whereas sound, flash and unmute options stay
        // editable.
        bool hasTarget = HasSelectedApplication();
        stage2EnabledCheck.Enabled = hasTarget && !monitoring;
        UpdateStage1StopFlashRequirement();
        bool enabled = hasTarget && stage2EnabledCheck.Checked; stage2MinNumeric.Enabled = enabled && !monitoring; stage2MaxNumeric.Enabled = enabled && !monitoring;
        // Browse and preview stay enabled in every state, so sounds can be imported or heard even
        // while Stage 2 is off.
        stage2SoundCheck.Enabled = enabled; stage2SoundText.Enabled = enabled; stage2BrowseButton.Enabled = true; stage2PreviewButton.Enabled = true;
        stage2StopFlashCheck.Enabled = enabled; stage2UnmuteCheck.Enabled = enabled; stage2DifferentApplicationCheck.Enabled = enabled && !monitoring;
        // The Stage 2 application picker only applies when Stage 2 is on and the
        // different-application option is checked.
        bool useStage2Application = enabled && stage2DifferentApplicationCheck.Checked;
        stage2ApplicationLabel.Enabled = useStage2Application; stage2ApplicationCombo.Enabled = useStage2Application && !monitoring; if (stage2ApplicationHintLabel != null) { stage2ApplicationHintLabel.Enabled = useStage2Application; }
        if (stage2DetectionLabel != null) { stage2DetectionLabel.Enabled = enabled; }
        if (stage2DetectionCombo != null) { stage2DetectionCombo.Enabled = enabled && !monitoring; }
        if (testStage2Button != null) { testStage2Button.Enabled = hasTarget && stage2EnabledCheck.Checked; }
        // Refreshes the visual, post-start, tab-header and capture-test parts last, because they
        // read the check states just set above.
        exitNotifierAfterStage2Check.Enabled = hasTarget; UpdateStage2VisualUi(); UpdatePostStartUi(); UpdateTabHeaderButtons(); UpdateCaptureHealthTestUi();
    }

    private void UpdateStage2VisualUi()
    {
        if (stage2VisualGroup == null) { return; }
        // The visual group is usable only for an enabled, pixel/color-based Stage 2 on a selected
        // application.
        bool stage2Enabled = HasSelectedApplication() && stage2EnabledCheck != null && stage2EnabledCheck.Checked && Stage2UsesVisual();
        stage2VisualGroup.Enabled = stage2Enabled;
        // A separate region is forced when Stage 1 has no region of its own (not visual) or Stage
        // 2 watches another window. In those cases the check is set and greyed out, so the user
        // cannot clear it.
        bool differentApplication = stage2Enabled && stage2DifferentApplicationCheck != null && stage2DifferentApplicationCheck.Checked; bool forcedSeparate = stage2Enabled && (!Stage1UsesVisual() || differentApplication);
        if (forcedSeparate && !stage2SeparateVisualCheck.Checked) { stage2SeparateVisualCheck.Checked = true; }
        stage2SeparateVisualCheck.Enabled = stage2Enabled && !forcedSeparate && !monitoring;
        // Region, baseline, threshold and interval controls belong only to a separate Stage 2
        // region, and are frozen while monitoring.
        bool separate = stage2Enabled && stage2SeparateVisualCheck.Checked;
        stage2SelectRegionButton.Enabled = separate && !monitoring;
        stage2CaptureBaselineButton.Enabled = separate && !monitoring;
        stage2ThresholdNumeric.Enabled = separate && !monitoring;
        stage2IntervalNumeric.Enabled = separate && !monitoring;
    }

    private void UpdatePostStartUi()
    {
        // The post-start check time applies only when Stage 1 is visual and Stage 2 does not end
        // the notifier. Otherwise there is no later Stage 1 check for it to time.
        bool postStartSelected = detectorCombo != null && detectorCombo.SelectedItem != null && Stage1UsesVisual();
        bool stageTwoExitsNotifier = exitNotifierAfterStage2Check != null && exitNotifierAfterStage2Check.Checked;
        bool enabled = HasSelectedApplication() && postStartSelected && !stageTwoExitsNotifier;
        if (postStartCheckSecondsNumeric != null) { postStartCheckSecondsNumeric.Enabled = enabled; }
        if (postStartCheckLabel != null) { postStartCheckLabel.Enabled = enabled; }
        if (postStartSecondsLabel != null) { postStartSecondsLabel.Enabled = enabled; }
    }
    // ---------- Sound selection / import ----------
    private string DefaultSoundPath(int stage)
    {
        // Returns a relative path (resolved later against appDirectory): stage 2 gets
        // bright_chime.wav, and any other stage number gets gentle_chime.wav.
        return Path.Combine("assets", "sounds", stage == 2 ? "bright_chime.wav" : "gentle_chime.wav");
    }

    private string ResolveSoundPath(string storedPath)
    {
        // Blank and rooted paths pass through unchanged. Only relative paths are anchored to
        // appDirectory and made full.
        if (string.IsNullOrWhiteSpace(storedPath)) { return storedPath; }
        if (Path.IsPathRooted(storedPath)) { return storedPath; }
        return Path.GetFullPath(Path.Combine(appDirectory, storedPath));
    }

    private string NormalizeStoredSoundPath(string storedPath, int stage)
    {
        // Maps a stored sound path to the current relative form. A blank value becomes the stage
        // default, old default names under a "sounds" folder become the new default, and a rooted
        // path inside appDirectory becomes relative and is normalized again.
        if (string.IsNullOrWhiteSpace(storedPath)) { return DefaultSoundPath(stage); }
        string legacyDefault = stage == 2 ? "bright_chime.wav" : "gentle_chime.wav";
        string legacyRoot = stage == 2 ? "stage2.wav" : "stage1.wav";
        string fileName = Path.GetFileName(storedPath);

        try
        {
            if (!Path.IsPathRooted(storedPath))
            {
                // Example: "sounds/custom/x.wav" has its separators unified, matches the
                // "sounds\custom\" prefix, and becomes "assets\sounds\custom\x.wav". The new
                // "assets\sounds\custom\..." form does not match this prefix, so it is kept as is
                // further down.
                string comparable = storedPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                string customPrefix = "sounds" + Path.DirectorySeparatorChar + "custom" + Path.DirectorySeparatorChar;
                if (comparable.StartsWith(customPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return Path.Combine("assets", "sounds", "custom", Path.GetFileName(storedPath));
                }
            }
        }
        catch { }

        // An old stage default such as "sounds\gentle_chime.wav" for stage 1 maps to the current
        // default path, even if it was stored as an absolute path.
        if (string.Equals(fileName, legacyDefault, StringComparison.OrdinalIgnoreCase) &&
            storedPath.IndexOf("sounds", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return DefaultSoundPath(stage);
        }

        // Old root files such as "sounds\stage2.wav" also map to the default, unless the path
        // points into a custom folder. That keeps a user file with the same name.
        bool isCustomPath = storedPath.IndexOf("custom", StringComparison.OrdinalIgnoreCase) >= 0;
        bool looksLikeLegacyFile = string.Equals(fileName, legacyRoot, StringComparison.OrdinalIgnoreCase);
        if (!isCustomPath && looksLikeLegacyFile && storedPath.IndexOf("sounds", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return DefaultSoundPath(stage);
        }

        try
        {
            if (Path.IsPathRooted(storedPath))
            {
                string fullPath = Path.GetFullPath(storedPath);
                // The app root gets one trailing separator, so a sibling folder whose name only
                // begins with the app folder's name does not count as inside it.
                string appRoot = Path.GetFullPath(appDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (fullPath.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase))
                {
                    string relative = fullPath.Substring(appRoot.Length);
                    // The recursion receives a relative path, so it can never come back to this
                    // rooted branch. For example, "<app folder>\assets\sounds\custom\a.wav" comes
                    // back as "assets\sounds\custom\a.wav".
                    return NormalizeStoredSoundPath(relative, stage);
                }
            }
        }
        catch { }

        // Paths outside appDirectory and paths that could not be normalized are kept exactly as
        // stored.
        return storedPath;
    }

    private bool SoundPathsEqual(string a, string b)
    {
        // A blank value never equals anything, including another blank.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) { return false; }
        try
        {
            // Both paths are anchored to appDirectory first, so "assets\sounds\x.wav" and its
            // absolute form compare equal, ignoring case.
            string aResolved = ResolveSoundPath(a);
            string bResolved = ResolveSoundPath(b);
            return string.Equals(Path.GetFullPath(aResolved), Path.GetFullPath(bResolved), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Falls back to a plain case-insensitive text compare when path resolution throws.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    private string GetSelectedSoundPath(ComboBox target, int stage)
    {
        // Any item that is not a SoundChoice, or one with a blank path, yields the stage default.
        SoundChoice choice = target == null ? null : target.SelectedItem as SoundChoice;
        if (choice != null && !string.IsNullOrWhiteSpace(choice.StoredPath)) { return choice.StoredPath; }
        return DefaultSoundPath(stage);
    }

    private void RefreshSoundChoices(ComboBox target, int stage, string preferredPath)
    {
        if (target == null) { return; }
        // The preferred path is normalized first, so old stored forms can match the current list
        // entries.
        string preferred = NormalizeStoredSoundPath(preferredPath, stage);
        bool previousSuppress = suppressProfileAutosave;
        // Keeps the previous value so a nested call restores it correctly. It is raised during the
        // refill and the selection change, and the finally block resets it even on failure.
        suppressProfileAutosave = true;
        try
        {
            target.BeginUpdate();
            target.Items.Clear();

            string selectedDefault = DefaultSoundPath(stage);
            string[] sharedFiles = new string[] { "gentle_chime.wav", "bright_chime.wav", "double_ping.wav", "soft_pulse.wav", "short_beep.wav" };
            string[] labels = new string[] { "Gentle Chime", "Bright Chime", "Double Ping", "Soft Pulse", "Short Beep" };
            // Puts this stage's default first in the list. For stage 2, defaultIndex is 1: i=0
            // maps to 1 (Bright Chime), i=1 maps to 0 (Gentle Chime), and i=2..4 stay as they are.
            // For stage 1 nothing moves.
            int defaultIndex = stage == 2 ? 1 : 0;
            for (int i = 0; i < sharedFiles.Length; i++)
            {
                int adjusted = i == 0 ? defaultIndex : (i <= defaultIndex ? i - 1 : i);
                SoundChoice choice = new SoundChoice();
                choice.DisplayName = T("Default") + " - " + labels[adjusted];
                choice.StoredPath = Path.Combine("assets", "sounds", sharedFiles[adjusted]);
                choice.IsMissing = false;
                target.Items.Add(choice);
            }

            List<string> files = new List<string>();
            string customDir = Path.Combine(appDirectory, "assets", "sounds", "custom");
            if (Directory.Exists(customDir))
            {
                try
                {
                    // An unreadable folder leaves the list with only the default sounds, and the
                    // catch lets the refresh continue.
                    files.AddRange(Directory.GetFiles(customDir, "*.wav"));
                    files.AddRange(Directory.GetFiles(customDir, "*.mp3"));
                }
                catch { }
            }
            // Sorts by file name without regard to case, so WAV and MP3 files are mixed
            // alphabetically instead of grouped by extension.
            files.Sort(delegate(string a, string b) { return StringComparer.OrdinalIgnoreCase.Compare(Path.GetFileName(a), Path.GetFileName(b)); });
            foreach (string file in files)
            {
                SoundChoice choice = new SoundChoice();
                choice.DisplayName = Path.GetFileName(file);
                // Custom entries are stored relative to appDirectory, matching the form
                // NormalizeStoredSoundPath produces.
                choice.StoredPath = Path.Combine("assets", "sounds", "custom", Path.GetFileName(file));
                choice.IsMissing = false;
                target.Items.Add(choice);
            }

            int selected = -1;
            for (int i = 0; i < target.Items.Count; i++)
            {
                SoundChoice choice = target.Items[i] as SoundChoice;
                if (choice != null && SoundPathsEqual(choice.StoredPath, preferred)) { selected = i; break; }
            }
            // A preferred file that is not in the list stays selected as a "Missing" entry, so the
            // profile keeps it and does not switch to another sound without notice. No such entry
            // is added for the default path, which always falls back to index 0.
            if (selected < 0 && !SoundPathsEqual(preferred, selectedDefault))
            {
                SoundChoice missing = new SoundChoice();
                missing.DisplayName = T("Missing") + ": " + Path.GetFileName(preferred);
                missing.StoredPath = preferred;
                missing.IsMissing = true;
                target.Items.Add(missing);
                selected = target.Items.Count - 1;
            }
            target.SelectedIndex = selected >= 0 ? selected : 0;
        }
        finally
        {
            target.EndUpdate();
            suppressProfileAutosave = previousSuppress;
        }
    }

    private void RefreshAllSoundChoices(ComboBox selectTarget, int selectStage, string selectedPath)
    {
        // Reads both current selections before either list is cleared, because refreshing one
        // combo empties its items.
        string stage1Current = GetSelectedSoundPath(stage1SoundText, 1);
        string stage2Current = GetSelectedSoundPath(stage2SoundText, 2);
        // Only the target combo switches to the new path. The other combo is rebuilt to show the
        // new file but keeps its own choice.
        RefreshSoundChoices(stage1SoundText, 1, selectTarget == stage1SoundText ? selectedPath : stage1Current);
        RefreshSoundChoices(stage2SoundText, 2, selectTarget == stage2SoundText ? selectedPath : stage2Current);
    }

    private string SafeFilePart(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) { return "custom"; }
        // Replaces each character Windows forbids in file names with an underscore, for example
        // "a:b" becomes "a_b". Input that is blank after trimming becomes "custom".
        foreach (char invalid in Path.GetInvalidFileNameChars()) { value = value.Replace(invalid, '_'); }
        value = value.Trim();
        return string.IsNullOrWhiteSpace(value) ? "custom" : value;
    }

    private void ImportSound(ComboBox target, int stage, string stageKey)
    {
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Title = T("Import custom notification sound");
            dialog.Filter = T("Audio files (*.wav;*.mp3)|*.wav;*.mp3|WAV audio (*.wav)|*.wav|MP3 audio (*.mp3)|*.mp3");
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;
            // A cancelled dialog returns without logging or changing any selection.
            if (dialog.ShowDialog(this) != DialogResult.OK) { return; }

            try
            {
                string ext = Path.GetExtension(dialog.FileName);
                bool isWav = string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase);
                bool isMp3 = string.Equals(ext, ".mp3", StringComparison.OrdinalIgnoreCase);
                // The filter can be bypassed by typing a name, so the extension is checked again
                // here.
                if (!isWav && !isMp3)
                {
                    ShowAppDialog(T("Game Queue Notifier currently supports custom notification sounds in WAV and MP3 formats."), T("Import sound"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Lower-cased, so imported files always end in ".wav" or ".mp3".
                ext = ext.ToLowerInvariant();
                string customDir = Path.Combine(appDirectory, "assets", "sounds", "custom");
                Directory.CreateDirectory(customDir);

                // Never replace by filename alone. A same-named WAV may be a different game's sound.
                // Reserve an exclusive same-volume filename first; Move then fails without deleting
                // a different file if another import claims that candidate between preflight and copy.
                ProcessItem selected = processCombo.SelectedItem as ProcessItem;
                // With no selected application the name part is "custom". Example: process "game",
                // stage key "stage1" and file "ding.wav" give the base "game_stage1_ding".
                string appName = SafeFilePart(selected == null ? "custom" : selected.ProcessName);
                string originalName = SafeFilePart(Path.GetFileNameWithoutExtension(dialog.FileName));
                string uniqueBase = appName + "_" + SafeFilePart(stageKey) + "_" + originalName;
                string sourceFullPath = Path.GetFullPath(dialog.FileName);
                string finalFileName = null;
                // The temporary name is unique per import, so the copy with overwrite off does not
                // clash with another import.
                string tempPath = Path.Combine(customDir, ".gqn-import-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.Copy(sourceFullPath, tempPath, false);
                    // Tries "game_stage1_ding.wav", then "game_stage1_ding_2.wav", and so on up to
                    // suffix 10000. Move succeeds only when the target does not exist yet.
                    for (int index = 1; index <= 10000; index++)
                    {
                        string candidateName = uniqueBase + (index == 1 ? "" : "_" + index) + ext;
                        string candidatePath = Path.Combine(customDir, candidateName);
                        // When the chosen file is already this candidate inside the custom folder,
                        // that file is reused. The copy is left over and deleted by the finally
                        // block.
                        if (string.Equals(sourceFullPath, Path.GetFullPath(candidatePath), StringComparison.OrdinalIgnoreCase))
                        {
                            finalFileName = candidateName;
                            break;
                        }
                        try
                        {
                            // A move within the same folder either claims the candidate or throws.
                            // It never overwrites an existing file.
                            File.Move(tempPath, candidatePath);
                            finalFileName = candidateName;
                            break;
                        }
                        catch (IOException)
                        {
                            // Another profile/window claimed this candidate first; try the next one.
                            if (!File.Exists(candidatePath)) { throw; }
                        }
                    }
                }
                finally
                {
                    // Deletes the temporary copy whatever the outcome. If Move succeeded the file
                    // no longer exists, so this only cleans up after a reuse or a failure.
                    try { if (File.Exists(tempPath)) { File.Delete(tempPath); } }
                    catch { }
                }
                // Raised when all 10000 names are taken. The outer catch reports it like any other
                // import failure.
                if (finalFileName == null) { throw new IOException("No free name for the imported sound."); }

                string storedPath = Path.Combine("assets", "sounds", "custom", finalFileName);
                // Rebuilds both sound lists so the new file appears in each, and selects it only
                // in the target combo. The list refresh holds autosave off, so the new choice is
                // saved here like any other edit.
                RefreshAllSoundChoices(target, stage, storedPath);
                AutoSaveCurrentProfile(this, EventArgs.Empty);
                Log("Imported custom notification sound: " + storedPath + ".");
            }
            catch (Exception ex)
            {
                // Any failure, including the copy, folder creation or running out of names, is
                // shown to the user and logged, leaving the current selection as it was.
                ShowAppDialog(T("Could not import the sound file.") + Environment.NewLine + Environment.NewLine + ex.Message, T("Import sound"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Log("Custom sound import failed: " + ex.Message);
            }
        }
    }

    private void ResetSoundToDefault(ComboBox target, int stage)
    {
        // Passing the default path makes the list select its first entry, which is always this
        // stage's default.
        RefreshSoundChoices(target, stage, DefaultSoundPath(stage));
        AutoSaveCurrentProfile(this, EventArgs.Empty);
        Log("Stage " + stage + " notification sound restored to default.");
    }

    private static long ProcessStartUtcTicks(Process process)
    {
        // Returns 0 when the start time cannot be read. Callers treat 0 as "unknown" and then skip
        // the start-time check.
        try { return process.StartTime.ToUniversalTime().Ticks; }
        catch { return 0; }
    }

    private static Process GetProcessForIdentity(int pid, long startUtcTicks, string name)
    {
        // A process counts as the same only if its PID is live, its name matches ignoring case,
        // and its start time matches when one is known. This guards against a PID that Windows
        // gave to a new process. The caller must dispose the result.
        if (pid <= 0 || string.IsNullOrWhiteSpace(name)) { return null; }
        Process process = null;
        try
        {
            process = Process.GetProcessById(pid);
            if (process.HasExited ||
                !string.Equals(process.ProcessName, name, StringComparison.OrdinalIgnoreCase) ||
                (startUtcTicks != 0 && ProcessStartUtcTicks(process) != startUtcTicks))
            {
                // A mismatched handle is disposed here because null is returned instead of it.
                process.Dispose();
                return null;
            }
            return process;
        }
        catch
        {
            if (process != null) { process.Dispose(); }
            return null;
        }
    }

    private void SetLifecycleTarget(string name, int pid, long startUtcTicks, bool wasRunning)
    {
        // Identity is the name, PID and start time together.
        bool sameTarget = lifecycleTrackedPid == pid && lifecycleTrackedStartUtcTicks == startUtcTicks && string.Equals(lifecycleTrackedProcessName, name, StringComparison.OrdinalIgnoreCase);
        if (!sameTarget)
        {
            // A new target starts with a fresh missing timer and its own running flag.
            lifecycleMissingTimestamp = 0;
            lifecycleGameWasRunning = wasRunning;
        }
        else
        {
            // For the same target, "was running" only ever turns true and never back to false, so
            // a momentary miss cannot clear it.
            lifecycleGameWasRunning = lifecycleGameWasRunning || wasRunning;
        }
        lifecycleTrackedProcessName = name;
        lifecycleTrackedPid = pid;
        lifecycleTrackedStartUtcTicks = startUtcTicks;
    }

    private bool IsLifecycleTargetRunning()
    {
        // Disposes the looked-up handle at once, because only whether it exists is needed.
        using (Process process = GetProcessForIdentity(lifecycleTrackedPid, lifecycleTrackedStartUtcTicks, lifecycleTrackedProcessName))
        {
            return process != null;
        }
    }

    private bool IsMonitoringTargetRunning()
    {
        using (Process process = GetProcessForIdentity(monitoringTargetPid, monitoringTargetStartUtcTicks, targetProcessName))
        {
            return process != null;
        }
    }

    private bool AnotherStage1InstanceIsRunning()
    {
        Process[] processes = null;
        try
        {
            // Looks for a live process that has the monitored Stage 1 name but is a different
            // instance from the one locked at start.
            processes = Process.GetProcessesByName(targetProcessName);
            foreach (Process process in processes)
            {
                try
                {
                    if (process.HasExited) { continue; }
                    // Stage 1 and Stage 2 may share the same executable name. A second Stage 1
                    // instance must therefore share the original profile's executable path, not merely that name.
                    if (!string.IsNullOrWhiteSpace(loadedProfileExecutablePath) &&
                        !ProgramIdentity.Same(targetProcessName, loadedProfileExecutablePath, process.ProcessName, ProgramIdentity.FromProcess(process)))
                    {
                        continue;
                    }
                    // A hand-off may leave the original process alive for a few
                    // seconds. Count only a different process as a replacement.
                    if (process.Id != monitoringTargetPid)
                    {
                        // Any other PID with the same program identity counts as a replacement.
                        return true;
                    }
                    long startedAt = ProcessStartUtcTicks(process);
                    // Same PID but a different known start time means the PID was reused by a new
                    // launch. An unknown (0) time on either side proves nothing.
                    if (monitoringTargetStartUtcTicks != 0 && startedAt != 0 && startedAt != monitoringTargetStartUtcTicks)
                    {
                        return true;
                    }
                }
                catch { }
            }
        }
        catch { }
        finally
        {
            // Every handle from GetProcessesByName is disposed, because none is returned.
            if (processes != null)
            {
                foreach (Process process in processes)
                {
                    try { process.Dispose(); }
                    catch { }
                }
            }
        }
        return false;
    }

    private bool StopIfStage1WasReplacedDuringHandoff()
    {
        // Acts only during the Stage 1 to Stage 2 hand-off on a different application, once the
        // locked Stage 1 process is gone and another matching Stage 1 process is running.
        if (!monitoring || !waitingForSecondStage || !UseDifferentStage2Application() ||
            IsMonitoringTargetRunning() || !AnotherStage1InstanceIsRunning())
        {
            return false;
        }
        // Do not continue watching an unrelated replacement process with the original PID.
        StopMonitoring("Monitoring stopped.");
        // Rebuilds both application lists after stopping, so they show the replacement process and
        // not the stale entries.
        RefreshProcessList(false, false);
        RefreshStage2ApplicationChoices();
        return true;
    }

    private Process GetStage2MonitoringProcess()
    {
        string name = ConfiguredStage2ProcessName();
        if (string.IsNullOrWhiteSpace(name)) { return null; }
        // Once bound, Stage 2 is only ever looked up by that PID and start time.
        if (monitoringStage2Pid != 0)
        {
            return GetProcessForIdentity(monitoringStage2Pid, monitoringStage2StartUtcTicks, name);
        }
        // An explicitly chosen Stage 2 instance is only accepted with a matching PID and start time.
        if (explicitlyChosenStage2Pid > 0)
        {
            Process exact = GetProcessForIdentity(explicitlyChosenStage2Pid, explicitlyChosenStage2StartUtcTicks, name);
            if (exact != null)
            {
                // Bind once: a different Stage 2 process launched later cannot hijack monitoring.
                monitoringStage2Pid = exact.Id; monitoringStage2StartUtcTicks = ProcessStartUtcTicks(exact);
                // The explicit pick is bound before returning, so later lookups take the branch
                // above.
                ResolveMonitoringFlashWindow(exact, true);
                return exact;
            }
            // Do not silently adopt another process with the same executable name.
            return null;
        }
        Process[] processes = null;
        Process selected = null;
        Process exactProcess = null;
        try
        {
            processes = Process.GetProcessesByName(name);
            foreach (Process process in processes)
            {
                try
                {
                    // Processes without a main window are ignored, as are processes whose
                    // executable differs from the Stage 2 path chosen in the UI.
                    if (process.HasExited || process.MainWindowHandle == IntPtr.Zero) { continue; }
                    string stage2Exe = Stage2ApplicationExecutablePathFromUi();
                    if (!string.IsNullOrWhiteSpace(stage2Exe) &&
                        !ProgramIdentity.Same(name, stage2Exe, name, ProgramIdentity.FromProcess(process)))
                    {
                        continue;
                    }
                    // Binding is refused while two matching windows exist. Monitoring retries on a
                    // later call, once only one is left.
                    if (selected != null) { return null; } // ambiguous: more than one matching window.
                    selected = process;
                }
                catch { }
            }
            if (selected == null) { return null; }
            // Binds the single match, so later calls pin to this exact instance.
            monitoringStage2Pid = selected.Id;
            monitoringStage2StartUtcTicks = ProcessStartUtcTicks(selected);
            ResolveMonitoringFlashWindow(selected, true);
            exactProcess = selected;
            return exactProcess;
        }
        catch { return null; }
        finally
        {
            if (processes != null)
            {
                foreach (Process process in processes)
                {
                    // Every handle except the returned one is disposed. After an early null return
                    // all of them are, because exactProcess is still null.
                    if (!ReferenceEquals(process, exactProcess))
                    {
                        try { process.Dispose(); } catch { }
                    }
                }
            }
        }
    }

    private bool IsMonitoringStage2Running()
    {
        // Note that a successful lookup can also bind the Stage 2 PID as a side effect of this
        // check.
        using (Process process = GetStage2MonitoringProcess())
        {
            return process != null;
        }
    }

    private Process GetTargetProcess()
    {
        if (monitoring)
        {
            // While monitoring, only the instance locked at start counts, and only while it still
            // has a main window.
            Process locked = GetProcessForIdentity(monitoringTargetPid, monitoringTargetStartUtcTicks, targetProcessName);
            if (locked == null) { return null; }
            try { if (locked.MainWindowHandle != IntPtr.Zero) { return locked; } }
            catch { }
            locked.Dispose(); return null;
        }

        ProcessItem chosen = processCombo.SelectedItem as ProcessItem;
        if (chosen != null)
        {
            // When not monitoring, a process chosen in the list is resolved by its exact identity,
            // so there is no fallback to another instance with the same name.
            Process exact = GetProcessForIdentity(chosen.ProcessId, chosen.StartUtcTicks, chosen.ProcessName);
            try { if (exact != null && exact.MainWindowHandle != IntPtr.Zero) { return exact; } }
            catch { }
            if (exact != null) { exact.Dispose(); }
            return null;
        }
        if (string.IsNullOrWhiteSpace(targetProcessName)) { return null; }
        try
        {
            Process[] processes = Process.GetProcessesByName(targetProcessName);
            Process best = null;
            long bestScore = long.MinValue;
            foreach (Process process in processes)
            {
                try
                {
                    if (process.MainWindowHandle == IntPtr.Zero)
                    {
                        process.Dispose();
                        continue;
                    }
                    // With no choice made, the matching window with the highest ScoreProcessWindow
                    // value wins. Losing and window-less handles are disposed as the loop goes.
                    long score = ScoreProcessWindow(process);
                    if (score > bestScore)
                    {
                        if (best != null) { best.Dispose(); }
                        best = process;
                        bestScore = score;
                    }
                    else
                    {
                        process.Dispose();
                    }
                }
                catch { try { process.Dispose(); } catch { } }
            }
            if (best != null) { return best; }
        }
        catch { }
        return null;
    }


    private Process GetProcessForName(string processName)
    {
        string name = NormalizeProcessName(processName);
        if (string.IsNullOrWhiteSpace(name)) { return null; }
        // Keep Stage 2 pinned to the same identity it was detected from. A newer Stage 2 launch
        // may not replace monitoring until monitoring restarts.
        if (monitoring && UseDifferentStage2Application() && string.Equals(name, ConfiguredStage2ProcessName(), StringComparison.OrdinalIgnoreCase))
        {
            return GetStage2MonitoringProcess();
        }
        // While not monitoring, an explicit Stage 2 selection is resolved by its exact identity.
        if (!monitoring && stage2ApplicationCombo != null && explicitlyChosenStage2Pid > 0)
        {
            ProcessItem chosenStage2 = stage2ApplicationCombo.SelectedItem as ProcessItem;
            // An explicit Stage 2 pick is used only if the combo text still shows that item and
            // the name matches. Typed text that differs from the item skips this branch.
            if (chosenStage2 != null && chosenStage2.ProcessId == explicitlyChosenStage2Pid &&
                string.Equals(stage2ApplicationCombo.Text, chosenStage2.ToString(), StringComparison.Ordinal) &&
                string.Equals(name, chosenStage2.ProcessName, StringComparison.OrdinalIgnoreCase))
            {
                return GetProcessForIdentity(chosenStage2.ProcessId, chosenStage2.StartUtcTicks, name);
            }
        }
        // Otherwise ask Windows for the current process with this name. Only an explicit
        // Stage 2 choice above reuses a remembered PID+start-time identity.
        Process[] processes = null;
        Process best = null;
        Process exactProcess = null;
        long bestScore = long.MinValue;
        string stage2Executable = Stage2ApplicationExecutablePathFromUi();
        try
        {
            processes = Process.GetProcessesByName(name);
            foreach (Process process in processes)
            {
                try
                {
                    // Window-less processes are skipped, and so are processes whose executable
                    // differs from the UI's Stage 2 path when one is set.
                    if (process.HasExited || process.MainWindowHandle == IntPtr.Zero) { continue; }
                    if (!string.IsNullOrWhiteSpace(stage2Executable) &&
                        !ProgramIdentity.Same(name, stage2Executable, name, ProgramIdentity.FromProcess(process)))
                    {
                        continue;
                    }
                    // Without an executable path to tell instances apart, a second window makes
                    // the result ambiguous and null is returned. With a path set, the highest
                    // score wins.
                    if (string.IsNullOrWhiteSpace(stage2Executable) && best != null) { return null; }
                    long score = ScoreProcessWindow(process);
                    if (score > bestScore) { best = process; bestScore = score; }
                }
                catch { }
            }
            exactProcess = best;
            return exactProcess;
        }
        catch { return null; }
        finally
        {
            // Handles other than the returned best one are disposed.
            if (processes != null)
            {
                foreach (Process process in processes)
                {
                    if (!ReferenceEquals(process, exactProcess))
                    {
                        try { process.Dispose(); } catch { }
                    }
                }
            }
        }
    }

    private void ResetExpiredStage2Window(string reason)
    {
        if (!waitingForSecondStage) { return; }
        FlushRepeatedEarlyStage2Signals();
        bool stage2HasIndependentApp = UseDifferentStage2Application();
        string stage2ProcessName = stage2HasIndependentApp ? ConfiguredStage2ProcessName() : null;
        // Reads whether Stage 2 is running before the waiting state is cleared below.
        bool stage2WasRunning = stage2HasIndependentApp && !string.IsNullOrWhiteSpace(stage2ProcessName) && IsMonitoringStage2Running();
        bool gameWasRunning = lifecycleGameWasRunning;
        waitingForSecondStage = false;
        firstStageTimestamp = 0;
        pendingFlashReadyLog = false;
        stage2TargetWasRunning = false;
        stage2TargetMissingSinceUtc = DateTime.MinValue;
        // Stage 1 starts again from a reset detector. When Stage 1 is visual this is post-start
        // mode, which waits for the Stage 1 baseline before the next detection.
        ResetVisualDetector(Stage1UsesVisual());
        postStartMode = Stage1UsesVisual();
        postStartUsesStage2Visual = false;
        SetStage2DiffState("empty");
        // The screen timer runs only for a visual Stage 1 and uses its interval. Otherwise it
        // stays stopped.
        if (screenTimer != null)
        {
            if (Stage1UsesVisual())
            {
                screenTimer.Interval = (int)intervalNumeric.Value;
                screenTimer.Start();
            }
            else
            {
                screenTimer.Stop();
            }
        }
        if (stage2HasIndependentApp)
        {
            // The lifecycle check keeps following a running Stage 2 application. Otherwise it
            // returns to the locked Stage 1 process, carrying over whether that process was seen
            // running.
            if (stage2WasRunning)
            {
                SetLifecycleTarget(stage2ProcessName, monitoringStage2Pid, monitoringStage2StartUtcTicks, true);
            }
            else
            {
                SetLifecycleTarget(targetProcessName, monitoringTargetPid, monitoringTargetStartUtcTicks, gameWasRunning || IsMonitoringTargetRunning());
            }
        }
        if (postStartMode)
        {
            UpdateMonitoringStatus("reset check");
            Log("Stage 2 time window expired. Waiting for the Stage 1 baseline before the next detection.");
        }
        else
        {
            UpdateStage1FlashRearmStatus();
        }
        Log(reason);
    }

    private void UpdateStage2ProcessHandoff()
    {
        // Only tracks the Stage 2 process while waiting for Stage 2 on a different application.
        if (!monitoring || !waitingForSecondStage || !UseDifferentStage2Application())
        {
            return;
        }
        string stage2Name = ConfiguredStage2ProcessName();
        if (string.IsNullOrWhiteSpace(stage2Name)) { return; }
        bool running = IsMonitoringStage2Running();
        if (running)
        {
            // Comparing the phase key logs and updates the status once, on first detection or on
            // return after an exit, and not on every tick.
            if (!stage2TargetWasRunning || monitoringPhaseKey == "waiting for Stage 2 application")
            {
                Log("Stage 2 application detected: " + stage2Name + ".");
                UpdateMonitoringStatus("Stage 2");
            }
            stage2TargetWasRunning = true;
            stage2TargetMissingSinceUtc = DateTime.MinValue;
            // With close-on-exit enabled, the notifier's exit follows the Stage 2 process once it
            // appears.
            if (closeNotifierOnGameExitCheck != null && closeNotifierOnGameExitCheck.Checked)
            {
                SetLifecycleTarget(stage2Name, monitoringStage2Pid, monitoringStage2StartUtcTicks, true);
            }
        }
        else if (stage2TargetWasRunning && monitoringPhaseKey != "waiting for Stage 2 application")
        {
            UpdateMonitoringStatus("waiting for Stage 2 application");
            Log("Stage 2 application exited before the Stage 2 event.");
        }
    }

    private void OnSelectRegion(object sender, EventArgs e)
    {
        // A region cannot change while monitoring, because detection is using the current one.
        if (monitoring) { return; }
        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        if (selected == null)
        {
            ShowAppDialog(T("Start a game or application, then select it in Detection."), "Game Queue Notifier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Sets the target name so GetTargetProcess resolves the process chosen in the list.
        targetProcessName = selected.ProcessName;
        Process target = GetTargetProcess();
        if (target == null || target.MainWindowHandle == IntPtr.Zero)
        {
            if (target != null) { target.Dispose(); }
            ShowAppDialog(T("The selected application's main window is not available yet. Start or restore the application, then try again."), T("Window Region Detector"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        IntPtr handle = target.MainWindowHandle;
        bool minimizedBeforeSelection = WindowTools.IsMinimized(handle);
        Rectangle windowRect = WindowTools.GetWindowRectangle(handle);
        // The handle and window rectangle are read first, so the process object can be disposed
        // before any dialog opens.
        target.Dispose();
        // The rectangle of a minimized window does not show where the content will be, so it must
        // be restored first.
        if (minimizedBeforeSelection)
        {
            ShowAppDialog(T("Restore the selected application before choosing a region. After the region and baseline are configured, background monitoring can continue while the window is covered and may also work while minimized."), T("Window Region Detector"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (windowRect.IsEmpty)
        {
            ShowAppDialog(T("Windows could not read the selected application's window position. Restore its window, wait until it has opened, then try again."), T("Window Region Detector"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        this.Hide();
        System.Threading.Thread.Sleep(250);
        using (RegionPicker picker = new RegionPicker(T("Drag inside the selected application window. Press Esc to cancel."), windowRect))
        {
            DialogResult result = picker.ShowDialog();
            this.Show();
            this.Activate();
            if (result == DialogResult.OK)
            {
                if (!picker.Selection.IsEmpty)
                {
                    // Example: with the window at (100,50) and size 800x600, a selection
                    // (150,80,200,100) gives the relative region (50,30,200,100). Anything outside
                    // the window is cut off first. A result under 4x4 pixels is rejected.
                    Rectangle clampedRegion = Rectangle.Intersect(picker.Selection, windowRect);
                    if (clampedRegion.Width < 4 || clampedRegion.Height < 4)
                    {
                        ShowAppDialog(T("The selected area must be inside the application's window."), T("Window Region Detector"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Stored relative to the window's top-left corner, so the region follows the
                    // window when it moves.
                    relativeScreenRegion = new Rectangle(clampedRegion.Left - windowRect.Left, clampedRegion.Top - windowRect.Top, clampedRegion.Width, clampedRegion.Height);
                    // The old baseline image belongs to the previous region and cannot be compared
                    // with the new one.
                    DisposeBaseline();
                    UpdateRegionLabel();
                    // The region is saved before looking for a baseline, so the lookup below
                    // matches against the new region.
                    AutoSaveCurrentProfile(this, EventArgs.Empty);
                    // Adopt any baseline previously saved for Stage 1 at this region.
                    LoadSavedBaselineForStage(1);
                    if (baselineBitmap == null)
                    {
                        Log("Area selected. Click Capture Baseline while the game is in its normal waiting/menu state.");
                    }
                }
            }
        }
    }
}
