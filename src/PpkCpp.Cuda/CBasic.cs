/*
 * Runs element-wise arithmetic on GPU image buffers: subtraction with offset and gain, scalar add
 * and multiply, a linear offset-gain mapping, per-pixel multiply and divide, and a weighted sum of
 * two images. Each method takes the same path. It turns the ProcessDescriptor's width, height and
 * value byte size into a CudaProcessDescription, reads the raw device pointers from its
 * CCudaMemObject arguments and passes them to one native kernel. The class keeps no state, so
 * every buffer must already be allocated and filled before a call.
 */
using BraroTec.Ppk.CommonImaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace BraroTec.PpkCpp.Cuda
{
    public class CBasic
    {
        /// <summary>
        /// The two sources and the destination are handed over in that order, with offset before
        /// gain. One description is shared by all three pointers, so they must have the same width,
        /// height and value size.
        /// </summary>
        public unsafe void SubstractWithOffsetAndGain(CCudaMemObject src1, CCudaMemObject src2, CCudaMemObject dst, float offset, float gain, [MarshalAs(UnmanagedType.U1)] bool isClipping, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src1.Ptr();
            void* ptr2 = src2.Ptr();
            void* ptr3 = dst.Ptr();
            NativeMethods.basicSubstractWithOffsetAndGain(ptr, ptr2, ptr3, offset, gain, isClipping, description);
        }

        /// <summary>
        /// The same buffer can be given as src and dst only if the native kernel allows it in
        /// place; nothing here checks or copies.
        /// </summary>
        public unsafe void AddScalar(CCudaMemObject src, CCudaMemObject dst, float scalar, [MarshalAs(UnmanagedType.U1)] bool isClipping, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.basicAddScalar(ptr, ptr2, scalar, isClipping, description);
        }

        public unsafe void MultiplyByScalar(CCudaMemObject src, CCudaMemObject dst, float scalar, [MarshalAs(UnmanagedType.U1)] bool isClipping, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.basicMultiplyByScalar(ptr, ptr2, scalar, isClipping, description);
        }

        /// <summary>
        /// The native call takes offset before gain, the reverse of this method's parameter order.
        /// Reordering either side would silently swap the two values.
        /// </summary>
        public unsafe void LinearOffsetGain(CCudaMemObject src, CCudaMemObject dst, float gain, float offset, [MarshalAs(UnmanagedType.U1)] bool isClipping, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.basicLinearOffsetGain(ptr, ptr2, offset, gain, isClipping, description);
        }

        /// <summary>
        /// Only one description is built, so the multiplier buffer is read with the same dimensions
        /// and value size as src.
        /// </summary>
        public unsafe void Multiply(CCudaMemObject src, CCudaMemObject multiplier, CCudaMemObject dst, [MarshalAs(UnmanagedType.U1)] bool isClipping, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = multiplier.Ptr();
            void* ptr3 = dst.Ptr();
            NativeMethods.basicMultiply(ptr, ptr2, ptr3, isClipping, description);
        }

        /// <summary>
        /// As with Multiply, the divisor buffer is read with the src description. Any handling of
        /// zero divisors is left to the native kernel.
        /// </summary>
        public unsafe void Divide(CCudaMemObject src, CCudaMemObject divisor, CCudaMemObject dst, [MarshalAs(UnmanagedType.U1)] bool isClipping, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = divisor.Ptr();
            void* ptr3 = dst.Ptr();
            NativeMethods.basicDivide(ptr, ptr2, ptr3, isClipping, description);
        }

        /// <summary>
        /// Both weights are forwarded unchanged after the three pointers.
        /// </summary>
        public unsafe void WeightedSum(CCudaMemObject src1, CCudaMemObject src2, CCudaMemObject dst, float weight1, float weight2, [MarshalAs(UnmanagedType.U1)] bool isClipping, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src1.Ptr();
            void* ptr2 = src2.Ptr();
            void* ptr3 = dst.Ptr();
            NativeMethods.basicWeightedSum(ptr, ptr2, ptr3, weight1, weight2, isClipping, description);
        }
    }
}
