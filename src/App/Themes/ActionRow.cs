/*
 * Paints a fixed-height row with a small muted title above a larger subtitle on the left, and
 * keeps a square icon button vertically centred at the right edge. SetText stores both strings and
 * repaints. Layout only places the button. OnPaint reserves 56 scaled pixels on the right for it,
 * which is 12 more than the button's 44-pixel width.
 */
using App.Widgets;

namespace App.Themes;

internal sealed class ActionRow : ThemedControl
{
    public readonly ActionButton IconButton = new("")
    {
        Icon = FrameFormat.Folder,
        ButtonHeight = 44f
    };

    public string Title = "";
    public string Subtitle = "";

    public ActionRow()
    {
        Controls.Add(IconButton);
    }

    public override int PreferredHeight(int width)
    {
        return ToPixels(46);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // The button is a 44×44 square flush right. Against the 46-pixel preferred height at unit
        // scale, this leaves (46 − 44) / 2 = 1 pixel above and below.
        IconButton.SetBounds(
            Width - ToPixels(44),
            (Height - ToPixels(44)) / 2,
            ToPixels(44),
            ToPixels(44)
        );
    }

    public void SetText(string title, string subtitle)
    {
        Title = title;
        Subtitle = subtitle;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var textWidth = Width - ToPixels(56);
        var titleColor = Enabled ? Theme().GetTextMuted() : Theme().GetTextDisabled();
        Painter.DrawText(
            e.Graphics,
            Title,
            CreateFont(13f, false, FontStyle.Regular),
            titleColor,
            new Rectangle(
                0,
                0,
                textWidth,
                Height / 2
            ),
            TextFormatFlags.Bottom | TextFormatFlags.SingleLine
        );
        // The subtitle fills the lower half, starting one pixel below the midpoint. PathEllipsis
        // shortens long text by dropping its middle, so the end of a path stays visible.
        Painter.DrawText(
            e.Graphics,
            Subtitle,
            CreateFont(14f, false, FontStyle.Regular),
            Enabled ? Theme().GetText() : Theme().GetTextDisabled(),
            new Rectangle(
                0,
                Height / 2 + ToPixels(1),
                textWidth,
                Height / 2
            ),
            TextFormatFlags.SingleLine | TextFormatFlags.PathEllipsis
        );
    }
}
