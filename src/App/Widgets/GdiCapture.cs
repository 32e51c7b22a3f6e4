using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Fenteria;
using ScreenRecorder;

namespace App.Widgets
{
    /// <summary>
    /// CPU capture through GDI: StretchBlt of the screen into a DIB section.
    /// Used when the video card's capture is not available, or after it fails, for the rest of the recording.
    /// </summary>
    internal sealed class GdiCapture : ICaptureSource, IDisposable
    {
        private readonly int _width;
        private readonly int _height;
        private readonly IntPtr _screenDC;
        private readonly IntPtr _memDC;
        private readonly IntPtr _bitmap;
        private readonly IntPtr _oldBitmap;
        private readonly IntPtr _bits;

        public CaptureBackend Backend => CaptureBackend.Gdi;
        public string DisplayName => "GDI";

        public GdiCapture(int outWidth, int outHeight)
        {
            _width = outWidth;
            _height = outHeight;

            // The whole-screen DC is held for the life of the object and released in Dispose.
            _screenDC = NativeMethods.GetDC(IntPtr.Zero);
            _memDC = NativeMethods.CreateCompatibleDC(_screenDC);

            var bi = new NativeMethods.BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
                Width = _width,
                Height = -_height,             // Top-down
                Planes = 1,
                BitCount = 32,
                Compression = 0                // BI_RGB
            };

            // The bits pointer stays valid as long as the section exists; CopyRegion returns it,
            // so the same buffer is overwritten on each frame.
            _bitmap = NativeMethods.CreateDIBSection(_screenDC, ref bi, 0, out _bits, IntPtr.Zero, 0);

            // Partial allocations are released here because Dispose is never called when the
            // constructor throws.
            if (_screenDC == IntPtr.Zero || _memDC == IntPtr.Zero || _bitmap == IntPtr.Zero || _bits == IntPtr.Zero)
            {
                string message = $"Could not allocate capture surfaces: src={_screenDC}, dc={_memDC}, bmp={_bitmap}, bits={_bits}";
                Logger.Error(message, null);

                if (_bitmap != IntPtr.Zero) { NativeMethods.DeleteObject(_bitmap); }
                if (_memDC != IntPtr.Zero) { NativeMethods.DeleteDC(_memDC); }
                if (_screenDC != IntPtr.Zero) { NativeMethods.ReleaseDC(IntPtr.Zero, _screenDC); }

                throw new InvalidOperationException(message);
            }

            // The previous bitmap is kept so Dispose can select it back in before deleting the
            // section.
            _oldBitmap = NativeMethods.SelectObject(_memDC, _bitmap);

            // Scaled capture: COLORONCOLOR.
            NativeMethods.SetStretchBltMode(_memDC, 3);
            NativeMethods.SetBrushOrgEx(_memDC, 0, 0, IntPtr.Zero);

            Logger.Info($"Capture surfaces ready: output={_width}x{_height}, stride={_width * 4}");
        }

        public IntPtr CopyRegion(Rectangle region, bool captureCursor, out int stride, out long timestamp)
        {
            stride = _width * 4;

            var t0 = Stopwatch.GetTimestamp();
            timestamp = t0;

            // The parts of the region that lie outside every monitor are filled with black.
            foreach (var tile in ScreenCapture.ComputeCaptureRects(region, Enumerable.Select(Screen.AllScreens, s => s.Bounds), _width, _height))
            {
                // The tiles are blacked out before StretchBlt because off-screen areas may not be
                // overwritten by the copy and would otherwise keep the previous frame.
                NativeMethods.PatBlt(_memDC, tile.X, tile.Y, tile.Width, tile.Height, NativeMethods.Blackness);
            }

            if (!NativeMethods.StretchBlt(_memDC, 0, 0, _width, _height, _screenDC, region.X, region.Y, region.Width, region.Height, NativeMethods.SrcCopy))
            {
                Logger.Error($"StretchBlt failed for region {region}", null);
                return IntPtr.Zero;
            }

            if (captureCursor) { CompositeCursor(region); }

            // GDI batches its calls: flush them before the bits are read.
            NativeMethods.GdiFlush();

            var t1 = Stopwatch.GetTimestamp();

            // The frame's moment is the middle of the copy.
            timestamp = t0 + (t1 - t0) / 2;

            return _bits;
        }

        /// <summary>
        /// ReleaseFrame is empty because the pixels are already in the DIB, which stays owned until
        /// Dispose.
        /// </summary>
        public void ReleaseFrame()
        {
            // The screen is in the DIB itself: no action needed.
        }

        private void CompositeCursor(Rectangle region)
        {
            if (!ScreenCapture.TryGetCursorOverlay(region, _width, _height, out var cursorHandle, out var iconInfo, out var onOutput)) { return; }

            // DiNormal draws both the mask and the image; the icon bitmaps are freed even if
            // drawing throws.
            try { NativeMethods.DrawIconEx(_memDC, onOutput.X, onOutput.Y, cursorHandle, onOutput.Width, onOutput.Height, 0, IntPtr.Zero, NativeMethods.DiNormal); }
            finally { ScreenCapture.ReleaseIconInfo(iconInfo); }
        }

        public void Dispose()
        {
            NativeMethods.SelectObject(_memDC, _oldBitmap);
            NativeMethods.DeleteObject(_bitmap);
            NativeMethods.DeleteDC(_memDC);
            NativeMethods.ReleaseDC(IntPtr.Zero, _screenDC);
        }
    }
}
