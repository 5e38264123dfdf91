// Jobs 4 and 22: the game-start helper's state beside the program, its sign-in entry and the
// safety check that keeps it from starting in a folder it cannot verify.
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Each test works in a fresh temp folder that plays the program folder and holds the helper's
/// state files: watcher.log, watcher.enabled, watcher.heartbeat and watcher.pid.
/// </summary>
public class WatcherManagerTests : IDisposable
{
    /// <summary>
    /// The current user's Run key, where sign-in entries are stored.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string dir = Path.Combine(Path.GetTempPath(), "gqn-watcher-" + Guid.NewGuid().ToString("N"));

    public WatcherManagerTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private string State(string name)
    {
        return Path.Combine(dir, name);
    }

    [Fact]
    public void EnsureEnabledRefusesAnUnverifiedHelperOrFolderAndLogsOnlyTheReason()
    {
        // With no helpers\GameLaunchWatcher.ps1 beside it, the folder's safety issue is "helper",
        // and EnsureEnabled refuses and logs that the helper file is missing.
        Assert.Equal("helper", WatcherManager.SafetyIssue(dir));
        Assert.False(WatcherManager.EnsureEnabled(dir));
        Assert.Contains("The helper file is missing", File.ReadAllText(State("watcher.log")));
        Directory.CreateDirectory(Path.Combine(dir, "helpers"));
        File.WriteAllText(Path.Combine(Path.Combine(dir, "helpers"), "GameLaunchWatcher.ps1"), "");
        // With the helper file present, the issue becomes "folder": this temporary folder is not
        // accepted as a fully qualified local Windows path.
        Assert.Equal("folder", WatcherManager.SafetyIssue(dir));
        Assert.False(WatcherManager.EnsureEnabled(dir));
        // The reason in watcher.log is all it leaves: no flag, pid, heartbeat or sign-in entry.
        Assert.Contains("fully qualified local Windows path.", File.ReadAllText(State("watcher.log")));
        foreach (string name in new string[] { "watcher.enabled", "watcher.heartbeat", "watcher.pid" }) Assert.False(File.Exists(State(name)));
        Assert.False(WatcherManager.IsStartupEntryInstalled(dir));
    }

    [Fact]
    public void RunningFollowsTheHeartbeatsAge()
    {
        File.WriteAllText(State("watcher.heartbeat"), "");
        // A heartbeat written just now counts as running; one that is two minutes old does not.
        Assert.True(WatcherManager.IsRunningRecently(dir));
        File.SetLastWriteTimeUtc(State("watcher.heartbeat"), DateTime.UtcNow.AddMinutes(-2));
        Assert.False(WatcherManager.IsRunningRecently(dir));
    }

    [Fact]
    public void TheLatestProfileReadInTheLogDecidesTheReadError()
    {
        // The log holds a successful profile read, then a failed one, then an unrelated game
        // start.
        File.WriteAllText(State("watcher.log"),
            "2025-01-01 10:00:00 Automation profiles loaded: 1 automation(s) from automation-profiles.json.\r\n" +
            "2025-01-01 10:05:00 Automation profiles could not be read: Invalid JSON primitive.\r\n" +
            "2025-01-01 10:05:01 Game started: game (PID 42).\r\n");
        // The failed read is the latest profile read, so the error stands even though a later line
        // is about something else.
        Assert.True(WatcherManager.HasAutomationReadError(dir));
        // A later successful read clears the error, even when it came from the .bak file.
        File.AppendAllText(State("watcher.log"), "2025-01-01 10:06:00 Automation profiles loaded: 1 automation(s) from automation-profiles.json.bak.\r\n");
        Assert.False(WatcherManager.HasAutomationReadError(dir));
    }

    [Fact]
    public void OnlyTheRecordedLiveHelperIsAManagedPeer()
    {
        using (Process self = Process.GetCurrentProcess())
        {
            long ticks = self.StartTime.ToUniversalTime().Ticks;
            // watcher.pid holds the process id and its UTC start time in ticks, separated by a
            // space.
            File.WriteAllText(State("watcher.pid"), self.Id + " " + ticks);
            Assert.True(WatcherManager.IsManagedCommandPeer(dir, self.Id));
            // A different id is not the recorded helper.
            Assert.False(WatcherManager.IsManagedCommandPeer(dir, self.Id + 1));
            // The same id with another start time is a process that reused it.
            File.WriteAllText(State("watcher.pid"), self.Id + " " + (ticks - 1));
            Assert.False(WatcherManager.IsManagedCommandPeer(dir, self.Id));
        }
    }

    [Fact]
    public void DisableStopsTheHelperAndRemovesFlagStateAndSignInEntry()
    {
        // A unique value name keeps the test from touching any existing sign-in entry.
        string entry = "GQN test " + Guid.NewGuid().ToString("N");
        // A long sleep process is the live process that Disable must stop. UseShellExecute false
        // starts it directly.
        Process helper = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
        try
        {
            File.WriteAllText(State("watcher.pid"), helper.Id + " " + helper.StartTime.ToUniversalTime().Ticks);
            foreach (string name in new string[] { "watcher.enabled", "watcher.heartbeat", "watcher.log" })
                File.WriteAllText(State(name), "");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                run.SetValue(entry, "\"" + Path.Combine(dir, "GameQueueNotifier.exe") + "\" -RunLaunchWatcher");
            Assert.True(WatcherManager.IsStartupEntryInstalled(dir));

            Assert.True(WatcherManager.Disable(dir));
            // Disable must have ended the recorded process within two seconds.
            Assert.True(helper.WaitForExit(2000));
            Assert.False(WatcherManager.HasOwnState(dir));
            // All state is gone, the log included, which leaves the folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                Assert.Null(run.GetValue(entry));
        }
        finally
        {
            // Cleanup runs even when the test fails. DeleteValue with false does not throw if
            // Disable already removed the value, and the sleep process is killed if it is still
            // running.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                run.DeleteValue(entry, false);
            if (!helper.HasExited) helper.Kill();
            helper.Dispose();
        }
    }
}
