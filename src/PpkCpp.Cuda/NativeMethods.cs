/*
 * Carries out the image routines on the CPU in float. Each imaging entry loads raw pixels,
 * computes a float result and writes it through Store, which rounds and may clamp to the byte or
 * word range. Element type follows byteSize: 1 is byte, 2 is ushort, anything else float. The
 * noise filters pass their result to Finish, which blends it with the input by strength and then
 * clamps. Neighbour reads go through At, which clamps coordinates so borders repeat their
 * outermost pixel, and arrays are row-major with index y * width + x.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BraroTec.PpkCpp.Cuda
{
    internal static unsafe partial class NativeMethods
    {
        internal static CudaProcessDescription GetDescription(int width, int height, int byteSize)
        {
            CudaProcessDescription description = default;
            description.width = width;
            description.height = height;
            description.byteSize = byteSize;
            return description;
        }

        internal static void* AllocateBytes(ulong n)
        {
            return NativeMemory.Alloc((nuint)n);
        }

        internal static void delete(void* p, ulong size)
        {
            NativeMemory.Free(p);
        }

        /// <summary>
        /// These conversions load into float and store with clipping, so narrowing clamps and
        /// rounds: float 300.4 becomes word 300, 70000 becomes 65535 and -5 becomes 0, and word 300
        /// becomes byte 255. A float target keeps the loaded value exactly.
        /// </summary>
        internal static void cuda_CopyByte2Word(byte* src, ushort* dst, int length)
        {
            Store(Load(src, 1, length), dst, 2, true);
        }

        internal static void cuda_CopyByte2Float(byte* src, float* dst, int length)
        {
            Store(Load(src, 1, length), dst, 4, true);
        }

        internal static void cuda_CopyWord2Byte(ushort* src, byte* dst, int length)
        {
            Store(Load(src, 2, length), dst, 1, true);
        }

        internal static void cuda_CopyWord2Float(ushort* src, float* dst, int length)
        {
            Store(Load(src, 2, length), dst, 4, true);
        }

        internal static void cuda_CopyFloat2Byte(float* src, byte* dst, int length)
        {
            Store(Load(src, 4, length), dst, 1, true);
        }

        internal static void cuda_CopyFloat2Word(float* src, ushort* dst, int length)
        {
            Store(Load(src, 4, length), dst, 2, true);
        }

        internal static void basicSubstractWithOffsetAndGain(void* src1, void* src2, void* dst, float offset, float gain, bool isClipping, CudaProcessDescription description)
        {
            // With a = 100, b = 40, offset 10 and gain 2 this gives 140, clamped only when
            // isClipping is set.
            Pixelwise(src1, src2, dst, isClipping, description, (a, b) => (a - b + offset) * gain);
        }

        internal static void basicAddScalar(void* src, void* dst, float scalar, bool isClipping, CudaProcessDescription description)
        {
            // src is passed twice so the two-operand Pixelwise serves a one-operand rule, and b is
            // ignored. Without clipping, bytes wrap: 200 + 100 = 300 is stored as 44.
            Pixelwise(src, src, dst, isClipping, description, (a, b) => a + scalar);
        }

        internal static void basicMultiplyByScalar(void* src, void* dst, float scalar, bool isClipping, CudaProcessDescription description)
        {
            Pixelwise(src, src, dst, isClipping, description, (a, b) => a * scalar);
        }

        internal static void basicLinearOffsetGain(void* src, void* dst, float offset, float gain, bool isClipping, CudaProcessDescription description)
        {
            Pixelwise(src, src, dst, isClipping, description, (a, b) => a * gain + offset);
        }

        internal static void basicMultiply(void* src1, void* src2, void* dst, bool isClipping, CudaProcessDescription description)
        {
            Pixelwise(src1, src2, dst, isClipping, description, (a, b) => a * b);
        }

        internal static void basicDivide(void* src1, void* src2, void* dst, bool isClipping, CudaProcessDescription description)
        {
            // A zero divisor gives 0 rather than infinity or NaN, so 10 / 0 stores 0 while 200 /
            // 50 stores 4.
            Pixelwise(src1, src2, dst, isClipping, description, (a, b) => b == 0f ? 0f : a / b);
        }

        internal static void basicWeightedSum(void* src1, void* src2, void* dst, float weight1, float weight2, bool isClipping, CudaProcessDescription description)
        {
            Pixelwise(src1, src2, dst, isClipping, description, (a, b) => a * weight1 + b * weight2);
        }

        internal static void gaussFilter(void* src, void* dst, float sigma, int order, CudaProcessDescription description)
        {
            // With sigma at or below zero, Gauss returns its input, which turns this into a plain
            // copy.
            Store(Gauss(Load(src, description), description, sigma, order), dst, description.byteSize, true);
        }

        internal static void usmFilter(void* src, void* dst, void* blurred, float strength, CudaProcessDescription description)
        {
            // blurred must already hold the smoothed image, and each pixel moves away from it by
            // strength: 50 with a blurred value of 60 at strength 1 gives 40.
            Pixelwise(src, blurred, dst, true, description, (a, b) => a + strength * (a - b));
        }

        internal static void lightCompensationEx(void* src, void* dst, void* tmp, float sigma, int order, int blackCompensation, float averagedValue, float strength, CudaProcessDescription description)
        {
            float[] v = Load(src, description);
            float[] background = Gauss(v, description, sigma, order);
            // Where the blurred background b exceeds blackCompensation, the pixel is rescaled so
            // that its background maps to averagedValue: with blackCompensation 0, averagedValue
            // 100 and a = b = 70, the result is 100. Where the background is at or below
            // blackCompensation, the pixel keeps its value before the strength blend.
            Finish(v, Combine(v, background, (a, b) => b > blackCompensation ? blackCompensation + (a - blackCompensation) * (averagedValue - blackCompensation) / (b - blackCompensation) : a), strength, dst, description);
        }

        internal static void lutFilter(void* src, void* dst, void* lut, CudaProcessDescription description)
        {
            // The table has 256 entries for byte images and 65536 otherwise, read in the image's
            // element type.
            float[] table = Load(lut, description.byteSize, description.byteSize == 1 ? 256 : 65536);
            // Each pixel is rounded and clamped to 0..65535 before indexing, so a 256-entry table
            // stays in range only because byte pixels cannot exceed 255. A table holding 255 - i
            // maps 10 to 245.
            Store(Array.ConvertAll(Load(src, description), a => table[(int)Math.Clamp(MathF.Round(a), 0f, 65535f)]), dst, description.byteSize, true);
        }

        internal static void medianFilter(void* src, void* dst, float Strength, int BlockRadius, float SigmaBrigthness, CudaProcessDescription description)
        {
            float[] v = Load(src, description);
            // At Strength 0.5, an impulse of 255 whose median is 90 gives 172.5, which MathF.Round
            // stores as 172 because it rounds midpoints to even.
            Finish(v, Median(v, description, BlockRadius), Strength, dst, description);
        }

        internal static void saltAndPepperFilter(void* src, void* dst, float Strength, int BlockRadius, float SigmaBrigthness, CudaProcessDescription description)
        {
            float[] v = Load(src, description);
            // A pixel is replaced only when it differs from its median by more than
            // SigmaBrigthness. With a threshold of 20, a pixel of 75 over a median of 70 stays,
            // while 255 over a median of 90 is replaced.
            Finish(v, Combine(v, Median(v, description, BlockRadius), (a, m) => Math.Abs(a - m) > SigmaBrigthness ? m : a), Strength, dst, description);
        }

        internal static void adaptiveMedianFilter(void* src, void* dst, float Strength, int BlockRadius, float SigmaBrigthness, CudaProcessDescription description)
        {
            float[] v = Load(src, description);
            // The window grows from radius 1 to BlockRadius until its median lies strictly between
            // its minimum and maximum. The pixel is then kept if it also lies strictly inside that
            // range, and otherwise the median is taken. In a flat area no radius qualifies, so the
            // median of the largest window is used, and BlockRadius 0 returns the pixel itself.
            Finish(v, Map(description, (x, y) =>
            {
                for (int r = 1; r <= BlockRadius; r++)
                {
                    float[] w = Window(v, description, x, y, r);
                    float m = w[w.Length / 2];
                    if (w[0] < m && m < w[^1])
                    {
                        float p = v[y * description.width + x];
                        return w[0] < p && p < w[^1] ? p : m;
                    }
                }
                float[] largest = Window(v, description, x, y, BlockRadius);
                return largest[largest.Length / 2];
            }), Strength, dst, description);
        }

        internal static void bilateralFilter(void* src, void* dst, float Strength, int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold, CudaProcessDescription description)
        {
            float[] v = Load(src, description);
            Finish(v, Bilateral(v, v, description, KernelSize, SigmaBrigthness, WeightCountThreshold, WeightThreshold), Strength, dst, description);
        }

        internal static void bilateral2Filter(void* src, void* dst, float Strength, int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold, CudaProcessDescription description, float PreFilterSigma)
        {
            float[] v = Load(src, description);
            // Weights come from a Gauss-smoothed copy, yet the average is still taken over the
            // unsmoothed pixels.
            Finish(v, Bilateral(v, Gauss(v, description, PreFilterSigma, 0), description, KernelSize, SigmaBrigthness, WeightCountThreshold, WeightThreshold), Strength, dst, description);
        }

        internal static void nlmFilter(void* src, void* dst, float Strength, int BlockRadius, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold, CudaProcessDescription description)
        {
            float[] v = Load(src, description);
            Finish(v, Nlm(v, v, description, BlockRadius, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold), Strength, dst, description);
        }

        internal static void nlm2Filter(void* src, void* dst, float Strength, int BlockRadius, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold, CudaProcessDescription description)
        {
            float[] v = Load(src, description);
            // The first pass, blended by Strength, only guides the second pass's patch
            // comparisons. The second pass still averages the original pixels and is blended with
            // them again.
            float[] first = Blend(v, Nlm(v, v, description, BlockRadius, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold), Strength);
            Finish(v, Nlm(v, first, description, BlockRadius, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold), Strength, dst, description);
        }

        internal static void bilateralNlmFilter(void* src, void* dst, float Strength, int BlockRadius, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold, int KernelSize, float SigmaBilateralBrigthness, float PreFilterSigma, float GradientBlurSigma, float BiNlmGradientThreshold, CudaProcessDescription description)
        {
            float[] v = Load(src, description);
            // The gradient of the GradientBlurSigma-smoothed image chooses per pixel: above
            // BiNlmGradientThreshold the bilateral result is used, otherwise the NLM result. Both
            // full images are computed regardless.
            float[] g = Gradient(Gauss(v, description, GradientBlurSigma, 0), description);
            float[] bilateral = Bilateral(v, Gauss(v, description, PreFilterSigma, 0), description, KernelSize, SigmaBilateralBrigthness, WeightCountThreshold, WeightThreshold);
            float[] nlm = Nlm(v, v, description, BlockRadius, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold);
            Finish(v, Enumerable.Range(0, v.Length).Select(i => g[i] > BiNlmGradientThreshold ? bilateral[i] : nlm[i]).ToArray(), Strength, dst, description);
        }

        internal static void locallyCombinedFilter(CudaProcessDescription description, void* src, void* dst, float Strength, int PreMedianSize, float PreGaussSigma, float ThresholdFlat, float ThresholdEdge, int MedianSize, int KernelSize, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            float[] v = Load(src, description);
            // Integer halving turns the size arguments into radii, so PreMedianSize 3 gives a 3 x
            // 3 median. KernelSize likewise becomes the NLM block radius and MedianSize the median
            // radius.
            float[] a = Gradient(Gauss(Median(v, description, PreMedianSize / 2), description, PreGaussSigma, 0), description);
            float[] f = Nlm(v, v, description, KernelSize / 2, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold);
            float[] e = Median(v, description, MedianSize / 2);
            Finish(v, Enumerable.Range(0, v.Length).Select(i =>
            {
                // t rises linearly from 0 at ThresholdFlat to 1 at ThresholdEdge, moving from NLM
                // toward the median. With thresholds 5 and 20, a gradient of 12.5 gives an even
                // mix.
                float t = Math.Clamp((a[i] - ThresholdFlat) / (ThresholdEdge - ThresholdFlat), 0f, 1f);
                return (1f - t) * f[i] + t * e[i];
            }).ToArray(), Strength, dst, description);
        }

        private static float[] Load(void* p, int byteSize, int length)
        {
            float[] v = new float[length];
            for (int i = 0; i < length; i++)
            {
                v[i] = byteSize == 1 ? ((byte*)p)[i] : byteSize == 2 ? ((ushort*)p)[i] : ((float*)p)[i];
            }
            return v;
        }

        private static float[] Load(void* p, CudaProcessDescription description)
        {
            return Load(p, description.byteSize, description.width * description.height);
        }

        private static void Store(float[] v, void* p, int byteSize, bool isClipping)
        {
            for (int i = 0; i < v.Length; i++)
            {
                // MathF.Round sends midpoints to even, so 2.5 becomes 2. Without clipping, the
                // narrowing cast below wraps, so 300 becomes byte 44. A float destination stores
                // v[i] itself, ignoring both rounding and clipping.
                int n = (int)MathF.Round(isClipping ? Math.Clamp(v[i], 0f, byteSize == 1 ? 255f : 65535f) : v[i]);
                if (byteSize == 1)
                {
                    ((byte*)p)[i] = (byte)n;
                }
                else if (byteSize == 2)
                {
                    ((ushort*)p)[i] = (ushort)n;
                }
                else
                {
                    ((float*)p)[i] = v[i];
                }
            }
        }

        private static float[] Combine(float[] a, float[] b, Func<float, float, float> f)
        {
            float[] o = new float[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                o[i] = f(a[i], b[i]);
            }
            return o;
        }

        private static void Pixelwise(void* src1, void* src2, void* dst, bool isClipping, CudaProcessDescription description, Func<float, float, float> f)
        {
            Store(Combine(Load(src1, description), Load(src2, description), f), dst, description.byteSize, isClipping);
        }

        private static float[] Blend(float[] v, float[] result, float strength)
        {
            // Strength 0 keeps the input, 1 takes the result, and values in between interpolate
            // linearly.
            return Combine(v, result, (a, r) => a + strength * (r - a));
        }

        private static void Finish(float[] v, float[] result, float strength, void* dst, CudaProcessDescription description)
        {
            Store(Blend(v, result, strength), dst, description.byteSize, true);
        }

        private static float At(float[] v, CudaProcessDescription d, int x, int y)
        {
            // x = -1 reads column 0 and x = width reads the last column.
            return v[Math.Clamp(y, 0, d.height - 1) * d.width + Math.Clamp(x, 0, d.width - 1)];
        }

        private static float[] Map(CudaProcessDescription d, Func<int, int, float> f)
        {
            float[] o = new float[d.width * d.height];
            for (int y = 0; y < d.height; y++)
            {
                for (int x = 0; x < d.width; x++)
                {
                    o[y * d.width + x] = f(x, y);
                }
            }
            return o;
        }

        private static float[] Gauss(float[] v, CudaProcessDescription d, float sigma, int order)
        {
            if (sigma <= 0f)
            {
                return v;
            }
            // The kernel reaches three sigmas each way, so sigma 1 gives radius 3 and 7 taps.
            int r = (int)MathF.Ceiling(3f * sigma);
            float s2 = sigma * sigma;
            float[] k = Enumerable.Range(-r, 2 * r + 1).Select(i => MathF.Exp(-i * i / (2f * s2))).ToArray();
            float sum = k.Sum();
            for (int i = -r; i <= r; i++)
            {
                // Taps are normalized by the plain Gaussian's sum, then weighted by the first or
                // second derivative factor for order 1 or 2. Any other order keeps plain
                // smoothing.
                k[i + r] *= (order == 1 ? -i / s2 : order == 2 ? (i * i - s2) / (s2 * s2) : 1f) / sum;
            }
            // A horizontal pass and then a vertical pass use the same kernel, so a derivative
            // order applies along both axes.
            float[] rows = Map(d, (x, y) => Enumerable.Range(-r, 2 * r + 1).Sum(i => k[i + r] * At(v, d, x + i, y)));
            return Map(d, (x, y) => Enumerable.Range(-r, 2 * r + 1).Sum(i => k[i + r] * At(rows, d, x, y + i)));
        }

        private static float[] Gradient(float[] g, CudaProcessDescription d)
        {
            // Central differences are combined as a vector length and halved, so a horizontal ramp
            // rising 10 per pixel gives sqrt(20 * 20) / 2 = 10. At the border, clamping repeats
            // the edge pixel, and the same ramp gives 5 there.
            return Map(d, (x, y) => MathF.Sqrt(MathF.Pow(At(g, d, x + 1, y) - At(g, d, x - 1, y), 2f) + MathF.Pow(At(g, d, x, y + 1) - At(g, d, x, y - 1), 2f)) / 2f);
        }

        private static float[] Window(float[] v, CudaProcessDescription d, int x, int y, int r)
        {
            float[] w = new float[(2 * r + 1) * (2 * r + 1)];
            int n = 0;
            for (int j = -r; j <= r; j++)
            {
                for (int i = -r; i <= r; i++)
                {
                    w[n++] = At(v, d, x + i, y + j);
                }
            }
            // After sorting, the minimum is first, the maximum last and the median in the middle,
            // which Median and the adaptive filter rely on.
            Array.Sort(w);
            return w;
        }

        private static float[] Median(float[] v, CudaProcessDescription d, int r)
        {
            // The window has an odd count, so this is the exact middle: index 4 of 9 for r = 1.
            return Map(d, (x, y) => Window(v, d, x, y, r)[(2 * r + 1) * (2 * r + 1) / 2]);
        }

        private static float[] Weighted(float[] v, CudaProcessDescription d, int r, float WeightCountThreshold, float WeightThreshold, Func<int, int, int, int, float> weight)
        {
            return Map(d, (x, y) =>
            {
                // The centre always contributes with weight 1 but does not count toward
                // WeightCountThreshold.
                float sum = v[y * d.width + x];
                float weights = 1f;
                int count = 0;
                for (int j = -r; j <= r; j++)
                {
                    for (int i = -r; i <= r; i++)
                    {
                        if (i == 0 && j == 0)
                        {
                            continue;
                        }
                        float w = weight(x, y, i, j);
                        // A neighbour below WeightThreshold adds neither weight nor count.
                        if (w >= WeightThreshold)
                        {
                            sum += w * At(v, d, x + i, y + j);
                            weights += w;
                            count++;
                        }
                    }
                }
                // Too few qualifying neighbours leave the pixel as it is: radius 2 has only 24
                // neighbours, so a count threshold of 25 is never met. The weights read the guide,
                // but the average always uses v.
                return count < WeightCountThreshold ? v[y * d.width + x] : sum / weights;
            });
        }

        private static float[] Bilateral(float[] v, float[] g, CudaProcessDescription d, int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            // Half the kernel size is both the window radius and the spatial sigma, so KernelSize
            // 5 gives 2.
            int r = KernelSize / 2;
            return Weighted(v, d, r, WeightCountThreshold, WeightThreshold, (x, y, i, j) =>
            {
                float b = At(g, d, x + i, y + j) - At(g, d, x, y);
                // A neighbour one step away that differs by SigmaBrigthness, at radius 2, gets
                // exp(-1/8 - 1/2), about 0.54.
                return MathF.Exp(-(i * i + j * j) / (2f * r * r) - b * b / (2f * SigmaBrigthness * SigmaBrigthness));
            });
        }

        private static float[] Nlm(float[] v, float[] g, CudaProcessDescription d, int BlockRadius, int WindowRadius, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            int n = (2 * BlockRadius + 1) * (2 * BlockRadius + 1);
            return Weighted(v, d, WindowRadius, WeightCountThreshold, WeightThreshold, (x, y, i, j) =>
            {
                float D = 0f;
                for (int b = -BlockRadius; b <= BlockRadius; b++)
                {
                    for (int a = -BlockRadius; a <= BlockRadius; a++)
                    {
                        float diff = At(g, d, x + i + a, y + j + b) - At(g, d, x + a, y + b);
                        D += diff * diff;
                    }
                }
                // Dividing by n turns the summed squared patch difference into a mean. A mean
                // equal to SigmaBrigthness squared gives exp(-1), about 0.37, and identical
                // patches give 1, so a WeightThreshold above 1 rejects every neighbour.
                return MathF.Exp(-D / n / (SigmaBrigthness * SigmaBrigthness));
            });
        }
    }
}
