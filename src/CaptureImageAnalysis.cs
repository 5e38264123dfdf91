/*
 * Supplies the screenshot comparison pieces: a hysteresis detector that turns a numeric difference
 * into one-shot signals, a single-slot queue that runs one capture at a time on a background
 * thread with a timeout, and pixel routines for mean RGB difference, a near-black test and a
 * 64-bit FNV-1a fingerprint. Each pixel routine locks the bitmap in its own format, copies one row
 * at a time into a managed buffer and unlocks in finally. The queue's owner calls TryStart, then
 * Poll repeatedly until it stops reporting Running or TimedOut.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Holds a single latched flag. Reset(true) starts latched, so the first observations cannot signal
/// until the difference has dropped into the re-arm band.
/// </summary>
public sealed class VisualChangeDetector
{
    public bool IsLatched { get; private set; }

    public void Reset(bool requireBaseline)
    {
        IsLatched = requireBaseline;
    }

    // A latched detector ignores threshold crossings until the difference has fallen
    // below a lower hysteresis band. An unchanged browsing screen therefore cannot
    // repeat, while a return to normal still re-arms detection.
    public VisualObservation Observe(
        double difference,
        double threshold,
        bool signalAllowed)
    {
        if (IsLatched)
        {
            // Example with threshold 10 while latched: difference 5.5 re-arms (5.5 <= 5.5),
            // difference 6 stays latched and returns None; after re-arming, a later 10 signals and
            // latches again.
            if (difference <= threshold * 0.55d)
            {
                IsLatched = false;
                return VisualObservation.Rearmed;
            }
            return VisualObservation.None;
        }

        // When signalAllowed is false the detector stays armed, so a crossing that was suppressed
        // still signals on a later observation if the difference remains at or above the
        // threshold.
        if (signalAllowed && difference >= threshold)
        {
            IsLatched = true;
            return VisualObservation.Signal;
        }

        return VisualObservation.None;
    }
}

/// <summary>
/// Runs at most one work item at a time on a background thread. T must be disposable because
/// results nobody receives, after a timeout, Invalidate or Dispose, are disposed by the queue. A
/// timed-out item keeps the slot until its thread has ended, so TryStart refuses new work instead
/// of piling threads behind a hung capture.
/// </summary>
public sealed class CaptureWorkQueue<T> : IDisposable where T : class, IDisposable
{
    /// <summary>
    /// All fields are read and written under sync. Discard means the result must never be
    /// delivered; Finished means the worker has stored or dropped its outcome.
    /// </summary>
    private sealed class WorkItem
    {
        public long StartedAt;
        public Thread Worker;
        public bool Finished;
        public bool Discard;
        public bool TimedOut;
        public T Result;
        public string Error;
    }

    private readonly object sync = new object();
    private readonly int timeoutMilliseconds;
    /// <summary>
    /// The second constructor accepts any millisecond clock; the first uses a Stopwatch-based one
    /// that does not follow wall-clock changes.
    /// </summary>
    private readonly Func<long> clockMilliseconds;
    private WorkItem active;
    private bool disposed;

    public CaptureWorkQueue(int timeoutMilliseconds)
        : this(timeoutMilliseconds, MonotonicMilliseconds)
    {
    }

    public CaptureWorkQueue(int timeoutMilliseconds, Func<long> clockMilliseconds)
    {
        if (timeoutMilliseconds <= 0)
        {
            throw new ArgumentOutOfRangeException("timeoutMilliseconds");
        }
        if (clockMilliseconds == null)
        {
            throw new ArgumentNullException("clockMilliseconds");
        }

        this.timeoutMilliseconds = timeoutMilliseconds;
        this.clockMilliseconds = clockMilliseconds;
    }

    /// <summary>
    /// Also frees a discarded item whose thread has ended, disposing its result outside the lock so
    /// a slow Dispose never holds up other callers.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            T disposable;
            bool busy;
            lock (sync)
            {
                disposable = ReleaseDiscardedFinishedLocked();
                busy = active != null;
            }
            DisposeSafely(disposable);
            return busy;
        }
    }

    public bool TryStart(Func<T> work)
    {
        if (work == null)
        {
            throw new ArgumentNullException("work");
        }

        T disposable;
        // The first lock frees a discarded, finished slot and disposes its result outside the
        // lock; the second lock then checks the slot again before starting work.
        lock (sync)
        {
            disposable = ReleaseDiscardedFinishedLocked();
        }
        DisposeSafely(disposable);

        ThreadStart runner = null;
        lock (sync)
        {
            // Nothing new starts after Dispose or while any item, including one that has timed
            // out, still holds the slot.
            if (disposed || active != null)
            {
                return false;
            }

            WorkItem item = new WorkItem();
            // StartedAt is set before the thread starts, so thread startup counts toward the
            // timeout.
            item.StartedAt = clockMilliseconds();
            active = item;
            try
            {
                runner = delegate { Run(item, work); };
                Thread worker = new Thread(runner);
                worker.IsBackground = true;
                worker.Name = "GQN capture worker";
                item.Worker = worker;
                worker.Start();
                return true;
            }
            catch (Exception)
            {
                // If creating or starting the thread throws, the slot is cleared so a later
                // TryStart can succeed.
                if (Object.ReferenceEquals(active, item))
                {
                    active = null;
                }
                return false;
            }
        }
    }

    public CaptureWorkStatus Poll(out T result, out string error)
    {
        result = null;
        error = null;
        T disposable = null;
        CaptureWorkStatus status;
        lock (sync)
        {
            WorkItem item = active;
            if (item == null)
            {
                return CaptureWorkStatus.Idle;
            }

            // The timeout is only checked when polled, and crossing it marks the item discarded,
            // so its eventual result is disposed rather than returned. Example: timeout 3000,
            // started at 1000, polled at 4000 gives 3000 >= 3000, so TimedOut.
            if (!item.TimedOut
                && clockMilliseconds() - item.StartedAt >= timeoutMilliseconds)
            {
                item.TimedOut = true;
                item.Discard = true;
            }
            // Run sets Finished while its thread is still alive, so the slot is freed only once
            // the thread has truly exited; until then a finished item still reports Running or
            // TimedOut.
            if (!item.Finished || item.Worker.IsAlive)
            {
                return item.TimedOut
                    ? CaptureWorkStatus.TimedOut
                    : CaptureWorkStatus.Running;
            }

            active = null;
            // A discarded or disposed item hands nothing out: its result is disposed and the
            // status is TimedOut if it had timed out, otherwise Idle.
            if (item.Discard || disposed)
            {
                disposable = item.Result;
                item.Result = null;
                status = item.TimedOut
                    ? CaptureWorkStatus.TimedOut
                    : CaptureWorkStatus.Idle;
            }
            else
            {
                result = item.Result;
                item.Result = null;
                error = item.Error;
                // Failed means the work threw; work that returns null without throwing gives
                // Completed with a null result.
                status = error == null
                    ? CaptureWorkStatus.Completed
                    : CaptureWorkStatus.Failed;
            }
        }

        DisposeSafely(disposable);
        return status;
    }

    /// <summary>
    /// Marks the current item discarded. If it has already finished, its result is disposed now;
    /// the slot is freed here only when the thread has exited, otherwise a later IsBusy, TryStart
    /// or Poll frees it.
    /// </summary>
    public void Invalidate()
    {
        T disposable = null;
        lock (sync)
        {
            WorkItem item = active;
            if (item == null)
            {
                return;
            }

            item.Discard = true;
            if (item.Finished)
            {
                disposable = item.Result;
                item.Result = null;
                if (!item.Worker.IsAlive)
                {
                    active = null;
                }
            }
        }
        DisposeSafely(disposable);
    }

    /// <summary>
    /// Repeated calls do nothing. A worker that is still running is not stopped; Run disposes its
    /// result when it finishes.
    /// </summary>
    public void Dispose()
    {
        T disposable = null;
        lock (sync)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            WorkItem item = active;
            if (item != null)
            {
                item.Discard = true;
                if (item.Finished)
                {
                    disposable = item.Result;
                    item.Result = null;
                    if (!item.Worker.IsAlive)
                    {
                        active = null;
                    }
                }
            }
        }
        DisposeSafely(disposable);
    }

    /// <summary>
    /// Worker thread body. The work runs outside the lock, and an exception becomes a message
    /// string instead of escaping the thread.
    /// </summary>
    private void Run(WorkItem item, Func<T> work)
    {
        T capturedValue = null;
        string capturedError = null;
        try
        {
            capturedValue = work();
        }
        catch (Exception ex)
        {
            try
            {
                // Reading Message is guarded too, so an exception from an overridden Message
                // property cannot escape the background thread.
                capturedError = ex.Message;
            }
            catch (Exception)
            {
                capturedError = "Capture worker failed.";
            }
        }

        bool stored = false;
        lock (sync)
        {
            // A result finished after a discard or Dispose is never stored; the code below
            // disposes it instead.
            if (!item.Discard && !disposed)
            {
                item.Result = capturedValue;
                item.Error = capturedError;
                item.Finished = true;
                stored = true;
            }
        }
        if (stored)
        {
            return;
        }

        // A timed-out owner may already have been replaced. Release its own retained
        // resources and mark its private storage finished without overwriting successors.
        DisposeSafely(capturedValue);
        lock (sync)
        {
            item.Finished = true;
        }
    }

    /// <summary>
    /// The caller must hold sync; the returned result is disposed by the caller outside the lock. A
    /// finished item that was not discarded is left for Poll to deliver.
    /// </summary>
    private T ReleaseDiscardedFinishedLocked()
    {
        WorkItem item = active;
        if (item == null || !item.Discard || !item.Finished || item.Worker.IsAlive)
        {
            return null;
        }

        T disposable = item.Result;
        item.Result = null;
        active = null;
        return disposable;
    }

    private static void DisposeSafely(T value)
    {
        if (value == null)
        {
            return;
        }
        try
        {
            value.Dispose();
        }
        catch (Exception)
        {
            // Disposal of an abandoned capture must never crash the UI or watcher thread.
        }
    }

    private static long MonotonicMilliseconds()
    {
        // Stopwatch.Frequency is ticks per second, so ticks times 1000 divided by it gives
        // milliseconds.
        return (long)(
            Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }
}

public static class CaptureImageAnalysis
{
    /// <summary>
    /// Standard 64-bit FNV-1a offset basis and prime.
    /// </summary>
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    private static int BytesPerPixel(Bitmap bitmap, string parameter)
    {
        if (bitmap == null)
        {
            throw new ArgumentNullException(parameter);
        }
        PixelFormat format = bitmap.PixelFormat;
        // 24-bit pixels take 3 bytes and 32-bit pixels take 4. Every routine here reads only the
        // first three bytes of each pixel (blue, green, red in memory order), so the alpha or
        // padding byte never counts.
        if (format == PixelFormat.Format24bppRgb)
        {
            return 3;
        }
        if (format == PixelFormat.Format32bppRgb
            || format == PixelFormat.Format32bppArgb)
        {
            return 4;
        }
        throw new ArgumentException(
            "Expected a 24-bit RGB or 32-bit RGB/ARGB bitmap.",
            parameter);
    }

    private static int RowLength(Bitmap bitmap, int bytesPerPixel)
    {
        // Checked arithmetic makes an oversized width throw OverflowException instead of wrapping
        // to a short row length.
        return checked(bitmap.Width * bytesPerPixel);
    }

    private static void ValidateRows(BitmapData data, int rowLength)
    {
        // Stride is negative for bottom-up layouts, so its magnitude is compared. Example: a
        // 100-pixel 24-bit row needs 300 bytes, so a stride of 300 or -300 passes and 200 fails.
        if (data.Scan0 == IntPtr.Zero || Math.Abs((long)data.Stride) < rowLength)
        {
            throw new ArgumentException(
                "The bitmap has an invalid row layout.");
        }
    }

    private static IntPtr RowAddress(BitmapData data, int row)
    {
        // Row times a possibly negative stride walks bottom-up layouts correctly; the sum is
        // checked in 64 bits, then narrowed to int on a 32-bit process for the IntPtr constructor.
        long raw = checked(data.Scan0.ToInt64() + ((long)row * data.Stride));
        return IntPtr.Size == 4 ? new IntPtr((int)raw) : new IntPtr(raw);
    }

    /// <summary>
    /// Returns the mean absolute difference per colour channel, from 0 to 255. The two bitmaps may
    /// differ in format, since each uses its own bytes per pixel. Example: a 2x1 pair with one
    /// pixel equal and the other off by 30 in each channel totals 90, and 90 / (2 * 1 * 3) = 15.
    /// </summary>
    public static double Difference(Bitmap baseline, Bitmap current)
    {
        int baselineComponents = BytesPerPixel(baseline, "baseline");
        int currentComponents = BytesPerPixel(current, "current");
        int width = baseline.Width;
        int height = baseline.Height;
        if (width != current.Width || height != current.Height)
        {
            throw new ArgumentException(
                "Bitmap dimensions must match.",
                "current");
        }
        // The same instance is identical by definition and would otherwise be locked twice.
        if (Object.ReferenceEquals(baseline, current))
        {
            return 0;
        }

        int baselineRowLength = RowLength(baseline, baselineComponents);
        int currentRowLength = RowLength(current, currentComponents);
        byte[] baselineRow = new byte[baselineRowLength];
        byte[] currentRow = new byte[currentRowLength];
        Rectangle area = new Rectangle(0, 0, width, height);
        BitmapData baselineData = null;
        BitmapData currentData = null;
        try
        {
            baselineData = baseline.LockBits(
                area,
                ImageLockMode.ReadOnly,
                baseline.PixelFormat);
            ValidateRows(baselineData, baselineRowLength);
            currentData = current.LockBits(
                area,
                ImageLockMode.ReadOnly,
                current.PixelFormat);
            ValidateRows(currentData, currentRowLength);

            long totalDifference = 0;
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(
                    RowAddress(baselineData, y),
                    baselineRow,
                    0,
                    baselineRowLength);
                Marshal.Copy(
                    RowAddress(currentData, y),
                    currentRow,
                    0,
                    currentRowLength);
                for (int x = 0; x < width; x++)
                {
                    int baselineOffset = x * baselineComponents;
                    int currentOffset = x * currentComponents;
                    totalDifference += Math.Abs(
                        baselineRow[baselineOffset] - currentRow[currentOffset]);
                    totalDifference += Math.Abs(
                        baselineRow[baselineOffset + 1]
                            - currentRow[currentOffset + 1]);
                    totalDifference += Math.Abs(
                        baselineRow[baselineOffset + 2]
                            - currentRow[currentOffset + 2]);
                }
            }

            return totalDifference / (double)((long)width * height * 3);
        }
        finally
        {
            // The nested finally still unlocks the baseline when unlocking the current bitmap
            // throws.
            try
            {
                if (currentData != null)
                {
                    current.UnlockBits(currentData);
                }
            }
            finally
            {
                if (baselineData != null)
                {
                    baseline.UnlockBits(baselineData);
                }
            }
        }
    }

    /// <summary>
    /// True only when every pixel has blue, green and red all at 3 or below; it returns false at
    /// the first brighter pixel without scanning the rest.
    /// </summary>
    public static bool IsNearBlack(Bitmap bitmap)
    {
        int components = BytesPerPixel(bitmap, "bitmap");
        int width = bitmap.Width;
        int height = bitmap.Height;
        int rowLength = RowLength(bitmap, components);
        byte[] row = new byte[rowLength];
        BitmapData data = null;
        try
        {
            data = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                bitmap.PixelFormat);
            ValidateRows(data, rowLength);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(
                    RowAddress(data, y),
                    row,
                    0,
                    rowLength);
                for (int x = 0; x < width; x++)
                {
                    int offset = x * components;
                    if (row[offset] > 3
                        || row[offset + 1] > 3
                        || row[offset + 2] > 3)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        finally
        {
            if (data != null)
            {
                bitmap.UnlockBits(data);
            }
        }
    }

    /// <summary>
    /// One FNV-1a step, XOR then multiply, relying on unchecked arithmetic to wrap modulo 2^64.
    /// </summary>
    private static ulong HashByte(ulong hash, byte value)
    {
        return (hash ^ value) * FnvPrime;
    }

    /// <summary>
    /// Feeds the four bytes of the value, lowest byte first.
    /// </summary>
    private static ulong HashDimension(ulong hash, int dimension)
    {
        for (int shift = 0; shift < 32; shift += 8)
        {
            hash = HashByte(hash, (byte)((uint)dimension >> shift));
        }
        return hash;
    }

    /// <summary>
    /// Hashes width and height, then each pixel's red, green and blue bytes in row order. Alpha and
    /// padding are skipped, so 24-bit and 32-bit copies of the same picture give the same value.
    /// Equal values mean identical pixels with high probability, not certainty.
    /// </summary>
    public static ulong Fingerprint(Bitmap bitmap)
    {
        int components = BytesPerPixel(bitmap, "bitmap");
        int width = bitmap.Width;
        int height = bitmap.Height;
        int rowLength = RowLength(bitmap, components);
        byte[] row = new byte[rowLength];
        ulong hash = HashDimension(HashDimension(FnvOffset, width), height);
        BitmapData data = null;
        try
        {
            data = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                bitmap.PixelFormat);
            ValidateRows(data, rowLength);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(
                    RowAddress(data, y),
                    row,
                    0,
                    rowLength);
                for (int x = 0; x < width; x++)
                {
                    int offset = x * components;
                    hash = HashByte(hash, row[offset + 2]);
                    hash = HashByte(hash, row[offset + 1]);
                    hash = HashByte(hash, row[offset]);
                }
            }
            return hash;
        }
        finally
        {
            if (data != null)
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
