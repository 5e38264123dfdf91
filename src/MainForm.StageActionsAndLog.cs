/*
 * Handles what happens after a detection stage fires, and keeps the activity log. PerformStage
 * reads one stage's checkboxes, then in turn stops taskbar flashing through
 * StopTaskbarFlashingForStage, restores muted audio, plays the alert sound and shows a
 * notification. EnterPostStartModeIfNeeded re-arms image polling after the final stage, and
 * ScheduleExitAfterStage2 closes the application from a pool thread by way of the UI thread. Log
 * keeps English entries in activityLogEntries up to MaxActivityLogEntries and translates them only
 * when they are formatted for display; CaptureActivityLogView and RestoreActivityLogView keep the
 * reader's scroll position and selection while text is added or trimmed. Two reporters collapse
 * repeated messages into one summary every 30 seconds, and OnMainFormClosing tears down commands,
 * capture, audio, timers and handles in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;

public partial class MainForm : Form
{
    /// <summary>
    /// Acts only while monitoring with a visual Stage 1 detector. It sets postStartMode and resets
    /// the detector, then polls the window until the baseline image returns. The Stage 2 polling
    /// interval is used only when Stage 2 is enabled, is visual, has its own visual setting and
    /// watches a separate application; in every other case the Stage 1 interval applies.
    /// </summary>
    private void EnterPostStartModeIfNeeded()
    {
        if (!monitoring || !Stage1UsesVisual())
        {
            return;
        }

        postStartMode = true;
        ResetVisualDetector(true);
        postStartUsesStage2Visual = stage2EnabledCheck.Checked && Stage2UsesVisual() && stage2SeparateVisualCheck.Checked && UseDifferentStage2Application();
        int interval = postStartUsesStage2Visual ? (int)stage2IntervalNumeric.Value : (int)intervalNumeric.Value;
        UpdateMonitoringStatus("reset check");
        // A separate Stage 2 application that is not watched visually gives the screen timer
        // nothing to compare, so the timer is stopped and the method returns without re-arming it.
        if (stage2EnabledCheck.Checked && UseDifferentStage2Application() && !Stage2UsesVisual())
        {
            postStartUsesStage2Visual = false;
            screenTimer.Stop();
            Log("Post-final-stage mode is waiting for the Stage 2 application to exit before re-arming the Stage 1 visual detector.");
            return;
        }

        // The interval is set before Start, so the first tick already uses the post-start rate.
        screenTimer.Interval = interval;
        screenTimer.Start();
        Log("Post-final-stage mode enabled. Window image will be checked every " + interval + " ms until the baseline/menu returns.");
    }

    /// <summary>
    /// The wait runs on a thread-pool thread so the UI stays responsive during the delay. The exit
    /// itself is marshalled back with BeginInvoke, because the timer and Application.Exit belong to
    /// the UI thread.
    /// </summary>
    private void ScheduleExitAfterStage2()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            Thread.Sleep(3000);
            MethodInvoker exitNow = delegate {
                try
                {
                    // Clearing monitoring and stopping the timer first keeps a detection tick from
                    // running while the application shuts down.
                    monitoring = false;
                    screenTimer.Stop();
                    Application.Exit();
                }
                catch
                {
                }
            };

            try
            {
                // The form can be disposed while the pool thread sleeps. The empty catch covers a
                // dispose that happens between this check and BeginInvoke, which would otherwise
                // throw on a pool thread.
                if (this.IsDisposed)
                {
                    return;
                }

                this.BeginInvoke(exitNow);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Returns true only after a stop request was sent to a window that belongs to the chosen
    /// process. The process is looked up by name for a separate Stage 2 application. While
    /// monitoring it is looked up by the recorded PID, start time and name, so a reused PID does
    /// not match. Otherwise the currently selected target is used. The finally block always
    /// disposes the Process object, including on the early false returns.
    /// </summary>
    private bool StopTaskbarFlashingForStage(int stage, IntPtr preferredWindowHandle)
    {
        bool stage2UseSeparateApplication = stage == 2 && UseDifferentStage2Application();
        Process candidate = stage2UseSeparateApplication
            ? GetProcessForName(ConfiguredStage2ProcessName())
            : monitoring
                ? GetProcessForIdentity(monitoringTargetPid, monitoringTargetStartUtcTicks, targetProcessName)
                : GetTargetProcess();
        try
        {
            if (candidate == null)
            {
                return false;
            }

            // While monitoring, the window is resolved from the process alone; otherwise the
            // handle stored in the stage's combo selection serves as the hint.
            IntPtr windowHandle = monitoring
                ? ResolveMonitoringFlashWindow(candidate, stage2UseSeparateApplication)
                : ResolveFlashWindow(candidate, SelectedStageFlashWindow(stage));
            TaskbarWindowInfo windowInfo = TaskbarWindowInfo.Read(windowHandle);
            IntPtr targetedWindow = windowHandle;
            // A handle taken from a flash notification is used only if TaskbarFlashPolicy.Matches
            // accepts it against the candidate's PID and the resolved window's info; otherwise
            // nothing is stopped.
            if (preferredWindowHandle != IntPtr.Zero)
            {
                // Re-read the preferred window's identity immediately before stopping.
                TaskbarWindowInfo preferredInfo = TaskbarWindowInfo.Read(preferredWindowHandle);
                if (!TaskbarFlashPolicy.Matches(candidate.Id, windowInfo, preferredInfo))
                {
                    return false;
                }
                targetedWindow = preferredWindowHandle;
            }
            else if (windowInfo == null || windowInfo.ProcessId != candidate.Id)
            {
                return false;
            }

            ShellFlashWatcher.StopFlashing(targetedWindow);
            return true;
        }
        finally
        {
            if (candidate != null)
            {
                candidate.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns IntPtr.Zero when the relevant combo has no ProcessItem selected. The Stage 2 combo
    /// is used only when stage is 2 and Stage 2 watches a different application.
    /// </summary>
    private IntPtr SelectedStageFlashWindow(int stage)
    {
        ProcessItem selected = stage == 2 && UseDifferentStage2Application()
            ? stage2ApplicationCombo.SelectedItem as ProcessItem
            : processCombo.SelectedItem as ProcessItem;
        return selected != null ? selected.WindowHandle : IntPtr.Zero;
    }

    /// <summary>
    /// Any stage value other than 1 takes the Stage 2 settings. testOnly only adds the TEST prefix
    /// to the log line and is passed on to the notification; the flash, unmute and sound steps run
    /// the same way in a test.
    /// </summary>
    private void PerformStage(int stage, IntPtr hwnd, bool isTaskbarFlash, bool testOnly)
    {
        bool soundEnabled;
        string soundPath;
        bool stopFlash;
        bool unmute;

        if (stage == 1)
        {
            soundEnabled = stage1SoundCheck.Checked;
            soundPath = GetSelectedSoundPath(stage1SoundText, 1);
            stopFlash = stage1StopFlashCheck.Checked;
            unmute = stage1UnmuteCheck.Checked;
        }
        else
        {
            soundEnabled = stage2SoundCheck.Checked;
            soundPath = GetSelectedSoundPath(stage2SoundText, 2);
            stopFlash = stage2StopFlashCheck.Checked;
            unmute = stage2UnmuteCheck.Checked;
        }

        Log((testOnly ? "TEST " : "") + "Stage " + stage + " triggered.");

        if (stopFlash)
        {
            // When the stage was triggered by a taskbar flash, use the exact
            // notifying handle.
            IntPtr preferredWindow = isTaskbarFlash
                ? hwnd
                : IntPtr.Zero;
            bool stopped = StopTaskbarFlashingForStage(stage, preferredWindow);
            Log(stopped ? "Stop taskbar flashing request sent." : "No window available for the stop taskbar flashing request.");
        }

        if (unmute)
        {
            // The second argument is false here; shutdown passes true with a null target.
            RestoreOwnedAudio(AudioTargetForStage(stage), false);
        }

        if (soundEnabled)
        {
            // At 0% nothing is logged here, but PlayAsync is still called with a volume of 0.
            // ReportAudioStatus receives the playback outcome later.
            int playbackVolume = (int)alertVolumeNumeric.Value;
            if (playbackVolume > 0)
            {
                Log("Sound playback requested: " + soundPath + " at " + playbackVolume + "%.");
            }

            SoundTools.PlayAsync(ResolveSoundPath(soundPath), SelectedAudioEndpointId(), playbackVolume, ReportAudioStatus);
        }

        ShowWindowsNotification(stage, testOnly);
    }

    /// <summary>
    /// The pending capture is invalidated before the bitmap is released, and the field is nulled,
    /// so a second call only invalidates again.
    /// </summary>
    private void DisposeBaseline()
    {
        InvalidatePendingCapture();
        if (baselineBitmap != null)
        {
            baselineBitmap.Dispose();
            baselineBitmap = null;
        }
    }

    /// <summary>
    /// Writes one summary if any duplicates were held back, then clears the run. Resetting the
    /// timestamp to MinValue makes the next error of any text log in full.
    /// </summary>
    private void FlushRepeatedCaptureErrors()
    {
        if (suppressedCaptureFailureCount > 0)
        {
            Log("Repeated window capture failures: " + suppressedCaptureFailureCount + ".");
        }
        suppressedCaptureFailureCount = 0;
        lastCaptureFailureMessage = null;
        lastCaptureFailureLogUtc = DateTime.MinValue;
    }

    /// <summary>
    /// The first error, or a message that differs by ordinal comparison, is logged in full and
    /// starts a new run; a pending count from the old run is written out first. Repeats of the same
    /// text are only counted, and a summary is written once 30 s have passed since the last log.
    /// Example: the same error every second from t=0 logs the text at 0, then "Repeated window
    /// capture failures: 30." at t=30, and counting starts again.
    /// </summary>
    private void ReportWindowCaptureError(string message)
    {
        DateTime now = DateTime.UtcNow;
        if (lastCaptureFailureLogUtc == DateTime.MinValue
            || !string.Equals(message, lastCaptureFailureMessage, StringComparison.Ordinal))
        {
            FlushRepeatedCaptureErrors();
            lastCaptureFailureMessage = message;
            lastCaptureFailureLogUtc = now;
            Log("Window capture error: " + message);
            return;
        }

        suppressedCaptureFailureCount++;
        if ((now - lastCaptureFailureLogUtc).TotalSeconds >= RepeatedDetectionLogIntervalSeconds)
        {
            Log("Repeated window capture failures: " + suppressedCaptureFailureCount + ".");
            suppressedCaptureFailureCount = 0;
            lastCaptureFailureLogUtc = now;
        }
    }

    /// <summary>
    /// Also resets earlyStage2WindowStartTimestamp to 0, so the next report always starts a fresh
    /// window.
    /// </summary>
    private void FlushRepeatedEarlyStage2Signals()
    {
        if (suppressedEarlyStage2Count > 0)
        {
            Log("Early Stage 2 signals ignored: " + suppressedEarlyStage2Count + " more.");
        }
        suppressedEarlyStage2Count = 0;
        earlyStage2WindowStartTimestamp = 0;
        lastEarlyStage2LogUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Runs are keyed by firstStageTimestamp. A new Stage 1 trigger flushes the old count and
    /// starts a new run. The first early signal in a run logs the gap and the minimum; later ones
    /// are counted and summarised at most once per 30 s.
    /// </summary>
    private void ReportEarlyStage2Signal(int gapSeconds, int minSeconds)
    {
        DateTime now = DateTime.UtcNow;
        if (earlyStage2WindowStartTimestamp != firstStageTimestamp)
        {
            FlushRepeatedEarlyStage2Signals();
            earlyStage2WindowStartTimestamp = firstStageTimestamp;
        }

        if (lastEarlyStage2LogUtc == DateTime.MinValue)
        {
            Log("Detection ignored: " + gapSeconds + " s after Stage 1 (minimum is " + minSeconds + " s).");
            lastEarlyStage2LogUtc = now;
            return;
        }

        suppressedEarlyStage2Count++;
        if ((now - lastEarlyStage2LogUtc).TotalSeconds >= RepeatedDetectionLogIntervalSeconds)
        {
            Log("Early Stage 2 signals ignored: " + suppressedEarlyStage2Count + " more.");
            suppressedEarlyStage2Count = 0;
            lastEarlyStage2LogUtc = now;
        }
    }

    /// <summary>
    /// FollowEnd defaults to true, so with no log box or scroll binding a later restore simply
    /// jumps to the end. Otherwise it stays on the end only when nothing is selected and the view
    /// is near the bottom; a user reading older lines keeps their place.
    /// </summary>
    private ActivityLogViewState CaptureActivityLogView()
    {
        ActivityLogViewState view = new ActivityLogViewState();
        view.FollowEnd = true;
        if (logBox == null || logBox.IsDisposed || logScrollBinding == null)
        {
            return view;
        }

        view.SelectionStart = logBox.SelectionStart;
        view.SelectionLength = logBox.SelectionLength;
        view.FollowEnd = view.SelectionLength == 0 && logScrollBinding.IsNearBottom();
        view.FirstVisibleCharacter = logScrollBinding.FirstVisibleCharacterIndex();
        return view;
    }

    /// <summary>
    /// Positions are shifted left by removedCharacters and clamped to the current text. Example: a
    /// selection starting at 90 with length 20, after 100 characters were cut, becomes start 0 and
    /// end 10. Only the part that survived stays selected, and a selection wholly inside the
    /// removed text collapses to an empty one at 0.
    /// </summary>
    private void RestoreActivityLogView(ActivityLogViewState view, int removedCharacters)
    {
        if (logBox == null || logBox.IsDisposed)
        {
            return;
        }

        if (view.FollowEnd)
        {
            logBox.Select(logBox.TextLength, 0);
            logBox.ScrollToCaret();
            return;
        }

        int selectionStart = Math.Max(0, Math.Min(logBox.TextLength, view.SelectionStart - removedCharacters));
        int selectionEnd = Math.Max(
            selectionStart,
            Math.Min(logBox.TextLength, view.SelectionStart + view.SelectionLength - removedCharacters));
        int selectionLength = selectionEnd - selectionStart;
        logBox.Select(selectionStart, selectionLength);
        if (logScrollBinding != null)
        {
            logScrollBinding.RestoreFirstVisibleCharacterIndex(Math.Max(0, view.FirstVisibleCharacter - removedCharacters));
        }
    }

    /// <summary>
    /// Translation happens here at display time, so stored entries stay English. The timestamp is
    /// local time in 24-hour form, for example "[14:03:07] Stage 1 triggered.".
    /// </summary>
    private string FormatActivityLogEntry(ActivityLogEntry entry)
    {
        string message = ShouldTranslateActivityLog()
            ? TranslateActivityLogMessage(entry.EnglishMessage)
            : entry.EnglishMessage;
        return "[" + entry.Timestamp.ToString("HH:mm:ss") + "] " + message;
    }

    /// <summary>
    /// Cuts the oldest entries' text straight from the box and appends the incoming entry, which
    /// avoids reformatting the whole log. It must run before those entries leave
    /// activityLogEntries, because it reformats them to know what the box should start with. It
    /// returns false when the box does not begin with exactly that text, for example when
    /// formatting would now give a different result from what was shown. When every displayed entry
    /// is to be cut, the rebuilt prefix ends with a line break that the box lacks, so the match
    /// fails and Log rebuilds instead.
    /// </summary>
    private bool TryTrimActivityLogFromDisplayedText(int removeCount, ActivityLogEntry incoming, out int removedCharacters)
    {
        removedCharacters = 0;
        if (logBox == null || logBox.IsDisposed)
        {
            return false;
        }

        StringBuilder prefixBuilder = new StringBuilder();
        for (int i = 0; i < removeCount; i++)
        {
            prefixBuilder.Append(FormatActivityLogEntry(activityLogEntries[i]));
            prefixBuilder.Append(Environment.NewLine);
        }

        string currentText = logBox.Text;
        string displayedPrefix = prefixBuilder.ToString();
        if (!currentText.StartsWith(displayedPrefix, StringComparison.Ordinal))
        {
            // The displayed text may use bare line feeds.
            string normalizedPrefix = displayedPrefix.Replace("\r\n", "\n");
            if (!currentText.StartsWith(normalizedPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            // From here the normalized prefix is cut, so removedCharacters counts single-character
            // line feeds.
            displayedPrefix = normalizedPrefix;
        }

        // The view is captured before Text is replaced, because assigning Text drops the selection
        // and scroll position.
        ActivityLogViewState view = CaptureActivityLogView();
        removedCharacters = displayedPrefix.Length;
        string remainingHistory = currentText.Substring(removedCharacters);
        string incomingText = FormatActivityLogEntry(incoming);
        // The remaining text starts at the first kept entry. The new entry follows a line break,
        // or stands alone when nothing remains.
        logBox.Text = remainingHistory.Length == 0
            ? incomingText
            : remainingHistory + Environment.NewLine + incomingText;
        RestoreActivityLogView(view, removedCharacters);
        return true;
    }

    /// <summary>
    /// A null message is stored as an empty string. Once the cap is reached, the oldest batch is
    /// dropped first. Three paths follow: an in-place trim that has already written the new entry,
    /// a full rebuild that shifts the view by the counted characters, or a plain append when
    /// nothing was dropped.
    /// </summary>
    private void Log(string message)
    {
        ActivityLogEntry entry = new ActivityLogEntry();
        entry.Timestamp = DateTime.Now;
        entry.EnglishMessage = message == null ? "" : message;

        bool rebuildNeeded = false;
        bool trimmedFromDisplayedText = false;
        int removedDisplayedCharacters = 0;

        if (activityLogEntries.Count >= MaxActivityLogEntries)
        {
            // The batch is capped at the current count, so a batch size larger than the list
            // cannot overrun RemoveRange.
            int removeCount = Math.Min(ActivityLogTrimBatch, activityLogEntries.Count);
            if (logBox != null && !logBox.IsDisposed)
            {
                trimmedFromDisplayedText = TryTrimActivityLogFromDisplayedText(
                    removeCount,
                    entry,
                    out removedDisplayedCharacters);
                if (!trimmedFromDisplayedText)
                {
                    // Count the removed characters so that
                    // RebuildActivityLogDisplay preserves the viewport.
                    for (int i = 0; i < removeCount; i++)
                    {
                        // This estimate assumes each removed entry took its formatted text plus
                        // one Environment.NewLine, so RestoreActivityLogView can shift the
                        // selection by about the right amount after the rebuild.
                        removedDisplayedCharacters += FormatActivityLogEntry(activityLogEntries[i]).Length
                            + Environment.NewLine.Length;
                    }
                }
            }
            // Removal comes after both the trim attempt and the count, because each of them
            // formats the entries being removed.
            activityLogEntries.RemoveRange(0, removeCount);
            rebuildNeeded = true;
        }

        activityLogEntries.Add(entry);

        // After a successful in-place trim the box already holds the new entry, so neither a
        // rebuild nor an append runs. With no usable log box, trimmedFromDisplayedText stays false
        // and the rebuild returns at once.
        if (rebuildNeeded && !trimmedFromDisplayedText)
        {
            RebuildActivityLogDisplay(removedDisplayedCharacters);
        }
        else if (!rebuildNeeded)
        {
            AppendActivityLogEntryToDisplay(entry);
        }
    }

    /// <summary>
    /// A line break is added only when text already exists, so the box never starts with an empty
    /// line. Restoring with 0 keeps a reader's position or follows the end.
    /// </summary>
    private void AppendActivityLogEntryToDisplay(ActivityLogEntry entry)
    {
        if (logBox == null || logBox.IsDisposed || entry == null)
        {
            return;
        }

        ActivityLogViewState view = CaptureActivityLogView();
        if (logBox.TextLength > 0)
        {
            logBox.AppendText(Environment.NewLine);
        }
        logBox.AppendText(FormatActivityLogEntry(entry));
        RestoreActivityLogView(view, 0);
    }

    /// <summary>
    /// No entries were dropped, so the view is restored without shifting positions.
    /// </summary>
    private void RebuildActivityLogDisplay()
    {
        RebuildActivityLogDisplay(0);
    }

    /// <summary>
    /// Rebuilds the whole text from activityLogEntries through FormatActivityLogEntry, skipping
    /// null entries and joining the rest with line breaks. The view captured beforehand is then
    /// shifted by removedDisplayedCharacters.
    /// </summary>
    private void RebuildActivityLogDisplay(int removedDisplayedCharacters)
    {
        if (logBox == null || logBox.IsDisposed)
        {
            return;
        }

        ActivityLogViewState view = CaptureActivityLogView();
        StringBuilder b = new StringBuilder();
        for (int i = 0; i < activityLogEntries.Count; i++)
        {
            ActivityLogEntry entry = activityLogEntries[i];
            if (entry != null)
            {
                if (b.Length > 0) b.AppendLine("");
                b.Append(FormatActivityLogEntry(entry));
            }
        }
        logBox.Text = b.ToString();
        RestoreActivityLogView(view, removedDisplayedCharacters);
    }

    /// <summary>
    /// Uses the same layout as the display but always the stored English text, whatever the
    /// translation setting; null messages become empty.
    /// </summary>
    private string BuildCanonicalActivityLogText()
    {
        StringBuilder b = new StringBuilder();
        for (int i = 0; i < activityLogEntries.Count; i++)
        {
            ActivityLogEntry entry = activityLogEntries[i];
            if (entry != null)
            {
                if (b.Length > 0) b.AppendLine("");
                b.Append("[" + entry.Timestamp.ToString("HH:mm:ss") + "] " + (entry.EnglishMessage ?? ""));
            }
        }
        return b.ToString();
    }

    /// <summary>
    /// Formats with the translated template. If that template's placeholders do not fit the
    /// arguments, it falls back to formatting the English key, and if that fails too it returns the
    /// key unformatted. Example: a translation "{0} / {1}" given one argument throws a
    /// FormatException, so the English template is used instead.
    /// </summary>
    private string LogFormat(string key, params object[] args)
    {
        string template = T(key);
        try
        {
            return string.Format(template, args);
        }
        catch
        {
            try
            {
                return string.Format(key, args);
            }
            catch
            {
                return key;
            }
        }
    }

    /// <summary>
    /// First tries the whole message as a key; a T result that differs from the input counts as a
    /// translation. Otherwise it matches the message against the known English templates below,
    /// extracts the variable part and formats it into the translated template. A message that
    /// matches nothing is returned in English.
    /// </summary>
    private string TranslateActivityLogMessage(string english)
    {
        if (string.IsNullOrWhiteSpace(english))
        {
            return english ?? "";
        }

        string direct = T(english);
        if (!string.Equals(direct, english, StringComparison.Ordinal))
        {
            return direct;
        }

        string value;
        // Each check needs both the exact prefix and the exact suffix. General prefixes such as
        // "Stage " are told apart only by their suffixes.
        if (TryExtractLogValue(english, "Recovered configuration from backup: ", ". Please review your settings.", out value))
        {
            return LogFormat("Recovered configuration from backup: {0}. Please review your settings.", value);
        }

        if (TryExtractLogValue(english, "Loaded saved settings for ", ".", out value))
        {
            return LogFormat("Loaded saved settings for {0}.", value);
        }

        if (TryExtractLogValue(english, "Restored last selected game or application: ", ".", out value))
        {
            return LogFormat("Restored last selected game or application: {0}.", value);
        }

        if (TryExtractLogValue(english, "Selected ", ". Created a new default profile.", out value))
        {
            return LogFormat("Selected {0}. Created a new default profile.", value);
        }

        if (TryExtractLogValue(english, "Reset automatic profile to defaults for ", ".", out value))
        {
            return LogFormat("Reset automatic profile to defaults for {0}.", value);
        }

        if (TryExtractLogValue(english, "Disabled saved game-start background automation for ", ".", out value))
        {
            return LogFormat("Disabled saved game-start background automation for {0}.", value);
        }

        if (TryExtractLogValue(english, "Manual preset loaded: ", ".", out value))
        {
            return LogFormat("Manual preset loaded: {0}.", value);
        }

        if (TryExtractLogValue(english, "Manual preset deleted: ", ".", out value))
        {
            return LogFormat("Manual preset deleted: {0}.", value);
        }

        // An empty suffix always matches EndsWith, so these templates take everything after the
        // prefix as the value.
        if (TryExtractLogValue(english, "Could not save baseline: ", "", out value))
        {
            return LogFormat("Could not save baseline: {0}", value);
        }

        if (TryExtractLogValue(english, "Could not remove obsolete Stage 2 baseline: ", "", out value))
        {
            return LogFormat("Could not remove obsolete Stage 2 baseline: {0}", value);
        }

        if (TryExtractLogValue(english, "Stage 2 baseline capture failed: ", "", out value))
        {
            // The captured detail is also passed through T, so a detail that has its own
            // translation is shown translated inside the template.
            return LogFormat("Stage 2 baseline capture failed: {0}", T(value));
        }

        if (TryExtractLogValue(english, "Capture Health failed: ", "", out value))
        {
            return LogFormat("Capture Health failed: {0}", T(value));
        }

        if (TryExtractLogValue(english, "Repeated window capture failures: ", ".", out value))
        {
            return LogFormat("Repeated window capture failures: {0}.", value);
        }

        if (TryExtractLogValue(english, "Window capture error: ", "", out value))
        {
            return LogFormat("Window capture error: {0}", T(value));
        }

        if (TryExtractLogValue(english, "Could not open support page: ", "", out value))
        {
            return LogFormat("Could not open support page: {0}", value);
        }

        if (TryExtractLogValue(english, "Custom sound import failed: ", "", out value))
        {
            return LogFormat("Custom sound import failed: {0}", value);
        }

        if (TryExtractLogValue(english, "Stage 2 application detected: ", ".", out value))
        {
            return LogFormat("Stage 2 application detected: {0}.", value);
        }

        if (TryExtractLogValue(english, "Received game-start automation from the background helper for ", ".", out value))
        {
            return LogFormat("Received game-start automation from the background helper for {0}.", value);
        }

        if (TryExtractLogValue(english, "Automatic startup: notifier started minimized for ", ".", out value))
        {
            return LogFormat("Automatic startup: notifier started minimized for {0}.", value);
        }

        if (TryExtractLogValue(english, "Automatic game start ended before a usable main window appeared for ", ".", out value))
        {
            return LogFormat("Automatic game start ended before a usable main window appeared for {0}.", value);
        }

        if (TryExtractLogValue(english, "Imported custom notification sound: ", ".", out value))
        {
            return LogFormat("Imported custom notification sound: {0}.", value);
        }

        if (TryExtractLogValue(english, "Selected game or application exited: ", ". Closing Game Queue Notifier.", out value))
        {
            return LogFormat("Selected game or application exited: {0}. Closing Game Queue Notifier.", value);
        }

        if (TryExtractLogValue(english, "Monitoring started using ", ".", out value))
        {
            return LogFormat("Monitoring started using {0}.", T(value));
        }

        string second;
        // Two-value templates split the inner text at the last separator. Example: "Manual preset
        // saved: A for B for C." gives "A for B" and "C".
        if (TryExtractLogValues(
            english,
            "Game-start automation ignored for ",
            ": simultaneous startup is already owned by ",
            ".",
            out value,
            out second))
        {
            return LogFormat("Game-start automation ignored for {0}: simultaneous startup is already owned by {1}.", value, second);
        }

        if (TryExtractLogValues(english, "Manual preset saved: ", " for ", ".", out value, out second))
        {
            return LogFormat("Manual preset saved: {0} for {1}.", value, second);
        }

        if (TryExtractLogValue(english, "Saved Stage ", " baseline size no longer matches its region; recapture it.", out value))
        {
            return LogFormat("Saved Stage {0} baseline size no longer matches its region; recapture it.", value);
        }

        if (TryExtractLogValue(
            english,
            "The saved Stage ",
            " baseline is from an older version. Capture it again for this area; the old image is kept.",
            out value))
        {
            return LogFormat("The saved Stage {0} baseline is from an older version. Capture it again for this area; the old image is kept.", value);
        }

        if (TryExtractLogValue(english, "Loaded saved Stage ", " baseline.", out value))
        {
            return LogFormat("Loaded saved Stage {0} baseline.", value);
        }

        if (TryExtractLogValues(english, "Could not load Stage ", " baseline: ", "", out value, out second))
        {
            return LogFormat("Could not load Stage {0} baseline: {1}", value, second);
        }

        if (TryExtractLogValue(
            english,
            "Automatic game start: ",
            " is running, but its visible main window is not ready yet. The notifier will keep waiting while the process is running.",
            out value))
        {
            return LogFormat("Automatic game start: {0} is running, but its visible main window is not ready yet. The notifier will keep waiting while the process is running.", value);
        }

        if (TryExtractLogValues(english, "Audio restore requested. Audio sessions changed: ", ". Pending restores: ", ".", out value, out second))
        {
            return LogFormat("Audio restore requested. Audio sessions changed: {0}. Pending restores: {1}.", value, second);
        }

        if (TryExtractLogValue(english, "Automatic startup: mute-on-game-start enabled for ", ".", out value))
        {
            return LogFormat("Automatic startup: mute-on-game-start enabled for {0}.", value);
        }

        if (TryExtractLogValues(english, "Automatic startup: muted ", ". Audio sessions changed: ", ".", out value, out second))
        {
            return LogFormat("Automatic startup: muted {0}. Audio sessions changed: {1}.", value, second);
        }

        if (TryExtractLogValue(
            english,
            "Automatic startup: mute was requested for ",
            ", but no unmuted audio session became available within 30 seconds.",
            out value))
        {
            return LogFormat("Automatic startup: mute was requested for {0}, but no unmuted audio session became available within 30 seconds.", value);
        }

        if (TryExtractLogValues(
            english,
            "Game-start automation selected the best visible window for ",
            " (PID ",
            ").",
            out value,
            out second))
        {
            return LogFormat("Game-start automation selected the best visible window for {0} (PID {1}).", value, second);
        }

        if (TryExtractLogValue(english, "Stage ", " notification sound restored to default.", out value))
        {
            return LogFormat("Stage {0} notification sound restored to default.", value);
        }

        if (TryExtractLogValues(english, "Manual mute requested for ", ". Audio sessions changed: ", ".", out value, out second))
        {
            return LogFormat("Manual mute requested for {0}. Audio sessions changed: {1}.", value, second);
        }

        if (TryExtractLogValue(english, "Early Stage 2 signals ignored: ", " more.", out value))
        {
            return LogFormat("Early Stage 2 signals ignored: {0} more.", value);
        }

        if (TryExtractLogValues(english, "Detection ignored: ", " s after Stage 1 (minimum is ", " s).", out value, out second))
        {
            return LogFormat("Detection ignored: {0} s after Stage 1 (minimum is {1} s).", value, second);
        }

        if (TryExtractLogValues(english, "Sound playback requested: ", " at ", "%.", out value, out second))
        {
            return LogFormat("Sound playback requested: {0} at {1}%.", value, second);
        }

        if (TryExtractLogValues(english, "Sound played: ", " at ", "%.", out value, out second))
        {
            return LogFormat("Sound played: {0} at {1}%.", value, second);
        }

        // The path, and the file name with the reason of a failure, stay as they are.
        if (TryExtractLogValue(english, "Sound file not found: ", "", out value))
        {
            return LogFormat("Sound file not found: {0}", value);
        }

        if (TryExtractLogValue(english, "Sound playback failed: ", "", out value))
        {
            return LogFormat("Sound playback failed: {0}", value);
        }

        // Same result as TryExtractLogValue with the suffix ")."; the two trailing characters are
        // cut by hand. Example: "(difference 12.5)." gives "12.5".
        if (english.StartsWith("Capture Health: frames are updating (difference ", StringComparison.Ordinal)
            && english.EndsWith(").", StringComparison.Ordinal))
        {
            value = english.Substring(
                "Capture Health: frames are updating (difference ".Length,
                english.Length - "Capture Health: frames are updating (difference ".Length - 2);
            return LogFormat("Capture Health: frames are updating (difference {0}).", value);
        }

        if (TryExtractLogValue(english, "Application list refreshed (visible windows: ", ").", out value))
        {
            return LogFormat("Application list refreshed (visible windows: {0}).", value);
        }

        if (english.StartsWith("Mute-on-start requested. Audio sessions changed: ", StringComparison.Ordinal)
            && english.EndsWith(".", StringComparison.Ordinal))
        {
            value = english.Substring(
                "Mute-on-start requested. Audio sessions changed: ".Length,
                english.Length - "Mute-on-start requested. Audio sessions changed: ".Length - 1);
            return LogFormat("Mute-on-start requested. Audio sessions changed: {0}.", value);
        }

        if (english.StartsWith("Unmute requested. Audio sessions changed: ", StringComparison.Ordinal)
            && english.EndsWith(".", StringComparison.Ordinal))
        {
            value = english.Substring(
                "Unmute requested. Audio sessions changed: ".Length,
                english.Length - "Unmute requested. Audio sessions changed: ".Length - 1);
            return LogFormat("Unmute requested. Audio sessions changed: {0}.", value);
        }

        if (english.StartsWith("Stage ", StringComparison.Ordinal) && english.EndsWith(" triggered.", StringComparison.Ordinal))
        {
            value = english.Substring("Stage ".Length, english.Length - "Stage ".Length - " triggered.".Length);
            return LogFormat("Stage {0} triggered.", value);
        }

        if (english.StartsWith("TEST Stage ", StringComparison.Ordinal) && english.EndsWith(" triggered.", StringComparison.Ordinal))
        {
            value = english.Substring("TEST Stage ".Length, english.Length - "TEST Stage ".Length - " triggered.".Length);
            return LogFormat("TEST Stage {0} triggered.", value);
        }

        if (english.StartsWith("Stage 2 visual detector activated. Checking every ", StringComparison.Ordinal)
            && english.EndsWith(" ms.", StringComparison.Ordinal))
        {
            value = english.Substring(
                "Stage 2 visual detector activated. Checking every ".Length,
                english.Length - "Stage 2 visual detector activated. Checking every ".Length - " ms.".Length);
            return LogFormat("Stage 2 visual detector activated. Checking every {0} ms.", value);
        }

        // Two versions of the post-final-stage message are handled, one in milliseconds and one in
        // seconds; the message logged by EnterPostStartModeIfNeeded matches this one.
        if (english.StartsWith("Post-final-stage mode enabled. Window image will be checked every ", StringComparison.Ordinal)
            && english.EndsWith(" ms until the baseline/menu returns.", StringComparison.Ordinal))
        {
            value = english.Substring(
                "Post-final-stage mode enabled. Window image will be checked every ".Length,
                english.Length - "Post-final-stage mode enabled. Window image will be checked every ".Length - " ms until the baseline/menu returns.".Length);
            return LogFormat("Post-final-stage mode enabled. Window image will be checked every {0} ms until the baseline/menu returns.", value);
        }

        if (english.StartsWith("Post-final-stage mode enabled. Window image will be checked every ", StringComparison.Ordinal)
            && english.EndsWith(" seconds until the baseline/menu returns.", StringComparison.Ordinal))
        {
            value = english.Substring(
                "Post-final-stage mode enabled. Window image will be checked every ".Length,
                english.Length - "Post-final-stage mode enabled. Window image will be checked every ".Length - " seconds until the baseline/menu returns.".Length);
            return LogFormat("Post-final-stage mode enabled. Window image will be checked every {0} seconds until the baseline/menu returns.", value);
        }

        if (english.StartsWith("Baseline/menu detected. Post-final-stage mode ended; normal image polling restored to ", StringComparison.Ordinal)
            && english.EndsWith(" ms.", StringComparison.Ordinal))
        {
            value = english.Substring(
                "Baseline/menu detected. Post-final-stage mode ended; normal image polling restored to ".Length,
                english.Length - "Baseline/menu detected. Post-final-stage mode ended; normal image polling restored to ".Length - " ms.".Length);
            return LogFormat("Baseline/menu detected. Post-final-stage mode ended; normal image polling restored to {0} ms.", value);
        }

        return english;
    }

    /// <summary>
    /// On failure value is left as "" and false is returned. The negative-length check covers a
    /// text where prefix and suffix overlap. Example: "Loaded saved Stage baseline." with prefix
    /// "Loaded saved Stage " (19) and suffix " baseline." (10) has length 28, and 28 - 19 - 10 =
    /// -1.
    /// </summary>
    private bool TryExtractLogValue(string text, string prefix, string suffix, out string value)
    {
        value = "";
        if (text == null || !text.StartsWith(prefix, StringComparison.Ordinal) || !text.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        int length = text.Length - prefix.Length - suffix.Length;
        if (length < 0)
        {
            return false;
        }

        value = text.Substring(prefix.Length, length);
        return true;
    }

    /// <summary>
    /// Works like TryExtractLogValue, then splits the inner text at the last occurrence of
    /// separator. If the separator is missing, it returns false with both outputs set to "".
    /// </summary>
    private bool TryExtractLogValues(string text, string prefix, string separator, string suffix, out string first, out string second)
    {
        first = "";
        second = "";
        if (text == null || !text.StartsWith(prefix, StringComparison.Ordinal) || !text.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        int innerLength = text.Length - prefix.Length - suffix.Length;
        if (innerLength < 0)
        {
            return false;
        }

        string inner = text.Substring(prefix.Length, innerLength);
        int separatorIndex = inner.LastIndexOf(separator, StringComparison.Ordinal);
        if (separatorIndex < 0)
        {
            return false;
        }

        first = inner.Substring(0, separatorIndex);
        second = inner.Substring(separatorIndex + separator.Length);
        return true;
    }

    /// <summary>
    /// Dispatching is turned off and the inbox closed first, so no command runs during teardown.
    /// The pending capture is invalidated before the capture queue is disposed. Audio still
    /// recorded as muted is restored before the tracker is disposed, and the finally block disposes
    /// the tracker even if the restore throws. From the lock onward, each cleanup sits in its own
    /// try/catch so one failure does not skip the rest.
    /// </summary>
    private void OnMainFormClosing(object sender, FormClosingEventArgs e)
    {
        commandDispatchReady = false;
        commandInbox.Close();
        if (commandServer != null)
        {
            commandServer.Dispose();
        }

        InvalidatePendingCapture();
        captureQueue.Dispose();
        if (capturePollTimer != null)
        {
            capturePollTimer.Stop();
            capturePollTimer.Dispose();
        }
        CancelStartupGameMute(null);
        try
        {
            if (audioMuteTracker.PendingCount > 0)
            {
                RestoreOwnedAudio(null, true);
            }
        }
        finally
        {
            audioMuteTracker.Dispose();
        }

        // Closing state is changed under watcherSyncGate. The generation is incremented so it
        // differs from any value taken before closing, and pending error display and rerun
        // requests are dropped.
        lock (watcherSyncGate)
        {
            mainFormClosing = true;
            watcherSyncGeneration++;
            pendingWatcherSyncShowError = false;
            watcherSyncRerunRequested = false;
        }
        try
        {
            if (watcherSyncTimer != null)
            {
                watcherSyncTimer.Stop();
            }
        }
        catch
        {
        }

        try
        {
            // The profile is saved before BeginFinalWatcherSyncForShutdown, so the settings are
            // already saved when the final sync starts.
            if (autoSaveProfilesCheck.Checked && !string.IsNullOrWhiteSpace(loadedProfileProcessName))
            {
                SaveProfileForProcessName(loadedProfileProcessName, false);
            }
        }
        catch
        {
        }

        BeginFinalWatcherSyncForShutdown();

        try
        {
            if (quickStartOverlay != null)
            {
                // The field is cleared before the panel is removed and disposed, so other code
                // reading quickStartOverlay finds no panel that is being disposed.
                Panel overlay = quickStartOverlay;
                quickStartOverlay = null;
                this.Controls.Remove(overlay);
                overlay.Dispose();
            }
        }
        catch
        {
        }

        try
        {
            screenTimer.Stop();
        }
        catch
        {
        }

        try
        {
            if (gameLifecycleTimer != null)
            {
                gameLifecycleTimer.Stop();
            }
        }
        catch
        {
        }

        try
        {
            if (processRefreshTimer != null)
            {
                processRefreshTimer.Stop();
            }
        }
        catch
        {
        }

        try
        {
            if (startupResolveTimer != null)
            {
                startupResolveTimer.Stop();
            }
        }
        catch
        {
        }

        try
        {
            if (startupMuteTimer != null)
            {
                startupMuteTimer.Stop();
            }
        }
        catch
        {
        }

        try
        {
            // The filter is removed from the application's message loop before it is disposed, so
            // the loop holds no reference to a disposed filter.
            if (disabledToolTipFilter != null)
            {
                Application.RemoveMessageFilter(disabledToolTipFilter);
                disabledToolTipFilter.Dispose();
                disabledToolTipFilter = null;
            }
        }
        catch
        {
        }

        try
        {
            if (disabledHelpToolTip != null)
            {
                disabledHelpToolTip.Dispose();
                disabledHelpToolTip = null;
            }
        }
        catch
        {
        }

        try
        {
            DisposeBaseline();
        }
        catch
        {
        }

        try
        {
            DisposeStage2Baseline();
        }
        catch
        {
        }

        try
        {
            if (notifyIcon != null)
            {
                // Hiding the tray icon before disposing it removes it from the notification area
                // right away.
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
            }
        }
        catch
        {
        }

        try
        {
            if (applicationIcon != null)
            {
                // Clear the form reference before releasing the icon.
                Icon = null;
                applicationIcon.Dispose();
                applicationIcon = null;
            }
        }
        catch
        {
        }

        try
        {
            if (shellWatcher != null)
            {
                shellWatcher.Dispose();
            }
        }
        catch
        {
        }
    }

    private void OnLocalCommandReceived(object sender, EventArgs e)
    {
        ScheduleLocalCommandDrain();
    }

    private void OnLanguageCheckRequested(object sender, EventArgs e)
    {
        QueueLanguageWarningIfNeeded();
    }

    /// <summary>
    /// Commands that arrived earlier are held until startup storage notices and the startup request
    /// are handled. dispatch is then enabled and the backlog drained, before the language warning
    /// and first-run onboarding are queued.
    /// </summary>
    private void OnMainFormShown(object sender, EventArgs e)
    {
        ShowStorageHealthWarningIfNeeded(); ShowStorageRecoveryNoticeIfNeeded();
        TryHandleStartupRequest();
        commandDispatchReady = true;
        DrainLocalCommands();
        QueueLanguageWarningIfNeeded();
        MaybeShowFirstRunOnboarding();
    }

    /// <summary>
    /// Only English text and the local time are stored; the translated form is produced each time
    /// the entry is displayed.
    /// </summary>
    private class ActivityLogEntry
    {
        public DateTime Timestamp;
        public string EnglishMessage;
    }

    private sealed class CaptureUiContext
    {
        public CapturePurpose Purpose;
        public int Revision;
        public bool Stage2Region;
        public bool Monitoring;
        public bool Waiting;
        public bool PostStart;
        public bool PostStartStage2;
        public long FirstStage;
        public long LastAccepted;
        public int ProcessId;
        public long StartUtcTicks;
        public string ProcessName;
        public IntPtr Window;
        public Rectangle Region;
        public Bitmap BaselineOwner;
        public string ProfileKey;
        public string Stage2Target;
        public string Configuration;
        public int SelectedProcessId;
        public long SelectedStartUtcTicks;
    }

    /// <summary>
    /// Character offsets into the log box's text. When FollowEnd is set, restoring ignores the
    /// other fields and moves to the end.
    /// </summary>
    private struct ActivityLogViewState
    {
        public bool FollowEnd;
        public int FirstVisibleCharacter;
        public int SelectionStart;
        public int SelectionLength;
    }
}
