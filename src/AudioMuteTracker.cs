/*
 * Keeps the audio sessions that GQN itself muted, so that only those are unmuted again. Restore
 * handles the sessions of one target (or all for a null target): a session that is still muted is
 * unmuted and counted, one that was unmuted meanwhile is only let go, and one that cannot be read
 * or unmuted stays pending. Matches is the identity rule shared with AudioController: the process
 * id (and the start time where both are known), or the name and path when the target has no id.
 */
using System;
using System.Collections.Generic;

public sealed class AudioMuteTracker : IDisposable
{
    private readonly List<IAudioMuteSession> owned = new List<IAudioMuteSession>();

    public int PendingCount
    {
        get { return owned.Count; }
    }

    public void AddOwned(IAudioMuteSession session)
    {
        // The same session muted again after the user unmuted it is kept once.
        foreach (IAudioMuteSession existing in owned)
        {
            if (string.Equals(existing.EndpointId, session.EndpointId, StringComparison.Ordinal) && string.Equals(existing.InstanceId, session.InstanceId, StringComparison.Ordinal))
            {
                session.Dispose();
                return;
            }
        }
        owned.Add(session);
    }

    public int Restore(AudioMuteTarget target)
    {
        int changed = 0;
        for (int i = owned.Count - 1; i >= 0; i--)
        {
            IAudioMuteSession session = owned[i];
            if (target != null && !Matches(target, session.Target)) continue;
            bool muted;
            if (!session.TryGetMute(out muted)) continue;
            if (muted)
            {
                if (!session.TrySetMute(false)) continue;
                changed++;
            }
            owned.RemoveAt(i);
            session.Dispose();
        }
        return changed;
    }

    public static bool Matches(AudioMuteTarget target, AudioMuteTarget process)
    {
        if (target == null || process == null) return false;
        if (target.ProcessId > 0)
        {
            return process.ProcessId == target.ProcessId && (target.StartUtcTicks == 0 || process.StartUtcTicks == 0 || process.StartUtcTicks == target.StartUtcTicks);
        }
        return ProgramIdentity.MatchesStored(target.ProcessName, target.ExecutablePath, process.ProcessName, process.ExecutablePath);
    }

    public void Dispose()
    {
        foreach (IAudioMuteSession session in owned)
        {
            try { session.Dispose(); }
            catch { }
        }
        owned.Clear();
    }
}
