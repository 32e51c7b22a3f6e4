using System.Runtime.InteropServices;
using Fenteria;

namespace ScreenRecorder;

/// <summary>
/// Finds and opens video capture devices through Media Foundation and negotiates the format
/// they deliver.
/// </summary>
internal static class MediaFoundationCamera
{
    /// <summary>
    /// Stream index meaning the reader's first video stream; every reader call in this class goes
    /// through it.
    /// </summary>
    public const int FirstVideoStream = -4;
    public const int InitialAttributeCount = 1;
    public const int SourceAttributeCount = 2;

    public static readonly Guid SourceTypeAttribute = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
    public static readonly Guid VideoCaptureSourceType = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    public static readonly Guid FriendlyNameAttribute = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
    public static readonly Guid SymbolicLinkAttribute = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
    public static readonly Guid MajorTypeAttribute = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid SubTypeAttribute = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSizeAttribute = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRateAttribute = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid VideoMajorType = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid VideoSubTypeUncompressed = new("00000016-0000-0010-8000-00aa00389b71");
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    public static readonly Guid EnableAdvancedProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
    public static readonly Guid DefaultStrideAttribute = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    private const int MfVersion = 0x00020070;

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(int version, int dwFlags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mf.dll", ExactSpelling = true)]
    private static extern int MFEnumDeviceSources(IMFAttributes attributes, out nint sources, out int count);

    [DllImport("mf.dll", ExactSpelling = true)]
    private static extern int MFCreateDeviceSource(IMFAttributes attributes, out IMFMediaSource source);

    [DllImport("mfreadwrite.dll", ExactSpelling = true)]
    private static extern int MFCreateSourceReaderFromMediaSource(
        IMFMediaSource source, IMFAttributes? attributes, out IMFSourceReader reader);

    /// <summary>Brings the media platform up on the calling thread.</summary>
    public static void StartPlatform()
    {
        // Each successful start must be paired with StopPlatform; a failed start throws and needs
        // no stop.
        Marshal.ThrowExceptionForHR(MFStartup(MfVersion, 0));
    }

    /// <summary>Releases the media platform on the calling thread.</summary>
    public static void StopPlatform() => MFShutdown();

    /// <summary>Every video capture device the platform reports, by name and symbolic link.</summary>
    public static List<CaptureJob> EnumerateDevices()
    {
        // Enumeration starts and stops the platform itself, so it can be called without an outer
        // StartPlatform.
        StartPlatform();
        try
        {
            Marshal.ThrowExceptionForHR(MFCreateAttributes(out var query, InitialAttributeCount));
            query.SetGUID(SourceTypeAttribute, VideoCaptureSourceType);

            Marshal.ThrowExceptionForHR(MFEnumDeviceSources(query, out var sources, out var count));
            var result = new List<CaptureJob>();
            for (var i = 0; i < count; i++)
            {
                // The returned block is an array of interface pointers, one pointer-size slot per
                // device.
                var unknown = Marshal.ReadIntPtr(sources, i * IntPtr.Size);
                var activate = (IMFActivate)Marshal.GetObjectForIUnknown(unknown);
                result.Add(new CaptureJob(
                    Read((IMFAttributes)activate, FriendlyNameAttribute),
                    Read((IMFAttributes)activate, SymbolicLinkAttribute)));
                // Both releases are needed: one for the runtime wrapper, one for the reference
                // that came with the array.
                Marshal.ReleaseComObject(activate);
                Marshal.Release(unknown);
            }
            // The array itself was allocated by the platform and is freed only after every entry
            // has been released.
            Marshal.FreeCoTaskMem(sources);
            Marshal.ReleaseComObject(query);
            return result;
        }
        finally
        {
            StopPlatform();
        }
    }

    private static string Read(IMFAttributes store, Guid key)
    {
        // The string is allocated by the store and must be freed by the caller, even when the
        // conversion yields null.
        store.GetAllocatedString(key, out var text, out _);
        try { return Marshal.PtrToStringUni(text) ?? ""; }
        finally { Marshal.FreeCoTaskMem(text); }
    }

    /// <summary>The media source of the capture device with the given symbolic link.</summary>
    public static IMFMediaSource CreateSource(string hint)
    {
        Marshal.ThrowExceptionForHR(MFCreateAttributes(out var attributes, SourceAttributeCount));
        try
        {
            attributes.SetGUID(SourceTypeAttribute, VideoCaptureSourceType);
            // The symbolic link alone picks the device; an unknown link makes MFCreateDeviceSource
            // fail and throw.
            attributes.SetString(SymbolicLinkAttribute, hint);
            Marshal.ThrowExceptionForHR(MFCreateDeviceSource(attributes, out var source));
            return source;
        }
        finally
        {
            Marshal.ReleaseComObject(attributes);
        }
    }

    /// <summary>
    /// Wraps the media source in a reader with video processing enabled, so it can convert what
    /// the camera delivers to the requested output type.
    /// </summary>
    public static IMFSourceReader CreateReader(IMFMediaSource source)
    {
        Marshal.ThrowExceptionForHR(MFCreateAttributes(out var attributes, SourceAttributeCount));
        try
        {
            // Without video processing the reader could only hand out native types, and the
            // uncompressed output request could fail.
            attributes.SetUINT32(EnableVideoProcessing, 1);
            attributes.SetUINT32(EnableAdvancedProcessing, 1);
            Marshal.ThrowExceptionForHR(MFCreateSourceReaderFromMediaSource(source, attributes, out var reader));
            return reader;
        }
        finally
        {
            Marshal.ReleaseComObject(attributes);
        }
    }

    /// <summary>Every size the camera offers, once each at the rate closest to 30 fps, largest first.</summary>
    public static List<CameraSize> GetVideoFormats(IMFSourceReader reader)
    {
        var modes = new HashSet<CameraSize>();
        // Native types are indexed from zero until the reader returns a failure code, which ends
        // the list.
        for (var i = 0; ; i++)
        {
            if (reader.GetNativeMediaType(FirstVideoStream, i, out var type) != 0 || type is null)
                break;
            try
            {
                // Frame size packs width in the high 32 bits and height in the low 32, e.g.
                // 1280x720 is (1280 << 32) | 720.
                type.GetUINT64(FrameSizeAttribute, out var size);
                var fps = 30.0;
                // Frame rate packs numerator high and denominator low; 30000/1001 gives 29.97. A
                // missing rate or zero denominator falls back to 30.
                if (type.GetUINT64(FrameRateAttribute, out var rate) == 0 && (int)rate != 0)
                    fps = (double)(rate >> 32) / (int)rate;
                // Rounding to two places lets the set merge modes whose rates differ only by float
                // noise.
                modes.Add(new CameraSize((int)(size >> 32), (int)size, Math.Round(fps, 2)));
            }
            finally
            {
                Marshal.ReleaseComObject(type);
            }
        }
        // Per size, keeps the mode nearest 30 fps, then orders by pixel count so modes[0] is the
        // largest.
        return modes.GroupBy(m => (m.Width, m.Height))
            .Select(g => g.OrderBy(m => Math.Abs(m.FramesPerSecond - 30)).First())
            .OrderByDescending(m => m.Width * m.Height)
            .ToList();
    }

    /// <summary>The mode to ask for: the wanted size if the camera offers it, otherwise the
    /// device's choice under the ceiling, otherwise the largest mode.</summary>
    public static CameraSize PickFormat(IMFSourceReader reader, CameraSize? wanted, int ceiling)
    {
        var modes = GetVideoFormats(reader);
        if (modes.Count == 0)
            throw new InvalidOperationException("The camera reports no video formats");

        if (wanted is { } w)
        {
            var match = modes.FirstOrDefault(m => m.Width == w.Width && m.Height == w.Height);
            // A default CameraSize has width 0, so a positive width means a real match was found.
            if (match.Width > 0) return match;
        }
        // The largest mode is the final fallback when PickFormat finds nothing under the
        // ceiling.
        return CameraSource.PickFormat(modes, ceiling) ?? modes[0];
    }

    /// <summary>
    /// Selects the camera's native mode of the wanted size with the rate closest to 30 fps,
    /// sets the reader's output type and reports the size the camera actually settled on.
    /// </summary>
    public static CameraSize ApplyFormat(IMFSourceReader reader, CameraSize wanted)
    {
        IMFMediaType? best = null;
        var bestDistance = double.MaxValue;
        for (var i = 0; ; i++)
        {
            if (reader.GetNativeMediaType(FirstVideoStream, i, out var type) != 0 || type is null)
                break;
            type.GetUINT64(FrameSizeAttribute, out var size);
            var fps = 30.0;
            if (type.GetUINT64(FrameRateAttribute, out var rate) == 0 && (int)rate != 0)
                fps = (double)(rate >> 32) / (int)rate;
            // Only modes of exactly the wanted size compete; the rest are released at once.
            if ((int)(size >> 32) == wanted.Width && (int)size == wanted.Height)
            {
                var distance = Math.Abs(fps - 30);
                if (distance < bestDistance)
                {
                    // The previous best is released before being replaced so that exactly one
                    // native type stays referenced.
                    if (best is not null)
                        Marshal.ReleaseComObject(best);
                    best = type;
                    bestDistance = distance;
                    // Skipping the release below keeps the new best alive until after
                    // SetCurrentMediaType.
                    continue;
                }
            }
            Marshal.ReleaseComObject(type);
        }
        if (best is null)
            throw new InvalidOperationException($"The camera has no {wanted.Width}x{wanted.Height} mode");

        try
        {
            // The native mode is set first so the camera runs at that size and rate before the
            // output conversion is asked for.
            Marshal.ThrowExceptionForHR(reader.SetCurrentMediaType(FirstVideoStream, nint.Zero, best));
        }
        finally { Marshal.ReleaseComObject(best); }
        ConfigureOutputType(reader, wanted);
        Marshal.ThrowExceptionForHR(reader.GetCurrentMediaType(FirstVideoStream, out var negotiated));
        try
        {
            negotiated.GetUINT64(FrameSizeAttribute, out var size);
            // The size reported is the negotiated one, which may differ from the request; the rate
            // is passed through as wanted.
            return new CameraSize((int)(size >> 32), (int)size, wanted.FramesPerSecond);
        }
        finally
        {
            Marshal.ReleaseComObject(negotiated);
        }
    }

    /// <summary>Asks the reader for uncompressed video of the wanted size, at no more than 30 fps.</summary>
    public static void ConfigureOutputType(IMFSourceReader reader, CameraSize wanted)
    {
        Marshal.ThrowExceptionForHR(MFCreateMediaType(out var type));
        try
        {
            type.SetGUID(MajorTypeAttribute, VideoMajorType);
            type.SetGUID(SubTypeAttribute, VideoSubTypeUncompressed);
            // Height is cast to uint so a sign bit cannot spread into the width half.
            type.SetUINT64(FrameSizeAttribute, (long)wanted.Width << 32 | (uint)wanted.Height);
            // Rates are stored with denominator 1000, so 29.97 fps becomes 29970/1000; anything
            // above 30 is capped at 30000/1000.
            var rate = (int)Math.Round(Math.Min(30, wanted.FramesPerSecond) * 1000);
            type.SetUINT64(FrameRateAttribute, (long)rate << 32 | 1000L);
            Marshal.ThrowExceptionForHR(reader.SetCurrentMediaType(FirstVideoStream, nint.Zero, type));
        }
        finally
        {
            Marshal.ReleaseComObject(type);
        }
    }

    /// <summary>
    /// Whether the current output cannot be read as top-down rows: the type is unavailable,
    /// gives no default stride, or its stride is negative.
    /// </summary>
    public static bool HasBadStride(IMFSourceReader reader)
    {
        if (reader.GetCurrentMediaType(FirstVideoStream, out var type) != 0)
            return true;

        try
        {
            // A zero result means the attribute was present; a negative stride means rows are
            // stored bottom-up.
            var given = type.GetUINT32(DefaultStrideAttribute, out var stride) == 0;
            Logger.Info("Camera output stride: " + (given ? stride.ToString() : "not given"));
            return !given || stride < 0;
        }
        finally
        {
            Marshal.ReleaseComObject(type);
        }
    }

    /// <summary>A message key or text for a capture failure.</summary>
    public static string DescribeCameraError(Exception failure) => failure is COMException com
        ? (uint)com.HResult switch
        {
            0xc00d3ea2 => "cam.r.gone",
            0xc00d3704 => "cam.r.busy",
            0x80070005 or 0xc00dabe0 or 0xc00dabe1 => "cam.r.blocked",
            _ => $"{com.Message.Trim()} (0x{com.HResult:X8})",
        }
        : failure.Message;
}
