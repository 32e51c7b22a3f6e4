using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using App.Widgets;
using Fenteria;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ScreenRecorder;

/// <summary>
/// Records one sound source of one segment into an RF64 file through WASAPI: a microphone in
/// shared mode, or, with no device, what the default output plays (loopback). Packets are read by
/// Poll on the caller's thread and placed in the file by their QPC capture times. A device that
/// cannot be opened or is lost is looked for again, and each change is kept in Events.
/// </summary>
public sealed class AudioCapture : IDisposable
{
    /// <summary>Two seconds of device buffer cover the time between two Poll calls.</summary>
    internal const long BufferDuration = 20_000_000;

    private static readonly long RetryTicks = Stopwatch.Frequency / 2;

    private readonly string wavPath;
    private readonly string? deviceId;
    private readonly List<AudioEvent> events = new List<AudioEvent>();
    private readonly Recording recording = new Recording();
    private volatile float gain = 1f;
    private byte[]? snapshot;
    private string? savedPath;
    private VoiceLevelAnalyzer? analyzer;
    private MMDevice? device;
    private AudioClient? client;
    private AudioCaptureClient? captureClient;
    private string? endpointId;
    private string? deviceName;
    private Rf64Writer? writer;
    private bool isFloat;
    private byte[] buffer = Array.Empty<byte>();
    private SoundOpenProblem problem;
    private int hResult;
    private long startTicks;
    private long stoppedTicks;
    private long nextRetry;
    private long stopAt = long.MaxValue;
    private bool stopped;

    /// <summary>
    /// The device is "wasapi:&lt;endpoint id&gt;", "wasapi:default" for the default microphone, or
    /// null for system sound.
    /// </summary>
    public AudioCapture(string wavPath, string? microphoneDevice)
    {
        this.wavPath = wavPath;
        deviceId = microphoneDevice;
    }

    public IReadOnlyList<AudioEvent> Events => events;

    public void SetGain(float value) { gain = value; }

    /// <summary>The format chunk of the previous segment: a new segment records in the same format.</summary>
    public void SetSnapshot(byte[]? value) { snapshot = value; }

    public byte[]? GetSnapshot() { return snapshot; }

    /// <summary>The endpoint id that recorded the previous segment.</summary>
    public void SetSavedPath(string? value) { savedPath = value; }

    public string? GetSavedPath() { return savedPath; }

    public void SetAnalyzer(VoiceLevelAnalyzer? value) { analyzer = value; }

    public SoundOpenProblem GetProblem() { return problem; }

    public int GetHResult() { return hResult; }

    public string? GetDeviceName() { return deviceName; }

    public bool IsMicrophone() { return deviceId != null; }

    public bool HasAudio() { return recording.GetDuration() > 0; }

    public long GetStartTicks() { return startTicks; }

    /// <summary>When the device was lost and did not come back; 0 otherwise.</summary>
    public long GetStoppedTicks() { return stoppedTicks; }

    public int GetSampleRate() { return snapshot == null ? 0 : BitConverter.ToInt32(snapshot, 4); }

    public Recording GetSource() { return recording; }

    /// <summary>
    /// The file starts now. A device that cannot be opened is kept as the problem and as a Lost
    /// event at the start, and Poll keeps looking for it.
    /// </summary>
    public void Start()
    {
        startTicks = Stopwatch.GetTimestamp();
        var previous = savedPath;
        try
        {
            Open();
        }
        catch (Exception ex)
        {
            problem = AudioDeviceErrors.ToSoundOpenProblem(ex, IsMicrophone());
            hResult = ex.HResult;
            events.Add(new AudioEvent(SoundDeviceChange.Lost, startTicks, problem, hResult, "", true));
            nextRetry = startTicks + RetryTicks;
            Logger.Error($"{Source()} could not be opened ({problem}, 0x{hResult:X8})", ex);
            return;
        }

        if (previous != null && previous != endpointId)
        {
            events.Add(new AudioEvent(SoundDeviceChange.Switched, startTicks, SoundOpenProblem.None, 0, deviceName ?? "", false));
        }

        OpenWriter();
        Logger.Info($"{Source()} recording from {deviceName} into {wavPath}");
    }

    /// <summary>Writes what the device has captured so far; while it is missing, looks for it again.</summary>
    public void Poll()
    {
        if (stopped)
        {
            return;
        }

        if (captureClient == null)
        {
            Reopen();
            return;
        }

        try
        {
            Drain();
        }
        catch (COMException ex)
        {
            Lose(ex);
        }
    }

