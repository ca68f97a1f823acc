/*
 * Bridges raw byte pointers to StbImageSharp, StbImageWriteSharp and a separable resampler.
 * Decoded pixels and PNG bytes are copied by ToUnmanaged into AllocHGlobal blocks, which the
 * caller owns and releases with stbi_image_free. The flip setters change the libraries' global
 * flags, so they affect every later load or write. Resizing first builds per-axis contribution
 * tables. It then runs a horizontal pass into a float band buffer and a vertical pass that rounds
 * and clamps into the output bytes. Failures, including exceptions from the libraries, come back
 * as 0 or IntPtr.Zero with the out values zeroed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace StbImage
{
    /// <summary>
    /// The stb_image plugin's entry points in managed code: decode through StbImageSharp, PNG encode
    /// through StbImageWriteSharp, resize by a triangle (bilinear) resampler of its own. Buffers it
    /// returns are in unmanaged memory (AllocHGlobal) and are freed with stbi_image_free.
    /// </summary>
    internal static unsafe class StbImage
    {
        /// <summary>1 and the size and channel count of the image in the bytes, 0 when its header cannot be read.</summary>
        public static int stbi_info_from_memory(byte* buffer, int length, out int x, out int y, out int comp)
        {
            // The outputs are zeroed first so that every early return reports a size of 0.
            x = y = comp = 0;
            if (buffer == null || length <= 0)
            {
                return 0;
            }
            StbImageSharp.ImageInfo? info;
            try
            {
                // The stream reads the caller's memory in place, so the buffer must stay valid for
                // the duration of the call.
                using (var stream = new UnmanagedMemoryStream(buffer, length))
                {
                    info = StbImageSharp.ImageInfo.FromStream(stream);
                }
            }
            catch (Exception)
            {
                return 0;
            }
            if (info == null)
            {
                return 0;
            }
            x = info.Value.Width;
            y = info.Value.Height;
            comp = (int)info.Value.ColorComponents;
            return 1;
        }

        /// <summary>
        /// The 8-bit pixels of the image (reqComp channels, or its own when 0), IntPtr.Zero when it cannot
        /// be decoded; comp gets the image's own channel count, as stb does.
        /// </summary>
        public static IntPtr stbi_load_from_memory(byte* buffer, int length, out int x, out int y, out int comp, int reqComp)
        {
            x = y = comp = 0;
            // reqComp is cast straight to ColorComponents, where 0 means the image's own channel
            // count and 4 is RGBA, so values outside 0..4 are rejected.
            if (buffer == null || length <= 0 || reqComp < 0 || reqComp > 4)
            {
                return IntPtr.Zero;
            }
            StbImageSharp.ImageResult image;
            try
            {
                using (var stream = new UnmanagedMemoryStream(buffer, length))
                {
                    image = StbImageSharp.ImageResult.FromStream(stream, (StbImageSharp.ColorComponents)reqComp);
                }
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
            if (image == null || image.Data == null)
            {
                return IntPtr.Zero;
            }
            x = image.Width;
            y = image.Height;
            // SourceComp is the file's own channel count, not the count in Data. For example, a
            // grey PNG loaded with reqComp 4 gives comp 1 but 4 bytes per pixel.
            comp = (int)image.SourceComp;
            // The managed pixel array is copied out, so the returned block does not depend on it.
            return ToUnmanaged(image.Data, image.Data.Length);
        }

        public static void stbi_set_flip_vertically_on_load(int flag)
        {
            // This is a global setting of StbImageSharp and applies to all later loads.
            StbImageSharp.StbImage.stbi_set_flip_vertically_on_load(flag);
        }

        public static void stbi_flip_vertically_on_write(int flag)
        {
            StbImageWriteSharp.StbImageWrite.stbi_flip_vertically_on_write(flag);
        }

        public static void stbi_image_free(IntPtr data)
        {
            if (data != IntPtr.Zero)
            {
                // Only pointers from ToUnmanaged (AllocHGlobal) may be passed here; zero is
                // ignored.
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>PNG bytes of the pixels (stride 0: rows packed); length gets their count. IntPtr.Zero on failure.</summary>
        public static IntPtr StbApiEncodePng(byte* pixels, int stride, int width, int height, int channels, out int length)
        {
            length = 0;
            if (pixels == null || width <= 0 || height <= 0 || channels < 1 || channels > 4)
            {
                return IntPtr.Zero;
            }
            // Bytes in one packed row: for example, width 100 with 4 channels gives 400.
            int rowBytes = width * channels;
            byte[] packed = null;
            // A stride of 0, or one equal to rowBytes, means the rows are already contiguous, so
            // the pointer is encoded directly. A wider stride is repacked: with stride 512 and
            // rowBytes 400, each row copies 400 bytes from row*512.
            if (stride != 0 && stride != rowBytes)
            {
                if (stride < rowBytes)
                {
                    // A stride below the row size would make rows overlap.
                    return IntPtr.Zero;
                }
                packed = new byte[rowBytes * height];
                for (int row = 0; row < height; row++)
                {
                    // The long cast keeps row*stride from overflowing int on large images.
                    Marshal.Copy((IntPtr)(pixels + (long)row * stride), packed, row * rowBytes, rowBytes);
                }
            }
            using (var png = new MemoryStream())
            {
                try
                {
                    var writer = new StbImageWriteSharp.ImageWriter();
                    var components = (StbImageWriteSharp.ColorComponents)channels;
                    if (packed != null)
                    {
                        writer.WritePng(packed, width, height, components, png);
                    }
                    else
                    {
                        writer.WritePng(pixels, width, height, components, png);
                    }
                }
                catch (Exception)
                {
                    return IntPtr.Zero;
                }
                // png.Length is the count of bytes written, whereas GetBuffer may return a larger
                // backing array.
                length = (int)png.Length;
                return ToUnmanaged(png.GetBuffer(), length);
            }
        }

        /// <summary>Resamples the whole input into the output; 1 on success.</summary>
        public static int StbApiResize(byte* input, int inputWidth, int inputHeight, int inputStride,
            byte* output, int outputWidth, int outputHeight, int outputStride, int channels)
        {
            // The region 0..1 on both axes is the whole input.
            return StbApiResizeRegion(input, inputWidth, inputHeight, inputStride,
                output, outputWidth, outputHeight, outputStride, channels, 0f, 0f, 1f, 1f);
        }

        /// <summary>
        /// Resamples the input region (s0,t0)-(s1,t1), in 0..1 of its size, into the whole output; 1 on
        /// success. Separable triangle filter: bilinear when enlarging, widened to the scale when
        /// shrinking so that every source pixel counts; edges are clamped. Strides of 0: rows packed.
        /// </summary>
        public static int StbApiResizeRegion(byte* input, int inputWidth, int inputHeight, int inputStride,
            byte* output, int outputWidth, int outputHeight, int outputStride, int channels,
            float s0, float t0, float s1, float t1)
        {
            // The region must lie inside 0..1 and be non-empty. A NaN bound fails every comparison
            // and is rejected too.
            if (input == null || output == null || channels < 1
                || inputWidth <= 0 || inputHeight <= 0 || outputWidth <= 0 || outputHeight <= 0
                || !(s0 >= 0f && s1 <= 1f && s0 < s1 && t0 >= 0f && t1 <= 1f && t0 < t1))
            {
                return 0;
            }
            if (inputStride == 0)
            {
                inputStride = inputWidth * channels;
            }
            if (outputStride == 0)
            {
                outputStride = outputWidth * channels;
            }
            if (inputStride < inputWidth * channels || outputStride < outputWidth * channels)
            {
                return 0;
            }

            // One table per output column and one per output row; each is reused across every row
            // or column of the other axis.
            var columns = Contributions(inputWidth, outputWidth, s0, s1);
            var rows = Contributions(inputHeight, outputHeight, t0, t1);

            // Horizontal pass over the source rows the vertical pass reads.
            int firstRow = inputHeight, lastRow = -1;
            // Finds the band of source rows that any output row reads, so only those rows get a
            // horizontal pass. For example, region t 0.25..0.5 of 100 rows into 25 rows reads only
            // rows 25..49.
            foreach (var r in rows)
            {
                foreach (int i in r.Indices)
                {
                    firstRow = Math.Min(firstRow, i);
                    lastRow = Math.Max(lastRow, i);
                }
            }
            int rowFloats = outputWidth * channels;
            // One output-width row of floats per band row, which keeps precision between the two
            // passes.
            var horizontal = new float[(lastRow - firstRow + 1) * rowFloats];
            for (int y = firstRow; y <= lastRow; y++)
            {
                byte* src = input + (long)y * inputStride;
                int o = (y - firstRow) * rowFloats;
                for (int x = 0; x < outputWidth; x++)
                {
                    var c = columns[x];
                    for (int ch = 0; ch < channels; ch++)
                    {
                        float sum = 0f;
                        for (int k = 0; k < c.Indices.Length; k++)
                        {
                            // Pixels are channel-interleaved, so source pixel i's channel ch is at
                            // i*channels+ch.
                            sum += c.Weights[k] * src[c.Indices[k] * channels + ch];
                        }
                        horizontal[o + x * channels + ch] = sum;
                    }
                }
            }

            // Vertical pass into the output.
            for (int y = 0; y < outputHeight; y++)
            {
                var r = rows[y];
                byte* dst = output + (long)y * outputStride;
                for (int i = 0; i < rowFloats; i++)
                {
                    float sum = 0f;
                    for (int k = 0; k < r.Indices.Length; k++)
                    {
                        // Source row indices are shifted by firstRow into the band buffer.
                        sum += r.Weights[k] * horizontal[(r.Indices[k] - firstRow) * rowFloats + i];
                    }
                    // Adding 0.5 and truncating rounds the sum; the clamp keeps the result in byte
                    // range.
                    int v = (int)(sum + 0.5f);
                    dst[i] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
                }
            }
            return 1;
        }

        /// <summary>Source pixels and normalized weights of each output pixel along one axis.</summary>
        private struct Contribution
        {
            /// <summary>
            /// Indices and Weights are parallel arrays of equal length, and the weights sum to 1.
            /// </summary>
            public int[] Indices;
            public float[] Weights;
        }

        private static Contribution[] Contributions(int inputSize, int outputSize, float start, float end)
        {
            // Source coordinates: pixel i covers [i, i+1), its centre is i+0.5.
            float from = start * inputSize;
            // The number of source pixels per output pixel. For example, all of 200 pixels into
            // 100 gives 2, and 100 into 400 gives 0.25.
            float scale = (end - start) * inputSize / outputSize;
            // The triangle's radius is 1 (bilinear) when enlarging and widens to the scale when
            // shrinking.
            float support = Math.Max(1f, scale);
            var result = new Contribution[outputSize];
            for (int o = 0; o < outputSize; o++)
            {
                // The centre of output pixel o in source coordinates. For example, 100 to 400
                // gives 0.125 for o = 0.
                float centre = from + (o + 0.5f) * scale;
                // The bounds bracket every pixel whose centre lies within support. For centre
                // 0.125 and support 1 they give lo = -2 and hi = 1. Only pixels -1 and 0 get
                // weights (0.375 and 0.625), and both map to pixel 0.
                int lo = (int)Math.Floor(centre - support - 0.5f);
                int hi = (int)Math.Ceiling(centre + support - 0.5f);
                var indices = new int[hi - lo + 1];
                var weights = new float[hi - lo + 1];
                int n = 0;
                float total = 0f;
                for (int i = lo; i <= hi; i++)
                {
                    float w = 1f - Math.Abs(i + 0.5f - centre) / support;
                    // Pixels at or beyond the radius add nothing.
                    if (w <= 0f)
                    {
                        continue;
                    }
                    // Out-of-range pixels are clamped to the edge pixel, so the same index may
                    // appear twice with its weights added.
                    indices[n] = i < 0 ? 0 : i >= inputSize ? inputSize - 1 : i;
                    weights[n] = w;
                    total += w;
                    n++;
                }
                // The arrays are trimmed to the pixels that got a positive weight.
                Array.Resize(ref indices, n);
                Array.Resize(ref weights, n);
                for (int k = 0; k < n; k++)
                {
                    // Normalising makes the weights sum to 1, so a flat image stays flat. This
                    // matters when shrinking, where the raw weights sum to more than 1.
                    weights[k] /= total;
                }
                result[o] = new Contribution { Indices = indices, Weights = weights };
            }
            return result;
        }

        private static IntPtr ToUnmanaged(byte[] data, int length)
        {
            // At least one byte is allocated even for an empty array; the caller frees the block
            // with stbi_image_free.
            IntPtr p = Marshal.AllocHGlobal(Math.Max(length, 1));
            // Only length bytes are copied, since the source array may be longer than the data it
            // holds.
            Marshal.Copy(data, 0, p, length);
            return p;
        }
    }
}
