using System.Diagnostics;
using System.Runtime.InteropServices;
using Fenteria;

namespace ScreenRecorder;

/// <summary>
/// A camera: a Media Foundation source reader, read on a thread of its own, that keeps
/// the latest frame as 32bpp pixels.
/// </summary>
public sealed class CameraSource : IDisposable
{
    public static TimeSpan latency = TimeSpan.Zero;    // Taken off each frame's time stamp

    private const int FirstVideoStream = -4;                                  // MF_SOURCE_READER_FIRST_VIDEO_STREAM
    private const int DeviceInvalidated = unchecked((int) 0xC00D3EA2);        // MF_E_VIDEO_RECORDING_DEVICE_INVALIDATED

    /// <summary>List the cameras Windows offers.</summary>
    public static List<CaptureJob> ListDevices()
    {
        try { return MediaFoundationCamera.EnumerateDevices(); }
        catch (Exception ex) { Logger.Error("Could not list cameras", ex); return new(); }
    }

    /// <summary>Every size and speed a camera can deliver.</summary>
    public static List<CameraSize> ListFormats(CaptureJob device)
    {
        // Every StartPlatform here is matched by the StopPlatform in the finally block, whether or
        // not the camera opened.
        MediaFoundationCamera.StartPlatform();
        IMFMediaSource source = null;
        IMFSourceReader reader = null;
        try
        {
            source = MediaFoundationCamera.CreateSource(device.Id);
            reader = MediaFoundationCamera.CreateReader(source);
            return MediaFoundationCamera.GetVideoFormats(reader);
        }
        catch (Exception ex) { Logger.Error("Could not read the camera's sizes: " + device.Name, ex); return new(); }
        finally
        {
            if (reader != null) Marshal.ReleaseComObject(reader);
            if (source != null)
            {
                // Shutdown errors are swallowed so that the release and StopPlatform below still
                // run.
                try { source.Shutdown(); } catch { }
                Marshal.ReleaseComObject(source);
            }
            MediaFoundationCamera.StopPlatform();
        }
    }

    /// <summary>
    /// The smallest format no taller than 1080 lines at 24 fps or more whose shorter side
    /// reaches the wanted size; else the largest such format, or the first one listed
    /// when none qualifies.
    /// </summary>
    public static CameraSize? PickFormat(IReadOnlyList<CameraSize> formats, int shortSide)
    {
        // Example: with 640x480, 1280x720 and 1920x1080, all at 30 fps, a shortSide of 720 picks
        // 1280x720. A shortSide of 1200 matches none and gets 1920x1080, the largest.
        var candidates = formats.Where(format => format.Height <= 1080 && format.FramesPerSecond >= 24).OrderBy(format => format.Width * format.Height).ToList();
        // If nothing has 1080 lines or fewer at 24 fps or more, the first format listed is used
        // whatever it is. An empty list gives null.
        if (candidates.Count == 0) return formats.Count > 0 ? formats[0] : (CameraSize?) null;
        foreach (var format in candidates)
        {
            if (Math.Min(format.Width, format.Height) >= shortSide) return format;
        }
        return candidates[candidates.Count - 1];
    }

    internal volatile bool isUnplugged;              // For testing: make reading fail, as when the camera is unplugged
    internal static int syntheticWarmupMs = 0;        // For testing: a synthetic camera that takes this long to start
    private readonly CaptureJob Source;
    private readonly CameraSize? Request;
    private readonly int LimitHeight;
    private readonly Action<Camera> SyntheticFrame;   // Fills in each frame of a synthetic camera

    private readonly object Latch = new();
    private Thread Worker;
    private volatile bool Running;
    private Camera Latest;
    private bool BottomUp;                   // The camera's rows arrive bottom row first
    private int WarningCount;
    public event Action Drawn;                     // A new frame is ready
    public event Action<string> CameraLost;        // The camera stopped, with the reason
    private CameraSize Format;             // The size and speed the camera delivers
    private bool Stopped;  // The camera stopped; LastError says why
    public long framesDelivered;
    public string LastError { get; private set; }
    private IReadOnlyList<CameraSize> SupportedFormats = Array.Empty<CameraSize>();

    /// <summary>
    /// A synthetic camera for tests: it makes a frame 30 times a second and lets the
    /// callback fill it in.
    /// </summary>
    internal CameraSource(int width, int height, Action<Camera> synthetic)
    {
        Source = new CaptureJob("Synthetic test camera", "synthetic");
        SyntheticFrame = synthetic;
        Format = new CameraSize(width, height, 30.0);
        SupportedFormats = new[] { Format };
    }

    public CameraSource(CaptureJob source, CameraSize? request = null, int limitHeight = 1080)
    {
        Source = source;
        Request = request;
        LimitHeight = limitHeight;
    }

    /// <summary>The size and speed the camera delivers, once it has started.</summary>
    public CameraSize GetCurrentFormat() { return Format; }

