/*
 * An editable ComboBox whose list opens when the text part is clicked, not only the arrow, so the
 * running applications and saved presets are offered at once. Opening it raises DropDown as
 * usual, which refreshes the list.
 */
using System.Windows.Forms;

public sealed class ClickToOpenComboBox : ComboBox
{
    /// <summary>
    /// Only left clicks on the text part open the list; the arrow button opens and closes it by
    /// itself.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left || DropDownStyle != ComboBoxStyle.DropDown || DroppedDown) return;
        if (e.X < ClientSize.Width - SystemInformation.VerticalScrollBarWidth) DroppedDown = true;
    }
}
