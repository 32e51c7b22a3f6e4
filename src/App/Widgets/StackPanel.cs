using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace App.Widgets;

/// <summary>
/// A themed container that lays its visible children out in a vertical
/// stack at full inner width, with side, top and bottom padding and a gap
/// between items. Each item may carry its own gap.
/// </summary>
internal class StackPanel : ThemedControl
{
    /// <summary>
    /// Space, in logical pixels, between the left and right edges and the children.
    /// </summary>
    public float SidePadding;

    /// <summary>
    /// Space, in logical pixels, above the first child.
    /// </summary>
    public float TopPadding;

    /// <summary>
    /// Space, in logical pixels, below the last child.
    /// </summary>
    public float BottomPadding;

    /// <summary>
    /// Space, in logical pixels, left between an item's bottom edge and the
    /// next item's top edge.
    /// </summary>
    public float Gap = 12f;

    /// <summary>
    /// Gap overrides per child. Entries are never removed, so a child taken out of Controls still
    /// keeps its entry here.
    /// </summary>
    private readonly Dictionary<Control, float> customGaps = new();

    public T AddItem<T>(T Item, float? ItemGap = null) where T : Control
    {
        Controls.Add(Item);
        if (ItemGap.HasValue)
        {
            // Calling this again for the same item replaces its earlier gap.
            customGaps[Item] = ItemGap.Value;
        }
        return Item;
    }

    /// <summary>
    /// Each visible child, in order.
    /// </summary>
    private IEnumerable<Control> VisibleChildren => Controls.Cast<Control>().Where(C => C.Visible);

    /// <summary>
    /// Gap between the item above and this item's top edge.
    /// </summary>
    /// <param name="Item">The item</param>
    /// <param name="First">True for the first visible item</param>
    /// <returns>Gap in logical pixels; zero for the first item</returns>
    private float GapBefore(Control Item, bool First)
    {
        // The first visible item never gets a gap, including a custom one. A hidden leading child
        // passes the first slot to the next visible child.
        if (!First)
        {
            if (!customGaps.TryGetValue(Item, out float Value))
            {
                return Gap;
            }
            return Value;
        }
        return 0f;
    }

    private static int HeightOf(Control Item, int AvailableWidth)
    {
        // Non-themed children keep their current height. Themed children are measured at the width
        // they are about to be given.
        return Item is ThemedControl Themed ? Themed.PreferredHeight(AvailableWidth) : Item.Height;
    }

    /// <summary>
    /// Pixels the container needs to show its whole content at the given width.
    /// </summary>
    /// <param name="AvailableWidth">Available width, in pixels</param>
    /// <returns>Total height in pixels</returns>
    public override int PreferredHeight(int AvailableWidth)
    {
        // Each padding is rounded on its own, so the sum can differ from rounding the total. At
        // 1.5 scale, a padding of 15 gives 22 per side, so 44 in all.
        int innerWidth = AvailableWidth - 2 * ToPixels(SidePadding);
        int total = ToPixels(TopPadding) + ToPixels(BottomPadding);
        bool first = true;
        foreach (Control item in VisibleChildren)
        {
            // Must match OnLayout step for step, or the height reported to a parent won't equal
            // the space the children actually use.
            total += ToPixels(GapBefore(item, first)) + HeightOf(item, innerWidth);
            first = false;
        }
        return total;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        int left = ToPixels(SidePadding);
        int top = ToPixels(TopPadding);
        // The width can go negative when the panel is narrower than twice the padding. It is
        // passed unchanged to SetBounds.
        int innerWidth = Width - 2 * left;
        bool first = true;
        foreach (Control item in VisibleChildren)
        {
            top += ToPixels(GapBefore(item, first));
            int height = HeightOf(item, innerWidth);
            // Setting bounds on a TextLabel doesn't relayout this panel. Only a text change calls
            // Parent.PerformLayout.
            item.SetBounds(left, top, innerWidth, height);
            top += height;
            first = false;
        }
    }
}
