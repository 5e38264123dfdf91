/*
 * Builds the text behind the file menu's support actions: diagnostics, the support link and the
 * in-app guide. BuildDiagnosticsText gathers settings, audio outputs, monitoring and Stage 2
 * state, then the activity log with the app folder and user profile replaced by placeholders
 * through MaskPrivatePath and MatchesPrivatePathAt. CopyDiagnosticsToClipboard puts that text on
 * the clipboard and reports success or failure in a dialog. BuildInfoGuideText writes the guide
 * body, and ApplyInfoGuideFormatting then bolds and colours the same translated headings in the
 * guide box, so both methods must use the same heading strings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class MainForm
{
    /// <summary>
    /// Replaces every whole-folder occurrence of folder in text with label and returns text
    /// unchanged when nothing matches. The scan moves one character at a time and, after a match,
    /// jumps past it, so matches never overlap. Example: folder "C:\Games\GQN\" is trimmed to
    /// "C:\Games\GQN"; "c:/games/gqn\log.txt" becomes "&lt;app-folder&gt;\log.txt", while
    /// "C:\Games\GQNx" is left alone.
    /// </summary>
    private static string MaskPrivatePath(string text, string folder, string label)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(folder)) return text;

        // Trailing separators are removed so that a folder given with or without a final slash
        // matches the same paths. A folder made only of separators trims to nothing and is not
        // masked.
        string trimmed = folder.TrimEnd('\\', '/');
        if (trimmed.Length == 0) return text;

        StringBuilder builder = new StringBuilder();
        int copiedUntil = 0;
        int index = 0;
        // The loop stops once fewer than trimmed.Length characters remain, because no match can
        // start there.
        while (index <= text.Length - trimmed.Length)
        {
            if (!MatchesPrivatePathAt(text, index, trimmed))
            {
                index++;
                continue;
            }

            // Copies the unmatched text between the previous match and this one before the label
            // is added.
            builder.Append(text, copiedUntil, index - copiedUntil);
            builder.Append(label);
            index += trimmed.Length;
            copiedUntil = index;
        }

        // Any match moves copiedUntil past zero because trimmed is never empty, so zero here means
        // no replacement happened.
        if (copiedUntil == 0) return text;
        builder.Append(text, copiedUntil, text.Length - copiedUntil);
        return builder.ToString();
    }

    /// <summary>
    /// Reports whether path occurs at index as a whole path. Letters are compared
    /// case-insensitively, and '\' and '/' count as equal. The match must also end at the end of
    /// text or at a separator.
    /// </summary>
    private static bool MatchesPrivatePathAt(string text, int index, string path)
    {
        if (index + path.Length > text.Length) return false;
        for (int i = 0; i < path.Length; i++)
        {
            char left = text[index + i];
            char right = path[i];
            bool leftSeparator = left == '\\' || left == '/';
            bool rightSeparator = right == '\\' || right == '/';
            // Two separators match whatever their kind. Every other pair must be equal after
            // invariant upper-casing.
            if (!(leftSeparator && rightSeparator))
            {
                if (char.ToUpperInvariant(left) != char.ToUpperInvariant(right)) return false;
            }
        }

        // The boundary check keeps "C:\Games" from matching inside "C:\GamesOld". Paths passed
        // from MaskPrivatePath never end in a separator, so there only the first two conditions
        // decide.
        int boundary = index + path.Length;
        return boundary == text.Length ||
            text[boundary] == '\\' || text[boundary] == '/' ||
            path[path.Length - 1] == '\\' || path[path.Length - 1] == '/';
    }

    /// <summary>
    /// Keeps three cases apart in diagnostics: null gives "(legacy/unresolved)", an empty ID gives
    /// "(Windows default)", and any other ID is shown as it is.
    /// </summary>
    private static string FormatAudioEndpointId(string endpointId)
    {
        if (endpointId == null) return "(legacy/unresolved)";
        return endpointId == "" ? "(Windows default)" : endpointId;
    }

    /// <summary>
    /// Every control and settings object is null-checked, so the report can be built even when
    /// parts of the form are not available. Each line reports a value with a fixed placeholder when
    /// it is missing.
    /// </summary>
    private string BuildDiagnosticsText()
    {
        ProcessItem selected = processCombo == null ? null : processCombo.SelectedItem as ProcessItem;

        StringBuilder builder = new StringBuilder();
        builder.AppendLine("Game Queue Notifier diagnostics");
        builder.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        builder.AppendLine("Application: " + Text);
        builder.AppendLine("Windows: " + Environment.OSVersion.VersionString);
        builder.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);
        builder.AppendLine("64-bit process: " + Environment.Is64BitProcess);
        builder.AppendLine("Local command protocol: 2; frame limit: " + 8192 + " bytes");
        builder.AppendLine("Local commands queued: " + commandInbox.PendingCount);
        builder.AppendLine("Local command channel detail: " + (commandServer == null ? "not initialized" : commandServer.LastError));
        builder.AppendLine("Taskbar flashing notifications available: " + (shellWatcher != null && shellWatcher.IsAvailable));
        builder.AppendLine("Taskbar flashing registration detail: " + (shellWatcher == null ? "not initialized" : shellWatcher.FailureReason ?? "OK"));
        builder.AppendLine("Audio correction: v0.11.2 Core Audio collection interface fix");
        builder.AppendLine("Active Core Audio render endpoints (-1 = failure): " + AudioController.GetActiveOutputDeviceCount());
        builder.AppendLine("Saved WAV output name: " + (globalSettings == null ? "(not loaded)" : globalSettings.AudioDeviceName));
        builder.AppendLine("Saved WAV endpoint ID: " + FormatAudioEndpointId(globalSettings == null ? null : globalSettings.AudioEndpointId));
        AudioOutputDevice selectedAudio = audioDeviceCombo == null ? null : audioDeviceCombo.SelectedItem as AudioOutputDevice;
        builder.AppendLine("Selected WAV output label: " + (selectedAudio == null ? "(none)" : selectedAudio.ToString()));
        builder.AppendLine("Selected WAV endpoint ID: " + FormatAudioEndpointId(selectedAudio == null ? null : selectedAudio.EndpointId));
        builder.AppendLine("Selected WAV output available: " + (selectedAudio != null && selectedAudio.IsAvailable));
        builder.AppendLine("Current Windows waveOut outputs:");
        AudioOutputDevice[] audioDevices = SoundTools.GetOutputDevices();
        foreach (AudioOutputDevice device in audioDevices)
        {
            builder.AppendLine("  " + device.Name + " | " + device.ToString() + " | endpoint=" + FormatAudioEndpointId(device.EndpointId));
        }
        builder.AppendLine("Monitoring: " + monitoring);
        builder.AppendLine("Selected process: " + (selected == null ? "(none)" : selected.ProcessName));
        builder.AppendLine("Lifecycle target: " + (string.IsNullOrWhiteSpace(lifecycleTrackedProcessName) ? "(none)" : lifecycleTrackedProcessName + " (PID " + lifecycleTrackedPid + ")"));
        builder.AppendLine("Lifecycle target running: " + IsLifecycleTargetRunning());
        builder.AppendLine("Close on selected game exit: " + (closeNotifierOnGameExitCheck != null && closeNotifierOnGameExitCheck.Checked));
        builder.AppendLine("Experimental application filter: " + (experimentalApplicationFilterCheck != null && experimentalApplicationFilterCheck.Checked));
        builder.AppendLine("Detector: " + (detectorCombo == null || detectorCombo.SelectedItem == null ? "(none)" : SelectedDetectorMode()));
        builder.AppendLine("Stage 2 enabled: " + (stage2EnabledCheck != null && stage2EnabledCheck.Checked));
        builder.AppendLine("Different Stage 2 application: " + (stage2DifferentApplicationCheck != null && stage2DifferentApplicationCheck.Checked));
        builder.AppendLine("Stage 2 process: " + (stage2ApplicationCombo == null ? "(unavailable)" : Stage2ApplicationProcessNameFromUi()));
        builder.AppendLine("Stage 2 detector setting: " + SelectedStage2DetectionMode());
        builder.AppendLine("Stage 2 detector effective: " + EffectiveStage2DetectionMode());
        builder.AppendLine("Active monitoring process: " + ActiveMonitoringProcessName());
        builder.AppendLine("Separate Stage 2 visual: " + (stage2SeparateVisualCheck != null && stage2SeparateVisualCheck.Checked));
        builder.AppendLine("Capture health: " + (captureHealthInlineLabel == null ? "(unavailable)" : captureHealthInlineLabel.Text));
        // The unreadable-configuration line can only be true while the helper counts as recently
        // running; a stale error from a stopped helper is not reported.
        builder.AppendLine("Game-start helper running: " + WatcherManager.IsRunningRecently(appDirectory));
        builder.AppendLine("Game-start helper configuration unreadable: " + (WatcherManager.IsRunningRecently(appDirectory) && WatcherManager.HasAutomationReadError(appDirectory)));
        builder.AppendLine("Game-start automation configured: " + AnySavedProfileNeedsWatcher());
        bool customLaunchScriptEnabled = runLaunchScriptCheck != null && runLaunchScriptCheck.Checked;
        string customLaunchScriptPath = launchScriptText == null ? "" : NormalizeLaunchScriptPath(launchScriptText.Text);
        // Choice order: disabled gives "not configured", a blank path gives "incomplete", then the
        // file's existence picks "configured" or "invalid". A missing path is therefore reported
        // only for an enabled script.
        string customLaunchScriptState = !customLaunchScriptEnabled
            ? "not configured"
            : string.IsNullOrWhiteSpace(customLaunchScriptPath)
                ? "incomplete (no path)"
                : LaunchScriptPathExists(customLaunchScriptPath)
                    ? "configured"
                    : "invalid (file not found)";
        builder.AppendLine("Custom launch script: " + customLaunchScriptState);
        builder.AppendLine("");
        builder.AppendLine("Activity Log");
        builder.AppendLine("------------");
        // Only the activity log is masked; the header lines above are written as they are.
        string activityLog = BuildCanonicalActivityLogText();
        // Each masking step reassigns activityLog before the next can fail, so an exception while
        // reading the user profile still leaves the app-folder masking applied.
        try
        {
            activityLog = MaskPrivatePath(activityLog, appDirectory, "<app-folder>");
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            activityLog = MaskPrivatePath(activityLog, userProfile, "<user-profile>");
        }
        catch { }
        builder.AppendLine(activityLog);
        return builder.ToString();
    }

    /// <summary>
    /// Clipboard errors, such as another program holding the clipboard, are shown in a warning
    /// dialog together with the exception message rather than raised.
    /// </summary>
    private void CopyDiagnosticsToClipboard()
    {
        try
        {
            Clipboard.SetText(BuildDiagnosticsText());
            ShowAppDialog(
                T("Diagnostics were copied to the clipboard. You can paste them into a support message or issue report."),
                T("Diagnostics copied"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }
        catch (Exception ex)
        {
            ShowAppDialog(
                T("Windows could not access the clipboard.") + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + T("Try again after closing any application that may be locking the clipboard."),
                T("Could not copy diagnostics"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }
    }

    /// <summary>
    /// UseShellExecute lets Windows open the web address in the default browser. If that fails, the
    /// dialog shows the address so the user can open it by hand.
    /// </summary>
    private void OpenSupportPage()
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "https://buymeacoffee.com/dorvario";
            info.UseShellExecute = true;
            Process.Start(info);
            Log("Opened Buy Me a Coffee support page.");
        }
        catch (Exception ex)
        {
            Log("Could not open support page: " + ex.Message);
            ShowAppDialog(
                T("Could not open the support page automatically.") + Environment.NewLine + Environment.NewLine + "https://buymeacoffee.com/dorvario",
                T("Buy me a coffee"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }
    }
    /// <summary>
    /// Restyles the whole guide box: first body colour, regular font and a right indent everywhere,
    /// then accent colour and a bold font half a point larger on each heading. The caller's
    /// selection is saved and restored in the finally block, so styling does not move the user's
    /// cursor even if it throws.
    /// </summary>
    private void ApplyInfoGuideFormatting(Color bodyText, Color guideBackground)
    {
        if (infoGuideBox == null) return;

        int savedStart = infoGuideBox.SelectionStart;
        int savedLength = infoGuideBox.SelectionLength;
        try
        {
            infoGuideBox.SuspendLayout();
            infoGuideBox.BackColor = guideBackground;
            infoGuideBox.SelectAll();
            infoGuideBox.SelectionColor = bodyText;
            infoGuideBox.SelectionFont = new Font(
                infoGuideBox.Font.FontFamily,
                infoGuideBox.Font.Size,
                FontStyle.Regular
            );
            infoGuideBox.SelectionRightIndent = 12;

            // These must match the headings in BuildInfoGuideText exactly, translations included,
            // because the search is ordinal.
            string[] headings = new string[] {
                T("GETTING STARTED"),
                T("STAGE 1 AND STAGE 2"),
                T("SOUNDS AND ALERTS"),
                T("PROFILES AND AUTOMATION"),
                T("CAPTURE HEALTH"),
                T("ACTIVITY LOG"),
                T("PRIVACY AND GAME SAFETY"),
                T("SUPPORT")
            };

            // Every occurrence of each heading is styled, not just the first; the search restarts
            // just after each match.
            foreach (string heading in headings)
            {
                int position = 0;
                while (position < infoGuideBox.TextLength)
                {
                    int headingStart = infoGuideBox.Text.IndexOf(heading, position, StringComparison.Ordinal);
                    if (headingStart < 0) break;

                    infoGuideBox.Select(headingStart, heading.Length);
                    infoGuideBox.SelectionColor = currentAccent;
                    infoGuideBox.SelectionFont = new Font(
                        infoGuideBox.Font.FontFamily,
                        infoGuideBox.Font.Size + 0.5f,
                        FontStyle.Bold
                    );
                    position = headingStart + heading.Length;
                }
            }
        }
        finally
        {
            // The saved selection is clamped to the current text. Example: saved start 500 and
            // length 20 with 300 characters of text gives Select(300, 0).
            int restoredStart = Math.Max(0, Math.Min(savedStart, infoGuideBox.TextLength));
            int restoredLength = Math.Max(0, Math.Min(savedLength, infoGuideBox.TextLength - restoredStart));
            infoGuideBox.Select(restoredStart, restoredLength);
            infoGuideBox.ResumeLayout();
        }
    }

    /// <summary>
    /// Lines are joined with Environment.NewLine, and the blank entries separate the sections.
    /// Headings here are found by text in ApplyInfoGuideFormatting, so changing one requires the
    /// same change there.
    /// </summary>
    private string BuildInfoGuideText()
    {
        return string.Join(Environment.NewLine, new string[] {
            T("GETTING STARTED"),
            "",
            T("Start a game or application, select it in Detection, choose a detection method, then press START MONITORING."),
            "",
            T("STAGE 1 AND STAGE 2"),
            "",
            T("Stage 1 is the first event. Stage 2 is optional and is only needed when a game has a second important event."),
            T("If matchmaking and the match run in different processes, Stage 2 can switch to a different application automatically."),
            T("Stage 2 can use the same detection method as Stage 1, or switch independently between Taskbar Flash and Visual Detection."),
            "",
            T("SOUNDS AND ALERTS"),
            "",
            T("Built-in sounds are marked Default. You can import WAV/MP3 files and configure Windows notifications in Settings."),
            "",
            T("PROFILES AND AUTOMATION"),
            "",
            T("Game settings are saved per application. Lifecycle automation can open the notifier and start monitoring when a configured game starts."),
            "",
            T("CAPTURE HEALTH"),
            "",
            T("Use Capture Test with visual detection to verify that the selected region can be captured correctly."),
            "",
            T("ACTIVITY LOG"),
            "",
            T("Activity Log records detections, capture problems and automation events. Copy diagnostics can help with support."),
            "",
            T("PRIVACY AND GAME SAFETY"),
            "",
            T("Game Queue Notifier uses standard Windows APIs and does not read game memory, inject DLLs, modify game files or automate game input."),
            "",
            T("SUPPORT"),
            "",
            T("Game Queue Notifier is free. If you like it, you can support me through Buy Me a Coffee.")
        });
    }
}
