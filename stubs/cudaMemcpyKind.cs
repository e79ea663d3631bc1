// Stand-in for the CUDA runtime: the copy directions that the library names. Device memory is host memory here.
public enum cudaMemcpyKind
{
    /// <summary>
    /// Starts at 0 here; CUDA gives HostToDevice 1.
    /// </summary>
    cudaMemcpyHostToDevice,
    cudaMemcpyDeviceToHost,
    cudaMemcpyDeviceToDevice
}
