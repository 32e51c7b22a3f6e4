using System.Runtime.InteropServices;

namespace Fenteria;

/// <summary>
/// A block of memory in a sample.
/// COM vtable order (mfobjects.h): methods must stay in this exact sequence, since calls bind by slot,
/// not by name. Methods returning int keep the HRESULT; the others throw on failure.
/// </summary>
[ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    void Lock(out nint data, out int maxLength, out int currentLength);
    void Unlock();
    void GetCurrentLength(out int length);
    void SetCurrentLength(int length);
    void GetMaxLength(out int length);
}
