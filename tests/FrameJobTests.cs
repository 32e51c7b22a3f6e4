/*
 * Drives a live MainForm through xdotool input and reflected access to its fields, checking the
 * frame region and the sound settings end to end. Helpers flip a switch only when it differs,
 * start or finish a recording and wait for finalizing to end, report the viewport's bounds once
 * they stop changing, and measure a saved file's mean loudness with ffmpeg's volumedetect. Tests
 * read state through ViewportController, RecorderSettings.Load and FollowSettings.Load, so they
 * check both what the window does and what it saves. Every test closes the form in finally.
 */
using System.Diagnostics;
using System.Drawing;
using App.Widgets;
using Fenteria;
using ScreenRecorder;
using static Fenteria.Tests.MainFormTests;

namespace Fenteria.Tests;

/// <summary>The frame and sound jobs of the main window: zoom key with wheel and drag, following, freezing, the frame's look,
/// system sound and microphone.</summary>
public class FrameJobTests
{
    private static void SetSwitch(MainForm form, string name, bool on)
    {
        // Clicking only on a mismatch lets callers state the wanted position; since a click always
        // toggles, an unconditional one would turn an already set switch the wrong way.
        if (Get<ToggleSwitch>(form, name).Checked != on) { Click(form, name); }
    }

    private static void Recording(MainForm form, bool on)
    {
        Click(form, on ? "recordButton" : "finishButton");
        // The wait needs both conditions, because the mode alone may already show the wanted value
        // while finalizing is still true.
        Until(() => Get<bool>(form, "IsRecordingMode") == on && !Get<bool>(form, "finalizing"));
    }

    /// <summary>The frame's bounds once its glide has ended (it stays put for a moment), else empty.</summary>
    private static Rectangle Settled(ViewportController viewport)
    {
        // Two reads 300 ms apart; equal bounds count as settled, and Rectangle.Empty, with height
        // 0, makes a caller's Until condition fail and retry.
        Rectangle before = viewport.GetBounds();
        Thread.Sleep(300);
        return before == viewport.GetBounds() ? before : Rectangle.Empty;
    }

