/*
 * Wraps two CUDA runtime calls: Synchronize blocks until queued device work finishes, and Reset
 * tears down the device.
 */
using System.Security;

namespace BraroTec.PpkCpp.Cuda
{
    public class CCudaDevice
    {
        public void Synchronize()
        {
            NativeMethods.cudaThreadSynchronize();
        }

        public void Reset()
        {
            NativeMethods.cudaDeviceReset();
        }
    }
}
