// Jobs 1, 5 and 6: the page scroll bar's wheel, the choice combos' managed list, and the help
// shown for disabled controls. Controls need a display: run under xvfb-run.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Tests three helpers on real controls: the scroll bar's wheel handling, NativeChoiceFilter on a
/// combo box, and DisabledControlToolTipFilter on a form with a ToolTip.
/// </summary>
public class UiHelperTests
{
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_MOUSEWHEEL = 0x020A;

    private static void Wheel(Control control, int delta)
    {
        // WM_MOUSEWHEEL carries the wheel delta in the high word of wParam, so the delta is
        // shifted left 16 bits; a negative delta scrolls down and raises Value. The message goes
        // straight to the control's window target rather than through the message queue.
        Message m = Message.Create(control.Handle, WM_MOUSEWHEEL, new IntPtr(delta << 16), IntPtr.Zero);
        control.WindowTarget.OnMessage(ref m);
    }

    [Fact]
    public void ScrollBarWheelMovesWholeNotchesAndCarriesPartialOnes()
    {
        using (Form form = new Form())
        {
            GqnVScrollBar bar = new GqnVScrollBar();
            bar.Maximum = 1184;
            bar.LargeChange = 500;
            bar.SmallChange = 48;
            // With the page wheel distance on, one full notch of 120 moves the bar by 96 in this
            // setup.
            bar.UsePageWheelDistance = true;
            form.Controls.Add(bar);
            form.CreateControl();
            int scrolls = 0;
            bar.Scroll += delegate { scrolls++; };

            // Traced: -120 moves from 0 to 96. The first -60 is half a notch and is carried
            // without moving. The next -60 completes the notch and reaches 192. Then +120 returns
            // to 96.
            Wheel(bar, -120);
            Assert.Equal(96, bar.Value);
            Wheel(bar, -60);
            Assert.Equal(96, bar.Value);
            Wheel(bar, -60);
            Assert.Equal(192, bar.Value);
            Wheel(bar, 120);
            Assert.Equal(96, bar.Value);
            // Scroll fires only for the three moves, not for the carried half notch.
            Assert.Equal(3, scrolls);

            bar.UsePageWheelDistance = false;
            // Without the page distance, a notch moves by SmallChange, 48: two notches up from 96
            // reach 0, and one notch down reaches 48.
            Wheel(bar, 240);
            Assert.Equal(0, bar.Value);
            Wheel(bar, -120);
            Assert.Equal(48, bar.Value);
        }
    }

    /// <summary>
    /// Exposes the protected drop-down events so a test can open the list, commit a pick and close
    /// it as a user would. Commit sets SelectedIndex before raising the commit event.
    /// </summary>
    private sealed class UserCombo : ComboBox
    {
        public void Open() { OnDropDown(EventArgs.Empty); }
        public void Commit(int index) { SelectedIndex = index; OnSelectionChangeCommitted(EventArgs.Empty); }
        public void Close() { OnDropDownClosed(EventArgs.Empty); }
    }

    private static UiChoice[] Choices(params string[] values)
    {
        List<UiChoice> list = new List<UiChoice>();
        // The display text is the value in upper case, so item lists read A,B,C while
        // CurrentChoice reports lower-case values.
        foreach (string value in values) list.Add(new UiChoice(value, value.ToUpperInvariant()));
        return list.ToArray();
    }

    private static string Items(ComboBox combo)
    {
        List<string> shown = new List<string>();
        foreach (object item in combo.Items) shown.Add(item.ToString());
        // Renders the shown items followed by " @" and the selected index, so one string checks
        // both.
        return String.Join(",", shown.ToArray()) + " @" + combo.SelectedIndex;
    }

