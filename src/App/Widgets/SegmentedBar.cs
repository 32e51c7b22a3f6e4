/*
 * Draws a horizontal row of labeled segments whose widths follow Weights (equal when null) and
 * highlights the selected and hovered ones. Clicks and the Left/Right keys raise SelectionChanged
 * with a proposed index, but never change SelectedIndex themselves; a subscriber must set
 * SelectedIndex to move the highlight. GetSegmentRect recomputes the segment geometry from the
 * current size on every call, and both hit testing and painting use it, so they always agree.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Widgets;

internal sealed class SegmentedBar : ThemedControl
{
    private string[] items = Array.Empty<string>();

    /// <summary>
    /// -1 means no segment is highlighted as selected.
    /// </summary>
    private int selectedIndex = -1;

    /// <summary>
    /// The segment under the mouse from the last move, or -1 when the mouse is outside every
    /// segment.
    /// </summary>
    private int hoverIndex = -1;

    public float BarHeight = 36f;

    public float FontSize = 13f;

    /// <summary>
    /// When set, it must have at least as many entries as Items, since entries up to the requested
    /// index are read directly; extra entries are ignored in the total.
    /// </summary>
    public float[] Weights;

    public SegmentedBar()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string[] Items
    {
        get => items;
        set
        {
            // Selected and hover indexes are kept as they are when the items change.
            items = value;
            Invalidate();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            // No equality check and no event: this only stores the index and repaints, so setting
            // it from a SelectionChanged handler does not raise the event again.
            selectedIndex = value;
            Invalidate();
        }
    }

    private event EventHandler<int> SelectionChanged;

    public void AddSelectionChanged(EventHandler<int> handler)
    {
        SelectionChanged += handler;
    }

    public void RemoveSelectionChanged(EventHandler<int> handler)
    {
        SelectionChanged -= handler;
    }

    public override int PreferredHeight(int width) => ThemedControl.ToPixels(BarHeight);
    /// <summary>
    /// Each label's measured width plus 24 units, plus 3 units of padding on each side; Weights
    /// play no part here.
    /// </summary>
    public override int PreferredWidth() => items.Sum(MeasureSegment) + ThemedControl.ToPixels(6f);

    private RectangleF GetSegmentRect(int index)
    {
        // Example, if ToPixels(3f) is 3: Width 206 gives 200 available. With weights {1,3}, the
        // total is 4, so segment 0 is at x 3 with width 50, and segment 1 is at x 53 with width
        // 150. Both are Height - 6 tall.
        float padding = ThemedControl.ToPixels(3f);
        var available = Width - 2f * padding;
        var weights = Weights ?? Enumerable.Repeat(1f, items.Length).ToArray();
        var count = items.Length;
        var total = weights.Take(count).Sum();
        var x = padding;
        // x is the padding plus the shares of all segments before this one.
        for (var i = 0; i < index; i++)
            x += available * weights[i] / total;

        return new RectangleF(x, padding, available * weights[index] / total, Height - 2f * padding);
    }

    private int HitTest(Point point)
    {
        // The first segment containing the point wins; points in the padding or gaps return -1.
        for (var i = 0; i < items.Length; i++)
            if (GetSegmentRect(i).Contains(point))
                return i;

        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var index = HitTest(e.Location);
        // Repaints only when the hovered segment changes, not on every move.
        if (index != hoverIndex)
        {
            hoverIndex = index;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hoverIndex = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        var index = HitTest(e.Location);
        // No comparison with selectedIndex is made, so clicking the current segment raises the
        // event again.
        if (index >= 0 && Enabled)
            SelectionChanged?.Invoke(this, index);

        base.OnMouseClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        int next;
        switch (e.KeyCode)
        {
            case Keys.Left:
                // No wraparound: with nothing selected, Right proposes 0 and Left proposes -2,
                // which the range check then drops. Other keys map to -1, which is also dropped.
                next = selectedIndex - 1;
                break;
            case Keys.Right:
                next = selectedIndex + 1;
                break;
            default:
                next = -1;
                break;
        }

        var index = next;
        if (index >= 0 && index < items.Length)
            SelectionChanged?.Invoke(this, index);

        base.OnKeyDown(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Marks the arrow keys as input keys, so they reach OnKeyDown instead of moving focus.
        return keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Painter.FillRoundedRect(g, ThemedControl.Theme().GetInput(), new RectangleF(0f, 0f, Width, Height),
            ThemedControl.ToPixels(9f));
        for (var i = 0; i < items.Length; i++)
        {
            var rect = GetSegmentRect(i);
            var selected = i == selectedIndex;
            if (selected)
            {
                // When disabled, the selected fill is blended halfway toward the input background.
                Painter.FillRoundedRect(g,
                    Enabled
                        ? ThemedControl.Theme().GetSegmentSelected()
                        : Palette.Blend(ThemedControl.Theme().GetSegmentSelected(), ThemedControl.Theme().GetInput(), 0.5),
                    rect, ThemedControl.ToPixels(7f));
            }
            else if (i == hoverIndex && Enabled)
            {
                Painter.FillRoundedRect(g, ThemedControl.Theme().GetInputHover(), rect, ThemedControl.ToPixels(7f));
            }

            // Enabled: selected text is normal, the others are muted. Disabled: selected text is
            // muted, the others are disabled.
            var color = !Enabled
                ? selected ? ThemedControl.Theme().GetTextMuted() : ThemedControl.Theme().GetTextDisabled()
                : selected ? ThemedControl.Theme().GetText() : ThemedControl.Theme().GetTextMuted();
            Painter.DrawText(g, items[i], ThemedControl.CreateFont(FontSize, selected, FontStyle.Regular), color,
                Rectangle.Round(rect),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.EndEllipsis);
        }

        DrawFocusRing(g, ClientRectangle, ThemedControl.ToPixels(9f));
    }

    private int MeasureSegment(string text)
    {
        // 24 units of horizontal room are added around each label's measured width.
        return Painter.MeasureText(text, ThemedControl.CreateFont(FontSize, false, FontStyle.Regular), int.MaxValue, false)
            .Width + ThemedControl.ToPixels(24f);
    }
}
