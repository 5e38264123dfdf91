// Jobs 2, 3, 4 and 9: an invalid command line, a second copy forwarding its game to the running
// one, the sign-in entry, and the storage warnings at start. The copies are the built
// GameQueueNotifier.exe started as real processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each test drives one startup job end to end: the command-line parser and its localized refusal
/// text, a second real process forwarding its game to a MainForm in this process, the sign-in entry
/// run as its own process, and the dialogs shown at start when stored configuration is damaged.
/// </summary>
public class StartupJobTests
{
    /// <summary>A copy that waits on a dialog or runs a window never ends by itself.</summary>
    private static void AssertEndsAtOnce(Process copy)
    {
        // Twenty seconds is the grace period for a copy that should exit on its own. A copy stuck
        // on a dialog or a window is killed so it does not outlive the test, and an exit code
        // other than 0 also fails the test.
        bool ended = copy.WaitForExit(20000);
        if (!ended) copy.Kill();
        Assert.True(ended, "the copy did not end by itself");
        Assert.Equal(0, copy.ExitCode);
    }

    private static string WindowText(MainForm form)
    {
        List<string> texts = new List<string>();
        // The texts of all controls are joined one per line, so an assertion can find a message
        // anywhere in the window, such as the status lines checked in the forwarding test.
        foreach (Control control in MainFormHarness.All<Control>(form)) texts.Add(control.Text);
        return string.Join("\n", texts.ToArray());
    }

