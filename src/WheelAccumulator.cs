/*
 * Turns raw mouse wheel deltas into scroll distances. A whole notch is 120 units; smaller deltas
 * from high-resolution wheels are kept until they add up to a notch. Wheel up (a positive delta)
 * scrolls toward the top, so it gives a negative distance. PageDistance sizes one notch from the
 * visible page for the scrolling page canvases and GqnVScrollBar's page wheel mode.
 */
using System;

public sealed class WheelAccumulator {
    private const int WHEEL_DELTA = 120;
    /// <summary>
    /// Delta below one whole notch, carried to the next Step.
    /// </summary>
    private int remainder;

    /// <summary>
    /// Returns minus the whole notches times distancePerNotch, or 0 until a whole notch has
    /// built up. For example, two deltas of -60 with 48 per notch give 0, then 48.
    /// </summary>
    public int Step(int wheelDelta, int distancePerNotch) {
        remainder += wheelDelta;
        int notches = remainder / WHEEL_DELTA;
        remainder -= notches * WHEEL_DELTA;
        return -notches * distancePerNotch;
    }

    /// <summary>
    /// A fifth of the visible page, at most 96 px so tall windows do not jump, and at least 1.
    /// For example, a LargeChange of 500 gives 100, capped to 96.
    /// </summary>
    public static int PageDistance(int largeChange) {
        return Math.Max(1, Math.Min(96, largeChange / 5));
    }
}
