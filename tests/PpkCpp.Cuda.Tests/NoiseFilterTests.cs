/*
 * Checks the noise filters on synthetic byte images. The median variants run against an impulse
 * and the edge-preserving filters against a noisy step, alongside checks of the neighbour
 * thresholds and the lookup table.
 */
using System;
using System.Linq;
using BraroTec.Ppk.CommonImaging;
using BraroTec.PpkCpp.Cuda;
using Xunit;

namespace PpkCpp.Cuda.Tests
{
    public class NoiseFilterTests
    {
        // 5 x 5 ramp with an impulse (255) at the centre and a pixel 5 above the ramp at (1, 1).
        private static readonly byte[] Ramp = Enumerable.Range(0, 25).Select(i => (byte)(i == 12 ? 255 : i == 6 ? 75 : 50 + 10 * (i % 5 + i / 5))).ToArray();

        // 8 x 8 step edge from 50 to 200, with noise of up to 8 either way.
        private static readonly byte[] Step = Enumerable.Range(0, 64).Select(i => (byte)((i % 8 < 4 ? 50 : 200) + (i * 7 % 17) - 8)).ToArray();

        private readonly CNoiseFilters filters = new CNoiseFilters();

        [Fact]
        public void MedianFamilyRemovesAnImpulse()
        {
            byte[] median = Device.Run(Ramp, 5, (s, d, v) => filters.Median(s, d, v, 1f, 1, 0f));
            byte[] saltAndPepper = Device.Run(Ramp, 5, (s, d, v) => filters.SaltAndPepper(s, d, v, 1f, 1, 20f));
            byte[] adaptive = Device.Run(Ramp, 5, (s, d, v) => filters.AdaptiveMedian(s, d, v, 1f, 2, 0f));
            byte[] half = Device.Run(Ramp, 5, (s, d, v) => filters.Median(s, d, v, 0.5f, 1, 0f));
            // The centre's 3 x 3 window sorts to 75, 80, 80, 90, 90, 100, 100, 110, 255, giving a
            // median of 90. Around (1, 1) the median is 70, and only the plain median adopts it,
            // since 75 lies within 20 of it and strictly inside its window's range.
            Assert.Equal(new byte[] { 90, 70 }, new[] { median[12], median[6] });
            Assert.Equal(new byte[] { 90, 75 }, new[] { saltAndPepper[12], saltAndPepper[6] });
            Assert.Equal(new byte[] { 90, 75 }, new[] { adaptive[12], adaptive[6] });
            // 255 + 0.5 * (90 - 255) = 172.5, which gives 172 or 173 depending on midpoint
            // rounding.
            Assert.InRange(half[12], 172, 173);
        }

        /// <summary>
        /// Each entry pairs a name for the failure message with a filter call on the shared Step
        /// image.
        /// </summary>
        public static TheoryData<string, Action<CNoiseFilters, CCudaMemObject, CCudaMemObject, ProcessDescriptor>> EdgePreservingFilters = new TheoryData<string, Action<CNoiseFilters, CCudaMemObject, CCudaMemObject, ProcessDescriptor>>
        {
            { "Bilateral", (f, s, d, v) => f.Bilateral(s, d, v, 1f, 5, 20f, 0f, 0f) },
            { "Bilateral2", (f, s, d, v) => f.Bilateral2(s, d, v, 1f, 5, 20f, 0f, 0f, 1f) },
            { "NLM", (f, s, d, v) => f.NLM(s, d, v, 1f, 1, 3, 20f, 0f, 0f) },
            { "NLM2", (f, s, d, v) => f.NLM2(s, d, v, 1f, 1, 3, 20f, 0f, 0f) },
            { "BilateralNLM", (f, s, d, v) => f.BilateralNLM(s, d, v, 1f, 1, 3, 20f, 0f, 0f, 5, 20f, 1f, 1f, 20f) },
            { "LocallyCombined", (f, s, d, v) => f.LocallyCombined(s, d, v, 1f, 3, 1f, 5f, 20f, 3, 3, 3, 20f, 0f, 0f) },
        };

        [Theory]
        [MemberData(nameof(EdgePreservingFilters))]
        public void KeepsAStepEdgeAndSmoothsFlatNoise(string name, Action<CNoiseFilters, CCudaMemObject, CCudaMemObject, ProcessDescriptor> filter)
        {
            byte[] output = Device.Run(Step, 8, (s, d, v) => filter(filters, s, d, v));
            // Each pixel must come within 4 of its clean level, except the two columns beside the
            // edge, which may be off by 15.
            Assert.True(Enumerable.Range(0, 64).All(i => Math.Abs(output[i] - (i % 8 < 4 ? 50 : 200)) <= (i % 8 == 3 || i % 8 == 4 ? 15 : 4)), name + ": " + string.Join(",", output));
        }

        [Fact]
        public void WeightThresholdsLeaveAPixelWithTooFewNeighboursAsItIs()
        {
            // A 5-pixel kernel has 24 neighbours, so a count threshold of 25 cannot be met. NLM
            // weights never exceed 1, so a threshold of 1.1 leaves only the centre.
            Assert.Equal(Step, Device.Run(Step, 8, (s, d, v) => filters.Bilateral(s, d, v, 1f, 5, 20f, 25f, 0f)));
            Assert.Equal(Step, Device.Run(Step, 8, (s, d, v) => filters.NLM(s, d, v, 1f, 1, 3, 20f, 0f, 1.1f)));
        }

        [Fact]
        public unsafe void LutMapsEachPixelThroughTheTable()
        {
            byte[] table = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
            fixed (byte* lut = table)
            {
                // A fixed local cannot be captured by a lambda, so the pointer is copied. The
                // table stays pinned until the block ends, which covers the Run call.
                byte* p = lut;
                // The inverted table maps 0, 10 and 255 to 255, 245 and 0.
                Assert.Equal(new byte[] { 255, 245, 0 }, Device.Run(new byte[] { 0, 10, 255 }, 3, (s, d, v) => filters.Lut(s, d, p, v)));
            }
        }
    }
}
