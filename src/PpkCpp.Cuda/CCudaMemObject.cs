/*
 * Owns one block of CUDA device memory and records its size, pixel format and pixel count.
 * MemAlloc must succeed before Ptr or any copy is useful. Release and Dispose free the block once,
 * and the copies move memsize bytes between host and device or between two device objects.
 * PixelFormat and PixelLength are public fields that callers set themselves; CopyCuda2Cuda relies
 * on them to pick a plain copy or a format-converting kernel.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace BraroTec.PpkCpp.Cuda
{
    public class CCudaMemObject : IDisposable
    {
        /// <summary>
        /// Raw device pointer from cudaMalloc, null until a successful MemAlloc.
        /// </summary>
        private unsafe void* ptr;

        /// <summary>
        /// Byte size of the allocation. Release uses a zero value to skip freeing.
        /// </summary>
        private int memsize;

        public int PixelLength;

        public CUDA_VAR PixelFormat;

        public unsafe CCudaMemObject()
        {
            ptr = null;
            memsize = 0;
        }

        private void Destroy()
        {
            Release();
        }

        /// <summary>
        /// On failure, meaning cudaMalloc returns a non-zero error code, ptr and memsize keep their
        /// earlier values.
        /// </summary>
        public unsafe bool MemAlloc(int size)
        {
            void* ptr;
            if (NativeMethods.cudaMalloc(&ptr, (ulong)size) != 0)
            {
                return false;
            }
            this.ptr = ptr;
            memsize = size;
            return true;
        }

        public unsafe void Release()
        {
            // Both conditions must hold before cudaFree runs. Zeroing memsize afterward makes a
            // repeated Release, for example through Dispose, a no-op.
            if (ptr != null && memsize != 0)
            {
                NativeMethods.cudaFree(ptr);
            }
            memsize = 0;
        }

        public int Size()
        {
            return memsize;
        }

        public unsafe void* Ptr()
        {
            return ptr;
        }

        /// <summary>
        /// Copies exactly memsize bytes, so the host buffer at src must hold at least that many.
        /// </summary>
        public unsafe void CopyHost2Cuda(void* src)
        {
            if (ptr != null)
            {
                NativeMethods.cudaMemcpy(ptr, src, (ulong)memsize, cudaMemcpyKind.cudaMemcpyHostToDevice);
            }
        }

        /// <summary>
        /// The host buffer at dst must have room for memsize bytes.
        /// </summary>
        public unsafe void CopyCuda2Host(void* dst)
        {
            if (ptr != null)
            {
                NativeMethods.cudaMemcpy(dst, ptr, (ulong)memsize, cudaMemcpyKind.cudaMemcpyDeviceToHost);
            }
        }

        /// <summary>
        /// Only this object's pointer is checked. The dst buffer is written without a size or null
        /// test.
        /// </summary>
        public unsafe void CopyCuda2Cuda(CCudaMemObject dst)
        {
            if (ptr != null)
            {
                void* ptr2 = dst.Ptr();
                CUDA_VAR pixelFormat = PixelFormat;
                CUDA_VAR pixelFormat2 = dst.PixelFormat;
                if (pixelFormat == pixelFormat2)
                {
                    // With equal formats this is a raw byte copy of this object's memsize bytes.
                    NativeMethods.cudaMemcpy(ptr2, ptr, (ulong)memsize, cudaMemcpyKind.cudaMemcpyDeviceToDevice);
                }
                else
                {
                    // Conversions count PixelLength elements of the source. For example, a WORD
                    // source with a BYTE destination runs cuda_CopyWord2Byte over PixelLength
                    // values. Format pairs not listed fall through and copy nothing.
                    switch (pixelFormat2)
                    {
                        case CUDA_VAR.CUDA_BYTE:
                            if (pixelFormat == CUDA_VAR.CUDA_WORD)
                            {
                                NativeMethods.cuda_CopyWord2Byte((ushort*)ptr, (byte*)ptr2, PixelLength);
                            }
                            else if (pixelFormat == CUDA_VAR.CUDA_FLOAT)
                            {
                                NativeMethods.cuda_CopyFloat2Byte((float*)ptr, (byte*)ptr2, PixelLength);
                            }
                            break;
                        case CUDA_VAR.CUDA_WORD:
                            if (pixelFormat == CUDA_VAR.CUDA_BYTE)
                            {
                                NativeMethods.cuda_CopyByte2Word((byte*)ptr, (ushort*)ptr2, PixelLength);
                            }
                            else if (pixelFormat == CUDA_VAR.CUDA_FLOAT)
                            {
                                NativeMethods.cuda_CopyFloat2Word((float*)ptr, (ushort*)ptr2, PixelLength);
                            }
                            break;
                        case CUDA_VAR.CUDA_FLOAT:
                            if (pixelFormat == CUDA_VAR.CUDA_BYTE)
                            {
                                NativeMethods.cuda_CopyByte2Float((byte*)ptr, (float*)ptr2, PixelLength);
                            }
                            else if (pixelFormat == CUDA_VAR.CUDA_WORD)
                            {
                                NativeMethods.cuda_CopyWord2Float((ushort*)ptr, (float*)ptr2, PixelLength);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Device memory is freed only on the disposing path, through Destroy and then Release.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
