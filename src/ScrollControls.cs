/*
 * Provides three controls that work as a set. GqnVScrollBar paints its own track and thumb and
 * turns mouse, wheel, keyboard and accessibility input into a clamped Value; it raises Scroll only
 * for those user-driven changes. SilentReadOnlyRichTextBox drops editing keys while ReadOnly is
 * set. GqnTextScrollBinding joins any TextBoxBase to a GqnVScrollBar. Text-control events queue
 * one deferred sync, which reads line counts through Win32 edit messages and pushes range and
 * position into the bar. Bar Scroll events go back to the text as EM_LINESCROLL, and the
 * applyingScroll flag plus Value's silent setter keep the two directions from feeding each other.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
/// <summary>
/// Value stays within [Minimum, MaxValue], where MaxValue is Maximum - LargeChange + 1. Maximum is
/// the last content index and LargeChange the page that is visible. For example, with Minimum 0,
/// Maximum 99 and LargeChange 10, Value runs from 0 to 90.
/// </summary>
public sealed class GqnVScrollBar : Control {
    private int minimum;
    private int maximum = 100;
    private int largeChange = 10;
    private int smallChange = 1;
    private int currentValue;
    /// <summary>
    /// Records the thread that built the control, so SetAccessiblePercentage can tell when a call
    /// arrives from a different thread and post it back.
    /// </summary>
    private readonly int accessibilityThreadId = Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// One instance per bar, so successive Step calls in OnMouseWheel all see this control's wheel
    /// deltas.
    /// </summary>
    private readonly WheelAccumulator wheelAccumulator = new WheelAccumulator();
    private Color trackColor = Color.FromArgb(20, 22, 26);
    private Color thumbColor = Color.FromArgb(73, 79, 91);
    private Color hotThumbColor = Color.FromArgb(78, 139, 235);
    private Color edgeColor = Color.FromArgb(64, 70, 82);
    private bool thumbHot;
    private bool dragging;
    /// <summary>
    /// Pointer distance below the thumb's top at the moment of pressing. Dragging keeps this
    /// offset, so the thumb does not jump to put its top under the cursor.
    /// </summary>
    private int dragOffset;
    /// <summary>
    /// Backing delegate for Scroll. SetValue fires it only when raiseScroll is true, which covers
    /// user input, not the public Value setter.
    /// </summary>
    private EventHandler scrolledEvent;

    public GqnVScrollBar() {
        // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer let OnPaint draw the whole
        // control into one buffer. ResizeRedraw repaints on resize because the thumb's geometry
        // depends on the size, and Selectable lets the bar take focus for the keyboard.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Width = 14;
        MinimumSize = new Size(12, 32);
        TabStop = true;
    }

    /// <summary>
    /// Raising Minimum past Maximum pulls Maximum up to match. Value is then reclamped silently,
    /// without raising Scroll.
    /// </summary>
    public int Minimum {
        get { return minimum; }
        set {
            minimum = value;
            if (maximum < minimum) maximum = minimum;
            ClampValue(false);
            Invalidate();
        }
    }

    /// <summary>
    /// A Maximum below Minimum is stored as Minimum, so the range is never negative.
    /// </summary>
    public int Maximum {
        get { return maximum; }
        set {
            maximum = Math.Max(minimum, value);
            ClampValue(false);
            Invalidate();
        }
    }

    /// <summary>
    /// LargeChange is at least 1 and shifts MaxValue, so Value is reclamped. With Maximum 99,
    /// raising LargeChange from 10 to 20 cuts a Value of 90 down to 80.
    /// </summary>
    public int LargeChange {
        get { return largeChange; }
        set {
            largeChange = Math.Max(1, value);
            ClampValue(false);
            Invalidate();
        }
    }

    /// <summary>
    /// SmallChange does not touch the range or the thumb, so it needs no clamp or repaint.
    /// </summary>
    public int SmallChange {
        get { return smallChange; }
        set { smallChange = Math.Max(1, value); }
    }

    /// <summary>
    /// The setter clamps but never raises Scroll, which lets the binding push positions in without
    /// looping back into the text.
    /// </summary>
    public int Value {
        get { return currentValue; }
        set { SetValue(value, false); }
    }

    /// <summary>
    /// When true, each wheel step is sized from LargeChange through WheelAccumulator.PageDistance;
    /// otherwise it uses SmallChange.
    /// </summary>
    public bool UsePageWheelDistance { get; set; }

    protected override AccessibleObject CreateAccessibilityInstance() {
        return new GqnVScrollBarAccessibleObject(this);
    }

    /// <summary>
    /// Gives the rounded position as a percentage of [minimum, MaxValue], using long arithmetic.
    /// For example, range 90 and position 45 give (4500 + 45) / 90 = 50. An empty range reports 0.
    /// </summary>
    private int AccessiblePercentage {
        get {
            long range = (long)MaxValue - minimum;
            if (range <= 0) return 0;
            long position = Math.Max(0, Math.Min(range, (long)currentValue - minimum));
            return (int)((position * 100L + range / 2) / range);
        }
    }

    /// <summary>
    /// Does the inverse of AccessiblePercentage and raises Scroll, so a screen reader that sets the
    /// value also moves the bound text. For example, range 90 at 50% gives (4500 + 50) / 100 = 45.
    /// </summary>
    private void SetAccessiblePercentage(int percentage) {
        if (IsDisposed || Disposing) return;
        // Calls from another thread are posted to the creating thread and run again there. Without
        // a handle they are dropped, and an InvalidOperationException from BeginInvoke is
        // swallowed.
        if (Thread.CurrentThread.ManagedThreadId != accessibilityThreadId) {
            if (!IsHandleCreated) return;
            try { BeginInvoke((MethodInvoker)delegate { SetAccessiblePercentage(percentage); }); }
            catch (InvalidOperationException) { }
            return;
        }
        // A disabled bar, or one with no scrollable range, ignores accessibility value changes.
        if (!Enabled) return;
        long range = (long)MaxValue - minimum;
        if (range <= 0) return;
        int normalized = Math.Max(0, Math.Min(100, percentage));
        int newValue = (int)(minimum + (range * normalized + 50L) / 100L);
        SetValue(newValue, true);
    }

    public void SetTheme(Color newTrackColor, Color newThumbColor, Color newHotThumbColor, Color newEdgeColor) {
        trackColor = newTrackColor;
        thumbColor = newThumbColor;
        hotThumbColor = newHotThumbColor;
        edgeColor = newEdgeColor;
        Invalidate();
    }

    /// <summary>
    /// Gives the largest Value at which a full LargeChange page still fits; it never falls below
    /// minimum.
    /// </summary>
    private int MaxValue { get { return Math.Max(minimum, maximum - largeChange + 1); } }

    private void ClampValue(bool raiseScroll) {
        SetValue(currentValue, raiseScroll);
    }

    /// <summary>
    /// Clamps the value first, so an unchanged result does nothing: no repaint, no event and no
    /// accessibility notice. Otherwise it repaints, raises Scroll if asked, then tells
    /// accessibility clients, but only while a live handle exists.
    /// </summary>
    private void SetValue(int value, bool raiseScroll) {
        int clamped = Math.Max(minimum, Math.Min(MaxValue, value));
        if (clamped == currentValue) return;
        currentValue = clamped;
        Invalidate();
        if (raiseScroll && scrolledEvent != null) scrolledEvent(this, EventArgs.Empty);
        if (IsHandleCreated && !IsDisposed && !Disposing) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
    }

    /// <summary>
    /// Both accessors rebuild the delegate and swap it in with a compare-exchange. They retry until
    /// the swap sees the same delegate they started from, so concurrent subscribers are not lost.
    /// </summary>
    public event EventHandler Scroll {
        add {
            EventHandler current = scrolledEvent;
            EventHandler observed;
            do {
                observed = current;
                EventHandler desired = (EventHandler)Delegate.Combine(observed, value);
                current = Interlocked.CompareExchange(ref scrolledEvent, desired, observed);
            } while ((object)current != (object)observed);
        }
        remove {
            EventHandler current = scrolledEvent;
            EventHandler observed;
            do {
                observed = current;
                EventHandler desired = (EventHandler)Delegate.Remove(observed, value);
                current = Interlocked.CompareExchange(ref scrolledEvent, desired, observed);
            } while ((object)current != (object)observed);
        }
    }

    /// <summary>
    /// Gives a track about 10 px wide, centered, with 4 px margins at top and bottom. Width 14
    /// gives inset 2 and width 10; width 12 gives inset 2 and width 8; width 20 gives inset 5 and
    /// width 10.
    /// </summary>
    private Rectangle TrackRectangle {
        get {
            int sideInset = Math.Max(2, (Width - 10) / 2);
            int trackWidth = Math.Max(6, Width - sideInset * 2);
            return new Rectangle(sideInset, 4, trackWidth, Math.Max(1, Height - 8));
        }
    }

    /// <summary>
    /// Sizes the thumb by the share of the range that is visible, with at least 36 px but no more
    /// than the track. Its top sits at Value's fraction of the travel. For example, a 200 px track,
    /// range 100 and LargeChange 10 give 20 px, raised to 36, leaving 164 px of travel; Value 45 of
    /// MaxValue 90 puts the top 82 px down.
    /// </summary>
    private Rectangle ThumbRectangle {
        get {
            Rectangle track = TrackRectangle;
            int range = Math.Max(1, maximum - minimum + 1);
            int visible = Math.Min(range, largeChange);
            int thumbHeight = (int)Math.Round(track.Height * ((double)visible / range));
            thumbHeight = Math.Max(36, thumbHeight);
            thumbHeight = Math.Min(track.Height, thumbHeight);
            int available = Math.Max(0, track.Height - thumbHeight);
            int maxValue = MaxValue;
            int y = track.Top;
            if (available > 0 && maxValue > minimum) {
                double fraction = (double)(currentValue - minimum) / (maxValue - minimum);
                y += (int)Math.Round(available * fraction);
            }
            return new Rectangle(track.Left, y, track.Width, thumbHeight);
        }
    }

    /// <summary>
    /// Paints in a fixed order: clear to the track colour, draw a one-pixel left edge, fill the
    /// rounded thumb (hot colour while hovered or dragged), then draw a focus rectangle when
    /// focused and enabled.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.Clear(trackColor);
        using (Pen leftEdge = new Pen(edgeColor)) e.Graphics.DrawLine(leftEdge, 0, 0, 0, Math.Max(0, Height - 1));
        Rectangle thumb = ThumbRectangle;
        if (thumb.Height <= 0 || thumb.Width <= 0) return;
        Color color = thumbHot || dragging ? hotThumbColor : thumbColor;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Keeps the corner radius between 2 and 5 px, and at most half the thumb width.
        int radius = Math.Max(2, Math.Min(5, thumb.Width / 2));
        using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRectangle(thumb, radius))
        using (Brush brush = new SolidBrush(color))
            e.Graphics.FillPath(brush, path);
        if (Focused && Enabled && ClientSize.Width > 2 && ClientSize.Height > 2) {
            Rectangle focus = Rectangle.Inflate(ClientRectangle, -1, -1);
            ControlPaint.DrawFocusRectangle(e.Graphics, focus, hotThumbColor, trackColor);
        }
    }

    /// <summary>
    /// Repaints so the focus rectangle appears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) {
        base.OnGotFocus(e);
        Invalidate();
    }

    /// <summary>
    /// Repaints so the focus rectangle disappears.
    /// </summary>
    protected override void OnLostFocus(EventArgs e) {
        base.OnLostFocus(e);
        Invalidate();
    }

    /// <summary>
    /// Traces four quarter-arcs clockwise from the top-left corner; CloseFigure and the arc joins
    /// supply the straight sides. The diameter is at least 1, so a zero radius still yields a valid
    /// arc.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundedRectangle(Rectangle rectangle, int radius) {
        System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
        int diameter = Math.Max(1, radius * 2);
        Rectangle arc = new Rectangle(rectangle.Left, rectangle.Top, diameter, diameter);
        path.AddArc(arc, 180, 90);
        arc.X = rectangle.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = rectangle.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = rectangle.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Any button takes focus, but only the left button acts. Pressing on the thumb starts a
    /// captured drag, and pressing above or below it pages by LargeChange and raises Scroll.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left) return;
        Rectangle thumb = ThumbRectangle;
        if (thumb.Contains(e.Location)) {
            dragging = true;
            thumbHot = true;
            dragOffset = e.Y - thumb.Top;
            Capture = true;
            Invalidate();
        } else if (e.Y < thumb.Top) {
            SetValue(currentValue - largeChange, true);
        } else if (e.Y > thumb.Bottom) {
            SetValue(currentValue + largeChange, true);
        }
    }

    /// <summary>
    /// While dragging, turns the thumb's new top back into a value, the inverse of ThumbRectangle,
    /// clamped to the track. For example, 164 px of travel and a top 82 px down give fraction 0.5,
    /// which is Value 45 when MaxValue is 90.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (dragging) {
            Rectangle track = TrackRectangle;
            Rectangle thumb = ThumbRectangle;
            int available = Math.Max(0, track.Height - thumb.Height);
            if (available > 0 && MaxValue > minimum) {
                int top = e.Y - dragOffset;
                top = Math.Max(track.Top, Math.Min(track.Top + available, top));
                double fraction = (double)(top - track.Top) / available;
                int value = minimum + (int)Math.Round(fraction * (MaxValue - minimum));
                SetValue(value, true);
            }
        } else {
            // Outside a drag, tracks hover and repaints only when the hot state flips.
            bool hot = ThumbRectangle.Contains(e.Location);
            if (hot != thumbHot) {
                thumbHot = hot;
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Ends a left-button drag, releases capture and sets hover from where the button came up.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left && dragging) {
            dragging = false;
            Capture = false;
            thumbHot = ThumbRectangle.Contains(e.Location);
            Invalidate();
        }
    }

    /// <summary>
    /// Leaving clears the hover highlight, except during a drag, where capture keeps it lit.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        if (!dragging && thumbHot) {
            thumbHot = false;
            Invalidate();
        }
    }

    /// <summary>
    /// If capture is taken away mid-drag, the drag and hover state are reset so the thumb does not
    /// stay in drag mode.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) {
        base.OnMouseCaptureChanged(e);
        if (dragging && !Capture) {
            dragging = false;
            thumbHot = false;
            Invalidate();
        }
    }

    /// <summary>
    /// The accumulator decides from the raw delta and step distance how far to move; a zero result
    /// leaves Value alone.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        int distancePerNotch = UsePageWheelDistance ? WheelAccumulator.PageDistance(largeChange) : smallChange;
        int delta = wheelAccumulator.Step(e.Delta, distancePerNotch);
        if (delta != 0) SetValue(currentValue + delta, true);
    }

    /// <summary>
    /// Marks the arrow, page, Home and End keys as input keys so they reach OnKeyDown instead of
    /// being used for dialog navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) {
        switch (keyData & Keys.KeyCode) {
            case Keys.Up:
            case Keys.Down:
            case Keys.Prior:
            case Keys.Next:
            case Keys.Home:
            case Keys.End:
                return true;
            default:
                return base.IsInputKey(keyData);
        }
    }

    /// <summary>
    /// Up and Down step by SmallChange, Page Up and Page Down by LargeChange, and Home and End jump
    /// to minimum and MaxValue. Handled keys raise Scroll and suppress the following KeyPress.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        int value = currentValue;
        bool handled = true;
        switch (e.KeyCode) {
            case Keys.Up: value -= smallChange; break;
            case Keys.Down: value += smallChange; break;
            case Keys.Prior: value -= largeChange; break;
            case Keys.Next: value += largeChange; break;
            case Keys.Home: value = minimum; break;
            case Keys.End: value = MaxValue; break;
            default: handled = false; break;
        }
        if (handled) {
            SetValue(value, true);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Reports the bar as a ScrollBar whose value is a percentage string in the invariant culture.
    /// A set value that parses as an integer goes through SetAccessiblePercentage; any other text
    /// is ignored.
    /// </summary>
    private sealed class GqnVScrollBarAccessibleObject : ControlAccessibleObject {
        private readonly GqnVScrollBar scrollBar;

        public GqnVScrollBarAccessibleObject(GqnVScrollBar owner) : base(owner) {
            scrollBar = owner;
        }

        public override AccessibleRole Role { get { return AccessibleRole.ScrollBar; } }

        public override string Value {
            get { return scrollBar.AccessiblePercentage.ToString(CultureInfo.InvariantCulture); }
            set {
                int percentage;
                if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out percentage))
                    scrollBar.SetAccessiblePercentage(percentage);
            }
        }

        /// <summary>
        /// A disposed bar reports itself unavailable and read-only. A disabled one also drops the
        /// focus flags. An enabled bar is focusable, and it is read-only when MaxValue leaves no
        /// range to scroll.
        /// </summary>
        public override AccessibleStates State {
            get {
                if (scrollBar.IsDisposed || scrollBar.Disposing) return AccessibleStates.Unavailable | AccessibleStates.ReadOnly;
                AccessibleStates states = base.State;
                if (!scrollBar.Enabled) {
                    states &= ~(AccessibleStates.Focused | AccessibleStates.Focusable);
                    return states | AccessibleStates.Unavailable | AccessibleStates.ReadOnly;
                }
                states |= AccessibleStates.Focusable;
                if (scrollBar.Focused) states |= AccessibleStates.Focused;
                else states &= ~AccessibleStates.Focused;
                if (scrollBar.MaxValue <= scrollBar.minimum) states |= AccessibleStates.ReadOnly;
                return states;
            }
        }
    }
}

/// <summary>
/// Only while ReadOnly, swallows the cut, paste, undo and redo chords (Ctrl without Alt) and
/// Backspace, Delete and Enter before base handling. Copy, select-all and navigation keys still
/// pass through.
/// </summary>
public sealed class SilentReadOnlyRichTextBox : RichTextBox {
    protected override void OnKeyDown(KeyEventArgs e) {
        if (this.ReadOnly) {
            bool mutatingControlChord = e.Control && !e.Alt
                && (e.KeyCode == Keys.X || e.KeyCode == Keys.V || e.KeyCode == Keys.Z || e.KeyCode == Keys.Y);
            bool mutatingEditingKey = e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete
                || e.KeyCode == Keys.Return;
            if (mutatingControlChord || mutatingEditingKey) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
        }
        base.OnKeyDown(e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e) {
        // Covers every character from space upward plus backspace and carriage return. Other
        // control characters still reach the base class.
        if (this.ReadOnly && (e.KeyChar >= ' ' || e.KeyChar == '\b' || e.KeyChar == '\r')) {
            e.Handled = true;
            return;
        }
        base.OnKeyPress(e);
    }
}

/// <summary>
/// Synchronizes a RichTextBox/TextBox with GqnVScrollBar.
/// </summary>
public sealed class GqnTextScrollBinding {
    private const int EM_GETLINECOUNT = 0x00BA;
    private const int EM_LINESCROLL = 0x00B6;
    private const int EM_GETFIRSTVISIBLELINE = 0x00CE;
    private readonly TextBoxBase textControl;
    private readonly GqnVScrollBar scrollBar;
    /// <summary>
    /// Set while a sync is posted, so a burst of events collapses into one deferred
    /// SyncFromTextControl.
    /// </summary>
    private bool syncQueued;
    /// <summary>
    /// True while EM_LINESCROLL is being sent, so the wheel and scroll handlers ignore re-entry.
    /// </summary>
    private bool applyingScroll;
    /// <summary>
    /// Carries wheel delta below one 120-unit notch between events.
    /// </summary>
    private int wheelDeltaRemainder;
    /// <summary>
    /// Lines per notch are halved; the odd leftover half-line is carried here to the next notch.
    /// </summary>
    private int wheelHalfLineRemainder;

    [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern System.IntPtr SendMessage(System.IntPtr hWnd, int msg, System.IntPtr wParam, System.IntPtr lParam);

    /// <summary>
    /// Sets up the bar (Minimum 0, SmallChange 3, hidden until a sync finds more lines than fit)
    /// and subscribes to text events. ScheduleSync does nothing before the text handle exists, so
    /// the HandleCreated subscription covers late handle creation.
    /// </summary>
    public GqnTextScrollBinding(TextBoxBase newTextControl, GqnVScrollBar newScrollBar) {
        if (newTextControl == null) throw new ArgumentNullException("newTextControl");
        if (newScrollBar == null) throw new ArgumentNullException("newScrollBar");
        textControl = newTextControl;
        scrollBar = newScrollBar;
        scrollBar.Minimum = 0;
        scrollBar.SmallChange = 3;
        scrollBar.Visible = false;
        scrollBar.Scroll += OnScrollBarScroll;
        textControl.HandleCreated += OnTextHandleCreated;
        textControl.TextChanged += OnTextChanged;
        textControl.SizeChanged += OnTextSizeChanged;
        textControl.VisibleChanged += OnTextVisibleChanged;
        textControl.FontChanged += OnTextFontChanged;
        textControl.MouseWheel += OnTextMouseWheel;
        textControl.KeyUp += OnTextKeyUp;
        textControl.MouseUp += OnTextMouseUp;
        textControl.MouseMove += OnTextMouseMove;
        RichTextBox rich = textControl as RichTextBox;
        if (rich != null) {
            rich.VScroll += OnRichTextVScroll;
            rich.SelectionChanged += OnRichTextSelectionChanged;
        }
        ScheduleSync();
    }

    private void OnTextHandleCreated(object sender, EventArgs e) { ScheduleSync(); }
    private void OnTextChanged(object sender, EventArgs e) { ScheduleSync(); }
    private void OnTextSizeChanged(object sender, EventArgs e) { ScheduleSync(); }
    private void OnTextVisibleChanged(object sender, EventArgs e) { if (textControl.Visible) ScheduleSync(); }
    private void OnTextFontChanged(object sender, EventArgs e) { ScheduleSync(); }
    private void OnTextKeyUp(object sender, KeyEventArgs e) { ScheduleSync(); }
    private void OnTextMouseUp(object sender, MouseEventArgs e) { ScheduleSync(); }
    private void OnTextMouseMove(object sender, MouseEventArgs e) { if ((e.Button & MouseButtons.Left) == MouseButtons.Left) ScheduleSync(); }
    private void OnRichTextVScroll(object sender, EventArgs e) { ScheduleSync(); }
    private void OnRichTextSelectionChanged(object sender, EventArgs e) { ScheduleSync(); }

    /// <summary>
    /// Syncs first so the range is current. While the bar is hidden, the wheel is left to the text
    /// control. Otherwise, deltas below a notch are marked handled and only stored.
    /// </summary>
    private void OnTextMouseWheel(object sender, MouseEventArgs e) {
        if (applyingScroll || textControl.IsDisposed || !textControl.IsHandleCreated) return;
        SyncFromTextControl();
        if (!scrollBar.Visible) return;
        wheelDeltaRemainder += e.Delta;
        int steps = wheelDeltaRemainder / 120;
        if (steps == 0) {
            HandledMouseEventArgs handledArgs = e as HandledMouseEventArgs;
            if (handledArgs != null) handledArgs.Handled = true;
            return;
        }
        wheelDeltaRemainder -= steps * 120;
        int systemLinesPerNotch = SystemInformation.MouseWheelScrollLines;
        // A negative MouseWheelScrollLines means the system is set to page-at-a-time scrolling, so
        // a page of LargeChange lines is used instead.
        int linesPerNotch = systemLinesPerNotch < 0
            ? Math.Max(1, scrollBar.LargeChange)
            : Math.Max(1, systemLinesPerNotch);
        // Scrolls half the lines per notch, truncated toward zero. With 3 lines, one notch up
        // gives -3, which scrolls 1 line with -1 left over; the next gives -4, which scrolls 2,
        // for 3 lines over two notches.
        wheelHalfLineRemainder += -steps * linesPerNotch;
        int halfLinesToScroll = wheelHalfLineRemainder / 2;
        wheelHalfLineRemainder -= halfLinesToScroll * 2;
        if (halfLinesToScroll != 0) {
            int old = FirstVisibleLine();
            // Clamps the target to the same MaxValue rule the bar uses, so the wheel cannot scroll
            // the text past the last full page.
            int maxValue = Math.Max(scrollBar.Minimum, scrollBar.Maximum - scrollBar.LargeChange + 1);
            int newValue = Math.Max(scrollBar.Minimum, Math.Min(maxValue, old + halfLinesToScroll));
            int delta = newValue - old;
            if (delta != 0) ScrollTextByLines(delta); else ScheduleSync();
        }
        // Marks the wheel event handled, so the text control does not also scroll itself.
        HandledMouseEventArgs handled = e as HandledMouseEventArgs;
        if (handled != null) handled.Handled = true;
    }

    /// <summary>
    /// wParam 0 means no horizontal scroll, and lParam is the signed vertical line count. The flag
    /// is cleared in finally, and a sync follows because the control may stop short of the
    /// requested line.
    /// </summary>
    private void ScrollTextByLines(int delta) {
        if (delta == 0 || applyingScroll || textControl.IsDisposed || !textControl.IsHandleCreated) return;
        applyingScroll = true;
        try {
            SendMessage(textControl.Handle, EM_LINESCROLL, System.IntPtr.Zero, new System.IntPtr(delta));
        } catch {
        } finally {
            applyingScroll = false;
        }
        ScheduleSync();
    }

    /// <summary>
    /// Runs when the user moves the bar: it scrolls the text by the gap between the bar's Value and
    /// the current first visible line. A zero gap just resyncs.
    /// </summary>
    private void OnScrollBarScroll(object sender, EventArgs e) {
        if (applyingScroll || textControl.IsDisposed || !textControl.IsHandleCreated) return;
        int old = FirstVisibleLine();
        int value = scrollBar.Value;
        int delta = value - old;
        if (delta != 0) ScrollTextByLines(delta); else ScheduleSync();
    }

    /// <summary>
    /// Returns 0 when there is no handle or the call throws, so callers get a usable line.
    /// </summary>
    private int FirstVisibleLine() {
        if (textControl.IsDisposed || !textControl.IsHandleCreated) return 0;
        try { return Math.Max(0, SendMessage(textControl.Handle, EM_GETFIRSTVISIBLELINE, System.IntPtr.Zero, System.IntPtr.Zero).ToInt32()); }
        catch { return 0; }
    }

    /// <summary>
    /// Returns at least 1, so an empty or handle-less control still counts as one line.
    /// </summary>
    private int LineCount() {
        if (textControl.IsDisposed || !textControl.IsHandleCreated) return 1;
        try { return Math.Max(1, SendMessage(textControl.Handle, EM_GETLINECOUNT, System.IntPtr.Zero, System.IntPtr.Zero).ToInt32()); }
        catch { return 1; }
    }

    /// <summary>
    /// Measures the pixel gap between the starts of the first visible line and the next, or the
    /// previous line near the end. Gaps under 4 px are rejected, and Font.Height is the last
    /// fallback.
    /// </summary>
    private int RenderedLineHeightEstimate() {
        try {
            // Use the actual distance between first visible rows when that
            // sample is available; keep font height as the empty/small-document
            // fallback.
            int lines = LineCount();
            int firstLine = Math.Max(0, FirstVisibleLine());
            int firstCharacter = textControl.GetFirstCharIndexFromLine(firstLine);
            int nextCharacter = firstLine + 1 < lines
                ? textControl.GetFirstCharIndexFromLine(firstLine + 1) : -1;
            if (firstCharacter >= 0 && nextCharacter >= 0) {
                Point firstPosition = textControl.GetPositionFromCharIndex(firstCharacter);
                Point nextPosition = textControl.GetPositionFromCharIndex(nextCharacter);
                int rowHeight = Math.Abs(nextPosition.Y - firstPosition.Y);
                if (rowHeight >= 4) return rowHeight;
            }
            if (firstLine > 0 && firstCharacter >= 0) {
                int previousCharacter = textControl.GetFirstCharIndexFromLine(firstLine - 1);
                if (previousCharacter >= 0) {
                    Point previousPosition = textControl.GetPositionFromCharIndex(previousCharacter);
                    Point firstPosition = textControl.GetPositionFromCharIndex(firstCharacter);
                    int rowHeight = Math.Abs(firstPosition.Y - previousPosition.Y);
                    if (rowHeight >= 4) return rowHeight;
                }
            }
        } catch {
        }
        return Math.Max(1, textControl.Font.Height);
    }

    /// <summary>
    /// Counts as near the bottom once the first visible line reaches line count minus visible lines
    /// minus 1. For example, 100 lines with 20 visible gives a threshold of 79. Returns true with
    /// no handle.
    /// </summary>
    public bool IsNearBottom() {
        if (textControl.IsDisposed || !textControl.IsHandleCreated) return true;
        return FirstVisibleLine() >= Math.Max(0, LineCount() - VisibleLineEstimate() - 1);
    }

    /// <summary>
    /// Returns the character at the start of the top visible line, which
    /// RestoreFirstVisibleCharacterIndex can later turn back into a scroll position.
    /// </summary>
    public int FirstVisibleCharacterIndex() {
        if (textControl.IsDisposed || !textControl.IsHandleCreated) return 0;
        try {
            return Math.Max(0, textControl.GetFirstCharIndexFromLine(FirstVisibleLine()));
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Clamps the index to the text length, finds its line and scrolls by the difference, then
    /// resyncs the bar.
    /// </summary>
    public void RestoreFirstVisibleCharacterIndex(int characterIndex) {
        if (textControl.IsDisposed || !textControl.IsHandleCreated) return;
        try {
            int clamped = Math.Max(0, Math.Min(characterIndex, textControl.TextLength));
            int target = textControl.GetLineFromCharIndex(clamped);
            int current = FirstVisibleLine();
            if (target != current) SendMessage(textControl.Handle, EM_LINESCROLL, System.IntPtr.Zero, new System.IntPtr(target - current));
        } catch {
        }
        ScheduleSync();
    }

    /// <summary>
    /// Divides the client height less 2 px by the row height, keeping at least 1. For example,
    /// height 302 with 15 px rows gives 300 / 15 = 20 lines.
    /// </summary>
    private int VisibleLineEstimate() {
        int rowHeight = Math.Max(1, RenderedLineHeightEstimate());
        int usableHeight = Math.Max(1, textControl.ClientSize.Height - 2);
        return Math.Max(1, usableHeight / rowHeight);
    }

    /// <summary>
    /// BeginInvoke runs the sync after the current message. The flag is cleared before syncing so
    /// that later events can queue again; if posting throws, it is reset so the next call retries.
    /// </summary>
    private void ScheduleSync() {
        if (syncQueued || textControl.IsDisposed || !textControl.IsHandleCreated) return;
        syncQueued = true;
        try {
            textControl.BeginInvoke((MethodInvoker)delegate {
                syncQueued = false;
                SyncFromTextControl();
            });
        } catch {
            syncQueued = false;
        }
    }

    /// <summary>
    /// Maps lines to the bar with Maximum = lines - 1 and LargeChange = visible lines, so the bar's
    /// MaxValue is lines - visible. For example, 100 lines with 20 visible gives a top line of at
    /// most 80, and text scrolled to 90 is pulled back to 80. Setting Value raises no Scroll, so
    /// nothing loops.
    /// </summary>
    private void SyncFromTextControl() {
        if (textControl.IsDisposed || scrollBar.IsDisposed || !textControl.IsHandleCreated) return;
        int lines = LineCount();
        int visibleLines = VisibleLineEstimate();
        bool canScroll = lines > visibleLines;
        scrollBar.Minimum = 0;
        scrollBar.Maximum = Math.Max(0, lines - 1);
        scrollBar.LargeChange = Math.Max(1, visibleLines);
        scrollBar.SmallChange = 3;
        // When everything fits, the limit is 0, which scrolls the text back to its first line.
        int maxFirstVisible = canScroll ? Math.Max(scrollBar.Minimum, scrollBar.Maximum - scrollBar.LargeChange + 1) : 0;
        int firstVisible = FirstVisibleLine();
        int clamped = Math.Max(scrollBar.Minimum, Math.Min(maxFirstVisible, firstVisible));
        if (firstVisible != clamped) {
            try {
                SendMessage(textControl.Handle, EM_LINESCROLL, System.IntPtr.Zero, new System.IntPtr(clamped - firstVisible));
            } catch {
            }
            // Reads the line again because the control may land on a different line than asked.
            firstVisible = FirstVisibleLine();
            firstVisible = Math.Max(scrollBar.Minimum, Math.Min(maxFirstVisible, firstVisible));
        }
        scrollBar.Value = firstVisible;
        // Shows the bar only when there is more text than fits, and raises it in its parent's
        // z-order.
        scrollBar.Visible = canScroll;
        if (scrollBar.Visible) scrollBar.BringToFront();
    }
}
