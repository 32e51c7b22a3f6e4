/*
 * Provides a vertically scrolling container. A padded StackPanel viewport is shifted up by the
 * scroll offset, and an optional Content control is laid over it at a fixed position. A thin thumb
 * on the right edge shows the offset and can also drive it. Changes to the content or the offset
 * call PerformLayout, and OnLayout clamps the offset and then places the viewport, the content and
 * the thumb. While dragging, the thumb reads and writes its owner's ScrollOffset, so both work
 * from one shared offset.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using App.Widgets;

namespace App.Themes;

internal sealed class ScrollablePanel : ThemedControl
{
    private ThemedControl? _content;

    private readonly ScrollThumb _thumb;

    private int _scrollOffset;

    public readonly StackPanel Viewport = new()
    {
        SidePadding = 16f,
        TopPadding = 14f,
        BottomPadding = 12f
    };

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ThemedControl? Content
    {
        get
        {
            return _content;
        }
        set
        {
            // The old content is removed first, so the panel keeps at most one content child at a
            // time.
            if (_content is not null)
            {
                base.Controls.Remove(_content);
            }
            _content = value;
            if (value is not null)
            {
                base.Controls.Add(value);
                value.BringToFront();
            }
            PerformLayout();
        }
    }

    public ScrollablePanel()
    {
        Controls.Add(Viewport);
        _thumb = new ScrollThumb(this);
        Controls.Add(_thumb);
        _thumb.BringToFront();
    }

    public override Color? BackColorOverride => Theme().GetBackground();

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme().GetBackground());
    }

    public int ContentHeight()
    {
        return Viewport.PreferredHeight(base.Width);
    }

    public int GetMaxScroll()
    {
        // This is zero when the content fits. For example, 900 px of content in a 600 px panel
        // gives 300.
        return Math.Max(0, ContentHeight() - base.Height);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ScrollOffset
    {
        get
        {
            return _scrollOffset;
        }
        set
        {
            int offset = Math.Clamp(value, 0, GetMaxScroll());
            // Unchanged values skip the relayout.
            if (offset != _scrollOffset)
            {
                _scrollOffset = offset;
                PerformLayout();
            }
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Adding Viewport in the constructor may trigger layout before _thumb is assigned, so
        // layout waits until then.
        if (_thumb is null)
        {
            return;
        }
        int contentHeight = ContentHeight();
        // The offset is clamped again because a resize or a content change can shrink the maximum.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, contentHeight - base.Height));
        // A negative top hides the part of the viewport that is scrolled past.
        Viewport.SetBounds(0, -_scrollOffset, base.Width, contentHeight);
        Viewport.PerformLayout();
        if (_content is not null)
        {
            int padding = ThemedControl.ToPixels(Viewport.SidePadding);
            int width = base.Width - 2 * padding;
            _content.SetBounds(padding, ThemedControl.ToPixels(8f), width, _content.PreferredHeight(width));
            _content.BringToFront();
        }
        _thumb.Visible = contentHeight > base.Height;
        if (_thumb.Visible)
        {
            int track = base.Height - ThemedControl.ToPixels(8f);
            // The thumb's length is proportional to the visible share, with a floor of 30 scaled
            // px. For example, with a height of 600, content of 1200 and unscaled pixels, the
            // track is 592 and the thumb is 296. At offset 300 it sits at y = 4 + 296 * 300 / 600
            // = 152.
            int thumbLength = Math.Max(ThemedControl.ToPixels(30f), track * base.Height / contentHeight);
            int y = ThemedControl.ToPixels(4f) + (track - thumbLength) * _scrollOffset / Math.Max(1, contentHeight - base.Height);
            _thumb.SetBounds(base.Width - ThemedControl.ToPixels(7f), y, ThemedControl.ToPixels(5f), thumbLength);
        }
    }

    public void HandleWheel(int delta)
    {
        // Integer division means one 120-unit notch moves 48 scaled px, and a smaller delta moves
        // nothing. A positive delta scrolls up.
        ScrollOffset -= delta / 120 * ThemedControl.ToPixels(48f);
    }

    private sealed class ScrollThumb : ThemedControl
    {
        private readonly ScrollablePanel _owner;

        private int _dragStartY;

        private int _dragStartOffset;

        private bool _dragging;

        public ScrollThumb(ScrollablePanel owner)
        {
            _owner = owner;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme().GetBackground());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Painter.FillRoundedRect(e.Graphics, base.IsHovered || _dragging ? Theme().GetTextDisabled() : Theme().GetSeparator(), new RectangleF(0f, 0f, base.Width, base.Height), base.Width / 2f);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _dragging = true;
            // Screen coordinates keep the reference point steady while the thumb moves under the
            // pointer.
            _dragStartY = Cursor.Position.Y;
            _dragStartOffset = _owner.ScrollOffset;
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _dragging = false;
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging)
            {
                // Dragging across the free track, which is the track minus the thumb's length,
                // covers the full scroll range.
                int freeTrack = _owner.Height - ThemedControl.ToPixels(8f) - base.Height;
                _owner.ScrollOffset = _dragStartOffset + (Cursor.Position.Y - _dragStartY) * _owner.GetMaxScroll() / Math.Max(1, freeTrack);
            }
            base.OnMouseMove(e);
        }
    }
}
