/*
 * An on/off switch drawn as a pill-shaped track with a sliding knob. A single progress value from
 * 0 (off) to 1 (on) sets both the knob position and the track color blend. The Checked setter
 * raises CheckedChanged and animates progress with a 15 ms timer once the control has a handle and
 * is visible; otherwise it jumps to the end state. SetChecked changes the state immediately, with
 * no animation and no event.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace App.Widgets;

internal sealed class ToggleSwitch : ThemedControl
{
    /// <summary>
    /// A Windows Forms timer, so ticks run on the UI thread and can call Invalidate directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer animationTimer = new()
    {
        Interval = 15
    };

    private bool isChecked;
    /// <summary>
    /// Animation position between 0 and 1; it lags isChecked while the timer runs.
    /// </summary>
    private float progress;
    private bool readOnly;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        animationTimer.Tick += OnAnimationTick;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ReadOnly
    {
        get => readOnly;
        set
        {
            readOnly = value;
            // Read-only also uses the default cursor and leaves the tab order; code can still set
            // Checked.
            Cursor = value ? Cursors.Default : Cursors.Hand;
            TabStop = !value;
        }
    }

    private event EventHandler CheckedChanged;

    public void AddCheckedChanged(EventHandler handler)
    {
        CheckedChanged += handler;
    }

    public void RemoveCheckedChanged(EventHandler handler)
    {
        CheckedChanged -= handler;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked
    {
        get => isChecked;
        set
        {
            if (isChecked == value)
                return;
            isChecked = value;
            // Without a shown handle there is nothing to animate, so progress jumps to its final
            // value, and the control paints correctly when it is later shown.
            if (IsHandleCreated && Visible)
                animationTimer.Start();
            else
                progress = value ? 1f : 0f;
            Invalidate();
            // Raised right away, before the animation finishes.
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetChecked(bool value)
    {
        isChecked = value;
        // Even if the timer is running, its next tick finds progress already at the target and
        // stops.
        progress = value ? 1f : 0f;
        Invalidate();
    }

    public override int PreferredHeight(int width) => ThemedControl.ToPixels(22f);
    public override int PreferredWidth() => ThemedControl.ToPixels(38f);

    protected override void OnClick(EventArgs e)
    {
        if (Enabled && !readOnly)
            Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var key = e.KeyCode;
        if ((key == Keys.Return || key == Keys.Space) && !readOnly)
            Checked = !Checked;
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var trackWidth = ThemedControl.ToPixels(38f);
        var trackHeight = ThemedControl.ToPixels(22f);
        // Integer division; the 38x22-unit track sits against the right edge and is centered
        // vertically.
        var top = (Height - trackHeight) / 2;
        var left = Width - trackWidth;
        var rect = new RectangleF(left, top, trackWidth, trackHeight);
        var color = Enabled
            ? ThemedControl.Theme().GetAccent()
            : Palette.Blend(ThemedControl.Theme().GetAccent(), EffectiveBackColor(), 0.45);
        var offColor = Enabled
            ? ThemedControl.Theme().GetToggleOff()
            : Palette.Blend(ThemedControl.Theme().GetToggleOff(), EffectiveBackColor(), 0.45);
        Painter.FillRoundedRect(g, Palette.Blend(offColor, color, progress), rect, trackHeight / 2f);
        var knobSize = trackHeight - ThemedControl.ToPixels(6f);
        // Example, if ToPixels is 1:1: the knob is 16 and the travel is 38 - 6 - 16 = 16, so
        // progress 0.5 puts the knob at left + 3 + 8.
        var x = left + ThemedControl.ToPixels(3f) + (trackWidth - ThemedControl.ToPixels(6f) - knobSize) * progress;
        using var brush =
            new SolidBrush(Enabled ? Color.White : Palette.Blend(Color.White, EffectiveBackColor(), 0.3));
        g.FillEllipse(brush, x, top + ThemedControl.ToPixels(3f), knobSize, knobSize);
        DrawFocusRing(g, Rectangle.Round(rect), trackHeight / 2f);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            animationTimer.Dispose();
        base.Dispose(disposing);
    }

    private void OnAnimationTick(object sender, EventArgs e)
    {
        float target = isChecked ? 1 : 0;
        // Moves 0.2 per tick toward the target, about five ticks for a full swing. Reversing
        // mid-way just flips the sign.
        progress += Math.Sign(target - progress) * 0.2f;
        // Once the remaining gap is under one step, progress snaps exactly to the target and the
        // timer stops.
        if (Math.Abs(progress - target) < 0.2f)
        {
            progress = target;
            animationTimer.Stop();
        }

        Invalidate();
    }
}
