/*
 * Draws the session card in a fixed order: rounded background and border, a centred status pill
 * sized to its measured text, then the large elapsed time and a hint line beneath. SetSession
 * replaces all four display values together and repaints. IsPaused then picks every colour pair,
 * and decides whether the pill holds a pause glyph or a round dot. Glow is a plain field read only
 * while painting, so animating the pulse needs the caller to assign it repeatedly and trigger
 * repaints.
 */
using App.Widgets;

namespace App.Themes;

/// <summary>
/// Recording session card: a status pill with a dot, the large elapsed time and a hint. While
/// paused it uses the pause colours and a pulsing pill.
/// </summary>
internal sealed class PlanCard : ThemedControl
{
    public bool IsPaused;
    public string Status = "";
    public string Elapsed = "00:00:00";
    public string Hint = "";
    /// <summary>
    /// Multiplied by 0.55 for the paused pill and by 0.7 for the recording dot. At 0 the paused
    /// pill shows just the background and the dot just the pill colour.
    /// </summary>
    public float Glow;

    public void SetSession(bool isPaused, string status, string elapsed, string hint)
    {
        IsPaused = isPaused;
        Status = status;
        Elapsed = elapsed;
        Hint = hint;
        Invalidate();
    }

    public override int PreferredHeight(int width)
    {
        return ToPixels(152);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var bounds = new RectangleF(
            0,
            0,
            Width,
            Height
        );
        var background = IsPaused ? Theme().GetPauseBack() : Theme().GetCard();
        var border = IsPaused ? Theme().GetPauseBorder() : Theme().GetCardBorder();
        Painter.FillRoundedRect(
            g,
            background,
            bounds,
            ToPixels(10)
        );
        Painter.DrawRoundedRect(
            g,
            border,
            bounds,
            ToPixels(10),
            Math.Max(1, ToPixels(1))
        );
        var pillFont = CreateFont(
            13f,
            true,
            FontStyle.Regular
        );
        // Status is measured with no width limit and no wrapping, so the pill widens with the
        // text.
        var nameWidth = Painter.MeasureText(
            Status,
            pillFont,
            int.MaxValue,
            false
        ).Width;
        var dotSize = ToPixels(12);
        // The pill is text width plus dot plus 36 pixels of padding. For example, an 80-pixel
        // status at unit scale gives 80 + 12 + 36 = 128 pixels, left edge at (Width − 128) / 2.
        var pillWidth = nameWidth + dotSize + ToPixels(36);
        var pillHeight = ToPixels(26);
        var pill = new RectangleF(
            (Width - pillWidth) / 2f,
            ToPixels(18),
            pillWidth,
            pillHeight
        );
        // Glow drives the pulse. While paused the pill blends up to 55% toward the pill colour;
        // while recording it gets a fixed 15% record tint, and only its white dot pulses, up to
        // 70%.
        var pillColor = IsPaused ? Palette.Blend(Theme().GetPausePill(), background, Glow * 0.55) : Palette.Blend(Theme().GetRecord(), background, 0.15);
        var pillTextColor = IsPaused ? Theme().GetPausePillText() : Theme().GetRecordText();
        Painter.FillRoundedRect(
            g,
            pillColor,
            pill,
            pillHeight / 2f
        );
        // The dot or glyph starts 14 pixels inside the pill's left edge. The label then starts
        // dotSize + 6 pixels after that, whichever marker is drawn.
        float dotLeft = pill.X + ToPixels(14);
        // While paused a glyph 4 px larger than the dot is drawn, offset 2 px left so it stays
        // centred on the same spot.
        if (IsPaused)
        {
            Painter.DrawGlyph(
                g,
                FrameFormat.Pause,
                new RectangleF(
                    dotLeft - ToPixels(2),
                    pill.Y + (pillHeight - dotSize - ToPixels(4)) / 2f,
                    dotSize + ToPixels(4),
                    dotSize + ToPixels(4)
                ),
                pillTextColor
            );
        }
        else
        {
            // The recording dot is 9 pixels, smaller than the 12-pixel dotSize used for spacing,
            // and is centred vertically on its own size.
            using var brush = new SolidBrush(Palette.Blend(
                Color.White,
                pillColor,
                Glow * 0.7
            ));
            g.FillEllipse(
                brush,
                dotLeft,
                pill.Y + (pillHeight - ToPixels(9)) / 2f,
                ToPixels(9),
                ToPixels(9)
            );
        }

        // The label box is 4 pixels wider than the measured text so it is not clipped. Its float
        // coordinates are truncated to int.
        Painter.DrawText(
            g,
            Status,
            pillFont,
            pillTextColor,
            new Rectangle(
                (int)(dotLeft + dotSize + ToPixels(6)),
                (int)pill.Y,
                nameWidth + ToPixels(4),
                pillHeight
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );
        // Elapsed fills a 60-pixel band starting at 48 pixels, centred across the full width.
        Painter.DrawText(
            g,
            Elapsed,
            CreateFont(
                44f,
                true,
                FontStyle.Regular
            ),
            IsPaused ? Theme().GetPauseTimer() : Theme().GetText(),
            new Rectangle(
                0,
                ToPixels(48),
                Width,
                ToPixels(60)
            ),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );
        // The hint is inset 12 pixels on each side and ends at 136 pixels, inside the 152-pixel
        // preferred height.
        Painter.DrawText(
            g,
            Hint,
            CreateFont(13f, false, FontStyle.Regular),
            IsPaused ? Theme().GetPauseText() : Theme().GetTextMuted(),
            new Rectangle(
                ToPixels(12),
                ToPixels(112),
                Width - ToPixels(24),
                ToPixels(24)
            ),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
        );
    }
}
