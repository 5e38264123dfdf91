/*
 * Watches for queue signals from three sources: a lifecycle timer, shell flash events and a
 * screen-capture timer, and sends every accepted signal to HandleDetection. Visual checks run in
 * the background: OnScreenTimer starts a capture through captureQueue together with a snapshot of
 * the form's state. OnCapturePoll later drops any result whose snapshot no longer matches, and
 * otherwise applies it as a monitoring sample, a health test or a new baseline. HandleDetection
 * moves between Stage 1, the Stage 2 time window and post-final-stage mode, using Stopwatch
 * timestamps for debouncing. The lifecycle timer expires Stage 2 windows, follows a separate Stage
 * 2 application, and stops monitoring or closes the notifier once the tracked process has been
 * gone for a grace period.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;
using System.Management;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class MainForm : Form {
    /// <summary>
    /// Returns true only when it actually stopped monitoring. The selected game must be seen
    /// missing on two checks at least 5 seconds apart. Every early return that finds the game, or
    /// finds the check does not apply, clears monitoringTargetMissingSinceUtc, so the grace period
    /// starts over. Example: the first missing tick records the time and returns false, a tick 2 s
    /// later returns false, and the first tick 5 s or more after the recorded time stops
    /// monitoring.
    /// </summary>
    private bool StopMonitoringIfSelectedApplicationExited() {
        if (!monitoring || string.IsNullOrWhiteSpace(targetProcessName)) {
            monitoringTargetMissingSinceUtc = DateTime.MinValue;
            return false;
        }
        // During a Stage 2 handoff the marker is cleared, so a short absence while the handoff
        // happens does not count toward the 5-second grace period.
        if (ShouldDeferMonitoringStopForStage2Handoff()) {
            monitoringTargetMissingSinceUtc = DateTime.MinValue;
            return false;
        }

        if (UseDifferentStage2Application()) {
            string stage2Name = ConfiguredStage2ProcessName();
            // Stage 2 counts as the lifecycle target only when the tracked process is that exact
            // instance: the same pid, the same start ticks and the same normalized name. A reused
            // pid with a different start time does not match.
            bool trackingStage2 = monitoringStage2Pid != 0
                && lifecycleTrackedPid == monitoringStage2Pid
                && lifecycleTrackedStartUtcTicks == monitoringStage2StartUtcTicks
                && !string.IsNullOrWhiteSpace(stage2Name)
                && !string.IsNullOrWhiteSpace(lifecycleTrackedProcessName)
                && string.Equals(NormalizeProcessName(lifecycleTrackedProcessName), NormalizeProcessName(stage2Name), StringComparison.OrdinalIgnoreCase);
            if (trackingStage2) {
                if (IsMonitoringStage2Running()) {
                    monitoringTargetMissingSinceUtc = DateTime.MinValue;
                    return false;
                }
                // The Stage 2 application has gone but the game is still running, so lifecycle
                // tracking moves back to the game instance and later ticks follow the game.
                if (IsMonitoringTargetRunning()) {
                    SetLifecycleTarget(targetProcessName, monitoringTargetPid, monitoringTargetStartUtcTicks, true);
                    monitoringTargetMissingSinceUtc = DateTime.MinValue;
                    return false;
                }
            }
        }

        if (IsMonitoringTargetRunning()) {
            monitoringTargetMissingSinceUtc = DateTime.MinValue;
            return false;
        }
        // The first missing observation only starts the clock. Stopping needs a later tick that is
        // still past the threshold.
        if (monitoringTargetMissingSinceUtc == DateTime.MinValue) {
            monitoringTargetMissingSinceUtc = DateTime.UtcNow;
            return false;
        }
        if ((DateTime.UtcNow - monitoringTargetMissingSinceUtc).TotalSeconds < MonitoringTargetExitGraceSeconds) {
            return false;
        }

        // The marker is cleared before stopping, so the next monitoring session starts with a
        // fresh grace period. The process list and the Stage 2 choices are refreshed after the
        // stop.
        monitoringTargetMissingSinceUtc = DateTime.MinValue;
        StopMonitoring("Monitoring stopped.");
        RefreshProcessList(false, false);
        RefreshStage2ApplicationChoices();
        return true;
    }

    /// <summary>
    /// Runs the periodic checks in a fixed order: Stage 1 replacement, Stage 2 window expiry, flash
    /// re-arm status, Stage 2 application exit, resuming the visual reset check, and finally either
    /// stopping monitoring or closing the notifier. The two exit paths are exclusive and depend on
    /// closeNotifierOnGameExitCheck.
    /// </summary>
    private void OnGameLifecycleTimer(object sender, EventArgs e) {
        if (StopIfStage1WasReplacedDuringHandoff()) {
            return;
        }
        if (monitoring && waitingForSecondStage) {
            UpdateStage2ProcessHandoff();
            // Elapsed seconds are compared with the whole-second maximum using a strict
            // greater-than. With a maximum of 60, the window is still open at 60.0 s and expires
            // at 60.1 s.
            if (firstStageTimestamp != 0 && ElapsedDetectionSeconds(firstStageTimestamp) > (int)stage2MaxNumeric.Value) {
                ResetExpiredStage2Window("Stage 2 time window expired. Returned to Stage 1.");
            }
        }
        if (monitoring && monitoringPhaseKey == "Stage 1 in {0} s") {
            UpdateStage1FlashRearmStatus();
        }
        // Applies only when the notifier is not set to close on game exit. A Stage 2 application
        // that was seen running must be missing for 3 seconds, measured across separate ticks,
        // before post-start mode falls back to Stage 1.
        if (monitoring && postStartMode && UseDifferentStage2Application() && stage2TargetWasRunning
            && (closeNotifierOnGameExitCheck == null || !closeNotifierOnGameExitCheck.Checked)) {
            if (IsMonitoringStage2Running()) {
                stage2TargetMissingSinceUtc = DateTime.MinValue;
            } else if (stage2TargetMissingSinceUtc == DateTime.MinValue) {
                stage2TargetMissingSinceUtc = DateTime.UtcNow;
            } else if ((DateTime.UtcNow - stage2TargetMissingSinceUtc).TotalSeconds >= 3.0) {
                stage2TargetWasRunning = false;
                stage2TargetMissingSinceUtc = DateTime.MinValue;
                // With a visual Stage 1 the detector is reset with requireBaseline true, so the
                // Stage 1 image must match its baseline again before another signal. Screen
                // polling resumes only while the game is running.
                if (Stage1UsesVisual()) {
                    postStartUsesStage2Visual = false;
                    ResetVisualDetector(true);
                    screenTimer.Interval = (int)intervalNumeric.Value;
                    if (IsMonitoringTargetRunning()) {
                        screenTimer.Start();
                        UpdateMonitoringStatus("reset check");
                        Log("Stage 2 application exited. Stage 1 visual reset check resumed.");
                    } else {
                        screenTimer.Stop();
                        UpdateMonitoringStatus("reset check");
                    }
                } else {
                    // Without a visual Stage 1, post-start mode ends at once and screen polling
                    // stops, because Stage 1 is detected from taskbar flashes.
                    postStartMode = false;
                    postStartUsesStage2Visual = false;
                    screenTimer.Stop();
                    UpdateMonitoringStatus("Stage 1");
                    Log("Stage 2 application exited. Returned to the Stage 1 detector.");
                }
            }
        }
        // Restarts the Stage 1 visual reset check when the screen timer was left stopped because
        // the game was not running, and the game is now back while the Stage 2 application is not
        // running.
        if (monitoring && postStartMode && UseDifferentStage2Application() && !stage2TargetWasRunning
            && Stage1UsesVisual() && IsMonitoringTargetRunning()
            && screenTimer != null && !screenTimer.Enabled) {
            postStartUsesStage2Visual = false;
            ResetVisualDetector(true);
            screenTimer.Interval = (int)intervalNumeric.Value;
            screenTimer.Start();
            UpdateMonitoringStatus("reset check");
        }
        bool closeNotifierOnExit = closeNotifierOnGameExitCheck != null && closeNotifierOnGameExitCheck.Checked;
        // When the notifier closes on game exit, the lifecycle anchor moves to the running Stage 2
        // application. Its pid and start ticks are used, so the close follows that exact instance.
        if (closeNotifierOnExit && monitoring && postStartMode && UseDifferentStage2Application()
            && stage2TargetWasRunning) {
            string stage2Name = ConfiguredStage2ProcessName();
            if (!string.IsNullOrWhiteSpace(stage2Name) && IsMonitoringStage2Running()) {
                SetLifecycleTarget(stage2Name, monitoringStage2Pid, monitoringStage2StartUtcTicks, true);
            }
        }
        // A true result means monitoring was just stopped, and the rest of the tick would act on
        // stale state.
        if (!closeNotifierOnExit) {
            if (StopMonitoringIfSelectedApplicationExited()) {
                return;
            }
        }
        if (!closeNotifierOnExit || string.IsNullOrWhiteSpace(lifecycleTrackedProcessName)) {
            lifecycleMissingTimestamp = 0;
            return;
        }
        // While waiting for a Stage 2 application that has not started yet, the tracked process
        // being absent does not count toward closing the notifier.
        if (monitoring && waitingForSecondStage && UseDifferentStage2Application() && !stage2TargetWasRunning) {
            lifecycleMissingTimestamp = 0;
            return;
        }
        if (IsLifecycleTargetRunning()) {
            lifecycleMissingTimestamp = 0;
            lifecycleGameWasRunning = true;
            return;
        }
        // A target that has not been seen running by this timer never starts the close countdown.
        if (!lifecycleGameWasRunning) {
            return;
        }

        // Uses the same two-step grace as the stop path, but with Stopwatch ticks: the first miss
        // records a timestamp, and the notifier closes on the first tick at least 5 seconds after
        // it.
        if (lifecycleMissingTimestamp == 0) {
            lifecycleMissingTimestamp = Stopwatch.GetTimestamp();
            return;
        }
        if (ElapsedDetectionSeconds(lifecycleMissingTimestamp) < LifecycleTargetExitGraceSeconds) {
            return;
        }
        CloseNotifierForTrackedGameExit();
    }

    /// <summary>
    /// Resolves which window of the process to use. The preferred window is returned if it still
    /// belongs to the process. Otherwise Refresh discards the cached process data and the current
    /// main window is checked the same way. When neither belongs to the process, or anything throws
    /// (for example because the process has exited), it returns IntPtr.Zero.
    /// </summary>
    private static IntPtr ResolveFlashWindow(Process process, IntPtr preferredWindow) {
        if (process == null) return IntPtr.Zero;
        try {
            TaskbarWindowInfo preferred = TaskbarWindowInfo.Read(preferredWindow);
            if (preferred != null && preferred.ProcessId == process.Id) {
                return preferredWindow;
            }
            process.Refresh();
            IntPtr mainWindow = process.MainWindowHandle;
            TaskbarWindowInfo main = TaskbarWindowInfo.Read(mainWindow);
            return main != null && main.ProcessId == process.Id
                ? mainWindow
                : IntPtr.Zero;
        } catch {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Starts from the cached window for the active stage. For a separate Stage 2 with no cached
    /// window, it uses the window from the Stage 2 combo selection, but only if the pid and start
    /// ticks both match this process. The result is written back to the cache, so an unresolved
    /// window clears it.
    /// </summary>
    private IntPtr ResolveMonitoringFlashWindow(Process process, bool separateStage2) {
        IntPtr preferredWindow = separateStage2 ? monitoringStage2Window : monitoringTargetWindow;
        if (separateStage2 && preferredWindow == IntPtr.Zero) {
            ProcessItem selectedStage2 = stage2ApplicationCombo.SelectedItem as ProcessItem;
            if (selectedStage2 != null
                && selectedStage2.ProcessId == process.Id
                && selectedStage2.StartUtcTicks == ProcessStartUtcTicks(process)) {
                preferredWindow = selectedStage2.WindowHandle;
            }
        }
        IntPtr resolved = ResolveFlashWindow(process, preferredWindow);
        if (separateStage2) monitoringStage2Window = resolved;
        else monitoringTargetWindow = resolved;
        return resolved;
    }

    /// <summary>
    /// A flash is acted on only while monitoring in Taskbar Flash mode outside post-start mode, and
    /// only from the process currently being watched. During a separate-application Stage 2 wait
    /// that is the Stage 2 process; otherwise it is the exact Stage 1 instance found by pid, start
    /// ticks and name.
    /// </summary>
    private void OnShellFlash(object sender, FlashEventArgs e) {
        if (!monitoring) {
            return;
        }
        if (postStartMode) {
            return;
        }
        if (StopIfStage1WasReplacedDuringHandoff()) {
            return;
        }
        if (detectorCombo.SelectedItem == null || ActiveDetectionMode() != "Taskbar Flash") {
            return;
        }
        bool separateStage2 = waitingForSecondStage && UseDifferentStage2Application();
        // The Process is disposed when the using block ends, before HandleDetection runs. Only the
        // window handle from the event is passed on.
        using (Process process = separateStage2 ? GetStage2MonitoringProcess() : GetProcessForIdentity(monitoringTargetPid, monitoringTargetStartUtcTicks, targetProcessName)) {
            if (process == null || process.Id != e.ProcessId) {
                return;
            }
            IntPtr validatedFlashWindow = ResolveMonitoringFlashWindow(process, separateStage2);
            // The flash passes only if TaskbarFlashPolicy.Matches accepts the validated window and
            // the window that raised the event for this process id.
            if (!TaskbarFlashPolicy.Matches(process.Id, TaskbarWindowInfo.Read(validatedFlashWindow), TaskbarWindowInfo.Read(e.WindowHandle))) {
                return;
            }
        }
        HandleDetection(e.WindowHandle, true);
    }
    /// <summary>
    /// Raising captureRevision makes every context captured earlier fail CaptureContextIsCurrent,
    /// so a result still in flight is dropped. Clearing the fingerprint makes the next health
    /// reading report "captured" rather than static or OK.
    /// </summary>
    private void InvalidatePendingCapture() {
        captureRevision++;
        pendingCapture = null;
        haveCaptureFingerprint = false;
        captureQueue.Invalidate();
    }

    /// <summary>
    /// Every visual reset also drops any pending capture, so a frame taken under the old detector
    /// state cannot reach the new one.
    /// </summary>
    private void ResetVisualDetector(bool requireBaseline) {
        InvalidatePendingCapture();
        screenDetector.Reset(requireBaseline);
    }

    /// <summary>
    /// Joins every setting that affects how a capture is interpreted. If any of them changes while
    /// a capture is running, the key differs and the result is discarded. Numbers use the invariant
    /// culture so the key does not depend on locale.
    /// </summary>
    private string CaptureConfigurationKey() {
        return string.Join("|", new string[]{
            SelectedDetectorMode(),
            EffectiveStage2DetectionMode(),
            stage2EnabledCheck.Checked.ToString(),
            stage2DifferentApplicationCheck.Checked.ToString(),
            stage2SeparateVisualCheck.Checked.ToString(),
            thresholdNumeric.Value.ToString(CultureInfo.InvariantCulture),
            intervalNumeric.Value.ToString(CultureInfo.InvariantCulture),
            stage2ThresholdNumeric.Value.ToString(CultureInfo.InvariantCulture),
            stage2IntervalNumeric.Value.ToString(CultureInfo.InvariantCulture),
            stage2MinNumeric.Value.ToString(CultureInfo.InvariantCulture),
            stage2MaxNumeric.Value.ToString(CultureInfo.InvariantCulture),
            explicitlyChosenStage2Pid.ToString(CultureInfo.InvariantCulture),
            explicitlyChosenStage2StartUtcTicks.ToString(CultureInfo.InvariantCulture)
        });
    }
    /// <summary>
    /// Starts one background capture and returns true only if it was queued. The method owns the
    /// process argument and always disposes it in finally, so callers must not use it afterwards.
    /// When the queue is busy or the form is closing, nothing starts. showMessage chooses between a
    /// dialog and the inline status for reporting.
    /// </summary>
    private bool StartCaptureOperation(CapturePurpose purpose, bool stage2Region, Process process,
                                       Rectangle region, Bitmap sourceBaseline, bool showMessage) {
        WindowCaptureRequest request = null;
        bool started = false;
        try {
            if (mainFormClosing || captureQueue.IsBusy) {
                if (showMessage) {
                    ShowAppDialog(T("Image capture is still busy. Wait for it to finish, or restart GQN if the target is not responding."),
                                  T("Capture Health"),
                                  MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }
            // A missing window is thrown rather than returned, so the catch block reports it the
            // same way as other failures.
            if (process == null || process.HasExited || process.MainWindowHandle == IntPtr.Zero) {
                throw new InvalidOperationException("The selected application's main window is not available yet.");
            }
            // The context records every value that CaptureContextIsCurrent later compares with
            // live state to decide whether the result still applies.
            CaptureUiContext context = new CaptureUiContext();
            context.Purpose = purpose;
            context.Revision = captureRevision;
            context.Stage2Region = stage2Region;
            context.Monitoring = monitoring;
            context.Waiting = waitingForSecondStage;
            context.PostStart = postStartMode;
            context.PostStartStage2 = postStartUsesStage2Visual;
            context.FirstStage = firstStageTimestamp;
            context.LastAccepted = lastAcceptedTimestamp;
            context.ProcessId = process.Id;
            context.StartUtcTicks = ProcessStartUtcTicks(process);
            // Without a positive start time the process cannot be told apart from a later process
            // that reuses its pid, so the capture is refused.
            if (context.StartUtcTicks <= 0) {
                throw new InvalidOperationException("Windows could not verify the selected application's process identity. Image capture was skipped.");
            }
            ProcessItem selected = processCombo.SelectedItem as ProcessItem;
            // Returns false with no message when nothing is selected. The finally block still
            // disposes the process.
            if (selected == null) return false;
            context.SelectedProcessId = selected.ProcessId;
            context.SelectedStartUtcTicks = selected.StartUtcTicks;
            context.Configuration = CaptureConfigurationKey();
            context.ProcessName = process.ProcessName;
            context.Window = process.MainWindowHandle;
            context.Region = region;
            // Holds a reference, not a copy. Replacing the baseline bitmap later makes the
            // reference comparison fail, and the result is dropped.
            context.BaselineOwner = stage2Region ? stage2BaselineBitmap : baselineBitmap;
            context.ProfileKey = ProgramIdentity.SettingsKey(targetProcessName, CurrentProfileExecutablePath()) + "|" + CurrentBaselineKey();
            context.Stage2Target = DesiredStage2VisualProcessName() + "|" + DesiredStage2VisualExecutablePath();
            // Only monitoring captures compare against a baseline. Cloning gives the worker its
            // own bitmap, independent of the UI field that a new baseline capture replaces and
            // disposes.
            Bitmap capturedBaseline = purpose == CapturePurpose.Monitoring
                ? (Bitmap)sourceBaseline.Clone()
                : null;
            request = new WindowCaptureRequest(context.Window, context.ProcessId, context.StartUtcTicks,
                                              region, purpose, capturedBaseline);
            // If the queue refuses the work, the request is disposed here. After a successful
            // start, request is set to null so the catch block cannot dispose a request the queue
            // now owns.
            if (!captureQueue.TryStart(request.Execute)) {
                request.Dispose();
                return false;
            }
            started = true;
            request = null;
            // Only one capture context is pending at a time. The poll timer collects the result on
            // the UI thread.
            pendingCapture = context;
            capturePollTimer.Start();
            UpdateCaptureHealthTestUi();
            if (purpose == CapturePurpose.Stage1Baseline || purpose == CapturePurpose.Stage2Baseline) {
                Log("Capturing the selected area. The previous baseline will be kept if capture fails.");
            }
            return true;
        } catch (Exception exception) {
            if (request != null) request.Dispose();
            // A failure after the queue accepted the work invalidates the pending context, so the
            // queued result is ignored when it arrives.
            if (started) InvalidatePendingCapture();
            if (showMessage) {
                ShowAppDialog(T(exception.Message), T("Capture Health"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } else {
                if (captureHealthCheck.Checked) SetCaptureHealthInline("unavailable");
                if (showLiveDifferenceCheck.Checked) {
                    if (stage2Region) SetStage2DiffState("unavailable"); else SetStage1DiffState("unavailable");
                }
            }
            return false;
        } finally {
            if (process != null) process.Dispose();
        }
    }

    /// <summary>
    /// The result applies only if nothing relevant changed since the capture began: the revision,
    /// the selected process instance, the configuration key, the stage flags and timestamps, the
    /// region, the baseline reference, the profile key and the Stage 2 target. After that, the same
    /// process must still exist with the same main window. Any exception counts as stale.
    /// </summary>
    private bool CaptureContextIsCurrent(CaptureUiContext context) {
        ProcessItem selected = processCombo.SelectedItem as ProcessItem;
        if (mainFormClosing || IsDisposed || context == null || context.Revision != captureRevision ||
            selected == null || selected.ProcessId != context.SelectedProcessId ||
            selected.StartUtcTicks != context.SelectedStartUtcTicks ||
            context.Configuration != CaptureConfigurationKey() ||
            context.Monitoring != monitoring || context.Waiting != waitingForSecondStage ||
            context.PostStart != postStartMode || context.PostStartStage2 != postStartUsesStage2Visual ||
            context.FirstStage != firstStageTimestamp || context.LastAccepted != lastAcceptedTimestamp ||
            context.Region != (context.Stage2Region ? relativeStage2ScreenRegion : relativeScreenRegion) ||
            !ReferenceEquals(context.BaselineOwner, context.Stage2Region ? stage2BaselineBitmap : baselineBitmap) ||
            context.ProfileKey != ProgramIdentity.SettingsKey(targetProcessName, CurrentProfileExecutablePath()) + "|" + CurrentBaselineKey() ||
            context.Stage2Target != DesiredStage2VisualProcessName() + "|" + DesiredStage2VisualExecutablePath()) return false;
        using (Process process = GetProcessForIdentity(context.ProcessId, context.StartUtcTicks, context.ProcessName)) {
            if (process == null) return false;
            try { return process.MainWindowHandle == context.Window && WindowCaptureTools.WindowMatchesProcess(context.Window, context.ProcessId); }
            catch { return false; }
        }
    }
    /// <summary>
    /// Runs on the UI timer. While the work is running it waits. With no work it stops the timer
    /// once the queue is idle. A finished result takes pendingCapture and clears it first, so each
    /// context is used once. The finally block always disposes the sample and refreshes the test
    /// button.
    /// </summary>
    private void OnCapturePoll(object sender, EventArgs e) {
        CaptureSample sample;
        string error;
        CaptureWorkStatus status = captureQueue.Poll(out sample, out error);
        if (status == CaptureWorkStatus.Running) return;
        if (status == CaptureWorkStatus.Idle) {
            if (!captureQueue.IsBusy) {
                capturePollTimer.Stop();
                UpdateCaptureHealthTestUi();
            }
            return;
        }
        CaptureUiContext context = pendingCapture;
        pendingCapture = null;
        try {
            // Stale results are dropped silently, even failures, because they describe a state the
            // user has already left.
            if (!CaptureContextIsCurrent(context)) return;
            if (status == CaptureWorkStatus.TimedOut) {
                ReportCaptureOperationFailure(context, "Image capture took too long. This result was ignored.");
                return;
            }
            if (status == CaptureWorkStatus.Failed || sample == null) {
                ReportCaptureOperationFailure(context, error ?? "Capture health: FAILED");
                return;
            }
            if (context.Purpose == CapturePurpose.Monitoring) {
                // The capture may finish after the Stage 2 window has closed, so expiry is checked
                // again before the sample can trigger a detection.
                if (waitingForSecondStage && firstStageTimestamp != 0 &&
                    ElapsedDetectionSeconds(firstStageTimestamp) > (int)stage2MaxNumeric.Value) {
                    ResetExpiredStage2Window("Stage 2 time window expired. Returned to Stage 1.");
                    return;
                }
                ApplyMonitoringCapture(context, sample);
            } else if (context.Purpose == CapturePurpose.Health) {
                // Checks run in order. A spread below 2.0 is a blank warning whatever the
                // difference is. Otherwise a difference of 0 or less is static, and anything above
                // it is good. Example: spread 1.5 gives the warning; spread 10 with difference 0
                // gives static.
                if (sample.Spread < 2.0) {
                    SetCaptureHealthDisplay("warning", "Capture health: WARNING - captured area looks blank / uniform");
                    Log("Capture Health warning: selected area is nearly blank/uniform.");
                } else if (sample.Difference <= 0.0) {
                    SetCaptureHealthDisplay("static", "Capture health: capture works; frame is static (inconclusive for staleness)");
                    Log("Capture Health: capture succeeded, but the sampled frame did not change during the short test.");
                } else {
                    SetCaptureHealthDisplay("OK", "Capture health: GOOD - capture succeeded and frames are updating");
                    Log("Capture Health: frames are updating (difference " + sample.Difference.ToString("0.00") + ").");
                }
                captureHealthInlineMinimized = sample.Minimized;
                captureHealthDetailedMinimized = sample.Minimized;
                RefreshCaptureHealthLocalized();
            } else {
                ApplyCapturedBaseline(context, sample);
            }
        } catch (Exception exception) {
            if (!mainFormClosing && context != null) {
                try { ReportCaptureOperationFailure(context, exception.Message); } catch {}
            }
        } finally {
            if (sample != null) sample.Dispose();
            if (!captureQueue.IsBusy) capturePollTimer.Stop();
            UpdateCaptureHealthTestUi();
        }
    }
    /// <summary>
    /// Monitoring failures raise captureHealthErrorCount and go to ReportWindowCaptureError.
    /// Health-test failures only update the display and log. Baseline failures show a dialog, and
    /// the previous baseline stays in place.
    /// </summary>
    private void ReportCaptureOperationFailure(CaptureUiContext context, string error) {
        if (context.Purpose == CapturePurpose.Monitoring) {
            captureHealthErrorCount++;
            if (captureHealthCheck.Checked) {
                SetCaptureHealthInlineState("error", false);
                SetCaptureHealthDetailedState("Capture health: FAILED", " - " + T(error), false);
            }
            if (showLiveDifferenceCheck.Checked) {
                if (context.Stage2Region) SetStage2DiffState("error"); else SetStage1DiffState("error");
            }
            ReportWindowCaptureError(error);
        } else if (context.Purpose == CapturePurpose.Health) {
            SetCaptureHealthInlineState("error", false);
            SetCaptureHealthDetailedState("Capture health: FAILED", " - " + T(error), false);
            Log("Capture Health failed: " + error);
        } else {
            Log((context.Purpose == CapturePurpose.Stage2Baseline ? "Stage 2 baseline capture failed: " : "Window capture error: ") + error);
            ShowAppDialog(T(context.Purpose == CapturePurpose.Stage2Baseline ? "The Stage 2 baseline could not be captured." : "The Stage 1 baseline could not be captured.") + Environment.NewLine + Environment.NewLine + T(error),
                T("Capture Health"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// The new frame is stored before the old bitmap is disposed, so the field never refers to a
    /// disposed image. A Stage 2 baseline also records the process name and executable path it was
    /// taken from. A Stage 1 baseline resets the detector with requireBaseline false, because the
    /// new baseline is the current screen.
    /// </summary>
    private void ApplyCapturedBaseline(CaptureUiContext context, CaptureSample sample) {
        if (context.Purpose == CapturePurpose.Stage2Baseline) {
            Bitmap previous = stage2BaselineBitmap;
            stage2BaselineBitmap = sample.TakeFrame();
            if (previous != null) previous.Dispose();
            stage2VisualConfiguredProcessName = DesiredStage2VisualProcessName();
            stage2VisualConfiguredExecutablePath = DesiredStage2VisualExecutablePath();
            InvalidatePendingCapture();
            SetStage2DiffValue(0.0, false, false);
            Log("Stage 2 baseline captured.");
            if (sample.Spread < 2.0) {
                Log("WARNING: Stage 2 baseline is nearly uniform/blank. This application may not support background capture for that area.");
            }
        } else {
            Bitmap previous = baselineBitmap;
            baselineBitmap = sample.TakeFrame();
            if (previous != null) previous.Dispose();
            ResetVisualDetector(false);
            SetStage1DiffValue(0.0, false, false);
            Log("Baseline captured successfully.");
            if (sample.Spread < 2.0) {
                Log("WARNING: captured baseline is nearly uniform/blank. This game may not support background window capture.");
            }
        }
        // Both baseline kinds clear the active manual preset for this application and persist the
        // baselines, so a saved preset no longer describes the capture.
        ClearActiveManualPresetForCurrentApplication();
        PersistCurrentBaselines();
        UpdateRestoreDefaultsButtonState();
    }

    /// <summary>
    /// Starts at most one capture per tick. When the queue is busy, StartCaptureOperation returns
    /// false without a dialog. Window expiry is checked before any capture, and the live difference
    /// displays are cleared.
    /// </summary>
    private void OnScreenTimer(object sender, EventArgs e) {
        if (!monitoring) {
            return;
        }
        if (StopIfStage1WasReplacedDuringHandoff()) {
            return;
        }
        if (waitingForSecondStage && firstStageTimestamp != 0 && ElapsedDetectionSeconds(firstStageTimestamp) > (int)stage2MaxNumeric.Value) {
            if (showLiveDifferenceCheck.Checked) {
                SetStage1DiffState("empty");
                SetStage2DiffState("empty");
            }
            ResetExpiredStage2Window("Stage 2 time window expired. Returned to Stage 1.");
            return;
        }
        bool inPostStage = postStartMode;
        bool inWaitingStage = waitingForSecondStage;
        // Post-start mode always polls the screen, waiting for the reset. Otherwise polling
        // depends on whether the current stage is visual.
        bool visualStage = inPostStage || (inWaitingStage ? Stage2UsesVisual() : Stage1UsesVisual());
        if (!visualStage) {
            return;
        }

        // The Stage 2 baseline and region are used only when separate Stage 2 visuals are enabled.
        // Otherwise a visual Stage 2 compares against the Stage 1 baseline and region.
        bool takeStage2 = stage2EnabledCheck.Checked && stage2SeparateVisualCheck.Checked
            && ((inWaitingStage && Stage2UsesVisual()) || (inPostStage && postStartUsesStage2Visual));
        Bitmap expected = takeStage2 ? stage2BaselineBitmap : baselineBitmap;
        Rectangle region = takeStage2 ? relativeStage2ScreenRegion : relativeScreenRegion;
        if (expected == null || region.IsEmpty) return;
        // For a separate Stage 2 application the process is found by its configured name. Either
        // way, StartCaptureOperation disposes the process.
        Process process = takeStage2 && UseDifferentStage2Application()
            ? GetProcessForName(ConfiguredStage2ProcessName())
            : GetTargetProcess();
        StartCaptureOperation(CapturePurpose.Monitoring, takeStage2, process, region, expected, false);
    }

    /// <summary>
    /// Updates the health display from the frame fingerprint, shows the live difference, then
    /// passes the difference to the detector. Debouncing never applies in post-start mode. During
    /// the Stage 2 wait it needs stage2MinNumeric seconds since Stage 1; otherwise 10 s since the
    /// last accepted detection, both measured at capture time. Example: Stage 1 at 0 s with a
    /// minimum of 5 gives no debounce at 3 s and debounce at 6 s.
    /// </summary>
    private void ApplyMonitoringCapture(CaptureUiContext context, CaptureSample sample) {
        bool stage2Result = context.Stage2Region;
        bool minimized = sample.Minimized;
        double currentDifference = sample.Difference;
        FlushRepeatedCaptureErrors();
        if (captureHealthCheck.Checked) {
            captureHealthErrorCount = 0;
            // The first sample after an invalidation reports "captured", an unchanged fingerprint
            // reports "static", and a changed one reports "OK".
            string fingerprintState = !haveCaptureFingerprint ? "captured" : lastCaptureFingerprint == sample.Fingerprint ? "static" : "OK";
            string healthStatus = !haveCaptureFingerprint ? "Capture health: image captured; freshness is unconfirmed" : lastCaptureFingerprint == sample.Fingerprint ? "Capture health: capture works; frame is static (inconclusive for staleness)" : "Capture health: GOOD - capture succeeded and frames are updating";
            SetCaptureHealthInlineState(fingerprintState, minimized);
            SetCaptureHealthDetailedState(healthStatus, "", minimized);
        }
        lastCaptureFingerprint = sample.Fingerprint;
        haveCaptureFingerprint = true;
        if (showLiveDifferenceCheck.Checked) {
            if (stage2Result) SetStage2DiffValue(currentDifference, true, minimized);
            else SetStage1DiffValue(currentDifference, true, minimized);
        }

        double threshold = stage2Result ? (double)stage2ThresholdNumeric.Value : (double)thresholdNumeric.Value;
        bool debounceElapsed = !postStartMode && (waitingForSecondStage
            ? ElapsedDetectionSeconds(firstStageTimestamp, sample.CapturedTimestamp) >= (int)stage2MinNumeric.Value
            : ElapsedDetectionSeconds(lastAcceptedTimestamp, sample.CapturedTimestamp) >= DuplicateCooldownSeconds);

        VisualObservation observation = screenDetector.Observe(currentDifference, threshold, debounceElapsed);
        if (observation == VisualObservation.Signal) {
            HandleDetection(IntPtr.Zero, false);
            return;
        }
        // In post-start mode with the Stage 2 baseline, re-arming first switches back to the Stage
        // 1 baseline and requires it before the next detection. The next re-arm then ends
        // post-start mode.
        if (observation == VisualObservation.Rearmed) {
            if (postStartMode) {
                if (postStartUsesStage2Visual) {
                    postStartUsesStage2Visual = false;
                    ResetVisualDetector(true);
                    screenTimer.Interval = (int)intervalNumeric.Value;
                    Log("Stage 2 baseline returned. Waiting for the Stage 1 baseline before the next detection.");
                    return;
                }
                postStartMode = false;
                screenTimer.Interval = (int)intervalNumeric.Value;
                UpdateMonitoringStatus("Stage 1");
                Log("Baseline/menu detected. Post-final-stage mode ended; normal image polling restored to " + (int)intervalNumeric.Value + " ms.");
            } else if (waitingForSecondStage && Stage2UsesVisual()) {
                UpdateMonitoringStatus("Stage 2");
            }
            Log(waitingForSecondStage ? "Stage 2 visual detector re-armed." : "Stage 1 visual detector re-armed.");
        }
    }

    /// <summary>
    /// Handles every accepted signal. Without Stage 2, one signal performs Stage 1 and completes.
    /// Otherwise the first signal opens the Stage 2 window, and later signals are classed as early,
    /// in window or late by seconds since Stage 1.
    /// </summary>
    private void HandleDetection(IntPtr hwnd, bool isTaskbarFlash) {
        // Capture the current time once. Reusing it as the acceptance time prevents
        // the debounce condition and lastAcceptedTimestamp from disagreeing if any
        // later statement takes a second Stopwatch reading.
        long nowTimestamp = Stopwatch.GetTimestamp();
        // During the Stage 2 wait, a visual signal, a separate application, or a Stage 2 mode
        // different from Stage 1 marks the signal as independent, and it skips the shared
        // debounce.
        bool independentFlash = waitingForSecondStage && (!isTaskbarFlash || UseDifferentStage2Application()
            || !string.Equals(EffectiveStage2DetectionMode(), SelectedDetectorMode(), StringComparison.OrdinalIgnoreCase));
        // Work out the debounce window up front. A shared Taskbar Flash detector
        // may use a Stage 2 minimum below 10 seconds; visual signals and
        // independently configured detectors use the normal 10-second debounce.
        double debounceWindow = DuplicateCooldownSeconds;
        if (waitingForSecondStage) {
            if (isTaskbarFlash && !independentFlash
                && string.Equals(SelectedDetectorMode(), "Taskbar Flash", StringComparison.OrdinalIgnoreCase)
                && string.Equals(EffectiveStage2DetectionMode(), "Taskbar Flash", StringComparison.OrdinalIgnoreCase)) {
                // Example: a Stage 2 minimum of 4 gives a 4 s debounce, so a Stage 2 flash at 5 s
                // is not swallowed. A minimum of 15 keeps the 10 s debounce.
                debounceWindow = Math.Min(DuplicateCooldownSeconds, (double)stage2MinNumeric.Value);
            }
        }
        // Debounced flashes are still stopped if the checkbox for the current stage asks for it,
        // so a repeating flash does not stay lit.
        if (!independentFlash && ElapsedDetectionSeconds(lastAcceptedTimestamp, nowTimestamp) < debounceWindow) {
            if (isTaskbarFlash && (waitingForSecondStage ? stage2StopFlashCheck.Checked : stage1StopFlashCheck.Checked)) {
                ShellFlashWatcher.StopFlashing(hwnd);
            }
            return;
        }

        if (!stage2EnabledCheck.Checked) {
            lastAcceptedTimestamp = nowTimestamp;
            PerformStage(1, hwnd, isTaskbarFlash, false);
            HandleFinalStageCompleted();
            return;
        }

        if (!waitingForSecondStage) {
            FlushRepeatedEarlyStage2Signals();
            pendingFlashReadyLog = false;
            lastAcceptedTimestamp = nowTimestamp;
            firstStageTimestamp = nowTimestamp;
            waitingForSecondStage = true;
            monitoringStage2Pid = 0;
            monitoringStage2StartUtcTicks = 0;
            monitoringStage2Window = IntPtr.Zero;
            // An explicitly chosen Stage 2 process that has exited is forgotten, so its stale pid
            // and start ticks are not used for this window.
            if (explicitlyChosenStage2Pid > 0) {
                using (Process chosen = GetProcessForIdentity(
                           explicitlyChosenStage2Pid, explicitlyChosenStage2StartUtcTicks, ConfiguredStage2ProcessName())) {
                    if (chosen == null) {
                        explicitlyChosenStage2Pid = 0;
                        explicitlyChosenStage2StartUtcTicks = 0;
                    }
                }
            }
            stage2TargetProcessName = ConfiguredStage2ProcessName();
            // Records whether the Stage 2 application was already running. The status text and the
            // lifecycle exit handling both depend on it.
            stage2TargetWasRunning = !string.IsNullOrWhiteSpace(stage2TargetProcessName)
                && UseDifferentStage2Application() && IsMonitoringStage2Running();
            stage2TargetMissingSinceUtc = DateTime.MinValue;
            PerformStage(1, hwnd, isTaskbarFlash, false);

            bool stage2Visual = Stage2UsesVisual();
            if (stage2Visual) {
                // A separate Stage 2 visual without a baseline could never detect anything, so
                // monitoring stops instead of waiting out the window.
                if (stage2SeparateVisualCheck.Checked && stage2BaselineBitmap == null) {
                    StopMonitoring("Stopped because Stage 2 baseline capture failed.");
                    return;
                }
                // With a shared baseline and a visual Stage 1, the image must first return to the
                // baseline before a Stage 2 change is accepted, so the Stage 1 change is not
                // counted twice.
                bool waitForSharedBaseline = Stage1UsesVisual() && !stage2SeparateVisualCheck.Checked;
                ResetVisualDetector(waitForSharedBaseline);
                screenTimer.Interval = stage2SeparateVisualCheck.Checked ? (int)stage2IntervalNumeric.Value : (int)intervalNumeric.Value;
                screenTimer.Start();
                if (UseDifferentStage2Application() && !stage2TargetWasRunning)
                    UpdateMonitoringStatus("waiting for Stage 2 application");
                else UpdateMonitoringStatus(waitForSharedBaseline ? "Stage 2: waiting for baseline" : "Stage 2");
                if (waitForSharedBaseline) Log("Stage 2 uses the shared baseline. Waiting for the image to return before accepting another change.");
                Log("Stage 2 visual detector activated. Checking every " + screenTimer.Interval + " ms.");
            } else {
                screenTimer.Stop();
                ResetVisualDetector(false);
                if (UseDifferentStage2Application() && !stage2TargetWasRunning)
                    UpdateMonitoringStatus("waiting for Stage 2 application");
                else UpdateMonitoringStatus("Stage 2");
                Log("Waiting for Stage 2.");
            }
            return;
        }

        // Whole-second limits are compared with fractional elapsed time. Example: with a minimum
        // of 5 and a maximum of 60, 3.2 s is early, 30 s is accepted and 60.5 s is late.
        double elapsed = ElapsedDetectionSeconds(firstStageTimestamp, nowTimestamp);
        int minSeconds = (int)stage2MinNumeric.Value;
        int maxSeconds = (int)stage2MaxNumeric.Value;
        if (elapsed < minSeconds) {
            if (isTaskbarFlash && stage2StopFlashCheck.Checked) {
                ShellFlashWatcher.StopFlashing(hwnd);
            }
            ReportEarlyStage2Signal((int)elapsed, minSeconds);
            return;
        }
        if (elapsed <= maxSeconds) {
            FlushRepeatedEarlyStage2Signals();
            lastAcceptedTimestamp = nowTimestamp;
            // A Stage 2 accepted from another application anchors lifecycle tracking to that
            // application, if the notifier closes on exit.
            if (UseDifferentStage2Application()) {
                // Once Stage 2 successfully starts the other application, that
                // application is a valid lifecycle anchor even if it exits quickly.
                stage2TargetWasRunning = true;
                stage2TargetMissingSinceUtc = DateTime.MinValue;
                if (closeNotifierOnGameExitCheck != null && closeNotifierOnGameExitCheck.Checked) {
                    SetLifecycleTarget(ConfiguredStage2ProcessName(), monitoringStage2Pid,
                                       monitoringStage2StartUtcTicks, true);
                }
            }
            PerformStage(2, hwnd, isTaskbarFlash, false);
            // Stage 2 is complete, so the wait and its timestamp are cleared before the
            // final-stage handling runs.
            waitingForSecondStage = false;
            firstStageTimestamp = 0;
            SetStage2DiffState("empty");
            HandleFinalStageCompleted();
            return;
        }
        // A late signal from an independently configured Stage 2 is ignored and
        // the expired Stage 2 window is closed.
        if (!isTaskbarFlash || UseDifferentStage2Application()
            || !string.Equals(EffectiveStage2DetectionMode(), SelectedDetectorMode(), StringComparison.OrdinalIgnoreCase)) {
            if (isTaskbarFlash && stage2StopFlashCheck.Checked) ShellFlashWatcher.StopFlashing(hwnd);
            ResetExpiredStage2Window("Stage 2 time window expired. Ignored a late Stage 2 event and returned to Stage 1.");
            return;
        }
        // With a shared flash detector, a late signal cannot be told apart from a new queue, so it
        // restarts the sequence as Stage 1 and opens a new window.
        FlushRepeatedEarlyStage2Signals();
        // Shared flash monitoring: once the configured Stage 2 window has passed,
        // the repeated signal starts a new Stage 1.
        pendingFlashReadyLog = false;
        lastAcceptedTimestamp = nowTimestamp;
        firstStageTimestamp = nowTimestamp;
        waitingForSecondStage = true;
        screenTimer.Interval = (int)intervalNumeric.Value;
        SetStage2DiffState("empty");
        Log("Previous Stage 2 window expired. Treating this as a new Stage 1.");
        PerformStage(1, hwnd, isTaskbarFlash, false);
    }

    /// <summary>
    /// A visual Stage 1 enters post-start mode and waits for the image to reset. Flash mode stops
    /// screen polling and sets pendingFlashReadyLog, so re-arming is reported through
    /// UpdateStage1FlashRearmStatus rather than happening at once.
    /// </summary>
    private void HandleFinalStageCompleted() {
        if (Stage1UsesVisual()) {
            EnterPostStartModeIfNeeded();
            Log("Final stage completed. Waiting for automatic detector reset.");
        } else {
            postStartMode = false;
            postStartUsesStage2Visual = false;
            screenTimer.Stop();
            // Flash mode watches a continuously flashing shell window. Immediate
            // arming could reuse the repeated signal that triggered the endpoint.
            pendingFlashReadyLog = true;
            UpdateStage1FlashRearmStatus();
        }
    }
}