    [Fact]
    public void InvalidCommandLineIsRefusedWithItsWarningInTheSavedLanguage()
    {
        GameLaunchCommand command;
        bool watcher;
        // An unknown option such as --bogus makes the whole command line invalid, even when it
        // follows a valid --auto-game pair.
        Assert.False(StartupCommandLine.TryParse(new[] { "--auto-game", "Game", "--bogus" }, out command, out watcher));

        string dir = Path.Combine(Path.GetTempPath(), "gqn-startup-" + Guid.NewGuid().ToString("N"));
        string languages = Path.Combine(dir, Path.Combine("assets", "languages"));
        Directory.CreateDirectory(languages);
        // Only the German file is copied into the temporary program folder, so a German answer can
        // only come from de.json and any other language falls back to English.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("assets", Path.Combine("languages", "de.json"))), Path.Combine(languages, "de.json"));
        // StartupText is private and static, so it is reached by reflection. It takes the program
        // folder and an English message and returns that message in the language saved in the
        // folder.
        MethodInfo startupText = typeof(GameQueueNotifier).GetMethod("StartupText", BindingFlags.NonPublic | BindingFlags.Static);
        const string english = "The startup command is invalid. Open GQN normally and try again.";
        // The German expectation is read from de.json, keyed by the English sentence, so the test
        // holds whatever the translation says.
        string german = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(languages, "de.json")))[english];
        try
        {
            // A damaged settings.json leaves the language to its .bak copy; with neither readable it is English.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{broken");
            File.WriteAllText(Path.Combine(dir, "settings.json.bak"), "{\"Language\":\"de\"}");
            Assert.Equal(german, startupText.Invoke(null, new object[] { dir, english }));
            File.WriteAllText(Path.Combine(dir, "settings.json.bak"), "[1,");
            // Once settings.json.bak is damaged too, no language can be read and the English text
            // comes back unchanged.
            Assert.Equal(english, startupText.Invoke(null, new object[] { dir, english }));
        }
        finally
        {
            // The recursive delete removes the copied language file and both settings files.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SecondCopyHandsItsGameToTheRunningCopy()
    {
        // The running copy is this program's MainForm in the folder of the exe the second copy runs.
        string binDir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
        // Entries present before the test are recorded, so the finally block deletes only what the
        // run adds beside the exe.
        HashSet<string> before = new HashSet<string>(Directory.GetFileSystemEntries(binDir));
        // The test runner's own process name is a game that is surely running, and having no
        // visible main window leads to the "not ready" message asserted below.
        string game = Process.GetCurrentProcess().ProcessName;
        try
        {
            using (MainInstanceLease lease = new MainInstanceLease())
            using (MainFormHarness harness = new MainFormHarness())
            {
                // This process must hold the main-instance lease. Without it, the second copy
                // would not have a running copy to forward to.
                Assert.True(lease.IsOwner);
                harness.Form = new MainForm(binDir, "", false, false, false);
                harness.Form.Show();
                // Pumping lets the shown form handle its startup messages before the second copy
                // starts.
                MainFormHarness.Pump(600);
                using (Process second = MainFormHarness.StartProgram(Path.Combine(binDir, "GameQueueNotifier.exe"), "--auto-game " + game + " -mutegameonlaunch 1"))
                {
                    // Forwarding should make the second copy exit promptly with code 0 instead of
                    // opening its own window.
                    AssertEndsAtOnce(second);
                }
                // The forwarded command reaches the form through its message loop, so the pump
                // must run before the window text is read.
                MainFormHarness.Pump(800);
                string text = WindowText(harness.Form);
                Assert.Contains("Automatic startup: mute-on-game-start enabled for " + game + ".", text);
                Assert.Contains("Automatic game start: " + game + " is running, but its visible main window is not ready yet.", text);
                // A forwarded start is reported only in the window, so no dialog is expected.
                Assert.Empty(harness.DialogTexts);
            }
        }
        finally
        {
            foreach (string entry in Directory.GetFileSystemEntries(binDir))
                if (!before.Contains(entry)) { if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry); }
        }
    }

    [Fact]
    public void SignInEntryOnlyEnsuresTheHelper()
    {
        // Were it to go for the lease, it would open the window or wait on the forward notice.
        string dir = Path.Combine(Path.GetTempPath(), "gqn-signin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.Copy(typeof(MainForm).Assembly.Location, Path.Combine(dir, "GameQueueNotifier.exe"));
            // The enabled flag gives the sign-in entry a reason to start the helper. Because only
            // the exe was copied, no helpers folder exists.
            File.WriteAllText(WatcherManager.EnabledFlagPath(dir), "");
            using (Process entry = MainFormHarness.StartProgram(Path.Combine(dir, "GameQueueNotifier.exe"), "-RunLaunchWatcher"))
            {
                AssertEndsAtOnce(entry);
            }
            // The log line shows that the entry ran the helper check and ended without starting
            // the helper.
            Assert.Contains("Not started at sign-in: The helper file is missing", File.ReadAllText(Path.Combine(dir, "watcher.log")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RecoveredAndDamagedConfigurationAreReportedAtStart()
    {
        const string recovered = "Recovered configuration from backup: settings.json. Please review your settings.";
        using (MainFormHarness harness = new MainFormHarness())
        {
            // A broken settings.json with a readable backup should be recovered from the backup.
            // The backup also marks the quick start as seen.
            File.WriteAllText(Path.Combine(harness.AppDirectory, "settings.json"), "{broken");
            File.WriteAllText(Path.Combine(harness.AppDirectory, "settings.json.bak"), "{\"Language\":\"en\",\"QuickStartSeen\":true}");
            harness.Open();
            // On its own, the recovery notice is the single dialog shown at start.
            Assert.Contains(recovered, Assert.Single(harness.DialogTexts));
        }

        // Beside the storage warning the recovery is only logged.
        using (MainFormHarness harness = new MainFormHarness())
        {
            File.WriteAllText(Path.Combine(harness.AppDirectory, "settings.json"), "{broken");
            File.WriteAllText(Path.Combine(harness.AppDirectory, "settings.json.bak"), "{\"Language\":\"en\",\"QuickStartSeen\":true}");
            // profiles.json is cut off and has no backup, so it cannot be recovered.
            File.WriteAllText(Path.Combine(harness.AppDirectory, "profiles.json"), "{\"Profiles\":[");
            harness.Open();
            // Only one dialog appears, the storage warning naming profiles.json, and the recovery
            // notice moves into the window text.
            Assert.Contains("Affected configuration files: profiles.json", Assert.Single(harness.DialogTexts));
            Assert.Contains(recovered, WindowText(harness.Form));
            // The damaged profiles file is left exactly as it was, not replaced by defaults.
            Assert.Equal("{\"Profiles\":[", File.ReadAllText(Path.Combine(harness.AppDirectory, "profiles.json")));
        }
    }
}