    /// <summary>
    /// Writes the packets up to the given QPC tick, then ends the file there. Packets come 10 ms
    /// after the fact, so this waits for them up to 200 ms.
    /// </summary>
    public void StopAt(long qpc)
    {
        if (stopped)
        {
            return;
        }

        stopAt = qpc;
        if (captureClient != null)
        {
            var until = ToCaptureTime(qpc);
            var deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 5;
            try
            {
                while (recording.GetDuration() < until && Stopwatch.GetTimestamp() < deadline)
                {
                    Drain();
                    Thread.Sleep(5);
                }

                client!.Stop();
            }
            catch (COMException ex)
            {
                Lose(ex);
            }
        }

        stopped = true;
        writer?.FinishToDuration(Math.Max(0, qpc - startTicks) / (double)Stopwatch.Frequency);
    }

    public void Dispose()
    {
        if (!stopped)
        {
            StopAt(Stopwatch.GetTimestamp());
        }

        Close();
        writer?.Dispose();
        writer = null;
    }

    private string Source() { return IsMicrophone() ? "Microphone" : "System sound"; }

    private void Open()
    {
        using (var enumerator = new MMDeviceEnumerator())
        {
            device = deviceId == null
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
                : deviceId == "wasapi:default"
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                    : enumerator.GetDevice(deviceId.Substring(deviceId.IndexOf(':') + 1));
        }

        try
        {
            client = device.AudioClient;
            var flags = IsMicrophone() ? AudioClientStreamFlags.None : AudioClientStreamFlags.Loopback;
            if (snapshot == null)
            {
                snapshot = ToChunk(client.MixFormat);
            }
            else
            {
                // The device may mix in another format: the audio engine converts to the earlier one.
                flags |= AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality;
            }

            InitializeShared(client, flags, snapshot);
            captureClient = client.AudioCaptureClient;
            client.Start();
            endpointId = device.ID;
            deviceName = device.FriendlyName;
            savedPath = endpointId;
        }
        catch
        {
            Close();
            throw;
        }
    }

    private void OpenWriter()
    {
        if (writer != null)
        {
            return;
        }

        writer = new Rf64Writer(wavPath, snapshot!, startTicks);
        recording.Data = wavPath;
        // Shared-mode mix formats are 32-bit float (WAVE_FORMAT_IEEE_FLOAT, or EXTENSIBLE with that subtype).
        var tag = BitConverter.ToUInt16(snapshot!, 0);
        isFloat = BitConverter.ToUInt16(snapshot!, 14) == 32 &&
                  (tag == 3 || (tag == 0xFFFE && snapshot!.Length >= 26 && BitConverter.ToUInt16(snapshot!, 24) == 3));
        analyzer?.Configure(snapshot!);
    }

    private void Close()
    {
        captureClient?.Dispose();
        captureClient = null;
        client?.Dispose();
        client = null;
        device?.Dispose();
        device = null;
    }

    private void Lose(COMException ex)
    {
        var now = Stopwatch.GetTimestamp();
        var lostProblem = AudioDeviceErrors.ToSoundOpenProblem(ex, IsMicrophone());
        events.Add(new AudioEvent(SoundDeviceChange.Lost, now, lostProblem, ex.HResult, deviceName ?? "", false));
        Logger.Error($"{Source()} {deviceName} was lost ({lostProblem}, 0x{ex.HResult:X8})", ex);
        stoppedTicks = now;
        nextRetry = now + RetryTicks;
        Close();
    }

    /// <summary>
    /// The same endpoint coming back is Returned; another one (a new default device) is Switched.
    /// </summary>
    private void Reopen()
    {
        var now = Stopwatch.GetTimestamp();
        if (now < nextRetry)
        {
            return;
        }

        var lost = endpointId;
        try
        {
            Open();
        }
        catch (Exception)
        {
            nextRetry = now + RetryTicks;
            return;
        }

        var change = (lost == null || lost == endpointId) ? SoundDeviceChange.Returned : SoundDeviceChange.Switched;
        events.Add(new AudioEvent(change, now, SoundOpenProblem.None, 0, deviceName ?? "", false));
        Logger.Info($"{Source()}: {change} {deviceName}");
        stoppedTicks = 0;
        OpenWriter();
    }

    private void Drain()
    {
        var blockAlign = BitConverter.ToUInt16(snapshot!, 12);
        var sampleRate = GetSampleRate();
        while (captureClient!.GetNextPacketSize() > 0)
        {
            var data = captureClient.GetBuffer(out var frames, out var flags, out _, out var qpc);
            var bytes = frames * blockAlign;
            if (buffer.Length < bytes)
            {
                buffer = new byte[bytes];
            }

            if ((flags & AudioClientBufferFlags.Silent) != 0)
            {
                Array.Clear(buffer, 0, bytes);
            }
            else
            {
                Marshal.Copy(data, buffer, 0, bytes);
            }

            captureClient.ReleaseBuffer(frames);
            // Frames after the stop tick are left out.
            var limit = ToCaptureTime(stopAt);
            if (qpc >= limit)
            {
                continue;
            }

            var allowed = (limit - qpc) / (double)TimeSpan.TicksPerSecond * sampleRate;
            if (allowed < frames)
            {
                bytes = (int)allowed * blockAlign;
            }

            Write(bytes, qpc, (flags & AudioClientBufferFlags.DataDiscontinuity) != 0);
        }
    }

