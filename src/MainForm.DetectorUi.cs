/*
 * Enables the Detection and Stage 1 controls from the current selection, the Stage 1 method and the
 * monitoring flag, beside UpdateStage2Ui, UpdateStage2VisualUi and UpdatePostStartUi in
 * MainForm.Stage2AndSounds.cs. The rules follow the reasons GetDisabledControlToolTip gives for
 * each control: the area, threshold, interval and live-difference controls need a selected
 * application watched by Window Region Change; the Stage 1 actions need a selected application; and
 * Stop taskbar flashing is forced on while both stages watch the same application by taskbar flash.
 * The capture test needs a visual stage and an idle capture queue.
 */
using System;
using System.Windows.Forms;

public partial class MainForm
{
    private void UpdateDetectorUi()
    {
        bool visual = HasSelectedApplication() && Stage1UsesVisual();
        selectRegionButton.Enabled = visual;
        captureBaselineButton.Enabled = visual;
        thresholdNumeric.Enabled = visual;
        intervalNumeric.Enabled = visual;
        showLiveDifferenceCheck.Enabled = visual;
        detectionThresholdLabel.Enabled = visual;
        detectionIntervalLabel.Enabled = visual;
        detectionMsLabel.Enabled = visual;
        // The Stage 1 method decides the flash requirement, the forced separate Stage 2 area, the
        // post-start check and the capture test, so those follow it.
        UpdateStage1StopFlashRequirement();
        UpdateStage2VisualUi();
        UpdatePostStartUi();
        UpdateCaptureHealthTestUi();
    }

    /// <summary>
    /// Import and preview stay enabled in every state, as on the Stage 2 tab.
    /// </summary>
    private void UpdateStage1Ui()
    {
        bool hasTarget = HasSelectedApplication();
        stage1SoundCheck.Enabled = hasTarget;
        stage1SoundText.Enabled = hasTarget;
        stage1BrowseButton.Enabled = true;
        stage1PreviewButton.Enabled = true;
        stage1UnmuteCheck.Enabled = hasTarget;
        if (testStage1Button != null) testStage1Button.Enabled = hasTarget;
        UpdateStage1StopFlashRequirement();
    }

    /// <summary>
    /// With both stages on taskbar flash for the same application, Stage 2 is the next flash of
    /// that window, so Stage 1 has to stop the flash it reacted to.
    /// </summary>
    private bool Stage1StopFlashIsRequired()
    {
        return stage2EnabledCheck != null && stage2EnabledCheck.Checked && !Stage1UsesVisual() && !Stage2UsesVisual() && !UseDifferentStage2Application();
    }

    private void UpdateStage1StopFlashRequirement()
    {
        if (stage1StopFlashCheck == null) return;
        bool required = Stage1StopFlashIsRequired();
        if (required && !stage1StopFlashCheck.Checked) stage1StopFlashCheck.Checked = true;
        stage1StopFlashCheck.Enabled = HasSelectedApplication() && !required;
    }

    /// <summary>
    /// The one setting shows or hides the live difference of both stages; detection runs either
    /// way.
    /// </summary>
    private void UpdateLiveDifferenceVisibility()
    {
        bool show = showLiveDifferenceCheck == null || showLiveDifferenceCheck.Checked;
        if (diffLabel != null) diffLabel.Visible = show;
        if (stage2DiffLabel != null) stage2DiffLabel.Visible = show;
    }

    /// <summary>
    /// The capture test needs an area to capture: Stage 1 on Window Region Change, or an enabled
    /// Stage 2 on it.
    /// </summary>
    private bool CanTestCaptureHealth()
    {
        return Stage1UsesVisual() || (stage2EnabledCheck != null && stage2EnabledCheck.Checked && Stage2UsesVisual());
    }

    private void UpdateCaptureHealthTestUi()
    {
        if (captureHealthTestButton == null) return;
        captureHealthTestButton.Enabled = HasSelectedApplication() && CanTestCaptureHealth() && !captureQueue.IsBusy;
    }
}
