/*
 * Deflates a byte array into a new in-memory stream with System.IO.Compression's raw DEFLATE, and
 * Decompress inflates such a stream back into bytes.
 */
using System.IO;
using System.IO.Compression;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>data deflated, in a stream positioned at its start.</summary>
        public static MemoryStream Compress(byte[] data)
        {
            var res = new MemoryStream();
            // leaveOpen is true so that disposing the deflater, which writes its last block,
            // leaves res open to rewind and return.
            using (var deflate = new DeflateStream(res, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            res.Position = 0;
            return res;
        }

        /// <summary>The bytes that Compress deflated into stream.</summary>
        public static byte[] Decompress(Stream stream)
        {
            // leaveOpen is true, so the caller's stream stays open after inflating.
            using (var deflate = new DeflateStream(stream, CompressionMode.Decompress, true))
            using (var res = new MemoryStream())
            {
                deflate.CopyTo(res);
                return res.ToArray();
            }
        }
    }
}
