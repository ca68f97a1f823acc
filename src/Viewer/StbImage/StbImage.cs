using System;
using System.Runtime.InteropServices;

namespace StbImage
{
    /// <summary>
    /// The native stb_image plugin (decode, PNG encode, resize): stb's own functions and the
    /// plugin's StbApi wrappers. Buffers it returns are freed with stbi_image_free.
    /// </summary>
    internal static unsafe class StbImage
    {
        const string Library = "StbImage";

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int stbi_info_from_memory(byte* buffer, int length, out int x, out int y, out int comp);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr stbi_load_from_memory(byte* buffer, int length, out int x, out int y, out int comp, int reqComp);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stbi_set_flip_vertically_on_load(int flag);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stbi_flip_vertically_on_write(int flag);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stbi_image_free(IntPtr data);

        /// <summary>PNG bytes of the pixels (stride 0: rows packed); length gets their count.</summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr StbApiEncodePng(byte* pixels, int stride, int width, int height, int channels, out int length);

        /// <summary>Resamples the whole input into the output; 1 on success.</summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StbApiResize(byte* input, int inputWidth, int inputHeight, int inputStride,
            byte* output, int outputWidth, int outputHeight, int outputStride, int channels);

        /// <summary>Resamples the input region (s0,t0)-(s1,t1), in 0..1 of its size, into the whole output; 1 on success.</summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StbApiResizeRegion(byte* input, int inputWidth, int inputHeight, int inputStride,
            byte* output, int outputWidth, int outputHeight, int outputStride, int channels,
            float s0, float t0, float s1, float t1);
    }
}
