/*
 * Holds an image's width, height and channel count, either probed from encoded bytes through the
 * native library or given directly, and sizes pixel buffers from them.
 */
namespace StbImage
{
    /// <summary>
    /// 画像情報の探査結果を保持する
    /// </summary>
    public class ImageInfo
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int Channels;

        public ImageInfo(int w, int h, int ch)
        {
            Width = w;
            Height = h;
            Channels = ch;
        }

        public byte[] CreateBuffer(out int length)
        {
            // One byte per channel: 640×480 with 4 channels gives 1,228,800 bytes.
            length = Width * Height * Channels;
            return new byte[length];
        }

        public static ImageInfo FromCompressedBytes(byte[] bytes)
        {
            int w, h, ch;
            int ret;
            unsafe
            {
                // Pins the array so the native call reads it in place; a null array throws at
                // bytes.Length.
                fixed (byte* ptr = bytes)
                {
                    ret = StbImage.stbi_info_from_memory(ptr, bytes.Length, out w, out h, out ch);
                }
            }
            // Any result other than 1 means the header could not be read, which is reported as
            // null rather than as an exception.
            if (ret != 1)
            {
                return null;
            }

            return new ImageInfo(w, h, ch);
        }
    }
}
