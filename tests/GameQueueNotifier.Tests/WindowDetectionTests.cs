// Jobs 14-19: taskbar flash detection and its rules, window capture and the region picker. Window
// messages go through the real message pump: user32 PostMessage on Windows, Mono's own PostMessage
// (internal, reached by reflection) here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Covers the flash policy's pure rules, ShellFlashWatcher with a fake registration, and two
/// capture helpers: the brightness measure and the region picker, which is driven by posted mouse
/// and key messages.
/// </summary>
public class WindowDetectionTests
{
    /// <summary>
    /// The message id the fake registration hands out; the watcher reacts only to this id.
    /// </summary>
    private const int ShellHookMessage = 0xC0DE;

    /// <summary>
    /// Records every window registered and deregistered, and lets a test choose the message id
    /// returned and whether registration succeeds.
    /// </summary>
    private sealed class FakeRegistration : IShellHookRegistration
    {
        public int Message = ShellHookMessage;
        public bool Accept = true;
        public List<IntPtr> Registered = new List<IntPtr>();
        public List<IntPtr> Deregistered = new List<IntPtr>();
        public int RegisterMessage() { return Message; }
        public bool RegisterWindow(IntPtr window) { Registered.Add(window); return Accept; }
        public void DeregisterWindow(IntPtr window) { Deregistered.Add(window); }
    }

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    private static void Deliver(IntPtr window, int message, int wParam, int lParam)
    {
        try
        {
            // user32 PostMessage queues the message for the window's thread. Where user32 has no
            // such entry point, the exception switches to Mono's XplatUI.PostMessage.
            PostMessage(window, message, new IntPtr(wParam), new IntPtr(lParam));
        }
        catch (EntryPointNotFoundException)
        {
            Assembly forms = typeof(Form).Assembly;
            // XplatUI takes the message as its internal Msg enum, so the overload is looked up by
            // that parameter type and the int is converted with Enum.ToObject.
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo post = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                new Type[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            post.Invoke(null, new object[] { window, Enum.ToObject(msg, message), new IntPtr(wParam), new IntPtr(lParam) });
        }
        // Posted messages are handled only by the message loop, so DoEvents runs it before the
        // caller checks the result.
        Application.DoEvents();
    }

    private static TaskbarWindowInfo Window(int processId)
    {
        // Only the process id matters to the policy, so nothing else is set.
        TaskbarWindowInfo info = new TaskbarWindowInfo();
        info.ProcessId = processId;
        return info;
    }

    [Fact]
    public void FlashMatchesOnlyWhenBothWindowsBelongToTheWatchedProcess()
    {
        // Both windows must be non-null and belong to the watched process id, here 42.
        Assert.True(TaskbarFlashPolicy.Matches(42, Window(42), Window(42)));
        Assert.False(TaskbarFlashPolicy.Matches(42, Window(42), Window(7)));
        Assert.False(TaskbarFlashPolicy.Matches(42, Window(7), Window(42)));
        Assert.False(TaskbarFlashPolicy.Matches(42, null, Window(42)));
        Assert.False(TaskbarFlashPolicy.Matches(42, Window(42), null));
    }

    [Fact]
    public void MonitoringNeedsTheWatcherOnlyWhenAnEnabledStageUsesTheFlash()
    {
        // All flags true allow monitoring. With the first flag false, the rest set as (true,
        // false, false) or (false, true, true) refuse, while only the third or only the fourth set
        // allows.
        Assert.True(TaskbarFlashPolicy.CanStartMonitoring(true, true, true, true));
        Assert.False(TaskbarFlashPolicy.CanStartMonitoring(false, true, false, false));
        Assert.False(TaskbarFlashPolicy.CanStartMonitoring(false, false, true, true));
        Assert.True(TaskbarFlashPolicy.CanStartMonitoring(false, false, false, true));
        Assert.True(TaskbarFlashPolicy.CanStartMonitoring(false, false, true, false));
    }

    [Fact]
    public void ShellFlashReachesFlashReceivedAndDisposeDeregisters()
    {
        FakeRegistration registration = new FakeRegistration();
        ShellFlashWatcher watcher = new ShellFlashWatcher(registration);
        List<FlashEventArgs> flashes = new List<FlashEventArgs>();
        watcher.FlashReceived += delegate(object sender, FlashEventArgs e) { flashes.Add(e); };
        Assert.True(watcher.IsAvailable);
        Assert.Null(watcher.FailureReason);
        IntPtr handle = watcher.Handle;
        // Building the watcher registers its own window exactly once, and Handle returns that
        // window.
        Assert.Equal(new IntPtr[] { handle }, registration.Registered.ToArray());

        // A window-activated code, and a flash code under another message id, must both be
        // ignored.
        Deliver(handle, ShellHookMessage, 0x0004, 1234); // HSHELL_WINDOWACTIVATED
        Deliver(handle, ShellHookMessage + 1, 0x8006, 1234);
        Assert.Empty(flashes);
        // Only the HSHELL_FLASH code under the registered id raises FlashReceived, with lParam
        // taken as the flashing window.
        Deliver(handle, ShellHookMessage, 0x8006, 1234); // HSHELL_FLASH
        FlashEventArgs flash = Assert.Single(flashes);
        Assert.Equal(new IntPtr(1234), flash.WindowHandle);
        // 1234 is no window, so it has no process: no watched process can match it.
        Assert.Equal(0, flash.ProcessId);

        watcher.Dispose();
        Assert.False(watcher.IsAvailable);
        // Dispose makes the watcher unavailable and deregisters the same handle.
        Assert.Equal(new IntPtr[] { handle }, registration.Deregistered.ToArray());
    }

    [Fact]
    public void FailedRegistrationIsReportedAndCanBeRetried()
    {
        FakeRegistration registration = new FakeRegistration();
        registration.Message = 0;
        // A zero message id means the message could not be registered, so the watcher stops before
        // registering a window and keeps a failure reason.
        ShellFlashWatcher watcher = new ShellFlashWatcher(registration);
        Assert.False(watcher.IsAvailable);
        Assert.NotNull(watcher.FailureReason);
        Assert.Empty(registration.Registered);

        registration.Message = ShellHookMessage;
        registration.Accept = false;
        // A refused window registration also fails with a reason. TryInitialize can be called
        // again after either kind of failure.
        Assert.False(watcher.TryInitialize());
        Assert.NotNull(watcher.FailureReason);

        registration.Accept = true;
        Assert.True(watcher.TryInitialize());
        Assert.True(watcher.IsAvailable);
        // Success clears the failure reason.
        Assert.Null(watcher.FailureReason);
        watcher.Dispose();
        // RegisterWindow was called twice, but Dispose deregisters only once.
        Assert.Single(registration.Deregistered);
    }

    [Fact]
    public void BrightnessSpreadSeparatesBlankFromVariedAreas()
    {
        using (Bitmap bitmap = new Bitmap(20, 10, PixelFormat.Format24bppRgb))
        {
            using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.FromArgb(90, 90, 90));
            // A single grey fill gives a spread under 2. Whitening the left half, 10 by 10 pixels,
            // pushes it over 50.
            Assert.True(WindowCaptureTools.BrightnessSpread(bitmap) < 2.0);
            using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.FillRectangle(Brushes.White, 0, 0, 10, 10);
            Assert.True(WindowCaptureTools.BrightnessSpread(bitmap) > 50.0);
        }
    }

