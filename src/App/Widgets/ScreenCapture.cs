using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Fenteria;
using ScreenRecorder;

namespace App.Widgets
{
    /// <summary>
    /// Screen capture of the selected region. The frames are taken on a dedicated thread at a fixed rate
    /// and handed to the subscribers of the frame callback.
    /// Two backends: the video card and GDI as a fallback.
    /// A frame takes a snapshot of the region under the lock: if the region changes mid-frame, the current one is used.
    /// </summary>
    public sealed class ScreenCapture : IDisposable
    {
        /// <summary>Environment variable: "gdi" forces the GDI capture, "gpu" the video card one.</summary>
        public const string CaptureBackendVariable = "FENTERIA_CAPTURE";

        /// <summary>
        /// Start and Stop are expected on one controlling thread; the capture thread only reads the
        /// flags and the region.
        /// </summary>
        private Thread _thread;
        private volatile bool _running;
        private volatile bool _paused;
        private readonly object _regionLock = new object();
        private Rectangle _region;
        private volatile int _fps;
        private readonly int _outWidth;
        private readonly int _outHeight;
        private int _actualFps;
        private long _captureTicksTotal;
        private long _captureTickCount;
        /// <summary>
        /// Read once per recording, in Start and in TakeCapture, so a change mid-recording does not
        /// switch the source.
        /// </summary>
        private CaptureBackend _backend;
        /// <summary>
        /// Holds a CaptureBackend value as an int so it can be volatile; it is written by Start's
        /// thread and by the capture thread.
        /// </summary>
        private volatile int _active;
        private string _lastError;
        private bool _captureCursor;
        /// <summary>
        /// A source prepared in Start and handed over once to the capture thread; whichever side
        /// takes it clears the field first, so it is disposed only once.
        /// </summary>
        private ICaptureSource _ready;

        /// <summary>
        /// Called on the capture thread; the pixel pointer is valid only during the call, because
        /// the source may reuse or release it afterwards.
        /// </summary>
        private event Action<IntPtr, int, int, int, int, long> FrameCaptured;

        /// <summary>Actual capture rate in fps, measured every three seconds.</summary>
        public int GetMeasuredFps() => Volatile.Read(ref _actualFps);

        /// <summary>How long capturing the frames took in total, and how many frames were captured.</summary>
        internal (long TicksTotal, long Count) CaptureTimings =>
            (Interlocked.Read(ref _captureTicksTotal),
             Interlocked.Read(ref _captureTickCount));

        /// <summary>Which backend is chosen by settings; effective only at the start of a recording, not mid-way.</summary>
        public CaptureBackend GetBackend() => _backend;

        public void SetBackend(CaptureBackend backend) => _backend = backend;

        /// <summary>The one actually acting now: `Gpu` can become `Gdi` after a failure.</summary>
        public CaptureBackend GetActiveBackend() => (CaptureBackend)_active;

        /// <summary>Why the video card's capture failed, so the fallback to GDI isn't confused with the reason.</summary>
        public string GetLastError() => _lastError;

        public void AddFrameCaptured(Action<IntPtr, int, int, int, int, long> handler) => FrameCaptured += handler;

        public void RemoveFrameCaptured(Action<IntPtr, int, int, int, int, long> handler) => FrameCaptured -= handler;

        public int GetOutputWidth() => _outWidth;

        public int GetOutputHeight() => _outHeight;

        public bool GetCaptureCursor() => _captureCursor;

        public void SetCaptureCursor(bool captureCursor) => _captureCursor = captureCursor;

        /// <summary>
        /// An output size of zero or less falls back to the region's size, so a 1920x1080 region
        /// with no output size gives a 1920x1080 frame.
        /// </summary>
        public ScreenCapture(Rectangle region, int fps, int outWidth = 0, int outHeight = 0)
        {
            // The environment variable overrides the default, but SetBackend can still change the
            // choice before Start.
            _backend = Environment.GetEnvironmentVariable(CaptureBackendVariable)?.ToLowerInvariant() switch
            {
                "gdi" => CaptureBackend.Gdi,
                "gpu" => CaptureBackend.Gpu,
                _ => CaptureBackend.Auto
            };

            _region = region;
            _fps = fps;
            _outWidth = outWidth > 0 ? outWidth : region.Width;
            _outHeight = outHeight > 0 ? outHeight : region.Height;
        }

