/*
 * Provides an integer helper that rounds a value up to the next multiple of another.
 */
using BraroTec.Ppk.CommonImaging;
using System.Runtime.CompilerServices;

namespace BraroTec.PpkCpp.Cuda
{
    public class CCudaFilterDeconvolution
    {
        /// <summary>
        /// For example, a=100 and b=32 give remainder 4 and result 100-4+32=128. A b of zero throws
        /// a divide-by-zero exception.
        /// </summary>
        private int iAlignUp(int a, int b)
        {
            int remainder = a % b;
            int result;
            if (remainder != 0)
            {
                result = a - remainder + b;
            }
            else
            {
                result = a;
            }
            return result;
        }
    }
}
