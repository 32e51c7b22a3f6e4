/*
 * Wraps GPU screen capture of the displays and owns every native resource it needs, releasing them
 * together. The constructor records the frame size and runs InitializeCapture, whose result
 * becomes DeviceName; any exception there leads to Dispose before it is rethrown. Each display is
 * read through TryReadMonitor, which tolerates failures until they have lasted longer than
 * ReadFailureTimeout. DrawCursor blends the mouse cursor into a CPU-side frame of 4 bytes per
 * pixel through a reusable GDI memory DC and DIB section. Dispose releases the frame, each
 * display's interfaces, the device objects and that cursor buffer.
 */
using System.Runtime.InteropServices;

namespace App.Widgets;

/// <summary>
/// Captures the displays through DXGI output duplication on a Direct3D 11 device. If it
/// can't start, everything acquired so far is released and the error is passed on.
/// </summary>
internal sealed partial class GpuScreenCapture : ICaptureSource, System.IDisposable
{
    internal static volatile int ActiveCaptureCount;

    /// <summary>Makes the capture refuse to start, so the fallback can be checked.</summary>
    internal static volatile bool SimulateStartFailure;

    internal static System.Action<string>? Logger;

    private const int DxgiErrorNotFound = -2005270526;

    private const int DxgiErrorWaitTimeout = -2005270489;

    private const int DxgiErrorAccessLost = -2005270490;

    private const uint FormatB8G8R8A8Unorm = 87u;

    /// <summary>
    /// Size of the frame DrawCursor writes into; the cursor rectangle is clipped to (0, 0,
    /// outputWidth, outputHeight), so frame coordinates start at zero.
    /// </summary>
    private readonly int outputWidth;
    private readonly int outputHeight;

    private nint factory;
    private nint adapter;
    private nint device;
    private nint deviceContext;
    private nint compositeTexture;
    private nint stagingTexture;
    private nint renderTargetView;
    private nint shaderResourceView;
    private nint vertexShader;
    private nint pixelShader;
    private bool started;
    private int frameCounter;

    // Memory DC and DIB section the cursor is drawn in.
    private nint cursorDc;
    private nint cursorBitmap;
    private nint previousBitmap;
    private nint cursorBits;
    private int cursorBufferWidth;
    private int cursorBufferHeight;

    private readonly string deviceName;

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDxgiFactory1(ref System.Guid riid, out nint factory);

    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
    private static extern int CreateD3D11Device(nint adapter, int driverType, nint software, uint flags, nint featureLevels, uint featureLevelCount, uint sdkVersion, out nint device, out uint featureLevel, out nint immediateContext);

    public Fenteria.CaptureBackend Backend => Fenteria.CaptureBackend.Gpu;

    public string DeviceName => this.deviceName;

    private readonly System.Collections.Generic.List<MonitorInfo> monitors = [];

    private readonly System.Collections.Generic.List<(string Name, System.Drawing.Rectangle Bounds)> outputs = [];

    public GpuScreenCapture(int width, int height)
    {
        outputWidth = width;
        outputHeight = height;

        try
        {
            // Thrown inside the try, so the simulated failure takes the same Dispose-and-rethrow
            // path as a real one.
            if (SimulateStartFailure)
            {
                throw new System.InvalidOperationException("Simulated: the video card's capture cannot start");
            }

            deviceName = this.InitializeCapture();
        }
        catch
        {
            // Runs on a partly built object; Dispose skips any handle still zero, and the bare
            // throw keeps the original stack trace.
            this.Dispose();
            throw;
        }
    }