    /// <summary>Every format the camera listed.</summary>
    public IReadOnlyList<CameraSize> GetFormats() { return SupportedFormats; }

    /// <summary>
    /// True once the camera thread has ended on an error; LastError then says why.
    /// </summary>
    public bool GetFaulted() { return Stopped; }

    /// <summary>The newest frame, or null before the first.</summary>
    public Camera LatestFrame { get { lock (Latch) return Latest; } }

    /// <summary>Start the camera's thread and wait (up to 10 s) until the camera has started.</summary>
    public void Start()
    {
        // The worker also sets ready when it fails, after storing startError, so the wait ends
        // early on an error and the error is seen here.
        var ready = new ManualResetEventSlim();
        Exception startError = null;
        Running = true;
        Worker = new Thread(() =>
        {
            if (SyntheticFrame != null) RunSynthetic(ready);
            else Run(ready, error => startError = error);
        }) { IsBackground = true, Name = "Camera" };
        Worker.Start();
        // On a timeout Running is cleared so the thread leaves its loop by itself. The join is
        // bounded so Start cannot hang.
        if (!ready.Wait(TimeSpan.FromSeconds(10)) && startError == null) startError = new TimeoutException("The camera did not start within 10 s");
        if (startError != null)
        {
            Running = false;
            Worker.Join(2000);
            throw startError;
        }
    }

    public void Dispose()
    {
        Running = false;
        // Handlers of Drawn and CameraLost run on the worker thread, and a thread joining itself
        // would never return, so the join is skipped there.
        if (Worker != null && Worker != Thread.CurrentThread) Worker.Join(3000);
        Worker = null;
    }

    private void Run(ManualResetEventSlim ready, Action<Exception> failedToStart)
    {
        MediaFoundationCamera.StartPlatform();
        IMFMediaSource mediaSource = null;
        IMFSourceReader reader = null;
        try
        {
            try
            {
                mediaSource = MediaFoundationCamera.CreateSource(Source.Id);
                reader = MediaFoundationCamera.CreateReader(mediaSource);
                SupportedFormats = MediaFoundationCamera.GetVideoFormats(reader);
                var wanted = MediaFoundationCamera.PickFormat(reader, Request, LimitHeight);
                Format = MediaFoundationCamera.ApplyFormat(reader, wanted);
                // A camera that accepts a different size than the one asked for fails Start, and
                // the exception holds both sizes.
                if (Format.Width != wanted.Width || Format.Height != wanted.Height) throw new FrameSizeMismatchException(wanted, Format);
                BottomUp = MediaFoundationCamera.HasBadStride(reader);
                Logger.Info($"Camera started: {Source.Name}, {Format.Width}x{Format.Height} @ {Format.FramesPerSecond:0.#} fps");
            }
            catch (Exception ex)
            {
                failedToStart(ex);
                ready.Set();
                return;
            }
            ready.Set();

            // 32bpp means four bytes a pixel, so a width of 1280 gives 5120 bytes a row.
            var rowBytes = Format.Width * 4;
            var spare = new Queue<Camera>();
            while (Running)
            {
                if (isUnplugged) throw new COMException("Simulated: the camera was unplugged", DeviceInvalidated);

                reader.ReadSample(FirstVideoStream, 0, out var length, out var flags, out var sampleTime, out var sample);
                var arrived = Stopwatch.GetTimestamp();
                if ((flags & 3) != 0) throw new COMException("The camera stopped the stream", DeviceInvalidated);    // Error or end of stream
                if (sample != null)
                {
                    try
                    {
                        Marshal.ThrowExceptionForHR(sample.GetBufferByIndex(0, out var buffer));
                        var buffer2D = buffer as IMF2DBuffer;
                        try
                        {
                            nint data;
                            int pitch, size;
                            if (buffer2D != null)
                            {
                                Marshal.ThrowExceptionForHR(buffer2D.Lock2D(out data, out pitch));
                                // Lock2D gives no length, so the size is taken as the pitch times
                                // the rows. A negative pitch means the rows are bottom-up.
                                size = Math.Abs(pitch) * Format.Height;
                            }
                            else
                            {
                                buffer.Lock(out data, out length, out size);
                                pitch = BottomUp ? -rowBytes : rowBytes;
                                // Bottom-up rows start at the last row the buffer holds and step
                                // back: 720 rows of 5120 bytes start 719 * 5120 bytes in.
                                if (pitch < 0) data += (Math.Min(Format.Height, size / rowBytes) - 1) * rowBytes;
                            }
                            try
                            {
                                Camera frame;
                                // Spares are reused only once three are queued, and the oldest
                                // first, so a frame handed out by LatestFrame is not rewritten
                                // right after it is replaced.
                                lock (Latch) frame = spare.Count < 3 ? new Camera(Format.Width, Format.Height) : spare.Dequeue();

                                if (size < rowBytes * Format.Height || Math.Abs(pitch) < rowBytes)
                                {
                                    // Only the first three short buffers are logged, so a camera
                                    // that always sends them does not flood the log.
                                    if (Interlocked.Increment(ref WarningCount) <= 3) Logger.Info($"Camera buffer {size} bytes, pitch {pitch}, too small for {Format.Width}x{Format.Height}");
                                }
                                // Only the rows the buffer holds are copied. A pitch shorter than
                                // a row copies none, and the frame keeps whatever pixels it had.
                                var rows = Math.Abs(pitch) < rowBytes ? 0 : Math.Min(Format.Height, size / Math.Abs(pitch));
                                for (var row = 0; row < rows; row++) Marshal.Copy(IntPtr.Add(data, row * pitch), frame.Pixels, row * rowBytes, rowBytes);

                                // The sample time is in 100 ns units on the performance counter's clock;
                                // one more than half a second away from the arrival is not trusted.
                                var stamp = (long) (sampleTime / 1e7 * Stopwatch.Frequency);
                                // Example with a 10 MHz counter: a sample time of 12,000,000 (1.2
                                // s) gives a stamp of 12,000,000. If the frame arrived at
                                // 18,000,000, 0.6 s later, the arrival time is used instead.
                                if (Math.Abs(arrived - stamp) > Stopwatch.Frequency / 2) stamp = arrived;
                                // latency is static and read for each frame. At 10 MHz, 50 ms
                                // takes 500,000 ticks off the stamps of every camera.
                                frame.Timestamp = stamp - (long) (latency.TotalSeconds * Stopwatch.Frequency);
                                frame.SampleTime = sampleTime;
                                frame.ArrivedAt = arrived;

                                lock (Latch)
                                {
                                    // The replaced frame becomes a spare. Once four are queued it
                                    // is left to the garbage collector.
                                    if (Latest != null && spare.Count < 4) spare.Enqueue(Latest);
                                    Latest = frame;
                                }
                            }
                            finally
                            {
                                if (buffer2D != null) buffer2D.Unlock2D();
                                else buffer.Unlock();
                            }
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(buffer);
                        }
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(sample);
                    }
                    Interlocked.Increment(ref framesDelivered);
                    // Drawn is raised on the camera thread, after the frame is published and the
                    // sample released.
                    Drawn?.Invoke();
                }
            }
        }
        catch (Exception ex)
        {
            Stopped = true;
            LastError = MediaFoundationCamera.DescribeCameraError(ex);
            Logger.Error("Camera lost: " + Source.Name + ": " + LastError, ex);
            // Loss is reported only while the camera is still meant to run, so Dispose or a Start
            // timeout raises no CameraLost. Stopped and LastError are set either way.
            if (Running) CameraLost?.Invoke(LastError);
        }
        finally
        {
            // Also reached on failure, so the reader, the source and the platform are always
            // released from this thread.
            if (reader != null) Marshal.ReleaseComObject(reader);
            if (mediaSource != null)
            {
                try { mediaSource.Shutdown(); } catch { }
                Marshal.ReleaseComObject(mediaSource);
            }
            MediaFoundationCamera.StopPlatform();
            Logger.Info("Camera released: " + Source.Name);
        }
    }