    [Fact]
    public void RegionPickerReturnsTheDraggedRectangleAndCancelsOnEscape()
    {
        using (RegionPicker picker = new RegionPicker("Drag", new Rectangle(10, 10, 300, 200)))
        {
            picker.Show();
            Application.DoEvents();
            // lParam packs y in the high word and x in the low word, so (30 << 16) | 20 is x 20, y
            // 30. wParam 1 marks the left button as held.
            Deliver(picker.Handle, 0x0201, 1, (30 << 16) | 20); // WM_LBUTTONDOWN at (20, 30)
            Deliver(picker.Handle, 0x0200, 1, (90 << 16) | 120); // WM_MOUSEMOVE
            Deliver(picker.Handle, 0x0202, 0, (90 << 16) | 120); // WM_LBUTTONUP
            Assert.Equal(DialogResult.OK, picker.DialogResult);
            // The drag from (20, 30) to (120, 90) is 100 by 60. Selection is in screen
            // coordinates, offset by the picker's Left and Top.
            Assert.Equal(new Rectangle(picker.Left + 20, picker.Top + 30, 100, 60), picker.Selection);
        }
        using (RegionPicker picker = new RegionPicker("Drag", new Rectangle(10, 10, 300, 200)))
        {
            picker.Show();
            Application.DoEvents();
            // Escape ends the picker with Cancel and no selection.
            Deliver(picker.Handle, 0x0100, (int)Keys.Escape, 0); // WM_KEYDOWN
            Assert.Equal(DialogResult.Cancel, picker.DialogResult);
            Assert.True(picker.Selection.IsEmpty);
        }
    }
}
