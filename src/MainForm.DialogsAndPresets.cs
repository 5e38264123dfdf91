/*
 * Builds the quick-start overlay drawn over the main window and a themed, borderless replacement
 * for MessageBox, then uses that dialog in the handlers that restore a selected process's
 * automatic profile and save, load or delete its named manual presets. Each profile handler does
 * nothing while monitoring is on and needs a ProcessItem selected in processCombo. Each one calls
 * its persistence method before it changes in-memory state, so a failed save or delete returns
 * early with the current profile left as it was. During ApplyProfile, and during the whole reset,
 * suppressProfileAutosave is raised. SafeName turns arbitrary text into a file-name-safe string.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

public partial class MainForm : Form
{
    /// <summary>
    /// Skips leading whitespace, then a run of digits, then more whitespace, and returns the rest.
    /// For example, "1   Choose a detection method" becomes "Choose a detection method". A title
    /// with no leading number ("Start") comes back unchanged. A title that is only a number ("3  ")
    /// also comes back unchanged, because index reaches the end.
    /// </summary>
    private string QuickStartStepTitleWithoutNumber(string text)
    {
        // Null becomes an empty string; a whitespace-only title is returned as it is.
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        int index = 0;
        while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
        while (index < text.Length && char.IsDigit(text[index])) index++;
        while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
        return index > 0 && index < text.Length ? text.Substring(index) : text;
    }

    /// <summary>
    /// Covers the whole client area with a panel holding the logo, a language picker, three step
    /// cards, an opt-out box and a Got it button. openedManually only decides the opt-out box's
    /// starting state. Layout and text live in two closures so they can be rerun on resize and on a
    /// language change.
    /// </summary>
    private void ShowQuickStartOnboarding(bool openedManually)
    {
        // A non-null quickStartOverlay means one is already open, so that one is raised instead of
        // stacking a second overlay.
        if (quickStartOverlay != null)
        {
            quickStartOverlay.BringToFront();
            return;
        }

        Color background = darkTheme ? Color.FromArgb(17, 20, 24) : Color.FromArgb(244, 247, 250);
        Color card = darkTheme ? Color.FromArgb(31, 35, 42) : Color.White;
        Color text = darkTheme ? Color.FromArgb(236, 239, 244) : Color.FromArgb(31, 35, 41);
        Color subdued = darkTheme ? Color.FromArgb(166, 174, 186) : Color.FromArgb(92, 101, 114);

        Panel overlay = new Panel();
        // With no docking, a fixed size equal to ClientSize and all four anchors, the overlay
        // stretches with the form while keeping its own z-order.
        overlay.Dock = DockStyle.None;
        overlay.Location = new Point(0, 0);
        overlay.Size = ClientSize;
        overlay.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        overlay.BackColor = background;
        overlay.Margin = new Padding(0);
        overlay.TabStop = true;
        quickStartOverlay = overlay;
        Controls.Add(overlay);
        // Keep this in the same form layer as the application tabs.
        overlay.BringToFront();

        Panel accent = new Panel();
        accent.Dock = DockStyle.Top;
        accent.Height = 4;
        accent.BackColor = currentAccent;
        overlay.Controls.Add(accent);

        Label logo = new Label();
        logo.Text = "GAME QUEUE NOTIFIER";
        logo.Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold);
        logo.ForeColor = currentAccent;
        logo.Location = new Point(34, 24);
        logo.Size = new Size(430, 30);
        overlay.Controls.Add(logo);

        Label productLine = new Label();
        productLine.Text = T("Queue and match detection for Windows games");
        productLine.ForeColor = subdued;
        productLine.Location = new Point(36, 55);
        productLine.Size = new Size(520, 22);
        overlay.Controls.Add(productLine);

        Label welcomeLanguageLabel = new Label();
        welcomeLanguageLabel.Text = T("Language");
        welcomeLanguageLabel.AutoSize = true;
        welcomeLanguageLabel.ForeColor = subdued;
        welcomeLanguageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        overlay.Controls.Add(welcomeLanguageLabel);

        ComboBox welcomeLanguageCombo = new ComboBox();
        welcomeLanguageCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        NativeChoiceFilter.Attach(welcomeLanguageCombo);
        welcomeLanguageCombo.Size = new Size(170, 25);
        welcomeLanguageCombo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        PopulateLanguageChoices(welcomeLanguageCombo, currentLanguageCode);
        overlay.Controls.Add(welcomeLanguageCombo);

        Panel content = new Panel();
        content.BackColor = background;
        overlay.Controls.Add(content);

        Label heading = new Label();
        heading.Text = T("Quick start");
        heading.Font = new Font("Segoe UI Semibold", 19F, FontStyle.Bold);
        heading.ForeColor = text;
        content.Controls.Add(heading);

        Label intro = new Label();
        intro.Text = T("Three simple steps are enough to start monitoring.");
        intro.ForeColor = subdued;
        content.Controls.Add(intro);

        // These English strings are what T receives, so editing them changes what T is asked to
        // translate. The leading number is removed for display because each card shows it in its
        // own badge label.
        string[] stepTitles = new string[] {
            "1   Start and select a game or application",
            "2   Choose a detection method",
            "3   Press START MONITORING"
        };
        string[] stepDescriptions = new string[] {
            "Keep it running; Detection adds it to the list automatically.",
            "Taskbar Flash is simplest. Window Region Change also needs an area and baseline.",
            "Stage 1 defaults work immediately. Configure Stage 2 only if the game needs it."
        };
        // The parallel arrays keep each card's controls so the refresh and layout closures can
        // re-text and reposition them by index without searching Controls.
        Panel[] stepCards = new Panel[stepTitles.Length];
        Label[] stepNumberLabels = new Label[stepTitles.Length];
        Label[] stepTitleLabels = new Label[stepTitles.Length];
        Label[] stepTextLabels = new Label[stepTitles.Length];
        for (int index = 0; index < stepTitles.Length; index++)
        {
            Panel stepCard = new Panel();
            stepCard.BackColor = card;
            content.Controls.Add(stepCard);
            Label numberLabel = new Label();
            numberLabel.Text = (index + 1).ToString();
            numberLabel.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            numberLabel.TextAlign = ContentAlignment.MiddleCenter;
            numberLabel.BackColor = currentAccent;
            numberLabel.ForeColor = ReadableTextOn(currentAccent);
            stepCard.Controls.Add(numberLabel);
            Label titleLabel = new Label();
            titleLabel.Text = QuickStartStepTitleWithoutNumber(T(stepTitles[index]));
            titleLabel.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            titleLabel.ForeColor = text;
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            stepCard.Controls.Add(titleLabel);
            Label bodyLabel = new Label();
            bodyLabel.Text = T(stepDescriptions[index]);
            bodyLabel.ForeColor = subdued;
            bodyLabel.TextAlign = ContentAlignment.MiddleLeft;
            stepCard.Controls.Add(bodyLabel);
            stepCards[index] = stepCard;
            stepNumberLabels[index] = numberLabel;
            stepTitleLabels[index] = titleLabel;
            stepTextLabels[index] = bodyLabel;
        }

        CheckBox dontShowAgain = new CheckBox();
        dontShowAgain.Text = T("Don't show this automatically again");
        dontShowAgain.AutoSize = true;
        dontShowAgain.ForeColor = text;
        // On an automatic first run the box starts checked, so Got it opts out by default. When
        // opened manually it mirrors the stored QuickStartSeen flag, and shows false if
        // globalSettings is null.
        dontShowAgain.Checked = openedManually ? globalSettings != null && globalSettings.QuickStartSeen : true;
        content.Controls.Add(dontShowAgain);

        Button gotIt = new Button();
        gotIt.Text = T("Got it");
        gotIt.Size = new Size(112, 34);
        gotIt.FlatStyle = FlatStyle.Flat;
        gotIt.FlatAppearance.BorderSize = 0;
        gotIt.BackColor = currentAccent;
        gotIt.ForeColor = ReadableTextOn(currentAccent);
        gotIt.Click += delegate { CloseQuickStartOverlay(dontShowAgain); };
        content.Controls.Add(gotIt);

        // Declared as null first because the language handler below is created before the layout
        // closure and calls it through this captured variable, with a null check.
        Action layoutQuickStart = null;
        // Re-reads every visible string through T. It is called once at startup and again after
        // each language change.
        Action refreshQuickStartLanguage = delegate
        {
            productLine.Text = T("Queue and match detection for Windows games");
            welcomeLanguageLabel.Text = T("Language");
            heading.Text = T("Quick start");
            intro.Text = T("Three simple steps are enough to start monitoring.");
            for (int refreshIndex = 0; refreshIndex < stepTitleLabels.Length; refreshIndex++)
            {
                stepTitleLabels[refreshIndex].Text = QuickStartStepTitleWithoutNumber(T(stepTitles[refreshIndex]));
                stepTextLabels[refreshIndex].Text = T(stepDescriptions[refreshIndex]);
            }
            dontShowAgain.Text = T("Don't show this automatically again");
            gotIt.Text = T("Got it");
            FitLocalizedButtonText(gotIt);
        };

        // Applies the picked language to the whole app, saves it, syncs the main languageCombo,
        // and then re-texts and re-lays out the overlay in the new language.
        welcomeLanguageCombo.SelectionChangeCommitted += delegate
        {
            if (suppressLanguageEvents) return;
            string selectedCode = ChoiceValue(welcomeLanguageCombo, currentLanguageCode);
            selectedCode = NormalizeLanguageCode(selectedCode);
            // Picking the language that is already active does nothing, which also avoids a
            // needless save.
            if (string.Equals(selectedCode, currentLanguageCode, StringComparison.OrdinalIgnoreCase)) return;
            lastLanguageWarningCode = null;
            ApplyLanguage(selectedCode);
            globalSettings.Language = selectedCode;
            // A failed save keeps the new language for this session and only triggers the storage
            // warning.
            if (!appearanceStore.Save(globalSettings)) ShowStorageHealthWarningIfNeeded();
            // The flag is raised around the programmatic SelectChoice on the main languageCombo so
            // that handlers checking it ignore that change, including this one.
            suppressLanguageEvents = true;
            SelectChoice(languageCombo, currentLanguageCode);
            suppressLanguageEvents = false;
            PopulateLanguageChoices(welcomeLanguageCombo, currentLanguageCode);
            refreshQuickStartLanguage();
            if (layoutQuickStart != null) layoutQuickStart();
        };

        // Centers a fixed 430-pixel-high content panel, at most 780 wide and never narrower than
        // 400. For a 1000×700 overlay: contentWidth 928, panelWidth 780, left max(36, 110) = 110,
        // top max(96, 135 + 24) = 159. On very narrow windows the 400 minimum makes the panel clip
        // at the right edge rather than squeeze.
        layoutQuickStart = delegate
        {
            int contentWidth = Math.Max(400, overlay.ClientSize.Width - 72);
            int panelWidth = Math.Min(780, contentWidth);
            int panelHeight = 430;
            int panelLeft = Math.Max(36, (overlay.ClientSize.Width - panelWidth) / 2);
            // The 96-pixel floor keeps the panel below the logo and product line, which end near y
            // = 77.
            int panelTop = Math.Max(96, (overlay.ClientSize.Height - panelHeight) / 2 + 24);
            // The combo is pinned 34 pixels from the right edge, with its label above it at y =
            // 12, so both follow the right side on resize.
            welcomeLanguageCombo.Location = new Point(overlay.ClientSize.Width - welcomeLanguageCombo.Width - 34, 31);
            welcomeLanguageLabel.Location = new Point(welcomeLanguageCombo.Left, 12);
            content.SetBounds(panelLeft, panelTop, panelWidth, panelHeight);
            heading.SetBounds(0, 0, panelWidth, 40);
            intro.SetBounds(2, 43, panelWidth - 4, 24);
            // Cards start at 82, are 78 high and sit 86 apart. The third card ends at 82 + 172 +
            // 78 = 332, so the checkbox at 350 and the button at 342 fit below it inside the 430
            // height.
            int contentY = 82;
            for (int index = 0; index < stepCards.Length; index++)
            {
                stepCards[index].SetBounds(0, contentY, panelWidth, 78);
                // Centers the 28-pixel badge vertically: (78 − 28) / 2 = 25.
                stepNumberLabels[index].SetBounds(14, (stepCards[index].Height - 28) / 2, 28, 28);
                int textWidth = Math.Max(80, panelWidth - 70);
                int titleHeight = 21;
                // Measures the wrapped description at the text width and clamps it to 18–36
                // pixels, about one or two lines; longer text is clipped. With panelWidth 780 the
                // text width is 710. At 36 the block is 21 + 3 + 36 = 60, so textTop = (78 − 60) /
                // 2 = 9.
                int descriptionHeight = Math.Min(36, Math.Max(18, TextRenderer.MeasureText(stepTextLabels[index].Text ?? "", stepTextLabels[index].Font, new Size(textWidth, 100), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height));
                int textGap = 3;
                int textTotalHeight = titleHeight + textGap + descriptionHeight;
                int textTop = Math.Max(0, (stepCards[index].Height - textTotalHeight) / 2);
                stepTitleLabels[index].SetBounds(54, textTop, textWidth, titleHeight);
                stepTextLabels[index].SetBounds(54, textTop + titleHeight + textGap, textWidth, descriptionHeight);
                contentY += 86;
            }
            dontShowAgain.Location = new Point(2, 350);
            gotIt.Location = new Point(panelWidth - gotIt.Width, 342);
        };

        // Any resize of the overlay, including the form resizing it through its anchors, reruns
        // the full layout.
        overlay.Resize += delegate { layoutQuickStart(); };
        refreshQuickStartLanguage();
        layoutQuickStart();
        gotIt.Focus();
    }

    /// <summary>
    /// Same as the five-argument overload, with the first button as the default.
    /// </summary>
    private DialogResult ShowAppDialog(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        return ShowAppDialog(message, title, buttons, icon, MessageBoxDefaultButton.Button1);
    }

    /// <summary>
    /// Builds a fresh modal form on each call and returns the chosen DialogResult like
    /// MessageBox.Show. The message is measured at 374 pixels wide, and the panel height is that
    /// measure plus 28, clamped to 95–265. Measured 40 gives 95, 200 gives 228, and 300 gives 265.
    /// The window height is 112 plus that panel height: the 54-pixel header, the panel, the
    /// 54-pixel button bar and a small margin.
    /// </summary>
    private DialogResult ShowAppDialog(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
    {
        Color windowColor = darkTheme ? Color.FromArgb(24, 27, 32) : Color.White;
        Color messageColor = darkTheme ? Color.FromArgb(34, 38, 45) : Color.FromArgb(246, 248, 251);
        Color textColor = darkTheme ? Color.FromArgb(236, 239, 244) : Color.FromArgb(31, 35, 41);
        Color mutedText = darkTheme ? Color.FromArgb(166, 174, 186) : Color.FromArgb(92, 101, 114);
        int messageWidth = 390;
        Size measuredMessage = TextRenderer.MeasureText(message ?? "", Font, new Size(messageWidth - 16, 10000), TextFormatFlags.WordBreak);
        int messageHeight = Math.Max(95, Math.Min(265, measuredMessage.Height + 28));
        // This uses the unclamped height, so the text becomes a scrollable read-only TextBox
        // exactly when the 265 cap would cut it off.
        bool longMessage = measuredMessage.Height + 28 > 265;

        // The using block disposes the form and all the controls added to it once ShowDialog
        // returns.
        using (Form dialog = new Form())
        {
            dialog.FormBorderStyle = FormBorderStyle.None;
            // The custom dialog has no native title bar, so it is owned by and
            // centered over the main window whenever that window is visible.
            bool centerOverMainWindow = Visible && WindowState != FormWindowState.Minimized;
            dialog.StartPosition = centerOverMainWindow ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            // An unowned dialog appears in the taskbar so it can still be found when the main
            // window is hidden or minimized.
            dialog.ShowInTaskbar = !centerOverMainWindow;
            dialog.BackColor = windowColor;
            dialog.ForeColor = textColor;
            dialog.Font = Font;
            dialog.ClientSize = new Size(520, 112 + messageHeight);

            Panel accent = new Panel();
            accent.Dock = DockStyle.Top;
            accent.Height = 4;
            accent.BackColor = currentAccent;
            dialog.Controls.Add(accent);

            Label titleLabel = new Label();
            // A null title falls back to the app name; the title label is not passed through T.
            titleLabel.Text = title ?? "Game Queue Notifier";
            titleLabel.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            titleLabel.Location = new Point(20, 17);
            titleLabel.Size = new Size(430, 27);
            titleLabel.ForeColor = textColor;
            dialog.Controls.Add(titleLabel);

            Button close = new Button();
            close.Text = "×";
            close.FlatStyle = FlatStyle.Flat;
            close.FlatAppearance.BorderSize = 0;
            close.Font = new Font("Segoe UI", 13F, FontStyle.Regular);
            close.Size = new Size(38, 34);
            // The close button is placed 48 pixels from the right of the fixed 520-pixel client
            // width and anchored there.
            close.Location = new Point(dialog.ClientSize.Width - 48, 8);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.BackColor = windowColor;
            close.ForeColor = mutedText;
            close.Cursor = Cursors.Hand;
            dialog.Controls.Add(close);

            Panel messagePanel = new Panel();
            messagePanel.Location = new Point(18, 54);
            messagePanel.Size = new Size(484, messageHeight);
            messagePanel.BackColor = messageColor;
            dialog.Controls.Add(messagePanel);

            Label iconLabel = new Label();
            // MessageBoxIcon.Warning equals Exclamation and Error equals Hand, so those show "!"
            // and "×". Every other icon, including Question and None, shows "i".
            iconLabel.Text = icon == MessageBoxIcon.Exclamation ? "!" : icon == MessageBoxIcon.Hand ? "×" : "i";
            iconLabel.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold);
            iconLabel.TextAlign = ContentAlignment.MiddleCenter;
            iconLabel.Location = new Point(15, 18);
            iconLabel.Size = new Size(42, 42);
            iconLabel.ForeColor = currentAccent;
            messagePanel.Controls.Add(iconLabel);

            if (longMessage)
            {
                TextBox messageBox = new TextBox();
                messageBox.Multiline = true;
                messageBox.ReadOnly = true;
                messageBox.WordWrap = true;
                messageBox.ScrollBars = ScrollBars.Vertical;
                messageBox.BorderStyle = BorderStyle.None;
                messageBox.BackColor = messageColor;
                messageBox.ForeColor = textColor;
                // The TextBox has no visible caption, so the dialog title serves as its accessible
                // name.
                messageBox.AccessibleName = titleLabel.Text;
                messageBox.Text = message ?? "";
                messageBox.Location = new Point(70, 17);
                messageBox.Size = new Size(messageWidth, messageHeight - 25);
                messagePanel.Controls.Add(messageBox);
            }
            else
            {
                Label messageLabel = new Label();
                messageLabel.Text = message ?? "";
                messageLabel.Location = new Point(70, 17);
                messageLabel.Size = new Size(messageWidth, messageHeight - 25);
                messageLabel.ForeColor = textColor;
                messagePanel.Controls.Add(messageLabel);
            }

            Panel buttonBar = new Panel();
            buttonBar.Dock = DockStyle.Bottom;
            buttonBar.Height = 54;
            buttonBar.BackColor = windowColor;
            dialog.Controls.Add(buttonBar);

            Button primary = new Button();
            Button secondary = null;
            // Only YesNo gets two buttons. Every other MessageBoxButtons value, such as OKCancel
            // or YesNoCancel, produces a single OK button.
            if (buttons == MessageBoxButtons.YesNo)
            {
                primary.Text = T("Yes");
                primary.DialogResult = DialogResult.Yes;
                secondary = new Button();
                secondary.Text = T("No");
                secondary.DialogResult = DialogResult.No;
                secondary.Size = new Size(100, 31);
                // Yes sits at 402 and No at 292. Both are 100 wide with a 10-pixel gap, leaving an
                // 18-pixel right margin in the 520-pixel window.
                secondary.Location = new Point(292, 11);
                secondary.FlatStyle = FlatStyle.Flat;
                secondary.FlatAppearance.BorderSize = 1;
                secondary.FlatAppearance.BorderColor = darkTheme ? Color.FromArgb(82, 89, 103) : Color.FromArgb(190, 198, 210);
                secondary.BackColor = messageColor;
                secondary.ForeColor = textColor;
                buttonBar.Controls.Add(secondary);
                // In Yes/No mode, Escape and the × button both answer No.
                close.DialogResult = DialogResult.No;
                dialog.CancelButton = secondary;
            }
            else
            {
                primary.Text = T("OK");
                primary.DialogResult = DialogResult.OK;
                close.DialogResult = DialogResult.OK;
                // In single-button mode, Escape and × both return OK.
                dialog.CancelButton = primary;
            }
            primary.Size = new Size(100, 31);
            primary.Location = new Point(402, 11);
            primary.FlatStyle = FlatStyle.Flat;
            primary.FlatAppearance.BorderSize = 0;
            primary.BackColor = currentAccent;
            primary.ForeColor = ReadableTextOn(currentAccent);
            buttonBar.Controls.Add(primary);
            // Button2 is honoured only for Yes/No. There it makes No both the Enter target and the
            // initially focused button, so a stray Enter declines.
            dialog.AcceptButton = buttons == MessageBoxButtons.YesNo && defaultButton == MessageBoxDefaultButton.Button2 ? secondary : primary;
            dialog.ActiveControl = buttons == MessageBoxButtons.YesNo && defaultButton == MessageBoxDefaultButton.Button2 ? secondary : primary;
            close.Click += delegate {
                dialog.DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.OK;
                dialog.Close();
            };

            // Passing this as owner is what lets CenterParent center the dialog over the main
            // window.
            return centerOverMainWindow ? dialog.ShowDialog(this) : dialog.ShowDialog();
        }
    }

    /// <summary>
    /// Needs a selected process and monitoring off, and asks with No as the default answer. It
    /// saves a default profile, stops legacy baseline import and deletes automatic baseline PNGs
    /// for stages 1 and 2, then clears the manual preset selection and rebuilds baselines and UI.
    /// The success dialog appears only when the whole sequence completes.
    /// </summary>
    private void ResetSelectedGameProfile()
    {
        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        if (item == null)
        {
            ShowAppDialog(T("Start a game or application, then select it in Detection."), T("Restore defaults"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (monitoring)
        {
            ShowAppDialog(T("Stop monitoring first, then restore the default settings."), T("Restore defaults"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DialogResult result = ShowAppDialog(
            string.Format(T("Restore default settings for {0}?"), item.ProcessName) + Environment.NewLine + Environment.NewLine +
            T("This restores the automatic profile to defaults and removes its saved automatic Stage 1 / Stage 2 visual baselines.") + Environment.NewLine + Environment.NewLine +
            T("Named manual presets are kept."),
            T("Restore defaults"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes) return;

        bool oldSuppress = suppressProfileAutosave;
        // The caller's previous flag value is saved and put back in finally, so the early return
        // on a failed save also restores it.
        suppressProfileAutosave = true;
        try
        {
            AppProfile profile = CreateDefaultProfile(item);
            // If the save fails, nothing else is changed.
            if (!TrySaveProfileAndAutomation(profile, false, null))
            {
                return;
            }
            for (int stageNumber = 1; stageNumber <= 2; stageNumber++)
            {
                // Do not import legacy by-name visuals when automatic defaults
                // are restored for this exact path.
                if (!DisableLegacyBaselineImport(item.ProcessName, "auto", stageNumber)) continue;
                string autoBaselinePath = GetBaselinePathForKey(item.ProcessName, "auto", stageNumber);
                if (autoBaselinePath != null)
                {
                    try
                    {
                        string baselineFolder = Path.GetDirectoryName(autoBaselinePath);
                        if (!Directory.Exists(baselineFolder)) continue;
                        // The pattern is the baseline's base name plus "*.png", so a path ending
                        // abc.png removes abc.png and any PNG whose name starts with abc.
                        foreach (string file in Directory.GetFiles(baselineFolder, Path.GetFileNameWithoutExtension(autoBaselinePath) + "*.png"))
                            File.Delete(file);
                    }
                    catch (Exception ex) { Log("Could not remove automatic baseline: " + ex.Message); }
                }
            }
            ApplyGenericProfileDefaults();
            ApplyAutomationSettings(null);
            loadedProfileProcessName = item.ProcessName;
            loadedProfileExecutablePath = item.ExecutablePath;
            // Clearing the active and remembered preset names makes the automatic profile the
            // current context before baselines are reloaded.
            activeManualPresetName = null;
            if (manualPresetCombo != null) manualPresetCombo.Text = "";
            SetRememberedManualPresetName(item.ProcessName, null);
            // The in-memory baselines are disposed before LoadSavedBaselinesForCurrentContext
            // runs, so the images loaded for the reset context replace them.
            DisposeBaseline();
            DisposeStage2Baseline();
            LoadSavedBaselinesForCurrentContext();
            RefreshManualPresetList();
            UpdateSelectedApplicationUi();
            UpdateRestoreDefaultsButtonState();
            ScheduleManagedWatcherStateUpdate(false);
            Log("Reset automatic profile to defaults for " + item.ProcessName + ".");
        }
        finally
        {
            suppressProfileAutosave = oldSuppress;
        }
        ShowAppDialog(T("The selected game or application is now using the default settings."), T("Restore defaults"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Works only in manual profile mode with monitoring off, and needs a trimmed preset name. It
    /// saves the current settings under that name and then makes it the active and remembered
    /// preset for this process.
    /// </summary>
    private void SaveManualPreset()
    {
        if (monitoring)
        {
            ShowAppDialog(T("Stop monitoring to change this setting."), T("Manual Preset"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (autoSaveProfilesCheck.Checked)
        {
            ShowAppDialog(T("Turn off automatic profile saving first. Manual presets are available only in manual profile mode."), T("Manual Preset"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        // With no selected process, this returns without any message, unlike the reset handler.
        if (item == null) return;

        string presetName = manualPresetCombo.Text.Trim();
        if (string.IsNullOrWhiteSpace(presetName))
        {
            ShowAppDialog(T("Enter a name in the Manual preset field, then choose Save."), T("Manual Preset"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A preset cannot be saved while the launch-script option is on but its path does not
        // exist.
        if (runLaunchScriptCheck.Checked && !LaunchScriptPathExists(launchScriptText.Text))
        {
            ShowAppDialog(T("Choose script or program to run when the game starts"), T("Manual Preset"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        AppProfile profile = BuildProfile(item);
        // A failed save returns before the active name changes, so the previous preset stays
        // current.
        if (!TrySaveProfileAndAutomation(profile, true, presetName)) return;
        activeManualPresetName = presetName;
        SetRememberedManualPresetName(item.ProcessName, presetName);
        // This runs after activeManualPresetName is set, so PersistCurrentBaselines sees the new
        // preset as the current context.
        PersistCurrentBaselines();
        RefreshManualPresetList();
        UpdateRestoreDefaultsButtonState();
        ScheduleManagedWatcherStateUpdate(true);
        Log("Manual preset saved: " + presetName + " for " + item.ProcessName + ".");
    }

    /// <summary>
    /// Needs monitoring off, a selected process with a readable executable path, and a preset name.
    /// It loads the named preset for that process and executable, applies it, and reloads baselines
    /// for the new context.
    /// </summary>
    private void LoadManualPreset()
    {
        if (monitoring)
        {
            ShowAppDialog(T("Stop monitoring to change this setting."), T("Manual Preset"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        if (item == null)
        {
            return;
        }
        // Presets are looked up by executable path as well as process name, so a blank normalized
        // path blocks loading.
        if (string.IsNullOrWhiteSpace(ProgramIdentity.NormalizePath(item.ExecutablePath)))
        {
            ShowAppDialog(T("Windows could not read this application's EXE path. Its settings and baselines cannot be saved."), "Game Queue Notifier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string presetName = manualPresetCombo.Text.Trim();
        if (string.IsNullOrWhiteSpace(presetName))
        {
            return;
        }

        // A null result means the preset cannot be found for this process and path, for example
        // after it was deleted elsewhere.
        AppProfile profile = manualPresetStore.Load(item.ProcessName, item.ExecutablePath, presetName);
        if (profile == null)
        {
            ShowAppDialog(
                T("That preset is no longer available for the selected application. Refresh the preset list or choose another preset."),
                T("Manual Preset"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Operational automation settings are saved first so that a failure
        // leaves the current profile untouched.
        if (!SaveOperationalAutomationSettings(profile)) return;

        // Afterwards the flag is set back to false, not to its earlier value as in the reset.
        suppressProfileAutosave = true;
        try
        {
            ApplyProfile(profile, true);
        }
        finally
        {
            suppressProfileAutosave = false;
        }
        activeManualPresetName = presetName;
        SetRememberedManualPresetName(item.ProcessName, presetName);
        // Reloaded after the preset name is set, so the baselines match the loaded preset.
        LoadSavedBaselinesForCurrentContext();
        UpdateAutomationUi();
        UpdateRestoreDefaultsButtonState();
        ScheduleManagedWatcherStateUpdate(true);
        Log("Manual preset loaded: " + presetName + ".");
    }

    /// <summary>
    /// Removes the named preset and its baselines. If it was the active or remembered preset, it
    /// also drops the preset context and reloads baselines without it.
    /// </summary>
    private void DeleteManualPreset()
    {
        if (monitoring)
        {
            ShowAppDialog(T("Stop monitoring to change this setting."), T("Manual Preset"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ProcessItem item = processCombo.SelectedItem as ProcessItem;
        if (item == null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(ProgramIdentity.NormalizePath(item.ExecutablePath)))
        {
            ShowAppDialog(T("Windows could not read this application's EXE path. Its settings and baselines cannot be saved."), "Game Queue Notifier", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string presetName = manualPresetCombo.Text.Trim();
        if (string.IsNullOrWhiteSpace(presetName))
        {
            return;
        }

        // Delete first; only clear active state and baselines after the preset
        // has actually been removed.
        if (!manualPresetStore.Delete(item.ProcessName, item.ExecutablePath, presetName))
        {
            ShowStorageHealthWarningIfNeeded();
            return;
        }
        DeleteManualPresetBaselines(item.ProcessName, presetName);
        // The match ignores case, so deleting "ranked" also clears an active "Ranked".
        bool deletingActivePreset =
            string.Equals(activeManualPresetName, presetName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(GetRememberedManualPresetName(item.ProcessName), presetName, StringComparison.OrdinalIgnoreCase);
        if (deletingActivePreset)
        {
            activeManualPresetName = null;
            SetRememberedManualPresetName(item.ProcessName, null);
            DisposeBaseline();
            DisposeStage2Baseline();
            LoadSavedBaselinesForCurrentContext();
        }
        // The name field is cleared even when another preset stays active.
        manualPresetCombo.Text = "";
        RefreshManualPresetList();
        Log("Manual preset deleted: " + presetName + ".");
    }

    /// <summary>
    /// Ignored while suppressGlobalSettingsEvents is raised. Otherwise it saves global settings,
    /// and when the box is checked it writes the current baselines right away. Unchecking it
    /// deletes nothing in this code.
    /// </summary>
    private void OnSaveBaselinesChanged(object sender, EventArgs e)
    {
        if (suppressGlobalSettingsEvents) return;
        SaveGlobalSettings();
        if (saveBaselinesCheck.Checked)
        {
            PersistCurrentBaselines();
        }
    }

    /// <summary>
    /// Blank input becomes "unknown". Every invalid file-name character and every space becomes an
    /// underscore, so "My Game: EU" becomes "My_Game__EU". Different inputs such as "a b" and "a_b"
    /// give the same result.
    /// </summary>
    private string SafeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }
        return value.Replace(' ', '_');
    }
}
