using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace StbImage
{
    /// <summary>
    /// 画像変換管理クラス
    /// </summary>
    public static class ImagePngConverter
    {
        private static bool verticalFlipInitialized = false;
        /// <summary>
        /// encodes a image from source as PNG bytes.
        /// </summary>
        /// <param name="sourceImage"></param>
        /// <returns></returns>
        public unsafe static byte[] ConvertFromSource(ImageLoader sourceImage)
        {
            var src = (byte*)sourceImage.nativePointer;
            return Convert(src, sourceImage.info);
        }

        public unsafe static byte[] ConvertFromRawBytes(byte[] sourceBytes, ImageInfo sourceInfo)
        {
            fixed (byte* src = sourceBytes)
            {
                return Convert(src, sourceInfo);
            }
        }

        /// <summary>
        /// Encodes raw pixels as PNG and returns a managed copy of the bytes.
        /// </summary>
        private unsafe static byte[] Convert(byte* sourcePtr, ImageInfo sourceInfo)
        {
            // normally, PNG is upside-down.
            // flip once (only once at initial conversion) and return resouce bytes
            if (!verticalFlipInitialized)
            {
                // The flag is global to the native library and is set once, so every later PNG
                // write is also flipped.
                StbImage.stbi_flip_vertically_on_write(1);
                verticalFlipInitialized = true;
            }
            int length;
            // A stride of 0 means rows are tightly packed.
            var p = StbImage.StbApiEncodePng(sourcePtr, 0, sourceInfo.Width, sourceInfo.Height, sourceInfo.Channels, out length);
            var buffer = new byte[length];
            Marshal.Copy(p, buffer, 0, length);
            // The encoded buffer belongs to the native side and is freed right after it is copied.
            StbImage.stbi_image_free(p);
            return buffer;
        }
    }
}
