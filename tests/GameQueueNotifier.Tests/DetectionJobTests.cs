// Jobs 14-18, then the visual detector and capture queue rules they rest on. No process has a main
// window here: this test process is selected as the game, and reflection stands in only for what a
// window capture or a detection signal would hand on.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

public class DetectionJobTests
{
    /// <summary>
    /// MainForm's fields and methods used here are private instance members, so every reflection
    /// helper passes these flags.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// The value of the visual detection choice as it appears in detectorCombo and in the saved
    /// profile.
    /// </summary>
    private const string Visual = "Window Region Change (Background)";

    private static T Get<T>(MainForm form, string field) { return (T)typeof(MainForm).GetField(field, Private).GetValue(form); }
    private static void Set(MainForm form, string field, object value) { typeof(MainForm).GetField(field, Private).SetValue(form, value); }
    private static object Call(MainForm form, string method, params object[] args) { return typeof(MainForm).GetMethod(method, Private).Invoke(form, args); }
    /// <summary>
    /// Timestamps are Stopwatch ticks, so moving one into the past subtracts seconds times
    /// Stopwatch.Frequency. Back(form, "firstStageTimestamp", 100) makes Stage 1 look 100 s old.
    /// </summary>
    private static void Back(MainForm form, string timestamp, int seconds) { Set(form, timestamp, Get<long>(form, timestamp) - seconds * Stopwatch.Frequency); }
    /// <summary>
    /// Tests read the auto-saved profiles.json raw and look for JSON fragments in it.
    /// </summary>
    private static string Profiles(MainFormHarness harness) { return File.ReadAllText(Path.Combine(harness.AppDirectory, "profiles.json")); }

    private static void Choose(ComboBox combo, string value)
    {
        // Matches on UiChoice.Value, not the displayed text. If no item matches, the selection is
        // left as it was.
        foreach (object item in combo.Items) if (((UiChoice)item).Value == value) combo.SelectedItem = item;
    }

    /// <summary>Adds this process to the application list as RefreshProcessList would, and selects it.</summary>
    private static MainForm SelectGame(MainFormHarness harness, string detectionMode)
    {
        // Opens the form only if the test has not already done so, so a test may open and inspect
        // it first.
        if (harness.Form == null) harness.Open();
        // This test process stands in as the game; its Process object is disposed once SelectGame
        // returns.
        using (Process self = Process.GetCurrentProcess()) harness.SelectGame(self);
        Choose(Get<ComboBox>(harness.Form, "detectorCombo"), detectionMode);
        return harness.Form;
    }

    /// <summary>The area as the region picker saves it, and the frame a finished capture hands on.</summary>
    private static void CaptureBaseline(MainForm form, Rectangle area)
    {
        // Stores the area, then saves the profile through its event handler, whose (sender,
        // EventArgs) signature is why the form is passed as sender.
        Set(form, "relativeScreenRegion", area);
        Call(form, "AutoSaveCurrentProfile", form, EventArgs.Empty);
        Assembly program = typeof(MainForm).Assembly;
        // CaptureUiContext is a private nested type, and CapturePurpose and CaptureSample are
        // non-public types of the program assembly, so all are built by reflection. The true
        // argument lets Activator use a non-public constructor.
        object context = Activator.CreateInstance(typeof(MainForm).GetNestedType("CaptureUiContext", BindingFlags.NonPublic), true);
        context.GetType().GetField("Purpose").SetValue(context, Enum.Parse(program.GetType("CapturePurpose"), "Stage1Baseline"));
        object sample = Activator.CreateInstance(program.GetType("CaptureSample"), true);
        // The frame is a blank 24-bit bitmap the size of the area, so the resulting baseline has
        // the area's dimensions.
        sample.GetType().GetField("Frame").SetValue(sample, new Bitmap(area.Width, area.Height, PixelFormat.Format24bppRgb));
        Call(form, "ApplyCapturedBaseline", context, sample);
    }

