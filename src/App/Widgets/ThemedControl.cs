using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Widgets;

/// <summary>
/// Base class for every themed control. A control with no explicit
/// background inherits the first explicit background found among its
/// ancestors and falls back to the current theme's background when no
/// ancestor provides one.
/// <para>
/// Also centralizes behavior shared by most controls: repainting on theme
/// changes, hover and press tracking and the rounded focus ring.
/// </para>
/// </summary>
internal abstract class ThemedControl : Control
{
    /// <summary>
    /// True while the cursor is over the control.
    /// </summary>
    protected bool IsHovered;

    /// <summary>
    /// True while a left button press on the control is active.
    /// </summary>
    protected bool IsPressed;

    protected ThemedControl()
    {
        // These styles must all be set together. Without UserPaint, the OnPaint and
        // OnPaintBackground overrides in subclasses would not take over painting.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint               // paint only in WM_PAINT, no flicker
            | ControlStyles.OptimizedDoubleBuffer            // cache painted image, repaint only on invalidation
            | ControlStyles.UserPaint                        // the control does its own painting
            | ControlStyles.ResizeRedraw                     // repaint the whole control on resize
            , true);

        // Subscribes to a static event, which keeps the control reachable. Dispose must
        // unsubscribe, or disposed controls stay alive and keep repainting.
        ThemeManager.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// Current theme palette.
    /// </summary>
    protected static Palette Theme() => ThemeManager.AppliedTheme();

    protected static int ToPixels(float Value) => Dpi.ScaleToPixels(Value);

    /// <summary>
    /// Font at the given logical point size for the current DPI.
    /// </summary>
    /// <param name="Size">Logical point size</param>
    /// <param name="Bold">True for bold weight</param>
    /// <param name="Style">Optional additional styles</param>
    /// <returns>Scaled font</returns>
    protected static Font CreateFont(float Size, bool Bold = false, FontStyle Style = FontStyle.Regular)
        => FontCache.GetFont(Size, Dpi.BaseDpi, Style, Bold);

    /// <summary>
    /// Height the control needs at the given width; containers measure with this.
    /// </summary>
    /// <param name="AvailableWidth">Width available to the control</param>
    /// <returns>Current height by default</returns>
    public virtual int PreferredHeight(int AvailableWidth) => base.Height;

    /// <summary>
    /// Width the control needs; containers measure with this.
    /// </summary>
    public virtual int PreferredWidth() => base.Width;

    /// <summary>
    /// Returns the effective background color by walking up the parent chain.
    /// Uses the first ancestor that provides an explicit color, falling back
    /// to the current theme's background when no ancestor does.
    /// </summary>
    protected Color EffectiveBackColor()
    {
        {
            // Starts at the parent, not at this control. A control's own override is used only by
            // its children, so its own painted background comes from its ancestors.
            Control? Current = Parent;

            while (Current is not null)
            {
                // Ancestors that are not ThemedControl are passed over, and the walk continues
                // through them to their parents.
                if (Current is ThemedControl Ancestor && Ancestor.BackColorOverride is Color Value)
                {
                    return Value;
                }
                Current = Current.Parent;
            }
            return Theme().GetBackground();
        }
    }

    /// <summary>
    /// Explicit background color, or null for inheritance.
    /// </summary>
    public virtual Color? BackColorOverride => null;

    /// <summary>
    /// Re-applies the theme and repaints when the theme changes.
    /// </summary>
    private void OnThemeChanged()
    {
        ApplyTheme(); Invalidate();
    }

    /// <summary>
    /// Called when the theme changes, before the control repaints.
    /// </summary>
    protected virtual void ApplyTheme() { }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clears the whole clip region with the inherited color, so the corners outside a rounded
        // body blend into the surface behind.
        e.Graphics.Clear(EffectiveBackColor());
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        IsHovered = true; Invalidate(); base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Also clears the press state, because a button release outside the control would
        // otherwise leave it drawn as pressed.
        IsHovered = false; IsPressed = false; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button is MouseButtons.Left)
        {
            IsPressed = true; Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Clears the press for any button, even though only a left press sets it.
        IsPressed = false; Invalidate(); base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate(); base.OnEnabledChanged(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        if (Visible)
        {
            // Lays the control out again when it becomes visible, because children may have been
            // added or resized while it was hidden.
            PerformLayout();
        }
        base.OnVisibleChanged(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate(); base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate(); base.OnLostFocus(e);
    }

    /// <summary>
    /// Strokes the focus cue around a control: a blend of the theme accent
    /// with the background, drawn inside the bounds at the given corner
    /// radius. Only drawn while the control has focus and focus cues are shown.
    /// </summary>
    /// <param name="Graphics">Target graphics</param>
    /// <param name="Bounds">Ring bounds</param>
    /// <param name="Radius">Corner radius matching the body</param>
    protected void DrawFocusRing(Graphics Graphics, Rectangle Bounds, float Radius)
    {
        if (Focused && ShowFocusCues)
        {
            // The pen width is at least 1.5 even when scaling would round it down. At 96 DPI,
            // ToPixels(1.5) gives 2 after midpoint-to-even rounding.
            Painter.DrawRoundedRect(Graphics, Palette.Blend(Theme().GetAccent(), EffectiveBackColor(), 0.2), Bounds, Radius, Math.Max(1.5f, ToPixels(1.5f)));
        }
    }

    protected override void Dispose(bool Disposing)
    {
        if (Disposing)
        {
            // Disposing with false means finalization. In that case the static event is left
            // alone, and only explicit disposal unsubscribes.
            ThemeManager.ThemeChanged -= OnThemeChanged;
        }
        base.Dispose(Disposing);
    }
}
