using System.Diagnostics;
using System.Runtime.CompilerServices;
using ScreenRecorder;

namespace App.Widgets;

internal static class VideoEncoder
{
    // Set to an encoder name (e.g. h264_mf) to use only that encoder.
    public const string EncoderEnvVar = "FENTERIA_VIDEO_ENCODER";

    // Video encoders already open-tested during this run, keyed by encoder name + size class.
    private static readonly Dictionary<(string, int), bool> probeResults = new Dictionary<(string, int), bool>();
    private static readonly object probeLock = new object();
    internal static int ProbeCount;

    // The Windows software H.264 encoder through Media Foundation: always works, but CPU-bound,
    // so it is only a last resort behind the vendor hardware encoders. The quality (1..51, lower is
    // better) maps onto -quality: 23 gives 85, and each step moves it by 2.
    public static string SoftwareEncoderArgs(int quality)
    {
        // Quality 23 maps to 85, quality 1 maps to 129 and is clamped to 100, and quality 51 maps
        // to 29.
        int mfQuality = Math.Clamp(85 + 2 * (23 - Math.Clamp(quality, 1, 51)), 1, 100);
        return $"-c:v h264_mf -hw_encoding 0 -rate_control quality -quality {mfQuality} -g 250";
    }

    // 0 up to 2048 px on the longer side, 1 up to 4096 px, 2 above that.
    private static int SizeClass(int width, int height)
    {
        int longSide = Math.Max(width, height);
        if (longSide <= 2048)
        {
            return 0;
        }
        return (longSide <= 4096) ? 1 : 2;
    }

    // The best H.264 encoder this machine actually works with: the vendor GPU encoders in NVENC -> QSV -> AMF
    // order, then the software Media Foundation encoder. Each encoder is open-tested on a single frame once
    // per size class per app session and the verdict cached, so repeated recordings don't re-pay the probe cost.
    // `quality` is on FFmpeg's 1..51 scale, passed to the vendor rate control as -cq/global_quality/qp_i/qp_p.
    public static string SelectEncoder(int width, int height, int frameRate, int quality)
    {
        int level = Math.Clamp(quality, 1, 51);
        // The order of this array sets the preference order. Element [1] of each string, split on
        // spaces, is the encoder name used as the cache key and for the forced match.
        string[] candidates = new string[4]
        {
            $"-c:v h264_nvenc -preset p1 -tune ll -rc vbr -cq {level} -b:v 0",
            $"-c:v h264_qsv -preset veryfast -global_quality {level}",
            $"-c:v h264_amf -quality speed -rc cqp -qp_i {level} -qp_p {level}",
            SoftwareEncoderArgs(quality)
        };
        string? setting = Environment.GetEnvironmentVariable(EncoderEnvVar);
        string? forced = (setting != null && setting.Length > 0) ? setting : null;
        if (forced != null)
        {
            // Only an exact encoder-name match is kept. An unknown name leaves no candidates and
            // ends in the exception below.
            candidates = candidates.Where((string candidate) => candidate.Split(' ')[1] == forced).ToArray();
            Logger.Info("Video encoder forced by " + EncoderEnvVar + "=" + forced);
        }
        int sizeClass = SizeClass(width, height);
        foreach (string args in candidates)
        {
            string name = args.Split(' ')[1];
            bool? known;
            lock (probeLock)
            {
                known = probeResults.TryGetValue((name, sizeClass), out bool value) ? value : null;
            }
            // Skips encoders already known to fail for this size class, without probing them
            // again.
            if (known.GetValueOrDefault() == false && known.HasValue)
            {
                continue;
            }
            if (known == true)
            {
                Logger.Info(((name == "h264_mf") ? "Software" : "Hardware") + " video encoder (checked earlier in this run): " + args);
                // Both the cached and the fresh path append nv12, the same pixel format the probe
                // tested with.
                return args + " -pix_fmt nv12";
            }
            bool? works = ProbeEncoder(name, args, width, height, frameRate);
            // A null result (timeout or launch error) is not cached, so the encoder is probed
            // again next time.
            if (works.HasValue)
            {
                lock (probeLock)
                {
                    probeResults[(name, sizeClass)] = works.Value;
                }
            }
            if (works == true)
            {
                Logger.Info(((name == "h264_mf") ? "Software" : "Hardware") + " video encoder selected: " + args);
                return args + " -pix_fmt nv12";
            }
        }
        throw new InvalidOperationException((forced != null) ? $"The forced video encoder {forced} is not available ({EncoderEnvVar})." : "No H.264 encoder is available: neither NVIDIA, Intel, AMD nor the Windows software encoder (Media Foundation) works.");
    }

    // Called when an encoder that passed the open test still failed inside a real, longer recording: cached
    // verdicts must not carry that encoder into the next recording, which would just fail the same way.
    public static void OnEncoderOpenFailed(string args)
    {
        // Only the encoder name after "-c:v" is taken, and only for the log. All cached verdicts
        // are dropped, not just this encoder's.
        string? encoder = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).SkipWhile((string a) => a != "-c:v").Skip(1).FirstOrDefault();
        lock (probeLock)
        {
            probeResults.Clear();
        }
        Logger.Info("Video encoder " + (encoder ?? "?") + " did not open in the recording; the encoders will be checked again");
    }

    /// <summary>
    /// Returns true if FFmpeg encodes one solid-colour frame and exits with 0, false on a nonzero
    /// exit, and null on a timeout or an exception.
    /// </summary>
    private static bool? ProbeEncoder(string name, string encoderArgs, int width, int height, int frameRate)
    {
        Interlocked.Increment(ref ProbeCount);
        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(AppPaths.RequiredFfmpegPath)
            {
                Arguments = "-hide_banner -loglevel error -f lavfi -i color=s=" + width + "x" + height + ":r=" + frameRate + " -frames:v 1 -an " + encoderArgs + " -pix_fmt nv12 -f null -",
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            using Process process = Process.Start(startInfo)!;
            // Stderr is read asynchronously before waiting, so a full pipe cannot block FFmpeg and
            // turn into a timeout.
            Task<string> task = process.StandardError.ReadToEndAsync();
            // The process gets 4 s. After a kill, it gets up to 2 s more to exit.
            if (!process.WaitForExit(4000))
            {
                process.Kill();
                process.WaitForExit(2000);
                Logger.Info("Video encoder probe timed out: " + name);
                return null;
            }
            if (process.ExitCode == 0)
            {
                return true;
            }
            Logger.Info("Video encoder unavailable: " + name + ": " + task.GetAwaiter().GetResult().Trim());
        }
        catch (Exception ex)
        {
            Logger.Info("Video encoder probe failed: " + name + ": " + ex.Message);
            return null;
        }
        return false;
    }
}
