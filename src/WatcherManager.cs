/*
 * Runs the background game-start helper, helpers\GameLaunchWatcher.ps1, hidden under Windows
 * PowerShell. Its state lives beside the program: the enabled flag (watcher.enabled; the helper
 * runs while it exists), watcher.heartbeat (rewritten by the helper every second), watcher.log and
 * watcher.pid (the id and UTC start ticks the helper records for itself, which make it a trusted
 * command peer). The Windows sign-in entry is an HKCU Run value whose command runs this folder's
 * GameQueueNotifier.exe -RunLaunchWatcher; it is found by that command, so its name only has to
 * be unique per folder. Nothing starts while SafetyIssue reports a problem.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

public static class WatcherManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ProfilesLoadedText = "Automation profiles loaded:";
    private const string ProfilesUnreadableText = "Automation profiles could not be read:";
    private static readonly TimeSpan HeartbeatFreshness = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The sign-in entry passes the base directory with its trailing separator; every member works
    /// on the same folder path without it (a drive root keeps its separator).
    /// </summary>
    private static string Root(string appDirectory)
    {
        try
        {
            string full = Path.GetFullPath(appDirectory);
            string root = Path.GetPathRoot(full) ?? "";
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }
        catch
        {
            return appDirectory ?? "";
        }
    }

    public static string EnabledFlagPath(string appDirectory)
    {
        return Path.Combine(Root(appDirectory), "watcher.enabled");
    }

    private static string StatePath(string root, string name)
    {
        return Path.Combine(root, name);
    }

    /// <summary>
    /// "helper" when the helper file is missing, "folder" when HelperTrustPolicy refuses the
    /// folder, otherwise "".
    /// </summary>
    public static string SafetyIssue(string appDirectory)
    {
        string reason;
        return Issue(Root(appDirectory), out reason);
    }

    private static string Issue(string root, out string reason)
    {
        reason = "The helper file is missing: " + HelperPath(root);
        if (!File.Exists(HelperPath(root))) return "helper";
        return HelperTrustPolicy.CheckAutomationLocation(root, out reason) ? "" : "folder";
    }

    private static string HelperPath(string root)
    {
        return Path.Combine(Path.Combine(root, "helpers"), "GameLaunchWatcher.ps1");
    }

    /// <summary>
    /// Writes the enabled flag, registers the sign-in entry and starts the helper unless it already
    /// runs; true once the helper is seen running and the entry is in place.
    /// </summary>
    public static bool EnsureEnabled(string appDirectory)
    {
        string root = Root(appDirectory);
        string reason;
        if (Issue(root, out reason).Length > 0) { Log(root, "The helper was not enabled: " + reason); return false; }
        try
        {
            File.WriteAllText(EnabledFlagPath(root), "");
            if (!IsStartupEntryInstalled(root))
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    run.SetValue(EntryName(root), StartupCommand(root));
                }
            }
            return StartAndVerify(root) && IsStartupEntryInstalled(root);
        }
        catch (Exception ex)
        {
            Log(root, "The helper could not be enabled: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The -RunLaunchWatcher sign-in entry: starts the helper only while it is still enabled and
    /// its folder passes the safety check.
    /// </summary>
    public static void StartAtSignIn(string appDirectory)
    {
        try
        {
            string root = Root(appDirectory);
            if (!File.Exists(EnabledFlagPath(root))) return;
            string reason;
            if (Issue(root, out reason).Length > 0) { Log(root, "Not started at sign-in: " + reason); return; }
            StartAndVerify(root);
        }
        catch { }
    }

    public static bool TryRestartAfterUnexpectedExit(string appDirectory)
    {
        string root = Root(appDirectory);
        string reason;
        if (!File.Exists(EnabledFlagPath(root)) || Issue(root, out reason).Length > 0) return false;
        Log(root, "Restarting the helper after an unexpected stop.");
        return StartAndVerify(root);
    }

    /// <summary>
    /// Removes the flag and the sign-in entry, lets the helper leave (it checks the flag every
    /// second) or ends it after three seconds, then removes its files. The log stays, with the
    /// reason, when something could not be removed.
    /// </summary>
    public static bool Disable(string appDirectory)
    {
        string root = Root(appDirectory);
        try
        {
            if (File.Exists(EnabledFlagPath(root))) File.Delete(EnabledFlagPath(root));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
            {
                if (run != null)
                    foreach (string name in run.GetValueNames())
                        if (IsOwnEntry(run, name, root)) run.DeleteValue(name, false);
            }
            using (Process helper = RecordedHelper(root))
            {
                if (helper != null && !helper.WaitForExit(3000)) { helper.Kill(); helper.WaitForExit(2000); }
            }
            foreach (string name in new string[] { "watcher.heartbeat", "watcher.pid" })
                if (File.Exists(StatePath(root, name))) File.Delete(StatePath(root, name));
            if (IsStartupEntryInstalled(root)) throw new IOException("The Windows sign-in entry could not be removed.");
            if (File.Exists(StatePath(root, "watcher.log"))) File.Delete(StatePath(root, "watcher.log"));
        }
        catch (Exception ex)
        {
            Log(root, "The helper could not be fully stopped: " + ex.Message);
        }
        return !HasOwnState(root);
    }

    public static bool HasOwnState(string appDirectory)
    {
        string root = Root(appDirectory);
        foreach (string name in new string[] { "watcher.enabled", "watcher.heartbeat", "watcher.pid", "watcher.log" })
            if (File.Exists(StatePath(root, name))) return true;
        return IsStartupEntryInstalled(root);
    }

    public static bool IsRunningRecently(string appDirectory)
    {
        try
        {
            string path = StatePath(Root(appDirectory), "watcher.heartbeat");
            return File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < HeartbeatFreshness;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The helper logs each reading of automation-profiles.json; the latest one decides.
    /// </summary>
    public static bool HasAutomationReadError(string appDirectory)
    {
        try
        {
            string path = StatePath(Root(appDirectory), "watcher.log");
            if (!File.Exists(path)) return false;
            string[] lines;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
            {
                lines = reader.ReadToEnd().Split('\n');
            }
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (lines[i].Contains(ProfilesUnreadableText)) return true;
                if (lines[i].Contains(ProfilesLoadedText)) return false;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsStartupEntryInstalled(string appDirectory)
    {
        try
        {
            string root = Root(appDirectory);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                if (run == null) return false;
                foreach (string name in run.GetValueNames())
                    if (IsOwnEntry(run, name, root)) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Only the helper that recorded itself in watcher.pid and still runs with that start time.
    /// </summary>
    public static bool IsManagedCommandPeer(string appDirectory, int processId)
    {
        if (processId <= 0) return false;
        using (Process helper = RecordedHelper(Root(appDirectory)))
        {
            return helper != null && helper.Id == processId;
        }
    }

    private static Process RecordedHelper(string root)
    {
        Process process = null;
        try
        {
            string path = StatePath(root, "watcher.pid");
            if (!File.Exists(path)) return null;
            string[] parts = File.ReadAllText(path).Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int id;
            long ticks;
            if (parts.Length != 2 || !int.TryParse(parts[0], out id) || !long.TryParse(parts[1], out ticks) || id <= 0) return null;
            process = Process.GetProcessById(id);
            if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == ticks) return process;
        }
        catch { }
        if (process != null) process.Dispose();
        return null;
    }

    /// <summary>
    /// A helper that runs and reports is kept; a silent one is ended. A new helper counts as
    /// started once it has rewritten the heartbeat, within ten seconds.
    /// </summary>
    private static bool StartAndVerify(string root)
    {
        try
        {
            using (Process running = RecordedHelper(root))
            {
                if (running != null && IsRunningRecently(root)) return true;
                if (running != null) { running.Kill(); running.WaitForExit(2000); }
            }
            DateTime startedUtc = DateTime.UtcNow;
            ProcessStartInfo info = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + HelperPath(root) + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = root;
            using (Process.Start(info)) { }
            string heartbeat = StatePath(root, "watcher.heartbeat");
            for (int i = 0; i < 40; i++)
            {
                if (File.Exists(heartbeat) && File.GetLastWriteTimeUtc(heartbeat) >= startedUtc) return true;
                Thread.Sleep(250);
            }
            Log(root, "The helper did not report within ten seconds of being started.");
        }
        catch (Exception ex)
        {
            Log(root, "The helper could not be started: " + ex.Message);
        }
        return false;
    }

    private static string StartupCommand(string root)
    {
        return "\"" + Path.Combine(root, "GameQueueNotifier.exe") + "\" -RunLaunchWatcher";
    }

    private static bool IsOwnEntry(RegistryKey run, string name, string root)
    {
        string value = run.GetValue(name) as string;
        return value != null && string.Equals(value.Trim(), StartupCommand(root), StringComparison.OrdinalIgnoreCase);
    }

    private static string EntryName(string root)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()));
            return "Game Queue Notifier helper " + BitConverter.ToString(hash, 0, 4).Replace("-", "");
        }
    }

    private static void Log(string root, string text)
    {
        try
        {
            File.AppendAllText(StatePath(root, "watcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
        catch { }
    }
}
