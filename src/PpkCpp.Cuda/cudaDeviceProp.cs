/*
 * Mirrors the fields of the CUDA runtime's device-properties record, so native code can fill them
 * for a chosen device. The constructor allocates native buffers for the array-valued fields, and
 * Dispose releases them through FreeArrays, which also nulls the pointers. Scalar fields stay at
 * their defaults until something writes them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BraroTec.PpkCpp.Cuda
{
    public class cudaDeviceProp : IDisposable
    {
        public unsafe byte* name;

        public ulong totalGlobalMem;

        public ulong sharedMemPerBlock;

        public int regsPerBlock;

        public int warpSize;

        public ulong memPitch;

        public int maxThreadsPerBlock;

        public unsafe int* maxThreadsDim;

        public unsafe int* maxGridSize;

        public int clockRate;

        public ulong totalConstMem;

        public int major;

        public int minor;

        public ulong textureAlignment;

        public int deviceOverlap;

        public int multiProcessorCount;

        public int kernelExecTimeoutEnabled;

        public int integrated;

        public int canMapHostMemory;

        public int computeMode;

        public unsafe int* __cudaReserved;

        public ulong amountOfFreeMemory;

        public ulong amountOfTotalMemory;

        public int driverVersion;

        public int runtimeVersion;

        public unsafe cudaDeviceProp()
        {
            // Sizes: 256 bytes for the name, 12 bytes each (three ints) for the thread and grid
            // dimensions, and 144 bytes (36 ints) for the reserved area.
            name = (byte*)NativeMethods.AllocateBytes(256uL);
            maxThreadsDim = (int*)NativeMethods.AllocateBytes(12uL);
            maxGridSize = (int*)NativeMethods.AllocateBytes(12uL);
            __cudaReserved = (int*)NativeMethods.AllocateBytes(144uL);
        }

        private unsafe void FreeArrays()
        {
            // Each buffer is released with the same allocator family that created it in the
            // constructor.
            NativeMethods.delete(name, 1uL);
            NativeMethods.delete(maxThreadsDim, 4uL);
            NativeMethods.delete(maxGridSize, 4uL);
            NativeMethods.delete(__cudaReserved, 4uL);
            // The pointers are nulled so no released native buffer is reachable through this
            // object.
            name = null;
            maxThreadsDim = null;
            maxGridSize = null;
            __cudaReserved = null;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                FreeArrays();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
