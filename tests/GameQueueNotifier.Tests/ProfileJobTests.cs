// Jobs 10-13: per-game profiles and presets through the real MainForm. Mono reports no main windows,
// so RefreshProcessList lists nothing here; each test puts a row for this test process (a real
// running process) into the application list as RefreshProcessList would, selects it, and drives
// the window's own controls. The 1.5 s refresh keeps that row because the process still runs.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ProfileJobTests
{
    /// <summary>
    /// The mute checkbox is found by its exact label text. Its Checked state is how these tests see
    /// which profile or preset the window has loaded.
    /// </summary>
    private const string MuteCheck = "Mute the selected application when monitoring starts";

    /// <summary>
    /// Runs the action answering Yes to the program's Yes/No questions (the harness otherwise answers
    /// OK, which they take as No) and OK to its messages.
    /// </summary>
    private static void AnsweringYes(MainFormHarness harness, Action action)
    {
        // A modal dialog opened inside the action runs its own message loop, where the harness
        // timer still ticks and answers it. The pump afterwards lets follow-up messages run while
        // Yes is still chosen. The finally block clears AnswerYes even when the action throws, so
        // later dialogs are answered OK again.
        harness.AnswerYes = true;
        try { action(); MainFormHarness.Pump(300); }
        finally { harness.AnswerYes = false; }
    }

    private static ProcessItem RunningGame()
    {
        // The test process itself serves as the running game, so its row stays through the
        // window's refreshes. The Process object is disposed after GameItem has read its id, name,
        // start time and executable path.
        using (Process self = Process.GetCurrentProcess()) return MainFormHarness.GameItem(self);
    }

    private static string FileText(MainFormHarness harness, string name)
    {
        return File.ReadAllText(Path.Combine(harness.AppDirectory, name));
    }

    private static AppProfile Saved(MainFormHarness harness, ProcessItem game)
    {
        // Reads profiles.json afresh from disk, by process name and executable path, so an
        // assertion sees what the window actually saved rather than what its controls show.
        return new ProfileStore(Path.Combine(harness.AppDirectory, "profiles.json")).Load(game.ProcessName, game.ExecutablePath);
    }

    private static AppearanceSettings Settings(MainFormHarness harness)
    {
        return new AppearanceStore(Path.Combine(harness.AppDirectory, "settings.json")).Load();
    }

    [Fact]
    public void SelectingARunningGameLoadsItsSavedProfileAndKeepsItThroughRefreshes()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            ProcessItem game = RunningGame();
            // The profile is written before Open, so selecting the row must load it from disk.
            // 12.5 and 700 are values that can be picked out among the window's numeric controls.
            new ProfileStore(Path.Combine(harness.AppDirectory, "profiles.json")).Save(new AppProfile {
                ProcessName = game.ProcessName, ExecutablePath = game.ExecutablePath, MuteOnStart = true,
                DetectionMode = "Window Region Change (Background)", ScreenThreshold = 12.5m, ScreenIntervalMs = 700 });
            harness.Open();
            ComboBox list = harness.Select(game);

            Assert.True(harness.Find<CheckBox>(MuteCheck).Checked);
            // A ComboBox whose text is the saved detection mode shows that the mode was applied to
            // the list.
            Assert.NotNull(harness.Find<ComboBox>("Window Region Change (Background)"));
            Assert.Contains(MainFormHarness.All<NumericUpDown>(harness.Form), delegate(NumericUpDown n) { return n.Value == 12.5m; });
            Assert.Equal(game.ExecutablePath, Settings(harness).LastSelectedExecutablePath);

            // Changing the filter and pumping 2000 ms covers at least one 1.5 s refresh.
            // Assert.Same checks that the very same row object is still selected, not an equal
            // copy, and that the filter choice went to settings.json.
            harness.Find<CheckBox>("Filter unlikely applications (experimental)").Checked = true;
            MainFormHarness.Pump(2000);
            Assert.Same(game, list.SelectedItem);
            Assert.True(Settings(harness).ExperimentalApplicationFilter);
            Assert.Empty(harness.DialogTexts);
        }
    }

    [Fact]
    public void AChangeIsSavedAtOnceAndRestoreDefaultsPutsTheProfileBack()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            ProcessItem game = RunningGame();
            harness.Open();
            harness.Select(game);
            harness.Find<Button>("Settings").PerformClick();
            Button restore = harness.Find<Button>("Restore defaults");
            // With nothing changed from the defaults, Restore defaults starts disabled. After the
            // mute box is checked, only a 200 ms pump passes before the profile is read back, so
            // the change must be saved at once, and the button becomes enabled.
            Assert.False(restore.Enabled);

            harness.Find<CheckBox>(MuteCheck).Checked = true;
            MainFormHarness.Pump(200);
            Assert.True(Saved(harness, game).MuteOnStart);
            Assert.True(restore.Enabled);

            // Restore asks a Yes/No question. Answered Yes, it resets the stored profile, the
            // checkbox and the button, then shows a message whose text the harness records.
            AnsweringYes(harness, restore.PerformClick);
            Assert.False(Saved(harness, game).MuteOnStart);
            Assert.False(harness.Find<CheckBox>(MuteCheck).Checked);
            Assert.False(restore.Enabled);
            Assert.Contains(harness.DialogTexts, delegate(string t) { return t.Contains("now using the default settings"); });
        }
    }

    [Fact]
    public void NamedPresetsSaveLoadDeleteAndTheRememberedOneReturnsOnReselection()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            ProcessItem game = RunningGame();
            // The remembered preset name is stored in ActiveManualPresets under this key, which is
            // built from both the process name and the executable path.
            string key = ProgramIdentity.SettingsKey(game.ProcessName, game.ExecutablePath);
            harness.Open();
            // With automatic saving off, saving the Ranked preset writes only to the preset store,
            // so profiles.json holds no profile for the game and Saved returns null.
            harness.Find<CheckBox>("Automatically save settings for each application").Checked = false;
            ComboBox list = harness.Select(game);
            harness.Find<Button>("Settings").PerformClick();
            Button save = harness.Find<Button>("Save preset");
            // The preset name box is the only ComboBox beside the Save preset button. Single
            // throws if that row ever holds another one, and the delegate below finds a button of
            // the row by its exact text.
            ComboBox preset = MainFormHarness.All<ComboBox>(save.Parent).Single();
            Func<string, Button> button = delegate(string text) { return MainFormHarness.All<Button>(save.Parent).Single(delegate(Button b) { return b.Text == text; }); };
            CheckBox mute = harness.Find<CheckBox>(MuteCheck);
            Assert.True(save.Enabled);

            mute.Checked = true;
            preset.Text = "Ranked";
            save.PerformClick();
            Assert.Equal("Ranked", Settings(harness).ActiveManualPresets[key]);
            Assert.Null(Saved(harness, game));

            mute.Checked = false;
            // Any manual change after a save makes the settings differ from the preset, so the
            // remembered name for this key is dropped.
            Assert.False(Settings(harness).ActiveManualPresets.ContainsKey(key));
            preset.Text = "Ranked";
            button("Load").PerformClick();
            Assert.True(mute.Checked);
            Assert.Equal("Ranked", Settings(harness).ActiveManualPresets[key]);

            // Index 0 is the placeholder prompt row. Leaving the game and then selecting it again
            // must bring back the remembered Ranked preset: both its mute value and its name in
            // the box.
            list.SelectedIndex = 0;
            Assert.False(mute.Checked);
            list.SelectedItem = game;
            Assert.True(mute.Checked);
            Assert.Equal("Ranked", preset.Text);

            // Delete clears the name box and its list and forgets the remembered name. No step of
            // this test may raise a dialog.
            button("Delete").PerformClick();
            Assert.Equal("", preset.Text);
            Assert.Empty(preset.Items);
            Assert.False(Settings(harness).ActiveManualPresets.ContainsKey(key));
            Assert.Empty(harness.DialogTexts);
        }
    }

    /// <summary>
    /// Writes settings keyed by process name only: a profile with MuteOnStart, an "Old" preset, and
    /// a remembered preset name, all without an executable path. QuickStartSeen is set so that the
    /// quick start does not show.
    /// </summary>
    private static ProcessItem WriteLegacySettings(MainFormHarness harness)
    {
        ProcessItem game = RunningGame();
        new ProfileStore(Path.Combine(harness.AppDirectory, "profiles.json")).Save(new AppProfile { ProcessName = game.ProcessName, MuteOnStart = true });
        new ManualPresetStore(Path.Combine(harness.AppDirectory, "manual-presets.json")).Save(game.ProcessName, "Old", new AppProfile { ProcessName = game.ProcessName });
        AppearanceSettings settings = new AppearanceSettings { QuickStartSeen = true };
        settings.ActiveManualPresets[game.ProcessName] = "Old";
        new AppearanceStore(Path.Combine(harness.AppDirectory, "settings.json")).Save(settings);
        return game;
    }

    [Fact]
    public void AcceptedMigrationMovesNameOnlySettingsToTheExecutable()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            ProcessItem game = WriteLegacySettings(harness);
            harness.Open();
            // Selecting the game raises the migration question, answered Yes here. Afterwards the
            // profile and the preset are found by executable path, while the name-keyed entries
            // stay. LegacyApplicationPaths records which path took over the name.
            AnsweringYes(harness, delegate { harness.Select(game); });

            Assert.True(Saved(harness, game).MuteOnStart);
            Assert.True(harness.Find<CheckBox>(MuteCheck).Checked);
            AppearanceSettings settings = Settings(harness);
            Assert.Equal(game.ExecutablePath, settings.LegacyApplicationPaths[game.ProcessName]);
            Assert.Equal("Old", settings.ActiveManualPresets[ProgramIdentity.SettingsKey(game.ProcessName, game.ExecutablePath)]);
            Assert.Equal("Old", settings.ActiveManualPresets[game.ProcessName]);
            Assert.Equal(new[] { "Old" }, new ManualPresetStore(Path.Combine(harness.AppDirectory, "manual-presets.json")).GetNames(game.ProcessName, game.ExecutablePath).ToArray());
        }
    }

    [Fact]
    public void DeclinedMigrationCopiesNothingAndIsNotAskedAgainThisSession()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            ProcessItem game = WriteLegacySettings(harness);
            harness.Open();
            // Without AnswerYes the harness answers OK, which counts as No. Selecting the
            // placeholder and then the game again must not ask a second time, so exactly one
            // dialog text is recorded.
            ComboBox list = harness.Select(game);
            list.SelectedIndex = 0;
            list.SelectedItem = game;
            MainFormHarness.Pump(300);

            Assert.Single(harness.DialogTexts);
            // The profile found by path must not have taken the legacy MuteOnStart value, and no
            // path has claimed the name.
            Assert.False(Saved(harness, game).MuteOnStart);
            Assert.False(harness.Find<CheckBox>(MuteCheck).Checked);
            Assert.Empty(Settings(harness).LegacyApplicationPaths);
        }
    }

    [Fact]
    public void MigrationThatCannotSaveItsClaimRollsEveryFileBack()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            ProcessItem game = WriteLegacySettings(harness);
            harness.Open();
            // Both files are read before the migration, so that the rollback can be checked text
            // for text.
            string profiles = FileText(harness, "profiles.json");
            string presets = FileText(harness, "manual-presets.json");
            // Settings still load (no file yet) but can no longer be written.
            string settingsPath = Path.Combine(harness.AppDirectory, "settings.json");
            File.Delete(settingsPath);
            // The .bak copy is removed as well, and a directory is put at the file's path so that
            // every write to it fails.
            File.Delete(settingsPath + ".bak");
            Directory.CreateDirectory(settingsPath);
            AnsweringYes(harness, delegate { harness.Select(game); });

            Assert.Equal(profiles, FileText(harness, "profiles.json"));
            Assert.Equal(presets, FileText(harness, "manual-presets.json"));
            Assert.Null(Saved(harness, game));
            Assert.False(harness.Find<CheckBox>(MuteCheck).Checked);
            // The migration question is the second recorded dialog, and the configuration error is
            // the last one.
            Assert.Contains("Use the older saved settings", harness.DialogTexts[1]);
            Assert.Contains("cannot safely read or save configuration data", harness.DialogTexts.Last());
        }
    }
}
