/*
 * Carries image width, height and bytes per pixel for processing.
 */
namespace BraroTec.Ppk.CommonImaging
{
    public class ProcessDescriptor
    {
        public int width;

        public int height;

        public int variableByteSize;
    }
}
