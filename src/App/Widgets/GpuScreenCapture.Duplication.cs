/*
 * Captures the desktop through DXGI output duplication on one Direct3D 11 device and hands callers
 * a scaled frame the CPU can read. InitializeCapture must run first: it fills the factory,
 * adapter, device, monitor list, desktopBounds and both textures. Each CopyRegion call unmaps the
 * previous frame, refreshes compositeTexture from the displays that touch the region, samples the
 * region into stagingTexture and returns its mapped pointer. The started flag records that
 * stagingTexture is mapped, so that pointer is valid only until ReleaseFrame or the next
 * CopyRegion. A display whose duplication was lost is duplicated again on a later read.
 */
using System.Runtime.InteropServices;

namespace App.Widgets;

/// <summary>
/// The duplication half: every display of the adapter that drives the desktop is duplicated on
/// one device. New desktop images are copied into a CPU-readable texture the size of the whole
/// desktop; each frame scales the region from it into a second texture of the output size,
/// which stays mapped until <see cref="ReleaseFrame"/>.
/// </summary>
internal sealed partial class GpuScreenCapture
{
    /// <summary>
    /// Interface ids passed to CreateDxgiFactory1 and QueryInterface; each must match the interface
    /// whose vtable slots below are called on the returned pointer.
    /// </summary>
    private const string FactoryInterfaceId = "770aae78-f26f-4dba-a829-253c83d1b387";
    private const string Output1InterfaceId = "00cddea8-939b-4b83-a340-a685226666cc";
    private const string Texture2DInterfaceId = "6f15aaf2-d208-4e89-9ab4-489535d34f9c";

    // Vtable slots, counted from IUnknown's QueryInterface at 0.
    private const int FactoryEnumAdapters1 = 12;
    /// <summary>
    /// AdapterEnumOutputs and OutputGetDesc share slot 7 because each indexes a different
    /// interface's vtable.
    /// </summary>
    private const int AdapterEnumOutputs = 7;
    private const int AdapterGetDesc1 = 10;
    private const int OutputGetDesc = 7;
    private const int Output1DuplicateOutput = 22;
    private const int DuplicationAcquireNextFrame = 8;
    private const int DuplicationReleaseFrame = 14;
    private const int DeviceCreateTexture2D = 5;
    private const int ContextMap = 14;
    private const int ContextUnmap = 15;
    private const int ContextCopySubresourceRegion = 46;

    /// <summary>
    /// D3D11CreateDevice requires the unknown driver type whenever an explicit adapter is passed,
    /// as InitializeCapture does.
    /// </summary>
    private const int DriverTypeUnknown = 0;
    private const uint CreateDeviceBgraSupport = 0x20;
    private const uint SdkVersion = 7;
    private const uint AdapterFlagSoftware = 2;
    /// <summary>
    /// Only staging textures can be mapped for the CPU, so both textures use this usage with no
    /// bind flags.
    /// </summary>
    private const uint UsageStaging = 3;
    private const uint CpuAccessWrite = 0x10000;
    private const uint CpuAccessRead = 0x20000;
    private const uint MapRead = 1;
    private const uint MapReadWrite = 3;

    /// <summary>The part of the screen compositeTexture holds: all duplicated displays.</summary>
    private System.Drawing.Rectangle desktopBounds;

    /// <summary>
    /// Returns the chosen adapter's description text, after trying adapters in index order until
    /// one with at least one display is found; running out of adapters throws.
    /// </summary>
    private unsafe string InitializeCapture()
    {
        var factoryId = new System.Guid(FactoryInterfaceId);
        ThrowOnFailure(CreateDxgiFactory1(ref factoryId, out factory));
        var name = "";

        // The first adapter with displays is used; everything taken is held in the fields at
        // once, so Dispose releases it when a later step fails.
        for (uint index = 0; monitors.Count == 0; index++)
        {
            nint candidate;
            var result = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)GetVtableEntry(factory, FactoryEnumAdapters1))(factory, index, &candidate);

