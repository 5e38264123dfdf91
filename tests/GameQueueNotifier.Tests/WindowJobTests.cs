// Jobs 5-8 (language, appearance, activity log, Info tab) driven through the real MainForm, then
// the rules they rest on: a missing language file and the path masking of diagnostics.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Drives the real MainForm through MainFormHarness in its own program folder. The tests check that
/// language, theme, accent and log-translation choices land in settings.json and survive a reopen,
/// and they exercise the Info tab and path masking.
/// </summary>
public class WindowJobTests
{
    /// <summary>Picks the item with the given value in a choice combo as a user commit does.</summary>
    private static void Commit(MainFormHarness harness, string value)
    {
        // Searches every combo in the window and takes the first item whose UiChoice value
        // matches, so a value shared by two combos picks the first one found. Items that are not
        // UiChoice are skipped.
        foreach (ComboBox combo in MainFormHarness.All<ComboBox>(harness.Form))
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                UiChoice choice = combo.Items[i] as UiChoice;
                if (choice == null || choice.Value != value) continue;
                combo.SelectedIndex = i;
                // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the
                // protected raiser is invoked by reflection to act like a user pick.
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(combo, new object[] { EventArgs.Empty });
                MainFormHarness.Pump(300);
                return;
            }
        }
        // If no combo offers the value, the test fails instead of passing silently.
        throw new InvalidOperationException("No choice " + value);
    }

    private static MainFormHarness OpenPastQuickStart()
    {
        MainFormHarness harness = new MainFormHarness();
        harness.Open();
        // A fresh folder opens with the quick start guide, and "Got it" dismisses it before the
        // test uses the window.
        harness.Find<Button>("Got it").PerformClick();
        MainFormHarness.Pump(200);
        return harness;
    }

    private static void Reopen(MainFormHarness harness)
    {
        // Closing and disposing the form, then opening again in the same folder, makes the new
        // form read back what the old one saved.
        harness.Form.Close();
        MainFormHarness.Pump(200);
        harness.Form.Dispose();
        harness.Open();
    }

    private static Dictionary<string, string> Language(MainFormHarness harness, string code)
    {
        // Reads the language file from the harness's program folder, the same copy the form loads.
        return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(harness.AppDirectory, "assets", "languages", code + ".json")));
    }

    private static string Settings(MainFormHarness harness)
    {
        return File.ReadAllText(Path.Combine(harness.AppDirectory, "settings.json"));
    }

    [Fact]
    public void ChosenLanguageRetranslatesEveryTextAndIsKeptOnRestart()
    {
        using (MainFormHarness harness = OpenPastQuickStart())
        {
            Dictionary<string, string> german = Language(harness, "de");
            Commit(harness, "de");
            Assert.Contains("\"Language\":\"de\"", Settings(harness));
            // No text or description shown by a control is still an English key that German translates.
            foreach (Control control in MainFormHarness.All<Control>(harness.Form))
            {
                // Panels and text boxes are skipped; only the texts and descriptions of the other
                // controls are checked.
                if (control is Panel || control is TextBoxBase) continue;
                foreach (string text in new string[] { control.Text, control.AccessibleDescription })
                {
                    string translated;
                    // A text fails the check when German has it as a key with a different
                    // translation, meaning it was left in English. Texts that German keeps the
                    // same, or lacks, pass.
                    Assert.False(text != null && german.TryGetValue(text, out translated) && translated != text, control.GetType().Name + ": " + text);
                }
            }
            Reopen(harness);
            // After the reopen the buttons carry German labels, which shows the choice was loaded
            // from settings.json.
            Assert.NotNull(harness.Find<Button>(german["START MONITORING"]));
            Assert.NotNull(harness.Find<Button>(german["Detection"]));
        }
    }

    [Fact]
    public void ChosenThemeAndAccentRecolourTheWindowAndAreKeptOnRestart()
    {
        using (MainFormHarness harness = OpenPastQuickStart())
        {
            // The default look is dark, and this back colour is kept to prove that the Light theme
            // changes it.
            Color darkBack = harness.Form.BackColor;
            Commit(harness, "Light");
            Commit(harness, "Orange");
            Assert.NotEqual(darkBack, harness.Form.BackColor);
            // The orange accent colours the primary button with 239, 145, 64.
            Assert.Equal(Color.FromArgb(239, 145, 64), harness.Find<Button>("START MONITORING").BackColor);
            // Both choices are written, with Theme before Accent in the file.
            Assert.Contains("\"Theme\":\"Light\",\"Accent\":\"Orange\"", Settings(harness));
            Reopen(harness);
            Assert.NotEqual(darkBack, harness.Form.BackColor);
            Assert.Equal(Color.FromArgb(239, 145, 64), harness.Find<Button>("START MONITORING").BackColor);
        }
    }

    [Fact]
    public void ActivityLogTranslatesEntriesOnRequestAndCopiesEnglishDiagnostics()
    {
        using (MainFormHarness harness = OpenPastQuickStart())
        {
            Dictionary<string, string> german = Language(harness, "de");
            // Before any change, the log shows English entries.
            Assert.Contains("Application list refreshed (visible windows: 0).", harness.LogText());
            Commit(harness, "de");
            harness.Find<CheckBox>(german["Translate log entries"]).Checked = true;
            // Turning translation on also translates entries written earlier, such as the refresh
            // line, whose count 0 is formatted into the German pattern.
            Assert.Contains(string.Format(german["Application list refreshed (visible windows: {0})."], 0), harness.LogText());
            Assert.Contains(german["Ready. Running applications are refreshed automatically."], harness.LogText());
            Assert.Contains("\"TranslateActivityLog\":true", Settings(harness));

            // A Test alert's entries, the sound's outcome too, show translated.
            harness.Find<Button>(german["Settings"]).PerformClick();
            harness.Find<Button>(german["Test alert"]).PerformClick();
            // Each expected entry of the test alert is awaited rather than read at once.
            harness.WaitForLog(german["Test alert started with the configured audio settings."]);
            harness.WaitForLog(string.Format(german["Sound played: {0} at {1}%."], "gentle_chime.wav", 100));

            harness.Find<Button>(german["Activity Log"]).PerformClick();
            harness.Find<Button>(german["Copy diagnostics"]).PerformClick();
            MainFormHarness.Pump(300);
            // The clipboard gets the diagnostics in English whatever the log shows, with the
            // entry's English text following a closing bracket.
            string copied = Clipboard.GetText();
            Assert.StartsWith("Game Queue Notifier diagnostics", copied);
            Assert.Contains("] Ready. Running applications are refreshed automatically.", copied);
            // The confirmation dialog itself is in German.
            Assert.Contains(german["Diagnostics copied"], harness.DialogTexts[0]);
        }
    }

    [Fact]
    public void InfoTabShowsTheGuideOffersTheSupportAddressAndReopensTheQuickStart()
    {
        using (MainFormHarness harness = OpenPastQuickStart())
        {
            harness.Find<Button>("Info").PerformClick();
            MainFormHarness.Pump(300);
            // Every rich text box in the window is expected to start with the guide's heading.
            foreach (RichTextBox guide in MainFormHarness.All<RichTextBox>(harness.Form)) Assert.StartsWith("GETTING STARTED", guide.Text);
            Button support = harness.Find<Button>("Buy me a coffee");
            Button showGuide = harness.Find<Button>("Show guide");
            // Both buttons must lie fully inside their parents' client areas, not clipped.
            Assert.True(support.Parent.ClientRectangle.Contains(support.Bounds));
            Assert.True(showGuide.Parent.ClientRectangle.Contains(showGuide.Bounds));

            // No browser opens here, so the dialog gives the address.
            support.PerformClick();
            MainFormHarness.Pump(300);
            Assert.Contains("https://buymeacoffee.com/dorvario", harness.DialogTexts[0]);

            showGuide.PerformClick();
            MainFormHarness.Pump(200);
            // Reopened this way, the guide shows its opt-out box already ticked.
            Assert.True(harness.Find<CheckBox>("Don't show this automatically again").Checked);
            harness.Find<Button>("Got it").PerformClick();
            MainFormHarness.Pump(200);
            // Once dismissed, the guide is gone, and Find throws when no button matches.
            Assert.Throws<InvalidOperationException>(delegate { harness.Find<Button>("Got it"); });
        }
    }

    [Fact]
    public void MissingLanguageFileShowsEnglishWarnsAndKeepsTheChoiceForTheNextStart()
    {
        using (MainFormHarness harness = OpenPastQuickStart())
        {
            // Deleting de.json from the program folder makes the German choice fail to load.
            File.Delete(Path.Combine(harness.AppDirectory, "assets", "languages", "de.json"));
            Commit(harness, "de");
            // The window keeps its English labels.
            Assert.NotNull(harness.Find<Button>("START MONITORING"));
            Assert.Single(harness.DialogTexts);
            Assert.Contains("Could not load de.json.", harness.DialogTexts[0]);
            // The choice is still saved, so the next start tries German again.
            Assert.Contains("\"Language\":\"de\"", Settings(harness));
            Reopen(harness);
            // The harness keeps its dialog list across the reopen, so a second entry means the
            // warning was shown again at start.
            Assert.Equal(2, harness.DialogTexts.Count);
        }
    }

    [Fact]
    public void DiagnosticsMaskPrivateFoldersOnlyAsWholePaths()
    {
        // MaskPrivatePath is private and static. It takes the text, the folder to hide and its
        // replacement.
        MethodInfo mask = typeof(MainForm).GetMethod("MaskPrivatePath", BindingFlags.Static | BindingFlags.NonPublic);
        Func<string, string> masked = delegate(string text) { return (string)mask.Invoke(null, new object[] { text, @"C:\Games\GQN\", "<app-folder>" }); };
        // Matching ignores case, slash direction and the folder's trailing separator, and a bare
        // folder at the end of the text is masked too.
        Assert.Equal(@"saved <app-folder>\a.png and <app-folder>", masked(@"saved c:/games/gqn\a.png and C:\Games\GQN"));
        // A longer name that merely starts with the folder, GQNx, is not a whole path and stays as
        // written.
        Assert.Equal(@"C:\Games\GQNx\a.png", masked(@"C:\Games\GQNx\a.png"));
    }
}
