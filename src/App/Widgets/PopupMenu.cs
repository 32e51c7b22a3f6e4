/*
 * Builds a throwaway themed ContextMenuStrip from a list of strings, checks the entry at
 * selectedIndex and calls onSelect with the clicked entry's position. The menu opens just below
 * the owner and is disposed after it closes. The colors come from ThemeManager.AppliedTheme() each
 * time a color property is read, so a menu shows whatever theme is applied at that moment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Widgets;

internal static class PopupMenu
{
    /// <summary>
    /// Each begin/end gradient pair returns the same color, so hover and margin fills come out
    /// flat.
    /// </summary>
    private sealed class MenuColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Colors.GetMenuBack();
        public override Color MenuBorder => Colors.GetInputBorder();
        public override Color MenuItemSelected => Colors.GetMenuHover();
        public override Color MenuItemBorder => Colors.GetMenuHover();
        public override Color MenuItemSelectedGradientBegin => Colors.GetMenuHover();
        public override Color MenuItemSelectedGradientEnd => Colors.GetMenuHover();
        public override Color ImageMarginGradientBegin => Colors.GetMenuBack();
        public override Color ImageMarginGradientMiddle => Colors.GetMenuBack();
        public override Color ImageMarginGradientEnd => Colors.GetMenuBack();
        public override Color CheckBackground => Colors.GetMenuBack();
        public override Color CheckSelectedBackground => Colors.GetMenuHover();
        public override Color CheckPressedBackground => Colors.GetMenuHover();
        public override Color SeparatorDark => Colors.GetSeparator();

        private static Palette Colors => ThemeManager.AppliedTheme();
    }

    private sealed class MenuRenderer : ToolStripProfessionalRenderer
    {
        public MenuRenderer() : base(new MenuColorTable())
        {
            // Square menu corners instead of the professional renderer's rounded ones.
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The text color is set from the theme here, since the color table has no slot for it;
            // disabled items get the disabled text color.
            e.TextColor = e.Item.Enabled ? ThemeManager.AppliedTheme().GetText() : ThemeManager.AppliedTheme().GetTextDisabled();
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // The base check drawing is replaced, not called. The glyph is a square of the smaller
            // side, centered; a 20x16 rectangle at (0,0) yields a 16x16 glyph at (2,0).
            var size = Math.Min(e.ImageRectangle.Width, e.ImageRectangle.Height);
            var rect = new RectangleF(e.ImageRectangle.X + ((e.ImageRectangle.Width - size) / 2f),
                e.ImageRectangle.Y + ((e.ImageRectangle.Height - size) / 2f), size, size);
            Painter.DrawGlyph(e.Graphics, FrameFormat.Check, rect, ThemeManager.AppliedTheme().GetAccent());
        }
    }

    public static void ShowMenu(Control owner, IReadOnlyList<string> items, int selectedIndex, Action<int> onSelect,
        int minWidth = 0)
    {
        // A height of 0 in MinimumSize leaves the height unconstrained; only the width is floored
        // at minWidth.
        var menu = new ContextMenuStrip
        {
            Renderer = new MenuRenderer(),
            Font = FontCache.GetFont(13f, Dpi.BaseDpi, FontStyle.Regular, false),
            ShowImageMargin = false,
            ShowCheckMargin = true,
            Padding = new Padding(Dpi.ScaleToPixels(4f)),
            MinimumSize = new Size(minWidth, 0)
        };
        for (var i = 0; i < items.Count; i++)
        {
            var text = items[i];
            var item = new ToolStripMenuItem(text)
            {
                Checked = i == selectedIndex,
                Padding = new Padding(Dpi.ScaleToPixels(4f), Dpi.ScaleToPixels(5f), Dpi.ScaleToPixels(4f),
                    Dpi.ScaleToPixels(5f))
            };
            // The for-loop variable is shared by all iterations, so each handler captures its own
            // copy. Without it, every click in a 3-item menu would report 3.
            var index = i;
            item.Click += delegate { onSelect(index); };
            menu.Items.Add(item);
        }

        // Dispose is queued on the owner's message loop instead of running inside the menu's own
        // Closed handler.
        menu.Closed += delegate { owner.BeginInvoke(new Action(menu.Dispose)); };
        // The position is in owner client coordinates: the left edge, 4 units below the owner's
        // bottom.
        menu.Show(owner, new Point(0, owner.Height + Dpi.ScaleToPixels(4f)));
    }
}
