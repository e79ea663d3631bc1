/*
 * Runs single GPU filters on CCudaMemObject buffers, taking width, height and byte count as
 * separate integers instead of a ProcessDescriptor. Gauss and LightCompensation each forward to
 * one native call, with sigma narrowed from double to float. Usm builds on Gauss: it blurs the
 * source into a scratch buffer it owns, then combines the source and the blur into the
 * destination.
 */
using BraroTec.Ppk.CommonImaging;
using System.Runtime.CompilerServices;
using System.Security;

namespace BraroTec.PpkCpp.Cuda
{
    public partial class CCudaFilterSimple
    {
        public unsafe void LightCompensation(CCudaMemObject src, CCudaMemObject dst, CCudaMemObject tmp, double sigma, int order, int blackCompensation, float averagedValue, float strength, int width, int height, int bytecount)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(width, height, bytecount);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.lightCompensationEx(ptr, ptr2, null, (float)sigma, order, blackCompensation, averagedValue, strength, description);
        }

        public unsafe void Gauss(CCudaMemObject src, CCudaMemObject dst, double sigma, int order, int width, int height, int bytecount)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(width, height, bytecount);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.gaussFilter(ptr, ptr2, (float)sigma, order, description);
        }

        /// <summary>
        /// The scratch buffer is sized from src.Size(), so src must be allocated first. If that
        /// allocation fails, the method returns without writing dst and reports nothing.
        /// </summary>
        public unsafe void Usm(CCudaMemObject src, CCudaMemObject dst, double strength, double sigma, int width, int height, int bytecount)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(width, height, bytecount);
            using (CCudaMemObject cCudaMemObject = new CCudaMemObject())
            {
                if (cCudaMemObject.MemAlloc(src.Size()))
                {
                    // The blur uses order 0 and writes only to the scratch buffer, leaving src
                    // intact for the following usmFilter call.
                    Gauss(src, cCudaMemObject, sigma, 0, width, height, bytecount);
                    void* ptr = src.Ptr();
                    void* ptr2 = dst.Ptr();
                    void* ptr3 = cCudaMemObject.Ptr();
                    NativeMethods.usmFilter(ptr, ptr2, ptr3, (float)strength, description);
                    // Release sets the size to zero, so the Release that runs again when the using
                    // block disposes the object finds memsize 0 and does not free a second time.
                    cCudaMemObject.Release();
                }
            }
        }
    }
}