        public void Start()
        {
            // A second Start while running is ignored, so the thread and the prepared source are
            // never duplicated.
            if (_running) { return; }

            Logger.Info($"Screen capture starting: region={_region}, fps={_fps}, capture={GetBackend()}");

            // The video card's capture is taken before the thread starts: if it doesn't start, the thread uses GDI.
            _ready = GetBackend() != CaptureBackend.Gdi ? TryStartGpuCapture() : null;

            _running = true;
            _paused = false;
            _thread = new Thread(CaptureLoop)
            {
                IsBackground = true,
                Name = "ScreenCapture"
            };
            _thread.Start();
        }

        public void Stop()
        {
            // The loop checks this flag once per frame, so the join below usually ends within one
            // frame interval plus the copy time.
            _running = false;

            // Joining from the capture thread itself would deadlock, so that case is skipped.
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join(TimeSpan.FromSeconds(2));
            }

            // A capture prepared in Start that the thread never took is released here.
            var prepared = _ready;
            if (prepared != null)
            {
                // If the thread is still alive after the timeout, it may be about to take the
                // source, so it is left for the thread to release.
                if (_thread == null || !_thread.IsAlive)
                {
                    _ready = null;
                    prepared.Dispose();
                }
            }

            Logger.Info("Screen capture stopped");
        }

        public void SetPaused(bool paused) => _paused = paused;

        public void SetRegion(Rectangle region)
        {
            lock (_regionLock)
            {
                _region = region;
            }
        }

        public void SetTargetFps(int fps)
        {
            // Only this setter clamps to 1..60; the constructor keeps the fps as given, and the
            // loop reads it once when it starts.
            _fps = Math.Max(1, Math.Min(60, fps));
        }

        public void Dispose()
        {
            Stop();
            _thread = null;
        }

        private ICaptureSource TryStartGpuCapture()
        {
            try
            {
                var gpu = new GpuScreenCapture(_outWidth, _outHeight);
                Logger.Info("Screen capture: video card — " + gpu.DeviceName);
                _active = (int)CaptureBackend.Gpu;
                return gpu;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                Logger.Error($"Screen capture on the video card did not start ({ex.GetType().Name}: {ex.Message}); using GDI", null);
                return null;
            }
        }

        /// <summary>
        /// This is the only place the loop gets its source: the prepared video-card one if there is
        /// one, otherwise GDI.
        /// </summary>
        private ICaptureSource TakeCapture()
        {
            var prepared = _ready;
            if (prepared != null)
            {
                _ready = null;
                return prepared;
            }

            if (GetBackend() == CaptureBackend.Gdi)
            {
                Logger.Info("Screen capture: GDI (FENTERIA_CAPTURE=gdi)");
            }

            _active = (int)CaptureBackend.Gdi;
            return new GdiCapture(_outWidth, _outHeight);
        }

