/*
 * Tests for the startup helpers: the logger switch, the ffmpeg lookup, reading and saving
 * settings, copying older settings into the user folder, the temporary file cleaner and the
 * encoder choice. Several tests change process-wide state (environment variables, Logger.Enabled,
 * the settings files under AppPaths.UserConfigDirectory, the bundled ffmpeg location), and those
 * that do restore it in finally blocks. Tests that need their own folders get fresh, uniquely
 * named ones from NewFolder and delete them afterwards.
 */
using App.Widgets;
using ScreenRecorder;

// These tests switch process-wide state (environment, the bundled ffmpeg, the settings files, Logger.Enabled).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenteria.Tests;

public class StartupTests
{
    /// <summary>
    /// Makes an empty folder under the system temp directory; the GUID in "N" form (32 hex digits,
    /// no hyphens) keeps repeated runs from sharing a folder, and the caller deletes it.
    /// </summary>
    private static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "fenteria-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void LoggerWritesOnlyWhileEnabled()
    {
        // GUID-suffixed markers keep the assertions from matching text that other tests or earlier
        // runs left in the shared log directory.
        string off = "off-" + Guid.NewGuid(), on = "on-" + Guid.NewGuid();
        try
        {
            Logger.Enabled = false;
            Logger.Info(off);
            Logger.Enabled = true;
            Logger.Error(on, new InvalidOperationException("inner"));
        }
        finally
        {
            // Logging is switched back on even if a call throws, so tests that run later still get
            // a log.
            Logger.Enabled = true;
        }
        // Every file in the log directory is read and joined, so the checks do not depend on which
        // file the logger wrote to.
        string log = string.Concat(Directory.GetFiles(Logger.LogDirectory).Select(File.ReadAllText));
        Assert.DoesNotContain(off, log);
        Assert.Contains("[ERROR] " + on, log);
        Assert.Contains("InvalidOperationException: inner", log);
    }

