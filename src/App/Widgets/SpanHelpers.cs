/*
 * Reinterprets a reference to one type as a reference to another, then offsets it by index
 * elements.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Widgets;

// Flat-array view access without unsafe code.
internal sealed class SpanHelpers
{
    internal static ref TElement ElementAt<TSource, TElement>(ref TSource source, int index)
    {
        return ref Unsafe.Add<TElement>(ref Unsafe.As<TSource, TElement>(ref source), index);
    }
}
