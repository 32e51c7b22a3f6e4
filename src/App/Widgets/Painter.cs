using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace App.Widgets;

/// <summary>
/// Low-level drawing helpers shared by controls: rounded rectangle paths,
/// anti-aliased solid fills and strokes, text drawing and measuring, and
/// monotone glyphs.
/// </summary>
internal static class Painter
{
    /// <summary>
    /// Builds a rounded rectangle path. Falls back to a plain rectangle when
    /// the corner diameter would be half a pixel or less.
    /// </summary>
    /// <param name="Shape">Bounding rectangle</param>
    /// <param name="Radius">Corner radius</param>
    /// <returns>Closed path</returns>
    public static System.Drawing.Drawing2D.GraphicsPath RoundedRectPath(RectangleF Shape, float Radius)
    {
        System.Drawing.Drawing2D.GraphicsPath GraphicsPath = new();

        // The diameter is capped by the shorter side, so the arcs never overlap. A radius of 10 on
        // a 12-pixel-tall box gives a diameter of 12.
        float diameter = Math.Min(Radius * 2f, Math.Min(Shape.Width, Shape.Height));
        // A diameter of 0.5 or less, including a zero or negative radius, gives a plain rectangle.
        // AddArc can fail on degenerate sizes.
        if (diameter <= 0.5f)
        {
            GraphicsPath.AddRectangle(Shape);
            return GraphicsPath;
        }

        GraphicsPath.AddArc(Shape.X, Shape.Y, diameter, diameter, 180f, 90f);
        GraphicsPath.AddArc(Shape.Right - diameter, Shape.Y, diameter, diameter, 270f, 90f);
        GraphicsPath.AddArc(Shape.Right - diameter, Shape.Bottom - diameter, diameter, diameter, 0f, 90f);
        GraphicsPath.AddArc(Shape.X, Shape.Bottom - diameter, diameter, diameter, 90f, 90f);
        GraphicsPath.CloseFigure();
        return GraphicsPath;
    }

    /// <summary>
    /// Anti-aliased solid fill of a rounded rectangle.
    /// </summary>
    /// <param name="Graphics">Target graphics</param>
    /// <param name="Color">Fill color</param>
    /// <param name="Shape">Bounding rectangle</param>
    /// <param name="Radius">Corner radius</param>
    public static void FillRoundedRect(System.Drawing.Graphics Graphics, Color Color, RectangleF Shape, float Radius)
    {
        Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using System.Drawing.Drawing2D.GraphicsPath GraphicsPath = RoundedRectPath(Shape, Radius);
        using SolidBrush solidBrush = new(Color);
        Graphics.FillPath(solidBrush, GraphicsPath);
    }

    /// <summary>
    /// Anti-aliased border stroke around a rounded rectangle. Shape is inset
    /// by half the stroke width so the stroke lies inside the requested bounds.
    /// </summary>
    /// <param name="Graphics">Target graphics</param>
    /// <param name="Color">Border color</param>
    /// <param name="Shape">Bounding rectangle</param>
    /// <param name="Radius">Corner radius</param>
    /// <param name="Thickness">Stroke width</param>
    public static void DrawRoundedRect(System.Drawing.Graphics Graphics, Color Color, RectangleF Shape, float Radius, float Thickness = 1f)
    {
        Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Inflate with negative values shrinks the box by half the stroke on each side, so a
        // 2-pixel pen stays within the bounds. The struct passed in is a copy, so the caller's
        // value is unchanged.
        Shape.Inflate(-Thickness / 2f, -Thickness / 2f);
        using System.Drawing.Drawing2D.GraphicsPath GraphicsPath = RoundedRectPath(Shape, Radius);
        using Pen pen = new(Color, Thickness);
        Graphics.DrawPath(pen, GraphicsPath);
    }

    /// <summary>
    /// Draws text through GDI without prefix processing and without padding.
    /// </summary>
    /// <param name="Graphics">Target graphics</param>
    /// <param name="Text">Text to draw</param>
    /// <param name="Font">Font to draw with</param>
    /// <param name="Color">Text color</param>
    /// <param name="Shape">Bounds to draw in</param>
    /// <param name="Flags">Additional format flags</param>
    public static void DrawText(System.Drawing.Graphics Graphics, string Text, Font Font, Color Color, Rectangle Shape, TextFormatFlags Flags = TextFormatFlags.VerticalCenter)
    {
        // NoPrefix keeps '&' literal. NoPadding must match MeasureText, or measured and drawn
        // sizes would differ.
        TextFormatFlags textFormatFlags = Flags | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        System.Windows.Forms.TextRenderer.DrawText(Graphics, Text, Font, Shape, Color, textFormatFlags);
    }

