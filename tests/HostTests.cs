using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using App.Widgets;
using ScreenRecorder;

namespace Fenteria.Tests;

/// <summary>The program's capture, overlay, hotkey and mouse-hook classes on the Xvfb display, through libfenhost.</summary>
public class HostTests
{
    private static readonly Rectangle Area = new(100, 100, 200, 150);

    private sealed class TestForm : Form
    {
        public readonly List<int> Hotkeys = new();
        public int Clicks;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WmHotkey) { lock (Hotkeys) Hotkeys.Add((int)m.WParam); }
            base.WndProc(ref m);
        }

        protected override void OnMouseDown(MouseEventArgs e) { Clicks++; base.OnMouseDown(e); }
    }

    // A red borderless window over Area, with its message loop on a thread of its own.
    private static TestForm ShowRedWindow()
    {
        TestForm form = null;
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            form = new TestForm { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Area, BackColor = Color.Red, ShowInTaskbar = false };
            form.Shown += (s, e) => shown.Set();
            Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(shown.Wait(10000));
        Thread.Sleep(300);
        return form;
    }

    private static void Close(Form form) => form.Invoke(new Action(form.Close));

    private static void Xdotool(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
        p.WaitForExit();
        Thread.Sleep(150);
    }

    private static unsafe uint Pixel(nint bits, int width, int x, int y) => ((uint*)bits)[y * width + x] & 0xFFFFFF;

    // GdiCapture and ScreenCapture join the build with GpuScreenCapture (issue 5); drop this #if then.
    [Fact]
    public void ScreenCaptureRecordsTheWindowUnderTheRegionWithTheCursorAtThePointer()
    {
        var form = ShowRedWindow();
        try
        {
            Xdotool("mousemove 150 140");
            using var capture = new ScreenCapture(Area, 30);
            capture.SetBackend(CaptureBackend.Gdi);
            capture.SetCaptureCursor(true);
            var got = new ManualResetEventSlim();
            uint[] frame = null;
            capture.AddFrameCaptured((bits, w, h, stride, bpp, ticks) =>
            {
                if (got.IsSet) { return; }
                frame = new uint[w * h];
                for (int i = 0; i < frame.Length; i++) { frame[i] = Pixel(bits, w, i % w, i / w); }
                got.Set();
            });
            capture.Start();
            Assert.True(got.Wait(5000));
            capture.Stop();

            Assert.Equal(0xFF0000u, frame[140 * 200 + 180]);
            // The cursor's tip is at (50, 40) in the frame: every pixel that is not red lies close to it.
            var notRed = Enumerable.Range(0, frame.Length).Where(i => frame[i] != 0xFF0000u).ToList();
            Assert.NotEmpty(notRed);
            Assert.All(notRed, i => Assert.InRange(i % 200 - 50, -16, 32));
            Assert.All(notRed, i => Assert.InRange(i / 200 - 40, -16, 32));
        }
        finally { Close(form); }
    }

    [Fact]
    public void RegionOverlayDimsOutsideButLeavesTheRegionVisibleAndClickable()
    {
        var form = ShowRedWindow();
        RegionOverlay overlay = null;
        try
        {
            form.Invoke(new Action(() =>
            {
                overlay = new RegionOverlay();
                overlay.UpdateRegion(Area);
                overlay.SetActive(true);
                overlay.ShowOverlay();
            }));
            Thread.Sleep(500);

            using var gdi = new GdiCapture(Area.Width, Area.Height);
            nint bits = gdi.CopyRegion(Area, false, out _, out _);
            // The corner windows overlap the region by the frame thickness (2 px); X cannot leave them out of a capture.
            for (int y = 2; y < Area.Height - 2; y++)
                for (int x = 2; x < Area.Width - 2; x++)
                    Assert.Equal(0xFF0000u, Pixel(bits, Area.Width, x, y));
            bits = gdi.CopyRegion(new Rectangle(Area.Right + 50, Area.Y, 20, 20), false, out _, out _);
            Assert.NotEqual(0xFF0000u, Pixel(bits, Area.Width, 10, 10));

            Xdotool("mousemove 200 170 click 1");
            Thread.Sleep(300);
            Assert.Equal(1, form.Clicks);
        }
        finally
        {
            form.Invoke(new Action(() => overlay?.Dispose()));
            Close(form);
        }
    }

    [Fact]
    public void RegisteredHotkeyReachesTheWindowProcedure()
    {
        var form = ShowRedWindow();
        nint handle = (nint)form.Invoke(new Func<nint>(() => form.Handle));
        try
        {
            Assert.True(NativeMethods.RegisterHotKey(handle, 7, 0, 0x78)); // F9
            Xdotool("key F9");
            Thread.Sleep(300);
            Assert.Equal(new[] { 7 }, form.Hotkeys);
        }
        finally
        {
            NativeMethods.UnregisterHotKey(handle, 7);
            Close(form);
        }
    }

    [Fact]
    public void MouseHookSeesAWheelStepAndADrag()
    {
        var hook = new MouseHook();
        var wheel = new List<int>();
        var presses = new List<(Point, bool)>();
        var moves = new List<Point>();
        hook.AddWheelListener((p, delta) => { lock (wheel) wheel.Add(delta); });
        hook.AddButtonListener((Point p, bool down) => { lock (presses) presses.Add((p, down)); });
        hook.AddButtonListener((Point p, int _) => { lock (moves) moves.Add(p); });
        // The press and release listeners hear only the clicks the filter takes.
        hook.SetClickFilter(p => true);
        Xdotool("mousemove 300 300");
        // A Start right after a Stop, as when the frame is shown again, keeps the hook.
        hook.Start();
        Thread.Sleep(100);
        hook.Stop();
        hook.Start();
        try
        {
            Thread.Sleep(300);
            Xdotool("click 5");
            Xdotool("mousedown 1");
            Xdotool("mousemove 350 320");
            Xdotool("mouseup 1");
            Thread.Sleep(300);

            Assert.Equal(new[] { -120 }, wheel);
            Assert.Equal(new[] { (new Point(300, 300), true), (new Point(350, 320), false) }, presses);
            Assert.True(moves.Contains(new Point(350, 320)));
        }
        finally { hook.Stop(); }
    }
}
