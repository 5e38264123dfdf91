/*
 * Captures a window region as a background unit of work. WindowCaptureRequest checks that the
 * window still belongs to the expected process, captures the region and, depending on the purpose,
 * fills a CaptureSample with a difference, fingerprint or brightness spread. The request disposes
 * its own baseline after Execute, whatever the outcome. The sample owns its frame until TakeFrame
 * hands it out.
 */
using System;
using System.Drawing;

internal sealed class CaptureSample : IDisposable
{
    public Bitmap Frame;
    public double Difference;
    public double Spread;
    public ulong Fingerprint;
    public long CapturedTimestamp;
    public bool Minimized;

    /// <summary>
    /// Transfers ownership: afterwards Dispose leaves the bitmap alone, so the caller must dispose
    /// it.
    /// </summary>
    public Bitmap TakeFrame()
    {
        Bitmap frame = Frame;
        Frame = null;
        return frame;
    }

    public void Dispose()
    {
        Bitmap frame = Frame;
        Frame = null;
        if (frame != null)
        {
            try { frame.Dispose(); }
            catch { }
        }
    }
}

// Owns the baseline bitmap it is given.
internal sealed class WindowCaptureRequest : IDisposable
{
    private readonly IntPtr window;
    private readonly int processId;
    private readonly long processStartUtcTicks;
    private readonly Rectangle region;
    private readonly CapturePurpose purpose;
    private Bitmap baseline;

    public WindowCaptureRequest(
        IntPtr window,
        int processId,
        long processStartUtcTicks,
        Rectangle region,
        CapturePurpose purpose,
        Bitmap ownedBaseline)
    {
        this.window = window;
        this.processId = processId;
        this.processStartUtcTicks = processStartUtcTicks;
        this.region = region;
        this.purpose = purpose;
        this.baseline = ownedBaseline;
    }

    /// <summary>
    /// A matching process id alone is not enough, because ids can be reused after a restart, so the
    /// start time must match as well. Non-positive ticks mean no identity was recorded, and the
    /// capture is refused. GetProcessById throws when no such process exists, and that also ends
    /// the capture.
    /// </summary>
    private void ValidateOwner()
    {
        if (processStartUtcTicks <= 0)
        {
            throw new System.InvalidOperationException(
                "Windows could not verify the selected application's process identity. Image capture was skipped.");
        }
        if (!WindowCaptureTools.WindowMatchesProcess(window, processId))
        {
            throw new System.InvalidOperationException(
                "The selected window changed while its image was being captured.");
        }
        using (System.Diagnostics.Process owner =
                   System.Diagnostics.Process.GetProcessById(processId))
        {
            if (owner.HasExited
                || owner.StartTime.ToUniversalTime().Ticks != processStartUtcTicks)
            {
                throw new System.InvalidOperationException(
                    "The selected window changed while its image was being captured.");
            }
        }
    }

    /// <summary>
    /// The owner is checked before and after each capture, so a frame taken while the window
    /// changed hands is rejected. Health takes two frames 350 ms apart and measures motion between
    /// them plus the first frame's spread. Monitoring compares against the baseline, which must
    /// match the region's size. Any failure disposes the sample, and finally disposes the request,
    /// so a second Monitoring call finds a null baseline and throws.
    /// </summary>
    public CaptureSample Execute()
    {
        CaptureSample sample = new CaptureSample();
        try
        {
            ValidateOwner();
            sample.Minimized = WindowTools.IsMinimized(window);
            sample.Frame = WindowCaptureTools.CaptureRegion(window, region);
            // Set after the first capture; for Health it is replaced after the second capture.
            sample.CapturedTimestamp =
                System.Diagnostics.Stopwatch.GetTimestamp();
            ValidateOwner();
            if (purpose == CapturePurpose.Health)
            {
                System.Threading.Thread.Sleep(350);
                using (Bitmap second = WindowCaptureTools.CaptureRegion(window, region))
                {
                    ValidateOwner();
                    sample.Difference = CaptureImageAnalysis.Difference(
                        sample.Frame,
                        second);
                    sample.Spread = WindowCaptureTools.BrightnessSpread(sample.Frame);
                    sample.CapturedTimestamp =
                        System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }
            else if (purpose == CapturePurpose.Monitoring)
            {
                sample.Difference = CaptureImageAnalysis.Difference(
                    baseline,
                    sample.Frame);
                sample.Fingerprint = CaptureImageAnalysis.Fingerprint(sample.Frame);
            }
            else
            {
                sample.Spread = WindowCaptureTools.BrightnessSpread(sample.Frame);
            }
            return sample;
        }
        catch
        {
            sample.Dispose();
            throw;
        }
        finally
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        Bitmap ownedBaseline = baseline;
        baseline = null;
        if (ownedBaseline != null)
        {
            try { ownedBaseline.Dispose(); }
            catch { }
        }
    }
}
