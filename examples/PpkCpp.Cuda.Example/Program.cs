/*
 * Builds a small ramp image with three 255 pixels and brightens it by 20 into a second device
 * buffer. It then median-filters that result back into the first buffer, which is copied to host,
 * and prints the image before and after.
 */
using System;
using BraroTec.Ppk.CommonImaging;
using BraroTec.PpkCpp.Cuda;

// A 6 x 4 8-bit image with three salt pixels: brightened by 20 (CBasic), then median filtered (CNoiseFilters).
unsafe
{
    ProcessDescriptor var = new ProcessDescriptor { width = 6, height = 4, variableByteSize = 1 };
    byte[] image = new byte[24];
    for (int i = 0; i < image.Length; i++)
    {
        // Every row reads 40, 45, 50, 55, 60, 65.
        image[i] = (byte)(40 + 5 * (i % 6));
    }
    image[7] = image[15] = image[20] = 255;
    Print("before", image);

    using CCudaMemObject src = new CCudaMemObject();
    using CCudaMemObject dst = new CCudaMemObject();
    src.MemAlloc(image.Length);
    dst.MemAlloc(image.Length);
    fixed (byte* p = image)
    {
        src.CopyHost2Cuda(p);
        new CBasic().AddScalar(src, dst, 20f, true, var);
        // The buffers swap roles here, so the final result lands in src, which is the buffer
        // copied back.
        new CNoiseFilters().Median(dst, src, var, 1f, 1, 0f);
        src.CopyCuda2Host(p);
    }
    Print("after", image);
}

static void Print(string title, byte[] image)
{
    Console.WriteLine(title + ":");
    for (int y = 0; y < 4; y++)
    {
        Console.WriteLine(string.Join(" ", image[(y * 6)..(y * 6 + 6)]));
    }
}