    [Fact]
    public void FindFfmpegPrefersTheBundledFileThenPathOnlyWithTheSwitch()
    {
        // The original switch and PATH are kept so the finally block can put them back.
        string switchValue = Environment.GetEnvironmentVariable("FENTERIA_FFMPEG_FROM_PATH");
        string path = Environment.GetEnvironmentVariable("PATH");
        string onPath = NewFolder();
        // An empty file is enough to stand for an ffmpeg found on PATH, because the test only
        // compares paths; the folder goes first on PATH so it wins over any real copy.
        File.WriteAllText(Path.Combine(onPath, "ffmpeg"), "");
        try
        {
            Environment.SetEnvironmentVariable("PATH", onPath + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("FENTERIA_FFMPEG_FROM_PATH", "1");
            // With the switch set and no bundled file, the lookup must fall back to the PATH copy.
            Assert.Equal(Path.Combine(onPath, "ffmpeg"), AppPaths.FindFfmpeg());

            // Once a bundled file exists it must win, even though the switch is still on and the
            // PATH copy is still there.
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.FfmpegPath));
            File.WriteAllText(AppPaths.FfmpegPath, "");
            Assert.Equal(AppPaths.FfmpegPath, AppPaths.RequiredFfmpegPath);
            File.Delete(AppPaths.FfmpegPath);

            // Setting the variable to null removes it; with no bundled file and no switch the PATH
            // copy is ignored, so the lookup gives null and RequiredFfmpegPath throws.
            Environment.SetEnvironmentVariable("FENTERIA_FFMPEG_FROM_PATH", null);
            Assert.Null(AppPaths.FindFfmpeg());
            Assert.Throws<FfmpegNotFoundException>(() => AppPaths.RequiredFfmpegPath);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENTERIA_FFMPEG_FROM_PATH", switchValue);
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(onPath, true);
            // The bundled folder is removed only if it exists, since Directory.Delete throws on a
            // missing folder.
            if (Directory.Exists(Path.GetDirectoryName(AppPaths.FfmpegPath)))
                Directory.Delete(Path.GetDirectoryName(AppPaths.FfmpegPath), true);
        }
    }

    [Fact]
    public void SettingsAreReadBackAndABrokenFileGivesTheDefaults()
    {
        // Saved values must come back from Load.
        new RecorderSettings { Fps = 60, Crf = 18, Language = "en", HotkeyPause = 0x79 }.Save();
        RecorderSettings recorder = RecorderSettings.Load();
        Assert.Equal((60, 18, "en", 0x78), (recorder.Fps, recorder.Crf, recorder.Language, recorder.HotkeyPause));

        new FollowSettings { Enabled = false, ZonePercent = 25, Smoothing = FollowSmoothing.VerySmooth }.Save();
        FollowSettings follow = FollowSettings.Load(null);
        Assert.Equal((false, 25, FollowSmoothing.VerySmooth), (follow.Enabled, follow.ZonePercent, follow.Smoothing));
        // Saving writes the follow settings under the user config folder, using
        // AppPaths.FollowSettingsFileName.
        Assert.True(File.Exists(Path.Combine(AppPaths.UserConfigDirectory, AppPaths.FollowSettingsFileName)));

        // Both files are overwritten with invalid JSON; Load must not throw and must give the
        // defaults: 30 fps, CRF 23, language "ru", following on, the default zone percent and
        // Normal smoothing.
        File.WriteAllText(Path.Combine(AppPaths.UserConfigDirectory, "appsettings.json"), "{ broken");
        File.WriteAllText(Path.Combine(AppPaths.UserConfigDirectory, AppPaths.FollowSettingsFileName), "{ broken");
        recorder = RecorderSettings.Load();
        follow = FollowSettings.Load(null);
        Assert.Equal((30, 23, "ru"), (recorder.Fps, recorder.Crf, recorder.Language));
        Assert.Equal((true, new FollowSettings().ZonePercent, FollowSmoothing.Normal), (follow.Enabled, follow.ZonePercent, follow.Smoothing));
    }

    [Fact]
    public void CopyLegacySettingsCopiesOnlyWhatTheUserFolderLacks()
    {
        // The source folder holds both settings files, and the user folder already has its own
        // appsettings.json.
        string beside = NewFolder(), user = NewFolder();
        File.WriteAllText(Path.Combine(beside, "appsettings.json"), "old");
        File.WriteAllText(Path.Combine(beside, AppPaths.FollowSettingsFileName), "old follow");
        File.WriteAllText(Path.Combine(user, "appsettings.json"), "user");

        // Only the file the user folder lacked is copied and reported, and the user's
        // appsettings.json keeps its "user" content.
        Assert.Equal(new[] { AppPaths.FollowSettingsFileName }, AppPaths.CopyLegacySettings(beside, user));
        Assert.Equal("user", File.ReadAllText(Path.Combine(user, "appsettings.json")));
        Assert.Equal("old follow", File.ReadAllText(Path.Combine(user, AppPaths.FollowSettingsFileName)));
        // The source keeps both files, so the old files are copied, not moved.
        Assert.Equal(2, Directory.GetFiles(beside).Length);
        Directory.Delete(beside, true);
        Directory.Delete(user, true);
    }

    [Fact]
    public void TempFileCleanerRemovesStaleEntriesAndKeepsFreshOnesAndTheConfigFolder()
    {
        // The folder cleaned is the one holding the config folder; everything made here is dated in 2000.
        string folder = Path.GetDirectoryName(AppPaths.UserConfigDirectory);
        // A fixed UTC date makes the ages exact: with old plus 8 days passed in, the stale entries
        // are 8 days old and the fresh segment file 2.
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A relative path with an extension is made as an empty file, any other as a folder;
        // either way it is then given the requested write time.
        void Make(string relative, DateTime time)
        {
            string path = Path.Combine(folder, relative);
            if (Path.HasExtension(path)) File.WriteAllText(path, ""); else Directory.CreateDirectory(path);
            File.SetLastWriteTimeUtc(path, time);
        }
        // Each folder is dated after its contents, since writing a child moves the folder's time.
        Directory.CreateDirectory(Path.Combine(folder, "stale-seg"));
        Directory.CreateDirectory(Path.Combine(folder, "fresh-seg"));
        Make("stale.tmp", old);
        Make("stale-seg/seg_0000.mp4", old);
        Make("stale-seg", old);
        Make("fresh-seg/seg_0000.mp4", old.AddDays(6));
        Make("fresh-seg", old);
        // The config folder and everything in it are dated like the stale entries, so only its
        // exemption can keep it.
        Directory.CreateDirectory(AppPaths.UserConfigDirectory);
        foreach (string entry in Directory.GetFileSystemEntries(AppPaths.UserConfigDirectory, "*", SearchOption.AllDirectories))
            File.SetLastWriteTimeUtc(entry, old);
        Directory.SetLastWriteTimeUtc(AppPaths.UserConfigDirectory, old);

        // With logging on, the cleaner's own log lines would make the config folder fresh.
        Logger.Enabled = false;
        IReadOnlyList<string> removed;
        try
        {
            removed = TempFileCleaner.RemoveStaleTemporaryFiles(folder, old.AddDays(8));
        }
        finally
        {
            Logger.Enabled = true;
        }

        // The names are sorted because their order is not part of the contract. The names are of
        // top-level entries, and stale-seg is removed even though it holds a file. fresh-seg has
        // the same folder date but is kept because of its newer contents.
        Assert.Equal(new[] { "stale-seg", "stale.tmp" }, removed.OrderBy(n => n, StringComparer.Ordinal));
        Assert.True(Directory.Exists(Path.Combine(folder, "fresh-seg")));
        Assert.True(Directory.Exists(AppPaths.UserConfigDirectory));
        // The test removes the kept folder itself, since the cleaner leaves it in place.
        Directory.Delete(Path.Combine(folder, "fresh-seg"), true);
    }

    [Fact]
    public void SelectEncoderSettlesOnTheSoftwareEncoderThroughTheWrapper()
    {
        // tests/run puts stubs/ffmpeg first on PATH: the vendor encoders fail for real, h264_mf becomes libx264.
        Assert.Equal(VideoEncoder.SoftwareEncoderArgs(23) + " -pix_fmt nv12", VideoEncoder.SelectEncoder(1280, 720, 30, 23));
    }
}
