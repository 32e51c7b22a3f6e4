/*
 * Draws a coloured frame around a screen rectangle and dims the rest of the virtual screen, using
 * nine borderless top-most forms. UpdateRegion stores the rectangle, and LayoutPanels places four
 * thin edge forms and four corner squares just outside it. LayoutPanels also records the four dim
 * bands around the on-screen part of the rectangle and gives the rectangle to the dimmer as the
 * hole to leave clear. The dimmer is one full-screen layered window whose bitmap is refilled
 * whenever its hole or alpha changes. It is visible only while the frame is shown, the overlay is
 * active and at least one band has area. The colour, thickness, opacity and capture-exclusion
 * setters push their value straight to the forms.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenRecorder
{
    /// <summary>
    /// Owns all nine forms, and Dispose hides and releases them, including the dimmer's bitmap and
    /// memory DC.
    /// </summary>
    public sealed class RegionOverlay : IDisposable
    {
        /// <summary>
        /// The edge and corner forms are created once in the constructor and afterwards only moved,
        /// recoloured, shown or hidden.
        /// </summary>
        private readonly EdgePanel leftEdge;

        private readonly EdgePanel topEdge;

        private readonly EdgePanel rightEdge;

        private readonly EdgePanel bottomEdge;

        private readonly CornerPanel topLeftCorner;

        private readonly CornerPanel topRightCorner;

        private readonly CornerPanel bottomLeftCorner;

        private readonly CornerPanel bottomRightCorner;

        /// <summary>
        /// A single window covering the virtual screen does all the dimming; its hole follows the
        /// rectangle passed to LayoutPanels.
        /// </summary>
        private readonly DimmerWindow dimmer;

        /// <summary>
        /// A second gate on the dimmer besides frame visibility; the edge and corner forms ignore
        /// it.
        /// </summary>
        private bool active;

        /// <summary>
        /// Set only by UpdateRegion and starts as the empty rectangle, so Redraw or SetThickness
        /// before the first UpdateRegion lay out around (0,0,0,0).
        /// </summary>
        private Rectangle region;

        /// <summary>
        /// The constructor and MakeClickThrough both read the value at index -20, OR extra bits
        /// into it and write it back.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(nint hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(nint hWnd, int index, int newLong);

        [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
        private static extern bool SetLayeredWindowAttributes(nint hWnd, uint colorKey, byte alpha, uint flags);

        /// <summary>
        /// Reads leftEdge alone, because SetShown, ShowOverlay and HideOverlay change all eight
        /// frame forms together.
        /// </summary>
        public bool GetShown()
        {
            return leftEdge.Visible;
        }

        /// <summary>
        /// Updates all eight frame forms first, then the dimmer, which also needs active and at
        /// least one band with area.
        /// </summary>
        public void SetShown(bool value)
        {
            leftEdge.Visible = topEdge.Visible = rightEdge.Visible = bottomEdge.Visible = value;
            topLeftCorner.Visible = topRightCorner.Visible = bottomLeftCorner.Visible = bottomRightCorner.Visible = value;
            UpdateDimmerVisibility(value);
        }

        public bool GetActive()
        {
            return active;
        }

        /// <summary>
        /// Re-evaluates the dimmer at once with the current frame visibility, so toggling active
        /// needs no further call.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            UpdateDimmerVisibility(GetShown());
        }

        public int GetOpacity()
        {
            return opacity;
        }

        /// <summary>
        /// Clamps to 0–100 and maps to a 0–255 alpha with integer division: 50 gives 12750 / 100 =
        /// 127, and 100 gives 255. Setting Alpha repaints the whole dimmer surface.
        /// </summary>
        public void SetOpacity(int value)
        {
            opacity = Math.Clamp(value, 0, 100);
            dimmer.Alpha = (byte)(opacity * 255 / 100);
        }

        /// <summary>
        /// When the region covers the whole screen, all four bands are empty and the dimmer stays
        /// hidden. segmentHidden starts all true, so nothing dims until a layout produces a band
        /// with area.
        /// </summary>
        private void UpdateDimmerVisibility(bool shown)
        {
            bool visible = shown && active && !segmentHidden.All(hidden => hidden);
            dimmer.Visible = visible;
        }

        public bool GetExcludeFromCapture()
        {
            return excludeFromCapture;
        }

        /// <summary>
        /// Reapplies the display affinity to all nine forms straight away.
        /// </summary>
        public void SetExcludeFromCapture(bool value)
        {
            excludeFromCapture = value;
            ApplyCaptureExclusion();
        }

        public int GetThickness()
        {
            return thickness;
        }

        /// <summary>
        /// Values below 1 become 1. The frame is then laid out again around the stored region so
        /// the new width shows at once.
        /// </summary>
        public void SetThickness(int value)
        {
            thickness = Math.Max(1, value);
            LayoutPanels(GetRegion());
        }

        /// <summary>
        /// Forwards to GetThickness, and AssignThickness forwards to SetThickness, so both pairs
        /// share one field.
        /// </summary>
        public int ReadThickness()
        {
            return GetThickness();
        }

        public void AssignThickness(int value)
        {
            SetThickness(value);
        }

        public Color GetColor()
        {
            return color;
        }

        /// <summary>
        /// Recolours the eight frame forms only; the dimmer's pixels are always black and only
        /// their alpha changes.
        /// </summary>
        public void SetColor(Color value)
        {
            color = value;
            leftEdge.BackColor = topEdge.BackColor = rightEdge.BackColor = bottomEdge.BackColor = color;
            topLeftCorner.BackColor = topRightCorner.BackColor = bottomLeftCorner.BackColor = bottomRightCorner.BackColor = color;
        }

        public Rectangle GetRegion()
        {
            return region;
        }

        /// <summary>
        /// Kept private so that outside callers go through UpdateRegion, which also lays the forms
        /// out again.
        /// </summary>
        private void SetRegion(Rectangle value)
        {
            region = value;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these defaults are already in
        /// place when the constructor reads excludeFromCapture, color and opacity.
        /// </summary>
        private bool excludeFromCapture = true;

        private int thickness = 2;

        private Color color = Color.FromArgb(255, 0, 180, 255);

        private int opacity = 50;

        /// <summary>
        /// Holds the bands above, below, left of and right of the visible region, in that index
        /// order, in screen coordinates as last written by SetDimSegment. Callers get only copies.
        /// </summary>
        private readonly Rectangle[] segments = new Rectangle[4];

        /// <summary>
        /// Parallel to segments: true means the band at that index has no area.
        /// </summary>
        private readonly bool[] segmentHidden = new bool[4]
        {
            true,
            true,
            true,
            true
        };

        public RegionOverlay()
        {
            // The dimmer's size and bitmap are fixed to the virtual screen as read here, while
            // LayoutPanels reads VirtualScreen again on every call.
            Rectangle screen = SystemInformation.VirtualScreen;
            dimmer = new DimmerWindow(screen)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None
            };
            // Reading dimmer.Handle creates the window handle, which runs
            // DimmerWindow.OnHandleCreated and builds its bitmap surface before any layout.
            int exStyle = GetWindowLong(dimmer.Handle, -20);
            // ORs fixed extended-style bits into the dimmer's existing style, keeping the bits it
            // already had.
            SetWindowLong(dimmer.Handle, -20, exStyle | 32 | 524288 | 134217728 | 128);
            if (excludeFromCapture)
            {
                NativeMethods.SetWindowDisplayAffinity(dimmer.Handle, 17u);
            }

            leftEdge = new EdgePanel(EdgeOrientation.Vertical)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = color
            };
            topEdge = new EdgePanel(EdgeOrientation.Horizontal)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = color
            };
            rightEdge = new EdgePanel(EdgeOrientation.Vertical)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = color
            };
            bottomEdge = new EdgePanel(EdgeOrientation.Horizontal)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = color
            };
            topLeftCorner = new CornerPanel(CornerPosition.TopLeft)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = color
            };
            topRightCorner = new CornerPanel(CornerPosition.TopRight)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = color
            };
            bottomLeftCorner = new CornerPanel(CornerPosition.BottomLeft)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = color
            };
            bottomRightCorner = new CornerPanel(CornerPosition.BottomRight)
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = color
            };
            // Every frame form gets the same style change, and while exclusion is on it gets the
            // same affinity as the dimmer.
            Form[] array = [leftEdge, topEdge, rightEdge, bottomEdge, topLeftCorner, topRightCorner, bottomLeftCorner, bottomRightCorner];
            foreach (Form form in array)
            {
                MakeClickThrough(form);
                if (excludeFromCapture)
                {
                    NativeMethods.SetWindowDisplayAffinity(form.Handle, 17u);
                }
            }

            // Pushes the default opacity to the dimmer, replacing DimmerWindow's own starting
            // alpha of 128 with 127.
            SetOpacity(opacity);
        }

        public void ShowOverlay()
        {
            leftEdge.Show();
            topEdge.Show();
            rightEdge.Show();
            bottomEdge.Show();
            topLeftCorner.Show();
            topRightCorner.Show();
            bottomLeftCorner.Show();
            bottomRightCorner.Show();
            // UpdateDimmerVisibility is passed true directly instead of reading leftEdge.Visible
            // back.
            UpdateDimmerVisibility(shown: true);
        }

        public void HideOverlay()
        {
            leftEdge.Hide();
            topEdge.Hide();
            rightEdge.Hide();
            bottomEdge.Hide();
            topLeftCorner.Hide();
            topRightCorner.Hide();
            bottomLeftCorner.Hide();
            bottomRightCorner.Hide();
            UpdateDimmerVisibility(shown: false);
        }

        /// <summary>
        /// Lays the forms out again around the stored region without changing it.
        /// </summary>
        public void Redraw() => LayoutPanels(region);

        public void UpdateRegion(Rectangle value)
        {
            SetRegion(value);
            LayoutPanels(value);
        }

        /// <summary>
        /// Edges sit just outside the area. With area (100,100,200,150) and t = 2, left is
        /// (98,98,2,154), top (98,98,204,2), right (300,98,2,154) and bottom (98,250,204,2). The
        /// top and bottom edges therefore also cover the corners.
        /// </summary>
        private void LayoutPanels(Rectangle area)
        {
            int t = thickness;
            int width = area.Width;
            int height = area.Height;
            int x = area.X;
            int y = area.Y;
            Rectangle screen = SystemInformation.VirtualScreen;
            // Each rectangle is shifted, not trimmed, to stay on the screen. For a region whose
            // left side is at screen x 0, the left edge moves from -2 to 0 and is drawn over the
            // region's first columns.
            leftEdge.Bounds = ClampToScreen(new Rectangle(x - t, y - t, t, height + 2 * t), screen);
            topEdge.Bounds = ClampToScreen(new Rectangle(x - t, y - t, width + 2 * t, t), screen);
            rightEdge.Bounds = ClampToScreen(new Rectangle(x + width, y - t, t, height + 2 * t), screen);
            bottomEdge.Bounds = ClampToScreen(new Rectangle(x - t, y + height, width + 2 * t, t), screen);
            // Corner squares are 2t wide and centred on the region's corners, half outside and
            // half inside. In the example above, top-right is (298,98,4,4) and bottom-left is
            // (98,248,4,4).
            int cornerSize = t * 2;
            topLeftCorner.Bounds = ClampToScreen(new Rectangle(x - t, y - t, cornerSize, cornerSize), screen);
            topRightCorner.Bounds = ClampToScreen(new Rectangle(x + width - t, y - t, cornerSize, cornerSize), screen);
            bottomLeftCorner.Bounds = ClampToScreen(new Rectangle(x - t, y + height - t, cornerSize, cornerSize), screen);
            bottomRightCorner.Bounds = ClampToScreen(new Rectangle(x + width - t, y + height - t, cornerSize, cornerSize), screen);
            // The bands are computed from the on-screen part of the area, but the hole is set from
            // the area itself; DimmerWindow.Redraw clips the hole to its own bounds.
            Rectangle visible = Rectangle.Intersect(area, screen);
            // With no overlap, band 0 holds the whole screen and the others are cleared, so one
            // band has area and the dimmer can still show.
            if (visible.IsEmpty)
            {
                SetDimSegment(0, new Rectangle(screen.X, screen.Y, screen.Width, screen.Height));
                SetDimSegment(1, Rectangle.Empty);
                SetDimSegment(2, Rectangle.Empty);
                SetDimSegment(3, Rectangle.Empty);
                dimmer.Hole = area;
                return;
            }

            // The top and bottom bands span the full screen width, while the left and right bands
            // span only the visible rows. With screen (0,0,1920,1080) and visible
            // (100,100,200,150), the bands are top (0,0,1920,100), bottom (0,250,1920,830), left
            // (0,100,100,150) and right (300,100,1620,150).
            SetDimSegment(0, new Rectangle(screen.X, screen.Y, screen.Width, visible.Top - screen.Y));
            SetDimSegment(1, new Rectangle(screen.X, visible.Bottom, screen.Width, screen.Bottom - visible.Bottom));
            SetDimSegment(2, new Rectangle(screen.X, visible.Top, visible.Left - screen.X, visible.Height));
            SetDimSegment(3, new Rectangle(visible.Right, visible.Top, screen.Right - visible.Right, visible.Height));
            dimmer.Hole = area;
        }

        /// <summary>
        /// A band whose width or height is zero or negative counts as hidden. Dimmer visibility is
        /// recomputed after each of the four calls in a layout.
        /// </summary>
        private void SetDimSegment(int index, Rectangle bounds)
        {
            segments[index] = bounds;
            segmentHidden[index] = bounds.Width <= 0 || !(bounds.Height > 0);
            UpdateDimmerVisibility(GetShown());
        }

        public Rectangle[] GetSegments()
        {
            // Returns a copy, so callers cannot change the stored bands.
            return (Rectangle[])segments.Clone();
        }

        public string GetDebugState()
        {
            return dimmer.DebugString();
        }

        /// <summary>
        /// Applies the dimmer's shown and active gates to each band separately, so a band reports
        /// visible only if it also has area.
        /// </summary>
        public bool[] GetSegmentVisibility()
        {
            return new bool[4]
            {
                GetShown() && active && !segmentHidden[0],
                GetShown() && active && !segmentHidden[1],
                GetShown() && active && !segmentHidden[2],
                GetShown() && active && !segmentHidden[3]
            };
        }

        /// <summary>
        /// Shrinks the size to at most the screen's, then moves the rectangle inside. Since the
        /// width is already no wider than the screen, the left correction keeps Right in bounds. On
        /// a screen at (0,0) that is 1920 wide, (1910,0,20,20) moves to X = 1900 and (-5,10,20,20)
        /// moves to X = 0.
        /// </summary>
        private static Rectangle ClampToScreen(Rectangle bounds, Rectangle screen)
        {
            bounds.Width = Math.Min(bounds.Width, screen.Width);
            bounds.Height = Math.Min(bounds.Height, screen.Height);
            if (bounds.X < screen.X)
            {
                bounds.X = screen.X;
            }

            if (bounds.Y < screen.Y)
            {
                bounds.Y = screen.Y;
            }

            if (bounds.Right > screen.Right)
            {
                bounds.X = screen.Right - bounds.Width;
            }

            if (bounds.Bottom > screen.Bottom)
            {
                bounds.Y = screen.Bottom - bounds.Height;
            }

            return bounds;
        }

        /// <summary>
        /// The order matches the fields: left, top, right and bottom edges, then the top-left,
        /// top-right, bottom-left and bottom-right corners.
        /// </summary>
        public Rectangle[] GetPanelBounds()
        {
            return
            [
                leftEdge.Bounds,
                topEdge.Bounds,
                rightEdge.Bounds,
                bottomEdge.Bounds,
                topLeftCorner.Bounds,
                topRightCorner.Bounds,
                bottomLeftCorner.Bounds,
                bottomRightCorner.Bounds
            ];
        }

        private void ApplyCaptureExclusion()
        {
            // Passes 17 to every form, the dimmer included, while exclusion is on, and 0 while it
            // is off.
            Form[] array = [leftEdge, topEdge, rightEdge, bottomEdge, topLeftCorner, topRightCorner, bottomLeftCorner, bottomRightCorner, dimmer];
            foreach (Form form in array)
            {
                NativeMethods.SetWindowDisplayAffinity(form.Handle, (uint)(excludeFromCapture ? 17 : 0));
            }
        }

        /// <summary>
        /// Needs the form's handle, so reading Handle creates it if it does not exist yet. The
        /// current extended style is ORed with a fixed mask and written back before the layered
        /// attributes are set.
        /// </summary>
        private static void MakeClickThrough(Form form)
        {
            int exStyle = GetWindowLong(form.Handle, -20);
            exStyle |= 134742176;
            SetWindowLong(form.Handle, -20, exStyle);
            SetLayeredWindowAttributes(form.Handle, 0u, byte.MaxValue, 2u);
        }

        public void Dispose()
        {
            // The dimmer is disposed last, after the eight frame forms.
            Form[] array = [leftEdge, topEdge, rightEdge, bottomEdge, topLeftCorner, topRightCorner, bottomLeftCorner, bottomRightCorner, dimmer];
            foreach (Form form in array)
            {
                form.Hide();
                form.Dispose();
            }
        }

        /// <summary>
        /// OnPaint draws nothing, so the form shows only its BackColor background. The orientation
        /// is stored only to be returned by GetOrientation.
        /// </summary>
        private sealed class EdgePanel : Form
        {
            private readonly EdgeOrientation orientation;

            public EdgePanel(EdgeOrientation orientation)
            {
                this.orientation = orientation;
            }

            public EdgeOrientation GetOrientation()
            {
                return orientation;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
            }
        }

        /// <summary>
        /// Like EdgePanel, a plain BackColor form whose stored corner is only returned by
        /// GetCorner.
        /// </summary>
        private sealed class CornerPanel : Form
        {
            private readonly CornerPosition corner;

            public CornerPanel(CornerPosition corner)
            {
                this.corner = corner;
            }

            public CornerPosition GetCorner()
            {
                return corner;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
            }
        }

        /// <summary>
        /// A full-screen layered window painted from a 32-bit bitmap held in a memory DC. Every
        /// pixel is black at the current alpha except the hole, which is cleared to zero.
        /// </summary>
        private sealed class DimmerWindow : Form
        {
            /// <summary>
            /// Fixed at construction; both the bitmap size and the window origin passed to
            /// UpdateLayeredWindow come from it.
            /// </summary>
            private readonly Rectangle screenBounds;

            private Rectangle hole;

            private byte alpha = 128;

            /// <summary>
            /// Points into the bitmap's pixel memory, which belongs to the bitmap, so it is valid
            /// only until Dispose deletes the bitmap.
            /// </summary>
            private nint bits;

            private nint bitmap;

            private nint oldBitmap;

            private nint memoryDc;

            /// <summary>
            /// Read only by DebugString.
            /// </summary>
            private bool lastUpdateOk;

            private bool surfaceReady;

            public DimmerWindow(Rectangle bounds)
            {
                screenBounds = bounds;
                Bounds = bounds;
                StartPosition = FormStartPosition.Manual;
                FormBorderStyle = FormBorderStyle.None;
            }

            /// <summary>
            /// Setting Hole or Alpha repaints the whole surface at once; both properties are
            /// write-only.
            /// </summary>
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public Rectangle Hole
            {
                set
                {
                    hole = value;
                    Redraw();
                }
            }

            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public byte Alpha
            {
                set
                {
                    alpha = value;
                    Redraw();
                }
            }

            public string DebugString()
            {
                return $"visible={Visible} handle={IsHandleCreated} surface={surfaceReady} lastOk={lastUpdateOk} bounds={Bounds} hole={hole}";
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                // Redraw does nothing until both the handle and the surface exist, so this first
                // Redraw applies any Hole or Alpha set earlier.
                base.OnHandleCreated(e);
                CreateSurface();
                Redraw();
            }

            private void CreateSurface()
            {
                // A negative height makes the bitmap top-down, so row 0 is the top of the screen,
                // which the row arithmetic in Redraw relies on.
                NativeMethods.BitmapInfoHeader bitmapInfo = new NativeMethods.BitmapInfoHeader
                {
                    Size = (uint)Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
                    Width = screenBounds.Width,
                    Height = -screenBounds.Height,
                    Planes = 1,
                    BitCount = 32,
                    Compression = 0u
                };
                bitmap = NativeMethods.CreateDIBSection(nint.Zero, ref bitmapInfo, 0u, out bits, nint.Zero, 0u);
                // The screen DC is needed only to create a compatible memory DC and is released
                // straight away.
                nint hdc = NativeMethods.GetDC(nint.Zero);
                memoryDc = NativeMethods.CreateCompatibleDC(hdc);
                NativeMethods.ReleaseDC(nint.Zero, hdc);
                // The DC's previous bitmap is kept so Dispose can select it back before deleting
                // this one.
                oldBitmap = NativeMethods.SelectObject(memoryDc, bitmap);
                // If either allocation failed, surfaceReady stays false and every Redraw is
                // skipped.
                surfaceReady = bitmap != nint.Zero && bits != nint.Zero;
            }

            private unsafe void Redraw()
            {
                if (surfaceReady && base.IsHandleCreated)
                {
                    int width = screenBounds.Width;
                    int height = screenBounds.Height;
                    // Puts the alpha in the top byte with all colour bytes zero, giving a
                    // translucent black pixel.
                    uint num = (uint)alpha << 24;
                    uint* ptr = (uint*)bits;
                    // The pixel count is computed as a long before the fill loop.
                    long num2 = (long)width * height;
                    for (long i = 0L; i < num2; i++)
                    {
                        ptr[i] = num;
                    }

                    // Converts the hole from screen to bitmap coordinates by subtracting the
                    // window origin, then clips it to the bitmap. A hole fully off the bitmap
                    // clips to empty and no pixel is cleared.
                    Rectangle rectangle = Rectangle.Intersect(new Rectangle(hole.X - screenBounds.X, hole.Y - screenBounds.Y, hole.Width, hole.Height), new Rectangle(0, 0, width, height));
                    for (int j = rectangle.Top; j < rectangle.Bottom; j++)
                    {
                        // Row j starts j × width × 4 bytes into the buffer, because 32-bit rows
                        // are four bytes per pixel with no padding.
                        uint* ptr2 = (uint*)((nint)ptr + (nint)((long)j * (long)width * 4));
                        for (int k = rectangle.Left; k < rectangle.Right; k++)
                        {
                            ptr2[k] = 0u;
                        }
                    }

                    NativeMethods.NativePoint pptDst = new NativeMethods.NativePoint
                    {
                        X = screenBounds.X,
                        Y = screenBounds.Y
                    };
                    NativeMethods.NativeSize psize = new NativeMethods.NativeSize
                    {
                        Width = width,
                        Height = height
                    };
                    NativeMethods.NativePoint pptSrc = default;
                    NativeMethods.BlendFunction pblend = new NativeMethods.BlendFunction
                    {
                        BlendOp = 0,
                        BlendFlags = 0,
                        SourceConstantAlpha = byte.MaxValue,
                        AlphaFormat = 1
                    };
                    // Pushes the whole bitmap to the window at the screen origin with constant
                    // alpha 255. On failure the error code is logged, and lastUpdateOk records the
                    // result for DebugString.
                    lastUpdateOk = NativeMethods.UpdateLayeredWindow(base.Handle, nint.Zero, ref pptDst, ref psize, memoryDc, ref pptSrc, 0u, ref pblend, 2u);
                    if (!lastUpdateOk)
                    {
                        Logger.Error($"UpdateLayeredWindow failed: {Marshal.GetLastWin32Error()}", null);
                    }
                }
            }

            protected override void Dispose(bool disposing)
            {
                // GDI cannot delete a bitmap while it is selected into a DC, so the old one is
                // selected back first. surfaceReady is cleared so any later Redraw does nothing.
                if (bitmap != nint.Zero)
                {
                    if (memoryDc != nint.Zero)
                    {
                        NativeMethods.SelectObject(memoryDc, oldBitmap);
                    }

                    NativeMethods.DeleteObject(bitmap);
                    NativeMethods.DeleteDC(memoryDc);
                    bitmap = (memoryDc = nint.Zero);
                    surfaceReady = false;
                }

                base.Dispose(disposing);
            }
        }

        private enum CornerPosition
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        private enum EdgeOrientation
        {
            Vertical,
            Horizontal
        }
    }
}
