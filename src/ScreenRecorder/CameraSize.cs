namespace ScreenRecorder;

/// <summary>A size and speed a camera delivers.</summary>
public readonly record struct CameraSize(int Width, int Height, double FramesPerSecond)
{

    /// <summary>Shown to users, e.g. in "cam.modeUnsupported": 1280×720.</summary>
    public override string ToString() { return $"{Width}×{Height}"; }
}
