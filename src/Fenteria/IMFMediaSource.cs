using System.Runtime.InteropServices;

namespace Fenteria;

/// <summary>
/// A media source (a camera): IMFMediaEventGenerator's slots, then its own.
/// COM vtable order (mfidl.h): methods must stay in this exact sequence, since calls bind by slot,
/// not by name. Methods returning int keep the HRESULT; the others throw on failure.
/// </summary>
[ComImport, Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaSource
{
    void GetEvent(int flags, out nint mediaEvent);
    void BeginGetEvent(nint callback, [MarshalAs(UnmanagedType.IUnknown)] object state);
    void EndGetEvent(nint result, out nint mediaEvent);
    void QueueEvent(int type, in Guid extendedType, int status, nint value);

    void GetCharacteristics(out int characteristics);
    void CreatePresentationDescriptor(out nint descriptor);
    void Start(nint descriptor, nint timeFormat, nint startPosition);
    void Stop();
    void Pause();
    void Shutdown();
}
