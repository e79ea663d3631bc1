/// <summary>
/// Pixel formats of device buffers: byte, 16-bit word or float.
/// </summary>
public enum CUDA_VAR
{
    CUDA_BYTE,
    CUDA_WORD,
    CUDA_FLOAT
}
