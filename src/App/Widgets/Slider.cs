/*
 * A horizontal integer slider. Every change, from the mouse, keys, double-click or code, goes
 * through the Value setter, which snaps to Step, clamps to Minimum..Maximum and raises
 * ValueChanged only when the stored value differs. Mouse press and drag map the x position onto a
 * track inset 8 units from each side. The arrow keys move by Step, and a double-click restores
 * ResetValue when one is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace App.Widgets;

internal sealed class Slider : ThemedControl
{
    /// <summary>
    /// Starts at 0 whatever Minimum is, until the first assignment.
    /// </summary>
    private int value;

    /// <summary>
    /// True from a left press while enabled until any mouse button is released.
    /// </summary>
    private bool dragging;

    public int Maximum = 100;

    public int Minimum;

    /// <summary>
    /// Null turns off the double-click reset.
    /// </summary>
    public int? ResetValue;

    public int Step = 1;

    public Slider()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    private event EventHandler ValueChanged;

    public void AddValueChanged(EventHandler handler)
    {
        ValueChanged += handler;
    }

    public void RemoveValueChanged(EventHandler handler)
    {
        ValueChanged -= handler;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Value
    {
        get => value;
        set
        {
            // Snapping is relative to 0, not to Minimum, with Math.Round's default
            // round-half-to-even. With Step 5: 12 → 2.4 → 10, and 13 → 2.6 → 15; with Step 10, 25
            // → 2.5 → 20. The result is then clamped.
            var snapped = Math.Clamp((int)Math.Round(value / (double)Step) * Step, Minimum, Maximum);
            if (snapped == this.value)
                return;
            this.value = snapped;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override int PreferredHeight(int width) => ThemedControl.ToPixels(22f);

    private float TrackStart() => ThemedControl.ToPixels(8f);
    private float TrackEnd() => Width - ThemedControl.ToPixels(8f);

    private void SetFromPosition(int x)
    {
        // Example, if ToPixels(8f) is 8: Width 216 gives a track from 8 to 208, so x 58 is at
        // 0.25, which maps to 25 on a 0..100 range. Positions off the track clamp to the ends.
        Value = Minimum + (int)Math.Round((double)((Maximum - Minimum) *
                                                   Math.Clamp((x - TrackStart()) / (TrackEnd() - TrackStart()), 0f, 1f)));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (Enabled && e.Button == MouseButtons.Left)
        {
            dragging = true;
            // Taking focus on press lets the arrow keys work right after a click.
            Focus();
            SetFromPosition(e.X);
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging)
            SetFromPosition(e.X);

        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        dragging = false;
        base.OnMouseUp(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (Enabled && ResetValue.HasValue)
            Value = ResetValue.GetValueOrDefault();

        base.OnMouseDoubleClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // At a bound, the clamp gives back the same value, so no event is raised.
        if (e.KeyCode is Keys.Left or Keys.Down)
            Value -= Step;
        if (e.KeyCode is Keys.Up or Keys.Right)
            Value += Step;
        base.OnKeyDown(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Marks all four arrows as input keys, so they reach OnKeyDown instead of moving focus.
        return keyData == Keys.Left || keyData == Keys.Up || keyData == Keys.Right || keyData == Keys.Down ||
               base.IsInputKey(keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var trackHeight = ThemedControl.ToPixels(4f);
        var centerY = Height / 2f;
        // An empty or inverted range gives fraction 0, which puts the knob at the track start.
        var fraction = Maximum > Minimum ? (float)(value - Minimum) / (Maximum - Minimum) : 0f;
        var knobX = TrackStart() + ((TrackEnd() - TrackStart()) * fraction);
        var color = Enabled
            ? ThemedControl.Theme().GetAccent()
            : Palette.Blend(ThemedControl.Theme().GetAccent(), EffectiveBackColor(), 0.5);
        // The whole track is drawn in the off color first; the filled part from the start to the
        // knob is drawn over it.
        Painter.FillRoundedRect(g, ThemedControl.Theme().GetToggleOff(),
            new RectangleF(TrackStart(), centerY - (trackHeight / 2f), TrackEnd() - TrackStart(), trackHeight),
            trackHeight / 2f);
        Painter.FillRoundedRect(g, color,
            new RectangleF(TrackStart(), centerY - (trackHeight / 2f), knobX - TrackStart(), trackHeight),
            trackHeight / 2f);
        var knobSize = ThemedControl.ToPixels(16f);
        using var brush = new SolidBrush(color);
        // A 16-unit circle centered on the knob position.
        g.FillEllipse(brush, knobX - (knobSize / 2f), centerY - (knobSize / 2f), knobSize, knobSize);
        if (Focused && ShowFocusCues)
        {
            // Focus ring drawn 2 units outside the knob, only when the control is focused and
            // focus cues are on.
            using var pen = new Pen(Palette.Blend(ThemedControl.Theme().GetAccent(), EffectiveBackColor(), 0.5),
                ThemedControl.ToPixels(2f));
            g.DrawEllipse(pen, knobX - (knobSize / 2f) - ThemedControl.ToPixels(2f),
                centerY - (knobSize / 2f) - ThemedControl.ToPixels(2f), knobSize + ThemedControl.ToPixels(4f),
                knobSize + ThemedControl.ToPixels(4f));
        }
    }
}