    /// <summary>
    /// Measures text with the same flags as <see cref="DrawText"/>, so
    /// measured sizes match drawn sizes.
    /// </summary>
    /// <param name="Text">String to measure</param>
    /// <param name="Font">Font to measure with</param>
    /// <param name="Width">Maximum width to wrap at</param>
    /// <param name="Wrap">True to wrap words, false for a single line</param>
    /// <returns>Size of the full text block</returns>
    public static Size MeasureText(string Text, Font Font, int Width = int.MaxValue, bool Wrap = false)
    {
        // The flags mirror DrawText's fixed NoPrefix and NoPadding. Draw-only flags such as the
        // ellipsis are left out, since they don't change the measured block.
        TextFormatFlags textFormatFlags =
            (TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | ((!Wrap)
                ? TextFormatFlags.SingleLine
                : TextFormatFlags.WordBreak));
        return System.Windows.Forms.TextRenderer.MeasureText(
            Text, Font, new Size(Width, int.MaxValue), textFormatFlags);
    }

    /// <summary>
    /// Draws a glyph as monotone linework or fills in the given color, with a
    /// line weight that scales with the glyph size.
    /// </summary>
    /// <param name="Graphics">Target graphics</param>
    /// <param name="Glyph">Glyph to draw</param>
    /// <param name="Shape">Glyph bounds; the width sets the glyph size</param>
    /// <param name="Color">Stroke and fill color</param>
    public static void DrawGlyph(System.Drawing.Graphics Graphics, FrameFormat Glyph, RectangleF Shape, Color Color)
    {
        Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        GlyphFrame frame;
        // Only the width is used. The glyph is laid out in a square of that width, and the height
        // of Shape is ignored.
        frame.Size = Shape.Width;
        frame.Left = Shape.X;
        frame.Top = Shape.Y;
        // The stroke is 10% of the size with a floor of 1.2. A 20-pixel glyph gets a 2-pixel line.
        using Pen pen = new(
            Color,
            Math.Max(1.2f, frame.Size * 0.1f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using SolidBrush solidBrush = new(Color);
        switch (Glyph)
        {
            default:
                return;

            case FrameFormat.Logo:
            {
                // Fills the tile with the theme accent, not the given color. The white corner
                // brackets are drawn over it.
                FillRoundedRect(Graphics, ThemeManager.AppliedTheme().GetAccent(), Shape, frame.Size * 0.22f);

                using Pen bracketPen = new(Color.White, Math.Max(1.5f, frame.Size * 0.11f))
                {
                    StartCap = LineCap.Square,
                    EndCap = LineCap.Square
                };
                // The brackets are drawn at 27% and 73% with arms 15% long, so they mirror around
                // the centre.
                float near = 0.27f;
                float far = 0.73f;
                float arm = 0.15f;
                Graphics.DrawLines(bracketPen,
                [
                    At(near, near + arm, ref frame),
                    At(near, near, ref frame),
                    At(near + arm, near, ref frame)
                ]);
                Graphics.DrawLines(bracketPen,
                [
                    At(far - arm, near, ref frame),
                    At(far, near, ref frame),
                    At(far, near + arm, ref frame)
                ]);
                Graphics.DrawLines(bracketPen,
                [
                    At(near, far - arm, ref frame),
                    At(near, far, ref frame),
                    At(near + arm, far, ref frame)
                ]);
                Graphics.DrawLines(bracketPen,
                [
                    At(far - arm, far, ref frame),
                    At(far, far, ref frame),
                    At(far, far - arm, ref frame)
                ]);
                return;
            }

            case FrameFormat.Folder:
                Graphics.DrawLines(pen,
                [
                    At(0.12f, 0.3f, ref frame),
                    At(0.12f, 0.8f, ref frame),
                    At(0.88f, 0.8f, ref frame),
                    At(0.88f, 0.38f, ref frame),
                    At(0.5f, 0.38f, ref frame),
                    At(0.42f, 0.26f, ref frame),
                    At(0.12f, 0.26f, ref frame),
                    At(0.12f, 0.3f, ref frame)
                ]);
                return;

            case FrameFormat.Pause:
                Graphics.FillRectangle(solidBrush,
                    new RectangleF(
                        frame.Left + frame.Size * 0.28f,
                        frame.Top + frame.Size * 0.22f,
                        frame.Size * 0.14f,
                        frame.Size * 0.56f));
                Graphics.FillRectangle(solidBrush, new RectangleF(
                        frame.Left + frame.Size * 0.58f,
                        frame.Top + frame.Size * 0.22f,
                        frame.Size * 0.14f,
                        frame.Size * 0.56f));
                return;

            case FrameFormat.Stop:
                FillRoundedRect(Graphics, Color,
                    new RectangleF(
                        frame.Left + frame.Size * 0.28f,
                        frame.Top + frame.Size * 0.28f,
                        frame.Size * 0.44f,
                        frame.Size * 0.44f), frame.Size * 0.06f);
                return;

            case FrameFormat.Play:
            {
                Graphics.FillPolygon(solidBrush,
                [
                    At(0.3f, 0.2f, ref frame),
                    At(0.8f, 0.5f, ref frame),
                    At(0.3f, 0.8f, ref frame)
                ]);
                return;
            }

            case FrameFormat.Record:
                Graphics.FillEllipse(solidBrush,
                    new RectangleF(
                        frame.Left + frame.Size * 0.2f,
                        frame.Top + frame.Size * 0.2f,
                        frame.Size * 0.6f,
                        frame.Size * 0.6f));
                return;

            case FrameFormat.Lock:
            case FrameFormat.Unlock:
            {
                // Drawn with the glyph pen's width, so this outline matches the other strokes.
                DrawRoundedRect(
                    Graphics,
                    Color,
                    new RectangleF(
                        frame.Left + frame.Size * 0.22f,
                        frame.Top + frame.Size * 0.45f,
                        frame.Size * 0.56f,
                        frame.Size * 0.42f),
                    frame.Size * 0.08f,
                    pen.Width);

                // The two padlocks differ only in arc height and sweep (180 against 140 degrees)
                // and in whether the right stem is drawn.
                if (Glyph == FrameFormat.Lock)
                {
                    Graphics.DrawArc(
                        pen,
                        frame.Left + frame.Size * 0.32f,
                        frame.Top + frame.Size * 0.14f,
                        frame.Size * 0.36f,
                        frame.Size * 0.5f,
                        180f,
                        180f);
                }
                else
                {
                    Graphics.DrawArc(
                        pen,
                        frame.Left + frame.Size * 0.32f,
                        frame.Top + frame.Size * 0.1f,
                        frame.Size * 0.36f,
                        frame.Size * 0.5f,
                        180f,
                        140f);
                }

                if (Glyph == FrameFormat.Lock)
                {
                    Graphics.DrawLine(
                        pen,
                        At(0.32f, 0.39f, ref frame),
                        At(0.32f, 0.46f, ref frame));
                    Graphics.DrawLine(
                        pen,
                        At(0.68f, 0.39f, ref frame),
                        At(0.68f, 0.46f, ref frame));
                }
                else
                {
                    Graphics.DrawLine(
                        pen,
                        At(0.32f, 0.35f, ref frame),
                        At(0.32f, 0.46f, ref frame));
                }

                return;
            }

            case FrameFormat.ChevronDown:
                Graphics.DrawLines(pen,
                [
                    At(0.28f, 0.4f, ref frame),
                    At(0.5f, 0.62f, ref frame),
                    At(0.72f, 0.4f, ref frame)
                ]);
                return;

            case FrameFormat.Minimize:
                Graphics.DrawLine(pen, At(0.25f, 0.5f, ref frame), At(0.75f, 0.5f, ref frame));
                return;

            case FrameFormat.Close:
                Graphics.DrawLine(pen, At(0.27f, 0.27f, ref frame), At(0.73f, 0.73f, ref frame));
                Graphics.DrawLine(pen, At(0.73f, 0.27f, ref frame), At(0.27f, 0.73f, ref frame));
                return;

            case FrameFormat.Video:
                DrawRoundedRect(
                    Graphics,
                    Color,
                    new RectangleF(
                        frame.Left + frame.Size * 0.14f,
                        frame.Top + frame.Size * 0.22f,
                        frame.Size * 0.72f,
                        frame.Size * 0.56f),
                    frame.Size * 0.08f,
                    pen.Width);
                Graphics.FillPolygon(solidBrush,
                [
                    At(0.43f, 0.37f, ref frame),
                    At(0.62f, 0.5f, ref frame),
                    At(0.43f, 0.63f, ref frame)
                ]);
                return;

            case FrameFormat.Check:
                Graphics.DrawLines(pen,
                [
                    At(0.22f, 0.52f, ref frame),
                    At(0.42f, 0.72f, ref frame),
                    At(0.78f, 0.3f, ref frame)
                ]);
                return;
        }
    }

    /// <summary>
    /// Maps fractions of the glyph size to absolute points. At size 20 and left 10, the fraction
    /// 0.5 gives x=20.
    /// </summary>
    private static System.Drawing.PointF At(float X, float Y, ref GlyphFrame Frame)
    {
        return new System.Drawing.PointF(Frame.Left + X * Frame.Size, Frame.Top + Y * Frame.Size);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct GlyphFrame
    {
        public float Left;

        public float Size;

        public float Top;
    }
}
