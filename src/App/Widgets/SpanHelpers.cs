using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Widgets;

// Flat-array view access without unsafe code.
internal sealed class SpanHelpers
{
    /// <summary>
    /// Reinterprets a readonly reference to TSource as length TElements. The caller must make sure
    /// that much memory lies behind the buffer.
    /// </summary>
    internal static ReadOnlySpan<TElement> AsReadOnlySpan<TSource, TElement>(in TSource buffer, int length)
    {
        return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TSource, TElement>(ref Unsafe.AsRef(in buffer)), length);
    }

    /// <summary>
    /// No bounds check is made on index.
    /// </summary>
    internal static ref TElement ElementAt<TSource, TElement>(ref TSource source, int index)
    {
        return ref Unsafe.Add<TElement>(ref Unsafe.As<TSource, TElement>(ref source), index);
    }
}
