/*
 * Draws a padded stack panel as a rounded card whose colors follow Mode. BackColorOverride is the
 * first color that children's EffectiveBackColor lookups find, so children take the card color, or
 * the surroundings' color while running. OnPaint fills and strokes the card using that same fill
 * color.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Widgets;

namespace App.Themes;

/// <summary>
/// Stack panel drawn as a rounded card whose fill and border follow the
/// capture state: pause colors while starting, no card while running and
/// the regular card colors otherwise.
/// </summary>
internal sealed class ColorModeControl : StackPanel
{
    public CaptureState Mode;

    public ColorModeControl()
    {
        SidePadding = 15f;
        TopPadding = 15f;
        BottomPadding = 15f;
        Gap = 10f;
    }

    public override Color? BackColorOverride
    {
        get
        {
            Color color;
            switch (Mode)
            {
                case CaptureState.Starting:
                    color = Theme().GetPauseBack();
                    break;
                case CaptureState.Running:
                    // Running returns the ancestors' color, so children blend into the
                    // surroundings and no card shows.
                    color = EffectiveBackColor();
                    break;
                default:
                    color = Theme().GetCard();
                    break;
            }
            return color;
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clears with the ancestors' color rather than the override, so the area outside the
        // rounded corners matches the surroundings.
        e.Graphics.Clear(EffectiveBackColor());
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Mode == CaptureState.Running)
        {
            return;
        }
        RectangleF fillBounds = new RectangleF(0f, 0f, Width - 1, Height - 1);
        Painter.FillRoundedRect(e.Graphics, BackColorOverride!.Value, fillBounds, ToPixels(10f));
        Painter.DrawRoundedRect(
            e.Graphics,
            Mode == CaptureState.Starting ? Theme().GetPauseBorder() : Theme().GetCardBorder(),
            new RectangleF(0f, 0f, Width, Height),
            ToPixels(10f),
            Math.Max(1, ToPixels(1f)));
    }
}
