/*
 * Helpers that move typed arrays into and out of device buffers and run a byte-image job on fresh
 * source and destination buffers.
 */
using System;
using BraroTec.Ppk.CommonImaging;
using BraroTec.PpkCpp.Cuda;

namespace PpkCpp.Cuda.Tests
{
    internal static unsafe class Device
    {
        internal static CCudaMemObject Upload<T>(T[] pixels) where T : unmanaged
        {
            CCudaMemObject mem = new CCudaMemObject();
            mem.MemAlloc(pixels.Length * sizeof(T));
            mem.PixelLength = pixels.Length;
            // The format follows element size alone: 1 is byte, 2 is word, anything else float.
            mem.PixelFormat = sizeof(T) == 1 ? CUDA_VAR.CUDA_BYTE : sizeof(T) == 2 ? CUDA_VAR.CUDA_WORD : CUDA_VAR.CUDA_FLOAT;
            fixed (T* p = pixels)
            {
                mem.CopyHost2Cuda(p);
            }
            return mem;
        }

        internal static T[] Download<T>(CCudaMemObject mem) where T : unmanaged
        {
            // The element count assumes Size() reports bytes, matching the count given to MemAlloc
            // in Upload.
            T[] pixels = new T[mem.Size() / sizeof(T)];
            fixed (T* p = pixels)
            {
                mem.CopyCuda2Host(p);
            }
            return pixels;
        }

        // Runs job on a byte image of the given width and returns what it wrote into dst.
        internal static byte[] Run(byte[] image, int width, Action<CCudaMemObject, CCudaMemObject, ProcessDescriptor> job)
        {
            using (CCudaMemObject src = Upload(image))
            using (CCudaMemObject dst = Upload(new byte[image.Length]))
            {
                // Height uses integer division, so a trailing partial row falls outside the
                // description. dst starts zeroed, so any pixel the job leaves unwritten reads back
                // as 0.
                job(src, dst, new ProcessDescriptor { width = width, height = image.Length / width, variableByteSize = 1 });
                return Download<byte>(dst);
            }
        }
    }
}
