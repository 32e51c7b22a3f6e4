namespace ScreenRecorder;

/// <summary>The drive that lacked space when a recording could not be saved in full.</summary>
public sealed class DiskSpaceReport
{
    private readonly string drive;
    private readonly long freeBytes;
    private readonly long requiredBytes;

    public DiskSpaceReport(string drive, long freeBytes, long requiredBytes)
    {
        this.drive = drive;
        this.freeBytes = freeBytes;
        this.requiredBytes = requiredBytes;
    }

    public string GetDrive() => drive;

    public long GetFreeBytes() => freeBytes;

    public long GetRequiredBytes() => requiredBytes;
}
