/*
 * The area picker: a borderless form over the whole virtual screen showing a snapshot of it, with
 * everything outside the target window dimmed and the prompt above it. The user drags a
 * rectangle; releasing the mouse closes it with OK and Selection in screen coordinates. Esc
 * cancels with an empty Selection. The caller clips the selection to the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Copies the virtual screen into a bitmap once, in the constructor, and OnPaint redraws that
/// frozen image each time instead of the live desktop. Drag points are kept in client coordinates,
/// with the form's Left and Top as the screen offset; ToClient moves the target window into that
/// space for drawing, and OnMouseUp moves the finished drag back out. The drag only shows while
/// dragging is true, so painting and the mouse handlers share that flag and both drag points.
/// </summary>
public sealed class RegionPicker : Form
{
    private readonly string prompt;
    private readonly Rectangle targetWindow;
    private Bitmap snapshot;
    private bool dragging;
    private Point dragStart;
    private Point dragEnd;
    private Rectangle selection = Rectangle.Empty;

    public RegionPicker(string prompt, Rectangle targetWindow)
    {
        this.prompt = prompt ?? "";
        this.targetWindow = targetWindow;
        Rectangle screen = SystemInformation.VirtualScreen;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // The form covers the virtual screen, which can start at negative coordinates; with
        // VirtualScreen.X at -1920, client X 100 is screen X -1820.
        Bounds = screen;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        Cursor = Cursors.Cross;
        BackColor = Color.Black;
        DoubleBuffered = true;
        // If the copy fails, the snapshot is dropped and OnPaint draws only on the black
        // background.
        try
        {
            snapshot = new Bitmap(screen.Width, screen.Height);
            using (Graphics graphics = Graphics.FromImage(snapshot))
            {
                graphics.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
            }
        }
        catch
        {
            if (snapshot != null) snapshot.Dispose();
            snapshot = null;
        }
    }

    /// <summary>
    /// The dragged rectangle in screen coordinates; empty until a drag ends and after Esc.
    /// </summary>
    public Rectangle Selection { get { return selection; } }

    private Rectangle ToClient(Rectangle screenRect)
    {
        return new Rectangle(screenRect.X - Left, screenRect.Y - Top, screenRect.Width, screenRect.Height);
    }

    private Rectangle DraggedClientRectangle()
    {
        // Min and Max make the rectangle positive in any drag direction: start (50,80) and end
        // (10,20) give X 10, Y 20, width 40, height 60.
        return Rectangle.FromLTRB(Math.Min(dragStart.X, dragEnd.X), Math.Min(dragStart.Y, dragEnd.Y),
            Math.Max(dragStart.X, dragEnd.X), Math.Max(dragStart.Y, dragEnd.Y));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            selection = Rectangle.Empty;
            // Setting DialogResult closes the form when it is shown with ShowDialog.
            DialogResult = DialogResult.Cancel;
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        dragging = true;
        dragStart = e.Location;
        dragEnd = e.Location;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging) return;
        dragEnd = e.Location;
        Invalidate();
    }

    /// <summary>
    /// A click without a drag is ignored, so the picker stays open.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!dragging || e.Button != MouseButtons.Left) return;
        dragging = false;
        dragEnd = e.Location;
        Rectangle dragged = DraggedClientRectangle();
        Invalidate();
        // A zero-width or zero-height drag returns without a result; dragging is already false, so
        // the next press starts a new drag.
        if (dragged.Width == 0 || dragged.Height == 0) return;
        // Adds the form's Left and Top back, the inverse of ToClient.
        selection = new Rectangle(dragged.X + Left, dragged.Y + Top, dragged.Width, dragged.Height);
        DialogResult = DialogResult.OK;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        if (snapshot != null) graphics.DrawImageUnscaled(snapshot, 0, 0);
        Rectangle window = ToClient(targetWindow);
        using (Region dimmed = new Region(ClientRectangle))
        using (Brush shade = new SolidBrush(Color.FromArgb(140, Color.Black)))
        {
            // Removing the window from the region leaves it at full snapshot brightness while the
            // rest gets the 140-alpha black shade.
            dimmed.Exclude(window);
            graphics.FillRegion(shade, dimmed);
        }
        using (Pen windowPen = new Pen(Color.White, 1))
        {
            graphics.DrawRectangle(windowPen, window);
        }
        if (dragging)
        {
            using (Pen selectionPen = new Pen(Color.DeepSkyBlue, 2))
            {
                graphics.DrawRectangle(selectionPen, DraggedClientRectangle());
            }
        }
        using (Font font = new Font("Segoe UI", 12f))
        {
            SizeF size = graphics.MeasureString(prompt, font);
            // Centers the prompt over the window but keeps it at least 8 px from the client's left
            // and top edges, so a window near the top gets the prompt drawn over it.
            float x = Math.Max(8f, window.Left + (window.Width - size.Width) / 2f);
            float y = Math.Max(8f, window.Top - size.Height - 12f);
            graphics.FillRectangle(Brushes.Black, x - 8f, y - 4f, size.Width + 16f, size.Height + 8f);
            graphics.DrawString(prompt, font, Brushes.White, x, y);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The snapshot is created and owned by this form, so it is released here.
        if (disposing && snapshot != null)
        {
            snapshot.Dispose();
            snapshot = null;
        }
        base.Dispose(disposing);
    }
}
