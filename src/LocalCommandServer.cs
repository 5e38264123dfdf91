/*
 * The receiving end of the local command channel: a background thread that listens on this
 * program's named pipe, learns each connecting peer's process id from the system, asks
 * authenticate what kind of peer it is, refuses Untrusted peers, reads one frame, hands the
 * decoded envelope to onCommand and answers the peer with its result (one byte, 1 or 0).
 * LastError holds the last failure, "" after a served connection; Dispose stops the thread.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

public sealed class LocalCommandServer : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

    private readonly Func<int, LocalCommandPeerKind> authenticate;
    private readonly Func<LocalCommandEnvelope, LocalCommandPeerKind, bool> onCommand;
    private readonly string pipeName;
    private readonly ManualResetEvent stopping = new ManualResetEvent(false);
    private readonly object gate = new object();
    private NamedPipeServerStream current;
    private Thread thread;
    private volatile string lastError = "";

    public LocalCommandServer(
        Func<int, LocalCommandPeerKind> authenticate,
        Func<LocalCommandEnvelope, LocalCommandPeerKind, bool> onCommand)
    {
        this.authenticate = authenticate;
        this.onCommand = onCommand;
        // Senders address the copy by its executable, which is this assembly.
        pipeName = LocalCommandChannel.PipeName(typeof(LocalCommandServer).Assembly.Location);
    }

    public string LastError
    {
        get { return lastError; }
    }

    public void Start()
    {
        lock (gate)
        {
            if (thread != null || stopping.WaitOne(0)) return;
            thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Name = "GQN local commands";
            thread.Start();
        }
    }

    private void Listen()
    {
        while (!stopping.WaitOne(0))
        {
            NamedPipeServerStream pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                lock (gate)
                {
                    if (stopping.WaitOne(0)) return;
                    current = pipe;
                }
                IAsyncResult pending = pipe.BeginWaitForConnection(null, null);
                if (WaitHandle.WaitAny(new WaitHandle[] { stopping, pending.AsyncWaitHandle }) == 0) return;
                pipe.EndWaitForConnection(pending);
                Serve(pipe);
            }
            catch (Exception ex)
            {
                lastError = ex.GetType().Name + ": " + ex.Message;
                // A pipe that cannot be created is tried again after a pause, not in a busy loop.
                stopping.WaitOne(250);
            }
            finally
            {
                lock (gate) { current = null; }
                if (pipe != null) pipe.Dispose();
            }
        }
    }

    private void Serve(NamedPipeServerStream pipe)
    {
        uint peer = 0;
        try
        {
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out peer)) peer = 0;
        }
        catch
        {
            peer = 0;
        }
        LocalCommandPeerKind kind = peer > 0 && peer <= int.MaxValue ? authenticate((int)peer) : LocalCommandPeerKind.Untrusted;
        bool accepted = false;
        if (kind == LocalCommandPeerKind.Untrusted)
        {
            lastError = "Refused a command from untrusted process " + peer + ".";
        }
        else
        {
            string frame = LocalCommandChannel.ReadFrame(pipe);
            LocalCommandEnvelope envelope;
            if (frame == null || !LocalCommandChannel.TryDecode(frame, out envelope))
            {
                lastError = "Refused a malformed command from process " + peer + ".";
            }
            else
            {
                accepted = onCommand(envelope, kind);
                lastError = "";
            }
        }
        pipe.WriteByte(accepted ? (byte)1 : (byte)0);
        pipe.Flush();
        // Waiting for the peer to close keeps the answer from being dropped with the pipe.
        try { pipe.ReadByte(); }
        catch { }
    }

    public void Dispose()
    {
        Thread listening;
        lock (gate)
        {
            stopping.Set();
            if (current != null)
            {
                try { current.Dispose(); }
                catch { }
            }
            listening = thread;
        }
        if (listening != null && listening != Thread.CurrentThread) listening.Join(2000);
    }
}
