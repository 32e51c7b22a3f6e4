/*
 * A custom title bar that paints a logo, its Text, and minimize and close buttons at the right,
 * with an EN/RU segmented toggle placed just left of them. The two buttons are not child controls:
 * their rectangles come from GetButtonBounds on every hover test, click and paint, and hoverButton
 * records which one is under the pointer. A left press outside both buttons releases mouse capture
 * and sends a message to the form's window. Clicks on the buttons raise MinimizeClicked or
 * CloseClicked.
 */
using System.Runtime.InteropServices;

namespace App.Widgets;

internal sealed class TitleBar : ThemedControl
{
    public event EventHandler? MinimizeClicked;
    public event EventHandler? CloseClicked;

    /// <summary>
    /// TabStop is off, so keyboard tabbing skips the toggle.
    /// </summary>
    public readonly SegmentedBar LanguageToggle = new()
    {
        BarHeight = 28f,
        FontSize = 12f,
        TabStop = false
    };

    /// <summary>
    /// -1 means none, 0 minimize and 1 close. OnMouseDown also reads it to tell a button press from
    /// a press elsewhere.
    /// </summary>
    private int hoverButton = -1;

    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public TitleBar()
    {
        Text = "Fenteria";
        LanguageToggle.Items = [
            "EN",
            "RU"
        ];
        Controls.Add(LanguageToggle);
    }

    /// <summary>
    /// Each button is 40×32 and vertically centred. For example, Width 400 at unit scale puts
    /// minimize at 400 − 88 − 6 = 306 and close at 400 − 44 − 6 = 350, so close ends at 390, 10
    /// pixels from the edge.
    /// </summary>
    private Rectangle GetButtonBounds(int index)
    {
        return new Rectangle(
            Width - ToPixels(44) * (2 - index) - ToPixels(6),
            (Height - ToPixels(32)) / 2,
            ToPixels(40),
            ToPixels(32)
        );
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // The 72-pixel toggle ends 10 pixels before the minimize button.
        var width = ToPixels(72);
        LanguageToggle.SetBounds(
            GetButtonBounds(0).Left - width - ToPixels(10),
            (Height - ToPixels(28)) / 2,
            width,
            ToPixels(28)
        );
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var hit = GetButtonBounds(0).Contains(e.Location) ? 0 : GetButtonBounds(1).Contains(e.Location) ? 1 : -1;
        // Repaints only when the hovered button changes.
        if (hit != hoverButton)
        {
            hoverButton = hit;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hoverButton = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Base handling runs first. Presses with other mouse buttons, or while a window button is
        // hovered, return here so the click reaches OnMouseClick.
        if (e.Button != MouseButtons.Left || hoverButton >= 0)
        {
            return;
        }

        // Capture is released first, then message 0xa1 with wParam 2 is sent synchronously to the
        // containing form's window.
        ReleaseCapture();
        SendMessage(FindForm()!.Handle, 0xa1, 2, 0);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (GetButtonBounds(0).Contains(e.Location))
        {
            MinimizeClicked?.Invoke(this, EventArgs.Empty);
        }
        else if (GetButtonBounds(1).Contains(e.Location))
        {
            CloseClicked?.Invoke(this, EventArgs.Empty);
        }

        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        float logoSize = ToPixels(22f);
        Painter.DrawGlyph(
            g,
            FrameFormat.Logo,
            new RectangleF(
                ToPixels(15f),
                (Height - logoSize) / 2f,
                logoSize,
                logoSize
            ),
            Color.White
        );
        // The title text is drawn in a fixed 200-pixel box starting at 47 pixels, just right of
        // the 22-pixel logo placed at 15.
        Painter.DrawText(
            g,
            Text,
            CreateFont(16f, true, FontStyle.Regular),
            Theme().GetText(),
            new Rectangle(
                ToPixels(47f),
                0,
                ToPixels(200f),
                Height
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );
        for (var index = 0; index < 2; index += 1)
        {
            var button = GetButtonBounds(index);
            // A hovered minimize button gets the input-hover fill. A hovered close button gets the
            // record colour and a white icon. Unhovered icons use the muted colour.
            if (index == hoverButton)
            {
                Painter.FillRoundedRect(
                    g,
                    index == 1 ? Theme().GetRecord() : Theme().GetInputHover(),
                    button,
                    ToPixels(6)
                );
            }

            float iconSize = ToPixels(16f);
            Painter.DrawGlyph(
                g,
                index == 0 ? FrameFormat.Minimize : FrameFormat.Close,
                new RectangleF(
                    button.X + (button.Width - iconSize) / 2f,
                    button.Y + (button.Height - iconSize) / 2f,
                    iconSize,
                    iconSize
                ),
                index == 1 && index == hoverButton ? Color.White : Theme().GetTextMuted()
            );
        }
    }
}
