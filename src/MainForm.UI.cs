/*
 * Builds the main window, opens the configuration stores, records any game-start request passed on
 * the command line and wires the timers and events that drive monitoring. The constructor first
 * copies sound files from the older folder layout, then creates four JSON-backed stores, builds
 * and localizes the UI, validates storage and refreshes audio devices and running processes. Only
 * the lifecycle and process-refresh timers start here. The startup request, storage warnings and
 * local command dispatch wait for the Shown event. A helper turns Stopwatch timestamps into
 * seconds, and another keeps the Stage 1 re-arm countdown in the status line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

public partial class MainForm : Form
{
    /// <summary>
    /// Window attribute identifiers passed to DwmSetWindowAttribute, used to request a dark title
    /// bar and custom caption and caption text colors.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;
    private const int MaxActivityLogEntries = 3000;
    private const int ActivityLogTrimBatch = 250;
    private const int RepeatedDetectionLogIntervalSeconds = 30;
    /// <summary>
    /// Grace periods and hold times in seconds, applied while a tracked game process is missing or
    /// a startup request has settled.
    /// </summary>
    private const int LifecycleTargetExitGraceSeconds = 5;
    private const int MonitoringTargetExitGraceSeconds = 5;
    private const int StartupRequestSettledHoldSeconds = 5;
    private const int DuplicateCooldownSeconds = 10;

    private string appDirectory;
    private ProfileStore profileStore;
    private ProfileStore automationProfileStore;
    private ManualPresetStore manualPresetStore;
    private AppearanceStore appearanceStore;
    private AppearanceSettings globalSettings;
    private ShellFlashWatcher shellWatcher;

    private Panel headerPanel;
    private Panel accentBar;
    private Label titleLabel;
    private Label subtitleLabel;
    private Label languageLabel;
    private ComboBox languageCombo;
    private Label themeLabel;
    private ComboBox themeCombo;
    private Label accentLabel;
    private ComboBox accentCombo;

    private string currentLanguageCode = "en";
    /// <summary>
    /// Ordinal comparer, so translation keys must match exactly, including case.
    /// </summary>
    private Dictionary<string, string> currentTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
    private string pendingLanguageWarningCode;
    private string lastLanguageWarningCode;
    private bool languageWarningQueued;
    private Dictionary<Control, string> localizationOriginalText = new Dictionary<Control, string>();
    private Dictionary<Button, float> localizationButtonFontSizes = new Dictionary<Button, float>();
    private Dictionary<Control, string> localizedToolTips = new Dictionary<Control, string>();
    private readonly List<Control> accessibleMetadataControls = new List<Control>();
    private readonly Dictionary<Control, string> localizedScrollBarNames = new Dictionary<Control, string>();
    private bool suppressLanguageEvents;

    private Panel pageHostPanel;
    private Panel tabStripPanel;
    private List<Button> tabHeaderButtons = new List<Button>();
    private List<Panel> tabPages = new List<Panel>();
    private int selectedTabIndex = 0;
    private Panel detectionTab;
    private Panel stage1Tab;
    private Panel stage2Tab;
    private Panel settingsTab;
    private Panel logTab;
    private Panel infoTab;
    private Panel actionPanel;

    private ComboBox processCombo;
    private ComboBox detectorCombo;
    private CheckBox muteOnStartCheck;
    private Label detectionThresholdLabel, detectionIntervalLabel, detectionMsLabel;

    private GroupBox screenGroup;
    private Button selectRegionButton;
    private Button captureBaselineButton;
    private Label regionLabel;
    private Label diffLabel;
    private CheckBox showLiveDifferenceCheck;
    private NumericUpDown thresholdNumeric;
    private NumericUpDown intervalNumeric;

    private GroupBox stage1Group;
    private CheckBox stage1SoundCheck;
    private ComboBox stage1SoundText;
    private Button stage1BrowseButton;
    private Button stage1DefaultSoundButton;
    private Button stage1PreviewButton;
    private CheckBox stage1StopFlashCheck;
    private CheckBox stage1UnmuteCheck;

    private GroupBox stage2Group;
    private CheckBox stage2EnabledCheck;
    private NumericUpDown stage2MinNumeric;
    private NumericUpDown stage2MaxNumeric;
    private CheckBox stage2SoundCheck;
    private ComboBox stage2SoundText;
    private Button stage2BrowseButton;
    private Button stage2DefaultSoundButton;
    private Button stage2PreviewButton;
    private CheckBox stage2StopFlashCheck;
    private CheckBox stage2UnmuteCheck;
    private CheckBox stage2DifferentApplicationCheck;
    private Label stage2ApplicationLabel;
    private ComboBox stage2ApplicationCombo;
    private bool stage2ApplicationNameEdited;
    private Label stage2ApplicationHintLabel;
    private Label stage2DetectionLabel;
    private ComboBox stage2DetectionCombo;

    private Label stage2TimingLabel;
    private Label stage2TimingAndLabel;
    private Label stage2SecondsLabel;
    private GroupBox stage2VisualGroup;
    private CheckBox stage2SeparateVisualCheck;
    private Button stage2SelectRegionButton;
    private Button stage2CaptureBaselineButton;
    private Label stage2RegionLabel;
    private Label stage2DiffLabel;
    private NumericUpDown stage2ThresholdNumeric;
    private NumericUpDown stage2IntervalNumeric;
    private Label stage2ThresholdLabel;
    private Label stage2IntervalLabel;
    private Label stage2MsLabel;
    private CheckBox exitNotifierAfterStage2Check;
    private NumericUpDown postStartCheckSecondsNumeric;
    private Label postStartCheckLabel;
    private Label postStartSecondsLabel;

    private Button startButton;
    private Button stopButton;
    private Button testStage1Button;
    private Button testStage2Button;
    private Button muteSelectedGameButton;
    private TextBox logBox;
    private GqnTextScrollBinding logScrollBinding;
    private CheckBox translateActivityLogCheck;
    private CheckBox experimentalApplicationFilterCheck;
    private List<ActivityLogEntry> activityLogEntries = new List<ActivityLogEntry>();
    private string lastCaptureFailureMessage;
    private DateTime lastCaptureFailureLogUtc = DateTime.MinValue;
    private int suppressedCaptureFailureCount;
    private long earlyStage2WindowStartTimestamp;
    private DateTime lastEarlyStage2LogUtc = DateTime.MinValue;
    private int suppressedEarlyStage2Count;
    private RichTextBox infoGuideBox;
    private Label infoQuickStartText;
    private Label infoDetectionText;
    private Action infoSummaryRelayout;
    private bool infoSummaryRelayoutBusy;
    private Panel supportCardPanel;
    private Button supportButton;
    private Label statusLabel;
    private Label statusMetaLabel;
    private ToolTip helpToolTip;
    private ToolTip disabledHelpToolTip;
    private DisabledControlToolTipFilter disabledToolTipFilter;

    private bool suppressAppearanceEvents = false;
    private bool darkTheme = true;
    private Color currentAccent = Color.FromArgb(76, 139, 245);

    private bool suppressProfileAutosave;
    private bool suppressProcessSelectionEvents;
    private string loadedProfileProcessName;
    private string loadedProfileExecutablePath;
    private bool identityMigrationInProgress;
    /// <summary>
    /// Keys are compared ignoring case, so a declined key still matches when its casing differs.
    /// </summary>
    private HashSet<string> declinedLegacyIdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private string stage2ConfiguredExecutablePath;
    private string stage2ConfiguredProcessName;
    private string stage2VisualConfiguredExecutablePath;
    private bool storageWarningShown;
    private bool storageRecoveryNoticeShown;
    private Label autosaveStatusLabel;
    private CheckBox autoSaveProfilesCheck;
    private ComboBox manualPresetCombo;
    private Button saveManualPresetButton;
    private Button loadManualPresetButton;
    private Button deleteManualPresetButton;
    private Button resetProfileButton;
    private CheckBox saveBaselinesCheck;
    private Label settingsBaselineHintLabel;
    private ComboBox audioDeviceCombo;
    private Button refreshAudioButton;
    private NumericUpDown alertVolumeNumeric;
    private Label alertVolumeLabel;
    private Label alertPercentLabel;
    private Label audioHintLabel;
    private CheckBox windowsNotificationCheck;
    private CheckBox notifyOnlyFinalStageCheck;
    private Button testAlertButton;

    // Game-start automation
    private GroupBox automationGroup;
    private CheckBox autoLaunchNotifierCheck;
    private CheckBox startMinimizedOnGameStartCheck;
    private CheckBox muteGameOnLaunchCheck;
    private CheckBox autoMonitorGameCheck;
    private CheckBox closeNotifierOnGameExitCheck;
    private CheckBox runLaunchScriptCheck;
    private TextBox launchScriptText;
    private Button browseLaunchScriptButton;
    private Label launchAutomationHintLabel;
    private Button manageSavedAutomationButton;

    // Capture health
    private CheckBox captureHealthCheck;
    private Button captureHealthTestButton;
    private Label captureHealthStatusLabel;
    private Label captureHealthInlineLabel;
    private Label captureHealthHintLabel;

    private NotifyIcon notifyIcon;
    private string notificationTargetProcessName;
    private Icon applicationIcon;
    private bool suppressGlobalSettingsEvents;
    private bool suppressAutomationSave;
    private string activeManualPresetName;
    private int captureHealthErrorCount;
    private string startupAutoGameName;
    private bool startupAutoMonitor;
    private bool startupStartMinimized;
    private bool startupMuteGameOnLaunch;
    private System.Windows.Forms.Timer screenTimer;
    private System.Windows.Forms.Timer gameLifecycleTimer;
    private System.Windows.Forms.Timer processRefreshTimer;
    private System.Windows.Forms.Timer watcherSyncTimer;
    private bool pendingWatcherSyncShowError;
    private readonly object watcherSyncGate = new object();
    private readonly object watcherSyncOperationGate = new object();
    private int watcherSyncGeneration;
    private bool watcherSyncWorkerRunning;
    private bool watcherSyncRerunRequested;
    private bool watcherRestartRequiredAfterMigration;
    private bool mainFormClosing;
    private System.Windows.Forms.Timer startupResolveTimer;
    private System.Windows.Forms.Timer startupMuteTimer;
    private bool watcherRecoveryAttempted;
    private bool watcherRecoveryWorkerRunning;
    private DateTime watcherRecoveryNextCheckUtc = DateTime.MinValue;
    private Panel quickStartOverlay;
    private LocalCommandServer commandServer;
    private readonly LocalCommandInbox commandInbox = new LocalCommandInbox();
    private readonly object commandDispatchGate = new object();
    /// <summary>
    /// Marked volatile so that a read on another thread sees the value the Shown handler sets,
    /// without a lock.
    /// </summary>
    private volatile bool commandDispatchReady;
    private bool commandDispatchPosted;

    private bool startedFromGameAutomation;
    private string lifecycleTrackedProcessName;
    private bool lifecycleGameWasRunning;
    private int lifecycleTrackedPid;
    private long lifecycleTrackedStartUtcTicks;
    private long lifecycleMissingTimestamp;
    private DateTime monitoringTargetMissingSinceUtc = DateTime.MinValue;
    private DateTime startupProcessMissingSinceUtc = DateTime.MinValue;
    private bool startupRequestResolved;
    private bool startupAutoMonitorRequested;
    private GameLaunchCommand startupAutomaticRequest;
    private GameLaunchCommand startupRequestOwner;
    private GameLaunchCommand startupMuteRequest;
    private string startupRequestOwnerProcessName;
    private DateTime startupRequestOwnerHoldUntilUtc = DateTime.MinValue;
    private DateTime startupMuteDeadlineUtc = DateTime.MinValue;
    private string startupMuteProcessName;
    private bool startupMuteSucceeded;
    private readonly AudioMuteTracker audioMuteTracker = new AudioMuteTracker();
    private readonly List<AudioMuteTarget> completedStartupMuteTargets = new List<AudioMuteTarget>();
    private AudioMuteTarget monitoringAudioTarget;
    private string targetProcessName;
    private string stage2TargetProcessName;
    private bool stage2TargetWasRunning;
    private DateTime stage2TargetMissingSinceUtc = DateTime.MinValue;
    private string stage2VisualConfiguredProcessName;
    private int monitoringTargetPid;
    private long monitoringTargetStartUtcTicks;
    private IntPtr monitoringTargetWindow;
    private int monitoringStage2Pid;
    private long monitoringStage2StartUtcTicks;
    private IntPtr monitoringStage2Window;
    private int explicitlyChosenStage2Pid;
    private long explicitlyChosenStage2StartUtcTicks;
    private bool monitoring;
    private bool waitingForSecondStage;
    private string statusDisplayMode = "idle";
    private string monitoringPhaseKey = "Stage 1";
    private string statusReadyTarget = "";
    private string stage1DiffDisplayState = "empty";
    private double stage1DiffDisplayValue;
    private bool stage1DiffDisplayMinimized;
    private bool stage1DiffDisplayContext;
    private string stage2DiffDisplayState = "empty";
    private double stage2DiffDisplayValue;
    private bool stage2DiffDisplayMinimized;
    private bool stage2DiffDisplayContext;
    private bool autosaveIndicatorActive;
    private string captureHealthInlineStateKey = "not tested";
    private bool captureHealthInlineMinimized;
    private string captureHealthDetailedStateKey = "Capture health: not tested";
    private string captureHealthDetailedSuffix = "";
    private bool captureHealthDetailedMinimized;
    /// <summary>
    /// Stopwatch timestamps. A value of 0 means no event yet, and ElapsedDetectionSeconds treats it
    /// as infinitely long ago.
    /// </summary>
    private long firstStageTimestamp;
    private long lastAcceptedTimestamp;
    private bool pendingFlashReadyLog;
    private Rectangle relativeScreenRegion = Rectangle.Empty;
    private Bitmap baselineBitmap;
    private Rectangle relativeStage2ScreenRegion = Rectangle.Empty;
    private Bitmap stage2BaselineBitmap;
    private readonly VisualChangeDetector screenDetector = new VisualChangeDetector();
    private readonly CaptureWorkQueue<CaptureSample> captureQueue = new CaptureWorkQueue<CaptureSample>(2000);
    private System.Windows.Forms.Timer capturePollTimer;
    private CaptureUiContext pendingCapture;
    private int captureRevision;
    private bool haveCaptureFingerprint;
    private ulong lastCaptureFingerprint;
    private bool postStartMode;
    private bool postStartUsesStage2Visual;

    /// <summary>
    /// Returns an HRESULT rather than throwing. pvAttribute is a single int, so cbAttribute is
    /// expected to be sizeof(int), which is 4.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Converts a pair of Stopwatch timestamps to seconds by dividing the tick difference by
    /// Stopwatch.Frequency. For example, with Frequency 10,000,000 and a 25,000,000-tick
    /// difference, the result is 2.5. A start of 0 returns positive infinity, so "seconds since X
    /// &lt; limit" checks are false when X never happened.
    /// </summary>
    private static double ElapsedDetectionSeconds(long startTimestamp, long endTimestamp)
    {
        if (startTimestamp == 0) return double.PositiveInfinity;
        long elapsedTicks = endTimestamp - startTimestamp;
        return (double)elapsedTicks / Stopwatch.Frequency;
    }
    /// <summary>
    /// Measures from startTimestamp to the current Stopwatch timestamp.
    /// </summary>
    private static double ElapsedDetectionSeconds(long startTimestamp)
    {
        return ElapsedDetectionSeconds(startTimestamp, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Keeps the status line in step with the Stage 1 re-arm window. Within 10 seconds of the last
    /// accepted detection, during Stage 1 taskbar-flash monitoring (not waiting for Stage 2 and not
    /// in post-start mode), the phase key has a "{0} s" countdown placeholder.
    /// </summary>
    private void UpdateStage1FlashRearmStatus()
    {
        // Example: lastAcceptedTimestamp 4 s ago gives rearming = true. At 10 s or more, or when
        // it is still 0, rearming is false.
        bool rearming = monitoring && !waitingForSecondStage && !postStartMode &&
            string.Equals(SelectedDetectorMode(), "Taskbar Flash", StringComparison.OrdinalIgnoreCase) &&
            ElapsedDetectionSeconds(lastAcceptedTimestamp) < DuplicateCooldownSeconds;
        string desiredPhase = rearming ? "Stage 1 in {0} s" : "Stage 1";
        // The status is rebuilt only when the phase key changes. While the countdown phase stays
        // the same, just the label is refreshed so its seconds value can tick down.
        if (!string.Equals(monitoringPhaseKey, desiredPhase, StringComparison.Ordinal))
        {
            UpdateMonitoringStatus(desiredPhase);
        }
        else if (rearming)
        {
            RefreshStatusLabelLocalized();
        }

        // The ready message is logged once, when the re-arm window ends after being flagged, and
        // the flag is cleared first so later calls do not repeat it.
        if (!rearming && pendingFlashReadyLog)
        {
            pendingFlashReadyLog = false;
            Log("Final stage completed. Ready for the next Stage 1.");
        }
    }

    /// <summary>
    /// Copies sounds from the old "sounds" folder into "assets/sounds". It never overwrites a file
    /// already there and never deletes the old folder, so running it again does nothing new. Only
    /// the five listed bundled names and .wav or .mp3 files from "custom" are copied. Any exception
    /// ends the copy silently, so a migration can stop part way.
    /// </summary>
    private void MigrateLegacyRuntimeLayout()
    {
        try
        {
            string oldSoundRoot = Path.Combine(appDirectory, "sounds");
            // No old folder means nothing to migrate. This is the normal case on a fresh install.
            if (!Directory.Exists(oldSoundRoot)) return;

            string assetsRoot = Path.Combine(appDirectory, "assets", "sounds");
            Directory.CreateDirectory(assetsRoot);

            string[] bundled = new string[] { "gentle_chime.wav", "bright_chime.wav", "double_ping.wav", "soft_pulse.wav", "short_beep.wav" };
            foreach (string name in bundled)
            {
                string source = Path.Combine(oldSoundRoot, name);
                string target = Path.Combine(assetsRoot, name);
                // Overwrite is false as well, so a target that appears between the check and the
                // copy throws, and the outer catch absorbs it.
                if (File.Exists(source) && !File.Exists(target)) File.Copy(source, target, false);
            }

            string oldCustomRoot = Path.Combine(oldSoundRoot, "custom");
            // Bundled files are already handled at this point, so a missing custom folder just
            // ends the migration.
            if (!Directory.Exists(oldCustomRoot)) return;
            string newCustomRoot = Path.Combine(assetsRoot, "custom");
            Directory.CreateDirectory(newCustomRoot);
            foreach (string source in Directory.GetFiles(oldCustomRoot))
            {
                string extension = Path.GetExtension(source);
                if (!string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase)) continue;
                string target = Path.Combine(newCustomRoot, Path.GetFileName(source));
                if (!File.Exists(target)) File.Copy(source, target, false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// autoGameName selects game-start mode. When it is blank or null, no startup request is built,
    /// and the minimize and mute flags are forced off. autoMonitor is still stored as given.
    /// </summary>
    public MainForm(string rootDirectory, string autoGameName, bool autoMonitor, bool startMinimized, bool muteGameOnLaunch, int autoGamePid = 0, long autoGameStartUtcTicks = 0L, string autoGamePath = null)
    {
        appDirectory = rootDirectory;
        // Runs before the stores are created, so sound files already sit in their new location
        // when the rest of the constructor reads settings.
        MigrateLegacyRuntimeLayout();
        profileStore = new ProfileStore(Path.Combine(appDirectory, "profiles.json"));
        automationProfileStore = new ProfileStore(Path.Combine(appDirectory, "automation-profiles.json"));
        manualPresetStore = new ManualPresetStore(Path.Combine(appDirectory, "manual-presets.json"));
        appearanceStore = new AppearanceStore(Path.Combine(appDirectory, "settings.json"));
        startupAutoGameName = autoGameName;
        // The process name is trimmed, and the pid, start ticks and path are kept alongside it. A
        // pid of 0 or start ticks of 0 is stored as passed.
        startupAutomaticRequest = string.IsNullOrWhiteSpace(autoGameName)
            ? null
            : new GameLaunchCommand
            {
                ProcessName = autoGameName.Trim(),
                ProcessId = autoGamePid,
                StartUtcTicks = autoGameStartUtcTicks,
                ExecutablePath = autoGamePath,
                AutoMonitor = autoMonitor,
                StartMinimized = startMinimized,
                MuteGameOnLaunch = muteGameOnLaunch
            };
        // The request that starts the app is also its first owner.
        startupRequestOwner = startupAutomaticRequest;
        startupRequestOwnerProcessName = string.IsNullOrWhiteSpace(autoGameName) ? null : autoGameName.Trim();
        // A named owner is held with no expiry (DateTime.MaxValue). Without a name, the hold is
        // already over (MinValue).
        startupRequestOwnerHoldUntilUtc = string.IsNullOrWhiteSpace(startupRequestOwnerProcessName)
            ? DateTime.MinValue
            : DateTime.MaxValue;
        startedFromGameAutomation = !string.IsNullOrWhiteSpace(autoGameName);
        startupAutoMonitor = autoMonitor;
        startupAutoMonitorRequested = autoMonitor;
        // Minimizing and muting are honoured only for a launch tied to a game name.
        startupStartMinimized = string.IsNullOrWhiteSpace(autoGameName) ? false : startMinimized;
        startupMuteGameOnLaunch = string.IsNullOrWhiteSpace(autoGameName) ? false : muteGameOnLaunch;

        Text = "Game Queue Notifier v1.0.0";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(980, 820);
        MinimumSize = new Size(900, 720);
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;

        // A launcher-started game should begin on the taskbar. Minimize before building
        // heavy UI controls so the window does not appear in the center first.
        if (startupStartMinimized) WindowState = FormWindowState.Minimized;

        // The icon is loaded before BuildUi, and the UI is built before anything that registers,
        // localizes or fills its controls.
        LoadApplicationIcon();
        BuildUi();
        // Created here but not started. With a 900 ms interval, it sits ready to run scheduled
        // watcher-state updates.
        watcherSyncTimer = new System.Windows.Forms.Timer();
        watcherSyncTimer.Interval = 900;
        watcherSyncTimer.Tick += OnWatcherSyncTimer;
        disabledToolTipFilter = new DisabledControlToolTipFilter(this, disabledHelpToolTip, GetDisabledControlToolTip);
        // A message filter sees messages for the whole application, not just this form, so it can
        // show help for disabled controls.
        Application.AddMessageFilter(disabledToolTipFilter);
        // Registration walks the finished control tree starting at the form, so it must come after
        // BuildUi.
        RegisterLocalizableControls(this);
        InitializeNotifyIcon();
        ApplyDefaults();
        LoadAppearanceSettings();
        // The StorageHealthy flags read later by ShowStorageHealthWarningIfNeeded come from these
        // stores.
        profileStore.ValidateStorage();
        automationProfileStore.ValidateStorage();
        manualPresetStore.ValidateStorage();
        EnsureAutomationProfileStoreInitialized();
        EnsurePathAwareAutomationHelperInitialized();
        RefreshAudioDevices();
        ApplySavedAudioDevice();
        // The process list is filled before UpdateSelectedApplicationUi so that the
        // selected-application controls reflect the running processes.
        RefreshProcessList(true, true);
        UpdateSelectedApplicationUi();
        ScheduleManagedWatcherStateUpdate(false);
        // The log line depends on whether the helper reported recently: "active" when it did,
        // otherwise "waiting for heartbeat".
        if (AnySavedProfileNeedsWatcher())
        {
            Log("Game-start helper: " + (WatcherManager.IsRunningRecently(appDirectory)
                ? "active (saved profiles are monitored independently of the current selection)."
                : "startup requested; waiting for heartbeat."));
        }

        // An unavailable flash watcher is only logged. Monitoring by screen-region change does not
        // depend on it.
        shellWatcher = new ShellFlashWatcher();
        shellWatcher.FlashReceived += OnShellFlash;
        if (!shellWatcher.IsAvailable) Log("Taskbar flashing detection is unavailable. Image detection is still available.");

        // No interval is set and the timer is not started here.
        screenTimer = new System.Windows.Forms.Timer();
        screenTimer.Tick += OnScreenTimer;

        // A 50 ms poll interval. Created stopped.
        capturePollTimer = new System.Windows.Forms.Timer();
        capturePollTimer.Interval = 50;
        capturePollTimer.Tick += OnCapturePoll;

        // Started at once and ticks every second for the whole life of the form, independent of
        // monitoring.
        gameLifecycleTimer = new System.Windows.Forms.Timer();
        gameLifecycleTimer.Interval = 1000;
        gameLifecycleTimer.Tick += OnGameLifecycleTimer;
        gameLifecycleTimer.Start();

        processRefreshTimer = new System.Windows.Forms.Timer();
        processRefreshTimer.Interval = 1500;
        processRefreshTimer.Tick += OnProcessRefreshTimer;
        // The first watcher recovery check is pushed 18 seconds past construction, although the
        // refresh timer itself ticks every 1.5 s.
        watcherRecoveryNextCheckUtc = DateTime.UtcNow.AddSeconds(18);
        processRefreshTimer.Start();

        // Both startup timers are only created here. Their intervals are 500 ms and 1 s.
        startupResolveTimer = new System.Windows.Forms.Timer();
        startupResolveTimer.Interval = 500;
        startupResolveTimer.Tick += OnStartupResolveTimer;
        startupMuteTimer = new System.Windows.Forms.Timer();
        startupMuteTimer.Interval = 1000;
        startupMuteTimer.Tick += OnStartupMuteTimer;

        // Draining is scheduled as soon as a window handle exists, even before the form is shown.
        HandleCreated += delegate
        {
            ScheduleLocalCommandDrain();
        };

        // The server starts during construction, but commandDispatchReady stays false until the
        // Shown handler sets it.
        StartCommandPipeServer();

        FormClosing += OnMainFormClosing;
        Activated += delegate { QueueLanguageWarningIfNeeded(); };
        // Order matters here: storage warnings appear first, then the startup request is handled,
        // and only after that are local commands allowed to dispatch and drained. Onboarding comes
        // last.
        Shown += delegate
        {
            ShowStorageHealthWarningIfNeeded();
            ShowStorageRecoveryNoticeIfNeeded();
            TryHandleStartupRequest();
            commandDispatchReady = true;
            DrainLocalCommands();
            QueueLanguageWarningIfNeeded();
            MaybeShowFirstRunOnboarding();
        };

        Log("Ready. Running applications are refreshed automatically.");
    }
    /// <summary>
    /// Probes write access by creating and deleting a temporary file with a unique name. The "N"
    /// GUID format gives 32 hex digits with no hyphens, so concurrent probes do not collide. On
    /// failure the exception message is returned in error. A leftover probe file is removed if
    /// possible, and any error during that cleanup is ignored.
    /// </summary>
    private bool CanWriteApplicationDirectory(out string error)
    {
        error = "";
        string probePath = Path.Combine(appDirectory, ".gqn-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(probePath, "test");
            File.Delete(probePath);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            try { if (File.Exists(probePath)) File.Delete(probePath); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Collects the file names of stores that report unhealthy storage and probes whether the
    /// folder is writable. With no unhealthy store and a writable folder, it returns without
    /// marking anything, so a later call checks again. Otherwise it marks the warning as shown
    /// before the dialog, so it appears at most once per run.
    /// </summary>
    private void ShowStorageHealthWarningIfNeeded()
    {
        if (storageWarningShown || IsDisposed) return;
        List<string> affected = new List<string>();
        if (appearanceStore != null && !appearanceStore.StorageHealthy) affected.Add("settings.json");
        if (profileStore != null && !profileStore.StorageHealthy) affected.Add("profiles.json");
        if (automationProfileStore != null && !automationProfileStore.StorageHealthy) affected.Add("automation-profiles.json");
        if (manualPresetStore != null && !manualPresetStore.StorageHealthy) affected.Add("manual-presets.json");
        string writeError;
        bool writable = CanWriteApplicationDirectory(out writeError);
        if (affected.Count == 0 && writable) return;

        storageWarningShown = true;
        string details = "";
        // Example: only profiles.json unhealthy in a writable folder gives the base message plus
        // one line listing profiles.json. A read-only folder with healthy stores adds only the
        // write error text.
        if (affected.Count > 0) details = Environment.NewLine + Environment.NewLine + T("Affected configuration files:") + " " + string.Join(", ", affected.ToArray());
        // The write error is appended only when the probe failed and returned a non-blank message.
        if (!writable && !string.IsNullOrWhiteSpace(writeError)) details += Environment.NewLine + Environment.NewLine + writeError;
        ShowAppDialog(T("Game Queue Notifier cannot safely read or save configuration data in its current folder. Existing damaged configuration files will not be overwritten. Move the application to a writable folder or restore the affected file from its .bak backup, then restart the app.") + details,
            T("Configuration storage warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
