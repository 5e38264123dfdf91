/*
 * Translates and refreshes the form's visible text, and keeps the detection-method pickers for the
 * two stages consistent. A language code is normalized and its JSON dictionary is loaded from the
 * assets folder. T then maps each English source string to the loaded translation, or falls back
 * to the English text. Static labels, buttons, check boxes and group boxes are recorded once with
 * their English text so they can be retranslated on every language change, while status,
 * difference, capture-health and region labels are rebuilt from stored state keys by their own
 * refresh methods. Tooltips, accessible names and accessible descriptions follow the same
 * dictionary, and populate methods raise suppression flags around their edits and then restore the
 * previous value.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Reflection;
using System.Media;
using System.Management;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public partial class MainForm : Form {
    /// <summary>
    /// Looks up the English string as a key. Null yields an empty string, and a missing, blank or
    /// whitespace translation, or no loaded dictionary, yields the English text unchanged, so
    /// untranslated strings still display.
    /// </summary>
    private string T(string english) {
        if (english == null) return "";
        string translated;
        if (currentTranslations != null && currentTranslations.TryGetValue(english, out translated) && !string.IsNullOrWhiteSpace(translated)) return translated;
        return english;
    }
    /// <summary>
    /// Maps any casing of a supported code to its canonical form, so "PT-br" becomes "pt-BR". Blank
    /// or unsupported codes such as "xx" become "en", so the result always names one of the listed
    /// languages.
    /// </summary>
    internal static string NormalizeLanguageCode(string languageCode) {
        if (string.IsNullOrWhiteSpace(languageCode)) return "en";
        string[] allowed = new string[] { "en", "pl", "de", "es", "fr", "pt-BR", "tr", "ja", "ko", "ru", "zh-Hans", "zh-Hant" };
        foreach (string item in allowed) if (string.Equals(item, languageCode, StringComparison.OrdinalIgnoreCase)) return item;
        return "en";
    }

    /// <summary>
    /// Display names are literals written in each language itself and are not passed through T, so
    /// users can find their own language whatever the current UI language is. The values match the
    /// codes accepted by NormalizeLanguageCode.
    /// </summary>
    private List<UiChoice> BuiltInLanguageChoices() {
        return new List<UiChoice> {
            new UiChoice("en", "English"), new UiChoice("pl", "Polski"),
            new UiChoice("de", "Deutsch"), new UiChoice("es", "Español"),
            new UiChoice("fr", "Français"), new UiChoice("pt-BR", "Português (Brasil)"),
            new UiChoice("tr", "Türkçe"), new UiChoice("ja", "日本語"),
            new UiChoice("ko", "한국어"), new UiChoice("ru", "Русский"),
            new UiChoice("zh-Hans", "简体中文"), new UiChoice("zh-Hant", "繁體中文")
        };
    }

    private void PopulateLanguageChoices(ComboBox combo, string currentCode) {
        if (combo == null || combo.IsDisposed) return;
        // The list is filled only when a NativeChoiceFilter is already found on the combo;
        // otherwise the method returns without changes.
        NativeChoiceFilter filter = NativeChoiceFilter.Find(combo);
        if (filter == null) return;
        // Raises suppressLanguageEvents while the choices are replaced and then restores the
        // earlier value, so filling the list is not handled as a user picking a language.
        bool previous = suppressLanguageEvents;
        suppressLanguageEvents = true;
        try { filter.SetChoices(BuiltInLanguageChoices(), NormalizeLanguageCode(currentCode)); }
        finally { suppressLanguageEvents = previous; }
    }

    /// <summary>
    /// Chinese is decided from the full culture name first, because the two-letter code is the same
    /// for both scripts: zh-CN and zh-SG give zh-Hans, and zh-TW, zh-HK and zh-MO give zh-Hant.
    /// Portuguese is accepted only as pt-BR, so pt-PT reaches the switch as "pt" and falls back to
    /// "en". Other cultures use the two-letter code, so de-AT gives "de". Any exception also yields
    /// "en".
    /// </summary>
    internal static string DetectInitialLanguageFromWindows() {
        try {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            if (culture == null) return "en";
            string name = culture.Name ?? "";
            if (name.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase) || name.StartsWith("zh-CN", StringComparison.OrdinalIgnoreCase) || name.StartsWith("zh-SG", StringComparison.OrdinalIgnoreCase)) return "zh-Hans";
            if (name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) || name.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase) || name.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase) || name.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase)) return "zh-Hant";
            if (name.StartsWith("pt-BR", StringComparison.OrdinalIgnoreCase)) return "pt-BR";
            string iso = culture.TwoLetterISOLanguageName ?? "";
            switch (iso.ToLowerInvariant()) {
                case "pl": return "pl"; case "de": return "de"; case "es": return "es"; case "fr": return "fr";
                case "tr": return "tr"; case "ja": return "ja"; case "ko": return "ko"; case "ru": return "ru";
                default: return "en";
            }
        } catch { return "en"; }
    }

    /// <summary>
    /// Reads assets/languages/&lt;code&gt;.json under the application directory as a flat
    /// string-to-string map. Returns false when the file is absent, cannot be read or parsed, or
    /// holds no entries, so an empty file counts as unavailable.
    /// </summary>
    private bool TryLoadLanguageDictionary(string code, out Dictionary<string,string> data) {
        data = null;
        try {
            string path = Path.Combine(appDirectory, "assets", "languages", code + ".json");
            if (!File.Exists(path)) return false;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            data = serializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(path));
            return data != null && data.Count > 0;
        } catch { return false; }
    }

    /// <summary>
    /// On success the dictionary and code become current, and both the pending and the last-shown
    /// warning are cleared, so a later failure for the same code warns again.
    /// </summary>
    private void LoadLanguageDictionary(string languageCode) {
        string code = NormalizeLanguageCode(languageCode);
        Dictionary<string,string> loaded;
        if (TryLoadLanguageDictionary(code, out loaded)) {
            currentTranslations = loaded;
            currentLanguageCode = code;
            pendingLanguageWarningCode = null;
            lastLanguageWarningCode = null;
            return;
        }
        // On failure the UI falls back to English. The English file is used as the dictionary when
        // it loads; otherwise an empty dictionary makes T return the source text. The requested
        // code is kept as pending so QueueLanguageWarningIfNeeded can tell the user once the form
        // is visible.
        currentLanguageCode = "en";
        currentTranslations = new Dictionary<string,string>(StringComparer.Ordinal);
        if (code != "en" && TryLoadLanguageDictionary("en", out loaded)) currentTranslations = loaded;
        pendingLanguageWarningCode = code;
    }

    /// <summary>
    /// Shows at most one warning per failed code. A code equal to lastLanguageWarningCode is
    /// skipped, and languageWarningQueued stops a second post while one is already waiting.
    /// </summary>
    private void QueueLanguageWarningIfNeeded() {
        if (string.IsNullOrWhiteSpace(pendingLanguageWarningCode)) return;
        if (string.Equals(pendingLanguageWarningCode, lastLanguageWarningCode, StringComparison.OrdinalIgnoreCase)) return;
        // BeginInvoke needs a created handle, and the dialog is meant to appear over a visible
        // form, so the request stays pending until both conditions hold and a later call can queue
        // it.
        if (languageWarningQueued || !Visible || !IsHandleCreated || IsDisposed) return;
        languageWarningQueued = true;
        BeginInvoke((MethodInvoker)delegate {
            languageWarningQueued = false;
            // State is checked again inside the posted delegate, because the form may have been
            // disposed, or a successful load may have cleared the pending code, between posting
            // and running.
            if (IsDisposed || string.IsNullOrWhiteSpace(pendingLanguageWarningCode) || string.Equals(pendingLanguageWarningCode, lastLanguageWarningCode, StringComparison.OrdinalIgnoreCase)) return;
            string requested = pendingLanguageWarningCode;
            lastLanguageWarningCode = requested;
            ShowAppDialog(string.Format(T("Could not load {0}. GQN is showing English. Restore the language file and restart GQN."), requested + ".json"), T("Language file unavailable"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });
    }

    /// <summary>
    /// These controls get their text from state through the refresh methods. They are excluded from
    /// registration so that retranslation cannot overwrite live status with stale captured text.
    /// </summary>
    private bool IsDynamicTextControl(Control control) {
        return object.ReferenceEquals(control, statusLabel) ||
               object.ReferenceEquals(control, statusMetaLabel) ||
               object.ReferenceEquals(control, autosaveStatusLabel) ||
               object.ReferenceEquals(control, regionLabel) ||
               object.ReferenceEquals(control, diffLabel) ||
               object.ReferenceEquals(control, stage2RegionLabel) ||
               object.ReferenceEquals(control, stage2DiffLabel) ||
               object.ReferenceEquals(control, captureHealthStatusLabel) ||
               object.ReferenceEquals(control, captureHealthInlineLabel) ||
               object.ReferenceEquals(control, launchAutomationHintLabel);
    }

    /// <summary>
    /// Walks the whole control tree and records each static control's current text as its English
    /// source, keyed by control, so retranslation always starts from English rather than from an
    /// earlier translation. Controls with blank text are not recorded.
    /// </summary>
    private void RegisterLocalizableControls(Control root) {
        if (root == null) return;
        foreach (Control child in root.Controls) {
            bool localizable = !IsDynamicTextControl(child);
            if (localizable && (child is Label || child is Button || child is CheckBox || child is GroupBox)) {
                if (!string.IsNullOrWhiteSpace(child.Text)) {
                    localizationOriginalText[child] = child.Text;
                    Button button = child as Button;
                    // Only the first recorded font size is kept, so shrinking for a long
                    // translation always starts from the designed size and does not compound
                    // across language changes.
                    if (button != null && !localizationButtonFontSizes.ContainsKey(button)) localizationButtonFontSizes[button] = button.Font.Size;
                }
            }
            if (child.HasChildren) RegisterLocalizableControls(child);
        }
    }

    /// <summary>
    /// Tries decreasing font sizes from the registered size in steps of 0.35 points and uses the
    /// first size at which the measured text fits the width derived from the client width less 12
    /// pixels. From 9 points it tries 9, 8.65, 8.3, 7.95, 7.6 and about 7.25. If none fits, it
    /// settles on 7.2 points with ellipsis so the cut is visible.
    /// </summary>
    private void FitLocalizedButtonText(Button button) {
        if (button == null || string.IsNullOrWhiteSpace(button.Text)) return;
        float originalSize = button.Font.Size;
        float registeredSize;
        if (localizationButtonFontSizes.TryGetValue(button, out registeredSize)) originalSize = registeredSize;
        float size = originalSize;
        FontStyle style = button.Font.Style;
        while (size > 7.2f) {
            using (Font trial = new Font(button.Font.FontFamily, size, style)) {
                Size measured = TextRenderer.MeasureText(button.Text, trial);
                if (measured.Width <= Math.Max(20, button.ClientSize.Width - 12)) {
                    button.Font = new Font(button.Font.FontFamily, size, style);
                    button.AutoEllipsis = false;
                    return;
                }
            }
            size -= 0.35f;
        }
        button.Font = new Font(button.Font.FontFamily, 7.2f, style);
        button.AutoEllipsis = true;
    }

    /// <summary>
    /// Reapplies every recorded control from its stored English text and skips disposed ones.
    /// Buttons are refitted afterwards because a translation can be longer than the English label.
    /// </summary>
    private void ApplyLocalizedControlTexts() {
        foreach (KeyValuePair<Control,string> pair in localizationOriginalText) {
            if (pair.Key == null || pair.Key.IsDisposed) continue;
            pair.Key.Text = T(pair.Value);
            Button button = pair.Key as Button;
            if (button != null) FitLocalizedButtonText(button);
        }
    }

    /// <summary>
    /// Reads the stored value, not the displayed text, so the result stays the English key whatever
    /// the UI language. A NativeChoiceFilter takes priority; otherwise a UiChoice gives its Value
    /// and any other item gives its ToString. No selection returns the fallback.
    /// </summary>
    private string ChoiceValue(ComboBox combo, string fallback) {
        NativeChoiceFilter filter = NativeChoiceFilter.Find(combo);
        if (filter != null) return filter.CurrentChoice == null ? fallback : filter.CurrentChoice.Value;
        if (combo == null || combo.SelectedItem == null) return fallback;
        UiChoice choice = combo.SelectedItem as UiChoice;
        if (choice != null) return choice.Value;
        return combo.SelectedItem.ToString();
    }

    /// <summary>
    /// Matches by value, ignoring case. When nothing matches and items exist, the first item is
    /// selected, so an unknown saved value ends on the first choice instead of on no selection.
    /// </summary>
    private void SelectChoice(ComboBox combo, string value) {
        if (combo == null) return;
        NativeChoiceFilter filter = NativeChoiceFilter.Find(combo);
        if (filter != null) { filter.SetChoice(value); return; }
        for (int i = 0; i < combo.Items.Count; i++) {
            UiChoice choice = combo.Items[i] as UiChoice;
            string itemValue = choice == null ? combo.Items[i].ToString() : choice.Value;
            if (string.Equals(itemValue, value, StringComparison.OrdinalIgnoreCase)) { combo.SelectedIndex = i; return; }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Widens the drop-down list to the widest item text plus the scrollbar width and 18 pixels of
    /// padding, and never makes it narrower than the combo itself. For example, a 200-pixel combo
    /// whose longest item measures 300 pixels, with a 17-pixel scrollbar, gets 335. The result is
    /// capped by maximumWidth when that is positive.
    /// </summary>
    private void UpdateComboDropDownWidth(ComboBox combo, int maximumWidth) {
        if (combo == null || combo.IsDisposed) return;
        int minimumWidth = Math.Max(1, combo.Width);
        int desiredWidth = minimumWidth;
        try {
            for (int i = 0; i < combo.Items.Count; i++) {
                object item = combo.Items[i];
                if (item == null) continue;
                int width = TextRenderer.MeasureText(item.ToString(), combo.Font).Width + SystemInformation.VerticalScrollBarWidth + 18;
                if (width > desiredWidth) desiredWidth = width;
            }
        } catch {}
        if (maximumWidth > 0) desiredWidth = Math.Min(desiredWidth, Math.Max(1, maximumWidth));
        combo.DropDownWidth = Math.Max(1, Math.Max(minimumWidth, desiredWidth));
    }

    /// <summary>
    /// Item values stay the English keys such as "Dark" and "Blue", and only the shown text is
    /// translated, so saved settings do not depend on the language. suppressAppearanceEvents is
    /// held during the rebuild so that reselecting the current values does not count as a user
    /// change.
    /// </summary>
    private void PopulateAppearanceChoices(string selectedTheme, string selectedAccent) {
        bool previous = suppressAppearanceEvents;
        suppressAppearanceEvents = true;
        try {
            List<UiChoice> themes = new List<UiChoice>();
            themes.Add(new UiChoice("Dark", T("Dark")));
            themes.Add(new UiChoice("Light", T("Light")));
            NativeChoiceFilter themeFilter = NativeChoiceFilter.Attach(themeCombo);
            themeFilter.SetChoices(themes, selectedTheme);

            List<UiChoice> accents = new List<UiChoice>();
            string[] accentKeys = new string[] { "Blue", "Cyan", "Purple", "Green", "Orange", "Pink", "Red" };
            foreach (string key in accentKeys) accents.Add(new UiChoice(key, T(key)));
            NativeChoiceFilter accentFilter = NativeChoiceFilter.Attach(accentCombo);
            accentFilter.SetChoices(accents, selectedAccent);
        } finally { suppressAppearanceEvents = previous; }
    }

    /// <summary>
    /// Rebuilds the two detector items with translated text and reselects the saved value.
    /// suppressProfileAutosave is held so that the rebuild does not trigger a profile save.
    /// </summary>
    private void PopulateDetectorChoices(string selected) {
        bool previous = suppressProfileAutosave;
        suppressProfileAutosave = true;
        try {
            detectorCombo.Items.Clear();
            detectorCombo.Items.Add(new UiChoice("Taskbar Flash", T("Taskbar Flash")));
            detectorCombo.Items.Add(new UiChoice("Window Region Change (Background)", T("Window Region Change (Background)")));
            SelectChoice(detectorCombo, selected);
        } finally { suppressProfileAutosave = previous; }
    }

    private string SelectedDetectorMode() {
        return ChoiceValue(detectorCombo, "Taskbar Flash");
    }

    /// <summary>
    /// Accepts the two known modes in any casing and returns their canonical form. Any other value,
    /// including null, takes the Stage 1 mode.
    /// </summary>
    private string NormalizeStage2DetectionMode(string value) {
        if (string.Equals(value, "Taskbar Flash", StringComparison.OrdinalIgnoreCase)) return "Taskbar Flash";
        if (string.Equals(value, "Window Region Change (Background)", StringComparison.OrdinalIgnoreCase)) return "Window Region Change (Background)";
        return SelectedDetectorMode();
    }

    private void PopulateStage2DetectorChoices(string selected) {
        if (stage2DetectionCombo == null) return;
        bool previous = suppressProfileAutosave;
        suppressProfileAutosave = true;
        try {
            stage2DetectionCombo.Items.Clear();
            stage2DetectionCombo.Items.Add(new UiChoice("Taskbar Flash", T("Taskbar Flash")));
            stage2DetectionCombo.Items.Add(new UiChoice("Window Region Change (Background)", T("Window Region Change (Background)")));
            SelectChoice(stage2DetectionCombo, NormalizeStage2DetectionMode(selected));
            // Translated Stage 2 labels can be long, so the list may grow up to 650 pixels.
            UpdateComboDropDownWidth(stage2DetectionCombo, 650);
        } finally { suppressProfileAutosave = previous; }
    }

    /// <summary>
    /// With no Stage 2 selection the Stage 1 mode is used, so Stage 2 always resolves to one of the
    /// two known modes.
    /// </summary>
    private string SelectedStage2DetectionMode() {
        return NormalizeStage2DetectionMode(ChoiceValue(stage2DetectionCombo, SelectedDetectorMode()));
    }

    private string EffectiveStage2DetectionMode() {
        return SelectedStage2DetectionMode();
    }

    /// <summary>
    /// Rebuilds the Stage 2 list with the Stage 1 mode selected. Autosave stays suppressed through
    /// the whole rebuild, so this mirroring is not saved as a user edit.
    /// </summary>
    private void SyncStage2DetectorToStage1() {
        if (stage2DetectionCombo == null) return;
        bool previous = suppressProfileAutosave;
        suppressProfileAutosave = true;
        try { PopulateStage2DetectorChoices(SelectedDetectorMode()); }
        finally { suppressProfileAutosave = previous; }
    }

    /// <summary>
    /// While Stage 2 is disabled its detector follows Stage 1, so enabling Stage 2 later starts
    /// from the same method.
    /// </summary>
    private void OnStage1DetectionMethodChanged(object sender, EventArgs e) {
        UpdateDetectorUi();
        if (stage2EnabledCheck != null && !stage2EnabledCheck.Checked) SyncStage2DetectorToStage1();
    }

    /// <summary>
    /// Turning Stage 2 off cancels any wait already in progress and realigns its detector with
    /// Stage 1. Turning it on forces a separate visual target when Stage 2 watches a window region
    /// and either Stage 1 does not or a different application is chosen for Stage 2. It then brings
    /// that target in line with the configuration.
    /// </summary>
    private void OnStage2EnabledChanged(object sender, EventArgs e) {
        if (stage2EnabledCheck != null && !stage2EnabledCheck.Checked) {
            ResetStage2WaitingAfterDisable();
            SyncStage2DetectorToStage1();
        } else if (stage2EnabledCheck != null && stage2EnabledCheck.Checked) {
            if (Stage2UsesVisual() && (!Stage1UsesVisual() || (stage2DifferentApplicationCheck != null && stage2DifferentApplicationCheck.Checked))) {
                stage2SeparateVisualCheck.Checked = true;
            }
            EnsureStage2VisualTargetMatchesConfiguration();
        }
        UpdateStage2Ui();
    }

    /// <summary>
    /// Does nothing unless monitoring is running and Stage 1 has already been accepted. Early
    /// signals are flushed while the waiting state is still set. All Stage 2 timing and target
    /// tracking is then cleared, so monitoring resumes at Stage 1.
    /// </summary>
    private void ResetStage2WaitingAfterDisable() {
        if (!monitoring || !waitingForSecondStage) return;
        FlushRepeatedEarlyStage2Signals();
        waitingForSecondStage = false;
        firstStageTimestamp = 0L;
        lastAcceptedTimestamp = 0L;
        pendingFlashReadyLog = false;
        stage2TargetWasRunning = false;
        stage2TargetMissingSinceUtc = DateTime.MinValue;
        ResetVisualDetector(false);
        postStartMode = false;
        postStartUsesStage2Visual = false;
        SetStage2DiffState("empty");
        // When Stage 1 watches a region, the screen timer restarts at the Stage 1 interval from
        // intervalNumeric; otherwise it is stopped.
        if (screenTimer != null) {
            if (Stage1UsesVisual()) { screenTimer.Interval = (int)intervalNumeric.Value; screenTimer.Start(); }
            else screenTimer.Stop();
        }
        UpdateMonitoringStatus("Stage 1");
    }
    /// <summary>
    /// Mode checks compare against canonical English values, which ChoiceValue and
    /// NormalizeStage2DetectionMode return regardless of the UI language.
    /// </summary>
    private bool Stage1UsesVisual() { return SelectedDetectorMode() == "Window Region Change (Background)"; }
    private bool Stage2UsesVisual() { return EffectiveStage2DetectionMode() == "Window Region Change (Background)"; }

    /// <summary>
    /// Before Stage 1 is accepted, the Stage 1 method is active. Once waitingForSecondStage is set,
    /// the Stage 2 method is.
    /// </summary>
    private string ActiveDetectionMode() {
        if (!waitingForSecondStage) return SelectedDetectorMode();
        return EffectiveStage2DetectionMode();
    }

    private void HideManualPresetToolTip(object sender, EventArgs e) {
        if (helpToolTip != null && manualPresetCombo != null && !manualPresetCombo.IsDisposed) helpToolTip.Hide(manualPresetCombo);
    }

    /// <summary>
    /// Keeps the English text so RefreshLocalizedToolTips can translate it again after a language
    /// change. Until accessibility metadata has been registered, the description is just the
    /// translated tooltip. After registration, the fuller description, which includes any disabled
    /// reason, replaces it.
    /// </summary>
    private void SetLocalizedToolTip(Control control, string english) {
        if (control == null) return;
        localizedToolTips[control] = english;
        if (helpToolTip != null) helpToolTip.SetToolTip(control, T(english));
        control.AccessibleDescription = T(english);
        if (accessibleMetadataControls.Count > 0) RefreshAccessibleDescription(control);
    }

    /// <summary>
    /// Retranslates every stored tooltip, and the plain description that repeats it, from English
    /// and skips disposed controls. It then rebuilds the fuller descriptions of the registered
    /// controls, which reuse the same text.
    /// </summary>
    private void RefreshLocalizedToolTips() {
        if (helpToolTip == null) return;
        foreach (KeyValuePair<Control,string> pair in localizedToolTips) {
            if (pair.Key == null || pair.Key.IsDisposed) continue;
            helpToolTip.SetToolTip(pair.Key, T(pair.Value));
            pair.Key.AccessibleDescription = T(pair.Value);
        }
        RefreshAccessibleDescriptions();
    }

    /// <summary>
    /// Registration must come first, because the description refresh walks only registered
    /// controls.
    /// </summary>
    private void InitializeAccessibilityMetadata() {
        RegisterAccessibleMetadataControls(this);
        RefreshAccessibleControlNames();
        RefreshAccessibleDescriptions();
    }

    /// <summary>
    /// Registers interactive controls and subscribes to them, so their descriptions update when a
    /// control is enabled or disabled, or when a check box or selection changes. Recursion skips
    /// combo boxes, numeric boxes and text boxes so that their inner child controls are not
    /// registered as separate entries.
    /// </summary>
    private void RegisterAccessibleMetadataControls(Control parent) {
        foreach (Control child in parent.Controls) {
            if (child is Button || child is CheckBox || child is ComboBox || child is NumericUpDown || child is TextBoxBase) {
                accessibleMetadataControls.Add(child);
                child.EnabledChanged += OnAccessibleControlEnabledChanged;
                CheckBox checkBox = child as CheckBox;
                if (checkBox != null) checkBox.CheckedChanged += OnAccessibleDependenciesChanged;
                ComboBox combo = child as ComboBox;
                if (combo != null) combo.SelectedIndexChanged += OnAccessibleDependenciesChanged;
            }
            if (child.HasChildren && !(child is ComboBox) && !(child is NumericUpDown) && !(child is TextBoxBase)) RegisterAccessibleMetadataControls(child);
        }
    }

    /// <summary>
    /// An enable change affects only the sender's own disabled reason, so just that control is
    /// refreshed.
    /// </summary>
    private void OnAccessibleControlEnabledChanged(object sender, EventArgs e) {
        RefreshAccessibleDescription(sender as Control);
    }

    /// <summary>
    /// A check box or selection can change why other controls are disabled, so every registered
    /// description is rebuilt.
    /// </summary>
    private void OnAccessibleDependenciesChanged(object sender, EventArgs e) {
        RefreshAccessibleDescriptions();
    }

    /// <summary>
    /// Stage 1 and Stage 2 controls share the same base labels, so their names carry a stage prefix
    /// to keep them distinct for screen readers, for example "Stage 2: Detection threshold". Scroll
    /// bar names are stored in English and translated here.
    /// </summary>
    private void RefreshAccessibleControlNames() {
        GqnAccessibility.SetName(languageCombo, T("Language"));
        GqnAccessibility.SetName(themeCombo, T("Theme"));
        GqnAccessibility.SetName(accentCombo, T("Accent"));
        GqnAccessibility.SetName(processCombo, T("Game or application"));
        GqnAccessibility.SetName(detectorCombo, T("Detection method"));
        GqnAccessibility.SetName(thresholdNumeric, T("Stage 1") + ": " + T("Detection threshold"));
        GqnAccessibility.SetName(intervalNumeric, T("Stage 1") + ": " + T("Check every") + " (ms)");
        GqnAccessibility.SetName(stage1SoundText, T("Stage 1") + ": " + T("Play notification sound"));
        GqnAccessibility.SetName(stage2ApplicationCombo, T("Stage 2 application"));
        GqnAccessibility.SetName(stage2DetectionCombo, T("Stage 2 detection method"));
        GqnAccessibility.SetName(stage2MinNumeric, T("Earliest time after Stage 1 that Stage 2 can be accepted. A visual change that remains visible can be accepted when this time is reached."));
        GqnAccessibility.SetName(stage2MaxNumeric, T("Latest time after Stage 1 that an event can count as Stage 2."));
        GqnAccessibility.SetName(stage2SoundText, T("Stage 2") + ": " + T("Play notification sound"));
        GqnAccessibility.SetName(stage2ThresholdNumeric, T("Stage 2") + ": " + T("Detection threshold"));
        GqnAccessibility.SetName(stage2IntervalNumeric, T("Stage 2") + ": " + T("Check every") + " (ms)");
        GqnAccessibility.SetName(manualPresetCombo, T("Manual preset"));
        GqnAccessibility.SetName(audioDeviceCombo, T("Audio output"));
        GqnAccessibility.SetName(alertVolumeNumeric, T("Alert volume") + " (%)");
        GqnAccessibility.SetName(launchScriptText, T("Choose script or program to run when the game starts"));
        GqnAccessibility.SetName(logBox, T("Activity Log"));
        GqnAccessibility.SetName(infoGuideBox, T("User guide"));
        foreach (KeyValuePair<Control,string> pair in localizedScrollBarNames) GqnAccessibility.SetName(pair.Key, T(pair.Value));
    }

    private void RefreshAccessibleDescriptions() {
        foreach (Control control in accessibleMetadataControls) RefreshAccessibleDescription(control);
    }

    /// <summary>
    /// Builds the description from the translated tooltip; the Stage 2 application combo uses fixed
    /// guidance text instead. When the control has a disabled reason that differs from the tooltip,
    /// that reason goes on the first line so it is read before the general help. Tab header buttons
    /// are left unchanged.
    /// </summary>
    private void RefreshAccessibleDescription(Control control) {
        if (control == null || control.IsDisposed || control is GqnTabHeaderButton) return;
        string toolTip;
        string description = localizedToolTips.TryGetValue(control, out toolTip) ? T(toolTip) : "";
        if (control == stage2ApplicationCombo) description = T("Choose a running application or type its process name (for example Game.exe).");
        string disabledReason = GetDisabledControlToolTip(control);
        if (!string.IsNullOrWhiteSpace(disabledReason) && !string.Equals(disabledReason, description, StringComparison.Ordinal)) {
            description = string.IsNullOrWhiteSpace(description) ? disabledReason : disabledReason + Environment.NewLine + description;
        }
        control.AccessibleDescription = description;
    }

    /// <summary>
    /// Builds the summary from separately translated lines joined with line breaks, so each
    /// sentence is translated on its own.
    /// </summary>
    private void RefreshInfoSummaryLocalizedText() {
        if (infoQuickStartText != null) {
            infoQuickStartText.Text = T("1. Start a game or application and select it") + Environment.NewLine +
                T("2. Choose a detection method") + Environment.NewLine +
                T("3. Press START MONITORING");
        }
        if (infoDetectionText != null) {
            infoDetectionText.Text =
                T("Taskbar Flash — lightweight Windows attention detection") + Environment.NewLine +
                T("Window Region Change — watches a selected part of the game window") + Environment.NewLine + Environment.NewLine +
                T("Tip: visual capture of minimized games is best-effort.");
        }
    }

    /// <summary>
    /// A blank mode is stored as "idle". The label text is rebuilt from the mode, so translated
    /// text is never stored.
    /// </summary>
    private void SetStatusMode(string mode) {
        statusDisplayMode = string.IsNullOrWhiteSpace(mode) ? "idle" : mode;
        RefreshStatusLabelLocalized();
    }

    private void SetStatusReady(string target) {
        statusReadyTarget = target ?? "";
        statusDisplayMode = "ready";
        RefreshStatusLabelLocalized();
    }

    /// <summary>
    /// The two-line live layout is used only when the mode is "monitoring" and monitoring is
    /// actually running. In that layout the main label moves up to 11 pixels to make room for the
    /// detector and phase line; otherwise it moves back to 25.
    /// </summary>
    private void RefreshStatusLabelLocalized() {
        if (statusLabel == null) return;
        bool live = string.Equals(statusDisplayMode, "monitoring", StringComparison.Ordinal) && monitoring;
        if (statusMetaLabel != null) statusMetaLabel.Visible = live;
        if (live) {
            statusLabel.Location = new Point(616, 11);
            statusLabel.Height = 23;
            statusLabel.Text = CurrentTargetStatusName();
            if (statusMetaLabel != null) {
                string phase = T(monitoringPhaseKey);
                // The countdown template is matched by its English key before translation, and
                // then the translated template is filled. The remaining value is the ceiling of 10
                // minus the elapsed seconds, at least 1: 3.2 seconds gives 7, and 9.5 seconds or
                // anything past 10 gives 1.
                if (string.Equals(monitoringPhaseKey, "Stage 1 in {0} s")) {
                    int remaining = Math.Max(1, (int)Math.Ceiling(DuplicateCooldownSeconds - ElapsedDetectionSeconds(lastAcceptedTimestamp)));
                    phase = string.Format(phase, remaining);
                }
                statusMetaLabel.Text = CurrentDetectorStatusName() + " | " + phase;
            }
            return;
        }
        statusLabel.Location = new Point(616, 25);
        statusLabel.Height = 24;
        if (statusMetaLabel != null) statusMetaLabel.Text = "";
        // Any mode other than waiting, ready or closing shows the idle text, including
        // "monitoring" when monitoring has stopped.
        if (string.Equals(statusDisplayMode, "waiting", StringComparison.Ordinal)) statusLabel.Text = T("Status: game detected - waiting for its main window");
        else if (string.Equals(statusDisplayMode, "ready", StringComparison.Ordinal)) statusLabel.Text = T("Status: ready") + (string.IsNullOrWhiteSpace(statusReadyTarget) ? "" : " - " + statusReadyTarget);
        else if (string.Equals(statusDisplayMode, "closing", StringComparison.Ordinal)) statusLabel.Text = T("Status: selected game exited - closing");
        else statusLabel.Text = T("Status: idle");
    }

    /// <summary>
    /// Setting a named state clears the background and minimized context, so a stale tag cannot
    /// remain after the reading stops being numeric.
    /// </summary>
    private void SetStage1DiffState(string state) {
        stage1DiffDisplayState = state;
        stage1DiffDisplayContext = false;
        stage1DiffDisplayMinimized = false;
        RefreshLiveDifferenceLocalized();
    }
    private void SetStage2DiffState(string state) {
        stage2DiffDisplayState = state;
        stage2DiffDisplayContext = false;
        stage2DiffDisplayMinimized = false;
        RefreshLiveDifferenceLocalized();
    }
    private void SetStage1DiffValue(double value, bool showContext, bool minimized) { stage1DiffDisplayState = "numeric"; stage1DiffDisplayValue = value; stage1DiffDisplayContext = showContext; stage1DiffDisplayMinimized = minimized; RefreshLiveDifferenceLocalized(); }
    private void SetStage2DiffValue(double value, bool showContext, bool minimized) { stage2DiffDisplayState = "numeric"; stage2DiffDisplayValue = value; stage2DiffDisplayContext = showContext; stage2DiffDisplayMinimized = minimized; RefreshLiveDifferenceLocalized(); }
    /// <summary>
    /// Known states map to fixed messages. Numeric values are shown to one decimal place in the
    /// current culture, so 12.345 becomes "12.3", with a minimized or background tag when context
    /// is requested. Any other state, such as "empty", shows the placeholder "--".
    /// </summary>
    private string BuildLiveDifferenceText(bool stage2, string state, double value, bool showContext, bool minimized) {
        string prefix = stage2 ? T("Stage 2 live difference") : T("Live difference");
        if (string.Equals(state, "baseline")) return prefix + ": " + T("baseline loaded");
        if (string.Equals(state, "unavailable")) return prefix + ": " + T("window unavailable");
        if (string.Equals(state, "error")) return prefix + ": " + T("capture error");
        if (string.Equals(state, "numeric")) {
            string text = prefix + ": " + value.ToString("0.0");
            if (showContext) text += minimized ? "  [" + T("minimized") + "]" : "  [" + T("background") + "]";
            return text;
        }
        return stage2 ? T("Stage 2 live difference: --") : T("Live difference: --");
    }
    private void RefreshLiveDifferenceLocalized() {
        if (diffLabel != null) diffLabel.Text = BuildLiveDifferenceText(false, stage1DiffDisplayState, stage1DiffDisplayValue, stage1DiffDisplayContext, stage1DiffDisplayMinimized);
        if (stage2DiffLabel != null) stage2DiffLabel.Text = BuildLiveDifferenceText(true, stage2DiffDisplayState, stage2DiffDisplayValue, stage2DiffDisplayContext, stage2DiffDisplayMinimized);
    }

    /// <summary>
    /// While the "Saved" indicator is active, it takes priority over the auto-save setting.
    /// </summary>
    private void RefreshAutosaveStatusLocalized() {
        if (autosaveStatusLabel == null) return;
        if (autosaveIndicatorActive) autosaveStatusLabel.Text = T("Saved");
        else autosaveStatusLabel.Text = autoSaveProfilesCheck != null && autoSaveProfilesCheck.Checked ? T("Auto-save: ON") : T("Auto-save: OFF");
    }

    /// <summary>
    /// Blank keys become "--", which is shown as it is rather than translated.
    /// </summary>
    private void SetCaptureHealthInlineState(string stateKey, bool minimized) {
        captureHealthInlineStateKey = string.IsNullOrWhiteSpace(stateKey) ? "--" : stateKey;
        captureHealthInlineMinimized = minimized;
        RefreshCaptureHealthLocalized();
    }
    /// <summary>
    /// A blank key falls back to the not-tested message. The suffix is appended untranslated after
    /// the translated key.
    /// </summary>
    private void SetCaptureHealthDetailedState(string stateKey, string suffix, bool minimized) {
        captureHealthDetailedStateKey = string.IsNullOrWhiteSpace(stateKey) ? "Capture health: not tested" : stateKey;
        captureHealthDetailedSuffix = suffix ?? "";
        captureHealthDetailedMinimized = minimized;
        RefreshCaptureHealthLocalized();
    }
    private void RefreshCaptureHealthLocalized() {
        if (captureHealthInlineLabel != null) {
            string state = captureHealthInlineStateKey == "--" ? "--" : T(captureHealthInlineStateKey);
            captureHealthInlineLabel.Text = T("Capture") + ": " + state;
            if (captureHealthInlineMinimized) captureHealthInlineLabel.Text += " [" + T("minimized") + "]";
        }
        if (captureHealthStatusLabel != null) {
            captureHealthStatusLabel.Text = T(captureHealthDetailedStateKey);
            if (!string.IsNullOrWhiteSpace(captureHealthDetailedSuffix)) captureHealthStatusLabel.Text += captureHealthDetailedSuffix;
            if (captureHealthDetailedMinimized) captureHealthStatusLabel.Text += " [" + T("minimized") + "]";
        }
    }

    /// <summary>
    /// Rebuilds every control excluded from registration from its stored state, so these labels
    /// follow a language change.
    /// </summary>
    private void RefreshDynamicLocalizedText() {
        RefreshStatusLabelLocalized();
        UpdateRegionLabel();
        UpdateStage2RegionLabel();
        RefreshLiveDifferenceLocalized();
        RefreshAutosaveStatusLocalized();
        RefreshCaptureHealthLocalized();
        UpdateHelperStatusUi();
    }

    /// <summary>
    /// Activity log translation is offered only when the current language is not English.
    /// </summary>
    private bool IsActivityLogTranslationAvailable() {
        return !string.Equals(NormalizeLanguageCode(currentLanguageCode), "en", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Both conditions must hold, so a box left checked from an earlier language has no effect once
    /// English is active.
    /// </summary>
    private bool ShouldTranslateActivityLog() { return IsActivityLogTranslationAvailable() && translateActivityLogCheck != null && translateActivityLogCheck.Checked; }
    /// <summary>
    /// Hides the box, disables it and removes it from the tab order together, so keyboard users
    /// cannot reach an option that does nothing.
    /// </summary>
    private void UpdateActivityLogTranslationUi() {
        if (translateActivityLogCheck == null || translateActivityLogCheck.IsDisposed) return;
        bool available = IsActivityLogTranslationAvailable();
        translateActivityLogCheck.Visible = available;
        translateActivityLogCheck.Enabled = available;
        translateActivityLogCheck.TabStop = available;
    }
}
