/*
 * An application-wide message filter that keeps the mouse wheel from changing a closed ComboBox
 * or a NumericUpDown by accident. Such a wheel message is swallowed; when the control sits on a
 * scrolling page canvas (Tag "wheelScrollCanvas"), the message is handed to that canvas, so the
 * page scrolls instead. An open ComboBox list and every other control get the wheel as usual.
 */
using System;
using System.Windows.Forms;

public sealed class InputMouseWheelGuard : IMessageFilter
{
    private const int WM_MOUSEWHEEL = 0x020A;
    private const string WheelScrollCanvasTag = "wheelScrollCanvas";

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WM_MOUSEWHEEL) return false;
        Control target = Control.FromChildHandle(m.HWnd);
        if (!IsGuardedValueControl(target)) return false;
        Control canvas = target.Parent;
        while (canvas != null && !String.Equals(canvas.Tag as string, WheelScrollCanvasTag, StringComparison.Ordinal))
        {
            canvas = canvas.Parent;
        }
        if (canvas != null && canvas.IsHandleCreated && !canvas.IsDisposed)
        {
            // The canvas handles the message as if it had been sent to it, raising its MouseWheel.
            Message forwarded = Message.Create(canvas.Handle, m.Msg, m.WParam, m.LParam);
            canvas.WindowTarget.OnMessage(ref forwarded);
        }
        return true;
    }

    /// <summary>
    /// Walks up from the window that got the message, because the edit parts of both controls
    /// are child windows of their own.
    /// </summary>
    private static bool IsGuardedValueControl(Control control)
    {
        for (Control current = control; current != null; current = current.Parent)
        {
            if (current is NumericUpDown) return true;
            ComboBox combo = current as ComboBox;
            if (combo != null) return !combo.DroppedDown;
        }
        return false;
    }
}
