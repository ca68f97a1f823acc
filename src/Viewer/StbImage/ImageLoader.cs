/*
 * Pairs a native decoded pixel buffer with its ImageInfo and copies the pixels out as a managed
 * byte array; disposal goes through Dispose(bool).
 */
using System;
using System.Runtime.InteropServices;

namespace StbImage
{
    /// <summary> 画像読み込み管理クラス </summary>
    public partial class ImageLoader : IDisposable
    {
        /// <summary>
        /// Address of the decoded pixels that ToRawBytes and the resize and convert helpers read
        /// from.
        /// </summary>
        public IntPtr nativePointer;
        public ImageInfo info;

        private static bool verticalFlipInitialized = false;

        /// <summary>
        /// Private, so only this class creates loaders.
        /// </summary>
        private ImageLoader(IntPtr p, ImageInfo info)
        {
            this.nativePointer = p;
            this.info = info;
        }

        //これをUnityTextureに渡すと、ちゃんとビットマップになる。Unityが上下上下を設定して読み込むのかも。
        public byte[] ToRawBytes()
        {
            int length;
            byte[] buffer = this.info.CreateBuffer(out length);
            // Copies exactly Width×Height×Channels bytes, so the native buffer must hold at least
            // that many and must still be allocated.
            Marshal.Copy(this.nativePointer, buffer, 0, length);
            return buffer;
        }

        #region IDisposable

        /// <summary>
        /// Flag for the standard disposal pattern.
        /// </summary>
        private bool disposedValue = false;

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
