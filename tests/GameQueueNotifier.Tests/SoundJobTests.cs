// Jobs 23-25 through the real window: the stage sounds (built-in, imported, reset, preview), the
// audio output and alert volume, and the test buttons. The winmm stand-in writes what each output
// last played to $GQN_WINMM_OUT/outputN.wav (output 0 is also the default output).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class SoundJobTests : IDisposable
{
    /// <summary>
    /// Each test gets its own output folder. The constructor puts it in GQN_WINMM_OUT, and Dispose
    /// clears the variable and deletes the folder.
    /// </summary>
    private readonly string outputs = Path.Combine(Path.GetTempPath(), "gqn-sound-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A 60 s sleep process is the game. Its name, sleep, appears in the imported file name and in
    /// the Stage 2 balloon. Dispose kills it if it still runs.
    /// </summary>
    private readonly Process game = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
    private readonly MainFormHarness harness = new MainFormHarness();

    public SoundJobTests()
    {
        Directory.CreateDirectory(outputs);
        Environment.SetEnvironmentVariable("GQN_WINMM_OUT", outputs);
    }

    public void Dispose()
    {
        // The harness goes first, so the window is closed before the variable is cleared and the
        // output folder is removed.
        harness.Dispose();
        try { game.Kill(); } catch { }
        game.Dispose();
        Environment.SetEnvironmentVariable("GQN_WINMM_OUT", null);
        Directory.Delete(outputs, true);
    }

    /// <summary>Asserts that the output holds the sound's samples scaled to the volume.</summary>
    private void AssertPlayed(int output, string sound, int volume)
    {
        short[] source = AudioTests.Samples(sound);
        short[] played = AudioTests.Samples(Path.Combine(outputs, "output" + output + ".wav"));
        Assert.Equal(source.Length, played.Length);
        // The expected sample is scaled with integer arithmetic. For example, 1000 at volume 40
        // gives 1000*40/100 = 400, and the played sample may differ from it by 1. A short times
        // 100 fits easily in an int.
        for (int i = 0; i < source.Length; i++) Assert.True(Math.Abs(source[i] * volume / 100 - played[i]) <= 1, "sample " + i);
    }

    private void Show(string tab)
    {
        harness.Find<Button>(tab).PerformClick();
        MainFormHarness.Pump(150);
    }

    /// <summary>A stage's sound combo, found by the entry it shows, and the buttons of its row.</summary>
    private ComboBox SoundCombo(string shown)
    {
        // Sound combos are told apart from the other combos by their SoundChoice items, and from
        // each other by the entry they show now, so callers pass the current text.
        foreach (ComboBox combo in MainFormHarness.All<ComboBox>(harness.Form)) if (combo.Items.Count > 0 && combo.Items[0] is SoundChoice && combo.Text == shown) return combo;
        throw new InvalidOperationException("No sound list showing " + shown);
    }

    private static void Click(ComboBox soundCombo, string button)
    {
        // Every button of the combo's row with that text is clicked. The pump lets the log and the
        // files catch up.
        foreach (Button candidate in MainFormHarness.All<Button>(soundCombo.Parent)) if (candidate.Text == button) candidate.PerformClick();
        MainFormHarness.Pump(150);
    }

    private string SavedProfiles()
    {
        return File.ReadAllText(Path.Combine(harness.AppDirectory, "profiles.json"));
    }

    private ComboBox OutputCombo()
    {
        // The output list is the only kind of combo whose first item is an AudioOutputDevice.
        foreach (ComboBox combo in MainFormHarness.All<ComboBox>(harness.Form)) if (combo.Items.Count > 0 && combo.Items[0] is AudioOutputDevice) return combo;
        throw new InvalidOperationException("No audio output list.");
    }

    /// <summary>
    /// Answers the Import dialog as a user does: types the file's folder, then its name, pressing
    /// Open each time. The harness's own dialog answerer would close it first, so it waits meanwhile.
    /// </summary>
    private void Import(ComboBox soundCombo, string file)
    {
        // HoldDialogs stops the harness timer from closing the file dialog with OK before the
        // typist has filled it in.
        harness.HoldDialogs = true;
        Timer typist = new Timer { Interval = 50 };
        bool typed = false;
        typist.Tick += delegate
        {
            List<Form> modal = new List<Form>();
            foreach (Form open in Application.OpenForms) if (open.Modal) modal.Add(open);
            foreach (Form open in modal)
            {
                // The first pass answers any other modal form, one per tick, and returns. Only
                // when none is left does the second pass reach the import dialog.
                if (open.Text == "Import custom notification sound") continue;
                // A message the file dialog brings up is answered, so the test cannot hang on it.
                open.DialogResult = DialogResult.OK;
                return;
            }
            foreach (Form open in modal)
            {
                // The file's folder first: the folder the dialog remembers from an earlier run may be gone.
                string text = typed ? file : Path.GetDirectoryName(file);
                // After the first tick that reaches the dialog, typed stays true. So the first
                // Open moves to the folder, and every later one sends the full file path.
                typed = true;
                // The exact type check skips derived combo types; the plain ComboBox with an
                // editable DropDown style is taken as the file name box.
                foreach (ComboBox name in MainFormHarness.All<ComboBox>(open)) if (name.GetType() == typeof(ComboBox) && name.DropDownStyle == ComboBoxStyle.DropDown) name.Text = text;
                // Pressed after this tick, so that a message the press brings up is answered too.
                foreach (Button button in MainFormHarness.All<Button>(open)) if (button.Text == "Open") open.BeginInvoke(new MethodInvoker(button.PerformClick));
            }
        };
        typist.Start();
        // PerformClick blocks in the dialog's modal loop, where the typist's ticks keep running,
        // until Open completes the dialog. Only then is the typist disposed and the harness
        // allowed to answer dialogs again.
        Click(soundCombo, "Import...");
        typist.Dispose();
        harness.HoldDialogs = false;
    }

    [Fact]
    public void AnImportedSoundIsSelectedPreviewedAndResetToTheDefault()
    {
        harness.Open();
        harness.SelectGame(game);
        Show("Stage 1");
        ComboBox stage1 = SoundCombo("Default - Gentle Chime");
        ComboBox stage2 = SoundCombo("Default - Bright Chime");
        string ding = Path.Combine(outputs, "ding.wav");
        // The file is named ding.wav, so the stored name, built from the process name sleep and
        // the stage, is expected as sleep_stage1_ding.wav.
        File.Copy(AudioTests.Sound("double_ping.wav"), ding);

        Import(stage1, ding);
        string custom = Path.Combine(harness.AppDirectory, "assets", "sounds", "custom");
        Assert.True(File.Exists(Path.Combine(custom, "sleep_stage1_ding.wav")));
        Assert.Equal("sleep_stage1_ding.wav", stage1.Text);
        Assert.Equal("Default - Bright Chime", stage2.Text);
        // The imported sound also becomes a choice in the Stage 2 list, at item 5, without
        // changing that list's selection.
        Assert.Contains("sleep_stage1_ding.wav", stage2.Items[5].ToString());
        string stored = Path.Combine("assets", "sounds", "custom", "sleep_stage1_ding.wav");
        harness.WaitForLog("Imported custom notification sound: " + stored + ".");
        Assert.Contains("\"Stage1Sound\":\"" + stored + "\"", SavedProfiles());

        Click(stage1, "Preview");
        harness.WaitForLog("Sound played: sleep_stage1_ding.wav at 100%.");
        AssertPlayed(0, ding, 100);

        // A second file of the same name never replaces the first.
        Import(stage1, ding);
        // Importing the same name again adds the suffix _2, and the custom folder then holds two
        // files.
        Assert.Equal("sleep_stage1_ding_2.wav", stage1.Text);
        Assert.Equal(2, Directory.GetFiles(custom).Length);

        Click(stage1, "Default");
        Assert.Equal("Default - Gentle Chime", stage1.Text);
        harness.WaitForLog("Stage 1 notification sound restored to default.");
        // Default puts the built-in file's relative path back into the saved profile.
        Assert.Contains("\"Stage1Sound\":\"" + Path.Combine("assets", "sounds", "gentle_chime.wav") + "\"", SavedProfiles());
        Assert.Empty(harness.DialogTexts);
    }

    [Fact]
    public void TheChosenOutputAndVolumeAreSavedKeptOnRefreshAndPlayedOn()
    {
        harness.Open();
        Show("Settings");
        ComboBox output = OutputCombo();
        Assert.Equal("Default Windows output|Stand-in Speakers|Stand-in Headphones", string.Join("|", new[] { output.Items[0], output.Items[1], output.Items[2] }));
        Assert.Equal(0, output.SelectedIndex);
        AudioOutputDevice headphones = (AudioOutputDevice)output.Items[2];
        output.SelectedIndex = 2;
        // Entry 0, the default output, starts selected. Entry 2 is picked, and every NumericUpDown
        // beside the list is set to 40.
        foreach (NumericUpDown volume in MainFormHarness.All<NumericUpDown>(output.Parent)) volume.Value = 40;

        // After Refresh audio the selection must still show the headphones, and settings.json must
        // hold their endpoint id and volume 40.
        harness.Find<Button>("Refresh audio").PerformClick();
        Assert.Equal("Stand-in Headphones", output.Text);
        string settings = File.ReadAllText(Path.Combine(harness.AppDirectory, "settings.json"));
        Assert.Contains("\"AudioEndpointId\":\"" + headphones.EndpointId + "\"", settings);
        Assert.Contains("\"AlertVolume\":40", settings);

        Show("Stage 2 (Off)");
        Click(SoundCombo("Default - Bright Chime"), "Preview");
        harness.WaitForLog("Sound played: bright_chime.wav at 40%.");
        // Entry 2 of the list is checked against output1.wav. No output0.wav shows that nothing
        // played on the default output.
        AssertPlayed(1, AudioTests.Sound("bright_chime.wav"), 40);
        Assert.False(File.Exists(Path.Combine(outputs, "output0.wav")));
    }

    [Fact]
    public void ASavedOutputThatIsGoneStaysShownAndNothingPlaysElsewhere()
    {
        // settings.json is written before Open with an endpoint id that no listed device has. The
        // list then shows the saved device name as unavailable rather than another output.
        File.WriteAllText(Path.Combine(harness.AppDirectory, "settings.json"), "{\"Language\":\"en\",\"QuickStartSeen\":true,\"AlertVolume\":100,\"AudioEndpointId\":\"{gone}\",\"AudioDeviceName\":\"USB Headset\"}");
        harness.Open();
        Assert.Equal("Unavailable: USB Headset", OutputCombo().Text);
        Show("Stage 1");
        Click(SoundCombo("Default - Gentle Chime"), "Preview");
        harness.WaitForLog("Sound playback failed: gentle_chime.wav: the selected audio output is not available.");
        // Playback fails with only a log entry, and no output file at all is written.
        Assert.Empty(Directory.GetFiles(outputs));
    }

    private static bool BalloonShows(string text)
    {
        // Balloons are matched by their type name among the open forms, and must be visible with
        // exactly this text.
        foreach (Form open in Application.OpenForms) if (open.GetType().Name == "BalloonWindow" && open.Visible && open.Text == text) return true;
        return false;
    }

    [Fact]
    public void TestButtonsPlayTheConfiguredStageSoundAndNotify()
    {
        harness.Open();
        Button testStage1 = harness.Find<Button>("Test Stage 1");
        Button testStage2 = harness.Find<Button>("Test Stage 2");
        // With no game selected, both stage test buttons start disabled. Test alert still works:
        // it plays the Stage 1 sound on the default output and shows a balloon for a generic game
        // or application.
        Assert.False(testStage1.Enabled || testStage2.Enabled);
        Show("Settings");
        harness.Find<CheckBox>("Show a Windows notification when a stage is detected").Checked = true;
        harness.Find<Button>("Test alert").PerformClick();
        harness.WaitForLog("Test alert started with the configured audio settings.");
        harness.WaitForLog("Sound played: gentle_chime.wav at 100%.");
        AssertPlayed(0, AudioTests.Sound("gentle_chime.wav"), 100);
        Assert.True(BalloonShows("Game or application: Stage 1."));

        harness.SelectGame(game);
        // Selecting the game enables only Test Stage 1. Turning on the second stage enables Test
        // Stage 2 as well.
        Assert.True(testStage1.Enabled && !testStage2.Enabled);
        harness.Find<CheckBox>("Use a second detection stage").Checked = true;
        Assert.True(testStage1.Enabled && testStage2.Enabled);
        OutputCombo().SelectedIndex = 2;

        // With only the final stage notified, the test alert is the Stage 2 alert.
        harness.Find<Button>("Test alert").PerformClick();
        harness.WaitForLog("Sound played: bright_chime.wav at 100%.");
        AssertPlayed(1, AudioTests.Sound("bright_chime.wav"), 100);
        // The balloon now names the selected process, sleep, and this time the sound plays on the
        // headphones output.
        Assert.True(BalloonShows("sleep: Stage 2."));

        // The volume is set to 55 after the output change, so Test Stage 2 must play bright_chime
        // on output 1, scaled to 55%.
        foreach (NumericUpDown volume in MainFormHarness.All<NumericUpDown>(OutputCombo().Parent)) volume.Value = 55;
        testStage2.PerformClick();
        harness.WaitForLog("TEST Stage 2 triggered.");
        harness.WaitForLog("Sound played: bright_chime.wav at 55%.");
        AssertPlayed(1, AudioTests.Sound("bright_chime.wav"), 55);
    }
}
