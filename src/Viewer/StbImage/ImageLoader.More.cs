using System;

namespace StbImage
{
    public partial class ImageLoader
    {
        /// <summary>Decodes an image file's bytes (PNG, JPEG, ...) into native pixels; null when they cannot be read.</summary>
        public static unsafe ImageLoader FromCompressedBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            // Unity textures start at the bottom row, so images are decoded upside down once for all.
            if (!verticalFlipInitialized)
            {
                StbImage.stbi_set_flip_vertically_on_load(1);
                verticalFlipInitialized = true;
            }
            int w, h, ch;
            IntPtr p;
            fixed (byte* ptr = bytes)
            {
                p = StbImage.stbi_load_from_memory(ptr, bytes.Length, out w, out h, out ch, 0);
            }
            if (p == IntPtr.Zero)
            {
                return null;
            }
            return new ImageLoader(p, new ImageInfo(w, h, ch));
        }

        /// <summary>Frees the native pixels (once).</summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposedValue)
            {
                return;
            }
            if (nativePointer != IntPtr.Zero)
            {
                StbImage.stbi_image_free(nativePointer);
                nativePointer = IntPtr.Zero;
            }
            disposedValue = true;
        }

        ~ImageLoader()
        {
            Dispose(false);
        }
    }
}
