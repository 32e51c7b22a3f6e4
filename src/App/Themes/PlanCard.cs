using App.Widgets;

namespace App.Themes;

/// <summary>
/// Plan card: a name pill with a dot, a large price and a note. The current plan uses the pause
/// colours and a pulsing pill.
/// </summary>
internal sealed class PlanCard : ThemedControl
{
    public bool IsCurrent;
    public string PlanName = "";
    public string Price = "00:00:00";
    public string Note = "";
    public float Glow;

    public void SetPlan(bool isCurrent, string planName, string price, string note)
    {
        IsCurrent = isCurrent;
        PlanName = planName;
        Price = price;
        Note = note;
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
        var background = IsCurrent ? Theme().GetPauseBack() : Theme().GetCard();
        var border = IsCurrent ? Theme().GetPauseBorder() : Theme().GetCardBorder();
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
        var nameWidth = Painter.MeasureText(
            PlanName,
            pillFont,
            int.MaxValue,
            false
        ).Width;
        var dotSize = ToPixels(12);
        // The pill width covers the name, the dot and 36 px of padding, and it is centred
        // horizontally.
        var pillWidth = nameWidth + dotSize + ToPixels(36);
        var pillHeight = ToPixels(26);
        var pill = new RectangleF(
            (Width - pillWidth) / 2f,
            ToPixels(18),
            pillWidth,
            pillHeight
        );
        // Glow drives the pulse. The current plan blends the pill up to 55% toward the pill
        // colour; other plans get a fixed 15% record tint, and only their white dot pulses, up to
        // 70%.
        var pillColor = IsCurrent ? Palette.Blend(Theme().GetPausePill(), background, Glow * 0.55) : Palette.Blend(Theme().GetRecord(), background, 0.15);
        var pillTextColor = IsCurrent ? Theme().GetPausePillText() : Theme().GetRecordText();
        Painter.FillRoundedRect(
            g,
            pillColor,
            pill,
            pillHeight / 2f
        );
        float dotLeft = pill.X + ToPixels(14);
        // The current plan draws a glyph 4 px larger than the dot, offset 2 px left so it stays
        // centred on the same spot.
        if (IsCurrent)
        {
            Painter.DrawGlyph(
                g,
                Glyph.Pause,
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

        Painter.DrawText(
            g,
            PlanName,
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
        Painter.DrawText(
            g,
            Price,
            CreateFont(
                44f,
                true,
                FontStyle.Regular
            ),
            IsCurrent ? Theme().GetPauseTimer() : Theme().GetText(),
            new Rectangle(
                0,
                ToPixels(48),
                Width,
                ToPixels(60)
            ),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );
        Painter.DrawText(
            g,
            Note,
            CreateFont(13f, false, FontStyle.Regular),
            IsCurrent ? Theme().GetPauseText() : Theme().GetTextMuted(),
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