            // Running out of adapters while monitors is still empty means no usable display
            // exists.
            if (result == DxgiErrorNotFound)
            {
                throw new System.InvalidOperationException("no video card drives a display");
            }

            ThrowOnFailure(result);
            adapter = candidate;
            AdapterDescription description;
            ThrowOnFailure(((delegate* unmanaged[Stdcall]<nint, AdapterDescription*, int>)GetVtableEntry(adapter, AdapterGetDesc1))(adapter, &description));
            name = new string(description.Description);

            // The software rasterizer has no displays of its own.
            for (uint outputIndex = 0; (description.Flags & AdapterFlagSoftware) == 0; outputIndex++)
            {
                nint output;
                result = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)GetVtableEntry(adapter, AdapterEnumOutputs))(adapter, outputIndex, &output);

                if (result == DxgiErrorNotFound)
                {
                    break;
                }

                ThrowOnFailure(result);
                // The output is added to monitors before GetDesc is called, so the list owns it
                // even if that call throws.
                var monitor = new MonitorInfo { outputInterface = output };
                monitors.Add(monitor);
                OutputDescription outputDescription;
                ThrowOnFailure(((delegate* unmanaged[Stdcall]<nint, OutputDescription*, int>)GetVtableEntry(output, OutputGetDesc))(output, &outputDescription));
                // Desktop coordinates are taken as pixels, so the pixel size equals the bounds
                // size.
                monitor.Bounds = outputDescription.ToRectangle();
                monitor.PixelWidth = monitor.Bounds.Width;
                monitor.PixelHeight = monitor.Bounds.Height;
                // The display at the desktop origin is taken as the primary one.
                monitor.IsPrimary = monitor.Bounds.Left == 0 && monitor.Bounds.Top == 0;
                monitor.Name = outputDescription.DeviceName;
            }

            // An adapter without displays is released and zeroed so it is not released twice; the
            // loop then tries the next index.
            if (monitors.Count == 0)
            {
                Marshal.Release(adapter);
                adapter = System.IntPtr.Zero;
            }
        }

        // The device must live on the same adapter as the outputs it duplicates.
        ThrowOnFailure(CreateD3D11Device(adapter, DriverTypeUnknown, System.IntPtr.Zero, CreateDeviceBgraSupport, System.IntPtr.Zero, 0, SdkVersion, out device, out _, out deviceContext));

        foreach (var monitor in monitors)
        {
            monitor.outputInterface1 = QueryInterface(monitor.outputInterface, Output1InterfaceId);
            monitor.duplicationInterface = this.DuplicateOutput(monitor);
            // Example: displays at (0,0,1920,1080) and (-1280,0,1280,1024) give desktopBounds
            // (-1280,0,3200,1080); the empty default takes the first display's bounds as they are.
            desktopBounds = desktopBounds.IsEmpty ? monitor.Bounds : System.Drawing.Rectangle.Union(desktopBounds, monitor.Bounds);
        }

        // compositeTexture is written only by GPU copies and read by the CPU; stagingTexture is
        // written by the CPU and read by the caller.
        compositeTexture = this.CreateTexture(desktopBounds.Width, desktopBounds.Height, CpuAccessRead);
        stagingTexture = this.CreateTexture(outputWidth, outputHeight, CpuAccessRead | CpuAccessWrite);
        return name;
    }

    /// <summary>
    /// Copies the display's newest image into compositeTexture; nothing when the image has not
    /// changed since the last read. A lost duplication is released and made again on the next read.
    /// </summary>
    private unsafe void ReadMonitor(MonitorInfo monitor)
    {
        // A duplication zeroed after access was lost is rebuilt here; a failure to rebuild throws
        // from DuplicateOutput.
        if (monitor.duplicationInterface == System.IntPtr.Zero)
        {
            monitor.duplicationInterface = this.DuplicateOutput(monitor);
        }

        var duplication = monitor.duplicationInterface;
        FrameInfo info;
        nint resource;
        // A timeout of 0 makes the call return at once, with wait-timeout when the display has no
        // new frame.
        var result = ((delegate* unmanaged[Stdcall]<nint, uint, FrameInfo*, nint*, int>)GetVtableEntry(duplication, DuplicationAcquireNextFrame))(duplication, 0, &info, &resource);

        if (result == DxgiErrorWaitTimeout)
        {
            return;
        }

        // The lost duplication is dropped and ThrowOnFailure then throws, so this read fails and
        // the next one duplicates again; no frame was acquired, so nothing is released.
        if (result == DxgiErrorAccessLost)
        {
            Marshal.Release(duplication);
            monitor.duplicationInterface = System.IntPtr.Zero;
        }

        ThrowOnFailure(result);

        try
        {
            // A frame with only a pointer move carries no new desktop image.
            if (info.LastPresentTime != 0)
            {
                var texture = QueryInterface(resource, Texture2DInterfaceId);

                // The destination offset is the display's position within desktopBounds: with the
                // desktop starting at X -1280, a display at X 0 lands at column 1280. A null box
                // copies the whole source.
                try
                {
                    ((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, uint, nint, uint, void*, void>)GetVtableEntry(deviceContext, ContextCopySubresourceRegion))(
                        deviceContext, compositeTexture, 0, (uint)(monitor.Bounds.X - desktopBounds.X), (uint)(monitor.Bounds.Y - desktopBounds.Y), 0, texture, 0, null);
                }
                finally
                {
                    Marshal.Release(texture);
                }
            }
        }
        finally
        {
            // Every acquired frame is released, even on a pointer-only frame or a failed copy,
            // because the next AcquireNextFrame needs the previous frame released.
            Marshal.Release(resource);
            ((delegate* unmanaged[Stdcall]<nint, int>)GetVtableEntry(duplication, DuplicationReleaseFrame))(duplication);
        }
    }

    /// <summary>
    /// Returns a pointer to outputWidth by outputHeight 32-bit pixels, rows stride bytes apart
    /// (stride can exceed outputWidth × 4), with timestamp in Stopwatch ticks.
    /// </summary>
    public unsafe nint CopyRegion(System.Drawing.Rectangle region, bool includeCursor, out int stride, out long timestamp)
    {
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        // The staging texture is still mapped from the previous call and must be unmapped before
        // being mapped again.
        this.ReleaseFrame();

        foreach (var monitor in monitors)
        {
            // Displays outside the region are not read; their part of compositeTexture keeps older
            // content.
            if (monitor.Bounds.IntersectsWith(region))
            {
                this.TryReadMonitor(monitor);
            }
        }

        var target = this.Map(stagingTexture, MapReadWrite);
        // Set right after mapping so ReleaseFrame unmaps stagingTexture even if a later step
        // throws.
        started = true;
        var source = this.Map(compositeTexture, MapRead);

        try
        {
            // Nearest pixel, sampled at the centre of each output pixel; -1 marks columns and rows
            // outside the displays, which stay black.
            var columns = new int[outputWidth];

            for (var x = 0; x < outputWidth; x++)
            {
                // Example: region X 100, width 1000, outputWidth 500, desktop X 0: x 0 gives 100 +
                // 1000/1000 = 101, x 499 gives 100 + 999000/1000 = 1099. The long arithmetic keeps
                // the product from overflowing.
                var column = region.X + (int)((((2L * x) + 1) * region.Width) / (2L * outputWidth)) - desktopBounds.X;
                columns[x] = column >= 0 && column < desktopBounds.Width ? column : -1;
            }

            for (var y = 0; y < outputHeight; y++)
            {
                var row = region.Y + (int)((((2L * y) + 1) * region.Height) / (2L * outputHeight)) - desktopBounds.Y;
                // Rows are addressed with RowPitch, which can be wider than the visible row.
                var to = (uint*)((byte*)target.Data + ((long)y * target.RowPitch));

                if (row < 0 || row >= desktopBounds.Height)
                {
                    new System.Span<uint>(to, outputWidth).Clear();
                    continue;
                }

                // Only the row index is checked here; columns were already checked when the table
                // was built.
                var from = (uint*)((byte*)source.Data + ((long)row * source.RowPitch));

                for (var x = 0; x < outputWidth; x++)
                {
                    to[x] = columns[x] >= 0 ? from[columns[x]] : 0u;
                }
            }
        }
        finally
        {
            ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)GetVtableEntry(deviceContext, ContextUnmap))(deviceContext, compositeTexture, 0);
        }

        // The pointer is drawn straight into the mapped staging data, after the desktop copy so it
        // is not overwritten.
        if (includeCursor)
        {
            this.DrawCursor((byte*)target.Data, (int)target.RowPitch, region);
        }

        frameCounter++;
        stride = (int)target.RowPitch;
        // The frame's moment is the middle of the copy, as for GDI.
        timestamp = start + ((System.Diagnostics.Stopwatch.GetTimestamp() - start) / 2);
        return target.Data;
    }

    /// <summary>Releases the frame handed out by CopyRegion: the output texture is unmapped.</summary>
    public unsafe void ReleaseFrame()
    {
        // Without a mapped frame this does nothing, so repeated calls are harmless.
        if (!started)
        {
            return;
        }

        started = false;
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)GetVtableEntry(deviceContext, ContextUnmap))(deviceContext, stagingTexture, 0);
    }

    private unsafe nint DuplicateOutput(MonitorInfo monitor)
    {
        nint duplication;
        // The duplication is tied to the device, whose textures the acquired frames are copied
        // from.
        ThrowOnFailure(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)GetVtableEntry(monitor.outputInterface1, Output1DuplicateOutput))(monitor.outputInterface1, device, &duplication));
        return duplication;
    }

    private unsafe nint CreateTexture(int width, int height, uint cpuAccess)
    {
        // One mip level and one array slice make subresource 0 the whole image, which Map and
        // CopySubresourceRegion use.
        var description = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = FormatB8G8R8A8Unorm,
            SampleCount = 1,
            Usage = UsageStaging,
            CpuAccessFlags = cpuAccess,
        };
        nint texture;
        ThrowOnFailure(((delegate* unmanaged[Stdcall]<nint, Texture2DDescription*, void*, nint*, int>)GetVtableEntry(device, DeviceCreateTexture2D))(device, &description, null, &texture));
        return texture;
    }

    private unsafe MappedSubresource Map(nint texture, uint mapType)
    {
        MappedSubresource mapped;
        // With no map flags the call waits until pending GPU copies into the texture have
        // finished.
        ThrowOnFailure(((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, MappedSubresource*, int>)GetVtableEntry(deviceContext, ContextMap))(deviceContext, texture, 0, mapType, 0, &mapped));
        return mapped;
    }

    /// <summary>D3D11_TEXTURE2D_DESC.</summary>
    private struct Texture2DDescription
    {
        /// <summary>
        /// Field order and sizes must match the native structure, since a pointer to it is passed
        /// to CreateTexture2D.
        /// </summary>
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public uint Format;
        public uint SampleCount;
        /// <summary>
        /// SampleQuality, BindFlags and MiscFlags stay zero, which staging textures require.
        /// </summary>
        public uint SampleQuality;
        public uint Usage;
        public uint BindFlags;
        public uint CpuAccessFlags;
        public uint MiscFlags;
    }

    /// <summary>D3D11_MAPPED_SUBRESOURCE.</summary>
    private struct MappedSubresource
    {
        /// <summary>
        /// Data stays valid only while the texture is mapped; RowPitch is the byte distance between
        /// rows.
        /// </summary>
        public nint Data;
        public uint RowPitch;
        public uint DepthPitch;
    }
}
