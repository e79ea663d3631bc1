/*
 * Runs GPU noise-reduction and sharpening filters on CCudaMemObject buffers described by a
 * ProcessDescriptor. Each method builds a CudaProcessDescription from the descriptor's width,
 * height and value byte size, takes the source and destination device pointers, and makes one
 * native call. Usm is the exception: it makes two calls in order, a Gaussian blur into the
 * caller's tmp buffer and then an unsharp mask that reads both the source and that blur. The class
 * holds no state, so buffer allocation and lifetime stay with the caller.
 */
using BraroTec.Ppk.CommonImaging;
using System.Runtime.CompilerServices;

namespace BraroTec.PpkCpp.Cuda
{
    public class CNoiseFilters
    {
        /// <summary>
        /// The lut pointer is passed straight to the native filter. Its memory and length must suit
        /// the value byte size given in the descriptor.
        /// </summary>
        public unsafe void Lut(CCudaMemObject src, CCudaMemObject dst, void* lut, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.lutFilter(ptr, ptr2, lut, description);
        }

        /// <summary>
        /// Sigma is already a float here, so it is forwarded unconverted along with the order.
        /// </summary>
        public unsafe void Gauss(CCudaMemObject src, CCudaMemObject dst, CCudaMemObject tmp, float sigma, int order, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.gaussFilter(ptr, ptr2, sigma, order, description);
        }

        /// <summary>
        /// The tmp buffer must be allocated with at least the source's size because the blur writes
        /// into it. Its old contents are overwritten.
        /// </summary>
        public unsafe void Usm(CCudaMemObject src, CCudaMemObject dst, CCudaMemObject tmp, float sigma, float strength, ProcessDescriptor var)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            void* ptr3 = tmp.Ptr();
            // The blur must finish before usmFilter reads tmp, so these two calls must stay in
            // this order.
            NativeMethods.gaussFilter(ptr, ptr3, sigma, 0, description);
            NativeMethods.usmFilter(ptr, ptr2, ptr3, strength, description);
        }

        /// <summary>
        /// Strength, BlockRadius and SigmaBrigthness are forwarded in that order. Median and
        /// AdaptiveMedian take the same three values with the same order.
        /// </summary>
        public unsafe void SaltAndPepper(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int BlockRadius, float SigmaBrigthness)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.saltAndPepperFilter(ptr, ptr2, Strength, BlockRadius, SigmaBrigthness, description);
        }

        public unsafe void Median(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int BlockRadius, float SigmaBrigthness)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.medianFilter(ptr, ptr2, Strength, BlockRadius, SigmaBrigthness, description);
        }

        public unsafe void AdaptiveMedian(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int BlockRadius, float SigmaBrigthness)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.adaptiveMedianFilter(ptr, ptr2, Strength, BlockRadius, SigmaBrigthness, description);
        }

        /// <summary>
        /// The native call receives KernelSize where the median-style filters receive a block
        /// radius, followed by the two weight thresholds.
        /// </summary>
        public unsafe void Bilateral(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.bilateralFilter(ptr, ptr2, Strength, KernelSize, SigmaBrigthness, WeightCountThreshold, WeightThreshold, description);
        }

        /// <summary>
        /// The native signature takes the description before PreFilterSigma, unlike the other calls
        /// here, where the description comes last.
        /// </summary>
        public unsafe void Bilateral2(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold, float PreFilterSigma)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.bilateral2Filter(ptr, ptr2, Strength, KernelSize, SigmaBrigthness, WeightCountThreshold, WeightThreshold, description, PreFilterSigma);
        }

        /// <summary>
        /// BlockRadius and WindowRadius are forwarded as separate integers, ahead of the brightness
        /// sigma and the two weight thresholds.
        /// </summary>
        public unsafe void NLM(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int BlockRadius, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.nlmFilter(ptr, ptr2, Strength, BlockRadius, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold, description);
        }

        /// <summary>
        /// Takes the same arguments in the same order as NLM but calls a different native kernel.
        /// </summary>
        public unsafe void NLM2(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int BlockRadius, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.nlm2Filter(ptr, ptr2, Strength, BlockRadius, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold, description);
        }

        /// <summary>
        /// All fourteen tuning values are forwarded positionally. Inserting or reordering one here
        /// must match the native signature exactly.
        /// </summary>
        public unsafe void BilateralNLM(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int BlockRadius, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold, int KernelSize, float SigmaBilateralBrigthness, float PreFilterSigma, float GradientBlurSigma, float BiNlmGradientThreshold)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.bilateralNlmFilter(ptr, ptr2, Strength, BlockRadius, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold, KernelSize, SigmaBilateralBrigthness, PreFilterSigma, GradientBlurSigma, BiNlmGradientThreshold, description);
        }

        /// <summary>
        /// The native call takes the description first, then the pointers and the tuning values in
        /// this method's parameter order.
        /// </summary>
        public unsafe void LocallyCombined(CCudaMemObject src, CCudaMemObject dst, ProcessDescriptor var, float Strength, int PreMedianSize, float PreGaussSigma, float ThresholdFlat, float ThresholdEdge, int MedianSize, int KernelSize, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            CudaProcessDescription description = NativeMethods.GetDescription(var.width, var.height, var.variableByteSize);
            void* ptr = src.Ptr();
            void* ptr2 = dst.Ptr();
            NativeMethods.locallyCombinedFilter(description, ptr, ptr2, Strength, PreMedianSize, PreGaussSigma, ThresholdFlat, ThresholdEdge, MedianSize, KernelSize, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold);
        }
    }
}
