using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ScreenRecorder;

/// <summary>
/// The camera picture on screen: a borderless topmost window over the overlay's place in the
/// capture region, drawn by OverlayRenderer in the shape, mirror and border that FocusController
/// holds. It can be dragged; its right-click menu moves it to a corner, changes its shape or hides it.
/// </summary>
public sealed class CameraPreviewForm : Form
{
    private static readonly string[] Corners = { "cam.cornerTL", "cam.cornerTR", "cam.cornerBL", "cam.cornerBR" };
    private static readonly string[] Shapes = { "cam.circle", "cam.rounded" };    // Verbosity 0 and 1

    private readonly FocusController Focus;
    private Rectangle Area;                  // The capture region on screen
    private bool Excluded;
    private bool Placeholder;
    private string LabelText = "";
    private Point? DragFrom;                 // Where the mouse was pressed, on screen
    private (float X, float Y, float Size) DragStart;
    private Action Released, HideRequested, Picked;
    private Action<int> CornerPicked;
    private Action<Verbosity> ShapePicked;

    public Func<Camera> FrameSource { get; set; }
    public Func<string, string> Localizer { get; set; }

    /// <summary>Shows the camera symbol instead of the picture.</summary>
    public bool ShowWithoutFrame { set { Placeholder = value; Invalidate(); } }

    /// <summary>A hint written at the bottom of the window; empty for none.</summary>
    public string Label { set { LabelText = value ?? ""; Invalidate(); } }

    public CameraPreviewForm(FocusController focus)
    {
        Focus = focus;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.Black;
        ForeColor = Color.White;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

        // Corner i follows FocusController.MoveToCorner: 0 top left, 1 top right, 2 bottom left, 3 bottom right.
        var menu = new ContextMenuStrip();
        for (var i = 0; i < Corners.Length; i++)
        {
            var corner = i;
            menu.Items.Add(new ToolStripMenuItem(null, null, (_, _) => Pick(() => CornerPicked?.Invoke(corner))) { Tag = Corners[i] });
        }
        menu.Items.Add(new ToolStripSeparator());
        for (var i = 0; i < Shapes.Length; i++)
        {
            var shape = (Verbosity)i;
            menu.Items.Add(new ToolStripMenuItem(null, null, (_, _) => Pick(() => ShapePicked?.Invoke(shape))) { Tag = Shapes[i] });
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(null, null, (_, _) => Pick(HideRequested)) { Tag = "cam.hide" });
        // Texts are looked up each time the menu opens, so a change of language shows at once.
        menu.Opening += (_, _) =>
        {
            foreach (var item in menu.Items.OfType<ToolStripMenuItem>())
            {
                item.Text = Localizer((string)item.Tag);
                item.Checked = Array.IndexOf(Shapes, item.Tag) == (int)Focus.Shape;
            }
        };
        ContextMenuStrip = menu;
    }

    protected override bool ShowWithoutActivation => true;

    public void AddReleased(Action handler) { Released += handler; }
    public void AddCornerPicked(Action<int> handler) { CornerPicked += handler; }
    public void AddMenuItemPicked(Action<Verbosity> handler) { ShapePicked += handler; }
    /// <summary>Runs after any menu item.</summary>
    public void AddMenuItemPicked(Action handler) { Picked += handler; }
    /// <summary>The "cam.hide" item.</summary>
    public void AddHideRequested(Action handler) { HideRequested += handler; }

    private void Pick(Action action)
    {
        action?.Invoke();
        Picked?.Invoke();
    }

    /// <summary>Keeps the window out of screen captures, or lets it back in; true when that changed.</summary>
    public bool ApplyCaptureExclusion(bool exclude)
    {
        if (exclude == Excluded) return false;
        Excluded = exclude;
        NativeMethods.SetWindowDisplayAffinity(Handle, exclude ? NativeMethods.WdaExcludeFromCapture : NativeMethods.WdaNone);
        return true;
    }

    /// <summary>The overlay's bounds in screen coordinates.</summary>
    public RectangleF GetOverlayBounds()
    {
        var (bounds, _) = FocusController.ComputeBounds(Focus.GetState, Area.Width, Area.Height);
        bounds.Offset(Area.Location);
        return bounds;
    }

    /// <summary>Places the window on the overlay inside the capture region, in its shape, and repaints it.</summary>
    public void UpdateLayout(Rectangle area)
    {
        Area = area;
        var state = Focus.GetState;
        // A camera faded out by the hide key leaves no empty window behind.
        if (state.Visible <= 0.001f)
        {
            Hide();
            return;
        }
        var (bounds, radius) = FocusController.ComputeBounds(state, area.Width, area.Height);
        var place = Rectangle.Round(new RectangleF(bounds.X + area.X, bounds.Y + area.Y, bounds.Width, bounds.Height));
        if (place != Bounds)
        {
            Bounds = place;
            using var outline = new GraphicsPath();
            // Arcs of the corner radius; a circle is a box whose radius is half its side.
            var d = Math.Max(1f, 2 * Math.Min(radius, Math.Min(place.Width, place.Height) / 2f));
            outline.AddArc(0, 0, d, d, 180, 90);
            outline.AddArc(place.Width - d, 0, d, d, 270, 90);
            outline.AddArc(place.Width - d, place.Height - d, d, d, 0, 90);
            outline.AddArc(0, place.Height - d, d, d, 90, 90);
            outline.CloseFigure();
            Region = new Region(outline);
            // Mono's X11 driver only clips painting to Region; the window itself is shaped as Windows shapes it.
            NativeMethods.SetWindowRgn(Handle, NativeMethods.CreateRoundRectRgn(0, 0, place.Width + 1, place.Height + 1, (int)d, (int)d), true);
        }
        if (!Visible) Show();
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override unsafe void OnPaint(PaintEventArgs e)
    {
        var size = ClientSize;
        if (size.Width <= 0 || size.Height <= 0) return;
        var state = Focus.GetState;
        var camera = Placeholder ? null : FrameSource?.Invoke();
        using var picture = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        var data = picture.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // The window's offset inside the capture region is the picture's origin.
            float originX = Left - Area.X, originY = Top - Area.Y;
            if (camera != null)
                OverlayRenderer.RenderOverlay((byte*)data.Scan0, size.Width, size.Height, data.Stride, originX, originY, Area.Width, Area.Height, camera, state);
            else
                OverlayRenderer.DrawIcon((byte*)data.Scan0, size.Width, size.Height, data.Stride, originX, originY, Area.Width, Area.Height, state);
        }
        finally
        {
            picture.UnlockBits(data);
        }
        e.Graphics.Clear(BackColor);
        e.Graphics.DrawImageUnscaled(picture, 0, 0);
        if (LabelText.Length > 0)
            TextRenderer.DrawText(e.Graphics, LabelText, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.WordBreak);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        DragFrom = Cursor.Position;
        DragStart = Focus.CenterAndSize;
    }

    /// <summary>Dragging moves the overlay's centre by the mouse's travel, as a fraction of the capture region.</summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (DragFrom is not { } from) return;
        var to = Cursor.Position;
        Focus.SetTarget(DragStart.X + (to.X - from.X) / (float)Area.Width, DragStart.Y + (to.Y - from.Y) / (float)Area.Height,
            DragStart.Size, Area.Width / (float)Area.Height);
        UpdateLayout(Area);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (DragFrom == null) return;
        DragFrom = null;
        Released?.Invoke();
    }
}
