/*
 * A card row with two modes chosen by IsChecked. In the default mode it shows a title, a progress
 * track and a muted subtitle, at 92 pixels tall. ShowButtons switches to a 52-pixel confirmation
 * mode with a check glyph, one title line and visible Cancel and Confirm buttons; SetSliderState
 * switches back. Because the preferred height depends on the mode, each switch asks the parent to
 * lay out again. The track shows either a determinate fill from Progress or a moving segment
 * placed by Fraction.
 */
using App.Widgets;

namespace App.Themes;

internal sealed class SettingRow : ThemedControl
{
    public bool IsChecked;
    /// <summary>
    /// Null selects the moving segment. Otherwise the value is used as the filled share of the
    /// track width.
    /// </summary>
    public double? Progress;
    /// <summary>
    /// Places the moving segment. At 0 it lies just off the left end of the track and at 1 just off
    /// the right end, so nothing is drawn at either extreme. Callers advance it and repaint.
    /// </summary>
    public float Fraction;
    public string Title = "";
    public string Subtitle = "";

    public readonly ActionButton CancelButton = new("")
    {
        ButtonHeight = 32f,
        FontSize = 13f
    };

    public readonly ActionButton ConfirmButton = new("")
    {
        ButtonHeight = 32f,
        FontSize = 13f
    };

    public SettingRow()
    {
        Controls.Add(CancelButton);
        Controls.Add(ConfirmButton);
        // Both buttons start hidden, and only ShowButtons reveals them.
        CancelButton.Visible = ConfirmButton.Visible = false;
    }

    public void SetSliderState(string title, string subtitle, double? progress)
    {
        // The parent is re-laid out only when leaving checked mode, because only then does the
        // preferred height change from 52 to 92. Repeated calls in progress mode just repaint.
        var wasChecked = IsChecked;
        IsChecked = false;
        Title = title;
        Subtitle = subtitle;
        Progress = progress;
        CancelButton.Visible = ConfirmButton.Visible = false;
        if (wasChecked)
        {
            Parent?.PerformLayout();
        }

        Invalidate();
    }

    public void ShowButtons(string title, string subtitle)
    {
        IsChecked = true;
        Title = title;
        Subtitle = subtitle;
        CancelButton.Visible = ConfirmButton.Visible = true;
        // The parent is asked to lay out because the preferred height has changed. The row's own
        // layout then places the two buttons.
        Parent?.PerformLayout();
        PerformLayout();
        Invalidate();
    }

    public override int PreferredHeight(int width)
    {
        return ToPixels(IsChecked ? 52 : 92);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Both buttons are 32 pixels tall, vertically centred and right-aligned 10 pixels from the
        // edge. Confirm is outermost, with Cancel 8 pixels to its left. This runs in both modes
        // even though the buttons show only when checked.
        var margin = ToPixels(10);
        var gap = ToPixels(8);
        var buttonHeight = ToPixels(32);
        var top = (Height - buttonHeight) / 2;
        var confirmWidth = ConfirmButton.PreferredWidth();
        var cancelWidth = CancelButton.PreferredWidth();
        ConfirmButton.SetBounds(
            Width - margin - confirmWidth,
            top,
            confirmWidth,
            buttonHeight
        );
        CancelButton.SetBounds(
            Width - margin - confirmWidth - gap - cancelWidth,
            top,
            cancelWidth,
            buttonHeight
        );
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
        Painter.FillRoundedRect(
            g,
            Theme().GetCard(),
            bounds,
            ToPixels(10)
        );
        Painter.DrawRoundedRect(
            g,
            IsChecked ? Theme().GetAccent() : Theme().GetCardBorder(),
            bounds,
            ToPixels(10),
            Math.Max(1, ToPixels(1))
        );
        var padding = ToPixels(16);
        var left = padding;
        if (IsChecked)
        {
            float iconSize = ToPixels(18);
            Painter.DrawGlyph(
                g,
                FrameFormat.Check,
                new RectangleF(
                    ToPixels(14),
                    (Height - iconSize) / 2f,
                    iconSize,
                    iconSize
                ),
                Theme().GetAccent()
            );
            // The title stops 8 pixels before Cancel when the button is visible, otherwise 8
            // pixels before the right edge. The width is kept at least 1.
            var textRight = (CancelButton.Visible ? CancelButton.Left : Width) - ToPixels(8);
            Painter.DrawText(
                g,
                Title,
                CreateFont(
                    14f,
                    true,
                    FontStyle.Regular
                ),
                Theme().GetText(),
                new Rectangle(
                    ToPixels(38),
                    0,
                    Math.Max(1, textRight - ToPixels(38)),
                    Height
                ),
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
            );
            // Checked mode ends here, so the track and subtitle are not drawn.
            return;
        }

        Painter.DrawText(
            g,
            Title,
            CreateFont(
                15f,
                true,
                FontStyle.Regular
            ),
            Theme().GetText(),
            new Rectangle(
                left,
                ToPixels(12),
                Width - left - padding,
                ToPixels(26)
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );

        var track = new RectangleF(
            padding,
            ToPixels(46),
            Width - 2 * padding,
            ToPixels(6)
        );
        Painter.FillRoundedRect(
            g,
            Theme().GetToggleOff(),
            track,
            track.Height / 2f
        );
        {
            if (Progress is { } progress)
            {
                // For example, progress 0.5 on a 300-pixel track fills 150 pixels. At 0, Math.Max
                // keeps the fill as wide as the 6-pixel track height, so a small round cap
                // remains.
                Painter.FillRoundedRect(
                    g,
                    Theme().GetAccent(),
                    new RectangleF(
                        track.X,
                        track.Y,
                        Math.Max(track.Height, track.Width * (float)progress),
                        track.Height
                    ),
                    track.Height / 2f
                );
            }
            else
            {
                // The segment is a third of the track and is clipped to it. For example, a
                // 300-pixel track from X = 16 gives a 100-pixel segment; at Fraction 0.5, start =
                // 16 − 100 + 400 × 0.5 = 116, so pixels 116 to 216 are filled.
                var segment = track.Width / 3f;
                var start = track.X - segment + (track.Width + segment) * Fraction;
                var from = Math.Max(
                    track.X,
                    start
                );
                var to = Math.Min(
                    track.Right,
                    start + segment
                );
                // When the segment lies wholly outside the track, to is not greater than from and
                // nothing is drawn.
                if (to > from)
                {
                    Painter.FillRoundedRect(
                        g,
                        Theme().GetAccent(),
                        new RectangleF(
                            from,
                            track.Y,
                            to - from,
                            track.Height
                        ),
                        track.Height / 2f
                    );
                }
            }
        }
        Painter.DrawText(
            g,
            Subtitle,
            CreateFont(13f, false, FontStyle.Regular),
            Theme().GetTextMuted(),
            new Rectangle(
                padding,
                ToPixels(58),
                Width - 2 * padding,
                ToPixels(22)
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
        );
    }
}
