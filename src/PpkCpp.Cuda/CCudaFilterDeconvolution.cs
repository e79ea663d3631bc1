using BraroTec.Ppk.CommonImaging;
using System.Runtime.CompilerServices;

namespace BraroTec.PpkCpp.Cuda
{
    public class CCudaFilterDeconvolution
    {
        private int iAlignUp(int a, int b)
        {
            int num = a % b;
            int result;
            if (num != 0)
            {
                result = a - num + b;
            }
            else
            {
                result = a;
            }
            return result;
        }
    }
}
