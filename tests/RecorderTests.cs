using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using ScreenRecorder;

namespace Fenteria.Tests;

public class RecorderTests
{
    /// <summary>
    /// Each BGRA frame is Width * Height * 4 = 320 * 240 * 4 = 307,200 bytes, and the row stride
    /// passed on is 320 * 4 = 1,280.
    /// </summary>
    private const int Width = 320, Height = 240, Fps = 30;

    private static string NewOutput()
    {
        // A fresh folder per call keeps one take's segment and output files from colliding with
        // another's.
        string folder = Path.Combine(Path.GetTempPath(), "fenteria-rec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "take.mp4");
    }

    /// <summary>Writes a BGRA frame whose grey level follows its number, captured at this tick.</summary>
    private static void Write(ScreenRecorder2 recorder, int number, long ticks)
    {
        // The grey level wraps at 256, so frame 40 is 40 * 7 = 280 % 256 = 24, and neighbouring
        // frames always differ.
        byte[] frame = Enumerable.Repeat((byte)(number * 7 % 256), Width * Height * 4).ToArray();
        // The array is pinned so that the address handed to WriteFrame stays valid until the call
        // returns. The finally frees it even when WriteFrame throws.
        GCHandle pin = GCHandle.Alloc(frame, GCHandleType.Pinned);
        try
        {
            recorder.WriteFrame(pin.AddrOfPinnedObject(), Width, Height, Width * 4, 4, ticks);
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>Frames as a capture loop hands them over: on the 30 fps grid, stamped with the real time.</summary>
    private static void WriteLive(ScreenRecorder2 recorder, double seconds)
    {
        var clock = Stopwatch.StartNew();
        // The loop runs seconds * Fps frames, so 1.5 s gives 45 frames and 1.0 s gives 30.
        for (int number = 0; number < seconds * Fps; number++)
        {
            // Frame n is due at n * 1000 / 30 ms. Frame 15 is due at 500 ms, so at 480 ms elapsed
            // the loop sleeps 20. When the loop is behind, wait is negative and the frame goes out
            // at once, stamped late.
            int wait = (int)(number * 1000.0 / Fps - clock.Elapsed.TotalMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
            Write(recorder, number, Stopwatch.GetTimestamp());
        }
    }

    /// <summary>codec_type,nb_read_frames per stream, then the container duration.</summary>
    private static (string[] Streams, double Duration) Probe(string path)
    {
        var info = new ProcessStartInfo("ffprobe",
            $"-v error -count_frames -show_entries stream=codec_type,nb_read_frames:format=duration -of csv=p=0 \"{path}\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        using Process probe = Process.Start(info);
        string[] lines = probe.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Reading all output before waiting keeps ffprobe from blocking on a full pipe.
        probe.WaitForExit();
        // Every line but the last is one stream. The last line is the container duration, which
        // ffprobe writes with a '.' decimal, hence the invariant culture.
        return (lines.Take(lines.Length - 1).ToArray(), double.Parse(lines.Last(), CultureInfo.InvariantCulture));
    }

    [Fact]
    public void PausedRecordingWithSystemSoundBecomesOneMp4()
    {
        string output = NewOutput();
        using var recorder = new ScreenRecorder2();
        recorder.Start(output, Width, Height, Fps, 23, captureSystemAudio: true);
        WriteLive(recorder, 1.5);
        recorder.StopSegment();
        // This half second between segments must not reach the file: 1.5 s plus 1.0 s of frames
        // gives about 2.5 s.
        Thread.Sleep(500);
        recorder.RestartSegmentIfIdle();
        WriteLive(recorder, 1.0);
        Assert.Equal(2, recorder.GetSegmentCount());
        string segments = recorder.GetSegmentDirectory();

        recorder.FinishRecording();

        Assert.Null(recorder.GetErrorMessage());
        Assert.Equal(output, recorder.GetOutputPath());
        // After a clean finish the segment folder is gone. The disk-full test below expects it to
        // stay with a marker.
        Assert.False(Directory.Exists(segments));
        var (streams, duration) = Probe(output);
        // The audio line's frame count varies, so only its codec type is compared. The video count
        // must equal the frames written.
        Assert.Equal(new[] { "video," + recorder.GetFramesWritten(), "audio" }, streams.Select(s => s.StartsWith("audio") ? "audio" : s));
        // The pause is left out: about 2.5 s of frames, not 3.
        Assert.InRange(duration, 2.3, 2.9);
        // The grid gives 45 + 30 = 75 frames, and the range allows a little slack either way.
        Assert.InRange(recorder.GetFramesWritten(), 70, 87);
    }

    [Fact]
    public void LateFramesAreRepeatedAndEarlyOnesDropped()
    {
        string output = NewOutput();
        using var recorder = new ScreenRecorder2();
        var stages = new List<PipeEvent>();
        recorder.AddErrorListener((PipeEvent step) => stages.Add(step));
        recorder.Start(output, Width, Height, Fps, 23);
        // frame is one frame time in Stopwatch ticks. On a 10,000,000 Hz clock it is 333,333.
        long start = Stopwatch.GetTimestamp(), frame = Stopwatch.Frequency / Fps;

        Write(recorder, 0, start);
        Write(recorder, 1, start + frame);
        // Three frame times late: slots 2 and 3 repeat frame 1.
        Write(recorder, 4, start + 4 * frame);
        // A fifth of a frame after frame 4: its slot is taken, so it is dropped.
        Write(recorder, 5, start + 4 * frame + frame / 5);
        Write(recorder, 6, start + 5 * frame);

        // Slots 0 to 5 are filled: frames 0 and 1, two repeats of 1, frame 4, and frame 6 in slot
        // 5.
        Assert.Equal(6, recorder.GetFramesWritten());
        Assert.Equal(2, recorder.GetDuplicatedFrameCount());
        Assert.Equal(1, recorder.GetDroppedFrameCount());
        Assert.Equal(new long[] { 2, 3 }, stages.Where(s => s.Stage == "pipe-start" && s.Duplicate).Select(s => s.FrameIndex));
        Assert.Single(stages, s => s.Stage == "skip-same-slot");

        // Stopping pads with the last frame up to the stop instant.
        Thread.Sleep(500);
        recorder.FinishRecording();
        // Half a second at 30 fps is 15 frame times, so padding to the stop instant adds at least
        // that many.
        Assert.True(recorder.GetFramesWritten() >= 15);
        Assert.Equal("video," + recorder.GetFramesWritten(), Probe(output).Streams[0]);
    }

    [Fact]
    public void ParseProgressReadsMicrosecondsOfEitherKey()
    {
        // Both keys are read as microseconds. 15,000,000 is 15 s of 60, or 0.25, and 90 s is
        // capped at 1.0. A total of zero gives null rather than a division.
        Assert.Equal(0.25, ScreenRecorder2.ParseProgress("out_time_us=15000000", 60));
        Assert.Equal(0.5, ScreenRecorder2.ParseProgress("out_time_ms=30000000", 60));
        Assert.Equal(1.0, ScreenRecorder2.ParseProgress("out_time_us=90000000", 60));
        Assert.Equal(1.0, ScreenRecorder2.ParseProgress("progress=end", 60));
        Assert.Null(ScreenRecorder2.ParseProgress("progress=continue", 60));
        Assert.Null(ScreenRecorder2.ParseProgress("out_time_us=N/A", 60));
        Assert.Null(ScreenRecorder2.ParseProgress("out_time_us=1000", 0));
    }

    [Fact]
    public void SoundThatCannotBeWrittenForADiskFullEndsInAVideoWithoutSound()
    {
        string output = NewOutput();
        using var recorder = new ScreenRecorder2();
        // Every sound render (segment sound, then silence for the merge) fails as on a full disk.
        ScreenRecorder2.commandInterceptor = args => args.Contains("pcm_s16le") ? "Error writing trailer: No space left on device" : null;
        try
        {
            recorder.Start(output, Width, Height, Fps, 23);
            WriteLive(recorder, 1.0);
            string segments = recorder.GetSegmentDirectory();
            recorder.FinishRecording();

            Assert.True(recorder.IsRecoveryAttempted());
            Assert.True(recorder.IsVideoOnly());
            Assert.Equal(new[] { "video," + recorder.GetFramesWritten() }, Probe(recorder.GetOutputPath()).Streams);
            // A failed sound render leaves a marker in the segment folder, so that folder survives
            // the finish.
            Assert.True(File.Exists(Path.Combine(segments, ScreenRecorder2.RecoveryMarkerFileName)));
            Assert.Equal(DiskSpaceHelper.GetDriveName(segments), recorder.GetDiskSpaceReport().GetDrive());
        }
        finally
        {
            ScreenRecorder2.commandInterceptor = null;
        }
    }

    [Fact]
    public void DiskFullIsRecognisedInMessagesAndExceptionChains()
    {
        Assert.True(DiskSpaceHelper.IsDiskFullMessage("av_interleaved_write_frame(): No space left on device"));
        Assert.True(DiskSpaceHelper.IsDiskFullMessage("There is not enough space on the disk."));
        Assert.False(DiskSpaceHelper.IsDiskFullMessage("Invalid data found when processing input"));
        Assert.False(DiskSpaceHelper.IsDiskFullMessage(null));

        Assert.True(DiskSpaceHelper.IsDiskFull(new InvalidOperationException("merge", new DiskSpaceException("/tmp", "short", null))));
        // The HRESULT needs unchecked because it exceeds int.MaxValue. It wraps Win32 error 0x70
        // (disk full), while 0x20 is a sharing violation and must not count.
        Assert.True(DiskSpaceHelper.IsDiskFull(new IOException("write failed", unchecked((int)0x80070070))));
        Assert.False(DiskSpaceHelper.IsDiskFull(new IOException("Sharing violation", unchecked((int)0x80070020))));
        Assert.False(DiskSpaceHelper.IsDiskFull(null));
    }

    [Fact]
    public void DriveCheckWarnsWhenMinutesRunLowAndRefusesAStartWithoutAMinute()
    {
        string temp = Path.GetTempPath();
        // The reserve is 200 << 20 = 209,715,200 bytes.
        long free = DiskSpaceHelper.GetFreeSpace(temp).Value, reserve = 200L << 20;
        Assert.Equal(DiskSpaceHelper.GetDriveName(temp), DiskSpaceHelper.GetDriveName(Path.Combine(temp, "not-made-yet")));

        Assert.Empty(DiskSpaceHelper.CheckDrives(temp, temp, (1000, 0), (0, 0), true));

        // About five minutes until only the reserve is left.
        long rate = (free - reserve) / 300;
        DiskInfo low = Assert.Single(DiskSpaceHelper.CheckDrives(temp, temp, (rate / 2, 0), (0, 0), false));
        Assert.Equal(LogLevel.Warning, low.GetLevel());
        Assert.InRange(low.GetMinutesLeft(), 4.9, 5.1);

        // The fourth and fifth arguments are the microphone and system sound switches.
        Assert.Equal(new[] { (345600L, 0L), (345600L, 192000L), (345600L, 384000L) },
            new[] { DiskSpaceHelper.Estimate(1280, 720, 30, false, false), DiskSpaceHelper.Estimate(1280, 720, 30, false, true), DiskSpaceHelper.Estimate(1280, 720, 30, true, true) });

        // At free / 60 the whole free space is gone in one minute, which is below the one-minute
        // floor for a start.
        DiskInfo full = Assert.Single(DiskSpaceHelper.CheckDrives(temp, temp, (free / 60, 0), (0, 0), true));
        Assert.Equal(LogLevel.Error, full.GetLevel());
        Assert.Equal(LogLevel.Error, Assert.Single(DiskSpaceHelper.CheckDrives(temp, temp, (0, 0), (free, 0), false)).GetLevel());
    }
}
