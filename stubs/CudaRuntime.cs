// Stand-in for the CUDA runtime and the GPU: device memory is host memory, every kernel has ended when it returns.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BraroTec.PpkCpp.Cuda
{
    internal static unsafe partial class NativeMethods
    {
        private static readonly HashSet<nint> allocations = new HashSet<nint>();

        /// <summary>
        /// Zeroes the block, unlike cudaMalloc, whose memory starts uninitialized.
        /// </summary>
        internal static int cudaMalloc(void** devPtr, ulong size)
        {
            lock (allocations)
            {
                *devPtr = NativeMemory.AllocZeroed((nuint)size);
                allocations.Add((nint)(*devPtr));
                return 0;
            }
        }

        internal static int cudaFree(void* devPtr)
        {
            lock (allocations)
            {
                if (!allocations.Remove((nint)devPtr))
                {
                    return 1;
                }
                NativeMemory.Free(devPtr);
                return 0;
            }
        }

        internal static int cudaMemcpy(void* dst, void* src, ulong count, cudaMemcpyKind kind)
        {
            // Ignores kind and copies host memory; the CUDA call uses kind to choose the
            // direction.
            Buffer.MemoryCopy(src, dst, count, count);
            return 0;
        }

        internal static int cudaThreadSynchronize()
        {
            return 0;
        }

        internal static int cudaDeviceReset()
        {
            lock (allocations)
            {
                foreach (nint p in allocations)
                {
                    NativeMemory.Free((void*)p);
                }
                allocations.Clear();
                return 0;
            }
        }
    }
}
