/*
 * The name side of the Stage 2 application setting, beside its path-side twins in
 * MainForm.DefaultsAndMigration.cs. The editable Stage 2 combo yields a process name: the picked
 * row's name while its text is unchanged, otherwise the typed text reduced to a bare process name.
 * A pick pins that exact instance (PID and start time) and records it as the configured name and
 * path; typed text is committed when the box loses focus. The Stage 2 visual target follows the
 * Stage 2 application when a different one is used and the Stage 1 application otherwise, and a
 * Stage 2 area captured for another target is dropped, under the same rule ApplyProfile uses when
 * it loads a profile.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public partial class MainForm
{
    /// <summary>
    /// Null gives "". The text is trimmed, a directory part and a trailing ".exe" are dropped, so
    /// "C:\Games\Game.exe" and "Game.exe" both give "Game", the form Process.GetProcessesByName
    /// takes.
    /// </summary>
    private static string NormalizeProcessName(string processName)
    {
        string name = (processName ?? "").Trim();
        int separator = name.LastIndexOfAny(new char[] { '\\', '/' });
        if (separator >= 0) name = name.Substring(separator + 1);
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
        return name.Trim();
    }

    /// <summary>
    /// A picked row counts while it has not been typed over, or while the text still shows its
    /// label. Any other text is read as a process name, a file name or a full path.
    /// </summary>
    private string Stage2ApplicationProcessNameFromUi()
    {
        if (stage2ApplicationCombo == null) return "";
        ProcessItem selected = stage2ApplicationCombo.SelectedItem as ProcessItem;
        if (selected != null && (!stage2ApplicationNameEdited || String.Equals(stage2ApplicationCombo.Text, selected.ToString(), StringComparison.Ordinal)))
            return NormalizeProcessName(selected.ProcessName);
        return NormalizeProcessName(stage2ApplicationCombo.Text);
    }

    /// <summary>
    /// The Stage 2 process name, or "" while the different-application option is off.
    /// </summary>
    private string ConfiguredStage2ProcessName()
    {
        if (stage2DifferentApplicationCheck == null || !stage2DifferentApplicationCheck.Checked) return "";
        return Stage2ApplicationProcessNameFromUi();
    }

    /// <summary>
    /// True only when Stage 2 is on, the different-application option is checked and a Stage 2
    /// application is named; in every other case Stage 2 watches the Stage 1 application.
    /// </summary>
    private bool UseDifferentStage2Application()
    {
        return stage2EnabledCheck != null && stage2EnabledCheck.Checked && !String.IsNullOrWhiteSpace(ConfiguredStage2ProcessName());
    }

    /// <summary>
    /// Mirrors CurrentProfileExecutablePath: the loaded profile's name wins over the current
    /// selection.
    /// </summary>
    private string CurrentStage1ProcessNameForConfiguration()
    {
        if (!String.IsNullOrWhiteSpace(loadedProfileProcessName)) return NormalizeProcessName(loadedProfileProcessName);
        ProcessItem item = processCombo == null ? null : processCombo.SelectedItem as ProcessItem;
        if (item != null) return NormalizeProcessName(item.ProcessName);
        return "";
    }

    /// <summary>
    /// Mirrors DesiredStage2VisualExecutablePath.
    /// </summary>
    private string DesiredStage2VisualProcessName()
    {
        if (stage2DifferentApplicationCheck == null || !stage2DifferentApplicationCheck.Checked || String.IsNullOrWhiteSpace(Stage2ApplicationProcessNameFromUi()))
            return CurrentStage1ProcessNameForConfiguration();
        return Stage2ApplicationProcessNameFromUi();
    }

    /// <summary>
    /// Points the Stage 2 visual target at the application Stage 2 now watches. A Stage 2 area
    /// captured for another application is kept only under ApplyProfile's rule (same name, and the
    /// same program when a path was recorded); otherwise the area and its baseline are dropped.
    /// Returns true when that happened, so the caller saves the profile.
    /// </summary>
    private bool EnsureStage2VisualTargetMatchesConfiguration()
    {
        string desiredName = NormalizeProcessName(DesiredStage2VisualProcessName());
        string desiredPath = DesiredStage2VisualExecutablePath();
        string configuredName = NormalizeProcessName(stage2VisualConfiguredProcessName);
        string configuredPath = ProgramIdentity.NormalizePath(stage2VisualConfiguredExecutablePath);
        // With no recorded target the area, if any, is taken as the desired target's.
        if (String.IsNullOrWhiteSpace(configuredName)) return false;
        if ((String.IsNullOrWhiteSpace(desiredName) || String.Equals(configuredName, desiredName, StringComparison.OrdinalIgnoreCase))
            && (String.IsNullOrWhiteSpace(configuredPath) || ProgramIdentity.Same(configuredName, configuredPath, desiredName, desiredPath)))
            return false;
        stage2VisualConfiguredProcessName = desiredName;
        stage2VisualConfiguredExecutablePath = desiredPath;
        if (relativeStage2ScreenRegion.IsEmpty && stage2BaselineBitmap == null) return false;
        relativeStage2ScreenRegion = Rectangle.Empty;
        DisposeStage2Baseline();
        UpdateStage2RegionLabel();
        SetStage2DiffState("empty");
        return true;
    }

    /// <summary>
    /// Fills the Stage 2 list with the rows of the application list. The picked row stays picked
    /// when the same instance is still listed, and gives way to its bare process name when it is
    /// gone; typed text is kept as it is.
    /// </summary>
    private void RefreshStage2ApplicationChoices()
    {
        if (stage2ApplicationCombo == null || processCombo == null) return;
        string text = stage2ApplicationCombo.Text;
        bool edited = stage2ApplicationNameEdited;
        ProcessItem previous = stage2ApplicationCombo.SelectedItem as ProcessItem;
        bool keepPick = previous != null && String.Equals(text, previous.ToString(), StringComparison.Ordinal);
        int selectedIndex = -1;
        stage2ApplicationCombo.BeginUpdate();
        try
        {
            stage2ApplicationCombo.Items.Clear();
            foreach (object entry in processCombo.Items)
            {
                ProcessItem item = entry as ProcessItem;
                if (item == null) continue;
                int index = stage2ApplicationCombo.Items.Add(item);
                if (keepPick && item.ProcessId == previous.ProcessId && item.StartUtcTicks == previous.StartUtcTicks &&
                    String.Equals(item.ProcessName, previous.ProcessName, StringComparison.OrdinalIgnoreCase))
                    selectedIndex = index;
            }
            if (selectedIndex >= 0) stage2ApplicationCombo.SelectedIndex = selectedIndex;
            else
            {
                stage2ApplicationCombo.SelectedIndex = -1;
                stage2ApplicationCombo.Text = keepPick ? NormalizeProcessName(previous.ProcessName) : text;
            }
        }
        finally
        {
            stage2ApplicationCombo.EndUpdate();
            stage2ApplicationNameEdited = edited;
        }
        UpdateComboDropDownWidth(stage2ApplicationCombo, 760);
    }

    /// <summary>
    /// Typing drops the pinned instance; the typed name is committed when the box loses focus.
    /// </summary>
    private void OnStage2ApplicationTextEdited(object sender, EventArgs e)
    {
        stage2ApplicationNameEdited = true;
        explicitlyChosenStage2Pid = 0;
        explicitlyChosenStage2StartUtcTicks = 0L;
    }

    /// <summary>
    /// A row picked from the list pins that exact instance and becomes the configured name and
    /// path.
    /// </summary>
    private void OnStage2ApplicationChoiceCommitted(object sender, EventArgs e)
    {
        ProcessItem item = stage2ApplicationCombo.SelectedItem as ProcessItem;
        if (item == null) return;
        stage2ApplicationNameEdited = false;
        stage2ConfiguredProcessName = NormalizeProcessName(item.ProcessName);
        stage2ConfiguredExecutablePath = ProgramIdentity.NormalizePath(item.ExecutablePath);
        explicitlyChosenStage2Pid = item.ProcessId;
        explicitlyChosenStage2StartUtcTicks = item.StartUtcTicks;
        EnsureStage2VisualTargetMatchesConfiguration();
        UpdateStage2Ui();
        AutoSaveCurrentProfile(sender, e);
    }

    /// <summary>
    /// Commits typed text once: the box then shows the bare process name, and the path resolved
    /// from the text (a typed full path, the configured path for the same name, or the single
    /// running instance) becomes the configured path.
    /// </summary>
    private void OnStage2ApplicationNameValidated(object sender, EventArgs e)
    {
        if (!stage2ApplicationNameEdited) return;
        string name = Stage2ApplicationProcessNameFromUi();
        string path = Stage2ApplicationExecutablePathFromUi();
        ProcessItem selected = stage2ApplicationCombo.SelectedItem as ProcessItem;
        stage2ApplicationNameEdited = false;
        stage2ConfiguredProcessName = name;
        stage2ConfiguredExecutablePath = path;
        if (selected == null || !String.Equals(stage2ApplicationCombo.Text, selected.ToString(), StringComparison.Ordinal))
        {
            stage2ApplicationCombo.SelectedIndex = -1;
            stage2ApplicationCombo.Text = name;
        }
        EnsureStage2VisualTargetMatchesConfiguration();
        UpdateStage2Ui();
        AutoSaveCurrentProfile(sender, e);
    }
}
