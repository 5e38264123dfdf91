/*
 * The local command channel between copies of the program. Encode writes a LocalCommandEnvelope as
 * deterministic JSON (fixed key order), and TryDecode accepts only that exact form: protocol 2, a
 * plain request id, every command field with its type and range, at most 8192 bytes. TrySend
 * carries one envelope over the named pipe of the copy that runs a given executable and reports
 * whether that copy accepted it. IsApplicationProcess tells whether a process runs a given
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class LocalCommandChannel
{
    private const int ProtocolVersion = 2;
    private const int MaxFrameBytes = 8192;

    public static string Encode(LocalCommandEnvelope envelope)
    {
        if (envelope == null || envelope.Command == null) throw new ArgumentNullException("envelope");
        GameLaunchCommand command = envelope.Command;
        Dictionary<string, object> body = new Dictionary<string, object>();
        body.Add("ProcessName", command.ProcessName);
        body.Add("ProcessId", command.ProcessId);
        body.Add("StartUtcTicks", command.StartUtcTicks);
        body.Add("ExecutablePath", command.ExecutablePath);
        body.Add("AutoMonitor", command.AutoMonitor);
        body.Add("StartMinimized", command.StartMinimized);
        body.Add("MuteGameOnLaunch", command.MuteGameOnLaunch);
        body.Add("ActivateOnly", command.ActivateOnly);
        Dictionary<string, object> root = new Dictionary<string, object>();
        root.Add("Protocol", envelope.Protocol);
        root.Add("RequestId", envelope.RequestId);
        root.Add("Command", body);
        return new JavaScriptSerializer().Serialize(root);
    }

    /// <summary>
    /// False for anything but a frame that Encode itself would write for a valid envelope.
    /// </summary>
    public static bool TryDecode(string text, out LocalCommandEnvelope envelope)
    {
        envelope = null;
        if (text == null || Encoding.UTF8.GetByteCount(text) > MaxFrameBytes) return false;
        try
        {
            Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            if (root == null || root.Count != 3) return false;
            Dictionary<string, object> body = Field(root, "Command") as Dictionary<string, object>;
            string requestId = Field(root, "RequestId") as string;
            if (!(Field(root, "Protocol") is int) || (int)root["Protocol"] != ProtocolVersion) return false;
            if (body == null || body.Count != 8 || !IsRequestId(requestId)) return false;
            object pid = Field(body, "ProcessId");
            object ticks = Field(body, "StartUtcTicks");
            string name = Field(body, "ProcessName") as string;
            object path = Field(body, "ExecutablePath");
            if (!(pid is int) || (int)pid < 0 || name == null || name.Length > 260) return false;
            if (!(ticks is int || ticks is long) || Convert.ToInt64(ticks) < 0 || Convert.ToInt64(ticks) > DateTime.MaxValue.Ticks) return false;
            if (path != null && !(path is string)) return false;
            GameLaunchCommand command = new GameLaunchCommand
            {
                ProcessName = name,
                ProcessId = (int)pid,
                StartUtcTicks = Convert.ToInt64(ticks),
                ExecutablePath = (string)path,
                AutoMonitor = Flag(body, "AutoMonitor"),
                StartMinimized = Flag(body, "StartMinimized"),
                MuteGameOnLaunch = Flag(body, "MuteGameOnLaunch"),
                ActivateOnly = Flag(body, "ActivateOnly")
            };
            // Only an activate-only command may come without a game name.
            if (!command.ActivateOnly && string.IsNullOrWhiteSpace(name)) return false;
            LocalCommandEnvelope result = new LocalCommandEnvelope { Protocol = ProtocolVersion, RequestId = requestId, Command = command };
            // Any other spelling of the same values (spacing, key order, escapes) is refused.
            if (!string.Equals(Encode(result), text, StringComparison.Ordinal)) return false;
            envelope = result;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static object Field(Dictionary<string, object> values, string key)
    {
        object value;
        if (!values.TryGetValue(key, out value)) throw new FormatException(key);
        return value;
    }

    private static bool Flag(Dictionary<string, object> values, string key)
    {
        object value = Field(values, key);
        if (!(value is bool)) throw new FormatException(key);
        return (bool)value;
    }

    private static bool IsRequestId(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 64) return false;
        foreach (char c in value)
        {
            if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '-' || c == '_')) return false;
        }
        return true;
    }

    /// <summary>
    /// The pipe of the copy that runs serverExePath for this user; the path is compared ignoring
    /// case, as Windows paths are.
    /// </summary>
    internal static string PipeName(string serverExePath)
    {
        string key = ProgramIdentity.NormalizePath(serverExePath).ToUpperInvariant() + "|" + Environment.UserName;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            return "GQN-" + BitConverter.ToString(hash, 0, 16).Replace("-", "");
        }
    }

    /// <summary>
    /// Sends the command under one new request id, retrying that id until waitMs has passed;
    /// true only when the server answered within that time that it accepted the command.
    /// </summary>
    public static bool TrySend(GameLaunchCommand command, string serverExePath, int waitMs)
    {
        if (command == null || ProgramIdentity.NormalizePath(serverExePath).Length == 0) return false;
        LocalCommandEnvelope envelope = new LocalCommandEnvelope { RequestId = Guid.NewGuid().ToString("N"), Command = command };
        byte[] frame;
        try
        {
            frame = Encoding.UTF8.GetBytes(Encode(envelope));
        }
        catch
        {
            return false;
        }
        string name = PipeName(serverExePath);
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            int remaining = waitMs - (int)clock.ElapsedMilliseconds;
            if (remaining <= 0) return false;
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    pipe.Connect(remaining);
                    WriteFrame(pipe, frame);
                    byte[] answer = new byte[1];
                    IAsyncResult read = pipe.BeginRead(answer, 0, 1, null, null);
                    if (!read.AsyncWaitHandle.WaitOne(Math.Max(0, waitMs - (int)clock.ElapsedMilliseconds))) return false;
                    if (pipe.EndRead(read) == 1 && answer[0] == 1) return true;
                }
            }
            catch { }
            remaining = waitMs - (int)clock.ElapsedMilliseconds;
            if (remaining <= 0) return false;
            Thread.Sleep(Math.Min(100, remaining));
        }
    }

    /// <summary>
    /// A frame is its length as four little-endian bytes, then that many bytes of UTF-8 JSON.
    /// </summary>
    internal static void WriteFrame(Stream stream, byte[] frame)
    {
        byte[] data = new byte[frame.Length + 4];
        BitConverter.GetBytes(frame.Length).CopyTo(data, 0);
        if (!BitConverter.IsLittleEndian) Array.Reverse(data, 0, 4);
        frame.CopyTo(data, 4);
        stream.Write(data, 0, data.Length);
        stream.Flush();
    }

    /// <summary>
    /// Null when the stream ends early or the length is outside 1..MaxFrameBytes.
    /// </summary>
    internal static string ReadFrame(Stream stream)
    {
        byte[] header = ReadExactly(stream, 4);
        if (header == null) return null;
        if (!BitConverter.IsLittleEndian) Array.Reverse(header);
        int length = BitConverter.ToInt32(header, 0);
        if (length <= 0 || length > MaxFrameBytes) return null;
        byte[] body = ReadExactly(stream, length);
        return body == null ? null : new UTF8Encoding(false, true).GetString(body);
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n <= 0) return null;
            read += n;
        }
        return buffer;
    }

    public static bool IsApplicationProcess(int processId, string exePath)
    {
        string expected = ProgramIdentity.NormalizePath(exePath);
        if (processId <= 0 || expected.Length == 0) return false;
        try
        {
            using (Process process = Process.GetProcessById(processId))
            {
                return string.Equals(ProgramIdentity.FromProcess(process), expected, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            return false;
        }
    }
}
