namespace ScreenRecorder;

/// <summary>A drive that is short of space for the recording, from <see cref="DiskSpaceHelper.CheckDrives"/>.</summary>
public sealed class DiskInfo
{
    private readonly string drive;
    private readonly long freeBytes;
    private readonly long requiredBytes;
    private readonly long bytesPerSecond;
    private readonly LogLevel level;
    private readonly double minutesLeft;

    public DiskInfo(string drive, long freeBytes, long requiredBytes, long bytesPerSecond, LogLevel level, double minutesLeft)
    {
        this.drive = drive;
        this.freeBytes = freeBytes;
        this.requiredBytes = requiredBytes;
        this.bytesPerSecond = bytesPerSecond;
        this.level = level;
        this.minutesLeft = minutesLeft;
    }

    /// <summary>Error: stop (or do not start); Warning: low, keep recording.</summary>
    public LogLevel GetLevel() => level;

    public string GetDrive() => drive;

    public long GetFreeBytes() => freeBytes;

    /// <summary>What saving the recording needs on this drive now, without the 200 MB reserve.</summary>
    public long GetRequiredBytes() => requiredBytes;

    /// <summary>Bytes the recording adds to this drive per second.</summary>
    public long GetBytesPerSecond() => bytesPerSecond;

    /// <summary>Minutes of recording until only the reserve and the save need are left.</summary>
    public double GetMinutesLeft() => minutesLeft;
}
