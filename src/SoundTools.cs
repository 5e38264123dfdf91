/*
 * Plays the alert sounds and lists the audio outputs. GetOutputDevices returns the waveOut
 * outputs, the default output first (DeviceId -1, EndpointId ""), each with the Core Audio
 * endpoint id that waveOut reports for it (DRV_QUERYFUNCTIONINSTANCEID). PlayAsync returns at
 * once and plays on a background thread: a WAV file through waveOut on the output its endpoint id
 * resolves to, with the samples scaled to the alert volume, and an MP3 through Windows media
 * playback (MCI) on the default output at the alert volume. The outcome, a missing file and any
 * failure are reported through status, off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public static class SoundTools
{
    /// <summary>
    /// Passed to waveOutOpen when deviceId is -1, so Windows picks the default output.
    /// </summary>
    private const uint WAVE_MAPPER = 0xFFFFFFFF;
    private const uint DRV_QUERYFUNCTIONINSTANCEID = 0x0800 + 17;
    private const uint DRV_QUERYFUNCTIONINSTANCEIDSIZE = 0x0800 + 18;
    /// <summary>
    /// Bit that waveOut sets in the header's Flags once the buffer has played; PlayWav polls for
    /// it.
    /// </summary>
    private const int WHDR_DONE = 0x1;

    /// <summary>
    /// Field order and sizes must match the native caps struct, since its size is passed to
    /// waveOutGetDevCapsW and Name is a fixed 32-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPSW
    {
        public ushort Mid;
        public ushort Pid;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;
        public uint Formats;
        public ushort Channels;
        public ushort Reserved;
        public uint Support;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public IntPtr Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public IntPtr User;
        public int Flags;
        public uint Loops;
        public IntPtr Next;
        public IntPtr Reserved;
    }

    [DllImport("winmm.dll")]
    private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint waveOutGetDevCapsW(UIntPtr deviceId, ref WAVEOUTCAPSW caps, uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveOutMessage(IntPtr waveOut, uint message, IntPtr param1, IntPtr param2);

    [DllImport("winmm.dll")]
    private static extern uint waveOutOpen(out IntPtr waveOut, UIntPtr deviceId, IntPtr format, IntPtr callback, IntPtr instance, uint flags);

    [DllImport("winmm.dll")]
    private static extern uint waveOutPrepareHeader(IntPtr waveOut, IntPtr header, uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveOutWrite(IntPtr waveOut, IntPtr header, uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveOutUnprepareHeader(IntPtr waveOut, IntPtr header, uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveOutReset(IntPtr waveOut);

    [DllImport("winmm.dll")]
    private static extern uint waveOutClose(IntPtr waveOut);

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendStringW(string command, StringBuilder returnText, int returnLength, IntPtr callback);

    public static AudioOutputDevice[] GetOutputDevices()
    {
        List<AudioOutputDevice> devices = new List<AudioOutputDevice>();
        // The default entry comes first, and it is still returned when the enumeration below
        // throws.
        devices.Add(new AudioOutputDevice { DeviceId = -1, EndpointId = "", Name = AudioOutputSelection.DefaultName, IsAvailable = true });
        try
        {
            int count = (int)waveOutGetNumDevs();
            for (int id = 0; id < count; id++)
            {
                WAVEOUTCAPSW caps = new WAVEOUTCAPSW();
                // An id whose caps query fails is skipped, so a device's list position can differ
                // from its DeviceId.
                if (waveOutGetDevCapsW(new UIntPtr((uint)id), ref caps, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPSW))) != 0) continue;
                // An output without an endpoint id cannot be saved or resolved, so it is listed as
                // unavailable.
                string endpointId = EndpointIdOf(id);
                devices.Add(new AudioOutputDevice { DeviceId = id, EndpointId = endpointId, Name = caps.Name, IsAvailable = endpointId.Length > 0 });
            }
        }
        catch { }
        return devices.ToArray();
    }

    /// <summary>
    /// Asks the driver twice, first for the id's size in bytes and then for the text; any failure
    /// gives "", which GetOutputDevices lists as unavailable.
    /// </summary>
    private static string EndpointIdOf(int deviceId)
    {
        IntPtr size = Marshal.AllocHGlobal(4);
        IntPtr text = IntPtr.Zero;
        try
        {
            Marshal.WriteInt32(size, 0);
            if (waveOutMessage(new IntPtr(deviceId), DRV_QUERYFUNCTIONINSTANCEIDSIZE, size, IntPtr.Zero) != 0) return "";
            int bytes = Marshal.ReadInt32(size);
            // Fewer than 2 bytes cannot hold a single UTF-16 character.
            if (bytes < 2) return "";
            text = Marshal.AllocHGlobal(bytes);
            if (waveOutMessage(new IntPtr(deviceId), DRV_QUERYFUNCTIONINSTANCEID, text, new IntPtr(bytes)) != 0) return "";
            // The size counts bytes including the terminator, so 10 bytes read as 5 characters and
            // the trailing nul is trimmed.
            return Marshal.PtrToStringUni(text, bytes / 2).TrimEnd('\0');
        }
        catch
        {
            return "";
        }
        finally
        {
            Marshal.FreeHGlobal(size);
            // Both buffers are freed on every path, including early returns.
            if (text != IntPtr.Zero) Marshal.FreeHGlobal(text);
        }
    }

    /// <summary>
    /// Returns at once; for example 150 is clamped to 100 and -5 to 0. The background thread does
    /// not keep the process alive, and status runs on it.
    /// </summary>
    public static void PlayAsync(string fullPath, string endpointId, int volume0to100, Action<string> status)
    {
        int volume = Math.Max(0, Math.Min(100, volume0to100));
        Thread worker = new Thread(delegate() { Play(fullPath, endpointId, volume, status); });
        worker.IsBackground = true;
        worker.Start();
    }

    private static void Play(string path, string endpointId, int volume, Action<string> status)
    {
        string message;
        try
        {
            // Checks run in order: missing file, zero volume, then a case-insensitive .mp3
            // extension; anything else goes to PlayWav, whose parser rejects files that are not
            // RIFF WAVE.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) message = "Sound file not found: " + path;
            else if (volume == 0) message = "Sound not played: the alert volume is 0%.";
            else if (string.Equals(Path.GetExtension(path), ".mp3", StringComparison.OrdinalIgnoreCase)) message = PlayMp3(path, volume);
            else message = PlayWav(path, endpointId, volume);
        }
        catch (Exception ex)
        {
            message = "Sound playback failed: " + Path.GetFileName(path) + ": " + ex.Message;
        }
        // status is called once with exactly one message, and an exception it throws is swallowed
        // on the worker thread.
        if (status == null) return;
        try { status(message); }
        catch { }
    }

    /// <summary>
    /// MCI plays on the default output, so endpointId is not used for MP3.
    /// </summary>
    private static string PlayMp3(string path, int volume)
    {
        // A fresh alias per call keeps plays running at the same time on different threads apart.
        string alias = "gqn" + Guid.NewGuid().ToString("N");
        // The path is quoted so spaces in it do not split the command.
        int error = mciSendStringW("open \"" + path + "\" type mpegvideo alias " + alias, null, 0, IntPtr.Zero);
        if (error == 0)
        {
            try
            {
                // The MCI volume runs from 0 to 1000; the sound is not played louder when it fails.
                error = mciSendStringW("setaudio " + alias + " volume to " + (volume * 10), null, 0, IntPtr.Zero);
                // The wait flag blocks this worker thread until playback ends.
                if (error == 0) error = mciSendStringW("play " + alias + " wait", null, 0, IntPtr.Zero);
            }
            finally
            {
                // Closed whether setaudio or play failed, so the alias is always released.
                mciSendStringW("close " + alias, null, 0, IntPtr.Zero);
            }
        }
        if (error != 0) return "Sound playback failed: " + Path.GetFileName(path) + ": MCI error " + error + ".";
        return "Sound played: " + Path.GetFileName(path) + " at " + volume + "%.";
    }

    /// <summary>
    /// Reads and checks the WAV, resolves the output, scales the samples, then opens, writes, polls
    /// and closes waveOut, returning the status message.
    /// </summary>
    private static string PlayWav(string path, string endpointId, int volume)
    {
        string name = Path.GetFileName(path);
        byte[] format;
        byte[] samples;
        int bits;
        bool isFloat;
        string error = ReadWav(File.ReadAllBytes(path), out format, out samples, out bits, out isFloat);
        if (error != null) return "Sound playback failed: " + name + ": " + error;
        // -1 stands for the default output and stays so when endpointId is empty.
        int deviceId = -1;
        // The outputs are listed again for each play; a saved endpoint that cannot be resolved
        // fails rather than falling back to the default.
        if (!string.IsNullOrEmpty(endpointId) && !AudioOutputSelection.TryResolveDeviceId(GetOutputDevices(), endpointId, out deviceId))
        {
            return "Sound playback failed: " + name + ": the selected audio output is not available.";
        }
        // Scales the samples in place before they are copied to unmanaged memory.
        Scale(samples, bits, isFloat, volume);

        // waveOut reads the format and the samples while it plays, so both live in unmanaged memory
        // until the output is closed. A 16-byte PCM format chunk gets a zero cbSize.
        IntPtr formatMemory = Marshal.AllocHGlobal(Math.Max(18, format.Length));
        // At least 1 byte is allocated even for an empty data chunk.
        IntPtr data = Marshal.AllocHGlobal(Math.Max(1, samples.Length));
        int headerSize = Marshal.SizeOf(typeof(WAVEHDR));
        IntPtr header = Marshal.AllocHGlobal(headerSize);
        IntPtr waveOut = IntPtr.Zero;
        try
        {
            Marshal.Copy(new byte[18], 0, formatMemory, 18);
            Marshal.Copy(format, 0, formatMemory, format.Length);
            Marshal.Copy(samples, 0, data, samples.Length);
            // All other header fields start at zero, including Flags, so WHDR_DONE is clear before
            // the write.
            WAVEHDR prepared = new WAVEHDR();
            prepared.Data = data;
            prepared.BufferLength = (uint)samples.Length;
            Marshal.StructureToPtr(prepared, header, false);

            // No callback is given (flags 0), so completion is found by polling the header.
            uint result = waveOutOpen(out waveOut, new UIntPtr(deviceId < 0 ? WAVE_MAPPER : (uint)deviceId), formatMemory, IntPtr.Zero, IntPtr.Zero, 0);
            if (result != 0)
            {
                // Cleared so the finally block does not close a handle that was never opened.
                waveOut = IntPtr.Zero;
                return "Sound playback failed: " + name + ": the audio output could not be opened (error " + result + ").";
            }
            bool done = false;
            result = waveOutPrepareHeader(waveOut, header, (uint)headerSize);
            if (result == 0)
            {
                result = waveOutWrite(waveOut, header, (uint)headerSize);
                if (result == 0)
                {
                    // Offset 8 of the format chunk holds the average bytes per second. For 176400
                    // bytes per second and 1764000 bytes the wait is 10000 ms plus 2000 ms; with 0
                    // it is just 2000 ms.
                    int bytesPerSecond = BitConverter.ToInt32(format, 8);
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(2000 + (bytesPerSecond > 0 ? samples.Length * 1000L / bytesPerSecond : 0));
                    // The offset comes from the struct layout, so it matches the header in memory;
                    // the loop then polls every 20 ms until WHDR_DONE or the deadline.
                    int flagsOffset = Marshal.OffsetOf(typeof(WAVEHDR), "Flags").ToInt32();
                    while (!(done = (Marshal.ReadInt32(header, flagsOffset) & WHDR_DONE) != 0) && DateTime.UtcNow < deadline) Thread.Sleep(20);
                    // Reset hands the buffer back so the header can be unprepared after a timeout.
                    if (!done) waveOutReset(waveOut);
                }
                // Unprepared whenever the prepare succeeded, whether or not the write did.
                waveOutUnprepareHeader(waveOut, header, (uint)headerSize);
            }
            if (result != 0) return "Sound playback failed: " + name + ": waveOut error " + result + ".";
            if (!done) return "Sound playback failed: " + name + ": the audio output did not finish playing.";
            return "Sound played: " + name + " at " + volume + "%.";
        }
        finally
        {
            // The output is closed before its memory is freed, because waveOut reads the format
            // and samples until then.
            if (waveOut != IntPtr.Zero) waveOutClose(waveOut);
            Marshal.FreeHGlobal(header);
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(formatMemory);
        }
    }

    // Reads the "fmt " and "data" chunks of a RIFF WAVE file; returns null or what is wrong.
    // Integer PCM of 8 to 32 bits and 32-bit float are played, also in the extensible layout.
    private static string ReadWav(byte[] file, out byte[] format, out byte[] samples, out int bits, out bool isFloat)
    {
        // Every out value is assigned first so each return path leaves them set.
        format = null;
        samples = null;
        bits = 0;
        isFloat = false;
        if (file.Length < 12 || Encoding.ASCII.GetString(file, 0, 4) != "RIFF" || Encoding.ASCII.GetString(file, 8, 4) != "WAVE") return "not a WAV file.";
        long position = 12;
        // Walks the chunks while a full 8-byte chunk header still fits.
        while (position + 8 <= file.Length)
        {
            string chunk = Encoding.ASCII.GetString(file, (int)position, 4);
            long size = BitConverter.ToUInt32(file, (int)position + 4);
            // A chunk that claims more than the file holds is cut short, for example 1000 declared
            // bytes with 600 left gives 600.
            byte[] body = new byte[Math.Min(size, file.Length - position - 8)];
            Buffer.BlockCopy(file, (int)position + 8, body, 0, body.Length);
            // A later chunk with the same id replaces an earlier one.
            if (chunk == "fmt ") format = body;
            else if (chunk == "data") samples = body;
            // Chunks are padded to an even size: a 7-byte chunk advances by 8 + 7 + 1 = 16.
            position += 8 + size + (size & 1);
        }
        if (format == null || format.Length < 16 || samples == null) return "not a WAV file.";
        int tag = BitConverter.ToUInt16(format, 0);
        // In the extensible layout (0xFFFE) the real format code is the first two bytes of the
        // sub-format GUID at offset 24.
        if (tag == 0xFFFE && format.Length >= 26) tag = BitConverter.ToUInt16(format, 24);
        bits = BitConverter.ToUInt16(format, 14);
        isFloat = tag == 3;
        // Accepts integer PCM (tag 1) of 8, 16, 24 or 32 bits, or 32-bit IEEE float (tag 3).
        if (tag == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32) || isFloat && bits == 32) return null;
        return "unsupported WAV encoding (format " + tag + ", " + bits + " bits).";
    }

    /// <summary>
    /// The width comes from bits (24 bits give 3 bytes); a trailing partial sample is left as it
    /// is.
    /// </summary>
    private static void Scale(byte[] samples, int bits, bool isFloat, int volume)
    {
        int width = bits / 8;
        for (int i = 0; i + width <= samples.Length; i += width)
        {
            if (isFloat)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(BitConverter.ToSingle(samples, i) * volume / 100f), 0, samples, i, 4);
            }
            else if (width == 1)
            {
                // 8-bit samples are unsigned around 128.
                samples[i] = (byte)(128 + (samples[i] - 128) * volume / 100);
            }
            else
            {
                // Samples are little-endian, so byte b supplies bits 8*b upward.
                long value = 0;
                for (int b = 0; b < width; b++) value |= (long)samples[i + b] << (8 * b);
                // Sign-extends the value: a 16-bit 0xFFFF is shifted left 48 bits, then
                // arithmetically right 48 bits, giving -1.
                value = (value << (64 - bits)) >> (64 - bits);
                // Integer division truncates toward zero, so -1001 at 50% becomes -500.
                value = value * volume / 100;
                // Only the low width bytes are written back, which keeps a negative result in
                // two's complement.
                for (int b = 0; b < width; b++) samples[i + b] = (byte)(value >> (8 * b));
            }
        }
    }
}
