/*
 * Declares the Media Foundation sample interface for COM interop, in native slot order. The
 * attribute store's methods come first, then the sample's own. Those give the sample's time,
 * duration and flags and manage the media buffers that hold the frame data. GetBufferByIndex and
 * three attribute getters return the HRESULT. The other methods throw when the native call fails.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Fenteria;

/// <summary>
/// A media sample (one video frame): IMFAttributes' slots, then its own.
/// COM vtable order (mfobjects.h): methods must stay in this exact sequence, since calls bind by slot,
/// not by name. Methods returning int keep the HRESULT; the others throw on failure.
/// </summary>
[ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    void GetItem(in Guid key, nint value);
    void GetItemType(in Guid key, out int type);
    void CompareItem(in Guid key, nint value, out bool result);
    void Compare(IMFAttributes theirs, int matchType, out bool result);
    /// <summary>
    /// Media Foundation attributes are unsigned; they come back here as signed values of the same
    /// bits.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetUINT32(in Guid key, out int value);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetUINT64(in Guid key, out long value);
    void GetDouble(in Guid key, out double value);
    void GetGUID(in Guid key, out Guid value);
    void GetStringLength(in Guid key, out int length);
    void GetString(in Guid key, nint buffer, int size, out int length);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetAllocatedString(in Guid key, out nint value, out int length);
    void GetBlobSize(in Guid key, out int size);
    void GetBlob(in Guid key, nint buffer, int size, out int length);
    void GetAllocatedBlob(in Guid key, out nint buffer, out int size);
    void GetUnknown(in Guid key, in Guid iid, out nint value);
    void SetItem(in Guid key, nint value);
    void DeleteItem(in Guid key);
    void DeleteAllItems();
    void SetUINT32(in Guid key, int value);
    void SetUINT64(in Guid key, long value);
    void SetDouble(in Guid key, double value);
    void SetGUID(in Guid key, in Guid value);
    void SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    void SetBlob(in Guid key, byte[] buffer, int size);
    void SetUnknown(in Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
    void LockStore();
    void UnlockStore();
    void GetCount(out int count);
    void GetItemByIndex(int index, out Guid key, nint value);
    void CopyAllItems(IMFAttributes destination);

    /// <summary>
    /// The sample's own methods start here, after the attribute slots.
    /// </summary>
    void GetSampleFlags(out int flags);
    void SetSampleFlags(int flags);
    /// <summary>
    /// Sample times and durations are in 100-nanosecond units, as Media Foundation uses.
    /// </summary>
    void GetSampleTime(out long time);
    void SetSampleTime(long time);
    void GetSampleDuration(out long duration);
    void SetSampleDuration(long duration);
    /// <summary>
    /// A sample can hold several buffers; GetBufferByIndex takes indexes from 0 to this count minus
    /// one.
    /// </summary>
    void GetBufferCount(out int count);
    /// <summary>
    /// The HRESULT is returned, so an index out of range is a code to test rather than an
    /// exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
    /// <summary>
    /// Gives one buffer with all the sample's data, copying when the sample holds more than one
    /// buffer.
    /// </summary>
    void ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    void AddBuffer(IMFMediaBuffer buffer);
    void RemoveBufferByIndex(int index);
    void RemoveAllBuffers();
    /// <summary>
    /// The total is the sum of the current lengths of all buffers, in bytes.
    /// </summary>
    void GetTotalLength(out int length);
    void CopyToBuffer(IMFMediaBuffer buffer);
}
