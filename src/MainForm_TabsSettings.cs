/*
 * Sizes and positions the controls of the detection, stage 2 and settings tabs from the width of
 * their container, so rows fit labels whose width depends on the current language. The
 * Layout...Content methods first set each group box to the canvas width less a margin, then call
 * the row layouts, which read the groups' new ClientSize. The row layouts must run after the group
 * widths are set, or they would use the old widths. Every control is null-checked, so a row whose
 * controls are absent is left untouched.
 */
using System;
using System.Windows.Forms;

public partial class MainForm : Form {
    /// <summary>
    /// Each row is chained left to right: a label gets its localized width, then each following
    /// control starts at the previous one's Right plus a gap, so a wider translated label pushes
    /// the whole row to the right.
    /// </summary>
    private void LayoutLocalizedStage2Rows() {
        if (stage2Group != null) {
            // Usable width inside the stage 2 group, never below 300; e.g. a client width of 700
            // gives 682.
            int contentWidth = Math.Max(300, stage2Group.ClientSize.Width - 18);
            if (stage2ApplicationLabel != null && stage2ApplicationCombo != null && stage2ApplicationHintLabel != null) {
                stage2ApplicationLabel.Width = LocalizedControlWidth(stage2ApplicationLabel, 180, 215, 4);
                stage2ApplicationCombo.Left = stage2ApplicationLabel.Right + 7;
                int hintWidth = 240;
                // The combo takes what remains after the 240 hint and a 24 margin, but at least
                // 245; e.g. contentWidth 682 with the combo at Left 200 gives 682 - 200 - 264 =
                // 218, so 245 is used, the hint then starts at 459 and gets max(220, 223) = 223.
                stage2ApplicationCombo.Width = Math.Max(245, contentWidth - stage2ApplicationCombo.Left - hintWidth - 24);
                stage2ApplicationHintLabel.Left = stage2ApplicationCombo.Right + 14;
                stage2ApplicationHintLabel.Width = Math.Max(220, contentWidth - stage2ApplicationHintLabel.Left);
                stage2ApplicationHintLabel.Height = 54;
                UpdateComboDropDownWidth(stage2ApplicationCombo, 700);
            }
            if (stage2DetectionLabel != null && stage2DetectionCombo != null) {
                stage2DetectionLabel.Width = LocalizedControlWidth(stage2DetectionLabel, 230, 265, 4);
                stage2DetectionCombo.Left = stage2DetectionLabel.Right + 7;
                // Clamped to 225..285, so the detection combo neither collapses nor stretches
                // across a wide group.
                stage2DetectionCombo.Width = Math.Max(225, Math.Min(285, contentWidth - stage2DetectionCombo.Left));
            }
            if (stage2TimingLabel != null && stage2MinNumeric != null && stage2TimingAndLabel != null
                && stage2MaxNumeric != null && stage2SecondsLabel != null) {
                stage2TimingLabel.Width = LocalizedControlWidth(stage2TimingLabel, 145, 235, 4);
                stage2MinNumeric.Left = stage2TimingLabel.Right + 7;
                stage2TimingAndLabel.Left = stage2MinNumeric.Right + 10;
                stage2TimingAndLabel.Width = LocalizedControlWidth(stage2TimingAndLabel, 24, 70, 2);
                stage2MaxNumeric.Left = stage2TimingAndLabel.Right + 10;
                stage2SecondsLabel.Left = stage2MaxNumeric.Right + 10;
                // The seconds label takes the rest of the row, but at least 120.
                stage2SecondsLabel.Width = Math.Max(120, contentWidth - stage2SecondsLabel.Left);
            }
        }
        if (stage2VisualGroup != null) {
            if (stage2ThresholdLabel != null && stage2ThresholdNumeric != null) {
                stage2ThresholdLabel.Width = LocalizedControlWidth(stage2ThresholdLabel, 70, 110, 4);
                stage2ThresholdNumeric.Left = stage2ThresholdLabel.Right + 6;
            }
            // The interval row continues on the threshold's line, so it needs the threshold
            // numeric's final Left, which is set just above.
            if (stage2IntervalLabel != null && stage2IntervalNumeric != null && stage2ThresholdNumeric != null) {
                stage2IntervalLabel.Left = stage2ThresholdNumeric.Right + 26;
                stage2IntervalLabel.Width = LocalizedControlWidth(stage2IntervalLabel, 100, 150, 4);
                stage2IntervalNumeric.Left = stage2IntervalLabel.Right + 7;
            }
            if (stage2MsLabel != null && stage2IntervalNumeric != null)
                stage2MsLabel.Left = stage2IntervalNumeric.Right + 8;
            if (stage2DiffLabel != null) {
                // The difference label starts at 500 or 26 past the ms label, whichever is further
                // right; e.g. an ms label ending at 520 puts it at 546.
                int diffLeft = 500;
                if (stage2MsLabel != null) diffLeft = Math.Max(diffLeft, stage2MsLabel.Right + 26);
                stage2DiffLabel.Left = diffLeft;
                // Fills the rest of the visual group less an 18 margin, with at least 100.
                stage2DiffLabel.Width = Math.Max(100, stage2VisualGroup.ClientSize.Width - stage2DiffLabel.Left - 18);
            }
        }
    }

