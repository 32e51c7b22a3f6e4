/*
 * Declares the Media Foundation source reader COM interface so managed code can select streams,
 * set media types and pull samples. Members must stay in this order, because COM calls are
 * dispatched by vtable slot position.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Fenteria;

/// <summary>
/// Being IUnknown-based, QueryInterface, AddRef and Release occupy the slots ahead of these
/// methods.
/// </summary>
[ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSourceReader
{
    /// <summary>
    /// PreserveSig members return the raw HRESULT, which callers must check themselves.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetStreamSelection(int stream, out bool selected);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetStreamSelection(int stream, bool selected);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetNativeMediaType(int stream, int index, out IMFMediaType type);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetCurrentMediaType(int stream, out IMFMediaType type);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetCurrentMediaType(int stream, nint reserved, IMFMediaType type);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetCurrentPosition(in Guid timeFormat, nint position);

    /// <summary>
    /// Without PreserveSig, a failing HRESULT is thrown as an exception instead of returned.
    /// </summary>
    void ReadSample(int stream, int control, out int actualStream, out int flags, out long timestamp, out IMFSample sample);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Flush(int stream);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetServiceForStream(int stream, in Guid service, in Guid iid, out nint obj);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetPresentationAttribute(int stream, in Guid attribute, nint value);
}
