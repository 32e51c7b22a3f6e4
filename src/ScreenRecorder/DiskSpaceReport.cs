namespace ScreenRecorder;

/// <summary>The drive that lacked space when a recording could not be saved in full.</summary>
public sealed class DiskSpaceReport
{
    private readonly string drive;
    private readonly long freeBytes;
    private readonly long neededBytes;

    public DiskSpaceReport(string drive, long freeBytes, long neededBytes)
    {
        this.drive = drive;
        this.freeBytes = freeBytes;
        this.neededBytes = neededBytes;
    }

    public string GetDrive() => drive;

    public string a() => drive;

    public long GetFreeBytes() => freeBytes;

    public long GetNeededBytes() => neededBytes;

    public long GetRequiredBytes() => neededBytes;
}
