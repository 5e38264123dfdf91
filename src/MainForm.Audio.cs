/*
 * The game's audio as GQN mutes and restores it. Targets are snapshots of a process identity (id,
 * start time, name, executable path), taken from a list row or a live process. Restoring goes
 * through audioMuteTracker, which holds only the sessions GQN itself muted. The launch mute of a
 * game-start request retries every second for 30 seconds, since a starting game opens its audio
 * sessions late; the targets it muted are remembered, so unmuting the game after a stage also
 * restores what the launch mute took under the launch's own identity.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

public partial class MainForm
{
    private AudioMuteTarget AudioTargetFromItem(ProcessItem item)
    {
        if (item == null) return null;
        AudioMuteTarget target = new AudioMuteTarget();
        target.ProcessId = item.ProcessId;
        target.StartUtcTicks = item.StartUtcTicks;
        target.ProcessName = item.ProcessName;
        target.ExecutablePath = ProgramIdentity.NormalizePath(item.ExecutablePath);
        return target;
    }

    /// <summary>
    /// Null for a null process or one that has exited; the caller keeps ownership of the process.
    /// </summary>
    private AudioMuteTarget AudioTargetFromProcess(Process process)
    {
        if (process == null) return null;
        try
        {
            AudioMuteTarget target = new AudioMuteTarget();
            target.ProcessId = process.Id;
            target.StartUtcTicks = ProcessStartUtcTicks(process);
            target.ProcessName = process.ProcessName;
            target.ExecutablePath = ProgramIdentity.FromProcess(process);
            return target;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both stages unmute the application selected in Detection: while monitoring, the exact
    /// instance locked at start; otherwise the selected row.
    /// </summary>
    private AudioMuteTarget AudioTargetForStage(int stage)
    {
        if (monitoring && monitoringAudioTarget != null) return monitoringAudioTarget;
        return AudioTargetFromItem(processCombo == null ? null : processCombo.SelectedItem as ProcessItem);
    }

    /// <summary>
    /// Unmutes what GQN muted for the target, or everything for a null target. A running launch
    /// mute of that game is cancelled first, so it does not mute the game again. final marks the
    /// restore at stop or shutdown, which also reports what could not be restored.
    /// </summary>
    private void RestoreOwnedAudio(AudioMuteTarget target, bool final)
    {
        CancelStartupGameMute(target);
        int changed = audioMuteTracker.Restore(target);
        for (int i = completedStartupMuteTargets.Count - 1; i >= 0; i--)
        {
            AudioMuteTarget launchTarget = completedStartupMuteTargets[i];
            if (target != null && !String.Equals(NormalizeProcessName(launchTarget.ProcessName), NormalizeProcessName(target.ProcessName), StringComparison.OrdinalIgnoreCase)) continue;
            if (target != null) changed += audioMuteTracker.Restore(launchTarget);
            completedStartupMuteTargets.RemoveAt(i);
        }
        if (final) Log("Audio restore requested. Audio sessions changed: " + changed + ". Pending restores: " + audioMuteTracker.PendingCount + ".");
        else Log("Unmute requested. Audio sessions changed: " + changed + ".");
    }

    /// <summary>
    /// Stops the launch mute when it is for the target's game, or whatever it is for with a null
    /// target.
    /// </summary>
    private void CancelStartupGameMute(AudioMuteTarget target)
    {
        if (startupMuteRequest == null) return;
        if (target != null && !String.Equals(NormalizeProcessName(target.ProcessName), startupMuteProcessName, StringComparison.OrdinalIgnoreCase)) return;
        if (startupMuteTimer != null) startupMuteTimer.Stop();
        startupMuteRequest = null;
        startupMuteProcessName = null;
        startupMuteDeadlineUtc = DateTime.MinValue;
        startupMuteSucceeded = false;
    }

    /// <summary>
    /// One launch-mute attempt a second until the deadline. A name-only request is narrowed to the
    /// selected row once the game has been selected.
    /// </summary>
    private void OnStartupMuteTimer(object sender, EventArgs e)
    {
        GameLaunchCommand request = startupMuteRequest;
        if (request == null || mainFormClosing)
        {
            startupMuteTimer.Stop();
            return;
        }
        AudioMuteTarget target = new AudioMuteTarget();
        target.ProcessId = request.ProcessId;
        target.StartUtcTicks = request.StartUtcTicks;
        target.ProcessName = startupMuteProcessName;
        target.ExecutablePath = ProgramIdentity.NormalizePath(request.ExecutablePath);
        ProcessItem selected = processCombo == null ? null : processCombo.SelectedItem as ProcessItem;
        if (target.ProcessId <= 0 && selected != null && String.Equals(selected.ProcessName, startupMuteProcessName, StringComparison.OrdinalIgnoreCase))
            target = AudioTargetFromItem(selected);
        int mutedPid;
        int changed = AudioController.MuteForProcessIdentity(audioMuteTracker, target, out mutedPid);
        if (changed > 0)
        {
            if (!startupMuteSucceeded) completedStartupMuteTargets.Add(target);
            startupMuteSucceeded = true;
            Log("Automatic startup: muted " + startupMuteProcessName + ". Audio sessions changed: " + changed + ".");
        }
        if (DateTime.UtcNow < startupMuteDeadlineUtc) return;
        if (!startupMuteSucceeded) Log("Automatic startup: mute was requested for " + startupMuteProcessName + ", but no unmuted audio session became available within 30 seconds.");
        CancelStartupGameMute(null);
    }
}
