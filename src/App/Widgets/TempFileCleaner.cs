/*
 * Deletes the top-level entries of a temporary folder, by default AppPaths.TempDirectory, whose
 * latest write time is at or before now minus RetentionPeriod. For folders, that time is the
 * newest among the folder and all its descendants. The entry that is or contains the user
 * configuration directory is skipped by comparing trimmed full paths without regard to case. Each
 * entry is handled in its own try block, so one failure is logged and the loop goes on. The names
 * of removed entries are returned, and utcNow lets callers fix the clock.
 */
using ScreenRecorder;

namespace App.Widgets;

/// <summary>Removes stale temporary files and folders.</summary>
internal static class TempFileCleaner
{
    public static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(7);

    public static IReadOnlyList<string> RemoveStaleTemporaryFiles(
        string? folder = null,
        DateTime? utcNow = null)
    {
        folder ??= AppPaths.TempDirectory;
        var removed = new List<string>();
        if (!Directory.Exists(folder)) return removed;

        // With utcNow on the 10th, the cutoff is the 3rd, and an entry last used exactly then is
        // deleted, since only later times are kept.
        var cutoff = (utcNow ?? DateTime.UtcNow) - RetentionPeriod;
        var currentInstance = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppPaths.UserConfigDirectory));
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            try
            {
                var entryPath = Path.TrimEndingDirectorySeparator(entry.FullName);
                // Never touch the entry that is or contains the user configuration directory.
                if (currentInstance.Equals(entryPath, StringComparison.OrdinalIgnoreCase)
                    || currentInstance.StartsWith(entryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;

                var lastUsedUtc = LastUsedUtc(entry);
                if (lastUsedUtc > cutoff) continue;
                // Checked before deletion because the marker file is gone afterwards; it only
                // changes the log wording.
                var isRecoveryPiece = entry is DirectoryInfo directory
                    && File.Exists(Path.Combine(directory.FullName, "recovered.txt"));

                if (entry is DirectoryInfo directoryToDelete)
                    directoryToDelete.Delete(recursive: true);
                else
                    entry.Delete();

                removed.Add(entry.Name);
                Logger.Info($"Temporary {(isRecoveryPiece ? "pieces of a recovered recording" : entry is DirectoryInfo ? "folder" : "file")} removed after {RetentionPeriod.TotalDays:0} days: {entry.FullName}, last used {lastUsedUtc.ToLocalTime():yyyy-MM-dd HH:mm}");
            }
            catch (Exception ex)
            {
                Logger.Error("Could not remove old temporary " + entry.FullName, ex);
            }
        }
        return removed;
    }

    private static DateTime LastUsedUtc(FileSystemInfo info)
    {
        var latest = info.LastWriteTimeUtc;
        if (info is DirectoryInfo directory)
        {
            // One recent file at any depth keeps the whole folder.
            foreach (var child in directory.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                if (child.LastWriteTimeUtc > latest) latest = child.LastWriteTimeUtc;
        }
        return latest;
    }
}
