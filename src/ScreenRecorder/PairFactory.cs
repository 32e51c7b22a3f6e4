namespace ScreenRecorder;

/// <summary>Makes the capture size from the output size: frames are captured at the size they are encoded.</summary>
internal static class PairFactory
{
    public static (int, int) MakePair(int width, int height) => (width, height);
}
