using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Fenteria;

/// <summary>
/// A buffer of image rows, reached from IMFMediaBuffer.
/// COM vtable order (mfobjects.h): methods must stay in this exact sequence, since calls bind by slot,
/// not by name. Methods returning int keep the HRESULT; the others throw on failure.
/// </summary>
[ComImport, Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMF2DBuffer
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Lock2D(out nint scanline0, out int pitch);
    void Unlock2D();
    void GetScanline0AndPitch(out nint scanline0, out int pitch);
    void IsContiguousFormat(out bool contiguous);
    void GetContiguousLength(out int length);
    void ContiguousCopyTo(nint destination, int size);
    void ContiguousCopyFrom(nint source, int size);
}