    /// <summary>Mean level of the sound between two times, in dB (ffmpeg's volumedetect).</summary>
    private static double MeanVolume(string mp4, double from, double seconds)
    {
        // -ss and -t before -i limit the read to the span starting at from, -vn drops video and -f
        // null discards the output, so only volumedetect's report on stderr matters; invariant
        // formatting keeps a decimal point in the times.
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-hide_banner -ss {from.ToString(System.Globalization.CultureInfo.InvariantCulture)} -t {seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{mp4}\" -vn -af volumedetect -f null -")
            { UseShellExecute = false, RedirectStandardError = true });
        // Stderr is read to the end before WaitForExit so the pipe cannot fill and stall ffmpeg.
        string output = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        // Finds the mean_volume: line and parses the number after its colon, e.g. " -8.9 dB" gives
        // -8.9; First throws if ffmpeg printed no such line.
        string mean = output.Split('\n').First(line => line.Contains("mean_volume:"));
        return double.Parse(mean.Substring(mean.IndexOf(':') + 1).Replace("dB", "").Trim(), System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void ZoomKeyWithWheelAndDragZoomsAndMovesTheFrameThatIsSavedAndCentred()
    {
        MainForm form = Open();
        try
        {
            var viewport = Get<ViewportController>(form, "viewport");
            SetSwitch(form, "followSwitch", false);
            SetSwitch(form, "invertWheelFlag", true);
            form.Invoke(new Action(() => { Get<NumericSpinner>(form, "zoomSpeedBox").Value = 20; Get<NumericSpinner>(form, "maxZoomBox").Value = 50; }));
            Call(form, "OnAspectIndexChanged", Get<SegmentedBar>(form, "aspectChoiceBox"), 0);
            // Aspect index 0 gives a 450 x 800 region, a 9:16 ratio, placed at x 415.
            Assert.Equal(new Rectangle(415, 0, 450, 800), viewport.GetBounds());
            // The mouse hook's thread starts listening a moment after the window shows.
            Thread.Sleep(1000);

            // Ctrl + one wheel notch up (inverted: zoom in) by 20 %, around the pointer, left of the main window.
            Xdotool("mousemove 417 400 keydown ctrl sleep 0.3 click 4 sleep 0.3 keyup ctrl");
            // A 20 % zoom-in takes the height from 800 to 640 (800 x 0.8); polling Settled waits
            // until the glide has ended.
            Until(() => Settled(viewport).Height == 640, 10);
            Rectangle zoomed = viewport.GetBounds();
            // The zoom centres on the pointer at x 417, so the centre may land up to two pixels
            // either side of it.
            Assert.InRange(zoomed.X + zoomed.Width / 2, 415, 419);

            // The drag moves the pointer from (300, 300) to (200, 350), a shift of -100 and +50,
            // which the frame must follow exactly.
            Xdotool("mousemove 300 300 keydown ctrl sleep 0.3 mousedown 1 sleep 0.3 mousemove 250 325 sleep 0.2 mousemove 200 350 sleep 0.5 mouseup 1 sleep 0.2 keyup ctrl");
            Until(() => viewport.GetBounds().Location == new Point(zoomed.X - 100, zoomed.Y + 50), 10);
            // Saved once the frame has stood still for a second.
            Until(() => RecorderSettings.Load() is var s && (s.FrameX, s.FrameY, s.FrameHeight) == (zoomed.X - 100, zoomed.Y + 50, 640), 10);

            // Centring is synchronous: the centre lands on (640, 400) and the new X is saved at
            // once, read back without waiting.
            Click(form, "centerButton");
            Rectangle centred = viewport.GetBounds();
            Assert.Equal((640, 400), (centred.X + centred.Width / 2, centred.Y + centred.Height / 2));
            Assert.Equal(centred.X, RecorderSettings.Load().FrameX);
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void FollowSwitchZoneAndSmoothingReachTheViewportAndTheFrameFollowsWhileRecording()
    {
        MainForm form = Open();
        try
        {
            var viewport = Get<ViewportController>(form, "viewport");
            SetSwitch(form, "followSwitch", true);
            form.Invoke(new Action(() => Get<Slider>(form, "zoneSlider").Value = 20));
            Call(form, "OnSmoothingIndexChanged", Get<SegmentedBar>(form, "smoothingControl"), 0);
            // Zone 20 reaches the viewport as an edge margin of 0.2, and smoothing index 0 as a
            // spring stiffness of 0, saved as FollowSmoothing.None.
            Assert.Equal((true, 0.2, 0.0), (viewport.IsFollowEnabled(), viewport.GetEdgeMargin(), viewport.GetSpringStiffness()));
            FollowSettings saved = FollowSettings.Load(null);
            Assert.Equal((true, 20, FollowSmoothing.None), (saved.Enabled, saved.ZonePercent, saved.Smoothing));
            // With follow on and no recording the region overlay is hidden; it shows again once
            // follow is switched off, checked at the end.
            Assert.False(Get<RegionOverlay>(form, "Overlay").GetShown());

            Recording(form, true);
            // Opposite corners check that following reaches the pointer in both directions.
            Xdotool("mousemove 60 60");
            Until(() => viewport.GetBounds().Contains(60, 60), 10);
            Xdotool("mousemove 1220 740");
            Until(() => viewport.GetBounds().Contains(1220, 740), 10);
            Recording(form, false);

            SetSwitch(form, "followSwitch", false);
            // Switching follow off is saved at once.
            Assert.False(FollowSettings.Load(null).Enabled);
            Assert.True(Get<RegionOverlay>(form, "Overlay").GetShown());
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void FreezeButtonWhileRecordingHoldsTheFrameAndSaysSo()
    {
        MainForm form = Open();
        try
        {
            var viewport = Get<ViewportController>(form, "viewport");
            var status = Get<TabStatusBar>(form, "statusBar");
            SetSwitch(form, "followSwitch", true);
            Recording(form, true);
            // Freezing takes effect synchronously and puts the translated frozen label among the
            // status bar's tabs.
            Click(form, "freezeButton");
            Assert.True(viewport.IsFrozen());
            Assert.Contains(Translations.Translate("ui.frozen"), status.Tabs);
            Rectangle held = viewport.GetBounds();
            Xdotool("mousemove 1250 780");
            Thread.Sleep(1000);
            // A second after the pointer moved far away, the frozen region has not moved at all.
            Assert.Equal(held, viewport.GetBounds());

            Click(form, "freezeButton");
            Assert.False(viewport.IsFrozen());
            // Unfreezing resumes following, so the region reaches the pointer again.
            Until(() => viewport.GetBounds().Contains(1250, 780), 10);
            Recording(form, false);
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void FrameThicknessDimStrengthAndCursorSwitchShowOnScreenAndAreSaved()
    {
        MainForm form = Open();
        try
        {
            var viewport = Get<ViewportController>(form, "viewport");
            var overlay = Get<RegionOverlay>(form, "Overlay");
            SetSwitch(form, "followSwitch", false);
            SetSwitch(form, "dimOutsideToggle", true);
            Call(form, "OnAspectIndexChanged", Get<SegmentedBar>(form, "aspectChoiceBox"), 0);
            // The frame to the left, so the main window's right part lies outside it.
            form.Invoke(new Action(() => viewport.MoveTo(new Point(0, 0))));
            Call(form, "OnFrameAvailable");
            form.Invoke(new Action(() => Get<NumericSpinner>(form, "frameThicknessBox").Value = 6));
            // The first panel is the frame's left edge: 6 wide at x 0, and as tall as the 800 px
            // region.
            Assert.Equal(new Rectangle(0, 0, 6, 800), overlay.GetPanelBounds()[0]);

            Rectangle window = (Rectangle)form.Invoke(new Func<Rectangle>(() => form.Bounds));
            // A 20 x 20 square 40 px inside the window's right edge and 300 px down, outside the
            // frame; the pixel read is its centre, (10, 10).
            var point = new Rectangle(window.Right - 40, window.Y + 300, 20, 20);
            using var screen = new GdiCapture(20, 20);
            uint Pixel()
            {
                Thread.Sleep(500);
                // The wait lets the overlay repaint; masking with 0xFFFFFF keeps the colour and
                // drops the top byte.
                unsafe { return ((uint*)screen.CopyRegion(point, false, out _, out _))[10 * 20 + 10] & 0xFFFFFF; }
            }
            form.Invoke(new Action(() => Get<Slider>(form, "dimOpacityControl").Value = 100));
            // At full dim the pixel is pure black; at zero dim the window shows through, so it is
            // not black.
            Assert.Equal(0u, Pixel());
            form.Invoke(new Action(() => Get<Slider>(form, "dimOpacityControl").Value = 0));
            Assert.NotEqual(0u, Pixel());

            bool cursor = Get<ToggleSwitch>(form, "cursorSwitch").Checked;
            Click(form, "cursorSwitch");
            RecorderSettings saved = RecorderSettings.Load();
            // Thickness 6, dim 0 (the last value set) and the flipped cursor choice are all in the
            // saved settings.
            Assert.Equal((6, 0, !cursor), (saved.FrameThickness, saved.DimOpacityPercent, saved.CaptureCursor));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void SystemSoundVolumeMovesTheMeterAndActsLiveOnTheRecording()
    {
        MainForm form = Open();
        try
        {
            var volume = Get<PercentageRow>(form, "systemVolume").PercentControl;
            var meter = Get<ProgressTrack>(form, "systemLevelMeter");
            SetSwitch(form, "systemSoundSwitch", true);
            SetSwitch(form, "microphoneSwitch", false);
            form.Invoke(new Action(() => volume.Value = 100));
            // Tab 1 is shown while the meter is checked, and tab 0 again before recording.
            Call(form, "ShowTab", 1);
            // The stand-in output plays 1 kHz at half scale: -6 dB peak.
            Until(() => meter.Progress > 0.8f, 10);
            form.Invoke(new Action(() => volume.Value = 0));
            Until(() => meter.Progress == 0f, 10);
            Call(form, "ShowTab", 0);

            form.Invoke(new Action(() => volume.Value = 100));
            Recording(form, true);
            // About 2.5 s at full volume, then 2.5 s at zero, in one recording, so the change must
            // act while recording.
            Thread.Sleep(2500);
            form.Invoke(new Action(() => volume.Value = 0));
            Thread.Sleep(2500);
            Recording(form, false);
            string saved = Get<string>(form, "lastSavedPath");
            // From 0.5 s to 2 s, inside the loud half: a sine peaking at -6 dB has a mean near -9
            // dB, hence -10.5 to -7.5.
            Assert.InRange(MeanVolume(saved, 0.5, 1.5), -10.5, -7.5);
            // From 1.5 s to 0.3 s before the end, taken from Probe's duration, inside the silent
            // half, so below -60 dB.
            Assert.True(MeanVolume(saved, Probe(saved) - 1.5, 1.2) < -60);
            // The saved settings hold system sound on and the last volume set, 0.
            Assert.Equal((true, 0), (RecorderSettings.Load().CaptureSystemAudio, RecorderSettings.Load().SystemVolumePercent));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void StandInMicrophoneIsListedMeteredRecordedAtItsVolumeAndChecked()
    {
        MainForm form = Open();
        try
        {
            var devices = Get<DropdownSelector>(form, "microphoneBox");
            SetSwitch(form, "systemSoundSwitch", false);
            SetSwitch(form, "microphoneSwitch", true);
            // The single item whose value starts with "wasapi:{" is the device's endpoint id; the
            // items are read on the UI thread.
            string id = (string)form.Invoke(new Func<string>(() =>
                (string)Enumerable.Range(0, devices.ItemCount()).Select(devices.GetItemValue).Single(v => ((string)v).StartsWith("wasapi:{"))));
            form.Invoke(new Action(() => devices.SelectValue(id)));
            Assert.Equal("Microphone (Stand-in Audio)", (string)form.Invoke(new Func<string>(() => devices.SelectedText)));
            // Selecting saves the id both as the current and as the last microphone.
            Assert.Equal((id, id), (RecorderSettings.Load().MicrophoneDevice, RecorderSettings.Load().LastMicrophoneDevice));

            form.Invoke(new Action(() => Get<PercentageRow>(form, "microphoneVolume").PercentControl.Value = 50));
            Call(form, "ShowTab", 1);
            // 440 Hz at a quarter of full scale, at half volume: -18 dB peak.
            Until(() => Get<ProgressTrack>(form, "microphoneLevelMeter").Progress is > 0.55f and < 0.7f, 10);
            Call(form, "ShowTab", 0);

            Recording(form, true);
            Thread.Sleep(3000);
            Recording(form, false);
            string saved = Get<string>(form, "lastSavedPath");
            // A sine peaking at -18 dB has a mean near -21 dB, hence -22.5 to -19.5.
            Assert.InRange(MeanVolume(saved, 0.5, 1.5), -22.5, -19.5);
            // The quiet-microphone check ran on the saved recording; a steady tone is no speech, so it is not quiet.
            VoiceLevel report = Get<ScreenRecorder2>(form, "activeRecorder").GetVoiceReport();
            Assert.NotNull(report);
            Assert.False(report.IsQuiet());
        }
        finally
        {
            Close(form);
        }
    }
}
