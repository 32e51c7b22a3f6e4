/*
 * Builds 20x20 bitmaps with GDI+ calls the first time each property is read and keeps them in
 * private static fields. Every getter follows the same path: read its field, and when it is null
 * pass a drawing delegate to Render, store the result and return it, so later reads get that same
 * Bitmap instance. Render owns the Graphics object and turns on anti-aliasing before the delegate
 * runs, so delegates only issue fill, stroke and clip calls in pixel coordinates. The flag and
 * folder icons layer several shapes whose drawing order matters.
 */
using System;
using System.Drawing;

namespace App.Widgets;

/// <summary>
/// Small 20x20 icons drawn with GDI+ on first use and cached afterwards.
/// </summary>
public static class Icons
{
    private static Bitmap? recordIcon;

    private static Bitmap? stopIcon;

    private static Bitmap? pauseIcon;

    private static Bitmap? folderIcon;

    private static Bitmap? playIcon;

    private static Bitmap? documentIcon;

    private static Bitmap? britishFlagIcon;

    private static Bitmap? russianFlagIcon;

    private static Bitmap Render(Action<System.Drawing.Graphics> draw)
    {
        // The size is fixed at 20x20 with no DPI scaling, and every delegate draws inside that
        // square.
        Bitmap bitmap = new Bitmap(20, 20);
        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            draw(graphics);
            // Returning from inside the using disposes the Graphics before the caller receives the
            // bitmap.
            return bitmap;
        }
    }

    public static Bitmap RecordIcon
    {
        get
        {
            Bitmap? bitmap = recordIcon;
            // Null means not yet rendered; once stored, later reads skip drawing and share this
            // instance.
            if (bitmap is null)
            {
                bitmap = Render(delegate(System.Drawing.Graphics g)
                {
                    using System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(220, 45, 45));
                    // A circle 16 pixels across, inset 2 on each side, centred in the square.
                    g.FillEllipse(brush, 2, 2, 16, 16);
                });
                recordIcon = bitmap;
            }
            return bitmap;
        }
    }

    public static Bitmap StopIcon
    {
        get
        {
            Bitmap? bitmap = stopIcon;
            if (bitmap is null)
            {
                bitmap = Render(delegate(System.Drawing.Graphics g)
                {
                    using System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(35, 35, 35));
                    // A 14x14 square inset 3, spanning pixels 3 to 17.
                    g.FillRectangle(brush, 3, 3, 14, 14);
                });
                stopIcon = bitmap;
            }
            return bitmap;
        }
    }

    public static Bitmap PauseIcon
    {
        get
        {
            Bitmap? bitmap = pauseIcon;
            if (bitmap is null)
            {
                bitmap = Render(delegate(System.Drawing.Graphics g)
                {
                    using System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(35, 35, 35));
                    // Two bars 4 pixels wide at x 5..9 and 11..15, leaving a 2-pixel gap centred
                    // on x=10.
                    g.FillRectangle(brush, 5, 3, 4, 14);
                    g.FillRectangle(brush, 11, 3, 4, 14);
                });
                pauseIcon = bitmap;
            }
            return bitmap;
        }
    }

    public static Bitmap FolderIcon
    {
        get
        {
            Bitmap? bitmap = folderIcon;
            if (bitmap is null)
            {
                bitmap = Render(delegate(System.Drawing.Graphics g)
                {
                    using System.Drawing.SolidBrush brush0 = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(222, 170, 60));
                    using System.Drawing.SolidBrush solidBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(245, 196, 88));
                    // The darker tab is drawn first, and the body drawn next from y=7 covers the
                    // tab's bottom row, so only rows 4 to 6 of the tab stay visible.
                    g.FillRectangle(brush0, 2, 4, 8, 4);
                    g.FillRectangle(solidBrush, 2, 7, 16, 10);
                    using System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(176, 128, 40));
                    // The outline traces the body's edges; GDI+ strokes a width-16 rectangle out
                    // to x=18 and y=17, one pixel past the fill.
                    g.DrawRectangle(pen, 2, 7, 16, 10);
                });
                folderIcon = bitmap;
            }
            return bitmap;
        }
    }

    public static Bitmap PlayIcon
    {
        get
        {
            Bitmap? bitmap = playIcon;
            if (bitmap is null)
            {
                bitmap = Render(delegate(System.Drawing.Graphics g)
                {
                    using System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(46, 160, 67));
                    // A triangle from x=5 to a tip at (17,10), pointing right and centred
                    // vertically.
                    g.FillPolygon(brush, new System.Drawing.Point[]
                    {
                        new System.Drawing.Point(5, 3),
                        new System.Drawing.Point(17, 10),
                        new System.Drawing.Point(5, 17)
                    });
                });
                playIcon = bitmap;
            }
            return bitmap;
        }
    }

    public static Bitmap DocumentIcon
    {
        get
        {
            Bitmap? bitmap = documentIcon;
            if (bitmap is null)
            {
                bitmap = Render(delegate(System.Drawing.Graphics g)
                {
                    using System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                    using System.Drawing.Pen pen0 = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, 120, 120));
                    g.FillRectangle(brush, 3, 2, 14, 16);
                    g.DrawRectangle(pen0, 3, 2, 14, 16);
                    using System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(70, 110, 180), 1.6f);
                    // i takes the values 6, 9 and 12; 15 exceeds 14, so three text lines are drawn
                    // inside the page outline.
                    for (int i = 6; i <= 14; i += 3)
                    {
                        g.DrawLine(pen, 6, i, 14, i);
                    }
                });
                documentIcon = bitmap;
            }
            return bitmap;
        }
    }

    public static Bitmap BritishFlagIcon
    {
        get
        {
            Bitmap? bitmap = britishFlagIcon;
            if (bitmap is null)
            {
                bitmap = Render(delegate(System.Drawing.Graphics g)
                {
                    // Saves the untransformed state so the clip and transforms set next are undone
                    // by the final Restore(gs).
                    System.Drawing.Drawing2D.GraphicsState gs = g.Save();
                    g.SetClip(new System.Drawing.Rectangle(2, 2, 16, 16));
                    g.TranslateTransform(2f, 2f);
                    // Maps a 60x30 design grid onto the 16x16 clip: x scales by about 0.27 and y
                    // by about 0.53, so (60,30) lands at (18,18) and the flag is squeezed square.
                    g.ScaleTransform(16f / 60f, 16f / 30f);
                    using System.Drawing.SolidBrush bl = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(1, 33, 105));
                    using System.Drawing.SolidBrush rd = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, 16, 46));
                    g.FillRectangle(bl, 0, 0, 60, 30);
                    using System.Drawing.Pen whitePen = new System.Drawing.Pen(System.Drawing.Color.White, 6f);
                    // White diagonals 6 units wide, drawn corner to corner before the red ones
                    // that sit on top.
                    g.DrawLine(whitePen, 0, 0, 60, 30);
                    g.DrawLine(whitePen, 60, 0, 0, 30);
                    // Saves the state holding the square clip so the triangle clip added below can
                    // be dropped after the red diagonals.
                    System.Drawing.Drawing2D.GraphicsState before = g.Save();

                    using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        // Each triangle starts at the centre (30,15) and covers one side of a
                        // diagonal's centre line in one quadrant, turning around the centre;
                        // intersecting the clip with them keeps only that side of each red stroke.
                        path.AddPolygon(new System.Drawing.Point[]
                        {
                            new System.Drawing.Point(30, 15),
                            new System.Drawing.Point(60, 15),
                            new System.Drawing.Point(60, 30)
                        });
                        path.AddPolygon(new System.Drawing.Point[]
                        {
                            new System.Drawing.Point(30, 15),
                            new System.Drawing.Point(30, 30),
                            new System.Drawing.Point(0, 30)
                        });
                        path.AddPolygon(new System.Drawing.Point[]
                        {
                            new System.Drawing.Point(30, 15),
                            new System.Drawing.Point(0, 15),
                            new System.Drawing.Point(0, 0)
                        });
                        path.AddPolygon(new System.Drawing.Point[]
                        {
                            new System.Drawing.Point(30, 15),
                            new System.Drawing.Point(30, 0),
                            new System.Drawing.Point(60, 0)
                        });
                        g.SetClip(path, System.Drawing.Drawing2D.CombineMode.Intersect);
                    }
                    // The 4-unit red stroke is cut to its half on the triangle side, leaving 2 red
                    // units beside the centre line and 1 unit of white beyond them on that side.
                    using (System.Drawing.Pen rdPen = new System.Drawing.Pen(rd, 4f))
                    {
                        g.DrawLine(rdPen, 0, 0, 60, 30);
                        g.DrawLine(rdPen, 60, 0, 0, 30);
                        // Restoring here removes the triangle clip before the crosses, which must
                        // cover the whole flag.
                        g.Restore(before);
                    }
                    // A white cross 10 units wide (x 25..35, y 10..20), then a red cross 6 wide
                    // centred on it (x 27..33, y 12..18), leaving 2-unit white borders.
                    g.FillRectangle(System.Drawing.Brushes.White, 25, 0, 10, 30);
                    g.FillRectangle(System.Drawing.Brushes.White, 0, 10, 60, 10);
                    g.FillRectangle(rd, 27, 0, 6, 30);
                    g.FillRectangle(rd, 0, 12, 60, 6);
                    // Undoes the clip and transforms set at the start of the delegate.
                    g.Restore(gs);
                });
                britishFlagIcon = bitmap;
            }
            return bitmap;
        }
    }

    public static Bitmap RussianFlagIcon
    {
        get
        {
            Bitmap? bitmap = russianFlagIcon;
            if (bitmap is null)
            {
                bitmap = Render(delegate(System.Drawing.Graphics g)
                {
                    using System.Drawing.SolidBrush brush0 = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                    using System.Drawing.SolidBrush solidBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40, 80, 190));
                    using System.Drawing.SolidBrush brush1 = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(210, 45, 45));
                    // Three stripes of heights 5, 6 and 5 stacked from y=2 to y=18, 16 pixels in
                    // all, inset 2 on each side.
                    g.FillRectangle(brush0, 2, 2, 16, 5);
                    g.FillRectangle(solidBrush, 2, 7, 16, 6);
                    g.FillRectangle(brush1, 2, 13, 16, 5);
                });
                russianFlagIcon = bitmap;
            }
            return bitmap;
        }
    }
}
