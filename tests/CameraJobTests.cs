/*
 * Exercises the camera features through a live MainForm opened with MainFormTests' helpers, driven
 * by clicks, reflected calls and xdotool input. One test records with the camera on and checks
 * with ffmpeg that the picture's pixels reached the saved video; one checks the camera format
 * chosen when no size is picked; one presses the camera hotkeys and rebinds one. Each test
 * switches the camera back off and closes the form in finally, and restores the quality or hotkey
 * it changed, because those settings are saved and would carry into later tests.
 */
using System.Diagnostics;
using System.Drawing;
using App.Widgets;
using ScreenRecorder;
using static Fenteria.Tests.MainFormTests;

namespace Fenteria.Tests;

/// <summary>The camera picture and its hotkeys, through the main window with the stand-in camera (stubs/libmfcamera.so).</summary>
public class CameraJobTests
{
    /// <summary>One row of pixels of the frame at <paramref name="seconds"/>, as RGB.</summary>
    private static byte[] Row(string mp4, double seconds, int x, int y, int width)
    {
        // ffmpeg seeks to the given second, takes one frame, crops a width x 1 strip at (x, y) and
        // writes raw rgb24 to stdout, so the result holds 3 bytes per pixel; invariant formatting
        // keeps the seconds' decimal point independent of culture.
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", FormattableString.Invariant($"-v error -ss {seconds} -i \"{mp4}\" -frames:v 1 -vf format=rgb24,crop={width}:1:{x}:{y} -f rawvideo -pix_fmt rgb24 -"))
            { UseShellExecute = false, RedirectStandardOutput = true });
        var pixels = new MemoryStream();
        // Stdout is drained to the end before WaitForExit so ffmpeg cannot stall on a full pipe.
        ffmpeg.StandardOutput.BaseStream.CopyTo(pixels);
        ffmpeg.WaitForExit();
        return pixels.ToArray();
    }

    [Fact]
    public void WithTheCameraOnARecordingShowsThePictureOnScreenAndDrawsItIntoTheFrames()
    {
        Xdotool("mousemove 640 400");    // The frame centres on the pointer and stays still
        MainForm form = Open();
        try
        {
            Click(form, "cameraSwitch");
            Click(form, "recordButton");
            // Waits for recording to be on and for finalizing to be over before the preview is
            // inspected.
            Until(() => Get<bool>(form, "IsRecordingMode") && !Get<bool>(form, "finalizing"));
            var preview = Get<CameraPreviewForm>(form, "overlay");
            // Visibility, bounds and the overlay rectangle are read in one Invoke on the UI
            // thread, so all three come from the same moment.
            var (shown, bounds, place) = ((bool, Rectangle, RectangleF))form.Invoke(new Func<object>(() => (preview.Visible, preview.Bounds, preview.GetOverlayBounds())));
            Assert.True(shown, "the camera picture is not on screen");
            // The preview window must sit exactly on the overlay rectangle, rounded to whole
            // pixels.
            Assert.Equal(Rectangle.Round(place), bounds);
            // The region is read while recording, to turn the picture's screen position into
            // output pixels after the file is saved.
            Rectangle region = Get<ViewportController>(form, "viewport").GetBounds();
            Thread.Sleep(2000);
            Click(form, "finishButton");
            Until(() => !Get<bool>(form, "IsRecordingMode") && !Get<bool>(form, "finalizing"));

            // A row through the picture's centre, in output pixels: the test pattern's coloured bars.
            string saved = Get<string>(form, "lastSavedPath");
            // Output pixels per screen pixel, with the video taken as 1080 wide across the region:
            // a 540-wide region gives 2.
            double scale = 1080.0 / region.Width;
            byte[] row = Row(saved, 1, (int)((place.X - region.X) * scale), (int)((place.Y + place.Height / 2 - region.Y) * scale), (int)(place.Width * scale));
            // A pixel counts as coloured when its largest and smallest channels differ by more
            // than 100, which no grey, black or white pixel does.
            int coloured = Enumerable.Range(0, row.Length / 3).Count(i => row.Skip(i * 3).Take(3).Max() - row.Skip(i * 3).Take(3).Min() > 100);
            // More than a quarter of the row must be coloured; a 300-pixel row needs over 75.
            Assert.True(coloured > row.Length / 3 / 4, $"{coloured} coloured pixels of {row.Length / 3}");
        }
        finally
        {
            if (Get<ToggleSwitch>(form, "cameraSwitch").Checked)
                Click(form, "cameraSwitch");
            Close(form);
        }
    }

    [Fact]
    public void WithNoSizeChosenTheCameraIsAskedForHalfTheCaptureHeight()
    {
        MainForm form = Open();
        var quality = Get<DropdownSelector>(form, "qualityBox");
        var size = Get<DropdownSelector>(form, "cameraSizeBox");
        try
        {
            // 9:16 at 720p is 1280 high: of the stand-in camera's sizes, 1280x720 has the 640 lines asked for, 640x480 not.
            Call(form, "OnAspectIndexChanged", Get<SegmentedBar>(form, "aspectChoiceBox"), 0);
            // The 720 quality and size index 0 are set together on the UI thread before the camera
            // is switched on.
            form.Invoke(new Action(() => { quality.SelectValue(AspectPresets.Qualities.First(q => q.GetShortSide() == 720)); size.SelectedIndex = 0; }));
            Click(form, "cameraSwitch");
            Call(form, "BeginCameraPick");    // As a recording's start does
            // The pick finishes on its own; activeCamera stays null until a camera has been
            // opened.
            Until(() => Get<CameraSource>(form, "activeCamera") != null, 10);
            Assert.Equal(new CameraSize(1280, 720, 30), Get<CameraSource>(form, "activeCamera").GetCurrentFormat());
        }
        finally
        {
            // Cancels any pick still running, then puts quality back to 1080 for the tests that
            // follow.
            Call(form, "CancelCameraPick");
            form.Invoke(new Action(() => quality.SelectValue(AspectPresets.Qualities.First(q => q.GetShortSide() == 1080))));
            if (Get<ToggleSwitch>(form, "cameraSwitch").Checked)
                Click(form, "cameraSwitch");
            Close(form);
        }
    }

    [Fact]
    public void CameraHotkeysFillAndHideAndAPickedKeyIsSavedAndRegistered()
    {
        MainForm form = Open();
        var camera = Get<FocusController>(form, "cameraFocus");
        try
        {
            Click(form, "cameraSwitch");
            // Each press is followed by a wait for the state to flip, so the next press is not
            // sent before the last took effect; F6 shows and hides the full view.
            Xdotool("key F6");
            Until(() => camera.IsFullShown, 5);
            Xdotool("key F6");
            Until(() => !camera.IsFullShown, 5);
            // The first F7 turns zoom off, so the camera starts zoomed after switching on.
            Xdotool("key F7");
            Until(() => !camera.IsZoomed, 5);
            Xdotool("key F7");
            Until(() => camera.IsZoomed, 5);

            Call(form, "OnFullKeyPicked", null, 0);    // F2 for fill ↔ window
            // The picked key is saved at once, as reloaded settings show.
            Assert.Equal(113, RecorderSettings.Load().HotkeyCameraFull);
            // The new key works without reopening the form, so it has also been registered.
            Xdotool("key F2");
            Until(() => camera.IsFullShown, 5);
            Xdotool("key F2");
            Until(() => !camera.IsFullShown, 5);
        }
        finally
        {
            Call(form, "OnFullKeyPicked", null, 3);    // F6 again
            if (Get<ToggleSwitch>(form, "cameraSwitch").Checked)
                Click(form, "cameraSwitch");
            Close(form);
        }
    }
}
