/*
 * Parses the launch command, then picks one of three paths. An invalid command shows a localized
 * warning and exits. The sign-in entry only starts the watcher and never takes the single-instance
 * lease. Otherwise a MainInstanceLease decides ownership: a copy that does not own it forwards its
 * request to the running copy and exits, while the owner runs the main form inside the lease's
 * using block, so the lease is held for the whole message loop. StartupText localizes the few
 * messages shown before the main form exists.
 */
using System;
using System.Windows.Forms;

public static class GameQueueNotifier
{
    /// <summary>
    /// Looks up a message keyed by its exact English text. The language comes from Windows unless
    /// settings.json or its .bak copy exists. Any exception, missing language file, missing key or
    /// blank translation returns the English text unchanged, so callers always get something they
    /// can display.
    /// </summary>
    private static string StartupText(string appDirectory, string english)
    {
        // Read only the startup language.
        string code;
        try
        {
            code = MainForm.DetectInitialLanguageFromWindows();
            string settingsPath = System.IO.Path.Combine(appDirectory, "settings.json");
            if (System.IO.File.Exists(settingsPath) || System.IO.File.Exists(settingsPath + ".bak"))
            {
                // Once either settings file exists, the Windows language no longer applies: if
                // neither file parses, "en" is used rather than the detected language.
                code = "en";
                string[] candidates = new string[] { settingsPath, settingsPath + ".bak" };
                System.Web.Script.Serialization.JavaScriptSerializer serializer =
                    new System.Web.Script.Serialization.JavaScriptSerializer();
                foreach (string candidate in candidates)
                {
                    if (!System.IO.File.Exists(candidate))
                    {
                        continue;
                    }
                    try
                    {
                        AppearanceSettings startup =
                            serializer.Deserialize<AppearanceSettings>(System.IO.File.ReadAllText(candidate));
                        if (startup != null)
                        {
                            // settings.json is tried before the .bak copy, so the backup only
                            // supplies the language when the main file fails to read or
                            // deserializes to null.
                            code = MainForm.NormalizeLanguageCode(startup.Language);
                            break;
                        }
                    }
                    catch { }
                }
            }
            string path = System.IO.Path.Combine(
                appDirectory, "assets", "languages", code + ".json");
            if (!System.IO.File.Exists(path))
            {
                return english;
            }

            string json = System.IO.File.ReadAllText(path);
            System.Collections.Generic.Dictionary<string, string> values =
                new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<System.Collections.Generic.Dictionary<string, string>>(json);
            string value;
            // The serializer yields null for a JSON null document, so that case falls through to
            // English like a missing key.
            if (values != null && values.TryGetValue(english, out value)
                && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        catch { }

        return english;
    }

    [STAThread]
    public static void Main(string[] args)
    {
        string appDirectory = AppDomain.CurrentDomain.BaseDirectory;

        GameLaunchCommand launchCommand;
        bool runWatcher;
        if (!StartupCommandLine.TryParse(args, out launchCommand, out runWatcher))
        {
            MessageBox.Show(
                StartupText(
                    appDirectory,
                    "The startup command is invalid. Open GQN normally and try again."),
                "Game Queue Notifier",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // The Windows sign-in entry only ensures its watcher and does not contend
        // for the main instance lease.
        if (runWatcher)
        {
            WatcherManager.StartAtSignIn(appDirectory);
            return;
        }

        // Trailing separators are stripped only from the path used after this point; the
        // invalid-command message and the sign-in entry above received the untrimmed base
        // directory.
        if (!String.IsNullOrEmpty(appDirectory))
        {
            appDirectory = appDirectory.TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
        }

        MainInstanceLease instanceLease;
        // If the lease cannot be created, the program stops rather than risk running as a second
        // owner.
        try
        {
            instanceLease = new MainInstanceLease();
        }
        catch
        {
            MessageBox.Show(
                StartupText(
                    appDirectory,
                    "GQN could not verify that only one copy is running. Close other copies and try again."),
                "Game Queue Notifier",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        // The lease stays undisposed until Run returns, so any launch made during the session sees
        // IsOwner false and forwards instead of opening another window.
        using (instanceLease)
        {
            if (!instanceLease.IsOwner)
            {
                TryForwardToExistingInstance(
                    launchCommand.ProcessName,
                    launchCommand.AutoMonitor,
                    launchCommand.StartMinimized,
                    launchCommand.MuteGameOnLaunch,
                    launchCommand.ProcessId,
                    launchCommand.StartUtcTicks,
                    launchCommand.ExecutablePath);
                return;
            }

            Run(
                appDirectory,
                launchCommand.ProcessName ?? "",
                launchCommand.AutoMonitor,
                launchCommand.StartMinimized,
                launchCommand.MuteGameOnLaunch,
                launchCommand.ProcessId,
                launchCommand.StartUtcTicks,
                launchCommand.ExecutablePath);
        }
    }

    /// <summary>
    /// A blank game name turns the request into activate-only. A named request must first bind
    /// through AutomaticLaunchIdentity.TryBind; if binding fails the method returns with no message
    /// at all. Only a failed send shows the localized notice.
    /// </summary>
    private static void TryForwardToExistingInstance(
        string autoGameName,
        bool autoMonitor,
        bool startMinimized,
        bool muteGameOnLaunch,
        int autoGamePid,
        long autoGameStartUtcTicks,
        string autoGamePath)
    {
        GameLaunchCommand command = new GameLaunchCommand();
        // A null name becomes empty here, and the ActivateOnly test below then treats it as a
        // plain activation.
        command.ProcessName = autoGameName ?? "";
        command.ProcessId = autoGamePid;
        command.StartUtcTicks = autoGameStartUtcTicks;
        command.ExecutablePath = autoGamePath;
        command.AutoMonitor = autoMonitor;
        command.StartMinimized = startMinimized;
        command.MuteGameOnLaunch = muteGameOnLaunch;
        command.ActivateOnly = String.IsNullOrWhiteSpace(autoGameName);

        if (!command.ActivateOnly)
        {
            GameLaunchCommand bound;
            if (!AutomaticLaunchIdentity.TryBind(command, out bound))
            {
                return;
            }
            command = bound;
        }

        // Sends to the copy identified by GameQueueNotifier.exe in this program's base directory,
        // with 5000 as the wait argument.
        if (LocalCommandChannel.TrySend(
            command,
            System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "GameQueueNotifier.exe"),
            5000))
        {
            return;
        }

        MessageBox.Show(
            StartupText(
                AppDomain.CurrentDomain.BaseDirectory,
                "Game Queue Notifier is already running, but its window could not be activated yet."),
            "Game Queue Notifier",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    [STAThread]
    public static void Run(
        string appDirectory,
        string autoGameName,
        bool autoMonitor,
        bool startMinimized,
        bool muteGameOnLaunch,
        int autoGamePid = 0,
        long autoGameStartUtcTicks = 0,
        string autoGamePath = null)
    {
        // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
        // throws once the first window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        InputMouseWheelGuard inputGuard = new InputMouseWheelGuard();
        // The filter is active for the whole message loop and removed in finally, even when the
        // form throws.
        Application.AddMessageFilter(inputGuard);
        try
        {
            Application.Run(new MainForm(
            appDirectory,
            autoGameName,
            autoMonitor,
            startMinimized,
            muteGameOnLaunch,
            autoGamePid,
            autoGameStartUtcTicks,
            autoGamePath));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                StartupText(appDirectory, "Game Queue Notifier - Fatal Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            Application.RemoveMessageFilter(inputGuard);
        }
    }
}
