/*
 * Declares the Media Foundation attribute store as a COM interface, so managed code can read and
 * write GUID-keyed values on an object it holds only as a pointer. IMFActivate repeats these slots
 * in the same order before its own, and Compare and CopyAllItems take this interface as their
 * argument.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Fenteria;

/// <summary>
/// A store of values keyed by GUID.
/// COM vtable order (mfobjects.h): methods must stay in this exact sequence, since calls bind by slot,
/// not by name. Methods returning int keep the HRESULT; the others throw on failure.
/// </summary>
[ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    /// <summary>
    /// The value is a raw pointer to a PROPVARIANT that the caller owns.
    /// </summary>
    void GetItem(in Guid key, nint value);
    void GetItemType(in Guid key, out int type);
    void CompareItem(in Guid key, nint value, out bool result);
    void Compare(IMFAttributes theirs, int matchType, out bool result);
    /// <summary>
    /// Keeps the HRESULT, so an absent key comes back as a code rather than an exception.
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
    /// <summary>
    /// Pairs with UnlockStore around a run of GetCount and GetItemByIndex calls.
    /// </summary>
    void LockStore();
    void UnlockStore();
    void GetCount(out int count);
    void GetItemByIndex(int index, out Guid key, nint value);
    void CopyAllItems(IMFAttributes destination);
}