    /// <summary>
    /// These three groups are not held in fields. Each is found as the parent of a control it
    /// contains, and it is null when that control is missing or sits in something other than a
    /// GroupBox, which skips its rows.
    /// </summary>
    private void LayoutLocalizedSettingsRows() {
        System.Windows.Forms.GroupBox audioGroup = autoSaveProfilesCheck == null
            ? null : autoSaveProfilesCheck.Parent as System.Windows.Forms.GroupBox;
        System.Windows.Forms.GroupBox alertGroup = alertVolumeNumeric == null
            ? null : alertVolumeNumeric.Parent as System.Windows.Forms.GroupBox;
        System.Windows.Forms.GroupBox healthGroup = captureHealthCheck == null
            ? null : captureHealthCheck.Parent as System.Windows.Forms.GroupBox;
        if (audioGroup != null && settingsBaselineHintLabel != null)
            settingsBaselineHintLabel.SetBounds(38, 169,
                Math.Max(220, audioGroup.ClientSize.Width - 56), 36);
        if (alertGroup != null) {
            if (alertVolumeLabel != null && alertVolumeNumeric != null) {
                alertVolumeLabel.Width = LocalizedControlWidth(alertVolumeLabel, 100, 155, 4);
                alertVolumeNumeric.Left = alertVolumeLabel.Right + 7;
            }
            if (alertPercentLabel != null && alertVolumeNumeric != null)
                alertPercentLabel.Left = alertVolumeNumeric.Right + 7;
            if (windowsNotificationCheck != null) {
                // The notification checkbox starts at 300 or 46 past the percent label, whichever
                // is larger, then fills the group width less 18, with at least 240.
                int checkLeft = 300;
                if (alertPercentLabel != null) checkLeft = Math.Max(checkLeft, alertPercentLabel.Right + 46);
                windowsNotificationCheck.SetBounds(checkLeft, 68,
                    Math.Max(240, alertGroup.ClientSize.Width - checkLeft - 18), 38);
            }
            // Indented 26 under the notification checkbox, so it must follow the SetBounds above.
            if (notifyOnlyFinalStageCheck != null && windowsNotificationCheck != null)
                notifyOnlyFinalStageCheck.Left = windowsNotificationCheck.Left + 26;
            if (audioHintLabel != null) audioHintLabel.SetBounds(145, 154,
                Math.Max(260, alertGroup.ClientSize.Width - 163), 58);
        }
        if (automationGroup != null && launchAutomationHintLabel != null)
            launchAutomationHintLabel.SetBounds(18, 320,
                Math.Max(260, automationGroup.ClientSize.Width - 36), 30);
        if (healthGroup != null) {
            if (captureHealthStatusLabel != null) captureHealthStatusLabel.Width =
                    Math.Max(220, healthGroup.ClientSize.Width - captureHealthStatusLabel.Left - 18);
            if (captureHealthHintLabel != null) captureHealthHintLabel.SetBounds(18, 112,
                Math.Max(260, healthGroup.ClientSize.Width - 36), 38);
        }
    }

