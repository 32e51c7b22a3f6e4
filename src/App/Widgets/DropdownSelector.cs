/*
 * Shows the label of the selected entry from a list of label/value pairs and lets the user pick
 * another through PopupMenu, opened by a click or by Return, Space or F4. A menu choice comes back
 * through OnItemSelected as a list index and goes through the SelectedIndex setter, which repaints
 * and raises SelectionChanged only when the index actually changes. SetItems replaces the list and
 * re-finds the previous selection by value equality, but writes the index field directly, so no
 * event is raised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Widgets;

internal sealed class DropdownSelector : ThemedControl
{
    /// <summary>
    /// Labels are what gets painted and listed in the menu; values are matched with object.Equals
    /// by SetItems and SelectValue.
    /// </summary>
    private readonly List<(string label, object value)> entries = new();

    /// <summary>
    /// -1 means nothing selected; any index outside the list also reads as no selection (null
    /// value, empty text).
    /// </summary>
    private int selectedIndex = -1;
    public float ItemHeight = 34f;

    public bool AllowOpen = true;

    public DropdownSelector()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    private event EventHandler SelectionChanged;

    public void AddSelectionChanged(EventHandler handler)
    {
        SelectionChanged += handler;
    }

    public void RemoveSelectionChanged(EventHandler handler)
    {
        SelectionChanged -= handler;
    }

    public void SetItems(IEnumerable<(string label, object value)> items, object selected = null)
    {
        // The fallback value must be read before Clear, because GetSelectedValue looks into the
        // list. For example, if the old value was 5 and the new items hold 5 at position 2, the
        // index becomes 2; if 5 is absent it becomes -1. Passing null never clears the selection;
        // it keeps the current value.
        var value = selected ?? GetSelectedValue();
        entries.Clear();
        entries.AddRange(items);
        selectedIndex = entries.FindIndex(i => Equals(i.value, value));
        Invalidate();
    }

    public int ItemCount()
    {
        return entries.Count;
    }

    public object GetItemValue(int index)
    {
        // Uses the list indexer directly, so an index outside 0..ItemCount()-1 throws.
        return entries[index].value;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            // No bounds check is made: any integer is stored. Setting the same index skips both
            // the repaint and the event.
            if (selectedIndex == value)
                return;
            selectedIndex = value;
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public object GetSelectedValue()
    {
        if (selectedIndex >= 0 && selectedIndex < entries.Count)
            return entries[selectedIndex].value;

        return null;
    }

    public string SelectedText =>
        (selectedIndex >= 0 && selectedIndex < entries.Count) ? entries[selectedIndex].label : "";

    public void SelectValue(object value)
    {
        // If no entry matches, this sets -1, which clears the selection and raises
        // SelectionChanged if something was selected before.
        SelectedIndex = entries.FindIndex(i => Equals(i.value, value));
    }

    public override int PreferredHeight(int width) => ThemedControl.ToPixels(ItemHeight);

    /// <summary>
    /// Widest label at 13pt plus 44 units, reserved for the 12-unit text inset and the chevron
    /// area. An empty list falls back to 80 + 44 units.
    /// </summary>
    public override int PreferredWidth() =>
        (entries.Count == 0
            ? ThemedControl.ToPixels(80f)
            : entries.Max(i =>
                Painter.MeasureText(i.label, ThemedControl.CreateFont(13f, false, FontStyle.Regular), int.MaxValue, false)
                    .Width)) + ThemedControl.ToPixels(44f);

    private void OpenMenu()
    {
        if (!Enabled || entries.Count == 0)
            return;
        // The control's width is passed as the menu's minimum width, so the menu is never narrower
        // than the selector.
        PopupMenu.ShowMenu(this, entries.Select(i => i.label).ToList(), selectedIndex, OnItemSelected, Width);
    }

    protected override void OnClick(EventArgs e)
    {
        OpenMenu();
        base.OnClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base is still called afterward, so KeyDown subscribers also see these keys.
        if (e.KeyCode is Keys.Return or Keys.Space or Keys.F4)
            OpenMenu();
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var rect = new RectangleF(0f, 0f, Width, Height);
        Painter.FillRoundedRect(g,
            IsHovered && Enabled ? ThemedControl.Theme().GetInputHover() : ThemedControl.Theme().GetInput(), rect,
            ThemedControl.ToPixels(8f));
        Painter.DrawRoundedRect(g, ThemedControl.Theme().GetInputBorder(), rect, ThemedControl.ToPixels(8f),
            Math.Max(1, ThemedControl.ToPixels(1f)));
        var color = Enabled ? ThemedControl.Theme().GetText() : ThemedControl.Theme().GetTextDisabled();
        // The text box starts 12 units in and stops 44 units short of the width, leaving room for
        // the chevron. Long labels are cut with an ellipsis.
        Painter.DrawText(g, SelectedText, ThemedControl.CreateFont(13f, false, FontStyle.Regular), color,
            new Rectangle(ThemedControl.ToPixels(12f), 0, Width - ThemedControl.ToPixels(44f), Height),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        var arrowSize = ThemedControl.ToPixels(16f);
        // 16-unit chevron, 12 units from the right edge, centered vertically.
        Painter.DrawGlyph(g, FrameFormat.ChevronDown,
            new RectangleF(Width - ThemedControl.ToPixels(12f) - arrowSize, (Height - arrowSize) / 2f, arrowSize,
                arrowSize),
            Enabled ? ThemedControl.Theme().GetTextMuted() : ThemedControl.Theme().GetTextDisabled());
        DrawFocusRing(g, ClientRectangle, ThemedControl.ToPixels(8f));
    }

    /// <summary>
    /// Going through SelectedIndex means picking the already selected entry raises nothing.
    /// </summary>
    private void OnItemSelected(int index)
    {
        SelectedIndex = index;
    }
}