    private void RunSynthetic(ManualResetEventSlim ready)
    {
        // Ready is set before the warm-up, so Start returns at once and frames begin only after
        // syntheticWarmupMs.
        ready.Set();
        var warmup = Stopwatch.StartNew();
        while (Running && warmup.ElapsedMilliseconds < syntheticWarmupMs) Thread.Sleep(5);

        var spare = new Queue<Camera>();
        var period = Stopwatch.Frequency / 30;
        var next = Stopwatch.GetTimestamp();
        try
        {
            while (Running)
            {
                if (isUnplugged) throw new COMException("Simulated: the camera was unplugged", DeviceInvalidated);

                // Deadlines step by a fixed period from the start, so sleep overshoot does not add
                // up. After a stall, frames come back to back until the loop has caught up.
                next += period;
                while (Stopwatch.GetTimestamp() < next) Thread.Sleep(1);

                Camera frame;
                lock (Latch) frame = spare.Count >= 3 ? spare.Dequeue() : new Camera(Format.Width, Format.Height);
                var now = Stopwatch.GetTimestamp();
                frame.ArrivedAt = now;
                frame.Timestamp = now - Stopwatch.Frequency * 40 / 1000;    // As if taken 40 ms before it arrived
                SyntheticFrame(frame);

                lock (Latch)
                {
                    if (Latest != null && spare.Count < 4) spare.Enqueue(Latest);
                    Latest = frame;
                }
                Interlocked.Increment(ref framesDelivered);
                Drawn?.Invoke();
            }
        }
        catch (Exception ex)
        {
            Stopped = true;
            LastError = MediaFoundationCamera.DescribeCameraError(ex);
            Logger.Info("Synthetic camera lost: " + LastError);
            if (Running) CameraLost?.Invoke(LastError);
        }
    }
}