    /// <summary>The capture time is in 100 ns units of the QPC clock.</summary>
    private void Write(int bytes, long qpc, bool discontinuity)
    {
        var level = gain;
        if (isFloat && level != 1f)
        {
            unsafe
            {
                fixed (byte* data = buffer)
                {
                    var samples = (float*)data;
                    for (var i = 0; i < bytes / 4; i++)
                    {
                        // Boost clips at full scale.
                        samples[i] = Math.Max(-1f, Math.Min(1f, samples[i] * level));
                    }
                }
            }
        }

        if (discontinuity && recording.GetDuration() > 0)
        {
            recording.Add(new SampleSpan(recording.GetDuration(), qpc));
        }

        writer!.WriteSamples(buffer, bytes, qpc);
        analyzer?.ProcessSamples(buffer, bytes);
        var frames = bytes / BitConverter.ToUInt16(snapshot!, 12);
        recording.SetEnd(qpc + frames * TimeSpan.TicksPerSecond / GetSampleRate());
    }

    private static long ToCaptureTime(long qpc)
    {
        return qpc == long.MaxValue ? long.MaxValue : (long)(qpc * (double)TimeSpan.TicksPerSecond / Stopwatch.Frequency);
    }

    /// <summary>The WAVEFORMATEX (or WAVEFORMATEXTENSIBLE) bytes, as an RF64 format chunk holds them.</summary>
    internal static byte[] ToChunk(WaveFormat format)
    {
        var size = Marshal.SizeOf(format);
        var memory = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(format, memory, false);
            var chunk = new byte[size];
            Marshal.Copy(memory, chunk, 0, size);
            return chunk;
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int InitializeMethod(IntPtr self, AudioClientShareMode shareMode, AudioClientStreamFlags flags,
        long bufferDuration, long periodicity, IntPtr format, IntPtr sessionGuid);

    /// <summary>
    /// IAudioClient::Initialize in shared mode with the format's bytes. NAudio declares the format
    /// parameter as a class, which Mono passes as a COM interface rather than the structure, so the
    /// method is called through its vtable slot (3) on NAudio's own interface pointer.
    /// </summary>
    internal static void InitializeShared(AudioClient audioClient, AudioClientStreamFlags flags, byte[] format)
    {
        var field = typeof(AudioClient).GetField("audioClientInterface", BindingFlags.NonPublic | BindingFlags.Instance);
        var iid = field!.FieldType.GUID;
        var unknown = Marshal.GetIUnknownForObject(field.GetValue(audioClient));
        var pinned = GCHandle.Alloc(format, GCHandleType.Pinned);
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, ref iid, out var native));
            try
            {
                var slot = Marshal.ReadIntPtr(Marshal.ReadIntPtr(native), 3 * IntPtr.Size);
                var initialize = Marshal.GetDelegateForFunctionPointer<InitializeMethod>(slot);
                Marshal.ThrowExceptionForHR(initialize(native, AudioClientShareMode.Shared, flags, BufferDuration, 0,
                    pinned.AddrOfPinnedObject(), IntPtr.Zero));
            }
            finally
            {
                Marshal.Release(native);
            }
        }
        finally
        {
            pinned.Free();
            Marshal.Release(unknown);
        }
    }

    /// <summary>A device change while recording, at a QPC tick.</summary>
    public sealed class AudioEvent
    {
        private readonly SoundDeviceChange change;
        private readonly long ticks;
        private readonly SoundOpenProblem problem;
        private readonly int hResult;
        private readonly string device;
        private readonly bool atStart;

        public AudioEvent(SoundDeviceChange change, long ticks, SoundOpenProblem problem, int hResult, string device, bool atStart)
        {
            this.change = change;
            this.ticks = ticks;
            this.problem = problem;
            this.hResult = hResult;
            this.device = device;
            this.atStart = atStart;
        }

        public SoundDeviceChange GetChange() { return change; }

        public long GetTicks() { return ticks; }

        public SoundOpenProblem GetProblem() { return problem; }

        public int GetHResult() { return hResult; }

        public string GetDevice() { return device; }

        /// <summary>The device could not be opened when the capture started.</summary>
        public bool IsAtStart() { return atStart; }
    }

    /// <summary>
    /// What a capture holds: the file it wrote (Data), the gaps the device reported, and the
    /// capture time (100 ns units of the QPC clock) at the end of the last frame written.
    /// </summary>
    public sealed class Recording
    {
        private readonly List<SampleSpan> spans = new List<SampleSpan>();
        private long end;

        public string? Data { get; internal set; }

        public SampleSpan[] GetSpans() { return spans.ToArray(); }

        public long GetDuration() { return end; }

        internal void Add(SampleSpan span) { spans.Add(span); }

        internal void SetEnd(long value) { end = Math.Max(end, value); }
    }
}
