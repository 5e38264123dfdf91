/*
 * Takes the picture of a window region for the visual detectors. CaptureRegion asks the window to
 * draw itself (PrintWindow with PW_RENDERFULLCONTENT), so a covered window still gives its own
 * content; when that fails or gives a near-black frame it copies the region from the screen
 * instead. The region is relative to the top-left corner of WindowTools.GetWindowRectangle, and
 * the result is a 24bpp RGB bitmap of exactly the region's size. Failures throw with an English
 * message for the user. BrightnessSpread is the standard deviation of the pixels' brightness (below
 * 2.0 the area is blank). WindowMatchesProcess checks a window's owner; it runs on the capture
 * worker thread and keeps no state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public static class WindowCaptureTools
{
    private const int PW_RENDERFULLCONTENT = 2;

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr window, IntPtr hdc, int flags);

    public static Bitmap CaptureRegion(IntPtr window, Rectangle region)
    {
        if (window == IntPtr.Zero)
        {
            throw new InvalidOperationException("The selected application's main window is not available yet.");
        }
        if (region.Width <= 0 || region.Height <= 0)
        {
            throw new InvalidOperationException("The selected area must be inside the application's window.");
        }
        Rectangle windowRect = WindowTools.GetWindowRectangle(window);
        if (windowRect.IsEmpty)
        {
            throw new InvalidOperationException(
                "Windows could not read the selected application's window position. Restore its window, wait until it has opened, then try again.");
        }
        Bitmap frame = PrintRegion(window, windowRect.Size, region);
        if (frame != null)
        {
            bool black;
            try { black = CaptureImageAnalysis.IsNearBlack(frame); }
            catch { black = true; }
            if (!black) return frame;
            frame.Dispose();
        }
        frame = new Bitmap(region.Width, region.Height, PixelFormat.Format24bppRgb);
        try
        {
            using (Graphics graphics = Graphics.FromImage(frame))
            {
                graphics.CopyFromScreen(windowRect.X + region.X, windowRect.Y + region.Y, 0, 0, region.Size);
            }
            return frame;
        }
        catch
        {
            frame.Dispose();
            throw new InvalidOperationException("Windows could not capture the selected application's window.");
        }
    }

    /// <summary>
    /// The window's own drawing of the region, or null when Windows cannot give it. Parts of the
    /// region outside the window stay black.
    /// </summary>
    private static Bitmap PrintRegion(IntPtr window, Size windowSize, Rectangle region)
    {
        Bitmap whole = null;
        Bitmap frame = null;
        try
        {
            whole = new Bitmap(windowSize.Width, windowSize.Height, PixelFormat.Format32bppRgb);
            bool printed;
            using (Graphics graphics = Graphics.FromImage(whole))
            {
                IntPtr hdc = graphics.GetHdc();
                try { printed = PrintWindow(window, hdc, PW_RENDERFULLCONTENT); }
                finally { graphics.ReleaseHdc(hdc); }
            }
            if (!printed) return null;
            frame = new Bitmap(region.Width, region.Height, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(frame))
            {
                graphics.Clear(Color.Black);
                graphics.DrawImage(whole, new Rectangle(0, 0, region.Width, region.Height), region, GraphicsUnit.Pixel);
            }
            Bitmap result = frame;
            frame = null;
            return result;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (frame != null) frame.Dispose();
            if (whole != null) whole.Dispose();
        }
    }

    public static double BrightnessSpread(Bitmap bitmap)
    {
        int width = bitmap.Width;
        int height = bitmap.Height;
        if (width <= 0 || height <= 0) return 0;
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            byte[] row = new byte[width * 4];
            double sum = 0;
            double sumOfSquares = 0;
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, row.Length);
                for (int x = 0; x < row.Length; x += 4)
                {
                    double brightness = 0.114 * row[x] + 0.587 * row[x + 1] + 0.299 * row[x + 2];
                    sum += brightness;
                    sumOfSquares += brightness * brightness;
                }
            }
            double count = (double)width * height;
            double mean = sum / count;
            return Math.Sqrt(Math.Max(0.0, sumOfSquares / count - mean * mean));
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    public static bool WindowMatchesProcess(IntPtr window, int processId)
    {
        if (processId <= 0) return false;
        TaskbarWindowInfo info = TaskbarWindowInfo.Read(window);
        return info != null && info.ProcessId == processId;
    }
}
