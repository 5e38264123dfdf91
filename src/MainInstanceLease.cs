/*
 * The single-instance lease: a lock on the first byte of a lock file named after this copy's
 * executable in the user's temp folder (not the program's folder, so that a copy in a read-only
 * folder still starts and shows its storage warning), held until Dispose. A file lock holds
 * across processes on Windows and under Mono alike, and the system releases it when its holder
 * ends. IsOwner is false when another process holds it; the constructor throws when the lock file
 * cannot be opened at all.
 */
using System;
using System.IO;

public sealed class MainInstanceLease : IDisposable
{
    private FileStream stream;

    public MainInstanceLease()
    {
        string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameQueueNotifier.exe");
        string path = Path.Combine(Path.GetTempPath(), LocalCommandChannel.PipeName(exePath) + ".lock");
        FileStream opened = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            opened.Lock(0, 1);
            stream = opened;
        }
        catch (IOException)
        {
            opened.Dispose();
        }
    }

    public bool IsOwner
    {
        get { return stream != null; }
    }

    public void Dispose()
    {
        FileStream held = stream;
        stream = null;
        if (held == null) return;
        try { held.Unlock(0, 1); }
        catch { }
        held.Dispose();
    }
}
