using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ScreenRecorder;

/// <summary>
/// Free space of the drives a recording writes to. A drive is the volume root on Windows and the
/// mount point that holds the path elsewhere (from /proc/mounts).
/// </summary>
internal static class DiskSpaceHelper
{
    /// <summary>Kept free on every drive: 200 MB.</summary>
    private const long ReserveBytes = 209715200L;

    /// <summary>A drive with fewer minutes of recording left than this gets the low-space notice.</summary>
    private const double LowMinutes = 10.0;

    /// <summary>One second of 16-bit 48000 Hz stereo PCM, the size of one captured sound source.</summary>
    private const long AudioBytesPerSecond = 192000L;

    private const string MountsFile = "/proc/mounts";

    // ERROR_HANDLE_DISK_FULL (also Mono's code for ENOSPC) and ERROR_DISK_FULL.
    private const int HandleDiskFull = unchecked((int)0x80070027);
    private const int DiskFull = unchecked((int)0x80070070);

    private static readonly string[] DiskFullTexts =
        ["No space left on device", "not enough space", "Disk full", "Недостаточно места на диске"];

    private static StringComparison PathComparison =>
        Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Bytes per second a recording of this size writes: the video (about 0.1 bit per pixel) and
    /// one sound rate for each captured source (microphone, system sound). 1920x1080 at 30 fps
    /// without sound is about 0.78 MB/s.
    /// </summary>
    public static (long VideoBytesPerSecond, long AudioBytesPerSecond) Estimate(int width, int height, int fps,
        bool microphone, bool systemSound)
    {
        var video = (long)width * height * fps / 80L;
        return (video, ((microphone ? 1 : 0) + (systemSound ? 1 : 0)) * AudioBytesPerSecond);
    }

    /// <summary>
    /// The drives that are short of space, the worst first. The segments and sound are written to
    /// the temp drive while recording; saving then needs usage.Item1 there (the sound still to be
    /// rendered) and usage.Item2 on the target drive (the merged file). A drive is an Error when
    /// it cannot hold that plus the reserve (at the start: plus one minute of recording), and a
    /// Warning when fewer than LowMinutes of recording are left.
    /// </summary>
    public static IEnumerable<DiskInfo> CheckDrives(string tempDirectory, string targetDirectory,
        (long VideoBytesPerSecond, long AudioBytesPerSecond) need, (long, long) usage, bool starting)
    {
        var tempDrive = GetDriveName(tempDirectory);
        var targetDrive = GetDriveName(targetDirectory);
        var drives = new List<(string Drive, string Directory, long Rate, long Required)>
        {
            (tempDrive, tempDirectory, need.VideoBytesPerSecond + need.AudioBytesPerSecond, usage.Item1)
        };
        // The merged file grows with the video on the target drive.
        if (tempDrive == targetDrive)
        {
            drives[0] = (tempDrive, tempDirectory, drives[0].Rate + need.VideoBytesPerSecond, usage.Item1 + usage.Item2);
        }
        else
        {
            drives.Add((targetDrive, targetDirectory, need.VideoBytesPerSecond, usage.Item2));
        }

        var result = new List<DiskInfo>();
        foreach (var (drive, directory, rate, required) in drives)
        {
            var free = GetFreeSpace(directory);
            if (!free.HasValue)
            {
                continue;
            }

            // At the start one more minute of recording must fit as well.
            var minutesLeft = rate > 0 ? (free.Value - ReserveBytes - required) / (double)rate / 60.0 : double.PositiveInfinity;
            var level = free.Value < ReserveBytes + required + (starting ? rate * 60L : 0L)
                ? LogLevel.Error
                : minutesLeft < LowMinutes
                    ? LogLevel.Warning
                    : LogLevel.Info;
            if (level != LogLevel.Info)
            {
                result.Add(new DiskInfo(drive, free.Value, required, rate, level, minutesLeft));
            }
        }

        return result.OrderByDescending(info => info.GetLevel()).ThenBy(info => info.GetMinutesLeft()).ToList();
    }