        private void CaptureLoop()
        {
            // The rate is fixed for the whole loop; for example 30 fps gives an interval of about
            // 33.3 ms.
            double fps = Math.Max(1, _fps);
            double frameInterval = 1000.0 / fps;
            var sw = Stopwatch.StartNew();
            double next = 0;
            bool started = false;
            double nextFpsReport = 0;
            int framesCounted = 0;

            // Sets the system timer to 1 ms so Thread.Sleep can keep short intervals; it is paired
            // with timeEndPeriod in the finally block.
            NativeMethods.timeBeginPeriod(1);
            ICaptureSource capture = null;

            try
            {
                capture = TakeCapture();

                while (_running)
                {
                    Rectangle region;
                    lock (_regionLock) { region = _region; }

                    // While paused or with an empty region, no frame is taken, but the loop keeps
                    // its timing and fps reporting.
                    if (!_paused && !region.IsEmpty && region.Width > 0 && region.Height > 0)
                    {
                        // The frame grid starts with the first captured frame.
                        if (!started) { next = sw.Elapsed.TotalMilliseconds; started = true; }

                        IntPtr pixels = IntPtr.Zero;
                        int stride = 0;
                        long vTicks = 0;
                        long t0 = Stopwatch.GetTimestamp();

                        try
                        {
                            pixels = capture.CopyRegion(region, GetCaptureCursor(), out stride, out vTicks);
                            Interlocked.Add(ref _captureTicksTotal, Stopwatch.GetTimestamp() - t0);
                            Interlocked.Increment(ref _captureTickCount);
                        }
                        catch (Exception ex) when (capture.Backend == CaptureBackend.Gpu)
                        {
                            // The video card's capture died mid-way (fullscreen change, session switch, driver reset) —
                            // the rest of the recording goes on GDI.
                            _lastError = ex.Message;
                            Logger.Error($"Screen capture on the video card failed ({ex.GetType().Name}: {ex.Message}); switching to GDI, the recording goes on", null);
                            try { capture.Dispose(); } catch (Exception e) { Logger.Error("Could not release the video card's capture", e); }
                            _active = (int)CaptureBackend.Gdi;
                            capture = new GdiCapture(_outWidth, _outHeight);
                            // Retries the same frame on GDI so this tick still delivers a frame
                            // when it can.
                            try { pixels = capture.CopyRegion(region, GetCaptureCursor(), out stride, out vTicks); }
                            catch (Exception e) { Logger.Error("GDI capture failed", e); }
                        }

                        if (pixels != IntPtr.Zero)
                        {
                            try
                            {
                                // Pause is checked again because it can be set while the copy is
                                // running.
                                if (!_paused) { FrameCaptured?.Invoke(pixels, _outWidth, _outHeight, stride, 4, vTicks); }
                            }
                            finally
                            {
                                // Releases the source's frame after the subscribers return, even
                                // if one of them throws.
                                capture.ReleaseFrame();
                            }

                            framesCounted++;
                        }
                    }

                    double now = sw.Elapsed.TotalMilliseconds;

                    if (now - nextFpsReport >= 3000)
                    {
                        // Example: 87 frames over 3000 ms gives round(29) = 29 fps.
                        int actualFps = (int)Math.Round(framesCounted * 1000.0 / (now - nextFpsReport));
                        Volatile.Write(ref _actualFps, actualFps);

                        // A warning is logged only below 85% of the target, for example below 25.5
                        // fps at 30 fps.
                        if (!_paused && actualFps < fps * 0.85)
                        {
                            Logger.Info($"Capture throughput below target: actual={actualFps}fps, target={fps}fps, surface={_outWidth}x{_outHeight}, capture={GetActiveBackend()}");
                        }

                        framesCounted = 0;
                        nextFpsReport = now;
                    }

                    // Frames are scheduled on fixed grid times rather than by sleeping a fixed
                    // interval after each frame, so the time spent copying does not push later
                    // frames back.
                    next += frameInterval;
                    if (now - next > frameInterval)
                    {
                        // Lost a lot (the machine got tied up longer than an interval): re-sync to the grid, no catch-up.
                        next += Math.Floor((now - next) / frameInterval) * frameInterval;
                    }

                    int wait = (int)(next - sw.Elapsed.TotalMilliseconds);
                    if (wait > 0) { Thread.Sleep(wait); }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Screen capture stopped by an error", e);
            }
            finally
            {
                // Dispose is the last step; a failure here is logged and does not stop
                // timeEndPeriod from running.
                try { capture?.Dispose(); } catch (Exception e) { Logger.Error("Could not release the screen capture", e); }

                NativeMethods.timeEndPeriod(1);
            }
        }

        /// <summary>
        /// Subtracts the given rectangles from the region and maps what's left onto the output frame:
        /// the pieces' edges are rounded outwards and clipped to the output size.
        /// </summary>
        internal static List<Rectangle> ComputeCaptureRects(Rectangle region, IEnumerable<Rectangle> cut, int outWidth, int outHeight)
        {
            // Each hole splits every piece into up to four non-overlapping strips: the full-width
            // strips above and below, then the left and right parts within the overlap's rows.
            var remaining = new List<Rectangle> { region };

            foreach (var hole in cut)
            {
                var pieces = new List<Rectangle>();

                foreach (var piece in remaining)
                {
                    var overlap = Rectangle.Intersect(piece, hole);

                    if (overlap.IsEmpty) { pieces.Add(piece); continue; }

                    if (overlap.Top > piece.Top) { pieces.Add(Rectangle.FromLTRB(piece.Left, piece.Top, piece.Right, overlap.Top)); }
                    if (overlap.Bottom < piece.Bottom) { pieces.Add(Rectangle.FromLTRB(piece.Left, overlap.Bottom, piece.Right, piece.Bottom)); }
                    if (overlap.Left > piece.Left) { pieces.Add(Rectangle.FromLTRB(piece.Left, overlap.Top, overlap.Left, overlap.Bottom)); }
                    if (overlap.Right < piece.Right) { pieces.Add(Rectangle.FromLTRB(overlap.Right, overlap.Top, piece.Right, overlap.Bottom)); }
                }

                remaining = pieces;
                // If nothing remains, the region lies fully inside the holes, for example a single
                // monitor's bounds.
                if (remaining.Count == 0) { break; }
            }

            var tiles = new List<Rectangle>(remaining.Count);
            double scaleX = (double)outWidth / region.Width, scaleY = (double)outHeight / region.Height;

            foreach (var rect in remaining)
            {
                // Rounding outward means a tile can cover a partly visible output pixel;
                // GdiCapture fills tiles before the copy, so the copy then overwrites it.
                var tile = Rectangle.FromLTRB(
                    Math.Max(0, (int)Math.Floor((rect.Left   - region.X) * scaleX)),
                    Math.Max(0, (int)Math.Floor((rect.Top    - region.Y) * scaleY)),
                    Math.Min(outWidth,  (int)Math.Ceiling((rect.Right  - region.X) * scaleX)),
                    Math.Min(outHeight, (int)Math.Ceiling((rect.Bottom - region.Y) * scaleY)));

                if (tile.Width > 0 && tile.Height > 0) { tiles.Add(tile); }
            }

            return tiles;
        }

        /// <summary>
        /// Where the visible mouse cursor lands in the output frame, scaled the same way as the region.
        /// The icon info's bitmaps must be released with <see cref="ReleaseIconInfo"/>.
        /// </summary>
        internal static bool TryGetCursorOverlay(Rectangle region, int outWidth, int outHeight, out IntPtr cursorHandle,
                                                 out NativeMethods.IconInfo iconInfo, out Rectangle onOutput)
        {
            cursorHandle = IntPtr.Zero;
            iconInfo = default;
            onOutput = default;

            var info = new NativeMethods.CursorInfo { Size = Marshal.SizeOf<NativeMethods.CursorInfo>() };
            if (!NativeMethods.GetCursorInfo(ref info)) { return false; }

            // CURSOR_SHOWING
            if ((info.Flags & NativeMethods.CursorShowing) == 0) { return false; }
            if (!NativeMethods.GetIconInfo(info.Cursor, out iconInfo)) { return false; }

            // Assumes the region has a non-zero size; the capture loop skips empty regions before
            // calling.
            double sx = (double)outWidth / region.Width, sy = (double)outHeight / region.Height;

            // SM_CXCURSOR, SM_CYCURSOR
            int width = Math.Max(1, (int)Math.Round(NativeMethods.GetSystemMetrics(NativeMethods.SmCxCursor) * sx)),
                height = Math.Max(1, (int)Math.Round(NativeMethods.GetSystemMetrics(NativeMethods.SmCyCursor) * sy));

            // The hotspot is subtracted so the cursor's tip lands on the pointer's screen
            // position.
            int x = (int)Math.Round((info.ScreenPosition.X - region.X) * sx) - (int)Math.Round(iconInfo.HotspotX * sx),
                y = (int)Math.Round((info.ScreenPosition.Y - region.Y) * sy) - (int)Math.Round(iconInfo.HotspotY * sy);
            cursorHandle = info.Cursor;
            onOutput = new Rectangle(x, y, width, height);

            return true;
        }

        internal static void ReleaseIconInfo(NativeMethods.IconInfo iconInfo)
        {
            if (iconInfo.MaskBitmap != IntPtr.Zero) { NativeMethods.DeleteObject(iconInfo.MaskBitmap); }
            if (iconInfo.ColorBitmap != IntPtr.Zero) { NativeMethods.DeleteObject(iconInfo.ColorBitmap); }
        }
    }
}
