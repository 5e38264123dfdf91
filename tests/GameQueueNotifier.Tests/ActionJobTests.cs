// Jobs 19-22 through the real MainForm: stage actions, muting and restoring, the game's exit and
// the game-start automations. The process list stays empty here (no window handles), so a running
// `sleep` stands for the game and is put into the list as RefreshProcessList would put it.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ActionJobTests : IDisposable
{
    private readonly Process game = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
    private readonly MainFormHarness harness = new MainFormHarness();

    public void Dispose()
    {
        harness.Dispose();
        try { game.Kill(); } catch { }
        game.Dispose();
    }

    private object Field(string name)
    {
        return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(harness.Form);
    }

    // A Core Audio session as Windows would hand it over; the tracker owns it once GQN muted it.
    private sealed class Session : IAudioMuteSession
    {
        public bool Muted = true;
        public bool Disposed;
        public AudioMuteTarget Target { get; set; }
        public string EndpointId { get { return "speakers"; } }
        public string InstanceId { get; set; }
        public bool TryGetMute(out bool mute) { mute = Muted; return true; }
        public bool TrySetMute(bool mute) { Muted = mute; return true; }
        public void Dispose() { Disposed = true; }
    }

    private Session Owned(int pid, long ticks)
    {
        Session session = new Session { Target = new AudioMuteTarget { ProcessId = pid, StartUtcTicks = ticks, ProcessName = "x" }, InstanceId = pid + "/" + ticks };
        ((AudioMuteTracker)Field("audioMuteTracker")).AddOwned(session);
        return session;
    }

    [Fact]
    public void StageActionsStopTheFlashUnmuteOnlyTheGamePlayTheSoundAndNotify()
    {
        harness.Open();
        harness.SelectGame(game);
        harness.Find<CheckBox>("Show a Windows notification when a stage is detected").Checked = true;
        ProcessItem item = MainFormHarness.GameItem(game);
        Session gameSession = Owned(item.ProcessId, item.StartUtcTicks);
        Session otherSession = Owned(item.ProcessId + 1, 0);

        harness.Find<Button>("Test Stage 1").PerformClick();

        string log = harness.WaitForLog("Sound playback requested: ");
        Assert.Contains("TEST Stage 1 triggered.", log);
        Assert.Contains("No window available for the stop taskbar flashing request.", log);
        Assert.Contains("Unmute requested. Audio sessions changed: 1.", log);
        Assert.False(gameSession.Muted);
        Assert.True(otherSession.Muted);
        NotifyIcon icon = (NotifyIcon)Field("notifyIcon");
        Assert.True(icon.Visible);
        Assert.Equal("sleep: Stage 1.", icon.BalloonTipText);
    }

    [Fact]
    public void MuteButtonMutesTheSelectedGameAndClosingRestoresWhatGqnMuted()
    {
        harness.Open();
        harness.SelectGame(game);
        harness.Find<Button>("Mute").PerformClick();
        // Core Audio is absent here, so no session changes.
        harness.WaitForLog("Manual mute requested for sleep. Audio sessions changed: 0.");

        ProcessItem item = MainFormHarness.GameItem(game);
        Session muted = Owned(item.ProcessId, item.StartUtcTicks);
        harness.Form.Close();
        MainFormHarness.Pump(200);
        Assert.False(muted.Muted);
        Assert.True(muted.Disposed);
    }

    [Fact]
    public void GqnClosesWhenTheSelectedGameExitsWithTheSettingOn()
    {
        harness.Open();
        harness.SelectGame(game);
        CloseReason reason = CloseReason.None;
        // Application.Exit is kept from ending the test run; the reason shows it was called.
        harness.Form.FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.ApplicationExitCall) return;
            reason = e.CloseReason;
            e.Cancel = true;
        };
        harness.Find<CheckBox>("Close Game Queue Notifier when the selected game exits").Checked = true;
        MainFormHarness.Pump(1500);
        game.Kill();
        game.WaitForExit();
        MainFormHarness.Pump(7500);
        Assert.Equal(CloseReason.ApplicationExitCall, reason);
        harness.WaitForLog("Selected game or application exited: sleep. Closing Game Queue Notifier.");
    }

    // The helper file beside the program, as the build puts it; the folder check still refuses.
    private void CopyHelper()
    {
        Directory.CreateDirectory(Path.Combine(harness.AppDirectory, "helpers"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "helpers", "GameLaunchWatcher.ps1"), Path.Combine(harness.AppDirectory, "helpers", "GameLaunchWatcher.ps1"));
    }

    [Fact]
    public void AutomationOptionsAreSavedAndTheRefusedHelperShowsPaused()
    {
        CopyHelper();
        harness.Open();
        harness.SelectGame(game);
        harness.Find<CheckBox>("Open Game Queue Notifier when this game starts").Checked = true;
        harness.Find<CheckBox>("Mute this game when Game Queue Notifier opens automatically").Checked = true;
        MainFormHarness.Pump(4000);

        string saved = File.ReadAllText(Path.Combine(harness.AppDirectory, "automation-profiles.json"));
        Assert.Contains("\"AutoLaunchNotifierOnGameStart\":true", saved);
        Assert.Contains("\"MuteGameOnLaunch\":true", saved);
        harness.WaitForLog("Game-start helper: FAILED to start or verify after retry. See watcher.log.");
        Assert.Contains(harness.DialogTexts, delegate(string text) { return text.Contains("Use a private local folder for GQN and your script."); });
        Assert.NotNull(harness.Find<Label>("Background helper: paused"));
        Assert.False(File.Exists(WatcherManager.EnabledFlagPath(harness.AppDirectory)));
        Assert.Contains("fully qualified local Windows path.", File.ReadAllText(Path.Combine(harness.AppDirectory, "watcher.log")));
    }

    // Sends a launch report as the helper does, while the form keeps pumping its messages.
    private bool Report(GameLaunchCommand report)
    {
        bool sent = false;
        System.Threading.Thread sender = new System.Threading.Thread(delegate() {
            sent = LocalCommandChannel.TrySend(report, typeof(LocalCommandServer).Assembly.Location, 3000); });
        sender.Start();
        while (sender.IsAlive) MainFormHarness.Pump(50);
        return sent;
    }

    [Fact]
    public void HelperLaunchReportStartsTheGameRequestWithTheSavedAutomation()
    {
        ProcessItem item = MainFormHarness.GameItem(game);
        File.WriteAllText(Path.Combine(harness.AppDirectory, "automation-profiles.json"),
            "{\"Profiles\":[{\"ProcessName\":\"sleep\",\"ExecutablePath\":\"" + item.ExecutablePath + "\",\"AutoLaunchNotifierOnGameStart\":true,\"MuteGameOnLaunch\":true}]}");
        // This test process reports as the helper recorded in watcher.pid.
        using (Process self = Process.GetCurrentProcess())
            File.WriteAllText(Path.Combine(harness.AppDirectory, "watcher.pid"), self.Id + " " + self.StartTime.ToUniversalTime().Ticks);
        harness.Open();

        // A report that no longer matches a running launch is dropped; the live one takes the
        // saved settings (mute on launch), not the ones it carries (auto-monitor).
        Assert.True(Report(new GameLaunchCommand { ProcessName = "sleep", ProcessId = item.ProcessId, StartUtcTicks = item.StartUtcTicks - 1,
            ExecutablePath = item.ExecutablePath, MuteGameOnLaunch = true }));
        harness.WaitForLog("Game-start automation ignored: its saved settings are unavailable or disabled.");
        Assert.True(Report(new GameLaunchCommand { ProcessName = "sleep", ProcessId = item.ProcessId, StartUtcTicks = item.StartUtcTicks,
            ExecutablePath = item.ExecutablePath, AutoMonitor = true }));

        MainFormHarness.Pump(300);
        string log = harness.LogText();
        Assert.Contains("Received game-start automation from the background helper for sleep.", log);
        Assert.Contains("Automatic game start: sleep is running, but its visible main window is not ready yet.", log);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "Automatic startup: mute-on-game-start enabled for sleep."));
        Assert.False((bool)Field("startupAutoMonitor"));
    }
}
