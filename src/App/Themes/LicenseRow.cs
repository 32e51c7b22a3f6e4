/*
 * Shows a bold title over a muted detail line, with a badge chip (initially reading FREE)
 * vertically centred at the right edge. Layout sizes the badge to its preferred width. Painting
 * reads Badge.Width back so the text column ends 10 pixels before it, which means the text width
 * follows whatever the last layout set.
 */
using App.Widgets;

namespace App.Themes;

internal sealed class LicenseRow : ThemedControl
{
    public readonly Chip Badge = new("FREE");
    /// <summary>
    /// Title and Detail are plain fields that do not repaint when assigned.
    /// </summary>
    public string Title = "";
    public string Detail = "";

    public LicenseRow()
    {
        Controls.Add(Badge);
    }

    public override int PreferredHeight(int width)
    {
        return ToPixels(40f);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        var badgeWidth = Badge.PreferredWidth();
        Badge.SetBounds(
            Width - badgeWidth,
            (Height - ToPixels(22)) / 2,
            badgeWidth,
            ToPixels(22)
        );
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var textWidth = Width - Badge.Width - ToPixels(10);
        Painter.DrawText(
            e.Graphics,
            Title,
            CreateFont(
                14f,
                true,
                FontStyle.Regular
            ),
            Theme().GetText(),
            new Rectangle(
                0,
                0,
                textWidth,
                ToPixels(20)
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );
        // The detail line starts at 21 pixels, one below the 20-pixel title band, and is shortened
        // with an ellipsis when too long.
        Painter.DrawText(
            e.Graphics,
            Detail,
            CreateFont(13f, false, FontStyle.Regular),
            Theme().GetTextMuted(),
            new Rectangle(
                0,
                ToPixels(21),
                textWidth,
                ToPixels(19)
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
        );
    }
}
