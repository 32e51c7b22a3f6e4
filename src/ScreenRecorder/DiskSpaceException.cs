namespace ScreenRecorder;

/// <summary>A write that failed, or would fail, for lack of space in a folder.</summary>
public sealed class DiskSpaceException : IOException
{
    public DiskSpaceException(string directory, string message, Exception? inner)
        : base(message, inner)
    {
        Directory = directory;
    }

    public string Directory { get; }
}