    [Fact]
    public void ChoiceFilterKeepsTheCurrentChoiceAndRebuildsItsItems()
    {
        using (UserCombo combo = new UserCombo())
        {
            NativeChoiceFilter filter = NativeChoiceFilter.Attach(combo);
            // Attaching twice to one combo returns the same filter.
            Assert.Same(filter, NativeChoiceFilter.Attach(combo));
            // The current value "B" selects the b item, which shows as A,B,C with index 1.
            filter.SetChoices(Choices("a", "b", "c"), "B");
            Assert.Equal("A,B,C @1", Items(combo));

            // The open list offers only the alternatives; updates wait until it closes.
            combo.Open();
            Assert.Equal("A,C @-1", Items(combo));
            filter.SetChoices(Choices("a", "b", "c", "d"), "b");
            Assert.Equal("A,C @-1", Items(combo));
            // Index 1 of the open list A,C is c, so c becomes the current choice.
            combo.Commit(1);
            Assert.Equal("c", filter.CurrentChoice.Value);
            combo.Close();
            // On close, the four pending choices are shown and c, the committed pick, stays
            // selected at index 2, not the b passed while the list was open.
            Assert.Equal("A,B,C,D @2", Items(combo));

            filter.SetChoice("missing");
            // An unknown value falls back to the first choice, a, at index 0.
            Assert.Equal("a", filter.CurrentChoice.Value);
            Assert.Equal("A,B,C,D @0", Items(combo));
        }
    }

    [Fact]
    public void DisabledControlShowsItsReasonUnderThePointerUntilLeftOrClicked()
    {
        using (Form form = new Form())
        using (ToolTip tip = new ToolTip())
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = new Rectangle(40, 40, 400, 300);
            GroupBox group = new GroupBox();
            group.Bounds = new Rectangle(10, 10, 360, 200);
            form.Controls.Add(group);
            Button disabled = new Button();
            disabled.Bounds = new Rectangle(20, 30, 120, 30);
            disabled.Enabled = false;
            group.Controls.Add(disabled);
            Button enabled = new Button();
            enabled.Bounds = new Rectangle(20, 100, 120, 30);
            group.Controls.Add(enabled);
            List<Control> asked = new List<Control>();
            int popups = 0;
            string drawn = null;
            // Owner drawing lets the Draw handler capture the text actually shown, and Popup
            // counts each time the tip appears.
            tip.OwnerDraw = true;
            tip.Popup += delegate { popups++; };
            tip.Draw += delegate(object sender, DrawToolTipEventArgs e) { drawn = e.ToolTipText; };
            form.Show();
            Application.DoEvents();

            using (DisabledControlToolTipFilter filter = new DisabledControlToolTipFilter(form, tip,
                delegate(Control c) { asked.Add(c); return c.Enabled ? null : "Choose a game first."; }))
            {
                Action<Control, int> move = delegate(Control over, int msg)
                {
                    Cursor.Position = over.PointToScreen(new Point(5, 5));
                    // Windows sends a disabled control's mouse messages to its parent.
                    Message m = Message.Create(group.Handle, msg, IntPtr.Zero, IntPtr.Zero);
                    // The filter must return false so the message still reaches its window.
                    // Because the message names the group, the filter has to find the control
                    // under the pointer from the cursor position.
                    Assert.False(filter.PreFilterMessage(ref m));
                };

                move(disabled, WM_MOUSEMOVE);
                // The tip is drawn later, so events are pumped for up to ten rounds of 20 ms until
                // Draw has run.
                for (int i = 0; i < 10 && drawn == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.Equal(1, popups);
                Assert.Equal("Choose a game first.", drawn);
                Assert.Same(disabled, asked[0]);
                move(disabled, WM_MOUSEMOVE);
                // Another move over the same control neither shows the tip again nor asks again.
                Assert.Equal(1, popups);

                // Leaving hides it, so coming back shows it again; a click hides it for good.
                move(enabled, WM_MOUSEMOVE);
                move(disabled, WM_MOUSEMOVE);
                Assert.Equal(2, popups);
                move(disabled, WM_LBUTTONDOWN);
                move(disabled, WM_MOUSEMOVE);
                Assert.Equal(2, popups);
                // Both asks were for the disabled button: the enabled button is passed over
                // without an ask, and after the click no further ask happens.
                Assert.Equal(2, asked.Count);
            }
        }
    }
}