    private bool TryReadMonitor(MonitorInfo monitor)
    {
        try
        {
            this.ReadMonitor(monitor);
            // A success resets the clock, so only an unbroken run of failures counts towards the
            // timeout.
            monitor.FailureStartTicks = 0;
            return true;
        }
        catch (System.Exception exception)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();

            // Zero means no failure is in progress; the first failure of a run stamps the current
            // time.
            if (monitor.FailureStartTicks == 0)
            {
                monitor.FailureStartTicks = now;
            }

            // The elapsed ticks are compared with seconds times ticks per second: with a Frequency
            // of 10,000,000 the limit is 30,000,000 ticks, so reads failing for just over 3 s turn
            // into an exception wrapping the last error.
            if ((now - monitor.FailureStartTicks) > ReadFailureTimeout.TotalSeconds * System.Diagnostics.Stopwatch.Frequency)
            {
                throw new System.InvalidOperationException($"the image of {monitor.Name} cannot be read for {ReadFailureTimeout.TotalSeconds:0} s ({exception.Message})", exception);
            }

            // A failure inside the time limit is reported only as false.
            return false;
        }
    }

    private static readonly System.TimeSpan ReadFailureTimeout = System.TimeSpan.FromSeconds(3);

    private sealed class MonitorInfo
    {
        public System.Drawing.Rectangle Bounds;
        public nint outputInterface;
        public nint outputInterface1;
        public nint duplicationInterface;
        public nint duplicationInterface1;
        public int PixelWidth;
        public int PixelHeight;
        public bool IsPrimary;
        public string? GdiLabel;

        /// <summary>When reading the display started failing (Stopwatch ticks; 0 while it can be read).</summary>
        public long FailureStartTicks;

        public string Name = "";
    }

    /// <summary>Draws the mouse cursor into a captured frame.</summary>
    private unsafe void DrawCursor(byte* frame, int stride, System.Drawing.Rectangle region)
    {
        if (!ScreenCapture.TryGetCursorOverlay(region, outputWidth, outputHeight, out var icon, out var iconInfo, out var cursorRect))
        {
            return;
        }

        try
        {
            // The part of the cursor that lies on the frame; a cursor entirely off it is skipped.
            var visible = System.Drawing.Rectangle.Intersect(cursorRect, new(0, 0, outputWidth, outputHeight));

            if (visible.IsEmpty)
            {
                return;
            }

            // The buffer must hold the whole cursor rectangle, not only the visible part, because
            // DrawIconEx draws at (0, 0) at full size.
            if (!this.EnsureCursorBuffer(cursorRect.Width, cursorRect.Height))
            {
                return;
            }

            // Offsets use the buffer's own width, which can exceed the cursor's. Example: a 32x32
            // cursor at (-10, 5) on a 1920-wide frame gives visible (0, 5, 22, 32), 88 bytes a
            // row, and row 5 starts at buffer offset 0 * 256 + 10 * 4 = 40 with a 64-pixel buffer.
            var bufferStride = cursorBufferWidth * 4;
            var rowBytes = visible.Width * 4;
            var buffer = (byte*)cursorBits;

            // The frame's pixels go into the DIB first, so the icon is blended over the real
            // background and not over whatever the buffer held before.
            for (var row = visible.Top; row < visible.Bottom; row++)
            {
                System.Buffer.MemoryCopy(frame + (((long)row * stride) + (visible.Left * 4)), buffer + (((long)(row - cursorRect.Top) * bufferStride) + ((visible.Left - cursorRect.Left) * 4)), rowBytes, rowBytes);
            }

            ScreenRecorder.NativeMethods.DrawIconEx(cursorDc, 0, 0, icon, cursorRect.Width, cursorRect.Height, 0, System.IntPtr.Zero, ScreenRecorder.NativeMethods.DiNormal);
            // GDI can batch drawing; flushing makes sure the icon is in the DIB memory before it
            // is copied back.
            ScreenRecorder.NativeMethods.GdiFlush();

            for (var row = visible.Top; row < visible.Bottom; row++)
            {
                System.Buffer.MemoryCopy(buffer + (((long)(row - cursorRect.Top) * bufferStride) + ((visible.Left - cursorRect.Left) * 4)), frame + (((long)row * stride) + (visible.Left * 4)), rowBytes, rowBytes);
            }
        }
        finally
        {
            // Runs on every early return as well, so the icon info is always released once it was
            // obtained.
            ScreenCapture.ReleaseIconInfo(iconInfo);
        }
    }

    private bool EnsureCursorBuffer(int width, int height)
    {
        // An existing buffer at least as large on both sides is reused; a smaller cursor uses its
        // top-left part.
        if (cursorDc != System.IntPtr.Zero && width <= cursorBufferWidth && height <= cursorBufferHeight)
        {
            return true;
        }
        ReleaseCursorBuffer();

        // At least 64 pixels a side, so small cursors share one buffer.
        var bufferWidth = System.Math.Max(width, 64);
        var bufferHeight = System.Math.Max(height, 64);

        var screenDc = ScreenRecorder.NativeMethods.GetDC(System.IntPtr.Zero);

        try
        {
            cursorDc = ScreenRecorder.NativeMethods.CreateCompatibleDC(screenDc);
            // The negative height makes a top-down DIB, so row 0 is the top, matching the row
            // order of the frame copies; 32 bits per pixel and no compression give the 4-byte
            // pixels the copies assume.
            var header = new ScreenRecorder.NativeMethods.BitmapInfoHeader { Size = (uint)Marshal.SizeOf<ScreenRecorder.NativeMethods.BitmapInfoHeader>(), Width = bufferWidth, Height = -bufferHeight, Planes = 1, BitCount = 32, Compression = 0 };
            cursorBitmap = ScreenRecorder.NativeMethods.CreateDIBSection(screenDc, ref header, 0, out cursorBits, System.IntPtr.Zero, 0);
        }
        finally
        {
            // The screen DC is only needed to create the compatible DC and the DIB, and is given
            // back whether or not they were created.
            ScreenRecorder.NativeMethods.ReleaseDC(System.IntPtr.Zero, screenDc);
        }

        // Any of the three missing means the buffer can't be used; partial objects are freed and
        // DrawCursor leaves the cursor out.
        if (cursorDc == System.IntPtr.Zero || cursorBitmap == System.IntPtr.Zero || cursorBits == System.IntPtr.Zero)
        {
            ReleaseCursorBuffer();
            return false;
        }

        // The bitmap the DC held before is kept so it can be selected back before deletion; GDI
        // does not delete a bitmap still selected into a DC.
        previousBitmap = ScreenRecorder.NativeMethods.SelectObject(cursorDc, cursorBitmap);
        cursorBufferWidth = bufferWidth;
        cursorBufferHeight = bufferHeight;
        return true;
    }

    private void ReleaseCursorBuffer()
    {
        if (cursorDc != System.IntPtr.Zero && previousBitmap != System.IntPtr.Zero)
        {
            ScreenRecorder.NativeMethods.SelectObject(cursorDc, previousBitmap);
        }

        if (cursorBitmap != System.IntPtr.Zero)
        {
            ScreenRecorder.NativeMethods.DeleteObject(cursorBitmap);
        }

        if (cursorDc != System.IntPtr.Zero)
        {
            ScreenRecorder.NativeMethods.DeleteDC(cursorDc);
        }

        // Zeroing makes a repeated release do nothing and makes the next EnsureCursorBuffer create
        // a new buffer.
        cursorDc = cursorBitmap = previousBitmap = cursorBits = System.IntPtr.Zero;
        cursorBufferWidth = cursorBufferHeight = 0;
    }

    /// <summary>Releases every COM reference held (safe to call more than once).</summary>
    public void Dispose()
    {
        this.ReleaseFrame();

        foreach (var monitor in monitors)
        {
            // Each handle is a separate COM reference, released once here; the interfaces ending
            // in 1 go before the ones of the same kind.
            foreach (var reference in new[] { monitor.duplicationInterface1, monitor.duplicationInterface, monitor.outputInterface1, monitor.outputInterface })
            {
                if (reference != System.IntPtr.Zero)
                {
                    Marshal.Release(reference);
                }
            }
        }

        // Clearing the list is what keeps a second Dispose from releasing the displays' interfaces
        // again, since their fields are not zeroed.
        monitors.Clear();

        // Shaders, views and textures go before the context, device, adapter and factory.
        foreach (var reference in new[] { pixelShader, shaderResourceView, vertexShader, renderTargetView, stagingTexture, compositeTexture, deviceContext, device, adapter, factory })
        {
            if (reference != System.IntPtr.Zero)
            {
                Marshal.Release(reference);
            }
        }

        // Zeroed so a second Dispose skips them.
        pixelShader = shaderResourceView = vertexShader = renderTargetView = stagingTexture = compositeTexture = deviceContext = device = adapter = factory = System.IntPtr.Zero;
        ReleaseCursorBuffer();
    }

    /// <summary>Entry of a COM object's vtable.</summary>
    private static unsafe void* GetVtableEntry(nint comObject, int index)
        => (void*)Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), index * System.IntPtr.Size);

    /// <summary>Throws when a device call fails.</summary>
    private static void ThrowOnFailure(int result)
    {
        // Only negative results are failures; zero and positive success codes pass.
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(result);
        }
    }

    /// <summary>Gets another COM interface of an object.</summary>
    private static nint QueryInterface(nint comObject, string iid)
    {
        // Marshal.QueryInterface adds a reference the caller owns and must release; a failing
        // result becomes an exception.
        var guid = new System.Guid(iid);
        ThrowOnFailure(Marshal.QueryInterface(comObject, in guid, out var result));
        return result;
    }

    private unsafe struct OutputDescription
    {
        public fixed char NameBuffer[32];
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Rotation;
        public int Scaling;
        public nint Handle;

        public string DeviceName
        {
            get
            {
                fixed (char* name = NameBuffer)
                {
                    // The string constructor reads characters up to the first null.
                    return new(name);
                }
            }
        }

        /// <summary>
        /// Right and Bottom are exclusive edges: (1920, 0, 3840, 1080) gives a rectangle at (1920,
        /// 0) that is 1920 by 1080.
        /// </summary>
        public System.Drawing.Rectangle ToRectangle()
            => System.Drawing.Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }

    private unsafe struct AdapterDescription
    {
        public fixed char Description[128];
        public uint VideoMemoryBytes;
        public uint SystemMemoryBytes;
        public uint SharedMemoryBytes;
        public uint VendorId;
        public nuint Reserved1;
        public nuint Reserved2;
        public nuint Reserved3;
        public uint DeviceId;
        public int Revision;
        public uint Flags;
    }

    private struct FrameInfo
    {
        public long LastPresentTime;
        public long LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced;
        public int ProtectedContentMaskedOut;
        public int PointerX;
        public int PointerY;
        public int MetadataBufferSize;
        public uint PointerShapeBufferSize;
        public uint Unused;
    }

    private struct DirtyRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private struct SurfaceSize
    {
        public uint Width;
        public uint Height;
        public uint Pitch;
        public uint Depth;
    }

    private struct DeviceContextInfo
    {
        public int Format;
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public nint SharedHandle;
        public nint Resource;
        public nint ShaderResourceView;
        public nint RenderTargetView;
        public nint DepthStencilView;
        public nint Reserved;
    }

    private struct TextureDescription
    {
        public uint Usage;
        public uint CpuAccessFlags;
        public uint BindFlags;
        public uint MiscFlags;
        public uint Format;
        public uint SampleCount;
        public uint SampleQuality;
        public uint Width;
        public uint Height;
        public uint Depth;
        public uint Stride;
    }

    private struct PointerShape
    {
        public nint Handle;
        public uint Width;
        public uint Height;
    }

    private struct ResourceBindings
    {
        public uint First;
        public uint FirstAlt;
        public uint Second;
        public uint SecondAlt;
        public uint Third;
        public uint ThirdAlt;
        public uint Fourth;
        public uint FourthAlt;
        public uint Fifth;
        public uint FifthAlt;
    }

    private struct UintQuad
    {
        public uint Word0;
        public uint Word0Alt;
        public uint Word1;
        public uint Word1Alt;
    }
}
