/*
 * Runs the arithmetic routines and two simple filters on small byte images and compares the
 * results with hand-computed pixels.
 */
using System.Linq;
using BraroTec.PpkCpp.Cuda;
using Xunit;

namespace PpkCpp.Cuda.Tests
{
    public class ArithmeticAndSimpleFilterTests
    {
        [Fact]
        public void BasicClipsOrWrapsAndDividesByZeroToZero()
        {
            CBasic basic = new CBasic();
            byte[] a = { 200, 10 };
            // 200 + 100 clamps to 255 with clipping; without clipping the byte wraps to 300 - 256
            // = 44.
            Assert.Equal(new byte[] { 255, 110 }, Device.Run(a, 2, (s, d, v) => basic.AddScalar(s, d, 100f, true, v)));
            Assert.Equal(new byte[] { 44, 110 }, Device.Run(a, 2, (s, d, v) => basic.AddScalar(s, d, 100f, false, v)));
            using CCudaMemObject divisor = Device.Upload(new byte[] { 50, 0 });
            // 200 / 50 = 4, and dividing by the zero pixel yields 0.
            Assert.Equal(new byte[] { 4, 0 }, Device.Run(a, 2, (s, d, v) => basic.Divide(s, divisor, d, true, v)));
        }

        [Fact]
        public void UsmRaisesTheContrastOfAnEdge()
        {
            byte[] step = Enumerable.Range(0, 24).Select(i => (byte)(i % 8 < 4 ? 50 : 150)).ToArray();
            byte[] output = Device.Run(step, 8, (s, d, v) => new CCudaFilterSimple().Usm(s, d, 1.0, 1.0, v.width, v.height, 1));
            // Indices 11 and 12 are columns 3 and 4 of row 1, on either side of the edge, while
            // columns 0 and 7 must stay flat.
            Assert.True(output[11] < 45 && output[12] > 155);
            Assert.Equal(50, output[8]);
            Assert.Equal(150, output[15]);
        }

        [Fact]
        public void LightCompensationFlattensAGradientOfIllumination()
        {
            byte[] ramp = Enumerable.Range(0, 64).Select(i => (byte)(40 + 10 * (i % 16))).ToArray();
            byte[] output = Device.Run(ramp, 16, (s, d, v) => new CCudaFilterSimple().LightCompensation(s, d, null, 2.0, 0, 0, 100f, 1f, v.width, v.height, 1));
            // Interior columns 4 to 11, away from edge clamping, must come out near 100.
            Assert.True(output.Skip(4).Take(8).All(p => p > 95 && p < 105));
        }
    }
}
