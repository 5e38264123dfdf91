/*
 * Handles the form's appearance and language settings: it loads global settings at startup, pushes
 * them into the controls and re-saves them whenever a control changes. ApplyLanguage re-translates
 * the whole interface, and ApplyTheme recolours the control tree from one dark or light palette
 * plus an accent colour, including the native title bar. It also builds and lays out the custom
 * tab header buttons and fits localized rows to measured text widths. Three suppress flags are
 * raised while values are pushed into controls, so that change handlers neither re-enter nor save
 * half-loaded state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public partial class MainForm : Form {
  /// <summary>
  /// Re-translates every visible text for the given language code; it runs both from
  /// LoadAppearanceSettings at startup and from OnLanguageChanged when the user picks a language.
  /// </summary>
  private void ApplyLanguage(string code) {
    code = NormalizeLanguageCode(code);
    LoadLanguageDictionary(code);
    // If currentLanguageCode does not match the requested code after loading, the combo is moved
    // to currentLanguageCode. The suppress flag stops that selection from re-entering
    // OnLanguageChanged, and restoring the previous value keeps an outer suppression in place.
    if (!string.Equals(code, currentLanguageCode, StringComparison.OrdinalIgnoreCase)) {
      bool previous = suppressLanguageEvents;
      suppressLanguageEvents = true;
      try {
        SelectChoice(languageCombo, currentLanguageCode);
      } finally {
        suppressLanguageEvents = previous;
      }
    }
    // The current theme, accent, detector modes and sound paths are read before their combos are
    // repopulated with translated items, so the same selections can be restored afterwards.
    string themeValue = ChoiceValue(themeCombo, "Dark");
    string accentValue = ChoiceValue(accentCombo, "Blue");
    string detectorMode = SelectedDetectorMode();
    string stage2DetectorMode = SelectedStage2DetectionMode();
    string selected1 = GetSelectedSoundPath(stage1SoundText, 1);
    string selected2 = GetSelectedSoundPath(stage2SoundText, 2);
    ApplyLocalizedControlTexts();
    UpdateActivityLogTranslationUi();
    RefreshInfoSummaryLocalizedText();
    PopulateAppearanceChoices(themeValue, accentValue);
    PopulateDetectorChoices(detectorMode);
    PopulateStage2DetectorChoices(stage2DetectorMode);
    // Rebuilding the sound lists changes their selection, so profile autosave is held off to keep
    // this refill from being saved as a user edit.
    bool previousSuppressAutosave = suppressProfileAutosave;
    suppressProfileAutosave = true;
    try {
      RefreshSoundChoices(stage1SoundText, 1, selected1);
      RefreshSoundChoices(stage2SoundText, 2, selected2);
    } finally {
      suppressProfileAutosave = previousSuppressAutosave;
    }
    // A first item that is not a ProcessItem is the placeholder prompt, and only that prompt is
    // re-translated; real process entries are left untouched.
    if (processCombo != null && processCombo.Items.Count > 0 && !(processCombo.Items[0] is ProcessItem)) {
      processCombo.Items[0] = T("Start a game or application, then select it here");
    }
    RefreshAudioDevices();
    ApplySavedAudioDevice();
    if (infoGuideBox != null) {
      infoGuideBox.Text = BuildInfoGuideText();
      // Colours here match ApplyTheme's text and surface colours, so the rebuilt guide text keeps
      // the current theme.
      ApplyInfoGuideFormatting(darkTheme ? Color.FromArgb(236, 239, 244) : Color.FromArgb(31, 35, 41),
                               darkTheme ? Color.FromArgb(29, 32, 38) : Color.White);
    }
    RefreshLocalizedToolTips();
    UpdateNotificationUi();
    UpdateProfileSavingUi();
    RefreshDynamicLocalizedText();
    // Layout runs after every text has been replaced, because row widths are measured from the
    // translated strings.
    LayoutAllLocalizedRows();
    if (infoTab != null && infoTab.Visible) {
      QueueInfoSummaryRelayout();
    }
    if (translateActivityLogCheck != null) {
      RebuildActivityLogDisplay();
    }
    UpdateTabHeaderButtons();
    LayoutTabHeaderButtons();
    RefreshAccessibleControlNames();
    RefreshAccessibleDescriptions();
    QueueLanguageWarningIfNeeded();
  }

  /// <summary>
  /// Runs when the user picks a language; it skips while a language selection is being set in code.
  /// </summary>
  private void OnLanguageChanged(object sender, EventArgs e) {
    if (suppressLanguageEvents || languageCombo == null) {
      return;
    }
    string selectedLanguage = ChoiceValue(languageCombo, "en");
    // Clearing the last warning code lets a warning be queued again for the newly chosen language.
    lastLanguageWarningCode = null;
    ApplyLanguage(selectedLanguage);
    if (globalSettings == null) {
      globalSettings = new AppearanceSettings();
    }
    // SaveGlobalSettings then overwrites Language with the normalized pending-warning code or
    // currentLanguageCode, so that value is the one written.
    globalSettings.Language = selectedLanguage;
    SaveGlobalSettings();
  }

  /// <summary>
  /// Loads global settings once and pushes them into the controls, then applies language and theme
  /// directly, because the change events are suppressed while the controls are set.
  /// </summary>
  private void LoadAppearanceSettings() {
    string settingsPath = Path.Combine(appDirectory, "settings.json");
    // This is checked before Load, so it reflects whether a settings file or its backup existed
    // beforehand; only when neither exists is the language taken from Windows and saved at once.
    bool firstSettingsFile = !File.Exists(settingsPath) && !File.Exists(settingsPath + ".bak");
    globalSettings = appearanceStore.Load();
    if (firstSettingsFile) {
      globalSettings.Language = DetectInitialLanguageFromWindows();
      appearanceStore.Save(globalSettings);
    }
    // Any theme value other than "Light", including null, falls back to Dark.
    string theme = globalSettings.Theme == "Light" ? "Light" : "Dark";
    string accent = globalSettings.Accent;
    string language = NormalizeLanguageCode(globalSettings.Language);
    string[] knownAccents = new string[] { "Blue", "Cyan", "Purple", "Green", "Orange", "Pink", "Red" };
    bool accentKnown = false;
    // An accent that is not in the known list, for example a misspelt or empty name, falls back to
    // Blue so the accent combo always has a matching choice.
    foreach (string candidate in knownAccents) {
      if (candidate == accent) { accentKnown = true; break; }
    }
    if (!accentKnown) accent = "Blue";
    // While these flags are set, control events skip ApplyTheme and SaveGlobalSettings, so setting
    // one control cannot save the others before they are loaded.
    suppressAppearanceEvents = true;
    suppressGlobalSettingsEvents = true;
    try {
      SelectChoice(themeCombo, theme);
      SelectChoice(accentCombo, accent);
      // The language flag is cleared to false here rather than restored, so this method must not
      // run inside another language suppression.
      suppressLanguageEvents = true;
      SelectChoice(languageCombo, language);
      suppressLanguageEvents = false;
      autoSaveProfilesCheck.Checked = globalSettings.AutoSaveProfiles;
      saveBaselinesCheck.Checked = globalSettings.SaveBaselines;
      // Volume is clamped to 0–100 before it reaches the numeric control; a stored 150 becomes 100
      // and a stored -5 becomes 0.
      alertVolumeNumeric.Value = Math.Max(0, Math.Min(100, globalSettings.AlertVolume));
      windowsNotificationCheck.Checked = globalSettings.WindowsNotifications;
      notifyOnlyFinalStageCheck.Checked = globalSettings.NotifyOnlyFinalStage;
      captureHealthCheck.Checked = globalSettings.CaptureHealthEnabled;
      if (translateActivityLogCheck != null) {
        translateActivityLogCheck.Checked = globalSettings.TranslateActivityLog;
      }
      if (experimentalApplicationFilterCheck != null) {
        experimentalApplicationFilterCheck.Checked = globalSettings.ExperimentalApplicationFilter;
      }
    } finally {
      suppressAppearanceEvents = false;
      suppressGlobalSettingsEvents = false;
    }
    ApplyLanguage(language);
    ApplyTheme();
    UpdateNotificationUi();
    UpdateProfileSavingUi();
    if (notifyIcon != null) {
      // The tray icon is shown only while Windows notifications are switched on.
      notifyIcon.Visible = windowsNotificationCheck.Checked;
    }
  }

  /// <summary>
  /// Theme and accent combos share this handler; it recolours the form and then saves.
  /// </summary>
  private void OnAppearanceChanged(object sender, EventArgs e) {
    if (suppressAppearanceEvents) return;
    if (themeCombo == null || accentCombo == null) return;
    ApplyTheme();
    SaveGlobalSettings();
  }

  private void OnGlobalSettingsChanged(object sender, EventArgs e) {
    if (suppressGlobalSettingsEvents) return;
    SaveGlobalSettings();
  }

  /// <summary>
  /// The process lists are rebuilt only while not monitoring, so the list being watched is not
  /// swapped out mid-session.
  /// </summary>
  private void OnExperimentalApplicationFilterChanged(object sender, EventArgs e) {
    if (suppressGlobalSettingsEvents) return;
    SaveGlobalSettings();
    if (!monitoring && processCombo != null) {
      RefreshProcessList(false, false);
      RefreshStage2ApplicationChoices();
    }
  }

  /// <summary>
  /// Copies every global control value into globalSettings and writes it; while
  /// suppressGlobalSettingsEvents is set it does nothing, so startup loading cannot write back
  /// partial values.
  /// </summary>
  private void SaveGlobalSettings() {
    if (suppressGlobalSettingsEvents) {
      return;
    }
    if (globalSettings == null) {
      globalSettings = new AppearanceSettings();
    }
    globalSettings.Theme = ChoiceValue(themeCombo, "Dark");
    globalSettings.Accent = ChoiceValue(accentCombo, "Blue");
    // A pending language-warning code takes precedence over currentLanguageCode when choosing the
    // saved language.
    globalSettings.Language = NormalizeLanguageCode(pendingLanguageWarningCode ?? currentLanguageCode);
    globalSettings.AutoSaveProfiles = autoSaveProfilesCheck.Checked;
    globalSettings.SaveBaselines = saveBaselinesCheck.Checked;
    globalSettings.AlertVolume = (int)alertVolumeNumeric.Value;
    globalSettings.WindowsNotifications = windowsNotificationCheck.Checked;
    // Optional controls that were never created are saved as false instead of throwing.
    globalSettings.NotifyOnlyFinalStage = notifyOnlyFinalStageCheck != null && notifyOnlyFinalStageCheck.Checked;
    globalSettings.CaptureHealthEnabled = captureHealthCheck.Checked;
    globalSettings.StartWatcherWithWindows = AnySavedProfileNeedsWatcher();
    globalSettings.GameLaunchWatcherEnabled = WatcherManager.IsRunningRecently(appDirectory);
    globalSettings.TranslateActivityLog = translateActivityLogCheck != null && translateActivityLogCheck.Checked;
    globalSettings.ExperimentalApplicationFilter = experimentalApplicationFilterCheck != null && experimentalApplicationFilterCheck.Checked;
    // Audio device fields are only overwritten when a device is selected, so a previously saved
    // device survives a moment with an empty selection.
    AudioOutputDevice selectedAudioDevice = audioDeviceCombo.SelectedItem as AudioOutputDevice;
    if (selectedAudioDevice != null) {
      globalSettings.AudioDeviceName = selectedAudioDevice.Name;
      globalSettings.AudioEndpointId = selectedAudioDevice.EndpointId;
    }
    // A failed save shows the storage warning only when the form is visible, so no dialog appears
    // before the window is shown.
    if (!appearanceStore.Save(globalSettings) && this.Visible) {
      ShowStorageHealthWarningIfNeeded();
    }
  }

  /// <summary>
  /// Maps an accent name to its colour; any name not listed, including "Blue", gets the default
  /// colour.
  /// </summary>
  private Color GetAccentColor(string name) {
    switch (name) {
      case "Cyan": return Color.FromArgb(40, 190, 205);
      case "Purple": return Color.FromArgb(157, 105, 245);
      case "Green": return Color.FromArgb(52, 184, 112);
      case "Orange": return Color.FromArgb(239, 145, 64);
      case "Pink": return Color.FromArgb(224, 92, 157);
      case "Red": return Color.FromArgb(224, 82, 82);
      default: return Color.FromArgb(76, 139, 245);
    }
  }

  /// <summary>
  /// Uses a weighted sum of R, G and B to choose dark or white text. Default accent (76,139,245)
  /// gives about 132.2, which is 160 or less, so the text is white; Orange (239,145,64) gives about
  /// 163.9, so the text is dark (25,28,32).
  /// </summary>
  private Color ReadableTextOn(Color background) {
    double luminance = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B;
    return luminance > 160 ? Color.FromArgb(25, 28, 32) : Color.White;
  }

  /// <summary>
  /// Packs red in the low byte, green in the next and blue in the third, dropping alpha; (24,27,32)
  /// becomes 24 + 6912 + 2097152 = 2104088.
  /// </summary>
  private static int ToColorRef(Color color) {
    return color.R | (color.G << 8) | (color.B << 16);
  }

  /// <summary>
  /// Sets the native title bar to match the theme through DWM window attributes; it needs a window
  /// handle, so it returns early until one exists.
  /// </summary>
  private void ApplyNativeTitleBarTheme() {
    if (!this.IsHandleCreated) return;
    try {
      int useDark = darkTheme ? 1 : 0;
      // When the call with DWMWA_USE_IMMERSIVE_DARK_MODE returns a non-zero result, the same dark
      // flag is retried with DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1.
      int darkModeResult = DwmSetWindowAttribute(this.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, 4);
      if (darkModeResult != 0) {
        DwmSetWindowAttribute(this.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useDark, 4);
      }
      Color captionColor = darkTheme ? Color.FromArgb(24, 27, 32) : Color.White;
      Color captionText = darkTheme ? Color.FromArgb(236, 239, 244) : Color.FromArgb(31, 35, 41);
      int colorRef = ToColorRef(captionColor);
      int textColorRef = ToColorRef(captionText);
      // The caption colour goes with DWMWA_CAPTION_COLOR and the caption text colour with
      // DWMWA_TEXT_COLOR, each as a 4-byte colour value.
      DwmSetWindowAttribute(this.Handle, DWMWA_CAPTION_COLOR, ref colorRef, 4);
      DwmSetWindowAttribute(this.Handle, DWMWA_TEXT_COLOR, ref textColorRef, 4);
    } catch {
      // Title bar theming is a visual enhancement and must not affect monitoring.
    }
  }

  /// <summary>
  /// ApplyTheme can run before the handle exists, when the title bar call returns early, so the
  /// title bar is themed again once the handle is created.
  /// </summary>
  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    ApplyNativeTitleBarTheme();
  }

  /// <summary>
  /// Recolours the whole form from the theme and accent combos. It sets darkTheme and currentAccent
  /// first, because the recursive pass and the tab buttons read them.
  /// </summary>
  private void ApplyTheme() {
    darkTheme = ChoiceValue(themeCombo, "Dark") != "Light";
    string accentName = ChoiceValue(accentCombo, "Blue");
    currentAccent = GetAccentColor(accentName);
    Color appBack = darkTheme ? Color.FromArgb(20, 22, 26) : Color.FromArgb(242, 245, 249);
    Color surface = darkTheme ? Color.FromArgb(29, 32, 38) : Color.White;
    Color surface2 = darkTheme ? Color.FromArgb(38, 42, 49) : Color.FromArgb(232, 236, 242);
    Color inputBack = darkTheme ? Color.FromArgb(43, 47, 55) : Color.FromArgb(248, 249, 251);
    Color text = darkTheme ? Color.FromArgb(236, 239, 244) : Color.FromArgb(31, 35, 41);
    Color muted = darkTheme ? Color.FromArgb(157, 165, 177) : Color.FromArgb(101, 110, 123);
    Color border = darkTheme ? Color.FromArgb(64, 70, 82) : Color.FromArgb(209, 215, 224);
    Color logBack = darkTheme ? Color.FromArgb(15, 17, 21) : Color.FromArgb(250, 251, 253);
    this.BackColor = appBack;
    this.ForeColor = text;
    ApplyNativeTitleBarTheme();
    ApplyThemeRecursive(this, appBack, surface, surface2, inputBack, text, muted, border, logBack);
    ApplyInfoGuideFormatting(text, surface);
    // These panels are set again after the recursive pass, together with the tab strip and accent
    // labels that the pass does not colour this way.
    headerPanel.BackColor = darkTheme ? Color.FromArgb(24, 27, 32) : Color.White;
    actionPanel.BackColor = darkTheme ? Color.FromArgb(24, 27, 32) : Color.White;
    if (tabStripPanel != null) {
      tabStripPanel.BackColor = darkTheme ? Color.FromArgb(24, 27, 32) : Color.FromArgb(232, 236, 242);
    }
    accentBar.BackColor = currentAccent;
    titleLabel.ForeColor = currentAccent;
    statusLabel.ForeColor = currentAccent;
    UpdateStage2VisualUi();
    UpdateProfileSavingUi();
    UpdateLaunchScriptUi();
    UpdateTabHeaderButtons();
    if (pageHostPanel != null) pageHostPanel.Invalidate();
    if (tabStripPanel != null) tabStripPanel.Invalidate();
    // Invalidating with children set to true repaints owner-drawn parts such as the tab buttons
    // and scrollbars with the new colours.
    this.Invalidate(true);
  }

  /// <summary>
  /// Themes one subtree, for example controls created after ApplyTheme ran, with the same palette
  /// but without the form-level panel and label overrides.
  /// </summary>
  private void ApplyThemeToControl(Control root) {
    if (root == null) return;
    Color appBack = darkTheme ? Color.FromArgb(20, 22, 26) : Color.FromArgb(242, 245, 249);
    Color surface = darkTheme ? Color.FromArgb(29, 32, 38) : Color.White;
    Color surface2 = darkTheme ? Color.FromArgb(38, 42, 49) : Color.FromArgb(232, 236, 242);
    Color inputBack = darkTheme ? Color.FromArgb(43, 47, 55) : Color.FromArgb(248, 249, 251);
    Color text = darkTheme ? Color.FromArgb(236, 239, 244) : Color.FromArgb(31, 35, 41);
    Color muted = darkTheme ? Color.FromArgb(157, 165, 177) : Color.FromArgb(101, 110, 123);
    Color border = darkTheme ? Color.FromArgb(64, 70, 82) : Color.FromArgb(209, 215, 224);
    Color logBack = darkTheme ? Color.FromArgb(15, 17, 21) : Color.FromArgb(250, 251, 253);
    root.ForeColor = text;
    ApplyThemeRecursive(root, appBack, surface, surface2, inputBack, text, muted, border, logBack);
  }

  /// <summary>
  /// Walks the control tree and colours each control by its type and its Tag role string. Order of
  /// the checks matters: TabPage derives from Panel and LinkLabel from Label, so each must be
  /// tested before its base type.
  /// </summary>
  private void ApplyThemeRecursive(Control parent, Color appBack, Color surface, Color surface2,
                                   Color inputBack, Color text, Color muted, Color border, Color logBack) {
    foreach (Control c in parent.Controls) {
      // A null Tag becomes an empty role, which falls through to each type's default colours.
      string role = c.Tag == null ? "" : c.Tag.ToString();
      GqnVScrollBar scrollbar = c as GqnVScrollBar;
      if (scrollbar != null) {
        Color troughColor = appBack;
        if (role == "logScrollbar") troughColor = logBack;
        else if (role == "surfaceScrollbar") troughColor = surface;
        scrollbar.SetTheme(troughColor,
                           darkTheme ? Color.FromArgb(73, 79, 91) : Color.FromArgb(183, 190, 201),
                           currentAccent, border);
        scrollbar.ForeColor = text;
      } else if (c is TabPage) {
        c.BackColor = appBack;
        c.ForeColor = text;
      } else if (c is GroupBox) {
        c.BackColor = surface;
        c.ForeColor = currentAccent;
      } else if (c is Panel) {
        if (role == "accent") c.BackColor = currentAccent;
        else if (role == "surfaceCard") c.BackColor = surface;
        else if (c == headerPanel || c == actionPanel) c.BackColor = darkTheme ? Color.FromArgb(24, 27, 32) : Color.White;
        else c.BackColor = appBack;
        c.ForeColor = text;
      } else if (c is RichTextBox) {
        RichTextBox rich = (RichTextBox)c;
        rich.BackColor = role == "surfaceText" ? surface : inputBack;
        rich.ForeColor = text;
        rich.BorderStyle = role == "surfaceText" ? BorderStyle.None : BorderStyle.FixedSingle;
      } else if (c is TextBox) {
        TextBox tb = (TextBox)c;
        if (role == "log") tb.BackColor = logBack;
        else if (role == "surfaceText") tb.BackColor = surface;
        else tb.BackColor = inputBack;
        tb.ForeColor = text;
        tb.BorderStyle = role == "surfaceText" ? BorderStyle.None : BorderStyle.FixedSingle;
      } else if (c is ComboBox) {
        ComboBox cb = (ComboBox)c;
        cb.BackColor = inputBack;
        cb.ForeColor = text;
        cb.FlatStyle = FlatStyle.Standard;
      } else if (c is NumericUpDown) {
        NumericUpDown nud = (NumericUpDown)c;
        nud.BackColor = inputBack;
        nud.ForeColor = text;
        nud.BorderStyle = BorderStyle.FixedSingle;
      } else if (c is ListBox) {
        ListBox lb = (ListBox)c;
        lb.BackColor = inputBack;
        lb.ForeColor = text;
        lb.BorderStyle = BorderStyle.FixedSingle;
      } else if (c is Button) {
        Button b = (Button)c;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 1;
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
        if (role == "primary") {
          b.BackColor = currentAccent;
          b.ForeColor = ReadableTextOn(currentAccent);
          b.FlatAppearance.BorderColor = currentAccent;
        } else if (role == "danger") {
          Color dangerColor = Color.FromArgb(190, 67, 67);
          b.BackColor = dangerColor;
          b.ForeColor = Color.White;
          b.FlatAppearance.BorderColor = dangerColor;
        } else if (role == "accentButton") {
          b.BackColor = surface2;
          b.ForeColor = currentAccent;
          b.FlatAppearance.BorderColor = currentAccent;
        } else {
          b.BackColor = surface2;
          b.ForeColor = text;
          b.FlatAppearance.BorderColor = border;
        }
      } else if (c is CheckBox) {
        c.ForeColor = text;
        // A CheckBox copies its parent's background; the parent is coloured before its children
        // are visited, so it already has the new colour.
        c.BackColor = c.Parent == null ? surface : c.Parent.BackColor;
      } else if (c is LinkLabel) {
        LinkLabel link = (LinkLabel)c;
        link.BackColor = Color.Transparent;
        link.ForeColor = currentAccent;
        link.LinkColor = currentAccent;
        link.ActiveLinkColor = currentAccent;
        link.VisitedLinkColor = currentAccent;
        link.Cursor = Cursors.Hand;
      } else if (c is Label) {
        c.BackColor = Color.Transparent;
        if (role == "muted") c.ForeColor = muted;
        else if (role == "accentText") c.ForeColor = currentAccent;
        else c.ForeColor = text;
      } else if (c is TabControl) {
        c.BackColor = appBack;
        c.ForeColor = text;
      }
      // Recursion runs after the control's own colours are set, so nested controls get the same
      // palette.
      if (c.HasChildren) ApplyThemeRecursive(c, appBack, surface, surface2, inputBack, text, muted, border, logBack);
    }
  }

  /// <summary>
  /// Rebuilds one header button per tab page. Old Button children of the strip are collected first
  /// and removed afterwards, because removing them inside the foreach would change the collection
  /// being enumerated.
  /// </summary>
  private void CreateTabHeaderButtons() {
    if (tabStripPanel == null) return;
    tabHeaderButtons.Clear();
    List<Control> stale = new List<Control>();
    foreach (Control c in tabStripPanel.Controls) {
      if (c is Button) stale.Add(c);
    }
    foreach (Control c in stale) tabStripPanel.Controls.Remove(c);
    for (int i = 0; i < tabPages.Count; i++) {
      Button button = new GqnTabHeaderButton();
      button.TabIndex = i;
      button.Text = tabPages[i].Text;
      button.Height = 34;
      button.FlatStyle = FlatStyle.Flat;
      button.FlatAppearance.BorderSize = 1;
      button.FlatAppearance.BorderColor = Color.White;
      button.Cursor = Cursors.Hand;
      button.UseVisualStyleBackColor = false;
      button.Tag = "tabHeader";
      button.AccessibleRole = AccessibleRole.PageTab;
      button.KeyDown += new KeyEventHandler(OnTabHeaderKeyDown);
      // The loop variable is copied so each click handler captures its own index instead of the
      // value i has after the loop.
      int tabIndex = i;
      button.Click += delegate { ShowTabPage(tabIndex); };
      tabStripPanel.Controls.Add(button);
      button.BringToFront();
      tabHeaderButtons.Add(button);
    }
    LayoutTabHeaderButtons();
    UpdateTabHeaderButtons();
  }

  /// <summary>
  /// Keyboard navigation between tab headers: Left and Right wrap around, Home and End jump to the
  /// ends, and any modifier or other key is left alone.
  /// </summary>
  private void OnTabHeaderKeyDown(object sender, KeyEventArgs e) {
    if (e.Modifiers != Keys.None || tabHeaderButtons.Count == 0) return;
    Button current = sender as Button;
    int nextIndex = tabHeaderButtons.IndexOf(current);
    if (nextIndex < 0) return;
    if (e.KeyCode == Keys.Left) {
      // Adding Count before subtracting keeps the value from going negative; with 4 tabs, Left
      // from index 0 gives (0 + 4 - 1) % 4 = 3.
      nextIndex = (nextIndex + tabHeaderButtons.Count - 1) % tabHeaderButtons.Count;
    } else if (e.KeyCode == Keys.Right) {
      nextIndex = (nextIndex + 1) % tabHeaderButtons.Count;
    } else if (e.KeyCode == Keys.Home) {
      nextIndex = 0;
    } else if (e.KeyCode == Keys.End) {
      nextIndex = tabHeaderButtons.Count - 1;
    } else {
      return;
    }
    e.Handled = true;
    e.SuppressKeyPress = true;
    ShowTabPage(nextIndex);
    tabHeaderButtons[nextIndex].Focus();
  }

  /// <summary>
  /// Runs infoSummaryRelayout now, then queues more passes on the UI thread; without a handle only
  /// the immediate pass runs, because BeginInvoke needs one.
  /// </summary>
  private void QueueInfoSummaryRelayout() {
    if (infoSummaryRelayout == null || this.IsDisposed) {
      return;
    }
    // Apply immediately, then again after WinForms has completed the visible pass.
    infoSummaryRelayout();
    if (!this.IsHandleCreated) {
      return;
    }
    this.BeginInvoke((MethodInvoker)delegate {
      // The tab may have been switched or the form disposed before the queued call runs, so the
      // conditions are checked again.
      if (this.IsDisposed || infoTab == null || !infoTab.Visible || infoSummaryRelayout == null) {
        return;
      }
      for (int pass = 0; pass < 3; pass++) {
        // Several cards need a few AutoSize/WrapContents passes after the hidden tab becomes
        // measurable.
        infoTab.PerformLayout();
        infoSummaryRelayout();
      }
      infoTab.PerformLayout();
      infoTab.Invalidate(true);
    });
  }

  /// <summary>
  /// Shows only the chosen page and hides the rest; an out-of-range index is ignored and the
  /// current tab kept.
  /// </summary>
  private void ShowTabPage(int index) {
    if (index < 0 || index >= tabPages.Count) return;
    selectedTabIndex = index;
    for (int i = 0; i < tabPages.Count; i++) {
      bool selected = i == index;
      tabPages[i].Visible = selected;
      if (selected) tabPages[i].BringToFront();
    }
    UpdateTabHeaderButtons();
    if (infoTab != null && tabPages[index] == infoTab) {
      // WinForms can measure a TabPage before its children become visible. Re-fit the
      // already-rendered summary labels after the visual tab switch has completed.
      QueueInfoSummaryRelayout();
    }
  }

  /// <summary>
  /// Centres equal-width tab buttons in the strip, each between 120 and 158 pixels wide. At 800
  /// pixels with 5 tabs, 796 / 5 = 159 is capped at 158 and left = 5; at 500 pixels, 99 is raised
  /// to 120 and left becomes 0, so the buttons run past the right edge.
  /// </summary>
  private void LayoutTabHeaderButtons() {
    if (tabStripPanel == null || tabHeaderButtons == null || tabHeaderButtons.Count == 0) return;
    int availableWidth = Math.Max(1, tabStripPanel.ClientSize.Width);
    int buttonCount = tabHeaderButtons.Count;
    int tabWidth = Math.Min(158, Math.Max(120, (availableWidth - 4) / buttonCount));
    int stripWidth = tabWidth * buttonCount;
    int left = Math.Max(0, (availableWidth - stripWidth) / 2);
    for (int i = 0; i < buttonCount; i++) {
      tabHeaderButtons[i].SetBounds(left + i * tabWidth, 2, tabWidth, 34);
    }
  }

  /// <summary>
  /// Sets each header button's text, accessibility strings and colours from selectedTabIndex and
  /// the theme, so it must run after either one changes.
  /// </summary>
  private void UpdateTabHeaderButtons() {
    if (tabHeaderButtons == null) return;
    Color inactive = darkTheme ? Color.FromArgb(36, 40, 47) : Color.FromArgb(226, 231, 238);
    Color inactiveText = darkTheme ? Color.FromArgb(220, 224, 230) : Color.FromArgb(48, 53, 61);
    for (int i = 0; i < tabHeaderButtons.Count; i++) {
      Button button = tabHeaderButtons[i];
      bool selected = i == selectedTabIndex;
      // The tab at index 2 is shown with the "Stage 2 (Off)" text and greyed while
      // stage2EnabledCheck exists and is unchecked.
      bool disabled = i == 2 && stage2EnabledCheck != null && !stage2EnabledCheck.Checked;
      button.Text = disabled ? T("Stage 2 (Off)") : T(tabPages[i].Text);
      GqnTabHeaderButton tabButton = button as GqnTabHeaderButton;
      if (tabButton != null) {
        tabButton.Selected = selected;
      }
      tabPages[i].AccessibleName = T(tabPages[i].Text);
      button.AccessibleName = button.Text;
      button.AccessibleDescription = selected ? T("Selected tab") : T("Switch to this tab");
      FitLocalizedButtonText(button);
      button.BackColor = selected ? currentAccent : inactive;
      Color disabledInactiveText = darkTheme ? Color.FromArgb(145, 152, 164) : Color.FromArgb(115, 122, 132);
      button.ForeColor = selected ? ReadableTextOn(currentAccent) : (disabled ? disabledInactiveText : inactiveText);
      button.FlatAppearance.BorderSize = 1;
      // The border stays white in both themes, matching the border set when the buttons are
      // created.
      button.FlatAppearance.BorderColor = Color.White;
      button.FlatAppearance.MouseOverBackColor = selected ? currentAccent
        : (darkTheme ? Color.FromArgb(48, 53, 62) : Color.FromArgb(216, 222, 231));
      button.FlatAppearance.MouseDownBackColor = selected ? currentAccent
        : (darkTheme ? Color.FromArgb(55, 60, 70) : Color.FromArgb(205, 213, 224));
    }
  }

  /// <summary>
  /// Returns the control's measured text width plus padding, clamped to the given range; text
  /// measuring 170 pixels with padding 4 and range 120–150 returns 150. A null control returns the
  /// minimum, at least 1.
  /// </summary>
  private int LocalizedControlWidth(Control control, int minimum, int maximum, int extraPadding) {
    if (control == null) return Math.Max(1, minimum);
    int measured = minimum;
    try {
      measured = TextRenderer.MeasureText(control.Text ?? "", control.Font).Width + extraPadding;
    } catch {
      // Fall back to the minimum width if WinForms cannot measure it yet.
    }
    return Math.Max(minimum, Math.Min(maximum, measured));
  }

  /// <summary>
  /// Sizes the localized rows from measured text: the autosave status and mute checkbox in the
  /// process group, then the threshold, interval and difference row in the screen group, each
  /// control placed after the one before it.
  /// </summary>
  private void LayoutLocalizedDetectionRows() {
    GroupBox processGroup = processCombo == null ? null : processCombo.Parent as GroupBox;
    if (processGroup != null) {
      const int rightMargin = 18;
      // The right edge is at least 300; with a 900-pixel-wide group it is 882, so a 150-pixel
      // status label starts at 732, and never left of 560.
      int rightEdge = Math.Max(300, processGroup.ClientSize.Width - rightMargin);
      int gap = 10;
      int statusWidth = LocalizedControlWidth(autosaveStatusLabel, 125, 195, 6);
      if (autosaveStatusLabel != null) {
        int statusLeft = Math.Max(560, rightEdge - statusWidth);
        autosaveStatusLabel.SetBounds(statusLeft, 24 + 7, statusWidth, 24);
      }
      if (processCombo != null && autosaveStatusLabel != null) {
        // The process combo fills the space up to the status label minus the gap, but is never
        // narrower than 260 pixels.
        processCombo.Width = Math.Max(260, autosaveStatusLabel.Left - processCombo.Left - gap);
      }
      if (muteOnStartCheck != null) {
        const int mainLeft = 455;
        muteOnStartCheck.SetBounds(mainLeft, 58 + 10, Math.Max(220, rightEdge - mainLeft), 48);
      }
    }

    if (screenGroup == null) return;
    if (detectionThresholdLabel != null && thresholdNumeric != null) {
      detectionThresholdLabel.Width = LocalizedControlWidth(detectionThresholdLabel, 120, 150, 4);
      thresholdNumeric.Left = detectionThresholdLabel.Right + 7;
    }
    if (detectionIntervalLabel != null && intervalNumeric != null && thresholdNumeric != null) {
      // Each label or numeric is placed from the right edge of the control before it, so this
      // chain must run in this order after the widths are set.
      detectionIntervalLabel.Left = thresholdNumeric.Right + 25;
      detectionIntervalLabel.Width = LocalizedControlWidth(detectionIntervalLabel, 95, 150, 4);
      intervalNumeric.Left = detectionIntervalLabel.Right + 7;
    }
    if (detectionMsLabel != null && intervalNumeric != null) {
      detectionMsLabel.Left = intervalNumeric.Right + 8;
    }
    if (showLiveDifferenceCheck != null && diffLabel != null) {
      const int rightMargin = 18;
      int liveWidth = LocalizedControlWidth(showLiveDifferenceCheck, 145, 220, 28);
      // The live-difference checkbox is right-aligned but never starts left of 615, and the
      // difference label fills the space between the ms label and the checkbox, at least 70 pixels
      // wide.
      showLiveDifferenceCheck.SetBounds(Math.Max(615, screenGroup.ClientSize.Width - rightMargin - liveWidth),
                                        121, liveWidth, 22);
      int valuesLeft = 500;
      if (detectionMsLabel != null) {
        valuesLeft = Math.Max(valuesLeft, detectionMsLabel.Right + 26);
      }
      diffLabel.Left = valuesLeft;
      diffLabel.Width = Math.Max(70, showLiveDifferenceCheck.Left - diffLabel.Left - 12);
    }
  }
}
