/*
 * Paints a header with a 56-pixel logo glyph on the left and three stacked text lines beside it: a
 * fixed bold name, then Subtitle and Description in the muted colour. It has no child controls and
 * no layout. Every position is a fixed scaled offset inside the 64-pixel preferred height, and the
 * text column starts at 72 pixels.
 */
using App.Widgets;

namespace App.Themes;

internal sealed class BrandHeader : ThemedControl
{
    /// <summary>
    /// Plain field with no repaint on assignment, so a change shows only on the next paint.
    /// </summary>
    public string Subtitle = "";

    public string Description = "";

    public override int PreferredHeight(int width)
    {
        return ToPixels(64);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The logo is centred against the actual Height rather than the preferred one, so it stays
        // centred if the parent gives the control a different height.
        float logoSize = ToPixels(56f);
        Painter.DrawGlyph(
            g,
            FrameFormat.Logo,
            new RectangleF(
                ToPixels(2f),
                (Height - logoSize) / 2f,
                logoSize,
                logoSize
            ),
            Color.White
        );
        var left = ToPixels(72);
        Painter.DrawText(
            g,
            "Fenteria",
            CreateFont(
                22f,
                true,
                FontStyle.Regular
            ),
            Theme().GetText(),
            new Rectangle(
                left,
                0,
                Width - left,
                ToPixels(28)
            ),
            TextFormatFlags.Bottom | TextFormatFlags.SingleLine
        );
        Painter.DrawText(
            g,
            Subtitle,
            CreateFont(13f, false, FontStyle.Regular),
            Theme().GetTextMuted(),
            new Rectangle(
                left,
                ToPixels(30),
                Width - left,
                ToPixels(18)
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
        );
        // Unlike the subtitle line, the description has no EndEllipsis, so text that overflows is
        // simply clipped.
        Painter.DrawText(
            g,
            Description,
            CreateFont(13f, false, FontStyle.Regular),
            Theme().GetTextMuted(),
            new Rectangle(
                left,
                ToPixels(47),
                Width - left,
                ToPixels(18)
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );
    }
}