    /// <summary>
    /// Re-lays every localized row on all three tabs; each called method writes only its own tab's
    /// controls.
    /// </summary>
    private void LayoutAllLocalizedRows() {
        LayoutLocalizedDetectionRows();
        LayoutLocalizedStage2Rows();
        LayoutLocalizedSettingsRows();
    }

    private void LayoutDetectionContent(Panel canvas, GroupBox targetGroup) {
        if (canvas == null) return;
        // Subtracts the scroll bar width when the canvas shows one, unlike the settings and stage
        // 2 layouts.
        int width = SafeTabContentWidth(canvas);
        if (targetGroup != null) targetGroup.Width = width;
        if (screenGroup != null) screenGroup.Width = width;
        LayoutLocalizedDetectionRows();
    }

    private void LayoutSettingsContent(Panel canvas, GroupBox applicationListGroup,
        GroupBox profileGroup, GroupBox alertsGroup, GroupBox lifecycleGroup,
        GroupBox captureGroup
    ) {
        if (canvas == null) return;
        // Same 300 floor and 36 margin as SafeTabContentWidth, but a visible vertical scroll bar
        // is not deducted.
        int width = Math.Max(300, canvas.ClientSize.Width - 36);
        if (applicationListGroup != null) applicationListGroup.Width = width;
        if (profileGroup != null) profileGroup.Width = width;
        if (alertsGroup != null) alertsGroup.Width = width;
        if (lifecycleGroup != null) lifecycleGroup.Width = width;
        if (captureGroup != null) captureGroup.Width = width;
        LayoutLocalizedSettingsRows();
        if (manualPresetCombo != null) UpdateComboDropDownWidth(manualPresetCombo, 760);
        if (audioDeviceCombo != null) UpdateComboDropDownWidth(audioDeviceCombo, 760);
    }

    /// <summary>
    /// Returns the canvas client width less a 36 margin and any visible vertical scroll bar,
    /// floored at 300; e.g. 800 with a 17-pixel bar gives 747. A null canvas yields the 300 floor.
    /// </summary>
    private int SafeTabContentWidth(Panel canvas) {
        if (canvas == null) return 300;
        int scrollBarWidth = canvas.VerticalScroll.Visible
            ? SystemInformation.VerticalScrollBarWidth : 0;
        return Math.Max(300, canvas.ClientSize.Width - 36 - scrollBarWidth);
    }

    private void LayoutStage1Content(Panel canvas, TableLayoutPanel soundRow) {
        if (canvas == null || stage1Group == null) return;
        stage1Group.Width = SafeTabContentWidth(canvas);
        // Read after the group width is set, so the sound row follows the new width and is never
        // below 360.
        if (soundRow != null) soundRow.Width = Math.Max(360, stage1Group.ClientSize.Width - 36);
    }

    private void LayoutStage2Content(Panel canvas, TableLayoutPanel soundRow) {
        if (canvas == null) return;
        int width = Math.Max(300, canvas.ClientSize.Width - 36);
        if (stage2Group != null) stage2Group.Width = width;
        if (stage2VisualGroup != null) stage2VisualGroup.Width = width;
        LayoutLocalizedStage2Rows();
        if (soundRow != null && stage2Group != null)
            soundRow.Width = Math.Max(360, stage2Group.ClientSize.Width - 36);
    }
}
