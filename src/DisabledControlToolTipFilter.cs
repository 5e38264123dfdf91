/*
 * Shows why a control is disabled. Windows sends no mouse messages to a disabled control, so its
 * own tool tip never appears; this application-wide message filter instead watches the pointer
 * over the owner form's windows, finds the disabled control under it, and shows textFor(control)
 * in the given ToolTip. The tip is hidden when the pointer leaves that control or the form, and
 * on a click or a key press; it shows again only after the pointer has left the control. Every
 * message is let through. Dispose hides the tip; the ToolTip itself belongs to the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class DisabledControlToolTipFilter : IMessageFilter, IDisposable
{
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int WM_NCRBUTTONDOWN = 0x00A4;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_MOUSELEAVE = 0x02A3;

    private readonly Form owner;
    private readonly ToolTip tip;
    private readonly Func<Control, string> textFor;
    /// <summary>
    /// The disabled control the tip was last shown for. It stays set after a click or key hides
    /// the tip, so moving within the same control does not bring it back.
    /// </summary>
    private Control tipControl;
    private bool tipVisible;
    private bool disposed;

    public DisabledControlToolTipFilter(Form owner, ToolTip tip, Func<Control, string> textFor)
    {
        this.owner = owner;
        this.tip = tip;
        this.textFor = textFor;
    }

    public bool PreFilterMessage(ref Message m)
    {
        if (disposed || owner.IsDisposed) return false;
        switch (m.Msg)
        {
            case WM_MOUSEMOVE:
            case WM_MOUSELEAVE:
                Control window = Control.FromChildHandle(m.HWnd);
                // A message for another form means the pointer has left the owner.
                bool inOwner = window != null && window.TopLevelControl == owner;
                Track(inOwner ? DisabledControlAt(Control.MousePosition) : null);
                break;
            case WM_LBUTTONDOWN:
            case WM_RBUTTONDOWN:
            case WM_MBUTTONDOWN:
            case WM_NCLBUTTONDOWN:
            case WM_NCRBUTTONDOWN:
            case WM_KEYDOWN:
            case WM_SYSKEYDOWN:
                HideTip();
                break;
        }
        return false;
    }

    /// <summary>
    /// Descends from the form through the visible children under the point, so controls inside
    /// group boxes and panels are found; returns the deepest one, or the NumericUpDown a part
    /// belongs to, if it is disabled.
    /// </summary>
    private Control DisabledControlAt(Point screenPoint)
    {
        Control found = null;
        Control parent = owner;
        while (true)
        {
            Control child = parent.GetChildAtPoint(parent.PointToClient(screenPoint), GetChildAtPointSkip.Invisible);
            if (child == null) break;
            found = child;
            parent = child;
        }
        // The text box and buttons of a NumericUpDown are its parts: the reason is the control's.
        while (found != null && found.Parent is UpDownBase) found = found.Parent;
        return found != null && !found.Enabled ? found : null;
    }

    private void Track(Control control)
    {
        if (control == tipControl) return;
        HideTip();
        tipControl = null;
        if (control == null) return;
        string text = textFor(control);
        if (String.IsNullOrWhiteSpace(text)) return;
        tipControl = control;
        // Placed below the pointer so the cursor does not cover the text.
        Point position = owner.PointToClient(Control.MousePosition);
        position.Y += SystemInformation.CursorSize.Height / 2 + 4;
        tip.Show(text, owner, position, tip.AutoPopDelay);
        tipVisible = true;
    }

    private void HideTip()
    {
        if (!tipVisible) return;
        tipVisible = false;
        if (!owner.IsDisposed) tip.Hide(owner);
    }

    public void Dispose()
    {
        if (disposed) return;
        HideTip();
        tipControl = null;
        disposed = true;
    }
}
