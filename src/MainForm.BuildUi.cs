/*
 * Builds the whole main window in code: a header with language, theme and accent pickers, a bottom
 * action bar with monitoring, test and mute buttons plus status labels, and a custom tab strip
 * that switches between six page panels (Detection, Stage 1, Stage 2, Settings, Activity Log,
 * Info). BuildUi creates each control, gives it fixed coordinates, and connects its events to
 * handlers on the rest of the partial MainForm. Local layout delegates recompute bounds whenever a
 * host panel resizes, and the Stage 2 and Settings pages scroll a tall canvas inside a viewport
 * with a GqnVScrollBar and a WheelAccumulator instead of using AutoScroll. String Tag values such
 * as "muted", "accent" and "primary" mark controls for styling by theme code. Once every control
 * exists, tooltips are assigned, per-game settings are wired to profile auto-save, and the header
 * pickers are kept right-aligned on form resize.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class MainForm : Form
{
    /// <summary>
    /// Creates and wires every control, storing most of them in MainForm fields that the event
    /// handlers read. It must run before anything that touches those fields. Later blocks depend on
    /// earlier ones: the Stage 2 detector list reads the Stage 1 detector choice, the tab buttons
    /// need the populated tabPages list, and auto-save is attached only at the end.
    /// </summary>
    private void BuildUi()
    {
        // Tooltip for general help text. A 14-second AutoPopDelay leaves time to read the longer
        // explanations, and ShowAlways lets tips appear even when the form is not the active
        // window.
        helpToolTip = new ToolTip();
        helpToolTip.AutoPopDelay = 14000;
        helpToolTip.InitialDelay = 400;
        helpToolTip.ReshowDelay = 120;
        helpToolTip.ShowAlways = true;
        // Suppresses the tooltip over the manual preset combo while it has focus or its list is
        // open, so the tip does not pop up over text being typed or over the dropdown.
        // HideManualPresetToolTip on the combo's Enter and DropDown events handles a tip that is
        // already visible.
        helpToolTip.Popup += delegate(object sender, PopupEventArgs e)
        {
            // manualPresetCombo is assigned much later in this method, so the null check keeps the
            // handler from failing on any popup raised before that assignment.
            if (manualPresetCombo != null && object.ReferenceEquals(e.AssociatedControl, manualPresetCombo))
            {
                if (manualPresetCombo.ContainsFocus || manualPresetCombo.DroppedDown)
                {
                    e.Cancel = true;
                }
            }
        };

        // Second ToolTip with the same timing except a shorter 9-second auto-pop. Only its timing
        // is set in this method.
        disabledHelpToolTip = new ToolTip();
        disabledHelpToolTip.AutoPopDelay = 9000;
        disabledHelpToolTip.InitialDelay = 400;
        disabledHelpToolTip.ReshowDelay = 120;
        disabledHelpToolTip.ShowAlways = true;

        // Docking order matters here. The header (Top) and action bar (Bottom) are added before
        // tabsHost (Fill), and tabsHost is then brought to the front so it takes only the space
        // left between them.
        headerPanel = new Panel();
        headerPanel.TabIndex = 0;
        headerPanel.TabStop = false;
        headerPanel.Dock = DockStyle.Top;
        headerPanel.Height = 76;
        Controls.Add(headerPanel);
        // 3 px accent strip across the very top of the header. BringToFront makes it the
        // front-most Top-docked child, so it sits flush against the header's top edge.
        Panel headerTopAccent = new Panel();
        headerTopAccent.Dock = DockStyle.Top;
        headerTopAccent.Height = 3;
        headerTopAccent.Tag = "accent";
        headerPanel.Controls.Add(headerTopAccent);
        headerTopAccent.BringToFront();

        titleLabel = new Label();
        titleLabel.Text = "GAME QUEUE NOTIFIER";
        titleLabel.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(20, 12);
        headerPanel.Controls.Add(titleLabel);

        subtitleLabel = new Label();
        // T() returns the localized form of the English source string. The title above is left
        // untranslated on purpose, since it is the product name.
        subtitleLabel.Text = T("Queue and match detection for Windows games");
        subtitleLabel.AutoSize = true;
        subtitleLabel.Location = new Point(22, 44);
        subtitleLabel.Tag = "muted";
        headerPanel.Controls.Add(subtitleLabel);

        // The language, theme and accent controls are anchored Top|Right with rough starting x
        // positions (500, 700, 820). The form's Resize handler at the end of this method
        // recomputes their Left values from the header width.
        languageLabel = new Label();
        languageLabel.Text = T("Language");
        languageLabel.AutoSize = true;
        languageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        languageLabel.Location = new Point(500, 12);
        languageLabel.Tag = "muted";
        headerPanel.Controls.Add(languageLabel);

        languageCombo = new ComboBox();
        languageCombo.TabIndex = 0;
        languageCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        NativeChoiceFilter.Attach(languageCombo);
        languageCombo.Size = new Size(170, 25);
        languageCombo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        languageCombo.Location = new Point(500, 33);
        // The list is filled and the current language selected before SelectionChangeCommitted is
        // attached. That event fires only for user commits and not for programmatic selection, so
        // populating the list does not run OnLanguageChanged.
        PopulateLanguageChoices(languageCombo, currentLanguageCode);
        languageCombo.SelectionChangeCommitted += OnLanguageChanged;
        headerPanel.Controls.Add(languageCombo);

        themeLabel = new Label();
        themeLabel.Text = T("Theme");
        themeLabel.AutoSize = true;
        themeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        themeLabel.Location = new Point(700, 12);
        themeLabel.Tag = "muted";
        headerPanel.Controls.Add(themeLabel);

        themeCombo = new ComboBox();
        themeCombo.TabIndex = 1;
        themeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        NativeChoiceFilter.Attach(themeCombo);
        themeCombo.Size = new Size(100, 25);
        themeCombo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        themeCombo.Location = new Point(700, 33);
        // Theme and accent share one handler, so a change to either runs the same appearance
        // refresh.
        themeCombo.SelectionChangeCommitted += OnAppearanceChanged;
        headerPanel.Controls.Add(themeCombo);

        accentLabel = new Label();
        accentLabel.Text = T("Accent");
        accentLabel.AutoSize = true;
        accentLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        accentLabel.Location = new Point(820, 12);
        accentLabel.Tag = "muted";
        headerPanel.Controls.Add(accentLabel);

        accentCombo = new ComboBox();
        accentCombo.TabIndex = 2;
        accentCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        NativeChoiceFilter.Attach(accentCombo);
        accentCombo.Size = new Size(105, 25);
        accentCombo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        accentCombo.Location = new Point(820, 33);
        accentCombo.SelectionChangeCommitted += OnAppearanceChanged;
        headerPanel.Controls.Add(accentCombo);

        // Runs only after themeCombo and accentCombo both exist, with "Dark" and "Blue" as the
        // starting choices. SelectionChangeCommitted is already attached, but programmatic
        // selection does not raise it.
        PopulateAppearanceChoices("Dark", "Blue");

        // Bottom accent line of the header, docked Bottom inside headerPanel and tagged for accent
        // coloring like the top strip.
        accentBar = new Panel();
        accentBar.Dock = DockStyle.Bottom;
        accentBar.Height = 3;
        accentBar.Tag = "accent";
        headerPanel.Controls.Add(accentBar);

        // Bottom action bar. It is 78 px tall so the 38 px buttons at y 18 have equal space above
        // and below (18 + 38 + 22).
        actionPanel = new Panel();
        actionPanel.TabIndex = 2;
        actionPanel.TabStop = false;
        actionPanel.Dock = DockStyle.Bottom;
        actionPanel.Height = 78;
        Controls.Add(actionPanel);

        startButton = new Button();
        startButton.TabIndex = 0;
        startButton.Text = T("START MONITORING");
        startButton.Location = new Point(18, 18);
        startButton.Size = new Size(175, 38);
        startButton.Tag = "primary";
        startButton.Click += OnStartMonitoring;
        actionPanel.Controls.Add(startButton);

        stopButton = new Button();
        stopButton.TabIndex = 1;
        stopButton.Text = T("STOP");
        stopButton.Location = new Point(204, 18);
        stopButton.Size = new Size(90, 38);
        stopButton.Enabled = false;
        stopButton.Tag = "danger";
        // Stop starts disabled because nothing is being monitored yet. Its click goes straight to
        // StopMonitoring with the status message to show.
        stopButton.Click += delegate { StopMonitoring("Monitoring stopped."); };
        actionPanel.Controls.Add(stopButton);

        testStage1Button = new Button();
        testStage1Button.TabIndex = 2;
        testStage1Button.Text = T("Test Stage 1");
        testStage1Button.Location = new Point(310, 18);
        testStage1Button.Size = new Size(105, 38);
        // Both test buttons call PerformStage with IntPtr.Zero as the handle and the same
        // false/true flags, differing only in the stage number, so stage actions can be tried
        // without a detected event.
        testStage1Button.Click += delegate { PerformStage(1, IntPtr.Zero, false, true); };
        actionPanel.Controls.Add(testStage1Button);

        testStage2Button = new Button();
        testStage2Button.TabIndex = 3;
        testStage2Button.Text = T("Test Stage 2");
        testStage2Button.Location = new Point(425, 18);
        testStage2Button.Size = new Size(105, 38);
        testStage2Button.Click += delegate { PerformStage(2, IntPtr.Zero, false, true); };
        actionPanel.Controls.Add(testStage2Button);

        // Mute starts disabled. OnMuteSelectedGame acts on the application chosen in processCombo.
        muteSelectedGameButton = new Button();
        muteSelectedGameButton.TabIndex = 4;
        muteSelectedGameButton.Text = T("Mute");
        muteSelectedGameButton.Location = new Point(540, 18);
        muteSelectedGameButton.Size = new Size(64, 38);
        muteSelectedGameButton.Enabled = false;
        muteSelectedGameButton.Click += OnMuteSelectedGame;
        actionPanel.Controls.Add(muteSelectedGameButton);

        // Status text is right-aligned and ends in an ellipsis when too long. Its Left and Width
        // are reset by layoutStatusArea, so the Location and Size here are only starting values.
        statusLabel = new Label();
        statusLabel.Text = T("Status: idle");
        statusLabel.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        statusLabel.Location = new Point(616, 25);
        statusLabel.Size = new Size(319, 24);
        statusLabel.TextAlign = ContentAlignment.MiddleRight;
        statusLabel.AutoEllipsis = true;
        statusLabel.Tag = "accentText";
        actionPanel.Controls.Add(statusLabel);

        // Secondary status line under statusLabel, hidden until there is something to show.
        statusMetaLabel = new Label();
        statusMetaLabel.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        statusMetaLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        statusMetaLabel.Location = new Point(616, 36);
        statusMetaLabel.Size = new Size(319, 18);
        statusMetaLabel.TextAlign = ContentAlignment.MiddleRight;
        statusMetaLabel.AutoEllipsis = true;
        statusMetaLabel.Tag = "muted";
        statusMetaLabel.Visible = false;
        actionPanel.Controls.Add(statusMetaLabel);

        // Pins both status labels to x 616, just right of the Mute button (540 + 64 = 604, plus a
        // 12 px gap), and stretches them to 18 px from the panel's right edge. Example: a 950 px
        // wide panel gives 950 - 616 - 18 = 316 px. At 700 px the result would be 66, so the 80 px
        // minimum applies and the labels run past the right edge rather than collapsing.
        Action layoutStatusArea = delegate
        {
            int statusLeft = 616;
            int rightMargin = 18;
            int width = Math.Max(80, actionPanel.ClientSize.Width - statusLeft - rightMargin);
            statusLabel.Left = statusLeft;
            statusLabel.Width = width;
            statusMetaLabel.Left = statusLeft;
            statusMetaLabel.Width = width;
        };
        actionPanel.Resize += delegate { layoutStatusArea(); };
        // Runs once now so the labels fit the current size before the first Resize event arrives.
        layoutStatusArea();

        Panel tabsHost = new Panel();
        tabsHost.TabIndex = 1;
        tabsHost.TabStop = false;
        tabsHost.Dock = DockStyle.Fill;
        Controls.Add(tabsHost);
        // The Fill-docked host must be front-most so it is docked last and gets only the space
        // between header and action bar.
        tabsHost.BringToFront();

        // Custom tab strip built from a Panel rather than a TabControl. The PageTabList role tells
        // accessibility tools it is a tab list. Its 39 px height is the same offset used to place
        // pageHostPanel.
        tabStripPanel = new Panel();
        tabStripPanel.TabIndex = 0;
        tabStripPanel.TabStop = false;
        tabStripPanel.AccessibleRole = AccessibleRole.PageTabList;
        tabStripPanel.Location = new Point(0, 0);
        tabStripPanel.Height = 39;
        tabStripPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tabsHost.Controls.Add(tabStripPanel);
        // 1 px accent rule along the bottom of the tab strip.
        Panel tabStripBottomAccent = new Panel();
        tabStripBottomAccent.Dock = DockStyle.Bottom;
        tabStripBottomAccent.Height = 1;
        tabStripBottomAccent.Tag = "accent";
        tabStripPanel.Controls.Add(tabStripBottomAccent);

        // Holds every page panel. Its bounds are set explicitly by the tabsHost resize handler
        // below, and the four-side anchor only covers the time before that runs.
        pageHostPanel = new Panel();
        pageHostPanel.TabIndex = 1;
        pageHostPanel.TabStop = false;
        pageHostPanel.Location = new Point(0, 39);
        pageHostPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        tabsHost.Controls.Add(pageHostPanel);

        // Panel does not paint its Text, so these translated titles are simply stored on each page
        // panel.
        detectionTab = new Panel();
        detectionTab.Text = T("Detection");
        stage1Tab = new Panel();
        stage1Tab.Text = T("Stage 1");
        stage2Tab = new Panel();
        stage2Tab.Text = T("Stage 2");
        settingsTab = new Panel();
        settingsTab.Text = T("Settings");
        logTab = new Panel();
        logTab.Text = T("Activity Log");
        infoTab = new Panel();
        infoTab.Text = T("Info");

        // Insertion order fixes each page's index: 0 Detection, 1 Stage 1, 2 Stage 2, 3 Settings,
        // 4 Activity Log, 5 Info. ShowTabPage(0) below relies on this, so reordering these lines
        // changes which page each index opens.
        tabPages.Add(detectionTab);
        tabPages.Add(stage1Tab);
        tabPages.Add(stage2Tab);
        tabPages.Add(settingsTab);
        tabPages.Add(logTab);
        tabPages.Add(infoTab);

        // All pages are Fill-docked in the same host and start hidden. Showing a page means making
        // one of them visible, and the PropertyPage role pairs with the strip's PageTabList role.
        foreach (Panel tabPage in tabPages)
        {
            tabPage.Dock = DockStyle.Fill;
            tabPage.Padding = new Padding(0);
            tabPage.TabStop = false;
            tabPage.AccessibleRole = AccessibleRole.PropertyPage;
            tabPage.Visible = false;
            pageHostPanel.Controls.Add(tabPage);
        }

        // The header buttons are created from the already populated tabPages list, then the first
        // page (Detection) is shown.
        CreateTabHeaderButtons();
        ShowTabPage(0);
        // Keeps the strip as wide as the host and places the page host directly beneath it.
        // Example: a 950×500 host gives a 950 px wide strip and a page host at y 39 of 950×461.
        // The Math.Max keeps its height at least 1 px when the host is shorter than the strip.
        tabsHost.Resize += delegate
        {
            tabStripPanel.Width = tabsHost.ClientSize.Width;
            pageHostPanel.SetBounds(0, tabStripPanel.Height, tabsHost.ClientSize.Width, Math.Max(1, tabsHost.ClientSize.Height - tabStripPanel.Height));
            LayoutTabHeaderButtons();
        };
        // Applies the same sizing once now, since no Resize has fired yet.
        tabStripPanel.Width = tabsHost.ClientSize.Width;
        pageHostPanel.SetBounds(0, tabStripPanel.Height, tabsHost.ClientSize.Width, Math.Max(1, tabsHost.ClientSize.Height - tabStripPanel.Height));
        LayoutTabHeaderButtons();

        // The Detection content canvas fills its page without scrolling.
        Panel detectionCanvas = new Panel();
        detectionCanvas.Dock = DockStyle.Fill;
        detectionCanvas.AutoScroll = false;
        detectionTab.Controls.Add(detectionCanvas);

        // Each GroupBox gets a fixed 910 px design size and a Top|Left anchor. Its actual
        // placement on the canvas comes from LayoutDetectionContent, which runs on every canvas
        // resize.
        GroupBox targetGroup = new GroupBox();
        targetGroup.Text = T("Target application");
        targetGroup.Location = new Point(18, 18);
        targetGroup.Size = new Size(910, 128);
        targetGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        detectionCanvas.Controls.Add(targetGroup);

        Label processLabel = new Label();
        processLabel.Text = T("Game or application");
        processLabel.Location = new Point(18, 31);
        processLabel.Size = new Size(125, 22);
        targetGroup.Controls.Add(processLabel);

        processCombo = new ComboBox();
        processCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        processCombo.Location = new Point(150, 28);
        processCombo.Size = new Size(585, 25);
        processCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // SelectedIndexChanged, unlike SelectionChangeCommitted, also fires for programmatic
        // selection, so OnProcessChanged runs whenever the selected item changes by any means.
        processCombo.SelectedIndexChanged += OnProcessChanged;
        targetGroup.Controls.Add(processCombo);

        autosaveStatusLabel = new Label();
        autosaveStatusLabel.Text = T("Auto-save: ON");
        autosaveStatusLabel.Location = new Point(745, 31);
        autosaveStatusLabel.Size = new Size(115, 24);
        autosaveStatusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        autosaveStatusLabel.TextAlign = ContentAlignment.MiddleRight;
        autosaveStatusLabel.Tag = "accentText";
        targetGroup.Controls.Add(autosaveStatusLabel);

        Label detectorLabel = new Label();
        detectorLabel.Text = T("Detection method");
        detectorLabel.Location = new Point(18, 80);
        detectorLabel.Size = new Size(125, 22);
        targetGroup.Controls.Add(detectorLabel);

        detectorCombo = new ComboBox();
        detectorCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        // The detector list is filled and "Taskbar Flash" selected before SelectedIndexChanged is
        // attached, so this initial selection does not run OnStage1DetectionMethodChanged.
        PopulateDetectorChoices("Taskbar Flash");
        detectorCombo.Location = new Point(150, 77);
        detectorCombo.Size = new Size(285, 25);
        detectorCombo.SelectedIndexChanged += OnStage1DetectionMethodChanged;
        targetGroup.Controls.Add(detectorCombo);

        muteOnStartCheck = new CheckBox();
        muteOnStartCheck.Text = T("Mute the selected application when monitoring starts");
        muteOnStartCheck.Location = new Point(455, 68);
        muteOnStartCheck.Size = new Size(420, 48);
        // Keep the second line of this localized checkbox label visible instead of clipping it.
        muteOnStartCheck.AutoSize = false;
        targetGroup.Controls.Add(muteOnStartCheck);

        screenGroup = new GroupBox();
        screenGroup.Text = T("Visual Change Detector");
        screenGroup.Location = new Point(18, 162);
        screenGroup.Size = new Size(910, 228);
        screenGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        detectionCanvas.Controls.Add(screenGroup);

        Label helpLabel = new Label();
        helpLabel.Text = T("Choose a small stable area of the game UI, then capture how it looks while waiting.");
        helpLabel.Location = new Point(18, 31);
        helpLabel.Size = new Size(820, 22);
        helpLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        helpLabel.Tag = "muted";
        screenGroup.Controls.Add(helpLabel);

        // The visual detector needs two steps in order: choose a screen area, then capture its
        // baseline appearance. The region label next to them shows the chosen area.
        selectRegionButton = new Button();
        selectRegionButton.Text = T("Choose Area to Monitor");
        selectRegionButton.Location = new Point(18, 65);
        selectRegionButton.Size = new Size(180, 32);
        selectRegionButton.Tag = "accentButton";
        selectRegionButton.Click += OnSelectRegion;
        screenGroup.Controls.Add(selectRegionButton);

        captureBaselineButton = new Button();
        captureBaselineButton.Text = T("Capture Baseline");
        captureBaselineButton.Location = new Point(210, 65);
        captureBaselineButton.Size = new Size(150, 32);
        captureBaselineButton.Click += delegate { CaptureBaseline(); };
        screenGroup.Controls.Add(captureBaselineButton);

        regionLabel = new Label();
        regionLabel.Text = T("Monitored area: not selected");
        regionLabel.Location = new Point(380, 71);
        regionLabel.Size = new Size(470, 22);
        regionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        regionLabel.Tag = "muted";
        screenGroup.Controls.Add(regionLabel);

        detectionThresholdLabel = new Label();
        detectionThresholdLabel.Text = T("Detection threshold");
        detectionThresholdLabel.Location = new Point(18, 123);
        detectionThresholdLabel.Size = new Size(120, 22);
        screenGroup.Controls.Add(detectionThresholdLabel);

        // Threshold accepts 0.5 to 100 in steps of 0.5 with one decimal place, which keeps it
        // above zero.
        thresholdNumeric = new NumericUpDown();
        thresholdNumeric.DecimalPlaces = 1;
        thresholdNumeric.Increment = 0.5M;
        thresholdNumeric.Minimum = 0.5M;
        thresholdNumeric.Maximum = 100M;
        thresholdNumeric.Location = new Point(145, 120);
        thresholdNumeric.Size = new Size(80, 25);
        screenGroup.Controls.Add(thresholdNumeric);

        detectionIntervalLabel = new Label();
        detectionIntervalLabel.Text = T("Check every");
        detectionIntervalLabel.Location = new Point(255, 123);
        detectionIntervalLabel.Size = new Size(95, 22);
        screenGroup.Controls.Add(detectionIntervalLabel);

        // Check interval in milliseconds, limited to 100–5000 in steps of 50.
        intervalNumeric = new NumericUpDown();
        intervalNumeric.Minimum = 100;
        intervalNumeric.Maximum = 5000;
        intervalNumeric.Increment = 50;
        intervalNumeric.Location = new Point(355, 120);
        intervalNumeric.Size = new Size(85, 25);
        screenGroup.Controls.Add(intervalNumeric);

        detectionMsLabel = new Label();
        detectionMsLabel.Text = "ms";
        detectionMsLabel.Location = new Point(448, 123);
        detectionMsLabel.AutoSize = true;
        detectionMsLabel.Tag = "muted";
        screenGroup.Controls.Add(detectionMsLabel);

        diffLabel = new Label();
        // Sets the label's initial "empty" state. It must come after the label is created and can
        // come before its layout, since only the label's content depends on it.
        SetStage1DiffState("empty");
        diffLabel.Location = new Point(520, 123);
        diffLabel.Size = new Size(205, 22);
        diffLabel.AutoEllipsis = true;
        diffLabel.Tag = "accentText";
        screenGroup.Controls.Add(diffLabel);

        // Live difference display starts on. Toggling it only changes what
        // UpdateLiveDifferenceVisibility shows.
        showLiveDifferenceCheck = new CheckBox();
        showLiveDifferenceCheck.Text = T("Show live difference");
        showLiveDifferenceCheck.Location = new Point(735, 121);
        showLiveDifferenceCheck.Size = new Size(145, 22);
        showLiveDifferenceCheck.AutoSize = false;
        showLiveDifferenceCheck.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        showLiveDifferenceCheck.Checked = true;
        showLiveDifferenceCheck.CheckedChanged += delegate { UpdateLiveDifferenceVisibility(); };
        screenGroup.Controls.Add(showLiveDifferenceCheck);

        Label minimizedHelpLabel = new Label();
        minimizedHelpLabel.Text = T("Minimized games are best-effort: some game engines stop providing fresh frames.");
        minimizedHelpLabel.Location = new Point(18, 165);
        minimizedHelpLabel.Size = new Size(820, 22);
        minimizedHelpLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        minimizedHelpLabel.Tag = "muted";
        screenGroup.Controls.Add(minimizedHelpLabel);

        captureHealthInlineLabel = new Label();
        captureHealthInlineLabel.Text = T("Capture: not tested");
        captureHealthInlineLabel.Location = new Point(18, 190);
        captureHealthInlineLabel.Size = new Size(820, 22);
        captureHealthInlineLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        captureHealthInlineLabel.Tag = "accentText";
        screenGroup.Controls.Add(captureHealthInlineLabel);

        // Keeps the Detection groups placed relative to the canvas, and runs once now for the
        // initial size.
        detectionCanvas.Resize += delegate { LayoutDetectionContent(detectionCanvas, targetGroup); };
        LayoutDetectionContent(detectionCanvas, targetGroup);

        Panel stage1Canvas = new Panel();
        stage1Canvas.Dock = DockStyle.Fill;
        stage1Tab.Controls.Add(stage1Canvas);

        stage1Group = new GroupBox();
        stage1Group.Text = T("Stage 1 - First detected event");
        stage1Group.Location = new Point(18, 18);
        stage1Group.Size = new Size(910, 280);
        stage1Group.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        stage1Canvas.Controls.Add(stage1Group);

        Label stage1Help = new Label();
        stage1Help.Text = T("Actions performed when the first event is detected.");
        stage1Help.Location = new Point(18, 31);
        stage1Help.Size = new Size(820, 22);
        stage1Help.Tag = "muted";
        stage1Group.Controls.Add(stage1Help);

        stage1SoundCheck = new CheckBox();
        stage1SoundCheck.Text = T("Play notification sound");
        stage1SoundCheck.Location = new Point(18, 72);
        stage1SoundCheck.AutoSize = true;
        stage1Group.Controls.Add(stage1SoundCheck);

        // One-row sound picker. Column 0 takes 100% of the width left after the three fixed button
        // columns (115 + 105 + 105 = 325 px), so at the 832 px design width the sound combo gets
        // 507 px.
        TableLayoutPanel stage1SoundRow = new TableLayoutPanel();
        stage1SoundRow.Location = new Point(18, 101);
        stage1SoundRow.Size = new Size(832, 32);
        stage1SoundRow.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        stage1SoundRow.ColumnCount = 4;
        stage1SoundRow.RowCount = 1;
        stage1SoundRow.Margin = new Padding(0);
        stage1SoundRow.Padding = new Padding(0);
        stage1SoundRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        stage1SoundRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115F));
        stage1SoundRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
        stage1SoundRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
        stage1SoundRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        stage1Group.Controls.Add(stage1SoundRow);

        stage1SoundText = new ComboBox();
        stage1SoundText.Dock = DockStyle.Fill;
        stage1SoundText.Margin = new Padding(0, 3, 10, 0);
        stage1SoundText.DropDownStyle = ComboBoxStyle.DropDownList;
        // With IntegralHeight off, the dropdown uses exactly the 260 px DropDownHeight instead of
        // snapping to whole items.
        stage1SoundText.IntegralHeight = false;
        stage1SoundText.DropDownHeight = 260;
        stage1SoundRow.Controls.Add(stage1SoundText, 0, 0);
        // Fills the Stage 1 sound list and selects the Stage 1 default path.
        RefreshSoundChoices(stage1SoundText, 1, DefaultSoundPath(1));

        stage1BrowseButton = new Button();
        stage1BrowseButton.Text = T("Import...");
        stage1BrowseButton.Dock = DockStyle.Fill;
        stage1BrowseButton.Margin = new Padding(0, 0, 10, 0);
        // Imports a file for stage 1. The "stage1" string is passed to ImportSound along with the
        // combo to refresh.
        stage1BrowseButton.Click += delegate { ImportSound(stage1SoundText, 1, "stage1"); };
        stage1SoundRow.Controls.Add(stage1BrowseButton, 1, 0);

        stage1DefaultSoundButton = new Button();
        stage1DefaultSoundButton.Text = T("Default");
        stage1DefaultSoundButton.Dock = DockStyle.Fill;
        stage1DefaultSoundButton.Margin = new Padding(0, 0, 10, 0);
        stage1DefaultSoundButton.Click += delegate { ResetSoundToDefault(stage1SoundText, 1); };
        stage1SoundRow.Controls.Add(stage1DefaultSoundButton, 2, 0);

        stage1PreviewButton = new Button();
        stage1PreviewButton.Text = T("Preview");
        stage1PreviewButton.Dock = DockStyle.Fill;
        stage1PreviewButton.Margin = new Padding(0);
        // Preview resolves the selected entry to a file path and plays it on the chosen endpoint
        // at the alert volume. alertVolumeNumeric is created much later in this method, but the
        // delegate reads it only when clicked, by which time it exists. ReportAudioStatus receives
        // the playback result.
        stage1PreviewButton.Click += delegate { SoundTools.PlayAsync(ResolveSoundPath(GetSelectedSoundPath(stage1SoundText, 1)), SelectedAudioEndpointId(), (int)alertVolumeNumeric.Value, ReportAudioStatus); };
        stage1SoundRow.Controls.Add(stage1PreviewButton, 3, 0);

        stage1StopFlashCheck = new CheckBox();
        stage1StopFlashCheck.Text = T("Stop taskbar flashing");
        stage1StopFlashCheck.Location = new Point(18, 158);
        stage1StopFlashCheck.AutoSize = true;
        stage1Group.Controls.Add(stage1StopFlashCheck);

        stage1UnmuteCheck = new CheckBox();
        stage1UnmuteCheck.Text = T("Unmute the selected application");
        stage1UnmuteCheck.Location = new Point(245, 158);
        stage1UnmuteCheck.AutoSize = true;
        stage1Group.Controls.Add(stage1UnmuteCheck);

        Label stage1Terminal = new Label();
        stage1Terminal.Text = T("If Stage 2 is disabled, Stage 1 is the final stage.");
        stage1Terminal.Location = new Point(18, 215);
        stage1Terminal.Size = new Size(820, 24);
        stage1Terminal.Tag = "muted";
        stage1Group.Controls.Add(stage1Terminal);

        // The Stage 2 tab can outgrow the window: its viewport scrolls only when the canvas exceeds it.
        Panel stage2Viewport = new Panel();
        // Viewport that clips the tall Stage 2 canvas. Scrolling moves the canvas by a negative
        // Top rather than using AutoScroll.
        stage2Viewport.Dock = DockStyle.Fill;
        // Also lets Tab traversal enter the scrolling viewport.
        stage2Viewport.TabStop = true;
        stage2Tab.Controls.Add(stage2Viewport);
        // Custom vertical bar docked right. It starts hidden and layoutStage2Viewport shows it
        // only when the viewport is shorter than the content. It is registered in
        // localizedScrollBarNames under the English key "Stage 2".
        GqnVScrollBar stage2VScroll = new GqnVScrollBar();
        localizedScrollBarNames.Add(stage2VScroll, "Stage 2");
        stage2VScroll.Dock = DockStyle.Right;
        stage2VScroll.Visible = false;
        stage2VScroll.UsePageWheelDistance = true;
        stage2Viewport.Controls.Add(stage2VScroll);
        // The canvas stays at x 0. Its Top is always minus the scroll bar's Value, which is how
        // the page scrolls.
        Panel stage2Canvas = new Panel();
        stage2Canvas.Location = new Point(0, 0);
        // Lets the canvas take focus so it receives mouse wheel input.
        stage2Canvas.TabStop = true;
        stage2Canvas.AutoScroll = false;
        // Marks the canvas as a wheel scrolling target.
        stage2Canvas.Tag = "wheelScrollCanvas";
        stage2Viewport.Controls.Add(stage2Canvas);

        // The two Stage 2 groups span y 18 to 631 (stage2VisualGroup at 416 plus 215). Adding an
        // 18 px bottom margin gives the 649 px content height used by layoutStage2Viewport.
        stage2Group = new GroupBox();
        stage2Group.Text = T("Stage 2 - Optional second event");
        stage2Group.Location = new Point(18, 18);
        stage2Group.Size = new Size(910, 382);
        stage2Group.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        stage2Canvas.Controls.Add(stage2Group);

        stage2EnabledCheck = new CheckBox();
        stage2EnabledCheck.Text = T("Use a second detection stage");
        stage2EnabledCheck.Location = new Point(18, 34);
        stage2EnabledCheck.AutoSize = true;
        stage2EnabledCheck.CheckedChanged += OnStage2EnabledChanged;
        stage2Group.Controls.Add(stage2EnabledCheck);

        stage2DifferentApplicationCheck = new CheckBox();
        stage2DifferentApplicationCheck.Text = T("Use a different application for Stage 2");
        stage2DifferentApplicationCheck.Location = new Point(18, 66);
        stage2DifferentApplicationCheck.AutoSize = true;
        stage2DifferentApplicationCheck.CheckedChanged += OnStage2DifferentApplicationChanged;
        stage2Group.Controls.Add(stage2DifferentApplicationCheck);

        stage2ApplicationLabel = new Label();
        stage2ApplicationLabel.Text = T("Stage 2 application");
        stage2ApplicationLabel.Location = new Point(38, 100);
        stage2ApplicationLabel.Size = new Size(180, 22);
        stage2Group.Controls.Add(stage2ApplicationLabel);
        // Editable combo, so a process name can be typed as well as picked. The list is rebuilt
        // from running applications each time it opens.
        stage2ApplicationCombo = new ClickToOpenComboBox();
        stage2ApplicationCombo.Location = new Point(225, 96);
        stage2ApplicationCombo.Size = new Size(305, 26);
        stage2ApplicationCombo.DropDownStyle = ComboBoxStyle.DropDown;
        stage2ApplicationCombo.IntegralHeight = false;
        stage2ApplicationCombo.DropDownHeight = 260;
        stage2ApplicationCombo.DropDown += delegate { RefreshStage2ApplicationChoices(); };
        // Three entry paths reach the Stage 2 application name: TextUpdate for typing,
        // SelectionChangeCommitted for picking from the list, and Validated when focus leaves the
        // box.
        stage2ApplicationCombo.TextUpdate += OnStage2ApplicationTextEdited;
        stage2ApplicationCombo.SelectionChangeCommitted += OnStage2ApplicationChoiceCommitted;
        stage2ApplicationCombo.Validated += OnStage2ApplicationNameValidated;
        stage2Group.Controls.Add(stage2ApplicationCombo);
        stage2ApplicationHintLabel = new Label();
        stage2ApplicationHintLabel.Text = T("Choose a running application or type its process name (for example Game.exe).");
        stage2ApplicationHintLabel.Location = new Point(540, 95);
        stage2ApplicationHintLabel.Size = new Size(330, 54);
        stage2ApplicationHintLabel.Tag = "muted";
        stage2Group.Controls.Add(stage2ApplicationHintLabel);

        stage2DetectionLabel = new Label();
        stage2DetectionLabel.Text = T("Stage 2 detection method");
        stage2DetectionLabel.Location = new Point(38, 160);
        stage2DetectionLabel.Size = new Size(230, 22);
        stage2Group.Controls.Add(stage2DetectionLabel);
        stage2DetectionCombo = new ComboBox();
        stage2DetectionCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        stage2DetectionCombo.Location = new Point(275, 156);
        stage2DetectionCombo.Size = new Size(255, 25);
        // The Stage 2 method list depends on the Stage 1 detector, so detectorCombo must already
        // be populated. The change handler is attached after this initial fill.
        PopulateStage2DetectorChoices(SelectedDetectorMode());
        stage2DetectionCombo.SelectedIndexChanged += OnStage2DetectionMethodChanged;
        stage2Group.Controls.Add(stage2DetectionCombo);

        stage2TimingLabel = new Label();
        stage2TimingLabel.Text = T("Accept Stage 2 between");
        stage2TimingLabel.Location = new Point(18, 200);
        stage2TimingLabel.Size = new Size(145, 22);
        stage2Group.Controls.Add(stage2TimingLabel);
        // Stage 2 timing window, in seconds after Stage 1. Minimum is limited to 1–3600 and
        // maximum to 2–7200. The two boxes are not tied to each other here.
        stage2MinNumeric = new NumericUpDown();
        stage2MinNumeric.Minimum = 1;
        stage2MinNumeric.Maximum = 3600;
        stage2MinNumeric.Location = new Point(170, 197);
        stage2MinNumeric.Size = new Size(75, 25);
        stage2Group.Controls.Add(stage2MinNumeric);

        stage2TimingAndLabel = new Label();
        stage2TimingAndLabel.Text = T("and");
        stage2TimingAndLabel.Location = new Point(255, 200);
        stage2TimingAndLabel.AutoSize = true;
        stage2TimingAndLabel.Tag = "muted";
        stage2Group.Controls.Add(stage2TimingAndLabel);
        stage2MaxNumeric = new NumericUpDown();
        stage2MaxNumeric.Minimum = 2;
        stage2MaxNumeric.Maximum = 7200;
        stage2MaxNumeric.Location = new Point(290, 197);
        stage2MaxNumeric.Size = new Size(80, 25);
        stage2Group.Controls.Add(stage2MaxNumeric);

        stage2SecondsLabel = new Label();
        stage2SecondsLabel.Text = T("seconds after Stage 1");
        stage2SecondsLabel.Location = new Point(380, 200);
        stage2SecondsLabel.Size = new Size(170, 22);
        stage2SecondsLabel.Tag = "muted";
        stage2Group.Controls.Add(stage2SecondsLabel);

        stage2SoundCheck = new CheckBox();
        stage2SoundCheck.Text = T("Play notification sound");
        stage2SoundCheck.Location = new Point(18, 241);
        stage2SoundCheck.AutoSize = true;
        stage2Group.Controls.Add(stage2SoundCheck);

        // Same four-column layout as the Stage 1 sound row: a stretching combo plus three fixed
        // 115/105/105 px buttons.
        TableLayoutPanel stage2SoundRow = new TableLayoutPanel();
        stage2SoundRow.Location = new Point(18, 270);
        stage2SoundRow.Size = new Size(832, 32);
        stage2SoundRow.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        stage2SoundRow.ColumnCount = 4;
        stage2SoundRow.RowCount = 1;
        stage2SoundRow.Margin = new Padding(0);
        stage2SoundRow.Padding = new Padding(0);
        stage2SoundRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        stage2SoundRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115F));
        stage2SoundRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
        stage2SoundRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
        stage2SoundRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        stage2Group.Controls.Add(stage2SoundRow);

        stage2SoundText = new ComboBox();
        stage2SoundText.Dock = DockStyle.Fill;
        stage2SoundText.Margin = new Padding(0, 3, 10, 0);
        stage2SoundText.DropDownStyle = ComboBoxStyle.DropDownList;
        stage2SoundText.IntegralHeight = false;
        stage2SoundText.DropDownHeight = 260;
        stage2SoundRow.Controls.Add(stage2SoundText, 0, 0);
        // Fills the Stage 2 list with the same choices but selects the Stage 2 default.
        RefreshSoundChoices(stage2SoundText, 2, DefaultSoundPath(2));

        stage2BrowseButton = new Button();
        stage2BrowseButton.Text = T("Import...");
        stage2BrowseButton.Dock = DockStyle.Fill;
        stage2BrowseButton.Margin = new Padding(0, 0, 10, 0);
        stage2BrowseButton.Click += delegate { ImportSound(stage2SoundText, 2, "stage2"); };
        stage2SoundRow.Controls.Add(stage2BrowseButton, 1, 0);

        stage2DefaultSoundButton = new Button();
        stage2DefaultSoundButton.Text = T("Default");
        stage2DefaultSoundButton.Dock = DockStyle.Fill;
        stage2DefaultSoundButton.Margin = new Padding(0, 0, 10, 0);
        stage2DefaultSoundButton.Click += delegate { ResetSoundToDefault(stage2SoundText, 2); };
        stage2SoundRow.Controls.Add(stage2DefaultSoundButton, 2, 0);

        stage2PreviewButton = new Button();
        stage2PreviewButton.Text = T("Preview");
        stage2PreviewButton.Dock = DockStyle.Fill;
        stage2PreviewButton.Margin = new Padding(0);
        // Same preview path as Stage 1, reading stage2SoundText and the shared alert volume when
        // clicked.
        stage2PreviewButton.Click += delegate { SoundTools.PlayAsync(ResolveSoundPath(GetSelectedSoundPath(stage2SoundText, 2)), SelectedAudioEndpointId(), (int)alertVolumeNumeric.Value, ReportAudioStatus); };
        stage2SoundRow.Controls.Add(stage2PreviewButton, 3, 0);

        stage2StopFlashCheck = new CheckBox();
        stage2StopFlashCheck.Text = T("Stop taskbar flashing");
        stage2StopFlashCheck.Location = new Point(18, 326);
        stage2StopFlashCheck.AutoSize = true;
        stage2Group.Controls.Add(stage2StopFlashCheck);

        stage2UnmuteCheck = new CheckBox();
        stage2UnmuteCheck.Text = T("Unmute the selected application");
        stage2UnmuteCheck.Location = new Point(245, 326);
        stage2UnmuteCheck.AutoSize = true;
        stage2Group.Controls.Add(stage2UnmuteCheck);

        // Second group on the Stage 2 canvas, directly under stage2Group. Its bottom edge sets the
        // scrollable content height.
        stage2VisualGroup = new GroupBox();
        stage2VisualGroup.Text = T("Separate visual detector for Stage 2");
        stage2VisualGroup.Location = new Point(18, 416);
        stage2VisualGroup.Size = new Size(910, 215);
        stage2VisualGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        stage2Canvas.Controls.Add(stage2VisualGroup);

        stage2SeparateVisualCheck = new CheckBox();
        stage2SeparateVisualCheck.Text = T("Use a different monitored area for Stage 2");
        stage2SeparateVisualCheck.Location = new Point(18, 32);
        stage2SeparateVisualCheck.AutoSize = true;
        stage2SeparateVisualCheck.CheckedChanged += delegate { UpdateStage2VisualUi(); };
        stage2VisualGroup.Controls.Add(stage2SeparateVisualCheck);

        Label stage2VisualHelp = new Label();
        stage2VisualHelp.Text = T("Configure the visual area and baseline used when Stage 2 uses Visual Detection.");
        stage2VisualHelp.Location = new Point(18, 61);
        stage2VisualHelp.Size = new Size(820, 22);
        stage2VisualHelp.Tag = "muted";
        stage2VisualGroup.Controls.Add(stage2VisualHelp);

        stage2SelectRegionButton = new Button();
        stage2SelectRegionButton.Text = T("Choose Stage 2 Area");
        stage2SelectRegionButton.Location = new Point(18, 91);
        stage2SelectRegionButton.Size = new Size(170, 32);
        stage2SelectRegionButton.Tag = "accentButton";
        stage2SelectRegionButton.Click += OnSelectStage2Region;
        stage2VisualGroup.Controls.Add(stage2SelectRegionButton);

        stage2CaptureBaselineButton = new Button();
        stage2CaptureBaselineButton.Text = T("Capture Stage 2 Baseline");
        stage2CaptureBaselineButton.Location = new Point(200, 91);
        stage2CaptureBaselineButton.Size = new Size(185, 32);
        // The true argument is the only difference from what other callers of
        // CaptureStage2Baseline pass.
        stage2CaptureBaselineButton.Click += delegate { CaptureStage2Baseline(true); };
        stage2VisualGroup.Controls.Add(stage2CaptureBaselineButton);

        stage2RegionLabel = new Label();
        stage2RegionLabel.Text = T("Stage 2 area: not selected");
        stage2RegionLabel.Location = new Point(405, 97);
        stage2RegionLabel.Size = new Size(445, 22);
        stage2RegionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        stage2RegionLabel.Tag = "muted";
        stage2VisualGroup.Controls.Add(stage2RegionLabel);

        stage2ThresholdLabel = new Label();
        stage2ThresholdLabel.Text = T("Threshold");
        stage2ThresholdLabel.Location = new Point(18, 153);
        stage2ThresholdLabel.Size = new Size(70, 22);
        stage2VisualGroup.Controls.Add(stage2ThresholdLabel);

        stage2ThresholdNumeric = new NumericUpDown();
        stage2ThresholdNumeric.DecimalPlaces = 1;
        stage2ThresholdNumeric.Increment = 0.5M;
        stage2ThresholdNumeric.Minimum = 0.5M;
        stage2ThresholdNumeric.Maximum = 100M;
        stage2ThresholdNumeric.Location = new Point(92, 150);
        stage2ThresholdNumeric.Size = new Size(80, 25);
        stage2VisualGroup.Controls.Add(stage2ThresholdNumeric);

        stage2IntervalLabel = new Label();
        stage2IntervalLabel.Text = T("Check every");
        stage2IntervalLabel.Location = new Point(200, 153);
        stage2IntervalLabel.Size = new Size(100, 22);
        stage2VisualGroup.Controls.Add(stage2IntervalLabel);

        stage2IntervalNumeric = new NumericUpDown();
        stage2IntervalNumeric.Minimum = 100;
        stage2IntervalNumeric.Maximum = 5000;
        stage2IntervalNumeric.Increment = 50;
        stage2IntervalNumeric.Location = new Point(305, 150);
        stage2IntervalNumeric.Size = new Size(85, 25);
        stage2VisualGroup.Controls.Add(stage2IntervalNumeric);

        stage2MsLabel = new Label();
        stage2MsLabel.Text = "ms";
        stage2MsLabel.Location = new Point(398, 153);
        stage2MsLabel.AutoSize = true;
        stage2MsLabel.Tag = "muted";
        stage2VisualGroup.Controls.Add(stage2MsLabel);

        stage2DiffLabel = new Label();
        SetStage2DiffState("empty");
        stage2DiffLabel.Location = new Point(520, 153);
        stage2DiffLabel.Size = new Size(300, 22);
        stage2DiffLabel.AutoEllipsis = true;
        stage2DiffLabel.Tag = "accentText";
        stage2VisualGroup.Controls.Add(stage2DiffLabel);

        Label stage2TestModeHelp = new Label();
        stage2TestModeHelp.Text = "Capture a Stage 2 baseline before starting monitoring when this detector is enabled.";
        stage2TestModeHelp.Location = new Point(18, 184);
        stage2TestModeHelp.Size = new Size(820, 22);
        stage2TestModeHelp.Tag = "muted";
        stage2VisualGroup.Controls.Add(stage2TestModeHelp);

        exitNotifierAfterStage2Check = new CheckBox();
        exitNotifierAfterStage2Check.Checked = false;

        postStartCheckLabel = new Label();

        postStartCheckSecondsNumeric = new NumericUpDown();
        postStartCheckSecondsNumeric.Minimum = 1;
        postStartCheckSecondsNumeric.Maximum = 3600;
        postStartCheckSecondsNumeric.Value = DuplicateCooldownSeconds;

        postStartSecondsLabel = new Label();

        // The Stage 1 page does not scroll, so only its content layout follows canvas resizes.
        stage1Canvas.Resize += delegate { LayoutStage1Content(stage1Canvas, stage1SoundRow); };

        // Sizes the Stage 2 scroll range for 649 px of content. Example with a 500 px viewport:
        // the bar shows, LargeChange is 500, Maximum is 648, and the largest reachable Value is
        // 648 - 500 + 1 = 149, so at the bottom the canvas sits at Top -149 and shows content rows
        // 149–648. With a 700 px viewport the bar hides, Value resets to 0 and the canvas is
        // stretched to 700 px. Width loses the bar's width only when the bar is visible, with 300
        // px as the minimum.
        Action layoutStage2Viewport = delegate
        {
            int viewportWidth = Math.Max(300, stage2Viewport.ClientSize.Width);
            int viewportHeight = Math.Max(1, stage2Viewport.ClientSize.Height);
            bool needs = 649 > viewportHeight;
            stage2VScroll.Visible = needs;
            int canvasWidth = Math.Max(300, viewportWidth - (needs ? stage2VScroll.Width : 0));
            stage2VScroll.Minimum = 0;
            stage2VScroll.SmallChange = 48;
            stage2VScroll.LargeChange = Math.Max(1, Math.Min(649, viewportHeight));
            stage2VScroll.Maximum = 648;
            // A WinForms scroll bar can report values up to Maximum - LargeChange + 1, and this is
            // the largest Value that still keeps the canvas bottom inside the viewport.
            int maxVal = Math.Max(0, stage2VScroll.Maximum - stage2VScroll.LargeChange + 1);
            // Clamping after a resize stops a Value left over from a smaller viewport from pushing
            // the canvas so far up that blank space shows beneath it.
            if (!needs) stage2VScroll.Value = 0;
            else if (stage2VScroll.Value > maxVal) stage2VScroll.Value = maxVal;
            // The canvas is at least as tall as the viewport, so its background covers the page
            // when no scrolling is needed.
            stage2Canvas.SetBounds(0, -stage2VScroll.Value, canvasWidth, Math.Max(649, viewportHeight));
            LayoutStage2Content(stage2Canvas, stage2SoundRow);
            // Keeps the bar above the canvas in z-order, since both are children of the viewport
            // and overlap at the right edge.
            stage2VScroll.BringToFront();
        };
        // Dragging or clicking the bar moves the canvas to match.
        stage2VScroll.Scroll += delegate { stage2Canvas.Top = -stage2VScroll.Value; };
        stage2Viewport.Resize += delegate { layoutStage2Viewport(); };
        // Pointing at the canvas moves focus there so it receives wheel input; the wheel
        // handler below scrolls through a WheelAccumulator.
        stage2Canvas.MouseEnter += delegate
        {
            stage2Canvas.Focus();
        };
        WheelAccumulator stage2Wheel = new WheelAccumulator();
        // Wheel input is turned into scroll steps by the WheelAccumulator using a page distance
        // based on LargeChange. The sum is clamped to 0..maxVal, written back to the bar, and the
        // canvas is moved to match. Example: with Value 100, maxVal 149 and a step of 96, the
        // result 196 is clamped to 149.
        stage2Canvas.MouseWheel += delegate (object sender, MouseEventArgs e)
        {
            // With no scroll bar there is nothing to scroll, so wheel input is ignored.
            if (!stage2VScroll.Visible) return;
            int maxVal = Math.Max(0, stage2VScroll.Maximum - stage2VScroll.LargeChange + 1);
            int newValue = stage2VScroll.Value + stage2Wheel.Step(e.Delta, WheelAccumulator.PageDistance(stage2VScroll.LargeChange));
            newValue = Math.Max(0, Math.Min(maxVal, newValue));
            stage2VScroll.Value = newValue;
            stage2Canvas.Top = -newValue;
        };
        // First layout of both stage pages, because their Resize handlers have not fired yet.
        LayoutStage1Content(stage1Canvas, stage1SoundRow);
        layoutStage2Viewport();

        // Settings uses the same scrolling viewport as Stage 2.
        Panel settingsViewport = new Panel();
        // Same viewport, canvas and bar setup as Stage 2, with 1185 px of content.
        settingsViewport.Dock = DockStyle.Fill;
        settingsViewport.TabStop = true;
        settingsTab.Controls.Add(settingsViewport);
        GqnVScrollBar settingsVScroll = new GqnVScrollBar();
        localizedScrollBarNames.Add(settingsVScroll, "Settings");
        settingsVScroll.Dock = DockStyle.Right;
        settingsVScroll.Visible = false;
        settingsVScroll.UsePageWheelDistance = true;
        settingsViewport.Controls.Add(settingsVScroll);
        Panel settingsCanvas = new Panel();
        settingsCanvas.Location = new Point(0, 0);
        settingsCanvas.TabStop = true;
        settingsCanvas.AutoScroll = false;
        // Marks the canvas as a wheel scrolling target.
        settingsCanvas.Tag = "wheelScrollCanvas";
        settingsViewport.Controls.Add(settingsCanvas);

        // The Settings groups are stacked down the canvas at y 18, 104, 340, 594 and 1000. The
        // last one, Capture Health, ends at 1162.
        GroupBox applicationListGroup = new GroupBox();
        applicationListGroup.Text = T("Application list");
        applicationListGroup.Location = new Point(18, 18);
        applicationListGroup.Size = new Size(910, 70);
        applicationListGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        settingsCanvas.Controls.Add(applicationListGroup);

        experimentalApplicationFilterCheck = new CheckBox();
        experimentalApplicationFilterCheck.Text = T("Filter unlikely applications (experimental)");
        experimentalApplicationFilterCheck.Location = new Point(18, 31);
        experimentalApplicationFilterCheck.AutoSize = true;
        experimentalApplicationFilterCheck.Checked = false;
        experimentalApplicationFilterCheck.CheckedChanged += OnExperimentalApplicationFilterChanged;
        applicationListGroup.Controls.Add(experimentalApplicationFilterCheck);

        GroupBox profileSettingsGroup = new GroupBox();
        profileSettingsGroup.Text = T("Profiles & Visual Baselines");
        profileSettingsGroup.Location = new Point(18, 104);
        profileSettingsGroup.Size = new Size(910, 220);
        profileSettingsGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        settingsCanvas.Controls.Add(profileSettingsGroup);

        autoSaveProfilesCheck = new CheckBox();
        autoSaveProfilesCheck.Text = T("Automatically save settings for each application");
        autoSaveProfilesCheck.Location = new Point(18, 31);
        autoSaveProfilesCheck.AutoSize = true;
        // Turning auto-save off switches the profile section to the named manual presets below, as
        // the hint label says.
        autoSaveProfilesCheck.CheckedChanged += OnAutoSaveProfilesChanged;
        profileSettingsGroup.Controls.Add(autoSaveProfilesCheck);

        resetProfileButton = new Button();
        resetProfileButton.Text = T("Restore defaults");
        resetProfileButton.Location = new Point(710, 26);
        resetProfileButton.Size = new Size(165, 30);
        resetProfileButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        resetProfileButton.Click += delegate { ResetSelectedGameProfile(); };
        profileSettingsGroup.Controls.Add(resetProfileButton);

        Label manualPresetLabel = new Label();
        manualPresetLabel.Text = T("Manual preset");
        manualPresetLabel.Location = new Point(18, 76);
        manualPresetLabel.Size = new Size(100, 22);
        profileSettingsGroup.Controls.Add(manualPresetLabel);

        // Editable, so a new preset name can be typed or a saved one chosen. Entering the box or
        // opening its list hides any visible tooltip, working with the Popup filter on
        // helpToolTip.
        manualPresetCombo = new ClickToOpenComboBox();
        manualPresetCombo.DropDownStyle = ComboBoxStyle.DropDown;
        manualPresetCombo.Location = new Point(125, 73);
        manualPresetCombo.Size = new Size(265, 25);
        manualPresetCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        manualPresetCombo.Enter += HideManualPresetToolTip;
        manualPresetCombo.DropDown += HideManualPresetToolTip;
        profileSettingsGroup.Controls.Add(manualPresetCombo);

        saveManualPresetButton = new Button();
        saveManualPresetButton.Text = T("Save preset");
        saveManualPresetButton.Location = new Point(405, 71);
        saveManualPresetButton.Size = new Size(105, 29);
        saveManualPresetButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        saveManualPresetButton.Tag = "accentButton";
        // Save, Load and Delete each act on the name currently in manualPresetCombo.
        saveManualPresetButton.Click += delegate { SaveManualPreset(); };
        profileSettingsGroup.Controls.Add(saveManualPresetButton);

        loadManualPresetButton = new Button();
        loadManualPresetButton.Text = T("Load");
        loadManualPresetButton.Location = new Point(520, 71);
        loadManualPresetButton.Size = new Size(85, 29);
        loadManualPresetButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        loadManualPresetButton.Click += delegate { LoadManualPreset(); };
        profileSettingsGroup.Controls.Add(loadManualPresetButton);

        deleteManualPresetButton = new Button();
        deleteManualPresetButton.Text = T("Delete");
        deleteManualPresetButton.Location = new Point(615, 71);
        deleteManualPresetButton.Size = new Size(85, 29);
        deleteManualPresetButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        deleteManualPresetButton.Click += delegate { DeleteManualPreset(); };
        profileSettingsGroup.Controls.Add(deleteManualPresetButton);

        Label manualPresetHintLabel = new Label();
        manualPresetHintLabel.Text = T("Turn auto-save off to use named manual presets for the selected game or application.");
        manualPresetHintLabel.Location = new Point(125, 103);
        manualPresetHintLabel.Size = new Size(650, 22);
        manualPresetHintLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        manualPresetHintLabel.Tag = "muted";
        profileSettingsGroup.Controls.Add(manualPresetHintLabel);

        saveBaselinesCheck = new CheckBox();
        saveBaselinesCheck.Text = T("Save captured visual baselines to disk");
        saveBaselinesCheck.Location = new Point(18, 144);
        saveBaselinesCheck.AutoSize = true;
        // Baseline saving has its own handler instead of the shared global-settings handler.
        saveBaselinesCheck.CheckedChanged += OnSaveBaselinesChanged;
        profileSettingsGroup.Controls.Add(saveBaselinesCheck);

        settingsBaselineHintLabel = new Label();
        settingsBaselineHintLabel.Text = T("Saved Stage 1 / Stage 2 baselines are reloaded automatically for the current profile.");
        settingsBaselineHintLabel.Location = new Point(38, 169);
        settingsBaselineHintLabel.Size = new Size(835, 36);
        settingsBaselineHintLabel.Tag = "muted";
        profileSettingsGroup.Controls.Add(settingsBaselineHintLabel);

        GroupBox alertSettingsGroup = new GroupBox();
        alertSettingsGroup.Text = T("Alerts & Audio");
        alertSettingsGroup.Location = new Point(18, 340);
        alertSettingsGroup.Size = new Size(910, 238);
        alertSettingsGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        settingsCanvas.Controls.Add(alertSettingsGroup);

        Label audioDeviceLabel = new Label();
        audioDeviceLabel.Text = T("Audio output");
        audioDeviceLabel.Location = new Point(18, 34);
        audioDeviceLabel.Size = new Size(90, 22);
        alertSettingsGroup.Controls.Add(audioDeviceLabel);

        audioDeviceCombo = new ComboBox();
        audioDeviceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        audioDeviceCombo.Location = new Point(115, 31);
        audioDeviceCombo.Size = new Size(390, 25);
        audioDeviceCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Device choice and alert volume go through OnGlobalSettingsChanged, so they are app-wide
        // settings and not part of a game profile.
        audioDeviceCombo.SelectedIndexChanged += OnGlobalSettingsChanged;
        alertSettingsGroup.Controls.Add(audioDeviceCombo);

        refreshAudioButton = new Button();
        refreshAudioButton.Text = T("Refresh audio");
        refreshAudioButton.Location = new Point(518, 29);
        refreshAudioButton.Size = new Size(110, 29);
        refreshAudioButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Order matters: the list is rebuilt first, then the saved device is selected again in the
        // new list.
        refreshAudioButton.Click += delegate { RefreshAudioDevices(); ApplySavedAudioDevice(); };
        alertSettingsGroup.Controls.Add(refreshAudioButton);

        alertVolumeLabel = new Label();
        alertVolumeLabel.Text = T("Alert volume");
        alertVolumeLabel.Location = new Point(18, 78);
        alertVolumeLabel.Size = new Size(100, 22);
        alertSettingsGroup.Controls.Add(alertVolumeLabel);

        // Volume is 0–100 in steps of 5. Sound previews cast it to int when clicked.
        alertVolumeNumeric = new NumericUpDown();
        alertVolumeNumeric.Minimum = 0;
        alertVolumeNumeric.Maximum = 100;
        alertVolumeNumeric.Increment = 5;
        alertVolumeNumeric.Location = new Point(125, 75);
        alertVolumeNumeric.Size = new Size(80, 25);
        alertVolumeNumeric.ValueChanged += OnGlobalSettingsChanged;
        alertSettingsGroup.Controls.Add(alertVolumeNumeric);

        alertPercentLabel = new Label();
        alertPercentLabel.Text = "%";
        alertPercentLabel.Location = new Point(212, 78);
        alertPercentLabel.AutoSize = true;
        alertPercentLabel.Tag = "muted";
        alertSettingsGroup.Controls.Add(alertPercentLabel);

        windowsNotificationCheck = new CheckBox();
        windowsNotificationCheck.Text = T("Show a Windows notification when a stage is detected");
        windowsNotificationCheck.Location = new Point(300, 68);
        windowsNotificationCheck.Size = new Size(570, 38);
        windowsNotificationCheck.AutoSize = false;
        windowsNotificationCheck.CheckedChanged += OnWindowsNotificationChanged;
        alertSettingsGroup.Controls.Add(windowsNotificationCheck);

        notifyOnlyFinalStageCheck = new CheckBox();
        notifyOnlyFinalStageCheck.Text = T("Only notify for the final stage");
        notifyOnlyFinalStageCheck.Location = new Point(326, 108);
        notifyOnlyFinalStageCheck.AutoSize = true;
        // Starts checked. With Stage 2 enabled, the Stage 1 notification is then skipped, as the
        // tooltip below describes.
        notifyOnlyFinalStageCheck.Checked = true;
        notifyOnlyFinalStageCheck.CheckedChanged += OnGlobalSettingsChanged;
        alertSettingsGroup.Controls.Add(notifyOnlyFinalStageCheck);

        testAlertButton = new Button();
        testAlertButton.Text = T("Test alert");
        testAlertButton.Location = new Point(18, 147);
        testAlertButton.Size = new Size(110, 32);
        testAlertButton.Tag = "accentButton";
        testAlertButton.Click += delegate { TestConfiguredAlert(); };
        alertSettingsGroup.Controls.Add(testAlertButton);

        audioHintLabel = new Label();
        audioHintLabel.Text = T("WAV: selected audio device + alert volume. MP3: Windows Media playback on the default output + alert volume.");
        audioHintLabel.Location = new Point(145, 154);
        audioHintLabel.Size = new Size(725, 58);
        audioHintLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        audioHintLabel.Tag = "muted";
        alertSettingsGroup.Controls.Add(audioHintLabel);

        // Automation settings for game start and exit. Every control here saves through
        // OnAutomationSettingsChanged.
        automationGroup = new GroupBox();
        automationGroup.Text = T("Game Lifecycle Automation");
        automationGroup.Location = new Point(18, 594);
        automationGroup.Size = new Size(910, 390);
        automationGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        settingsCanvas.Controls.Add(automationGroup);

        autoLaunchNotifierCheck = new CheckBox();
        autoLaunchNotifierCheck.Text = T("Open Game Queue Notifier when this game starts");
        autoLaunchNotifierCheck.Location = new Point(18, 31);
        autoLaunchNotifierCheck.AutoSize = true;
        autoLaunchNotifierCheck.CheckedChanged += OnAutomationSettingsChanged;
        automationGroup.Controls.Add(autoLaunchNotifierCheck);

        // 2 px vertical accent line at x 27 from y 62 to 150. It visually connects the three
        // indented options at y 62, 94 and 126 to the "open when this game starts" option above
        // them.
        Panel automationSpineBranch = new Panel();
        automationSpineBranch.Location = new Point(27, 62);
        automationSpineBranch.Size = new Size(2, 88);
        automationSpineBranch.Tag = "accent";
        automationGroup.Controls.Add(automationSpineBranch);

        startMinimizedOnGameStartCheck = new CheckBox();
        startMinimizedOnGameStartCheck.Text = T("Start minimized when launched with this game");
        startMinimizedOnGameStartCheck.Location = new Point(44, 62);
        startMinimizedOnGameStartCheck.AutoSize = true;
        // Starts checked, so an automatic launch opens minimized unless the user turns this off.
        startMinimizedOnGameStartCheck.Checked = true;
        startMinimizedOnGameStartCheck.CheckedChanged += OnAutomationSettingsChanged;
        automationGroup.Controls.Add(startMinimizedOnGameStartCheck);

        muteGameOnLaunchCheck = new CheckBox();
        muteGameOnLaunchCheck.Text = T("Mute this game when Game Queue Notifier opens automatically");
        muteGameOnLaunchCheck.Location = new Point(44, 94);
        muteGameOnLaunchCheck.AutoSize = true;
        muteGameOnLaunchCheck.Checked = false;
        muteGameOnLaunchCheck.CheckedChanged += OnAutomationSettingsChanged;
        automationGroup.Controls.Add(muteGameOnLaunchCheck);

        autoMonitorGameCheck = new CheckBox();
        autoMonitorGameCheck.Text = T("Automatically start monitoring when this game starts");
        autoMonitorGameCheck.Location = new Point(44, 126);
        autoMonitorGameCheck.AutoSize = true;
        autoMonitorGameCheck.CheckedChanged += OnAutomationSettingsChanged;
        automationGroup.Controls.Add(autoMonitorGameCheck);

        closeNotifierOnGameExitCheck = new CheckBox();
        closeNotifierOnGameExitCheck.Text = T("Close Game Queue Notifier when the selected game exits");
        closeNotifierOnGameExitCheck.Location = new Point(18, 167);
        closeNotifierOnGameExitCheck.AutoSize = true;
        closeNotifierOnGameExitCheck.CheckedChanged += OnAutomationSettingsChanged;
        automationGroup.Controls.Add(closeNotifierOnGameExitCheck);

        runLaunchScriptCheck = new CheckBox();
        runLaunchScriptCheck.Text = T("Run a custom script / program when this game starts");
        runLaunchScriptCheck.Location = new Point(18, 202);
        runLaunchScriptCheck.AutoSize = true;
        // The script UI is updated first, then the change is saved.
        runLaunchScriptCheck.CheckedChanged += delegate { UpdateLaunchScriptUi(); OnAutomationSettingsChanged(this, EventArgs.Empty); };
        automationGroup.Controls.Add(runLaunchScriptCheck);

        launchScriptText = new TextBox();
        launchScriptText.Location = new Point(18, 236);
        launchScriptText.Size = new Size(675, 25);
        launchScriptText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Saves on every edit of the script path, not only when focus leaves the box.
        launchScriptText.TextChanged += OnAutomationSettingsChanged;
        automationGroup.Controls.Add(launchScriptText);

        browseLaunchScriptButton = new Button();
        browseLaunchScriptButton.Text = T("Browse...");
        browseLaunchScriptButton.Location = new Point(708, 234);
        browseLaunchScriptButton.Size = new Size(105, 29);
        browseLaunchScriptButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        browseLaunchScriptButton.Click += delegate { BrowseLaunchScript(); };
        automationGroup.Controls.Add(browseLaunchScriptButton);

        manageSavedAutomationButton = new Button();
        manageSavedAutomationButton.Text = T("Manage saved automations...");
        manageSavedAutomationButton.Location = new Point(18, 278);
        manageSavedAutomationButton.Size = new Size(220, 30);
        manageSavedAutomationButton.Click += delegate { ShowSavedAutomationManager(); };
        automationGroup.Controls.Add(manageSavedAutomationButton);

        launchAutomationHintLabel = new Label();
        launchAutomationHintLabel.Text = T("Background helper: inactive");
        launchAutomationHintLabel.Location = new Point(18, 320);
        launchAutomationHintLabel.Size = new Size(852, 30);
        launchAutomationHintLabel.Tag = "muted";
        automationGroup.Controls.Add(launchAutomationHintLabel);

        GroupBox healthGroup = new GroupBox();
        healthGroup.Text = T("Capture Health");
        healthGroup.Location = new Point(18, 1000);
        healthGroup.Size = new Size(910, 162);
        healthGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        settingsCanvas.Controls.Add(healthGroup);

        // Capture health options: a warning toggle saved globally and a manual test that reports
        // its result in the status label.
        captureHealthCheck = new CheckBox();
        captureHealthCheck.Text = T("Enable capture health warnings");
        captureHealthCheck.Location = new Point(18, 31);
        captureHealthCheck.AutoSize = true;
        captureHealthCheck.CheckedChanged += OnGlobalSettingsChanged;
        healthGroup.Controls.Add(captureHealthCheck);

        captureHealthTestButton = new Button();
        captureHealthTestButton.Text = T("Run capture test");
        captureHealthTestButton.Location = new Point(18, 72);
        captureHealthTestButton.Size = new Size(135, 32);
        captureHealthTestButton.Tag = "accentButton";
        captureHealthTestButton.Click += delegate { RunCaptureHealthTest(); };
        healthGroup.Controls.Add(captureHealthTestButton);

        captureHealthStatusLabel = new Label();
        captureHealthStatusLabel.Text = T("Capture health: not tested");
        captureHealthStatusLabel.Location = new Point(175, 78);
        captureHealthStatusLabel.Size = new Size(665, 24);
        captureHealthStatusLabel.Tag = "muted";
        healthGroup.Controls.Add(captureHealthStatusLabel);

        captureHealthHintLabel = new Label();
        captureHealthHintLabel.Text = T("Checks capture quality and visible changes. An unchanged image does not prove that capture is stale.");
        captureHealthHintLabel.Location = new Point(18, 112);
        captureHealthHintLabel.Size = new Size(852, 38);
        captureHealthHintLabel.Tag = "muted";
        healthGroup.Controls.Add(captureHealthHintLabel);

        // Same scroll math as the Stage 2 viewport with 1185 px of content. Example with a 600 px
        // viewport: LargeChange 600, Maximum 1184, and the largest Value is 1184 - 600 + 1 = 585.
        // Any viewport 1185 px or taller hides the bar and resets Value to 0.
        Action layoutSettingsViewport = delegate
        {
            int viewportWidth = Math.Max(300, settingsViewport.ClientSize.Width);
            int viewportHeight = Math.Max(1, settingsViewport.ClientSize.Height);
            bool needs = 1185 > viewportHeight;
            settingsVScroll.Visible = needs;
            int canvasWidth = Math.Max(300, viewportWidth - (needs ? settingsVScroll.Width : 0));
            settingsVScroll.Minimum = 0;
            settingsVScroll.SmallChange = 48;
            settingsVScroll.LargeChange = Math.Max(1, Math.Min(1185, viewportHeight));
            settingsVScroll.Maximum = 1184;
            int maxVal = Math.Max(0, settingsVScroll.Maximum - settingsVScroll.LargeChange + 1);
            if (!needs) settingsVScroll.Value = 0;
            else if (settingsVScroll.Value > maxVal) settingsVScroll.Value = maxVal;
            settingsCanvas.SetBounds(0, -settingsVScroll.Value, canvasWidth, Math.Max(1185, viewportHeight));
            // Sends all five settings groups to LayoutSettingsContent after the canvas is resized,
            // so their positions follow the new canvas width.
            LayoutSettingsContent(settingsCanvas, applicationListGroup, profileSettingsGroup, alertSettingsGroup, automationGroup, healthGroup);
            settingsVScroll.BringToFront();
        };
        settingsVScroll.Scroll += delegate { settingsCanvas.Top = -settingsVScroll.Value; };
        settingsViewport.Resize += delegate { layoutSettingsViewport(); };
        // Pointing at the canvas moves focus there so it receives wheel input.
        settingsCanvas.MouseEnter += delegate
        {
            settingsCanvas.Focus();
        };
        WheelAccumulator settingsWheel = new WheelAccumulator();
        // Wheel handling is identical to the Stage 2 canvas but uses its own accumulator, so
        // leftover wheel delta is never shared between the pages.
        settingsCanvas.MouseWheel += delegate (object sender, MouseEventArgs e)
        {
            if (!settingsVScroll.Visible) return;
            int maxVal = Math.Max(0, settingsVScroll.Maximum - settingsVScroll.LargeChange + 1);
            int newValue = settingsVScroll.Value + settingsWheel.Step(e.Delta, WheelAccumulator.PageDistance(settingsVScroll.LargeChange));
            newValue = Math.Max(0, Math.Min(maxVal, newValue));
            settingsVScroll.Value = newValue;
            settingsCanvas.Top = -newValue;
        };
        // Initial layout, because the viewport has not resized yet.
        layoutSettingsViewport();

        Panel logTabLayout = new Panel();
        logTabLayout.Dock = DockStyle.Fill;
        logTabLayout.Padding = new Padding(16);
        logTab.Controls.Add(logTabLayout);

        // Explicit rows keep the toolbar fixed while the log below it scrolls.
        TableLayoutPanel logLayout = new TableLayoutPanel();
        // Row 0 is a fixed 42 px toolbar, and row 1 (100%) takes the rest for the log.
        logLayout.Dock = DockStyle.Fill;
        logLayout.ColumnCount = 1;
        logLayout.RowCount = 2;
        logLayout.Margin = new Padding(0);
        logLayout.Padding = new Padding(0);
        logLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        logLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        logTabLayout.Controls.Add(logLayout);

        Panel logToolbar = new Panel();
        logToolbar.Dock = DockStyle.Fill;
        logToolbar.Margin = new Padding(0);
        // The 8 px bottom padding keeps the 32 px button clear of the log area within the 42 px
        // row.
        logToolbar.Padding = new Padding(0, 0, 0, 8);
        logLayout.Controls.Add(logToolbar, 0, 0);

        Button copyDiagnosticsButton = new Button();
        copyDiagnosticsButton.Text = T("Copy diagnostics");
        copyDiagnosticsButton.Location = new Point(0, 0);
        copyDiagnosticsButton.Size = new Size(145, 32);
        copyDiagnosticsButton.Tag = "accentButton";
        copyDiagnosticsButton.Click += delegate { CopyDiagnosticsToClipboard(); };
        logToolbar.Controls.Add(copyDiagnosticsButton);
        // Tooltips are registered with their English text through SetLocalizedToolTip rather than
        // set directly on helpToolTip.
        SetLocalizedToolTip(copyDiagnosticsButton,
            "Copies technical state and Activity Log. User/app-folder paths are redacted.");

        translateActivityLogCheck = new CheckBox();
        translateActivityLogCheck.Text = "Translate log entries";
        translateActivityLogCheck.AutoSize = false;
        translateActivityLogCheck.AutoEllipsis = true;
        translateActivityLogCheck.Anchor = AnchorStyles.Top;
        // Toggling translation rebuilds the visible log text first, then saves the choice as a
        // global setting.
        translateActivityLogCheck.CheckedChanged += delegate
        {
            RebuildActivityLogDisplay();
            OnGlobalSettingsChanged(translateActivityLogCheck, EventArgs.Empty);
        };
        logToolbar.Controls.Add(translateActivityLogCheck);
        SetLocalizedToolTip(translateActivityLogCheck,
            "Translates standard Activity Log entries. Technical details stay unchanged; " +
            "diagnostics are copied in English.");
        UpdateActivityLogTranslationUi();

        // Right-aligns the translation checkbox on one measured row without overlapping the
        // copy button.
        Action layoutActivityLogToolbar = delegate
        {
            // The delegate is also called from VisibleChanged and TextChanged, so it stops if
            // either control is gone.
            if (translateActivityLogCheck == null ||
                translateActivityLogCheck.IsDisposed ||
                logToolbar == null ||
                logToolbar.IsDisposed) return;
            // Places the checkbox as far right as possible, but never left of 16 px past the copy
            // button. Example: toolbar 900 px, copy button Right 145, so minLeft is 161. Text
            // measured at 140 px gives a desired 164 px, and the box lands at x 900 - 164 = 736.
            // At 250 px wide only 89 px are free, so the box shrinks to 89 px at x 161 and
            // AutoEllipsis cuts the text.
            int width = Math.Max(1, logToolbar.ClientSize.Width);
            int reserved = 0;
            int minLeft = copyDiagnosticsButton.Right + 16;
            int left = Math.Min(minLeft, Math.Max(0, width - 1));
            Size textSize = TextRenderer.MeasureText(
                translateActivityLogCheck.Text ?? string.Empty,
                translateActivityLogCheck.Font,
                new Size(int.MaxValue, 24),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // Adds 24 px to the measured text for the check glyph and spacing, with 28 px as the
            // minimum.
            int desired = Math.Max(28, textSize.Width + 24);
            int available = Math.Max(1, width - left - reserved);
            int checkWidth = Math.Max(1, Math.Min(desired, available));
            int checkLeft = Math.Max(left, width - checkWidth - reserved);
            translateActivityLogCheck.Size = new Size(checkWidth, 24);
            translateActivityLogCheck.Location = new Point(checkLeft, 5);
        };
        logToolbar.Resize += delegate { layoutActivityLogToolbar(); };
        // Resizes can happen while the Log tab is hidden, so layout runs again when the toolbar
        // becomes visible.
        logToolbar.VisibleChanged += delegate
        {
            if (logToolbar.Visible) layoutActivityLogToolbar();
        };
        // A language change alters the text width, so the box is measured and placed again.
        translateActivityLogCheck.TextChanged += delegate
        {
            layoutActivityLogToolbar();
        };
        layoutActivityLogToolbar();

        Panel logCanvasHost = new Panel();
        logCanvasHost.Dock = DockStyle.Fill;
        logCanvasHost.Margin = new Padding(0);
        logCanvasHost.Padding = new Padding(0);
        logLayout.Controls.Add(logCanvasHost, 0, 1);
        // Same custom bar as the scrolling pages, driven by GqnTextScrollBinding instead of a
        // canvas offset.
        GqnVScrollBar logScrollBar = new GqnVScrollBar();
        localizedScrollBarNames.Add(logScrollBar, "Activity Log");
        logScrollBar.Dock = DockStyle.Right;
        logScrollBar.Visible = false;
        logScrollBar.Tag = "logScrollbar";
        logCanvasHost.Controls.Add(logScrollBar);

        logBox = new TextBox();
        logBox.Dock = DockStyle.Fill;
        logBox.Margin = new Padding(0);
        logBox.Multiline = true;
        logBox.ReadOnly = true;
        logBox.ScrollBars = ScrollBars.None;   // the custom scroll bar replaces the native one
        logBox.Font = new Font("Consolas", 9F);
        logBox.Tag = "log";
        logCanvasHost.Controls.Add(logBox);
        // Puts the bar in front of the Fill-docked text box so it draws over the box's right edge
        // and gets the mouse input there.
        logScrollBar.BringToFront();

        // The binding is kept in logScrollBinding so the log bar can be reached after
        // construction.
        logScrollBinding = new GqnTextScrollBinding(logBox, logScrollBar);

        // A hidden page is not docked yet: it takes the host's size first, so the right-anchored
        // buttons of its cards keep their places once it is shown.
        infoTab.Bounds = pageHostPanel.ClientRectangle;
        Panel infoTabLayout = new Panel();
        infoTabLayout.Dock = DockStyle.Fill;
        infoTabLayout.Padding = new Padding(16);
        infoTab.Controls.Add(infoTabLayout);

        // Fixed row heights; the guide is the only row that stretches.
        TableLayoutPanel infoLayout = new TableLayoutPanel();
        infoLayout.Dock = DockStyle.Fill;
        infoLayout.ColumnCount = 1;
        infoLayout.RowCount = 5;
        // Row heights: 96 px support card, 12 px gap, 126 px summary cards, 12 px gap, and the
        // guide filling the rest. infoSummaryRelayout changes RowStyles[2] by index, so adding or
        // reordering rows breaks it.
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12F));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 126F));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12F));
        infoLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        infoTabLayout.Controls.Add(infoLayout);

        supportCardPanel = new Panel();
        supportCardPanel.Dock = DockStyle.Fill;
        supportCardPanel.Padding = new Padding(14);
        supportCardPanel.Margin = new Padding(0);
        supportCardPanel.Tag = "surfaceCard";
        infoLayout.Controls.Add(supportCardPanel, 0, 0);

        // Narrow accent bar along the card's left side. centerSupportIcon uses it as its
        // horizontal and vertical reference.
        Panel supportAccentBar = new Panel();
        supportAccentBar.Dock = DockStyle.Left;
        supportAccentBar.Width = 4;
        supportAccentBar.Tag = "accent";
        supportCardPanel.Controls.Add(supportAccentBar);

        // The icon is centered between the accent bar and the text column.
        Label supportIcon = new Label();
        supportIcon.Text = "☕"; // ☕
        // A symbol font so the cup glyph renders at 28 pt.
        supportIcon.Font = new Font("Segoe UI Symbol", 28F, FontStyle.Regular);
        supportIcon.Location = new Point(22, 12);
        supportIcon.Size = new Size(44, 52);
        supportIcon.TextAlign = ContentAlignment.MiddleCenter;
        supportIcon.Tag = "accentText";
        supportCardPanel.Controls.Add(supportIcon);

        Label supportTitle = new Label();
        supportTitle.Text = T("Buy me a coffee");
        supportTitle.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
        supportTitle.Location = new Point(76, 11);
        supportTitle.Size = new Size(390, 25);
        supportCardPanel.Controls.Add(supportTitle);

        Label supportDescription = new Label();
        supportDescription.Text = T("Game Queue Notifier is free. If you like it, you can support me.");
        supportDescription.Location = new Point(77, 38);
        supportDescription.Size = new Size(570, 20);
        supportDescription.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        supportDescription.Tag = "muted";
        supportCardPanel.Controls.Add(supportDescription);

        LinkLabel supportUrlLabel = new LinkLabel();
        supportUrlLabel.Text = "buymeacoffee.com/dorvario";
        supportUrlLabel.Location = new Point(77, 64);
        supportUrlLabel.Size = new Size(340, 20);
        supportUrlLabel.AutoSize = false;
        supportUrlLabel.LinkBehavior = LinkBehavior.HoverUnderline;
        // The link text and the button below both call OpenSupportPage.
        supportUrlLabel.LinkClicked += delegate { OpenSupportPage(); };
        supportUrlLabel.Tag = "supportLink";
        supportCardPanel.Controls.Add(supportUrlLabel);

        // Recenter the icon whenever the card layout changes.
        Action centerSupportIcon = delegate
        {
            // Before the first layout the accent bar has no height, so there is nothing to center
            // against yet.
            if (supportAccentBar.Height <= 0) return;
            int left = Math.Min(supportTitle.Left, Math.Min(supportDescription.Left, supportUrlLabel.Left));
            // Centers the icon between the bar and the leftmost text, and vertically along the
            // bar. Example: with 14 px card padding the bar spans x 14–18 and y 14–82 in a 96 px
            // card. The text starts at x 76, so x = 18 + (76 - 18 - 44) / 2 = 25 and y = 14 + (68
            // - 52) / 2 = 22.
            int x = supportAccentBar.Right + (left - supportAccentBar.Right - supportIcon.Width) / 2;
            int y = supportAccentBar.Top + (supportAccentBar.Height - supportIcon.Height) / 2;
            Point target = new Point(x, y);
            // Assigning only when the point differs stops the layout the move triggers from
            // calling this delegate again in a loop through supportCardPanel.Layout.
            if (supportIcon.Location != target) supportIcon.Location = target;
        };
        // Any change that moves the bar, the icon size or the text column recenters the icon.
        supportAccentBar.LocationChanged += delegate { centerSupportIcon(); };
        supportAccentBar.SizeChanged += delegate { centerSupportIcon(); };
        supportIcon.SizeChanged += delegate { centerSupportIcon(); };
        supportTitle.LocationChanged += delegate { centerSupportIcon(); };
        supportDescription.LocationChanged += delegate { centerSupportIcon(); };
        supportUrlLabel.LocationChanged += delegate { centerSupportIcon(); };
        supportCardPanel.Layout += delegate { centerSupportIcon(); };
        centerSupportIcon();

        supportButton = new Button();
        supportButton.Text = T("Buy me a coffee");
        supportButton.Location = new Point(680, 26);
        supportButton.Size = new Size(175, 40);
        supportButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        supportButton.Tag = "primary";
        supportButton.Click += delegate { OpenSupportPage(); };
        supportCardPanel.Controls.Add(supportButton);

        // Two equal 50% columns. The 6 px inner margins on the two cards add up to a 12 px gap
        // between them.
        TableLayoutPanel infoSummaryLayout = new TableLayoutPanel();
        infoSummaryLayout.Dock = DockStyle.Fill;
        infoSummaryLayout.Margin = new Padding(0);
        infoSummaryLayout.ColumnCount = 2;
        infoSummaryLayout.RowCount = 1;
        infoSummaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        infoSummaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        infoSummaryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        infoLayout.Controls.Add(infoSummaryLayout, 0, 2);

        Panel quickStartCard = new Panel();
        quickStartCard.Dock = DockStyle.Fill;
        quickStartCard.Margin = new Padding(0, 0, 6, 0);
        quickStartCard.Padding = new Padding(16);
        quickStartCard.Tag = "surfaceCard";
        infoSummaryLayout.Controls.Add(quickStartCard, 0, 0);

        Panel quickStartAccent = new Panel();
        quickStartAccent.Dock = DockStyle.Left;
        quickStartAccent.Width = 3;
        quickStartAccent.Tag = "accent";
        quickStartCard.Controls.Add(quickStartAccent);

        Label quickStartHeader = new Label();
        quickStartHeader.Text = T("Quick start");
        quickStartHeader.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
        quickStartHeader.Location = new Point(22, 14);
        quickStartHeader.Size = new Size(250, 24);
        quickStartCard.Controls.Add(quickStartHeader);

        Button onboardingButton = new Button();
        onboardingButton.Text = T("Show guide");
        onboardingButton.Size = new Size(90, 27);
        onboardingButton.Location = new Point(330, 10);
        onboardingButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        onboardingButton.Click += delegate { ShowQuickStartOnboarding(true); };
        quickStartCard.Controls.Add(onboardingButton);

        infoQuickStartText = new Label();
        // Fills the localized summary text. infoSummaryRelayout later measures that text to size
        // the labels.
        RefreshInfoSummaryLocalizedText();
        infoQuickStartText.Location = new Point(22, 43);
        infoQuickStartText.AutoSize = false;
        infoQuickStartText.Size = new Size(420, 72);
        infoQuickStartText.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        infoQuickStartText.Tag = "muted";
        quickStartCard.Controls.Add(infoQuickStartText);

        Panel detectionCard = new Panel();
        detectionCard.Dock = DockStyle.Fill;
        detectionCard.Margin = new Padding(6, 0, 0, 0);
        detectionCard.Padding = new Padding(16);
        detectionCard.Tag = "surfaceCard";
        infoSummaryLayout.Controls.Add(detectionCard, 1, 0);

        Panel detectionAccent = new Panel();
        detectionAccent.Dock = DockStyle.Left;
        detectionAccent.Width = 3;
        detectionAccent.Tag = "accent";
        detectionCard.Controls.Add(detectionAccent);
        {
        Label detectionHeader = new Label();
        detectionHeader.Text = T("Detection at a glance");
        detectionHeader.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
        detectionHeader.Location = new Point(22, 14);
        detectionHeader.Size = new Size(300, 24);
        detectionCard.Controls.Add(detectionHeader);

        infoDetectionText = new Label();
        RefreshInfoSummaryLocalizedText();
        infoDetectionText.Location = new Point(22, 43);
        infoDetectionText.AutoSize = false;
        infoDetectionText.Size = new Size(430, 72);
        infoDetectionText.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        infoDetectionText.Tag = "muted";
        detectionCard.Controls.Add(infoDetectionText);

        // Re-layout the two equal summary cards from their current widths. Measuring per
        // resize keeps both cards at the same height and grows them for longer translated
        // text. A reentrancy guard stops our own bounds writes from re-triggering the handler.
        infoSummaryRelayout = delegate
        {
            // Exits if a relayout is already running, because its own SetBounds and PerformLayout
            // calls raise the same Resize, SizeChanged and Layout events that trigger it.
            if (infoSummaryRelayoutBusy) return;
            int quickClientWidth = quickStartCard.ClientSize.Width;
            int detectionClientWidth = detectionCard.ClientSize.Width;
            // Skip until a resize gives both cards a real width.
            if (quickClientWidth < 280 || detectionClientWidth < 280) return;
            infoSummaryRelayoutBusy = true;
            try
            {
                // Each text label is inset 22 px on both sides of its card, with at least 140 px
                // kept for text.
                int quickWidth = Math.Max(140, quickClientWidth - 44);     // 22 px left + right padding
                int detectionWidth = Math.Max(140, detectionClientWidth - 44);
                // Word-wrap, but never split a word across lines.
                TextFormatFlags wrap = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
                // Measures wrapped height against a 4096 px height limit, so only the width
                // constrains it, and adds 2 px for rounding. Example: a 450 px card gives a 406 px
                // wrap width.
                int quickTextHeight = TextRenderer.MeasureText(
                    infoQuickStartText.Text ?? "", infoQuickStartText.Font,
                    new Size(quickWidth, 4096), wrap).Height + 2;
                int detectionTextHeight = TextRenderer.MeasureText(
                    infoDetectionText.Text ?? "", infoDetectionText.Font,
                    new Size(detectionWidth, 4096), wrap).Height + 2;

                // The cards inherit this row height.
                infoQuickStartText.SetBounds(22, 43, quickWidth, quickTextHeight);
                // Both labels sit at y 43, under the 24 px header at y 14.
                infoDetectionText.SetBounds(22, 43, detectionWidth, detectionTextHeight);
                int contentHeight = Math.Max(quickTextHeight, detectionTextHeight);
                // The summary row is 43 px of header space plus the taller text plus 13 px of
                // bottom space, but never under 126. Example: text 90 px high gives 146. Text 60
                // px high gives 116, so the row stays 126.
                float summaryHeight = Math.Max(
                    126F,
                    43F + contentHeight + 13F);
                // Skips the write when the difference is half a pixel or less, so a float mismatch
                // does not start another table layout.
                if (Math.Abs(infoLayout.RowStyles[2].Height - summaryHeight) > 0.5F)
                    infoLayout.RowStyles[2].Height = summaryHeight;
                // Lays out outer to inner so the cards' DisplayRectangle values read below already
                // reflect the new row height.
                infoLayout.PerformLayout();
                infoSummaryLayout.PerformLayout();
                quickStartCard.PerformLayout();
                detectionCard.PerformLayout();
                Rectangle qCard = quickStartCard.DisplayRectangle;
                Rectangle dCard = detectionCard.DisplayRectangle;
                // The accent strips are switched from docking to explicit bounds that match each
                // card's display rectangle, inside its 16 px padding, and brought in front of the
                // text labels.
                quickStartAccent.Dock = DockStyle.None;
                quickStartAccent.SetBounds(qCard.Left, qCard.Top, 3, Math.Max(0, qCard.Height));
                detectionAccent.Dock = DockStyle.None;
                detectionAccent.SetBounds(dCard.Left, dCard.Top, 3, Math.Max(0, dCard.Height));
                quickStartAccent.BringToFront();
                detectionAccent.BringToFront();
            }
            finally { infoSummaryRelayoutBusy = false; }
        };
        // Card resizes, label size changes, tab resizes and table layout all trigger the relayout.
        // The table Layout path runs only while the Info page is visible.
        quickStartCard.Resize += delegate { if (infoSummaryRelayout != null) infoSummaryRelayout(); };
        detectionCard.Resize += delegate { if (infoSummaryRelayout != null) infoSummaryRelayout(); };
        infoQuickStartText.SizeChanged += delegate { if (infoSummaryRelayout != null) infoSummaryRelayout(); };
        infoDetectionText.SizeChanged += delegate { if (infoSummaryRelayout != null) infoSummaryRelayout(); };
        infoTabLayout.Resize += delegate { if (infoSummaryRelayout != null) infoSummaryRelayout(); };
        infoSummaryLayout.Layout += delegate { if (infoTab.Visible && infoSummaryRelayout != null) infoSummaryRelayout(); };
        }

        Panel guideCard = new Panel();
        // The guide card fills the last row, so it takes whatever height the summary row leaves.
        guideCard.Dock = DockStyle.Fill;
        guideCard.Margin = new Padding(0);
        guideCard.Padding = new Padding(14);
        guideCard.Tag = "surfaceCard";
        infoLayout.Controls.Add(guideCard, 0, 4);

        TableLayoutPanel guideLayout = new TableLayoutPanel();
        guideLayout.Dock = DockStyle.Fill;
        guideLayout.Margin = new Padding(0);
        guideLayout.ColumnCount = 1;
        guideLayout.RowCount = 2;
        // 30 px header row, with the guide text box taking the rest.
        guideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        guideLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        guideCard.Controls.Add(guideLayout);

        Label guideHeader = new Label();
        guideHeader.Text = T("User guide");
        guideHeader.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
        guideHeader.Dock = DockStyle.Fill;
        guideHeader.TextAlign = ContentAlignment.MiddleLeft;
        guideLayout.Controls.Add(guideHeader, 0, 0);

        // The guide lives inside an inset surface panel rather than flush against the page,
        // so it does not crowd the page edge.
        Panel guideSurface = new Panel();
        guideSurface.Dock = DockStyle.Fill;
        guideSurface.Margin = new Padding(0);
        guideSurface.Padding = new Padding(8, 5, 8, 8);
        guideSurface.Tag = "surfaceCard";
        guideLayout.Controls.Add(guideSurface, 0, 1);

        // Scroll bar for the guide text, registered under "User guide" and tagged for surface
        // styling.
        GqnVScrollBar guideVScroll = new GqnVScrollBar();
        localizedScrollBarNames.Add(guideVScroll, "User guide");
        guideVScroll.Dock = DockStyle.Right;
        guideVScroll.Visible = false;
        guideVScroll.Tag = "surfaceScrollbar";
        guideSurface.Controls.Add(guideVScroll);

        // The custom scroll bar replaces the rich text box's own.
        infoGuideBox = new SilentReadOnlyRichTextBox();
        infoGuideBox.Dock = DockStyle.Fill;
        infoGuideBox.ReadOnly = true;
        infoGuideBox.ScrollBars = RichTextBoxScrollBars.None;
        infoGuideBox.WordWrap = true;
        infoGuideBox.BorderStyle = BorderStyle.None;
        infoGuideBox.Font = new Font("Segoe UI", 9.5F);
        infoGuideBox.Tag = "surfaceText";
        // With URL detection off, any addresses in the guide text stay plain text.
        infoGuideBox.DetectUrls = false;
        infoGuideBox.Text = BuildInfoGuideText();
        guideSurface.Controls.Add(infoGuideBox);
        // Keeps the bar in front of the Fill-docked guide box, as with the log.
        guideVScroll.BringToFront();

        // Links infoGuideBox to guideVScroll in the same way the log box is linked to its bar.
        new GqnTextScrollBinding(infoGuideBox, guideVScroll);

        // All tooltips are set after every control exists, with English source text passed to
        // SetLocalizedToolTip.
        SetLocalizedToolTip(languageCombo, "Changes the interface language. This global setting is not part of game profiles or presets.");
        SetLocalizedToolTip(refreshAudioButton, "Refreshes the Windows audio device list after devices are connected, removed or changed.");
        SetLocalizedToolTip(notifyOnlyFinalStageCheck, "With Stage 2 enabled, only Stage 2 sends the Windows notification. Otherwise Stage 1 does.");
SetLocalizedToolTip(themeCombo, "Switch between Dark and Light themes. Dark is the default."); SetLocalizedToolTip(accentCombo, "Choose the accent color for tabs, highlights and important buttons."); SetLocalizedToolTip(processCombo, "Choose the running game or application you want to monitor.");
SetLocalizedToolTip(autosaveStatusLabel, "When you select a game or application, its settings are saved automatically."); SetLocalizedToolTip(detectorCombo, "Choose Taskbar Flash or background visual-region detection.");
SetLocalizedToolTip(muteOnStartCheck, "Mute the selected application's Windows audio session when monitoring starts.");
SetLocalizedToolTip(selectRegionButton, "Choose an area of the game window. Recommended mode: Windowed or Borderless.");
SetLocalizedToolTip(captureBaselineButton, "Save the monitored area's current appearance as the visual baseline.");
SetLocalizedToolTip(thresholdNumeric, "Required visual difference before detection. Lower is more sensitive.");
SetLocalizedToolTip(intervalNumeric, "How often Visual Detection checks the area, in milliseconds.");
SetLocalizedToolTip(diffLabel, "Live difference between the current image and the captured baseline.");
SetLocalizedToolTip(showLiveDifferenceCheck, "Shows the live difference value. Turning this off reduces UI refresh work, but detection still runs.");
SetLocalizedToolTip(supportUrlLabel, "Click to open buymeacoffee.com/dorvario in your default web browser.");
SetLocalizedToolTip(supportButton, "Opens buymeacoffee.com/dorvario. Supporting me is optional.");
SetLocalizedToolTip(stage1SoundCheck, "Play the selected sound when Stage 1 is detected.");
SetLocalizedToolTip(stage1BrowseButton, "Import a custom WAV or MP3 file into the shared sound library.");
SetLocalizedToolTip(stage1PreviewButton, "Preview the currently selected Stage 1 sound.");
SetLocalizedToolTip(stage1StopFlashCheck, "Stop taskbar flashing after Stage 1.");
SetLocalizedToolTip(stage1UnmuteCheck, "Unmute the selected application after Stage 1.");
SetLocalizedToolTip(stage2EnabledCheck, "Enable this only if the game requires a separate second detection.");
SetLocalizedToolTip(stage2MinNumeric, "Earliest time after Stage 1 that Stage 2 can be accepted. A visual change that remains visible can be accepted when this time is reached.");
SetLocalizedToolTip(stage2MaxNumeric, "Latest time after Stage 1 that an event can count as Stage 2.");
SetLocalizedToolTip(stage2SoundCheck, "Play the selected sound when Stage 2 is detected.");
SetLocalizedToolTip(stage2BrowseButton, "Import a custom WAV or MP3 file into the shared sound library.");
SetLocalizedToolTip(stage2PreviewButton, "Preview the currently selected Stage 2 sound.");
SetLocalizedToolTip(stage2StopFlashCheck, "Stop taskbar flashing after Stage 2.");
SetLocalizedToolTip(stage2UnmuteCheck, "Unmute the selected application after Stage 2.");
SetLocalizedToolTip(stage2DifferentApplicationCheck,
    "Use another process for Stage 2, for example when matchmaking is in a launcher and the match runs in a separate game.");
SetLocalizedToolTip(stage2DetectionCombo, "Choose the detection method used for Stage 2.");
SetLocalizedToolTip(stage2SeparateVisualCheck, "Use a separate Stage 2 area and baseline. With a shared baseline, the image must return to it between stages.");
SetLocalizedToolTip(stage2SelectRegionButton, "Choose a Stage 2 area in the selected application's window. Recommended mode: Windowed or Borderless.");
SetLocalizedToolTip(stage2CaptureBaselineButton, "Capture the Stage 2 baseline. If Stage 2 uses another app, that app must be running.");
SetLocalizedToolTip(stage2ThresholdNumeric, "How different the Stage 2 area must become before Stage 2 is detected.");
SetLocalizedToolTip(stage2IntervalNumeric, "How often the separate Stage 2 area is checked, in milliseconds.");
SetLocalizedToolTip(stage2DiffLabel, "Shows the live difference for the separate Stage 2 visual detector.");
SetLocalizedToolTip(startButton, "Start monitoring using the current configuration.");
SetLocalizedToolTip(stopButton, "Stop monitoring without closing the game.");
SetLocalizedToolTip(testStage1Button, "Run Stage 1 actions immediately for testing.");
SetLocalizedToolTip(testStage2Button, "Run Stage 2 actions immediately for testing.");
SetLocalizedToolTip(muteSelectedGameButton, "Mute the selected game's Windows audio session.");
SetLocalizedToolTip(experimentalApplicationFilterCheck, "Hides obvious system apps. It may hide unusual games or launchers; turn it off if an app is missing.");
SetLocalizedToolTip(autoSaveProfilesCheck, "Saves changes for the selected game or application. Turn it off to use Manual Presets.");
SetLocalizedToolTip(resetProfileButton, "Restores settings for the selected game or application. Manual Presets are kept.");
SetLocalizedToolTip(manualPresetCombo, "Enter a new preset name or choose one saved for this game or application.");
SetLocalizedToolTip(saveBaselinesCheck, "Saves Stage 1/2 visual baselines as small PNG files so they can be reused later.");
SetLocalizedToolTip(audioDeviceCombo, "Choose the Windows playback device used for notification WAV files.");
SetLocalizedToolTip(alertVolumeNumeric, "Sets notification volume (0–100%). This does not change the game's volume.");
SetLocalizedToolTip(windowsNotificationCheck, "Show a Windows desktop notification when a stage is detected.");
// stage1BrowseButton and stage2BrowseButton get a second SetLocalizedToolTip call here with more
// detailed text than the one above.
SetLocalizedToolTip(stage1BrowseButton, "Import a custom WAV or MP3. It is copied to assets\\sounds\\custom and appears for both stages.");
SetLocalizedToolTip(stage1DefaultSoundButton, "Restore Default - Gentle Chime for Stage 1.");
SetLocalizedToolTip(stage2BrowseButton, "Import a custom WAV or MP3. It appears in the sound list for both stages.");
SetLocalizedToolTip(stage2DefaultSoundButton, "Restore Default - Bright Chime for Stage 2.");
SetLocalizedToolTip(autoLaunchNotifierCheck, "Opens GQN, selects this game, and loads its profile. Turning this off also disables automatic monitoring.");
SetLocalizedToolTip(startMinimizedOnGameStartCheck, "Starts GQN minimized when it opens automatically with this game. Manual launches are unaffected.");
SetLocalizedToolTip(muteGameOnLaunchCheck, "Mutes the game when GQN opens automatically. If audio is not ready yet, GQN retries briefly.");
SetLocalizedToolTip(autoMonitorGameCheck, "After automatic GQN startup, selects this game and starts monitoring.");
SetLocalizedToolTip(closeNotifierOnGameExitCheck, "Closes GQN when this game exits. Saved per game and in Manual Presets.");
SetLocalizedToolTip(runLaunchScriptCheck, "Runs the selected script/program when this game starts.");
SetLocalizedToolTip(manageSavedAutomationButton, "Shows saved applications that keep the helper active. Select one to disable its game-start automation.");
SetLocalizedToolTip(launchAutomationHintLabel, "Managed automatically, including startup with Windows when needed.");
SetLocalizedToolTip(captureHealthCheck, "Shows repeated background-capture failures in Capture Health, not only in the Activity Log.");
SetLocalizedToolTip(captureHealthTestButton, "Compares two captures. Reports blank output, visible changes or an unchanged image with unconfirmed freshness.");

        // Auto-save is attached last, after all initial values have been set, so building the UI
        // does not save a profile. Handlers run in the order they were added, so for detectorCombo
        // and stage2EnabledCheck their own change handlers run before AutoSaveCurrentProfile.
        detectorCombo.SelectedIndexChanged += AutoSaveCurrentProfile;
        muteOnStartCheck.CheckedChanged += AutoSaveCurrentProfile;
        thresholdNumeric.ValueChanged += AutoSaveCurrentProfile;
        intervalNumeric.ValueChanged += AutoSaveCurrentProfile;
        showLiveDifferenceCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage1SoundCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage1SoundText.SelectedIndexChanged += AutoSaveCurrentProfile;
        stage1StopFlashCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage1UnmuteCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage2EnabledCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage2MinNumeric.ValueChanged += AutoSaveCurrentProfile;
        stage2MaxNumeric.ValueChanged += AutoSaveCurrentProfile;
        stage2SoundCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage2SoundText.SelectedIndexChanged += AutoSaveCurrentProfile;
        stage2StopFlashCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage2UnmuteCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage2SeparateVisualCheck.CheckedChanged += AutoSaveCurrentProfile;
        stage2ThresholdNumeric.ValueChanged += AutoSaveCurrentProfile;
        stage2IntervalNumeric.ValueChanged += AutoSaveCurrentProfile;

        // On form resize the header pickers are laid out right to left from the header's right
        // edge with equal gaps: accent, then theme, then language. Each label is aligned to its
        // combo's Left, then the tab header buttons are laid out again.
        Resize += delegate
        {
            int right = headerPanel.ClientSize.Width - 20;
            accentCombo.Left = right - accentCombo.Width;
            accentLabel.Left = accentCombo.Left;
            themeCombo.Left = accentCombo.Left - themeCombo.Width - 20;
            themeLabel.Left = themeCombo.Left;
            languageCombo.Left = themeCombo.Left - languageCombo.Width - 20;
            languageLabel.Left = languageCombo.Left;
            LayoutTabHeaderButtons();
        };
        // Accessibility metadata is applied last because it covers controls created throughout
        // this method.
        InitializeAccessibilityMetadata();
    } // BuildUi()
} // MainForm
