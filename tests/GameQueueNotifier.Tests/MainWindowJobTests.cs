// Job 1: the main window as Main opens it.
using System.Windows.Forms;
using Xunit;

public class MainWindowJobTests
{
    [Fact]
    public void StartOpensTheWindowWithItsTabsAndTheQuickStartOnFirstRun()
    {
        // The harness copies the built assets into a fresh temporary folder with no settings.json,
        // so the window opens as on a first run and shows the quick start with its "Got it"
        // button.
        using (MainFormHarness harness = new MainFormHarness())
        {
            harness.Open();
            string[] tabs = { "Detection", "Stage 1", "Stage 2 (Off)", "Settings", "Activity Log", "Info" };
            foreach (string tab in tabs) Assert.NotNull(harness.Find<Button>(tab));
            Assert.NotNull(harness.Find<Button>("START MONITORING"));
            Assert.NotNull(harness.Find<Button>("Got it"));
            // Dismissing the quick start must raise no dialog, and it must be written to
            // settings.json at once as QuickStartSeen true.
            harness.Find<Button>("Got it").PerformClick();
            MainFormHarness.Pump(300);
            Assert.Empty(harness.DialogTexts);
            Assert.Contains("QuickStartSeen\":true", System.IO.File.ReadAllText(System.IO.Path.Combine(harness.AppDirectory, "settings.json")));
        }
    }
}
