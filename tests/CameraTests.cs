using ScreenRecorder;

namespace Fenteria.Tests;

// The camera is stubs/libmfcamera.so: one "stand-in camera" listing 1920x1080 at 15 fps, whose sensor delivers
// at most 1280x720, and 1280x720 and 640x480 at 30 fps.
public class CameraTests
{
    [Fact]
    public void ListDevicesFindsTheStandInCameraAndListFormatsItsSizes()
    {
        var camera = Assert.Single(CameraSource.ListDevices());
        Assert.Equal("stand-in camera", camera.Name);
        Assert.Equal(new[] { "1920×1080", "1280×720", "640×480" }, CameraSource.ListFormats(camera).Select(format => format.ToString()));
    }

    [Fact]
    public void ACameraOpenedAtOneSizeDeliversFramesWhoseTimestampsAdvance()
    {
        using var camera = new CameraSource(CameraSource.ListDevices()[0], new CameraSize(640, 480, 30));
        var stamps = new List<long>();
        camera.Drawn += () => { lock (stamps) stamps.Add(camera.LatestFrame.Timestamp); };
        camera.Start();
        Assert.Equal(new CameraSize(640, 480, 30), camera.GetCurrentFormat());
        Assert.True(SpinWait.SpinUntil(() => { lock (stamps) return stamps.Count >= 3; }, 3000));
        lock (stamps) Assert.True(stamps[0] < stamps[1] && stamps[1] < stamps[2]);
        Assert.Equal(640 * 480 * 4, camera.LatestFrame.Pixels.Length);
    }

    [Fact]
    public void ASizeTheCameraListsButDoesNotDeliverFailsStart()
    {
        using var camera = new CameraSource(CameraSource.ListDevices()[0], new CameraSize(1920, 1080, 15));
        FrameSizeMismatchException error = null;
        try { camera.Start(); }
        catch (FrameSizeMismatchException e) { error = e; }
        Assert.Equal(new CameraSize(1920, 1080, 15), error?.GetExpectedFormat());
    }

    [Theory]
    [InlineData(Verbosity.Circle, false)]
    [InlineData(Verbosity.Verbose, true)]    // The rounded rectangle
    public unsafe void OverlayRendererDrawsTheFrameMirroredInItsShape(Verbosity shape, bool cornerCovered)
    {
        // A 64x48 frame, red on the left half and blue on the right, drawn 60 wide at the centre of 200x100.
        var frame = new Camera(64, 48);
        for (var i = 0; i < 64 * 48; i++) frame.Pixels[i * 4 + (i % 64 < 32 ? 2 : 0)] = 255;
        var pixels = new byte[200 * 100 * 4];
        var state = new FocusController.FocusState(0.5f, 0.5f, 0.3f, shape, true, false, 1f, 0f);
        fixed (byte* target = pixels) OverlayRenderer.RenderOverlay(target, 200, 100, 800, 0, 0, 200, 100, frame, state);

        byte[] At(int x, int y) => pixels.Skip((y * 200 + x) * 4).Take(4).ToArray();
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, At(80, 50));     // Mirrored: blue on the left
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, At(120, 50));
        Assert.Equal(cornerCovered, At(72, 22)[3] == 255);            // Outside the circle, inside the rounded corner
        Assert.Equal(0, At(5, 5)[3]);
    }
}
