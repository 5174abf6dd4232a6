/*
 * Reinterprets a struct buffer as a run of contiguous elements of another type, so its contents
 * can be read as a span or addressed by index without copying.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal sealed class InlineArrayHelpers
{
    /// <summary>
    /// Builds the span from a reference to the buffer's first element; length is not checked
    /// against the buffer's real size, so the caller keeps it within the element count.
    /// </summary>
    internal static ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<TBuffer, TElement>(
        in TBuffer buffer,
        int length)
    {
        return MemoryMarshal.CreateReadOnlySpan(
            in Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)),
            length);
    }

    /// <summary>
    /// Offsets index elements from the buffer's start and returns that reference, so writes through
    /// it land in the buffer itself.
    /// </summary>
    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(
        ref TBuffer buffer,
        int index)
    {
        return ref Unsafe.Add(
            ref Unsafe.As<TBuffer, TElement>(ref buffer),
            index);
    }
}
