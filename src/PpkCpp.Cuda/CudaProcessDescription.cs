/*
 * Holds the width, height and byte size passed by value to the native filter calls, in a fixed
 * 36-byte sequential layout.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 36), UnsafeValueType, NativeCppClass]
internal struct CudaProcessDescription
{
    internal int width;

    internal int height;

    internal int byteSize;
}
