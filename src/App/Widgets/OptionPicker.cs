/*
 * A horizontal row of text items: one is selected and drawn bold with an accent underline, hovered
 * items brighten, and disabled items are greyed and ignore clicks. Item positions are never
 * stored. GetItemBounds re-measures every label from the left on each call, so hit tests, clicks
 * and painting all use the current labels. Clicking an enabled item raises ItemClicked with its
 * index but leaves SelectedIndex unchanged, so the owner sets it.
 */
using System.ComponentModel;

namespace App.Widgets;

internal sealed class OptionPicker : ThemedControl
{
    public event EventHandler<int>? ItemClicked;

    private string[] labels = [];
    /// <summary>
    /// Not range-checked. A value outside the labels matches no item, so nothing is drawn as
    /// selected.
    /// </summary>
    private int selectedIndex;
    /// <summary>
    /// -1 means no item is hovered.
    /// </summary>
    private int hoverIndex = -1;

    /// <summary>
    /// May hold indices beyond the current labels; those have no visible effect.
    /// </summary>
    private readonly HashSet<int> disabledItems = [];

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string[] Labels
    {
        get
        {
            return labels;
        }
        set
        {
            // Replacing the labels keeps the selected, hovered and disabled indices as they are,
            // so they may refer to different items afterwards.
            labels = value;
            Invalidate();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get
        {
            return selectedIndex;
        }
        set
        {
            selectedIndex = value;
            Invalidate();
        }
    }

    /// <summary>
    /// False disables the item. Repeating a call is harmless because the set ignores duplicates.
    /// </summary>
    public void SetItemEnabled(int index, bool enabled)
    {
        if (enabled)
        {
            disabledItems.Remove(index);
        }
        else
        {
            disabledItems.Add(index);
        }

        Invalidate();
    }

    public bool IsItemEnabled(int index)
    {
        return !disabledItems.Contains(index);
    }

    /// <summary>
    /// Items start 10 pixels in, each 28 pixels wider than its text and 4 pixels apart. For
    /// example, text widths 40 and 60 at unit scale put item 0 at 10–78 and item 1 at 82–170. An
    /// index past the labels returns Rectangle.Empty, which contains no point.
    /// </summary>
    private Rectangle GetItemBounds(int index)
    {
        var left = ToPixels(10);
        for (var x = 0; x < labels.Length; x += 1)
        {
            var width = Painter.MeasureText(
                labels[x],
                CreateFont(15, false, FontStyle.Regular),
                int.MaxValue,
                false
            ).Width + ToPixels(28);
            if (x == index)
            {
                return new Rectangle(
                    left,
                    0,
                    width,
                    Height
                );
            }

            left += width + ToPixels(4);
        }

        return Rectangle.Empty;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The default of -1 is returned when the pointer is over no item. Each candidate
        // re-measures the row from the start, so the cost grows with the square of the item count.
        var hit = Enumerable.Range(
            0,
            labels.Length
        ).FirstOrDefault(item => GetItemBounds(item).Contains(e.Location),
            -1
        );
        // Disabled items still count as hovered, but only enabled items show the hand cursor.
        Cursor = hit >= 0 && !disabledItems.Contains(hit) ? Cursors.Hand : Cursors.Default;
        if (hit != hoverIndex)
        {
            hoverIndex = hit;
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
        // The loop does not stop at a hit. Because items are separated by 4-pixel gaps, at most
        // one event fires per click.
        for (var x = 0; x < labels.Length; x += 1)
        {
            if (GetItemBounds(x).Contains(e.Location) && !disabledItems.Contains(x))
            {
                ItemClicked?.Invoke(this, x);
            }
        }

        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        for (var x = 0; x < labels.Length; x += 1)
        {
            var bounds = GetItemBounds(x);
            // Disabled takes precedence over selected. Selected and hovered items share the normal
            // text colour, and selection is also marked by bold text and the underline.
            var color = disabledItems.Contains(x)
                ? Theme().GetTextDisabled()
                : x == selectedIndex
                    ? Theme().GetText()
                    : x == hoverIndex
                        ? Theme().GetText()
                        : Theme().GetTextMuted();
            Painter.DrawText(
                g,
                labels[x],
                CreateFont(15f, x == selectedIndex, FontStyle.Regular),
                color,
                new Rectangle(
                    bounds.X,
                    0,
                    bounds.Width,
                    Height - ToPixels(3)
                ),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            );
            // The 2-pixel underline sits 3 pixels above the bottom, just clear of the separator
            // line drawn last on the bottom row.
            if (x == selectedIndex)
            {
                using var brush = new SolidBrush(Theme().GetAccent());
                g.FillRectangle(
                    brush,
                    bounds.X,
                    Height - ToPixels(3),
                    bounds.Width,
                    ToPixels(2)
                );
            }
        }

        using var pen = new Pen(Theme().GetSeparator(), Math.Max(1, ToPixels(1)));
        g.DrawLine(
            pen,
            0,
            Height - 1,
            Width,
            Height - 1
        );
    }
}
