namespace ScreenRecorder;

/// <summary>The program's folders and the ffmpeg it runs.</summary>
internal static class AppPaths
{
    private static readonly string FfmpegFileName = Environment.OSVersion.Platform == PlatformID.Win32NT ? "ffmpeg.exe" : "ffmpeg";

    // Settings files that older versions kept beside the program.
    private static readonly string[] SettingsFiles = { "appsettings.json", FollowSettingsFileName };

    internal const string FollowSettingsFileName = "followsettings.json";

    public static string UserConfigDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenteria");

    public static string TempDirectory { get; } = Path.Combine(Path.GetTempPath(), "Fenteria");

    public static string VideosDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Fenteria");

    public static string LogsDirectory => Path.Combine(UserConfigDirectory, "logs");

    public static string BundledConfigDirectory => AppContext.BaseDirectory;

    public static string WebsiteUrl => "https://product.example";

    public static string FfmpegPath => Path.Combine(AppContext.BaseDirectory, "ffmpeg", FfmpegFileName);

    public static string RequiredFfmpegPath => FindFfmpeg() ?? throw new FfmpegNotFoundException();

    /// <summary>The bundled ffmpeg; with FENTERIA_FFMPEG_FROM_PATH=1 the first one on PATH; else null.</summary>
    public static string? FindFfmpeg()
    {
        if (File.Exists(FfmpegPath)) return FfmpegPath;
        if (Environment.GetEnvironmentVariable("FENTERIA_FFMPEG_FROM_PATH") != "1") return null;
        foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (folder.Length == 0) continue;
            string candidate = Path.Combine(folder, FfmpegFileName);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Copies the settings files found in <paramref name="from"/> that <paramref name="to"/> lacks; the originals stay.</summary>
    public static IReadOnlyList<string> CopyLegacySettings(string? from, string? to)
    {
        from ??= BundledConfigDirectory;
        to ??= UserConfigDirectory;
        var copied = new List<string>();
        foreach (string name in SettingsFiles)
        {
            string source = Path.Combine(from, name);
            string target = Path.Combine(to, name);
            if (!File.Exists(source) || File.Exists(target)) continue;
            Directory.CreateDirectory(to);
            File.Copy(source, target);
            copied.Add(name);
        }
        return copied;
    }
}

/// <summary>No ffmpeg beside the program (nor on PATH in developer mode).</summary>
internal sealed class FfmpegNotFoundException : Exception
{
    public FfmpegNotFoundException()
        : base("FFmpeg не найден. Переустановите Fenteria.\nFFmpeg was not found. Please reinstall Fenteria.")
    {
    }
}
