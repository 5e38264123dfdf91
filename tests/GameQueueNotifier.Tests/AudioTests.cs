// Jobs 19, 20, 23-25: playback outcomes reported through the status callback, and restoring only
// the audio sessions GQN muted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

public class AudioTests
{
    /// <summary>
    /// Sound files are looked up under assets/sounds beside the test output, so the build must copy
    /// them there.
    /// </summary>
    internal static string Sound(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "sounds", name);
    }

    /// <summary>
    /// PlayAsync reports its outcome only through the callback, so the event blocks until it fires.
    /// The 10 s limit turns a callback that never comes into a test failure instead of a hang.
    /// </summary>
    private static string Play(string path, string endpointId, int volume)
    {
        string message = null;
        ManualResetEvent done = new ManualResetEvent(false);
        SoundTools.PlayAsync(path, endpointId, volume, delegate(string m) { message = m; done.Set(); });
        Assert.True(done.WaitOne(10000), "no status from PlayAsync");
        return message;
    }

    /// <summary>The 16-bit samples of a WAV file's data chunk.</summary>
    internal static short[] Samples(string wavPath)
    {
        // The first 12 bytes are the RIFF header, then chunks of a 4-byte ASCII id, a 4-byte size
        // and the payload. The loop skips 8 + size per chunk until it reaches "data"; a 4000-byte
        // data chunk gives 2000 samples.
        byte[] file = File.ReadAllBytes(wavPath);
        int position = 12;
        while (System.Text.Encoding.ASCII.GetString(file, position, 4) != "data") position += 8 + BitConverter.ToInt32(file, position + 4);
        short[] samples = new short[BitConverter.ToInt32(file, position + 4) / 2];
        // Bytes are copied raw, so each pair becomes one short in machine byte order.
        Buffer.BlockCopy(file, position + 8, samples, 0, samples.Length * 2);
        return samples;
    }

    [Fact]
    public void MissingAndNonAudioFilesAreReportedThroughStatus()
    {
        // A missing file is reported with its full path.
        string missing = Sound("no_such_sound.wav");
        Assert.Equal("Sound file not found: " + missing, Play(missing, "", 80));
        string text = Path.GetTempFileName();
        try
        {
            File.WriteAllText(text, "not a sound");
            // A readable file that is not a WAV names only the file name, not its folder, in the
            // failure message.
            Assert.Equal("Sound playback failed: " + Path.GetFileName(text) + ": not a WAV file.", Play(text, "", 80));
        }
        finally
        {
            // The temp file is removed even when an assertion above fails.
            File.Delete(text);
        }
    }

    /// <summary>
    /// Stands in for an audio session. Muted starts true as if GQN had muted it, Readable and
    /// Writable decide whether the Try methods succeed, and Disposed records when the tracker lets
    /// the session go.
    /// </summary>
    private sealed class FakeSession : IAudioMuteSession
    {
        public bool Muted = true;
        public bool Readable = true;
        public bool Writable = true;
        public bool Disposed;
        public AudioMuteTarget Target { get; set; }
        public string EndpointId { get; set; }
        public string InstanceId { get; set; }

        public bool TryGetMute(out bool mute)
        {
            mute = Muted;
            // The return value mirrors Readable; mute is filled in either case.
            return Readable;
        }

        public bool TrySetMute(bool mute)
        {
            // A session that is not writable keeps its state and reports false, as a failed
            // restore would.
            if (Writable) Muted = mute;
            return Writable;
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    [Fact]
    public void TrackerRestoresOnlyTheSessionsItMutedForOneTargetOrAll()
    {
        // Only game carries a start time; sessions match a target through these fields.
        AudioMuteTarget game = new AudioMuteTarget { ProcessId = 10, StartUtcTicks = 5, ProcessName = "game", ExecutablePath = "/games/game.exe" };
        AudioMuteTarget other = new AudioMuteTarget { ProcessId = 20, ProcessName = "chat", ExecutablePath = "/apps/chat.exe" };
        // duplicate repeats muted's target, endpoint and instance id. unmutedByUser shares the
        // instance id but sits on another endpoint, so it counts as distinct.
        FakeSession muted = new FakeSession { Target = game, EndpointId = "e1", InstanceId = "a" };
        FakeSession unmutedByUser = new FakeSession { Target = game, EndpointId = "e2", InstanceId = "a", Muted = false };
        FakeSession failing = new FakeSession { Target = game, EndpointId = "e1", InstanceId = "b", Writable = false };
        FakeSession otherApp = new FakeSession { Target = other, EndpointId = "e1", InstanceId = "c" };
        FakeSession duplicate = new FakeSession { Target = game, EndpointId = "e1", InstanceId = "a" };
        AudioMuteTracker tracker = new AudioMuteTracker();
        foreach (FakeSession session in new[] { muted, unmutedByUser, failing, otherApp, duplicate }) tracker.AddOwned(session);
        // Four of the five are kept: the duplicate is refused and disposed at once.
        Assert.Equal(4, tracker.PendingCount);
        Assert.True(duplicate.Disposed);

        // A restarted game (same pid, other start time) is not the muted one.
        Assert.Equal(0, tracker.Restore(new AudioMuteTarget { ProcessId = 10, StartUtcTicks = 6, ProcessName = "game" }));
        // Without a pid the name and path pick the sessions.
        Assert.Equal(1, tracker.Restore(new AudioMuteTarget { ProcessName = "GAME", ExecutablePath = "/games/game.exe" }));
        // The name match ignored case ("GAME" against "game"). Only muted was unmuted and counted;
        // unmutedByUser was already unmuted, so it is released without counting. failing could not
        // be written, so it stays muted, undisposed and pending.
        Assert.False(muted.Muted);
        Assert.True(muted.Disposed && unmutedByUser.Disposed && !unmutedByUser.Muted);
        Assert.True(failing.Muted && !failing.Disposed);
        Assert.True(otherApp.Muted);
        // Pending now holds failing and otherApp.
        Assert.Equal(2, tracker.PendingCount);

        // A null target restores every pending session; only otherApp succeeds, so failing
        // remains.
        Assert.Equal(1, tracker.Restore(null));
        Assert.False(otherApp.Muted);
        Assert.Equal(1, tracker.PendingCount);
        // Dispose releases the sessions that never restored and empties the tracker.
        tracker.Dispose();
        Assert.True(failing.Disposed);
        Assert.Equal(0, tracker.PendingCount);
    }
}
