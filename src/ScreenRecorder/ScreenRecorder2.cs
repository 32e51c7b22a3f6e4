/*
 * Records the screen by piping raw BGRA frames into one ffmpeg process per numbered segment, while
 * optional microphone and system-audio captures write WAV files beside each segment. Stopping a
 * segment pads the video to the stop time, waits for ffmpeg to finalize the MP4, and renders an
 * audio track trimmed to the same Stopwatch window with an exact sample count. It also places
 * device-loss and silence intervals on a timeline shared by all segments. FinishRecording stops
 * the last segment and concatenates every segment's video and audio into the final file. If that
 * fails, recovery tries, in order, a merge of the readable segments, a video-only file, and moving
 * the pieces into the save folder. Start must come before WriteFrame; syncRoot guards segment
 * state and timingLock guards the timing samples.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using App.Widgets;
using Fenteria;
using Timer = System.Threading.Timer;

namespace ScreenRecorder;

/// <summary>
/// Holds the state of one recording at a time; Start resets it, so the public getters describe the
/// current or most recent recording until the next Start.
/// </summary>
public sealed class ScreenRecorder2 : IDisposable
{
    /// <summary>
    /// Written into the segment directory by Recover, with the recovered path, the local time and
    /// the error message, next to the pieces that were kept.
    /// </summary>
    public const string RecoveryMarkerFileName = "recovered.txt";

    /// <summary>
    /// Length in seconds of the fade-in and fade-out that RenderSegmentAudio adds to each captured
    /// input, only when its trimmed span is longer than 0.02 s.
    /// </summary>
    private const double FadeSeconds = 0.005;

    /// <summary>
    /// Bytes allowed above the raw PCM size of a rendered WAV: it is added to ffmpeg's -fs size
    /// cap, and VerifyRenderedSize accepts files up to PCM size plus this much, leaving room for
    /// the file header.
    /// </summary>
    private const long SizeSlack = 4096L;

    /// <summary>
    /// Bytes (8 × 1,048,576) that must stay free beyond an estimated need; EnsureFreeSpace refuses
    /// to write below it, and disk reports add it to the needed figure.
    /// </summary>
    private const long ReserveBytes = 8388608L;

    /// <summary>
    /// When set, RunFfmpeg passes it each argument string before starting ffmpeg; a non-null return
    /// is thrown as an InvalidOperationException and the process is not started. The segment
    /// encoder and the merge start their own processes and do not consult it.
    /// </summary>
    internal static Func<string, string?>? commandInterceptor;

    /// <summary>
    /// Guards the encoder process, its stdin, the segment fields and the segment lists across
    /// Start, WriteFrame and the stop paths.
    /// </summary>
    private readonly object syncRoot = new();
    private Process? encoderProcess;
    private Stream? encoderInput;
    /// <summary>
    /// Set after the encoder process starts and cleared by a write failure or a stop; it is
    /// volatile because WriteFrame reads it through IsEncoderRunning before taking the lock.
    /// </summary>
    private volatile bool running;
    private string? outputPath;
    /// <summary>
    /// Counts every frame piped to ffmpeg, duplicates included, across all segments of one
    /// recording; only Start resets it.
    /// </summary>
    private int framesWritten;
    private string? errorMessage;
    /// <summary>
    /// Reused for every frame and reallocated only when the frame's byte length changes; between
    /// writes it still holds the last frame, which is what duplicate writes send.
    /// </summary>
    private byte[]? frameBuffer;
    private AudioCapture? systemCapture;
    private AudioCapture? microphoneCapture;
    private string? microphoneWavPath;
    private string? systemWavPath;
    private string? segmentPath;
    /// <summary>
    /// Stopwatch timestamp the mapper reports for the first mapped frame of the current segment; 0
    /// means no frame was mapped, and the stop then skips the timeline bookkeeping and the audio
    /// render.
    /// </summary>
    private long segmentStartQpc;
    private FrameTimestampMapper? timestampMapper;
    /// <summary>
    /// Kept at long.MaxValue while a segment is being set up, so WriteFrame rejects every frame
    /// until the audio captures are started; then it holds the opening time, and frames captured
    /// earlier are dropped.
    /// </summary>
    private long segmentOpenedQpc;
    /// <summary>
    /// Stopwatch timestamp after which WriteFrame ignores frames; 0 means no cutoff. It is set with
    /// compare-exchange so an earlier value survives, lowered or fixed by StopCurrentSegment, reset
    /// by StartSegment, and read by RenderSegmentAudio as the end of the audio trim.
    /// </summary>
    private long cutoffQpc;
    /// <summary>
    /// Capture time of the frame now in frameBuffer; duplicate frames written to fill skipped slots
    /// carry this timestamp in their pipe events.
    /// </summary>
    private long lastFrameQpc;
    private Action<PipeEvent>? pipeEvent;
    private Action<string>? errorOutput;
    private Action<double>? mergeProgress;
    private bool failed;
    private string encoderArgs = "";
    /// <summary>
    /// Position on the recording timeline, in seconds, where the next segment begins; each stop
    /// adds that segment's frame count divided by fps.
    /// </summary>
    private double elapsedSeconds;
    private readonly List<AudioLoss> silenceIntervals = [];
    private byte[]? microphoneSnapshot;
    private byte[]? systemSnapshot;
    private string? microphoneSavedPath;
    private string? systemSavedPath;
    private VoiceLevelAnalyzer? voiceAnalyzer;
    private VoiceLevel? voiceLevel;
    private string? microphoneSource;
    private string? finalPath;
    private string? segmentDirectory;
    private int segmentIndex;
    private volatile float systemVolume = 1.0f;
    private volatile float microphoneVolume = 1.0f;
    /// <summary>
    /// Differences between capture and reference ticks, capped at 200,000 entries;
    /// MeasureMicrophoneDelay drains them at each segment's audio render, and RestartSegmentIfIdle
    /// discards them.
    /// </summary>
    private readonly List<long> timingSamples = [];
    private readonly object timingLock = new();
    private readonly List<double> timingHistoryMs = [];
    /// <summary>
    /// Frames of all stopped segments; taking ToSamples of the running totals makes the per-segment
    /// audio lengths add up to exactly ToSamples of the whole recording.
    /// </summary>
    private long totalFrames;

    /// <summary>
    /// Snapshot of Start's arguments used by every segment; the input size falls back to the output
    /// size when it is passed as zero or less.
    /// </summary>
    private (int Width, int Height, int Fps, int Crf, string? Microphone, int SampleRate, int Channels,
        bool SystemAudio, int InputWidth, int InputHeight) settings;

    private bool recoveryAttempted;
    private bool videoOnly;
    private DiskSpaceReport? diskSpaceReport;
    /// <summary>
    /// Set when a capture disposal, an audio render, the merge or the video-only save fails for
    /// lack of space; recovery then attaches a DiskSpaceReport.
    /// </summary>
    private bool diskFull;
    /// <summary>
    /// Device lost and restored entries on the recording timeline; a Lost entry with UntilEnd set
    /// was still silent when its segment ended, and the next segment may continue or extend it.
    /// </summary>
    private readonly List<SoundDeviceEvent> audioSpans = [];
    private readonly List<string> segments = [];
    /// <summary>
    /// Per segment path: its frame count and the rendered audio WAV, or null when no render
    /// happened or it failed; the merge, the video-only save and the disk estimate look segments up
    /// here.
    /// </summary>
    private readonly Dictionary<string, (long Frames, string? AudioPath)> segmentInfo = [];
    /// <summary>
    /// Capture start problems, collected only for the first segment of a recording.
    /// </summary>
    private readonly List<SoundStartProblem> audioFailures = [];
    /// <summary>
    /// Captures that threw on start in the current segment; the stop turns them into silent spans
    /// covering the segment and then clears the list.
    /// </summary>
    private readonly List<(bool Microphone, SoundOpenProblem Problem, int HResult)> startFailures = [];
    /// <summary>
    /// Files that MovePieces placed in the save folder during recovery; empty unless that last
    /// recovery step ran.
    /// </summary>
    private readonly List<string> pieceOutputPaths = [];

    /// <summary>
    /// Adds a pipe-event subscriber without a lock: it combines the handler with the delegate it
    /// last read and publishes it with compare-exchange, retrying when another thread changed the
    /// field in between, so concurrent adds and removes are not lost.
    /// </summary>
    public void AddErrorListener(Action<PipeEvent> value)
    {
        var current = pipeEvent;
        Action<PipeEvent>? previous;
        do
        {
            previous = current;
            var combined = (Action<PipeEvent>?)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref pipeEvent, combined, previous);
        } while (current != previous);
    }

    /// <summary>
    /// Same compare-exchange loop with Delegate.Remove; a handler that is not subscribed leaves the
    /// delegate as it was.
    /// </summary>
    public void RemoveErrorListener(Action<PipeEvent> value)
    {
        var current = pipeEvent;
        Action<PipeEvent>? previous;
        do
        {
            previous = current;
            var remaining = (Action<PipeEvent>?)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref pipeEvent, remaining, previous);
        } while (current != previous);
    }

    /// <summary>
    /// These counts come from the current segment's mapper, so they restart with each segment, and
    /// are 0 before the first segment opens.
    /// </summary>
    public long GetSegmentFrameCount() => timestampMapper?.FramesRecorded() ?? 0L;

    public long GetDuplicatedFrameCount() => timestampMapper?.DuplicatedFrames() ?? 0L;

    public long GetDroppedFrameCount() => timestampMapper?.DroppedFrames() ?? 0L;

    public VoiceLevel? GetVoiceReport() => voiceLevel;

    public string? GetMicrophoneSavedPath() => microphoneSavedPath;

    public string? GetMicrophoneSource() => microphoneSource;

    public IReadOnlyList<SoundDeviceEvent> AudioSpans => audioSpans;

    public IReadOnlyList<SoundStartProblem> AudioFailures => audioFailures;

    /// <summary>
    /// True only while the running flag is set and the process is still alive, so an encoder that
    /// died on its own reads as not running even before any stop clears the flag.
    /// </summary>
    public bool IsEncoderRunning()
    {
        if (running && encoderProcess != null)
        {
            return !encoderProcess.HasExited;
        }

        return false;
    }

    public int GetFramesWritten() => framesWritten;

    public string? GetOutputPath() => outputPath;

    public string? GetErrorMessage() => errorMessage;

    public int GetSegmentCount() => segments.Count;

    public IReadOnlyList<AudioLoss> SilenceIntervals => silenceIntervals;

    public bool IsRecoveryAttempted() => recoveryAttempted;

    private void SetRecoveryAttempted(bool value)
    {
        recoveryAttempted = value;
    }

    public bool IsVideoOnly() => videoOnly;

    private void SetVideoOnly(bool value)
    {
        videoOnly = value;
    }

    public IReadOnlyList<string> PieceOutputPaths => pieceOutputPaths;

    public DiskSpaceReport? GetDiskSpaceReport() => diskSpaceReport;

    private void SetDiskSpaceReport(DiskSpaceReport? value)
    {
        diskSpaceReport = value;
    }

    public string? GetSegmentDirectory() => segmentDirectory;

    /// <summary>
    /// Subscribers get each non-empty stderr line of the segment encoder as well as messages from
    /// encoder exits, write failures, capture disposal, audio rendering and merge failures.
    /// </summary>
    public void AddErrorListener(Action<string> value)
    {
        var current = errorOutput;
        Action<string>? previous;
        do
        {
            previous = current;
            var combined = (Action<string>?)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref errorOutput, combined, previous);
        } while (current != previous);
    }

    public void RemoveErrorListener(Action<string> value)
    {
        var current = errorOutput;
        Action<string>? previous;
        do
        {
            previous = current;
            var remaining = (Action<string>?)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref errorOutput, remaining, previous);
        } while (current != previous);
    }

    /// <summary>
    /// Subscribers get merge progress from 0.0 to 1.0 while MergeSegments runs.
    /// </summary>
    public void AddErrorListener(Action<double> value)
    {
        var current = mergeProgress;
        Action<double>? previous;
        do
        {
            previous = current;
            var combined = (Action<double>?)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref mergeProgress, combined, previous);
        } while (current != previous);
    }

    public void RemoveErrorListener(Action<double> value)
    {
        var current = mergeProgress;
        Action<double>? previous;
        do
        {
            previous = current;
            var remaining = (Action<double>?)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref mergeProgress, remaining, previous);
        } while (current != previous);
    }

    public float GetSystemVolume() => systemVolume;

    /// <summary>Gain 0–2×; boost clips on loud content.</summary>
    public void SetSystemVolume(float value)
    {
        systemVolume = Math.Clamp(value, 0f, 2f);
        // The field is copied into a local before the null check, so a stop clearing systemCapture
        // in between does no harm; later segments pick up the new gain when their captures are
        // created.
        var capture = systemCapture;
        capture?.SetGain(systemVolume);
    }

    public float GetMicrophoneVolume() => microphoneVolume;

    /// <summary>
    /// Clamps to 0–2 like SetSystemVolume, applies to the running microphone capture and to
    /// captures of later segments.
    /// </summary>
    public void SetMicrophoneVolume(float value)
    {
        microphoneVolume = Math.Clamp(value, 0f, 2f);
        var capture = microphoneCapture;
        capture?.SetGain(microphoneVolume);
    }

    /// <summary>
    /// Begins a recording: returns without change if an encoder is still alive, rejects
    /// non-positive size or fps, resets every per-recording field, picks encoder arguments, creates
    /// a fresh temp segment directory and opens segment 0. sampleRate and channels are used as
    /// given only without system audio; AudioFormat switches to 48000 Hz stereo otherwise.
    /// </summary>
    public void Start(string filePath, int width, int height, int fps, int crf,
        string? microphoneDevice = null, int sampleRate = 44100, int channels = 1,
        bool captureSystemAudio = false, int inputWidth = 0, int inputHeight = 0)
    {
        lock (syncRoot)
        {
            if (IsEncoderRunning())
            {
                Logger.Info("Start requested while ffmpeg is already running");
                return;
            }

            if (width <= 0 || height <= 0 || fps <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width),
                    $"Invalid video parameters: {width}x{height}@{fps}");
            }

            // The save folder is created now rather than at merge time; a bare file name has no
            // directory part and skips this.
            var directoryName = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            finalPath = filePath;
            outputPath = filePath;
            framesWritten = 0;
            errorMessage = null;
            failed = false;
            elapsedSeconds = 0;
            totalFrames = 0;
            segmentInfo.Clear();
            silenceIntervals.Clear();
            audioSpans.Clear();
            audioFailures.Clear();
            microphoneSnapshot = systemSnapshot = null;
            microphoneSavedPath = systemSavedPath = null;
            // Voice analysis is set up only when a microphone device is named; AnalyzeVoice does
            // nothing while this is null.
            voiceAnalyzer = string.IsNullOrEmpty(microphoneDevice) ? null : new VoiceLevelAnalyzer();
            voiceLevel = null;
            microphoneSource = null;
            SetRecoveryAttempted(false);
            SetVideoOnly(false);
            pieceOutputPaths.Clear();
            SetDiskSpaceReport(null);
            diskFull = false;
            // Example: inputWidth 2560 and width 1920 keep a 2560-wide input, and StartSegment
            // then adds a scale filter down to 1920; inputWidth 0 means the input is already 1920
            // wide.
            settings = (width, height, fps, crf, microphoneDevice, sampleRate, channels,
                captureSystemAudio, inputWidth > 0 ? inputWidth : width, inputHeight > 0 ? inputHeight : height);
            encoderArgs = VideoEncoder.SelectEncoder(width, height, fps, crf);
            // A new GUID-named folder per recording keeps its segments apart from those of any
            // other recording in the temp directory.
            segmentDirectory = Path.Combine(AppPaths.TempDirectory, "seg_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(segmentDirectory);
            segments.Clear();
            segmentIndex = 0;
            Logger.Info(DiskSpaceHelper.Describe(AppPaths.TempDirectory, directoryName ?? Path.GetFullPath(filePath)));
            StartSegment();
        }
    }

    /// <summary>
    /// Opens the next numbered segment of the same recording, but only when no encoder is alive and
    /// Start has created a segment directory; the timing samples are dropped first, under their own
    /// lock, so the next delay measurement uses only new samples.
    /// </summary>
    public void RestartSegmentIfIdle()
    {
        lock (timingLock)
        {
            timingSamples.Clear();
        }

        lock (syncRoot)
        {
            if (IsEncoderRunning() || segmentDirectory == null)
            {
                return;
            }

            StartSegment();
        }
    }

    /// <summary>
    /// Sets the cutoff to now only if none is set; from then on WriteFrame drops frames captured
    /// later.
    /// </summary>
    public void MarkFirstFrameTime()
    {
        Interlocked.CompareExchange(ref cutoffQpc, Stopwatch.GetTimestamp(), 0L);
    }

    /// <summary>
    /// Closes the current segment at the present time under a 30-second watchdog; the timer is
    /// disposed when the using block ends, so it fires only if the stop takes longer than that.
    /// </summary>
    public void StopSegment()
    {
        using (StartWatchdog())
        {
            long now = Stopwatch.GetTimestamp();
            // Compare-exchange keeps a cutoff set earlier, for example by MarkFirstFrameTime.
            Interlocked.CompareExchange(ref cutoffQpc, now, 0L);
            lock (syncRoot)
            {
                StopCurrentSegment(now);
            }
        }
    }

    /// <summary>
    /// One-shot timer bound to the encoder process present at creation; after 30 s it kills that
    /// process if it is still alive, which ends a WaitForExit stuck in the stop.
    /// InvalidOperationException, thrown when the process object no longer refers to a process, is
    /// ignored.
    /// </summary>
    private Timer StartWatchdog()
    {
        var process = encoderProcess;
        return new Timer(_ =>
        {
            try
            {
                if (process != null && !process.HasExited)
                {
                    Logger.Error("ffmpeg finalization exceeded 30 seconds; terminating encoder", null);
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                Logger.Error("Could not terminate stalled encoder", ex);
            }
        }, null, TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Opens a segment: names its files, creates a fresh timestamp mapper, starts ffmpeg reading
    /// raw BGRA frames from stdin at the input size and fps, with a silent anullsrc input that
    /// gives the MP4 an AAC track, constant frame rate and -shortest. It then hooks stderr and
    /// exit, starts the audio captures and only last opens the frame gate.
    /// </summary>
    private void StartSegment()
    {
        int index = segmentIndex++;
        // Example: index 3 gives seg_0003.mp4, with seg_0003.wav for system audio and
        // seg_0003.microphone.wav for the microphone.
        string text = Path.Combine(segmentDirectory!, $"seg_{index:D4}.mp4");
        segmentPath = text;
        segmentStartQpc = 0L;
        timestampMapper = new FrameTimestampMapper(settings.Fps, Stopwatch.Frequency);
        lastFrameQpc = 0L;
        // Closes the frame gate until the captures below are running.
        segmentOpenedQpc = long.MaxValue;
        // Clears the previous segment's stop time so it does not cut off this segment's frames.
        Interlocked.Exchange(ref cutoffQpc, 0L);
        systemWavPath = Path.ChangeExtension(text, ".wav");
        microphoneWavPath = Path.ChangeExtension(text, ".microphone.wav");
        var builder = new StringBuilder();
        builder.Append("-hide_banner -nostats -loglevel error ");
        // Minimal probing lets ffmpeg start consuming raw frames at once instead of buffering
        // input to analyse it.
        builder.Append("-probesize 32 -analyzeduration 0 ");
        builder.Append(
            $"-thread_queue_size 4 -f rawvideo -pix_fmt bgra -s {settings.InputWidth}x{settings.InputHeight} -framerate {settings.Fps} -i - ");
        // One channel gives a mono layout; any other count gives stereo.
        var channelLayout = ((settings.Channels == 1) ? "mono" : "stereo");
        builder.Append($"-f lavfi -i anullsrc=r={settings.SampleRate}:cl={channelLayout} ");
        if (settings.InputWidth != settings.Width || settings.InputHeight != settings.Height)
        {
            builder.Append($"-vf scale={settings.Width}:{settings.Height}:flags=fast_bilinear ");
        }

        builder.Append(encoderArgs).Append(' ');
        builder.Append($"-r {settings.Fps} -fps_mode cfr -c:a aac -b:a 192k -ac {settings.Channels} -ar {settings.SampleRate} ");
        builder.Append($"-shortest -y \"{text}\"");
        encoderProcess = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = AppPaths.RequiredFfmpegPath,
                Arguments = builder.ToString(),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8
            },
            EnableRaisingEvents = true
        };
        // Collects all stderr of this process; on a non-zero exit it becomes errorMessage.
        var errorLog = new StringBuilder();
        encoderProcess.ErrorDataReceived += delegate(object _, DataReceivedEventArgs args)
        {
            var data = args.Data;
            if (!string.IsNullOrEmpty(data))
            {
                errorLog.AppendLine(data);
                errorOutput?.Invoke(data);
            }
        };
        // Stdout is redirected and read asynchronously with an empty handler, which only drains
        // it.
        encoderProcess.OutputDataReceived += delegate { };
        encoderProcess.Exited += delegate(object? sender, EventArgs _)
        {
            int exitCode;
            // Mono raises Exited on the thread pool, which can be after the stop has disposed the
            // process; the stop has waited for the exit then.
            try
            {
                exitCode = ((Process)sender!).ExitCode;
            }
            catch (InvalidOperationException)
            {
                return;
            }

            Logger.Info($"ffmpeg exited with code {exitCode}, frames written: {framesWritten}");
            if (exitCode != 0)
            {
                var message = errorLog.ToString();
                errorMessage = message;
                Logger.Error("ffmpeg failed: " + message, null);
                // Either message tells VideoEncoder that the current encoder arguments could not
                // be opened, passing those arguments.
                if (message.Contains("opening encoder", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("Could not open encoder", StringComparison.OrdinalIgnoreCase))
                {
                    VideoEncoder.OnEncoderOpenFailed(encoderArgs);
                }

                errorOutput?.Invoke(message);
            }
        };
        try
        {
            encoderProcess.Start();
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 2)
        {
            Logger.Error("ffmpeg was not found in PATH", ex);
            throw new InvalidOperationException(
                "ffmpeg не найден в PATH. Установите ffmpeg с https://ffmpeg.org/download.html и добавьте в переменные окружения.",
                ex);
        }
        catch (Exception ex2)
        {
            Logger.Error("ffmpeg process start failed", ex2);
            throw;
        }

        // The running flag is set only after Start succeeded, so a failed launch leaves the
        // recorder not running.
        running = true;
        encoderProcess.BeginErrorReadLine();
        encoderProcess.BeginOutputReadLine();
        encoderInput = encoderProcess.StandardInput.BaseStream;
        segments.Add(text);
        // segmentIndex was already incremented above, so 1 means this is seg_0000; only its
        // capture problems go into audioFailures.
        var isFirstSegment = (segmentIndex == 1);
        startFailures.Clear();
        // Each capture receives the snapshot and saved path carried from the previous segment and
        // hands back its updated snapshot; if it fails to start, the previous snapshot is kept.
        if (!string.IsNullOrEmpty(settings.Microphone))
        {
            var microphone = new AudioCapture(microphoneWavPath, settings.Microphone);
            microphone.SetGain(microphoneVolume);
            microphone.SetSnapshot(microphoneSnapshot);
            microphone.SetSavedPath(microphoneSavedPath);
            microphone.SetAnalyzer(voiceAnalyzer);
            microphoneCapture = TryStartCapture(microphone, isFirstSegment);
            microphoneSnapshot = microphoneCapture?.GetSnapshot() ?? microphoneSnapshot;
        }

        if (settings.SystemAudio)
        {
            var system = new AudioCapture(systemWavPath, null);
            system.SetGain(systemVolume);
            system.SetSnapshot(systemSnapshot);
            system.SetSavedPath(systemSavedPath);
            systemCapture = TryStartCapture(system, isFirstSegment);
            systemSnapshot = systemCapture?.GetSnapshot() ?? systemSnapshot;
        }

        // Frames captured before this moment are rejected by WriteFrame, so video cannot begin
        // before the audio captures.
        segmentOpenedQpc = Stopwatch.GetTimestamp();
        Logger.Info($"ffmpeg segment #{segmentIndex} started: output={text}, video={settings.Width}x{settings.Height}@{settings.Fps}, crf={settings.Crf}, mic={settings.Microphone ?? "none"}");
    }

    /// <summary>
    /// Returns the started capture, even when it reports a problem, or null when Start threw. On
    /// failure it stops and disposes the capture, ignoring cleanup errors, takes the HRESULT from
    /// the inner exception when there is one, and queues the failure so the stop marks the segment
    /// silent for that source.
    /// </summary>
    private AudioCapture? TryStartCapture(AudioCapture capture, bool isFirstSegment)
    {
        try
        {
            capture.Start();
            if (isFirstSegment && capture.GetProblem() != default)
            {
                audioFailures.Add(new SoundStartProblem(capture.IsMicrophone(), capture.GetProblem(), capture.GetHResult(),
                    capture.GetDeviceName() ?? ""));
            }

            return capture;
        }
        catch (Exception ex)
        {
            var soundOpenProblem = AudioDeviceErrors.ToSoundOpenProblem(ex, capture.IsMicrophone());
            var hResult = (ex.InnerException ?? ex).HResult;
            string source = capture.IsMicrophone() ? "Microphone" : "System sound";
            Logger.Error($"{source} did not start ({soundOpenProblem}, 0x{hResult:X8}); this segment " +
                         "records silence for it", ex);
            try
            {
                capture.StopAt(0L);
                capture.Dispose();
            }
            catch
            {
            }

            startFailures.Add((capture.IsMicrophone(), soundOpenProblem, hResult));
            if (isFirstSegment)
            {
                audioFailures.Add(new SoundStartProblem(capture.IsMicrophone(), soundOpenProblem, hResult, ""));
            }

            return null;
        }
    }

    /// <summary>
    /// Pipes one captured frame into the encoder. A cheap unlocked check skips work when nothing
    /// runs, and a locked recheck follows. Frames before the segment opened or after the cutoff are
    /// dropped. The mapper turns the capture time into a frame slot, and skipped slots are filled
    /// with copies of the previous frame. Any exception ends the segment through
    /// HandleWriteFailure.
    /// </summary>
    public void WriteFrame(nint bytes, int width, int height, int rowBytes, int pixelFormat, long captureTicks)
    {
        if (!IsEncoderRunning())
        {
            return;
        }

        lock (syncRoot)
        {
            if (!IsEncoderRunning() || encoderInput == null || timestampMapper == null)
            {
                return;
            }

            var cutoff = Interlocked.Read(ref cutoffQpc);
            if (captureTicks < segmentOpenedQpc || (cutoff != 0L && captureTicks > cutoff))
            {
                return;
            }

            try
            {
                microphoneCapture?.Poll();
                systemCapture?.Poll();
                // Only frames exactly matching the input size, with pixel format code 4 and a
                // stride of at least four bytes per pixel, are accepted; anything else fails the
                // segment.
                if (width != settings.InputWidth || height != settings.InputHeight || pixelFormat != 4 ||
                    rowBytes < width * 4)
                {
                    throw new ArgumentException(
                        $"Unexpected input frame: {width}x{height}x{pixelFormat}, stride={rowBytes}");
                }

                var slot = timestampMapper.MapCaptureTimestamp(captureTicks);
                // A negative slot means this frame falls in the same slot as the previous one; it
                // is reported and not written.
                if (slot < 0)
                {
                    RaisePipeEvent("skip-same-slot", captureTicks, timestampMapper.FramesRecorded() - 1, false);
                    return;
                }

                // The first mapped frame fixes the segment's time zero, used for the audio trim
                // and the timeline spans.
                if (segmentStartQpc == 0L)
                {
                    segmentStartQpc = timestampMapper.StartQpc();
                }

                RaisePipeEvent("assign", captureTicks, slot, false);
                // Example: after frames 0–5 FramesRecorded is 6; if the new slot is 8, two
                // duplicates fill slots 6 and 7 and the new frame is written as index 8.
                while (timestampMapper.FramesRecorded() < slot)
                {
                    WriteBufferedFrame(lastFrameQpc, true);
                }

                // Checked arithmetic makes an oversized frame throw OverflowException, which the
                // catch below handles as a write failure.
                var rowLength = checked(width * 4);
                var frameLength = checked(rowLength * height);
                if (frameBuffer == null || frameBuffer.Length != frameLength)
                {
                    frameBuffer = new byte[frameLength];
                }

                // With a stride equal to the packed row length the frame is copied in one call;
                // otherwise each row is copied and the stride padding skipped, for example 7,680
                // of every 7,936 bytes for a 1920-wide frame.
                if (rowBytes == rowLength)
                {
                    Marshal.Copy(bytes, frameBuffer, 0, frameLength);
                }
                else
                {
                    for (var row = 0; row < height; row++)
                    {
                        Marshal.Copy(nint.Add(bytes, row * rowBytes), frameBuffer, row * rowLength, rowLength);
                    }
                }

                lastFrameQpc = captureTicks;
                WriteBufferedFrame(captureTicks, false);
            }
            catch (Exception e)
            {
                HandleWriteFailure(e);
            }
        }
    }

    /// <summary>
    /// Each event carries the current Stopwatch timestamp as well as the frame's capture time, so
    /// subscribers can measure pipe latency.
    /// </summary>
    private void RaisePipeEvent(string stage, long captureTicks, long frameIndex, bool duplicate)
    {
        pipeEvent?.Invoke(new PipeEvent(stage, captureTicks, frameIndex, duplicate, Stopwatch.GetTimestamp()));
    }

    /// <summary>
    /// Takes the index before writing and records the frame only after the write returns, so a
    /// write that throws does not count the frame.
    /// </summary>
    private void WriteBufferedFrame(long ticks, bool duplicate)
    {
        var index = timestampMapper!.FramesRecorded();
        RaisePipeEvent("pipe-start", ticks, index, duplicate);
        encoderInput!.Write(frameBuffer!, 0, frameBuffer!.Length);
        timestampMapper.RecordFrame(duplicate);
        framesWritten++;
        RaisePipeEvent("pipe-end", ticks, index, duplicate);
    }

    /// <summary>
    /// Marks the segment failed and not running and closes stdin, ignoring errors; the stop then
    /// skips padding, and FinishRecording goes to recovery.
    /// </summary>
    private void HandleWriteFailure(Exception ex)
    {
        Logger.Error("Could not write capture-timed frame to ffmpeg", ex);
        errorMessage = ex.Message;
        running = false;
        failed = true;
        try
        {
            encoderInput?.Close();
        }
        catch
        {
        }

        errorOutput?.Invoke(ex.Message);
    }

    /// <summary>
    /// Ends the current segment in a fixed order: fix the stop time, stop the captures at it, pad
    /// the video to it, close stdin so ffmpeg writes the MP4, wait up to 30 s and then kill,
    /// dispose the captures, place silence and device spans on the timeline, and render the segment
    /// audio. A capture disposal error is rethrown only after all of that.
    /// </summary>
    private void StopCurrentSegment(long timestamp = 0)
    {
        if (encoderProcess == null && systemCapture == null && microphoneCapture == null)
        {
            // Nothing is open, so a second stop does nothing.
            return;
        }

        if (timestamp == 0)
        {
            timestamp = Stopwatch.GetTimestamp();
        }

        var cutoff = Interlocked.Read(ref cutoffQpc);
        if (cutoff != 0L)
        {
            // The stop time never goes past an existing cutoff, so audio and padded video end
            // where frame intake ended.
            timestamp = Math.Min(timestamp, cutoff);
        }

        // The chosen stop time becomes the cutoff, which RenderSegmentAudio reads as the end of
        // each audio trim.
        Interlocked.Exchange(ref cutoffQpc, timestamp);
        microphoneCapture?.StopAt(timestamp);
        systemCapture?.StopAt(timestamp);
        // An encoder that exited before the stop counts as a failed segment, with its exit code
        // kept as the message unless an earlier error is already stored.
        if (encoderProcess != null && encoderProcess.HasExited && !failed)
        {
            failed = true;
            errorMessage ??= $"ffmpeg exited unexpectedly with code {encoderProcess.ExitCode}";
            Logger.Error("Encoder exited before the segment was finished: " + errorMessage, null);
        }

        // Pads with copies of the last frame up to the mapper's frame count for the stop time, so
        // a screen that stopped changing still lasts until the stop; a failed or empty segment is
        // not padded.
        if (!failed && (timestampMapper?.IsStarted() ?? false) && encoderInput != null)
        {
            try
            {
                var lastSlot = timestampMapper.FramesUntil(timestamp);
                while (timestampMapper.FramesRecorded() < lastSlot)
                {
                    WriteBufferedFrame(lastFrameQpc, true);
                }
            }
            catch (Exception e)
            {
                HandleWriteFailure(e);
            }
        }

        // The captures are moved to locals and the fields cleared before the long waits, so volume
        // changes no longer reach them.
        var system = systemCapture;
        var microphone = microphoneCapture;
        systemCapture = null;
        microphoneCapture = null;
        running = false;
        Logger.Info($"Stopping ffmpeg segment, frames written so far: {framesWritten}");
        try
        {
            // Closing stdin signals end of input; ffmpeg then finishes and writes the file.
            encoderInput?.Flush();
            encoderInput?.Close();
        }
        catch (Exception e2)
        {
            Logger.Error("Could not close ffmpeg stdin", e2);
        }

        try
        {
            // WaitForExit returning false leaves the process alive, and the kill below ends it.
            if (encoderProcess != null && !encoderProcess.HasExited && !encoderProcess.WaitForExit(30000))
            {
                Logger.Error("Timeout waiting for ffmpeg; killing process", null);
            }
        }
        catch (Exception e3)
        {
            Logger.Error("Error waiting for ffmpeg", e3);
        }

        if (encoderProcess != null && !encoderProcess.HasExited)
        {
            try
            {
                encoderProcess.Kill();
            }
            catch
            {
            }

            try
            {
                encoderProcess.WaitForExit(2000);
            }
            catch
            {
            }
        }

        encoderInput = null;
        encoderProcess?.Dispose();
        encoderProcess = null;
        Exception? savedException = null;
        // A segment without a capture keeps the saved path and device name from earlier segments.
        microphoneSavedPath = microphone?.GetSavedPath() ?? microphoneSavedPath;
        microphoneSource = microphone?.GetDeviceName() ?? microphoneSource;
        systemSavedPath = system?.GetSavedPath() ?? systemSavedPath;
        try
        {
            microphone?.Dispose();
        }
        catch (Exception ex)
        {
            savedException = ex;
            Logger.Error("Microphone stop failed", ex);
        }

        try
        {
            system?.Dispose();
        }
        catch (Exception ex2)
        {
            savedException ??= ex2;
            Logger.Error("System audio stop failed", ex2);
        }

        // Only the first disposal exception is checked for a full disk and later rethrown.
        if (DiskSpaceHelper.IsDiskFull(savedException))
        {
            diskFull = true;
        }

        var startSeconds = elapsedSeconds;
        // Example: elapsedSeconds 12.0 and 90 frames at 30 fps place this segment at 12.0–15.0 s,
        // and the next one starts at 15.0 s.
        var durationSeconds = (double)GetSegmentFrameCount() / settings.Fps;
        elapsedSeconds += durationSeconds;
        // Without a mapped frame the segment has no time zero, so no spans are recorded for it.
        if (segmentStartQpc != 0)
        {
            AddSilenceIntervals(microphone, startSeconds, durationSeconds);
            AddSilenceIntervals(system, startSeconds, durationSeconds);
            AddDeviceEvents(microphone, startSeconds, durationSeconds);
            AddDeviceEvents(system, startSeconds, durationSeconds);
            foreach (var (isMicrophone, problem, hResult) in startFailures)
            {
                AddStartFailure(isMicrophone, problem, hResult, startSeconds, durationSeconds);
            }
        }

        startFailures.Clear();
        if (savedException != null)
        {
            failed = true;
            errorMessage = savedException.Message;
            errorOutput?.Invoke(savedException.Message);
        }

        var frames = GetSegmentFrameCount();
        // Samples for this segment are the difference of rounded running totals, so rounding never
        // drifts across segments.
        var samples = ToSamples(totalFrames + frames) - ToSamples(totalFrames);
        totalFrames += frames;
        if (segmentPath != null)
        {
            // The segment is registered with no audio first, so it is known to the merge and to
            // recovery even if rendering throws.
            segmentInfo[segmentPath] = (frames, null);
            if (segmentStartQpc != 0L)
            {
                try
                {
                    // A capture that produced no audio is passed as null and left out of the mix.
                    var audioPath = RenderSegmentAudio(segmentPath,
                        (microphone?.HasAudio() == true) ? microphone : null,
                        (system?.HasAudio() == true) ? system : null, samples);
                    segmentInfo[segmentPath] = (frames, audioPath);
                }
                catch (Exception e4)
                {
                    failed = true;
                    errorMessage = e4.Message;
                    if (DiskSpaceHelper.IsDiskFull(e4))
                    {
                        diskFull = true;
                    }

                    Logger.Error("Segment audio mix failed; preserving source files", e4);
                    errorOutput?.Invoke(e4.Message);
                    // The render failure is rethrown after marking the recording failed;
                    // FinishRecording catches it and starts recovery.
                    throw;
                }
            }
        }

        if (savedException != null)
        {
            throw savedException;
        }
    }

    /// <summary>
    /// Rounds frames × sample rate ÷ fps to the nearest sample. Example at 44100 Hz and 24 fps:
    /// ToSamples(1) = 44112 / 24 = 1838 and ToSamples(2) = 88212 / 24 = 3675, so two one-frame
    /// segments get 1838 and 1837 samples.
    /// </summary>
    private long ToSamples(long frames)
    {
        return ((frames * AudioFormat.SampleRate) + (settings.Fps / 2)) / settings.Fps;
    }

    /// <summary>
    /// Turns one capture's device events into timeline spans. A Lost event starts a silence; the
    /// next other event closes it and is stored with the silent length. A silence still open at the
    /// segment end becomes a Lost span marked UntilEnd. An UntilEnd span from the previous segment
    /// is continued when this segment starts with Lost within 0.5 s; otherwise it is closed.
    /// </summary>
    private void AddDeviceEvents(AudioCapture? capture, double startSeconds, double durationSeconds)
    {
        if (capture == null)
        {
            return;
        }

        var isMicrophone = capture.IsMicrophone();
        var segmentStart = (double)segmentStartQpc / (double)Stopwatch.Frequency;
        IReadOnlyList<AudioCapture.AudioEvent> events = capture.Events;
        var lastIndex = audioSpans.FindLastIndex(span => span.Microphone == isMicrophone);
        SoundDeviceEvent? openSpan = null;
        if (lastIndex >= 0)
        {
            var candidate = audioSpans[lastIndex];
            if (candidate != null && candidate.Kind == SoundDeviceChange.Lost && candidate.UntilEnd)
            {
                openSpan = candidate;
            }
        }

        double? silenceStart = null;
        var device = "";
        double carried = 0;
        (SoundOpenProblem Problem, int HResult, bool AtStart) problem = default;
        if (openSpan != null)
        {
            // Example: the previous span reported 2.0 s of silence until the end; this segment
            // starts at 10.0 s, Lost comes at 10.2 s, and restore at 11.0 s yields a span of 11.0
            // − 10.0 + 2.0 = 3.0 s.
            if (events.Count > 0 && events[0].GetChange() == SoundDeviceChange.Lost &&
                ToTimeline(events[0].GetTicks()) - startSeconds < 0.5)
            {
                audioSpans.RemoveAt(lastIndex);
                silenceStart = startSeconds;
                device = openSpan.Device;
                carried = openSpan.SilenceSeconds;
                problem = (openSpan.Problem, openSpan.Code, openSpan.AtStart);
                // A carried span without a recorded problem takes the problem of this segment's
                // first Lost event, marked as not at start.
                if (problem.Problem == default)
                {
                    problem = (events[0].GetProblem(), events[0].GetHResult(), false);
                }

                if (device.Length == 0)
                {
                    device = events[0].GetDevice();
                }
            }
            else
            {
                // A clone with extending turned off replaces the list entry, so the stored object
                // is not changed in place.
                var closed = openSpan.Clone();
                closed.SetExtending(false);
                audioSpans[lastIndex] = closed;
            }
        }

        foreach (var audioEvent in events)
        {
            var at = ToTimeline(audioEvent.GetTicks());
            if (audioEvent.GetChange() == SoundDeviceChange.Lost)
            {
                // Repeated Lost events while silence is already open keep the first start time,
                // device and problem.
                if (!silenceStart.HasValue)
                {
                    silenceStart = at;
                    device = audioEvent.GetDevice();
                    carried = 0.0;
                    problem = (audioEvent.GetProblem(), audioEvent.GetHResult(), audioEvent.IsAtStart());
                }
            }
            else
            {
                // A restore that follows no open silence is recorded with zero silent seconds.
                var silent = silenceStart.HasValue ? at - silenceStart.Value + carried : 0.0;
                audioSpans.Add(new SoundDeviceEvent(isMicrophone, audioEvent.GetChange(), audioEvent.GetDevice(), at, silent,
                    false, problem.Problem, problem.HResult, problem.AtStart));
                if (silenceStart.HasValue)
                {
                    Logger.Info($"{(isMicrophone ? "Microphone" : "System sound")}: silent {silent:0.000} s, then {audioEvent.GetChange()} {audioEvent.GetDevice()} at {at:0.000} s");
                }

                silenceStart = null;
                carried = 0.0;
                problem = default;
            }
        }

        if (silenceStart.HasValue)
        {
            var start = silenceStart.Value;
            var end = startSeconds + durationSeconds;
            // When the silence was carried from the previous segment, the span keeps that
            // segment's start time rather than this segment's.
            var spanStart = (openSpan != null && start == startSeconds) ? openSpan.AtSeconds : start;
            audioSpans.Add(new SoundDeviceEvent(isMicrophone, SoundDeviceChange.Lost, device, spanStart, end - start + carried,
                true, problem.Problem, problem.HResult, problem.AtStart));
            Logger.Info(
                $"{(isMicrophone ? "Microphone" : "System sound")} {device}: silent from {spanStart:0.000} s to {end:0.000} s " +
                $"({end - start + carried:0.000} s of recording)" + ((problem.Problem != default)
                    ? $", could not be opened: {problem.Problem} (0x{problem.HResult:X8})"
                    : ""));
        }

        // Maps Stopwatch ticks to recording seconds, clamped to this segment, so events outside
        // the segment land on its edges.
        double ToTimeline(long ticks)
        {
            return startSeconds + Math.Clamp((double)ticks / (double)Stopwatch.Frequency - segmentStart, 0.0, durationSeconds);
        }
    }

    /// <summary>
    /// A capture that failed to start leaves the whole segment silent: an open UntilEnd span for
    /// that source is extended by the segment's duration, otherwise a new open Lost span covers the
    /// segment, marked at start when the segment begins at 0 s.
    /// </summary>
    private void AddStartFailure(bool isMicrophone, SoundOpenProblem error, int hResult, double startSeconds, double durationSeconds)
    {
        var lastIndex = audioSpans.FindLastIndex(span => span.Microphone == isMicrophone);
        var extended = false;
        if (lastIndex >= 0)
        {
            var last = audioSpans[lastIndex];
            if (last != null && last.Kind == SoundDeviceChange.Lost && last.UntilEnd)
            {
                var copy = last.Clone();
                copy.SetDuration(last.SilenceSeconds + durationSeconds);
                audioSpans[lastIndex] = copy;
                extended = true;
            }
        }

        if (!extended)
        {
            audioSpans.Add(new SoundDeviceEvent(isMicrophone, SoundDeviceChange.Lost, "", startSeconds, durationSeconds,
                true, error, hResult, startSeconds == 0.0));
        }

        Logger.Info(
            $"{(isMicrophone ? "Microphone" : "System sound")}: did not start, silent from {startSeconds:0.000} s " +
            $"for {durationSeconds:0.000} s ({error}, 0x{hResult:X8})");
    }

    /// <summary>
    /// Records silence intervals for one capture: the source's own spans, whose bounds are divided
    /// by 1e7 and offset by the segment start; the whole segment when the capture has no audio; and
    /// the stretch from an early stop to the segment end. That stop time is capped at the source's
    /// duration.
    /// </summary>
    private void AddSilenceIntervals(AudioCapture? capture, double startSeconds, double durationSeconds)
    {
        if (capture == null)
        {
            return;
        }

        var segmentStart = (double)segmentStartQpc / (double)Stopwatch.Frequency;
        foreach (var span in capture.GetSource()?.GetSpans() ?? Array.Empty<SampleSpan>())
        {
            AddSilence(span.GetStart() / 1e7 - segmentStart, span.GetEnd() / 1e7 - segmentStart, false);
        }

        if (!capture.HasAudio())
        {
            AddSilence(0.0, durationSeconds, true);
            return;
        }

        if (capture.GetStoppedTicks() != 0)
        {
            var stopped = (double)capture.GetStoppedTicks() / Stopwatch.Frequency;
            var source = capture.GetSource();
            if (source != null && source.Data != null && source.GetDuration() > 0L)
            {
                stopped = Math.Min(stopped, source.GetDuration() / 1e7);
            }

            AddSilence(stopped - segmentStart, durationSeconds, true);
        }

        void AddSilence(double from, double to, bool extends)
        {
            from = Math.Clamp(from, 0.0, durationSeconds);
            to = Math.Clamp(to, 0.0, durationSeconds);
            // Intervals are clamped to the segment and dropped below 1 ms; for a 5 s segment, a
            // span from 4.9995 s to 6 s becomes 0.0005 s and is discarded.
            if (to - from < 0.001)
            {
                return;
            }

            silenceIntervals.Add(new AudioLoss(capture.IsMicrophone(), startSeconds + from, to - from, extends));
        }
    }

    /// <summary>
    /// Renders one segment's audio as 16-bit PCM. Each capture's WAV is trimmed to the window from
    /// the segment start to the cutoff, measured from that capture's own start ticks minus the
    /// measured microphone delay. The result is faded, and delayed with silence when the capture
    /// began late. Two sources are mixed; the result is resampled, padded and cut to exactly the
    /// requested samples, and its size is checked.
    /// </summary>
    private string RenderSegmentAudio(string segment, AudioCapture? microphone, AudioCapture? system, long samples)
    {
        var microphoneDelay = MeasureMicrophoneDelay();
        var text = Path.ChangeExtension(segment, ".audio.wav");
        var list = new List<(string File, AudioCapture Capture)>();
        if (microphone != null)
        {
            list.Add((microphoneWavPath!, microphone));
        }

        if (system != null)
        {
            list.Add((systemWavPath!, system));
        }

        var (sampleRate, channels) = AudioFormat;
        var chanLayoutName = ((channels == 1) ? "mono" : "stereo");
        var builder = new StringBuilder("-hide_banner -loglevel error ");
        var filters = new List<string>();
        for (var i = 0; i < list.Count; i++)
        {
            builder.Append($"-i \"{list[i].File}\" ");
            var delay = ReferenceEquals(list[i].Capture, microphone) ? microphoneDelay : 0.0;
            // Example: a capture started 0.3 s after the segment's first frame gives start −0.3,
            // so trimming begins at 0 and adelay inserts 0.3 × 48000 = 14400 samples of silence at
            // 48 kHz.
            var start = (double)(segmentStartQpc - list[i].Capture.GetStartTicks()) / (double)Stopwatch.Frequency -
                        delay;
            var startText = Math.Max(0.0, start)
                .ToString("0.000000000", CultureInfo.InvariantCulture);
            var end = Math.Max(0.0,
                (double)(cutoffQpc - list[i].Capture.GetStartTicks()) / (double)Stopwatch.Frequency - delay);
            var endText = end.ToString("0.000000000", CultureInfo.InvariantCulture);
            var filter = $"[{i}:a]atrim=start={startText}:end={endText},asetpts=PTS-STARTPTS";
            var durationInSegment = end - Math.Max(0.0, start);
            // Fades are skipped for spans of 20 ms or less; the fade-out starts FadeSeconds before
            // the span's end.
            if (durationInSegment > 0.02)
            {
                filter += string.Create(CultureInfo.InvariantCulture,
                    $",afade=t=in:d={FadeSeconds},afade=t=out:st={durationInSegment - FadeSeconds:0.000000000}:d={FadeSeconds}");
            }

            if (start < 0.0)
            {
                var padding = (long)Math.Round(-start * list[i].Capture.GetSampleRate());
                filter += $",adelay={padding}S:all=1";
            }

            filters.Add(filter + $"[s{i}]");
        }

        // Without any capture, a silent anullsrc input provides stream [s0], so the filter graph
        // still has an input.
        if (list.Count == 0)
        {
            builder.Append($"-f lavfi -i anullsrc=r={sampleRate}:cl={chanLayoutName} ");
            filters.Add("[0:a]anull[s0]");
        }

        var tail =
            $"aresample={sampleRate},aformat=sample_fmts=s16:channel_layouts={chanLayoutName},apad,atrim=end_sample={samples}[a]";
        // With two inputs they are summed without volume normalization and passed through a
        // limiter; with one input, or the silent one, the tail applies to [s0] directly. apad then
        // atrim fixes the length at exactly the requested samples.
        filters.Add((list.Count <= 1)
            ? ("[s0]" + tail)
            : ("[s0][s1]amix=inputs=2:duration=longest:normalize=0,alimiter=level=false:latency=true," +
               tail));
        // Example: 48000 stereo samples need 192,000 bytes of PCM, and ffmpeg's -fs cap is set to
        // 196,096.
        var pcmBytes = PcmBytes(samples, channels);
        EnsureFreeSpace(text, pcmBytes, "segment audio");
        builder.Append(
            $"-filter_complex \"{string.Join(";", filters)}\" -map \"[a]\" -c:a pcm_s16le -fs {pcmBytes + SizeSlack} -y \"{text}\"");
        RunFfmpeg(builder.ToString(), text, 300000);
        VerifyRenderedSize(text, pcmBytes);
        Logger.Info(
            $"QPC-aligned segment audio rendered: {text}, samples={samples}, microphone={microphone != null}, system={system != null}" +
            ((microphoneDelay > 0.0) ? $", microphone delayed {microphoneDelay * 1000.0:0} ms to match the camera" : ""));
        return text;
    }

    /// <summary>
    /// Renders a silent WAV of exactly the given samples: anullsrc runs one second longer than
    /// needed and atrim cuts it; for 1600 samples at 48000 Hz the source lasts 1.033 s.
    /// </summary>
    private string RenderSilence(string segment, long samples)
    {
        var text = Path.ChangeExtension(segment, ".silence.wav");
        var (sampleRate, channels) = AudioFormat;
        var pcmBytes = PcmBytes(samples, channels);
        EnsureFreeSpace(text, pcmBytes, "silence");
        var duration = ((double)(samples + sampleRate) / (double)sampleRate)
            .ToString("0.000", CultureInfo.InvariantCulture);
        RunFfmpeg(
            $"-hide_banner -loglevel error -f lavfi -i anullsrc=r={sampleRate}:cl={((channels == 1) ? "mono" : "stereo")}:d={duration} " +
            $"-af atrim=end_sample={samples} -c:a pcm_s16le -fs {pcmBytes + SizeSlack} -y \"{text}\"", text, 300000);
        VerifyRenderedSize(text, pcmBytes);
        return text;
    }

    /// <summary>
    /// Two bytes per sample per channel, matching the s16/pcm_s16le output of the renders.
    /// </summary>
    private static long PcmBytes(long samples, int channels)
    {
        return samples * channels * 2L;
    }

    /// <summary>
    /// A file smaller than the PCM data or larger than it plus SizeSlack is deleted and reported as
    /// an error.
    /// </summary>
    private static void VerifyRenderedSize(string path, long bytes)
    {
        var length = new FileInfo(path).Length;
        if (length >= bytes && length <= bytes + SizeSlack)
        {
            return;
        }

        DeleteUnfinished(path);
        throw new InvalidOperationException(
            $"Rendered audio {Path.GetFileName(path)} has {length} bytes, expected {bytes} bytes of PCM");
    }

    /// <summary>
    /// Unknown free space lets the write go ahead; otherwise the need plus ReserveBytes must fit.
    /// Example: 100 MB needed and 105 MB free throws, since 105 &lt; 100 + 8; sizes in the message
    /// use 1,048,576 bytes per MB.
    /// </summary>
    private static void EnsureFreeSpace(string path, long bytes, string what)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? path;
        var free = DiskSpaceHelper.GetFreeSpace(directory);
        if (!free.HasValue || free.Value >= bytes + ReserveBytes)
        {
            return;
        }

        var message =
            $"Not enough space on {DiskSpaceHelper.GetDriveName(directory)} for the {what} ({Path.GetFileName(path)}): " +
            $"{free.Value / 1.048576e+06:0.0} MB free, about {bytes / 1.048576e+06:0.0} MB needed";
        Logger.Error(message, null);
        throw new DiskSpaceException(directory, message, null);
    }

    /// <summary>
    /// Failures are logged, never thrown, so the caller's own exception is what propagates.
    /// </summary>
    private static void DeleteUnfinished(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            var length = new FileInfo(path).Length;
            File.Delete(path);
            Logger.Info($"Removed the unfinished file {path} ({length / 1.048576e+06:0.0} MB)");
        }
        catch (Exception ex)
        {
            Logger.Error("Could not remove the unfinished file " + path, ex);
        }
    }

    /// <summary>
    /// Each measured delay in milliseconds is appended here; MeasureMicrophoneDelay locks on this
    /// list itself when adding.
    /// </summary>
    public List<double> TimingHistoryMs => timingHistoryMs;

    /// <summary>
    /// Stores the capture-minus-reference tick difference; samples beyond 200,000 are dropped until
    /// the next measurement clears the list.
    /// </summary>
    public void AddTimingSample(long captureTicks, long referenceTicks)
    {
        lock (timingLock)
        {
            if (timingSamples.Count < 200000)
            {
                timingSamples.Add(captureTicks - referenceTicks);
            }
        }
    }

    /// <summary>
    /// Takes and clears all timing samples, then uses their median (the upper middle one for an
    /// even count: index 2 of 4) converted from ticks to seconds and clamped to 0–0.5 s; no samples
    /// give 0.
    /// </summary>
    private double MeasureMicrophoneDelay()
    {
        long[] samples;
        lock (timingLock)
        {
            samples = timingSamples.ToArray();
            timingSamples.Clear();
        }

        if (samples.Length == 0)
        {
            return 0.0;
        }

        Array.Sort(samples);
        var delay = Math.Clamp((double)samples[samples.Length / 2] / (double)Stopwatch.Frequency, 0.0, 0.5);
        lock (TimingHistoryMs)
        {
            TimingHistoryMs.Add(delay * 1000.0);
        }

        return delay;
    }

    /// <summary>
    /// System audio forces 48000 Hz stereo; otherwise Start's sample rate and channels apply. This
    /// choice drives ToSamples, every render, the merge and the disk estimate.
    /// </summary>
    private (int SampleRate, int Channels) AudioFormat
    {
        get
        {
            if (!settings.SystemAudio)
            {
                return (settings.SampleRate, settings.Channels);
            }

            return (48000, 2);
        }
    }

    /// <summary>
    /// Ends the recording. The last segment is stopped under the watchdog; a stop exception only
    /// marks the recording failed. Voice analysis runs next. A failed recording is recovered once.
    /// With no segments nothing more happens. A merge that returns false leads to recovery; success
    /// clears the segment list and deletes the temp folder. Exceptions from Recover reach the
    /// caller.
    /// </summary>
    public void FinishRecording()
    {
        long now = Stopwatch.GetTimestamp();
        Interlocked.CompareExchange(ref cutoffQpc, now, 0L);
        using (StartWatchdog())
        {
            lock (syncRoot)
            {
                try
                {
                    StopCurrentSegment(now);
                }
                catch (Exception ex)
                {
                    failed = true;
                    errorMessage ??= ex.Message;
                    Logger.Error("Segment finalization failed; recovering recorded segments", ex);
                }

                AnalyzeVoice();
                if (failed)
                {
                    if (!IsRecoveryAttempted())
                    {
                        Recover();
                    }

                    return;
                }

                if (segments.Count == 0)
                {
                    return;
                }

                if (!MergeSegments(segments))
                {
                    failed = true;
                    Recover();
                    return;
                }

                // The list is cleared first because CleanUpSegments deletes the folder only when
                // no segments remain listed.
                segments.Clear();
                CleanUpSegments();
                Logger.Info($"ffmpeg stopped. Total frames: {framesWritten}");
            }
        }
    }

    /// <summary>
    /// Runs at most once per recording, and only when a microphone was requested and its capture
    /// left a saved path.
    /// </summary>
    private void AnalyzeVoice()
    {
        if (voiceAnalyzer == null || voiceLevel != null)
        {
            return;
        }

        if (microphoneSavedPath == null)
        {
            Logger.Info("Voice level: the microphone did not record");
            return;
        }

        try
        {
            var level = voiceAnalyzer.Analyze();
            voiceLevel = level;
            Logger.Info(
                $"Voice level: speech {level.SpeechSeconds:0.0} s of {level.TotalSeconds:0.0} s, active level {level.SpeechLevelDb:0.0} dBFS, background {level.NoiseFloorDb:0.0} dBFS, " +
                $"steady sound {level.SteadySeconds:0.0} s, mic volume {microphoneVolume * 100f:0}% → {(level.IsQuiet() ? "QUIET" : level.HasSpeech() ? "ok" : "too little speech to judge")}");
        }
        catch (Exception ex)
        {
            Logger.Error("Voice level analysis failed", ex);
        }
    }

    /// <summary>
    /// Recovers what it can into a new "_recovered" file: keeps only segments ffmpeg can read, then
    /// tries a full merge, a video-only concat and moving the pieces into the save folder, in that
    /// order. If all fail, or nothing is readable, it throws with the disk report when one applies;
    /// on success it writes the marker file and logs the outcome.
    /// </summary>
    private void Recover()
    {
        if (finalPath == null || segments.Count == 0)
        {
            throw CreateFinalizationError(segments);
        }

        // Example: with rec.mp4 taken this picks rec_recovered.mp4, or rec_recovered_2.mp4 if that
        // exists too.
        finalPath = UniquePath(finalPath, "_recovered");
        outputPath = finalPath;
        var playable = new List<string>();
        foreach (var segment in segments)
        {
            if (IsPlayable(segment))
            {
                playable.Add(segment);
            }
            else
            {
                Logger.Error("Recovery skipped an unreadable segment: " + segment, null);
            }
        }

        if (playable.Count == 0)
        {
            throw CreateFinalizationError(segments);
        }

        // A disk report is estimated before the attempts when a full disk is already known, and
        // again afterwards if one of the attempts found it.
        if (diskFull || DiskSpaceHelper.IsDiskFullMessage(errorMessage))
        {
            SetDiskSpaceReport(EstimateDiskSpace(playable, true));
        }

        var saved = MergeSegments(playable);
        if (!saved)
        {
            saved = SaveVideoOnly(playable);
            SetVideoOnly(saved);
            if (!saved)
            {
                saved = MovePieces(playable);
                SetVideoOnly(saved);
            }
        }

        if (!saved)
        {
            throw CreateFinalizationError(playable);
        }

        if (GetDiskSpaceReport() == null && (diskFull || DiskSpaceHelper.IsDiskFullMessage(errorMessage)))
        {
            SetDiskSpaceReport(EstimateDiskSpace(playable, true));
        }

        SetRecoveryAttempted(true);
        try
        {
            File.WriteAllText(Path.Combine(segmentDirectory!, RecoveryMarkerFileName),
                $"Recovered to {finalPath} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{errorMessage}");
        }
        catch (Exception ex)
        {
            Logger.Error("Could not mark the recovered recording pieces", ex);
        }

        var report = GetDiskSpaceReport();
        Logger.Error(
            $"Recording interrupted by an error; {playable.Count} of {segments.Count} segment(s) recovered to {outputPath}" +
            (IsVideoOnly() ? " without sound" : "") +
            (pieceOutputPaths.Count > 0 ? $" as {pieceOutputPaths.Count} piece(s)" : "") +
            (report != null
                ? $"; disk {report.GetDrive()}: {report.GetFreeBytes() / 1048576L:N0} MB free, about {report.GetRequiredBytes() / 1048576L:N0} MB needed"
                : "") +
            "; sources kept at " + segmentDirectory, null);
    }

    /// <summary>
    /// Builds the error thrown when nothing could be saved; its message names the kept segment
    /// folder and either a disk-space reason, estimating the report if needed, or the stored error
    /// message.
    /// </summary>
    private InvalidOperationException CreateFinalizationError(IReadOnlyList<string> pieces)
    {
        if ((diskFull || DiskSpaceHelper.IsDiskFullMessage(errorMessage)) && GetDiskSpaceReport() == null)
        {
            SetDiskSpaceReport(EstimateDiskSpace(pieces, true));
        }

        var report = GetDiskSpaceReport();
        var reason = report == null
            ? errorMessage ?? ""
            : $"not enough space on {report.GetDrive()}: {report.GetFreeBytes() / 1048576L:N0} MB free, about {report.GetRequiredBytes() / 1048576L:N0} MB needed";
        return new InvalidOperationException(
            "Recording finalization failed; source segments preserved at " + segmentDirectory + ". " + reason);
    }

    /// <summary>
    /// Returns the path itself when it is free; otherwise adds the suffix, then the suffix plus _2,
    /// _3 and so on until no file exists.
    /// </summary>
    private static string UniquePath(string path, string suffix)
    {
        var directory = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var candidate = path;
        var attempt = 1;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(directory, name + suffix + (attempt > 1 ? "_" + attempt : "") + extension);
            attempt++;
        }

        return candidate;
    }

    /// <summary>
    /// Missing or unreadable files count as zero bytes.
    /// </summary>
    private static long TotalFileSize(IEnumerable<string> paths)
    {
        return paths.Sum(path =>
        {
            try
            {
                return File.Exists(path) ? new FileInfo(path).Length : 0L;
            }
            catch
            {
                return 0L;
            }
        });
    }

    /// <summary>
    /// Saves the pieces' video streams without sound, through a concat list with durations from the
    /// recorded frame counts and the video copied as is. Failures are logged and return false, and
    /// a full disk sets diskFull.
    /// </summary>
    private bool SaveVideoOnly(IReadOnlyList<string> pieces)
    {
        if (finalPath == null)
        {
            return false;
        }

        finalPath = UniquePath(finalPath, "_recovered");
        outputPath = finalPath;
        try
        {
            EnsureFreeSpace(finalPath, TotalFileSize(pieces), "video without sound");
            var builder = new StringBuilder();
            foreach (var piece in pieces)
            {
                var frames = segmentInfo.TryGetValue(piece, out var info) ? info.Frames : 0L;
                // Single quotes in paths are written as '\'' inside the quoted concat entry, so a
                // name containing it's stays one entry.
                builder.Append("file '").Append(piece.Replace("'", "'\\''")).AppendLine("'");
                if (frames > 0L)
                {
                    builder.Append("duration ").AppendLine(((double)frames / (double)settings.Fps)
                        .ToString("0.000000000", CultureInfo.InvariantCulture));
                }
            }

            var listPath = Path.Combine(segmentDirectory!, "concat-video-only.txt");
            File.WriteAllText(listPath, builder.ToString());
            RunFfmpeg($"-hide_banner -loglevel error -f concat -safe 0 -i \"{listPath}\" -map 0:v:0 -c:v copy -an -y \"{finalPath}\"",
                finalPath, 600000);
            // A missing or empty output counts as failure, even though ffmpeg exited cleanly.
            if (!File.Exists(finalPath) || new FileInfo(finalPath).Length == 0L)
            {
                throw new IOException("The video without sound was not written");
            }

            Logger.Info(
                $"Sound could not be assembled; the video of {pieces.Count} segment(s) was saved without sound to {finalPath} ({new FileInfo(finalPath).Length / 1.048576e+06:0.0} MB)");
            return true;
        }
        catch (Exception ex)
        {
            if (DiskSpaceHelper.IsDiskFull(ex))
            {
                diskFull = true;
            }

            Logger.Error("Could not save the video without sound either", ex);
            return false;
        }
    }

    /// <summary>
    /// Moves the pieces into the save folder, but only when it is on the same drive as the temp
    /// folder. One piece gets the "_recovered" name, several get _part1, _part2 and so on. A piece
    /// that fails to move is logged and skipped, and the first moved file becomes the output path.
    /// </summary>
    private bool MovePieces(IReadOnlyList<string> pieces)
    {
        if (finalPath == null || segmentDirectory == null)
        {
            return false;
        }

        var saveDirectory = Path.GetDirectoryName(Path.GetFullPath(finalPath)) ?? "";
        if (!DiskSpaceHelper.IsSameDrive(segmentDirectory, saveDirectory))
        {
            Logger.Info(
                $"The recorded pieces stay in {segmentDirectory}: the save folder {saveDirectory} is on another drive, moving them there would need free space");
            return false;
        }

        var original = finalPath;
        foreach (var (piece, index) in pieces.Select((piece, index) => (piece, index)))
        {
            var target = pieces.Count == 1
                ? UniquePath(original, "_recovered")
                : UniquePath(Path.Combine(saveDirectory, $"{Path.GetFileNameWithoutExtension(original)}_part{index + 1}.mp4"), "");
            try
            {
                File.Move(piece, target);
                pieceOutputPaths.Add(target);
                Logger.Info("Recorded piece moved into the save folder: " + piece + " -> " + target);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not move the recorded piece " + piece + " to " + target, ex);
            }
        }

        if (pieceOutputPaths.Count == 0)
        {
            return false;
        }

        finalPath = outputPath = pieceOutputPaths[0];
        return true;
    }

    /// <summary>
    /// Estimates the space recovery would need: PCM bytes for segments still lacking a rendered
    /// WAV, plus the pieces' video bytes. These form one need on a shared drive or two needs
    /// otherwise. The need with the smallest free-minus-needed margin is reported, for example free
    /// 100 MB and needed 120 MB before free 500 MB and needed 300 MB. With always false, a need
    /// that fits returns null.
    /// </summary>
    private DiskSpaceReport? EstimateDiskSpace(IReadOnlyList<string> pieces, bool always)
    {
        if (segmentDirectory == null || finalPath == null)
        {
            return null;
        }

        var channels = AudioFormat.Channels;
        var audioBytes = 0L;
        var frames = 0L;
        foreach (var piece in pieces)
        {
            var info = segmentInfo.TryGetValue(piece, out var value) ? value : (0L, null);
            var samples = ToSamples(frames + info.Frames) - ToSamples(frames);
            frames += info.Frames;
            if (info.AudioPath == null || !File.Exists(info.AudioPath))
            {
                audioBytes += PcmBytes(samples, channels);
            }
        }

        var videoBytes = TotalFileSize(pieces);
        var saveDirectory = Path.GetDirectoryName(Path.GetFullPath(finalPath)) ?? segmentDirectory;
        (string Directory, long Needed)[] needs = DiskSpaceHelper.IsSameDrive(segmentDirectory, saveDirectory)
            ? [(segmentDirectory, audioBytes + videoBytes)]
            : [(segmentDirectory, audioBytes), (saveDirectory, videoBytes)];
        var known = needs
            .Select(need => (need.Directory, need.Needed, Free: DiskSpaceHelper.GetFreeSpace(need.Directory)))
            .Where(need => need.Free.HasValue)
            .Select(need => (need.Directory, need.Needed, Free: need.Free!.Value))
            .OrderBy(need => need.Free - need.Needed)
            .ToList();
        if (known.Count == 0)
        {
            return null;
        }

        var tightest = known[0];
        if (!always && tightest.Free >= tightest.Needed + ReserveBytes)
        {
            return null;
        }

        return new DiskSpaceReport(DiskSpaceHelper.GetDriveName(tightest.Directory), tightest.Free,
            tightest.Needed + ReserveBytes);
    }

    /// <summary>
    /// Returns an estimate for the current segment's audio at 192,000 bytes per second of its
    /// frames, and the size of the segment MP4s on disk, each plus ReserveBytes; Math.Max keeps an
    /// unset fps from dividing by zero.
    /// </summary>
    public (long, long) GetDiskUsage()
    {
        var directory = segmentDirectory;
        var piecesBytes = 0L;
        try
        {
            if (directory != null && Directory.Exists(directory))
            {
                piecesBytes = new DirectoryInfo(directory).EnumerateFiles("seg_*.mp4").Sum(file => file.Length);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Could not measure the recorded pieces", ex);
        }

        return ((long)((double)GetSegmentFrameCount() / (double)Math.Max(1, settings.Fps) * 192000.0) + ReserveBytes,
            piecesBytes + ReserveBytes);
    }

    /// <summary>
    /// A segment counts as playable when ffmpeg can copy its first video stream to the null muxer
    /// without error; no output path is given, so nothing is deleted on failure.
    /// </summary>
    private static bool IsPlayable(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0L)
            {
                return false;
            }

            RunFfmpeg("-hide_banner -loglevel error -i \"" + path + "\" -map 0:v:0 -c copy -f null -", null, 300000);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Info("Segment is not playable: " + path + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs ffmpeg with a timeout, reading stderr concurrently so a full pipe cannot stall the
    /// wait. A non-zero exit throws with the stderr text. When an output path is given, a failure
    /// deletes the partial file; a disk-full failure becomes a DiskSpaceException with the free
    /// space, and other errors are rethrown. DiskSpaceException passes through untouched.
    /// </summary>
    private static void RunFfmpeg(string args, string? output = null, int ms = 300000)
    {
        try
        {
            var text = commandInterceptor?.Invoke(args);
            if (text != null)
            {
                throw new InvalidOperationException(text);
            }

            using var process = Process.Start(new ProcessStartInfo(AppPaths.RequiredFfmpegPath)
            {
                Arguments = args, UseShellExecute = false, RedirectStandardError = true,
                CreateNoWindow = true
            })!;
            var task = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(ms))
            {
                process.Kill();
                process.WaitForExit(2000);
                throw new TimeoutException($"ffmpeg exceeded {ms / 1000} seconds");
            }

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(task.GetAwaiter().GetResult().Trim());
            }
        }
        catch (Exception exception) when (output != null && exception is not DiskSpaceException)
        {
            DeleteUnfinished(output);
            if (!DiskSpaceHelper.IsDiskFull(exception))
            {
                throw;
            }

            var directoryName = Path.GetDirectoryName(Path.GetFullPath(output)) ?? output;
            Logger.Error("ffmpeg ran out of disk space writing " + output + ": " + exception.Message, null);
            var free = DiskSpaceHelper.GetFreeSpace(directoryName);
            throw new DiskSpaceException(directoryName,
                $"Not enough space on {DiskSpaceHelper.GetDriveName(directoryName)} to write {Path.GetFileName(output)} " +
                $"({(free.HasValue ? $"{free.Value / 1.048576e+06:0.0} MB free" : "free space unknown")})", exception);
        }
    }

    /// <summary>
    /// Builds the final file in one ffmpeg run from two concat lists: segment videos, copied, with
    /// durations from their frame counts, and segment WAVs, encoded to AAC. Segments with no frames
    /// are skipped, and missing audio is rendered as silence of the right length. Progress is
    /// parsed from stdout. A non-zero exit, a timeout or an exception deletes a started output and
    /// returns false; a missing or empty file also returns false.
    /// </summary>
    private bool MergeSegments(IReadOnlyList<string> list)
    {
        if (finalPath == null || list.Count == 0)
        {
            return false;
        }

        var outputCreated = false;
        try
        {
            EnsureFreeSpace(finalPath, TotalFileSize(list), "recording");
            var totalStopwatch = Stopwatch.StartNew();
            var builder = new StringBuilder();
            var audioListContent = new StringBuilder();
            var frames = 0L;
            foreach (var item in list)
            {
                var info = segmentInfo.TryGetValue(item, out var value) ? value : (0L, null);
                if (info.Frames == 0L)
                {
                    Logger.Info("Merge skips an empty segment: " + item);
                    continue;
                }

                // Running totals of the included segments only, so a skipped empty segment does
                // not shift the sample rounding of the others.
                var samples = ToSamples(frames + info.Frames) - ToSamples(frames);
                frames += info.Frames;
                var audioPath = (info.AudioPath != null && File.Exists(info.AudioPath))
                    ? info.AudioPath
                    : RenderSilence(item, samples);
                var duration = ((double)info.Frames / (double)settings.Fps)
                    .ToString("0.000000000", CultureInfo.InvariantCulture);
                builder.Append("file '").Append(item.Replace("'", "'\\''")).AppendLine("'")
                    .Append("duration ").AppendLine(duration);
                audioListContent.Append("file '").Append(audioPath.Replace("'", "'\\''")).AppendLine("'");
            }

            if (frames == 0L)
            {
                throw new InvalidOperationException("No recorded frames to merge");
            }

            var videoList = Path.Combine(segmentDirectory!, "concat-video.txt");
            var audioList = Path.Combine(segmentDirectory!, "concat-audio.txt");
            File.WriteAllText(videoList, builder.ToString());
            File.WriteAllText(audioList, audioListContent.ToString());
            var (sampleRate, channels) = AudioFormat;
            var startInfo = new ProcessStartInfo
            {
                FileName = AppPaths.RequiredFfmpegPath,
                Arguments =
                    $"-hide_banner -nostats -loglevel error -f concat -safe 0 -i \"{videoList}\" -f concat -safe 0 -i \"{audioList}\" " +
                    $"-map 0:v:0 -map 1:a:0 -c:v copy -c:a aac -b:a 192k -ar {sampleRate} -ac {channels} " +
                    $"-copyts -movflags +faststart -progress pipe:1 -stats_period 0.25 -y \"{finalPath}\"",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Total length of the included frames, the denominator of every progress value.
            var totalSeconds = frames / (double)settings.Fps;
            mergeProgress?.Invoke(0.0);
            using (var process = Process.Start(startInfo))
            {
                outputCreated = process != null;
                if (process != null)
                {
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // Progress is read line by line on a worker task while stderr is collected by
                    // ReadToEndAsync, so neither pipe blocks ffmpeg.
                    var progressTask = Task.Run(delegate
                    {
                        string? line;
                        while ((line = process.StandardOutput.ReadLine()) != null)
                        {
                            var progress = ParseProgress(line, totalSeconds);
                            if (progress.HasValue)
                            {
                                mergeProgress?.Invoke(progress.Value);
                            }
                        }
                    });
                    if (!process.WaitForExit(600000))
                    {
                        process.Kill();
                        process.WaitForExit(2000);
                        throw new TimeoutException("ffmpeg segment merge exceeded 10 minutes");
                    }

                    var errors = errorTask.GetAwaiter().GetResult();
                    // The progress reader is awaited after exit so its final value is delivered
                    // before the exit code is checked.
                    progressTask.GetAwaiter().GetResult();
                    if (process.ExitCode != 0)
                    {
                        errorMessage = errors;
                        if (DiskSpaceHelper.IsDiskFullMessage(errors))
                        {
                            diskFull = true;
                        }

                        Logger.Error("Segment merge failed: " + errors, null);
                        DeleteUnfinished(finalPath);
                        errorOutput?.Invoke(errors);
                        return false;
                    }

                    Logger.Info($"{list.Count} segment(s) merged into {finalPath} in " +
                                $"{totalStopwatch.Elapsed.TotalSeconds:0.000}s");
                }
            }
        }
        catch (Exception e3)
        {
            Logger.Error("Could not merge recording segments", e3);
            errorMessage = e3.Message;
            if (DiskSpaceHelper.IsDiskFull(e3))
            {
                diskFull = true;
            }

            if (outputCreated)
            {
                DeleteUnfinished(finalPath);
            }

            errorOutput?.Invoke(e3.Message);
            return false;
        }

        try
        {
            var fileInfo = new FileInfo(finalPath);
            if (fileInfo.Exists)
            {
                Logger.Info($"Output file exists: path={fileInfo.FullName}, size={fileInfo.Length} bytes");
                if (fileInfo.Length != 0L)
                {
                    return true;
                }

                errorMessage = "Output file is empty (0 bytes)";
                errorOutput?.Invoke(errorMessage);
                return false;
            }

            errorMessage = "Output file was not created";
            Logger.Error(errorMessage, null);
            errorOutput?.Invoke(errorMessage);
            return false;
        }
        catch (Exception e2)
        {
            Logger.Error("Could not verify output file", e2);
        }

        return true;
    }

    /// <summary>
    /// Maps one -progress line to a fraction: progress=end gives 1.0, and an out_time value is
    /// divided by 1,000,000 and by the total, clamped to 0–1. Example: out_time_us=1500000 with a 3
    /// s total gives 0.5. Other, negative or unparsable lines, or a zero total, give null.
    /// </summary>
    internal static double? ParseProgress(string line, double totalSeconds)
    {
        if (line.StartsWith("progress=end", StringComparison.Ordinal))
        {
            return 1.0;
        }

        string[] array = ["out_time_us=", "out_time_ms="];
        foreach (var text in array)
        {
            if (line.StartsWith(text, StringComparison.Ordinal) &&
                long.TryParse(line.AsSpan(text.Length), out var result) && result >= 0L &&
                totalSeconds > 0.0)
            {
                return Math.Clamp((double)result / 1000000.0 / totalSeconds, 0.0, 1.0);
            }
        }

        return null;
    }

    /// <summary>
    /// The temp folder is deleted only when no segments remain listed, so after a failed merge or a
    /// recovery the sources stay on disk; errors are logged.
    /// </summary>
    private void CleanUpSegments()
    {
        try
        {
            if (segments.Count == 0 && segmentDirectory != null && Directory.Exists(segmentDirectory))
            {
                Directory.Delete(segmentDirectory, true);
            }
        }
        catch (Exception e)
        {
            Logger.Error("Could not clean up segment directory", e);
        }
    }

    /// <summary>
    /// Disposing finishes the recording; any exception is logged instead of thrown, and the
    /// segments it could not finish stay in the temp folder.
    /// </summary>
    public void Dispose()
    {
        try
        {
            FinishRecording();
        }
        catch (Exception ex)
        {
            Logger.Error("Recorder disposal preserved unfinished segments", ex);
        }
    }
}
