namespace ScreenRecorder;

/// <summary>The camera delivers another frame size than the one asked for.</summary>
public sealed class FrameSizeMismatchException : Exception
{
    /// <summary>
    /// Keeps the size that was asked for; the message holds both sizes.
    /// </summary>
    private readonly CameraSize Expected;

    public CameraSize GetExpectedFormat() { return Expected; }

    public FrameSizeMismatchException(CameraSize expected, CameraSize actual)
        : base("The camera delivers " + actual.Width + "x" + actual.Height + " instead of "
            + expected.Width + "x" + expected.Height)
    {
        Expected = expected;
    }
}