    /// <summary>For the log: where the temp and save folders are and how much space each drive has.</summary>
    public static string Describe(string tempDirectory, string targetDirectory)
    {
        string Free(string directory) =>
            GetFreeSpace(directory) is { } free ? $"{free / 1048576L:N0} MB free" : "free space unknown";

        var tempDrive = GetDriveName(tempDirectory);
        var targetDrive = GetDriveName(targetDirectory);
        return tempDrive == targetDrive
            ? $"Temp folder {tempDirectory} and save folder {targetDirectory} are on drive {tempDrive} ({Free(tempDirectory)})"
            : $"Temp folder {tempDirectory} is on drive {tempDrive} ({Free(tempDirectory)}), save folder {targetDirectory} on drive {targetDrive} ({Free(targetDirectory)})";
    }

    /// <summary>The volume root on Windows ("C:\"); elsewhere the longest mount point that holds the path.</summary>
    public static string GetDriveName(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(MountsFile))
        {
            return Path.GetPathRoot(fullPath) ?? fullPath;
        }

        var best = "/";
        foreach (var line in File.ReadAllLines(MountsFile))
        {
            var fields = line.Split(' ');
            if (fields.Length < 2)
            {
                continue;
            }

            // Spaces and other special characters in mount points are written as \ooo.
            var mountPoint = Regex.Replace(fields[1], @"\\([0-7]{3})",
                match => ((char)Convert.ToInt32(match.Groups[1].Value, 8)).ToString());
            if (mountPoint.Length > best.Length && IsUnder(fullPath, mountPoint))
            {
                best = mountPoint;
            }
        }

        return best;
    }

    /// <summary>Bytes the current user may still write on the drive holding the path; null when unknown.</summary>
    public static long? GetFreeSpace(string path)
    {
        try
        {
            var drive = GetDriveName(path);
            if (!File.Exists(MountsFile))
            {
                return new DriveInfo(drive).AvailableFreeSpace;
            }

            // Mono's DriveInfo knows only some file systems, so the mount point is asked directly.
            return statvfs(drive, out var stats) == 0 ? (long)(stats.FragmentSize * stats.AvailableBlocks) : null;
        }
        catch (Exception ex)
        {
            Logger.Error("Could not read the free space of " + path, ex);
            return null;
        }
    }

    public static bool IsDiskFull(Exception? exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is DiskSpaceException || current.HResult == HandleDiskFull || current.HResult == DiskFull ||
                IsDiskFullMessage(current.Message))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Recognises the out-of-space texts of ffmpeg, Windows, Mono and the recorder's own messages.</summary>
    public static bool IsDiskFullMessage(string? message)
    {
        return message != null &&
               DiskFullTexts.Any(text => message.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static bool IsSameDrive(string first, string second)
        => string.Equals(GetDriveName(first), GetDriveName(second), PathComparison);

    public static bool IsSamePath(string first, string second)
        => string.Equals(TrimEnd(Path.GetFullPath(first)), TrimEnd(Path.GetFullPath(second)), PathComparison);

    private static string TrimEnd(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 ? path : trimmed;
    }

    private static bool IsUnder(string path, string directory)
    {
        return path.Equals(directory, StringComparison.Ordinal) ||
               path.StartsWith(directory.EndsWith("/") ? directory : directory + "/", StringComparison.Ordinal);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int statvfs(string path, out StatVfs buffer);

    /// <summary>struct statvfs of 64-bit Linux.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct StatVfs
    {
        public ulong BlockSize;
        public ulong FragmentSize;
        public ulong Blocks;
        public ulong FreeBlocks;
        public ulong AvailableBlocks;
        public ulong Files;
        public ulong FreeFiles;
        public ulong AvailableFiles;
        public ulong FileSystemId;
        public ulong Flags;
        public ulong MaxNameLength;
        public fixed int Spare[6];
    }
}