    [Fact]
    public void DetectionMethodEnablesTheAreaControlsAndIsSaved()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            MainForm form = harness.Open();
            // A freshly opened form starts with a threshold of 8.0.
            Assert.Equal(8.0m, Get<NumericUpDown>(form, "thresholdNumeric").Value);
            SelectGame(harness, "Taskbar Flash");
            Button area = harness.Find<Button>("Choose Area to Monitor");
            // With Taskbar Flash neither the area picker nor the capture test is enabled.
            Assert.False(area.Enabled || harness.Find<Button>("Run capture test").Enabled);
            Choose(Get<ComboBox>(form, "detectorCombo"), Visual);
            Assert.True(area.Enabled && harness.Find<Button>("Run capture test").Enabled);
            // The mode is saved under DetectionMode as soon as it changes.
            Assert.Contains("\"DetectionMode\":\"" + Visual + "\"", Profiles(harness));
        }
    }

    [Fact]
    public void BaselineIsSavedAsPngForItsAreaAndReloadsWithTheGame()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            MainForm form = SelectGame(harness, Visual);
            CaptureBaseline(form, new Rectangle(10, 20, 40, 30));
            Assert.Contains("Baseline captured successfully.", harness.LogText());
            string png = Assert.Single(Directory.GetFiles(Path.Combine(harness.AppDirectory, "baselines")));
            // The file name ends with the area as x_y_width_height, here 10, 20, 40 and 30.
            Assert.EndsWith("__auto__stage1__area_10_20_40_30.png", png);

            ComboBox processes = Get<ComboBox>(form, "processCombo");
            object game = processes.SelectedItem;
            // Moving the selection away and back reloads the game's profile and with it the PNG
            // baseline. Its 40×30 size shows it came from the saved area.
            processes.SelectedIndex = 0;
            processes.SelectedItem = game;
            Assert.Contains("Loaded saved Stage 1 baseline.", harness.LogText());
            Assert.Equal(new Size(40, 30), Get<Bitmap>(form, "baselineBitmap").Size);
        }
    }

    [Fact]
    public void CaptureTestReportsTheMissingWindow()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            MainForm form = SelectGame(harness, Visual);
            // A 20×20 area is set directly, with no baseline taken.
            Set(form, "relativeScreenRegion", new Rectangle(0, 0, 20, 20));
            harness.Find<Button>("Settings").PerformClick();
            harness.Find<Button>("Run capture test").PerformClick();
            // Window messages are pumped for 300 ms so the capture attempt can run and report.
            MainFormHarness.Pump(300);
            // This process has no main window, so exactly one dialog appears and the health label
            // reports the window as unavailable.
            Assert.Contains("The selected application's main window is not available yet.", Assert.Single(harness.DialogTexts));
            Assert.NotNull(harness.Find<Label>("Capture health: window unavailable"));
        }
    }

    [Fact]
    public void MonitoringStartsOnTheVisualDetectorAndStops()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            MainForm form = SelectGame(harness, Visual);
            CaptureBaseline(form, new Rectangle(0, 0, 16, 16));
            harness.Find<Button>("START MONITORING").PerformClick();
            // After 800 ms of pumping no dialog has appeared, the screen timer is running and the
            // detector choice is locked.
            MainFormHarness.Pump(800);
            Assert.Empty(harness.DialogTexts);
            Assert.Contains("Monitoring started using " + Visual + ".", harness.LogText());
            Assert.True(Get<Timer>(form, "screenTimer").Enabled);
            Assert.False(Get<ComboBox>(form, "detectorCombo").Enabled);
            // STOP undoes each of these: the timer stops, START is enabled again, and the last log
            // line reports the stop.
            harness.Find<Button>("STOP").PerformClick();
            Assert.False(Get<Timer>(form, "screenTimer").Enabled);
            Assert.True(harness.Find<Button>("START MONITORING").Enabled);
            Assert.EndsWith("Monitoring stopped.", harness.LogText().TrimEnd());
        }
    }

    [Fact]
    public void Stage2IsAcceptedOnlyInsideItsWindowAfterStage1()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            MainForm form = SelectGame(harness, Visual);
            harness.Find<CheckBox>("Use a second detection stage").Checked = true;
            CaptureBaseline(form, new Rectangle(0, 0, 16, 16));
            harness.Find<Button>("START MONITORING").PerformClick();
            // HandleDetection is invoked directly, with the same IntPtr.Zero and false arguments
            // for every signal here.
            Action signal = delegate { Call(form, "HandleDetection", IntPtr.Zero, false); };

            signal();
            Assert.Contains("Stage 1 triggered.", harness.LogText());
            // Straight after Stage 1, a second signal is refused because of the 45 s minimum gap.
            signal();
            Assert.Contains("Detection ignored: 0 s after Stage 1 (minimum is 45 s).", harness.LogText());
            // Aging Stage 1 by 100 s puts the next signal inside the accepted window, so it
            // completes Stage 2.
            Back(form, "firstStageTimestamp", 100);
            signal();
            Assert.Contains("Stage 2 triggered.", harness.LogText());

            // After the final stage a new Stage 1 needs 10 s; a Stage 2 past the maximum is late.
            Back(form, "lastAcceptedTimestamp", 20);
            // With the last accepted event 20 s old, past the 10 s pause, this signal starts a new
            // Stage 1 and the form waits for Stage 2.
            signal();
            Assert.True(Get<bool>(form, "waitingForSecondStage"));
            Back(form, "firstStageTimestamp", 301);
            // Stage 1 is now 301 s old, so the signal is logged as a late Stage 2 and the form
            // returns to Stage 1 without counting it.
            signal();
            Assert.Contains("Ignored a late Stage 2 event and returned to Stage 1.", harness.LogText());
            Assert.False(Get<bool>(form, "waitingForSecondStage"));
        }
    }

    [Fact]
    public void Stage2InAnotherApplicationDropsTheGamesStage2AreaAndNeedsItsOwn()
    {
        using (MainFormHarness harness = new MainFormHarness())
        {
            // Stage 1 uses Taskbar Flash and Stage 2 the visual detector.
            MainForm form = SelectGame(harness, "Taskbar Flash");
            harness.Find<CheckBox>("Use a second detection stage").Checked = true;
            Choose(Get<ComboBox>(form, "stage2DetectionCombo"), Visual);
            CheckBox separate = harness.Find<CheckBox>("Use a different monitored area for Stage 2");
            // Because Stage 1 is not visual, Stage 2 needs its own area, so the separate-area box
            // is checked and locked.
            Assert.True(separate.Checked && !separate.Enabled);
            // The Stage 2 area as the picker leaves it, chosen on the game's window.
            Set(form, "relativeStage2ScreenRegion", new Rectangle(5, 5, 30, 30));
            // Records which process the Stage 2 area belongs to, using the form's own method for
            // the name it expects.
            Set(form, "stage2VisualConfiguredProcessName", Call(form, "DesiredStage2VisualProcessName"));

            harness.Find<CheckBox>("Use a different application for Stage 2").Checked = true;
            ComboBox application = Get<ComboBox>(form, "stage2ApplicationCombo");
            application.Text = @"C:\Games\Other.exe";
            // The edit and validate handlers are called directly because no user input reaches the
            // combo in a test.
            Call(form, "OnStage2ApplicationTextEdited", application, EventArgs.Empty);
            Call(form, "OnStage2ApplicationNameValidated", application, EventArgs.Empty);
            // Validation reduces the typed path to the bare process name "Other". The Stage 2
            // area, chosen on the game's window, is cleared.
            Assert.Equal("Other", application.Text);
            Assert.Equal(Rectangle.Empty, Get<Rectangle>(form, "relativeStage2ScreenRegion"));
            // Both Stage 2 names are saved as "Other".
            Assert.Contains("\"Stage2ProcessName\":\"Other\"", Profiles(harness));
            Assert.Contains("\"Stage2VisualProcessName\":\"Other\"", Profiles(harness));
        }
    }

    [Fact]
    public void VisualDetectorSignalsOnceAndReArmsOnlyNearTheBaseline()
    {
        using (Bitmap baseline = new Bitmap(20, 20, PixelFormat.Format24bppRgb))
        using (Bitmap queue = new Bitmap(20, 20, PixelFormat.Format32bppArgb))
        {
            using (Graphics graphics = Graphics.FromImage(baseline)) graphics.Clear(Color.FromArgb(90, 90, 90));
            using (Graphics graphics = Graphics.FromImage(queue)) { graphics.Clear(Color.FromArgb(90, 90, 90)); graphics.FillRectangle(Brushes.White, 0, 0, 10, 10); }
            // Compares a 24-bit bitmap with a 32-bit ARGB one. 100 of the 400 pixels rise from 90
            // to 255, and the expected 41.25 equals that 165-level rise averaged over all 400
            // pixels.
            double changed = CaptureImageAnalysis.Difference(baseline, queue);
            Assert.Equal(41.25, changed, 6);

            VisualChangeDetector detector = new VisualChangeDetector();
            // After Reset(true) the first large change gives None, and a zero difference then
            // re-arms the detector.
            detector.Reset(true);
            Assert.Equal(VisualObservation.None, detector.Observe(changed, 8.0, true));
            Assert.Equal(VisualObservation.Rearmed, detector.Observe(CaptureImageAnalysis.Difference(baseline, baseline), 8.0, true));
            // With false as the last argument the change gives no signal. The detector stays
            // armed, since the next call with true signals.
            Assert.Equal(VisualObservation.None, detector.Observe(changed, 8.0, false));
            Assert.Equal(VisualObservation.Signal, detector.Observe(changed, 8.0, true));
            // After one signal, the same change gives nothing until the detector is re-armed.
            Assert.Equal(VisualObservation.None, detector.Observe(changed, 8.0, true));
            // With threshold 10, 5.6 does not re-arm but 5.5 does, and a difference exactly at the
            // threshold signals.
            Assert.Equal(VisualObservation.None, detector.Observe(5.6, 10.0, true));
            Assert.Equal(VisualObservation.Rearmed, detector.Observe(5.5, 10.0, true));
            Assert.Equal(VisualObservation.Signal, detector.Observe(10.0, 10.0, true));
        }
    }

    private sealed class Frame : IDisposable
    {
        public bool Disposed;
        public void Dispose() { Disposed = true; }
    }

    private static CaptureWorkStatus Wait(CaptureWorkQueue<Frame> queue, out Frame result, out string error)
    {
        CaptureWorkStatus status;
        while ((status = queue.Poll(out result, out error)) == CaptureWorkStatus.Running) Thread.Sleep(5);
        return status;
    }

    [Fact]
    public void CaptureQueueHandsOnOneOutcomeAndDisposesTimedOutOrStaleFrames()
    {
        long now = 1000;
        // Timeout 2000 on a clock the test sets through now, so timing follows the values assigned
        // to now, not real time.
        using (CaptureWorkQueue<Frame> queue = new CaptureWorkQueue<Frame>(2000, delegate { return now; }))
        {
            Frame result; string error;
            Assert.Equal(CaptureWorkStatus.Idle, queue.Poll(out result, out error));
            // An exception thrown by the work becomes a Failed outcome carrying its message.
            Assert.True(queue.TryStart(delegate { throw new InvalidOperationException("The selected window changed."); }));
            Assert.Equal(CaptureWorkStatus.Failed, Wait(queue, out result, out error));
            Assert.Equal("The selected window changed.", error);

            ManualResetEvent release = new ManualResetEvent(false);
            Frame late = new Frame();
            Assert.True(queue.TryStart(delegate { release.WaitOne(); return late; }));
            // Started at 1000, so at 2999 only 1999 units have passed and it is Running; at 3000
            // exactly 2000 have passed and it is TimedOut.
            now = 2999;
            Assert.Equal(CaptureWorkStatus.Running, queue.Poll(out result, out error));
            now = 3000;
            Assert.Equal(CaptureWorkStatus.TimedOut, queue.Poll(out result, out error));
            // The hung capture keeps its slot, so no second thread piles up behind it.
            Assert.False(queue.TryStart(delegate { return new Frame(); }));
            // Released, the hung work finishes after its timeout, so the queue disposes its frame
            // and returns to Idle instead of handing it on.
            release.Set();
            while (queue.IsBusy) Thread.Sleep(5);
            Assert.Equal(CaptureWorkStatus.Idle, queue.Poll(out result, out error));
            Assert.True(late.Disposed);

            // A finished capture that a new baseline or area made stale is dropped unread.
            Frame stale = new Frame();
            // The worker records its thread so the test can Join it, which makes sure the capture
            // has finished before Invalidate.
            Thread worker = null;
            Assert.True(queue.TryStart(delegate { worker = Thread.CurrentThread; return stale; }));
            while (Volatile.Read(ref worker) == null) Thread.Sleep(5);
            worker.Join();
            // Invalidate disposes the finished frame, and the next poll reports Idle.
            queue.Invalidate();
            Assert.True(stale.Disposed);
            Assert.Equal(CaptureWorkStatus.Idle, queue.Poll(out result, out error));

            Frame frame = new Frame();
            Assert.True(queue.TryStart(delegate { return frame; }));
            Assert.Equal(CaptureWorkStatus.Completed, Wait(queue, out result, out error));
            // A completed capture hands over the same frame undisposed; from then on the caller
            // owns it.
            Assert.True(result == frame && !frame.Disposed);
        }
    }
}
