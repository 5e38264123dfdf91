/*
 * Taskbar flash notifications. ShellFlashWatcher is a hidden window registered as a shell hook
 * window: Windows sends it the "SHELLHOOK" message, and for HSHELL_FLASH it raises FlashReceived on
 * the thread that created it (the UI thread) with the flashing window and its process. It
 * initialises at once; IsAvailable and FailureReason tell whether that worked, and TryInitialize
 * retries. ShellHookRegistration is the program's IShellHookRegistration over user32; a test may
 * hand in its own. StopFlashing ends a window's taskbar flash (FlashWindowEx FLASHW_STOP).
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public sealed class FlashEventArgs : EventArgs
{
    private readonly IntPtr windowHandle;
    private readonly int processId;

    public FlashEventArgs(IntPtr windowHandle, int processId)
    {
        this.windowHandle = windowHandle;
        this.processId = processId;
    }

    public IntPtr WindowHandle { get { return windowHandle; } }
    public int ProcessId { get { return processId; } }
}

internal sealed class ShellHookRegistration : IShellHookRegistration
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessageW(string name);

    [DllImport("user32.dll")]
    private static extern bool RegisterShellHookWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool DeregisterShellHookWindow(IntPtr window);

    public int RegisterMessage()
    {
        // Windows gives the same id for the same name, and 0 means it failed, which is also what a
        // thrown exception becomes here.
        try { return RegisterWindowMessageW("SHELLHOOK"); }
        catch { return 0; }
    }

    public bool RegisterWindow(IntPtr window)
    {
        try { return RegisterShellHookWindow(window); }
        catch { return false; }
    }

    public void DeregisterWindow(IntPtr window)
    {
        try { DeregisterShellHookWindow(window); }
        catch { }
    }
}

/// <summary>
/// Messages for the hidden window arrive in WndProc on the thread that created its handle; the
/// watcher owns that handle and the shell hook registration until Dispose.
/// </summary>
public sealed class ShellFlashWatcher : NativeWindow, IDisposable
{
    /// <summary>
    /// Compared with the low 16 bits of the message's wParam, which carry the shell event code.
    /// </summary>
    private const int HSHELL_FLASH = 0x8006;
    private const uint FLASHW_STOP = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    private readonly IShellHookRegistration registration;
    /// <summary>
    /// Windows assigns this id at run time, so it cannot be a constant; it is set only once
    /// registration has succeeded.
    /// </summary>
    private int shellHookMessage;
    private bool registered;
    private bool disposed;
    private string failureReason;

    public event EventHandler<FlashEventArgs> FlashReceived;

    public ShellFlashWatcher()
        : this(new ShellHookRegistration())
    {
    }

    public ShellFlashWatcher(IShellHookRegistration registration)
    {
        this.registration = registration;
        // Failure does not throw; callers read IsAvailable and FailureReason and may call
        // TryInitialize again.
        TryInitialize();
    }

    public bool IsAvailable { get { return registered && !disposed; } }

    /// <summary>
    /// Null while the watcher works; otherwise why it could not register.
    /// </summary>
    public string FailureReason { get { return failureReason; } }

    /// <summary>
    /// Returns false after Dispose and true at once when already registered, so repeated calls do
    /// no harm.
    /// </summary>
    public bool TryInitialize()
    {
        if (disposed) return false;
        if (registered) return true;
        try
        {
            if (Handle == IntPtr.Zero)
            {
                // The default parameters have no visible style, so the window is never shown; a
                // later retry reuses this handle.
                CreateParams parameters = new CreateParams();
                parameters.Caption = "";
                CreateHandle(parameters);
            }
            int message = registration.RegisterMessage();
            if (message == 0)
            {
                failureReason = "Windows did not register the SHELLHOOK message.";
                return false;
            }
            if (!registration.RegisterWindow(Handle))
            {
                failureReason = "Windows did not register the shell hook window.";
                return false;
            }
            // The message id and the flag are set together, only after both steps succeeded, which
            // WndProc relies on.
            shellHookMessage = message;
            registered = true;
            failureReason = null;
            return true;
        }
        catch (Exception exception)
        {
            failureReason = "The shell hook window could not be created: " + exception.Message;
            return false;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // Checking registered first keeps a zero shellHookMessage from matching any message before
        // registration.
        if (registered && m.Msg == shellHookMessage && (m.WParam.ToInt64() & 0xFFFF) == HSHELL_FLASH)
        {
            IntPtr window = m.LParam;
            TaskbarWindowInfo info = TaskbarWindowInfo.Read(window);
            // Copied to a local so a handler removed between the check and the call does not leave
            // a null delegate.
            EventHandler<FlashEventArgs> handler = FlashReceived;
            // TaskbarWindowInfo.Read gives null for a window that is already gone, and the event
            // then reports process id 0.
            if (handler != null) handler(this, new FlashEventArgs(window, info == null ? 0 : info.ProcessId));
            return;
        }
        base.WndProc(ref m);
    }

    public static void StopFlashing(IntPtr window)
    {
        if (window == IntPtr.Zero) return;
        try
        {
            FLASHWINFO info = new FLASHWINFO();
            // FlashWindowEx needs cbSize set to the struct size; the count and timeout stay zero.
            info.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
            info.hwnd = window;
            info.dwFlags = FLASHW_STOP;
            FlashWindowEx(ref info);
        }
        catch { }
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set first so a later TryInitialize refuses to register again.
        disposed = true;
        if (registered)
        {
            registered = false;
            // Deregistered before the handle is destroyed, since the registration names that
            // handle.
            try { registration.DeregisterWindow(Handle); }
            catch { }
        }
        try
        {
            if (Handle != IntPtr.Zero) DestroyHandle();
        }
        catch { }
    }
}
