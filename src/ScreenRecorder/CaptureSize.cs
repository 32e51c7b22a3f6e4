namespace ScreenRecorder;

/// <summary>Makes the capture size from the output size: frames are captured at the size they are encoded.</summary>
internal static class CaptureSize
{
    public static (int, int) FromOutputSize(int width, int height) => (width, height);
}
