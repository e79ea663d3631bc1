/*
 * Checks device buffer copies: same-format copies, conversions between byte, word and float with
 * clamping and rounding, copying from an unallocated buffer, and disposing device properties
 * twice.
 */
using BraroTec.PpkCpp.Cuda;
using Xunit;

namespace PpkCpp.Cuda.Tests
{
    public class MemoryTests
    {
        [Fact]
        public void UploadDownloadAndSameFormatCopy()
        {
            byte[] image = { 1, 2, 3, 250 };
            using CCudaMemObject src = Device.Upload(image);
            using CCudaMemObject dst = Device.Upload(new byte[4]);
            // A same-format copy must reproduce the bytes and leave the source intact.
            src.CopyCuda2Cuda(dst);
            Assert.Equal(image, Device.Download<byte>(src));
            Assert.Equal(image, Device.Download<byte>(dst));
        }

        [Fact]
        public void CopyBetweenFormatsKeepsValuesAndClampsIntoNarrowerTypes()
        {
            using CCudaMemObject floats = Device.Upload(new float[] { -5f, 1.6f, 300.4f, 70000f });
            using CCudaMemObject words = Device.Upload(new ushort[4]);
            using CCudaMemObject bytes = Device.Upload(new byte[4]);
            using CCudaMemObject direct = Device.Upload(new byte[4]);
            using CCudaMemObject back = Device.Upload(new float[4]);
            floats.CopyCuda2Cuda(words);
            // -5 and 70000 clamp to 0 and 65535, 1.6 rounds to 2, and 300.4 rounds to 300.
            Assert.Equal(new ushort[] { 0, 2, 300, 65535 }, Device.Download<ushort>(words));
            words.CopyCuda2Cuda(back);
            Assert.Equal(new float[] { 0f, 2f, 300f, 65535f }, Device.Download<float>(back));
            // Narrowing to bytes clamps 300 and 65535 to 255, while the widening copies that
            // follow keep values exactly.
            words.CopyCuda2Cuda(bytes);
            Assert.Equal(new byte[] { 0, 2, 255, 255 }, Device.Download<byte>(bytes));
            bytes.CopyCuda2Cuda(back);
            Assert.Equal(new float[] { 0f, 2f, 255f, 255f }, Device.Download<float>(back));
            bytes.CopyCuda2Cuda(words);
            Assert.Equal(new ushort[] { 0, 2, 255, 255 }, Device.Download<ushort>(words));
            floats.CopyCuda2Cuda(direct);
            // Converting floats straight to bytes must match the route through words.
            Assert.Equal(new byte[] { 0, 2, 255, 255 }, Device.Download<byte>(direct));
        }

        [Fact]
        public void CopyFromUnallocatedObjectChangesNothing()
        {
            using CCudaMemObject dst = Device.Upload(new byte[] { 9, 8 });
            // The source was never allocated, and the copy must neither throw nor alter dst.
            new CCudaMemObject().CopyCuda2Cuda(dst);
            Assert.Equal(new byte[] { 9, 8 }, Device.Download<byte>(dst));
        }

        [Fact]
        public void DevicePropertiesMayBeDisposedTwice()
        {
            cudaDeviceProp prop = new cudaDeviceProp();
            // The test passes as long as neither Dispose call throws.
            prop.Dispose();
            prop.Dispose();
        }
    }
}
