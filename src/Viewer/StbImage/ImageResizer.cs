/*
 * Scales a loaded image's native pixels into new managed buffers through the native resize
 * routines. ResizeFromSource stretches the image to the target size. CropAndResizeFromSource
 * stretches too when the aspect ratios are close; otherwise it resamples only a centered region
 * that matches the target's aspect, computed by GetCropCorners in normalized coordinates. Both
 * keep the source channel count and return null when the native call reports failure.
 */
using System.Linq;

namespace StbImage
{
    /// <summary>
    /// 画像変換管理クラス
    /// </summary>
    public static class ImageResizer
    {
        /// <summary>
        /// resize a image from source with target width and height.
        /// </summary>
        /// <param name="sourceImage"></param>
        /// <param name="targetHeight"></param>
        /// <param name="targetWidth"></param>
        /// <returns></returns>
        public unsafe static byte[] ResizeFromSource(ImageLoader sourceImage, int targetWidth, int targetHeight)
        {
            // calcurate output pixel area
            var tgtInfo = new ImageInfo(targetWidth, targetHeight, sourceImage.info.Channels);
            int length;
            // The buffer is sized from the target dimensions and the source channel count: 100×50
            // with 3 channels gives 15,000 bytes.
            byte[] buffer = tgtInfo.CreateBuffer(out length);
            int ret;
            // The managed buffer stays pinned only while the native call writes into it.
            fixed (byte* ptr = buffer)
            {
                // call native API
                ret = StbImage.StbApiResize(
                    (byte*)sourceImage.nativePointer, sourceImage.info.Width, sourceImage.info.Height, 0,
                    ptr, targetWidth, targetHeight, 0, sourceImage.info.Channels);
            }
            // Failure yields null, so callers must check the result before using it.
            if (ret != 1)
            {
                return null;
            }

            return buffer;
        }

        //サイズを指定して、ハミ出た分をカットして縮小(センターでクロップした結果と同値)
        //縦長にしたいなら縦幅を、横長にしたいなら横幅をジャストにする
        public unsafe static byte[] CropAndResizeFromSource(ImageLoader sourceImage, ImageInfo tgtInfo)
        {
            ImageInfo srcInfo = sourceImage.info;

            // Aspect ratios within 0.1 of each other skip cropping and are simply stretched: 1.78
            // against 1.75 resizes directly, while 1.78 against 1.0 crops.
            float srcAspect = (float)srcInfo.Width / (float)srcInfo.Height;
            float tgtAspect = (float)tgtInfo.Width / (float)tgtInfo.Height;
            float diff = srcAspect - tgtAspect;
            if (-0.1f < diff && diff < 0.1f)
            {
                return ImageResizer.ResizeFromSource(sourceImage, tgtInfo.Width, tgtInfo.Height);
            }
            // The corners bound the source region as 0..1 fractions of its width and height.
            var corners = GetCropCorners(srcInfo.Width, srcInfo.Height, tgtInfo.Width, tgtInfo.Height);
            int length;
            var buffer = tgtInfo.CreateBuffer(out length);
            int ret;
            fixed (byte* resizedBuf = buffer)
            {
                // The region variant resamples only that part of the source into the whole target
                // buffer.
                ret = StbImage.StbApiResizeRegion(
                    (byte*)sourceImage.nativePointer, srcInfo.Width, srcInfo.Height, 0,
                    resizedBuf, tgtInfo.Width, tgtInfo.Height, 0,
                    srcInfo.Channels,
                    corners.s0, corners.t0, corners.s1, corners.t1);
            }
            if (ret != 1)
            {
                return null;
            }
            return buffer;
        }

        //cropで取得した場合に使用すると良いかなと思って
        private static CropCorners GetCropCorners(int srcWidth, int srcHeight, int tgtWidth, int tgtHeight)
        {
            // When the source is wider than the target, the full height is kept and the sides are
            // trimmed; otherwise the full width is kept and the top and bottom are trimmed. The
            // kept area is then centered. For 1920×1080 into 256×256 this gives a crop width of
            // 1080, cropX 420, s0 0.21875, s1 0.78125, t0 0 and t1 1.
            float srcAspect = (float)srcWidth / srcHeight;
            float tgtAspect = (float)tgtWidth / tgtHeight;
            float cropWidth;
            float cropHeight;
            if (srcAspect > tgtAspect)
            {
                cropHeight = srcHeight;
                cropWidth = srcHeight * tgtAspect;
            }
            else
            {
                cropWidth = srcWidth;
                cropHeight = srcWidth / tgtAspect;
            }
            float cropX = (srcWidth - cropWidth) / 2f;
            float cropY = (srcHeight - cropHeight) / 2f;
            // Dividing by the source size makes the corners independent of pixel counts, and the
            // far corner mirrors the near one because the crop is centered.
            float s0 = cropX / srcWidth;
            float t0 = cropY / srcHeight;
            return new CropCorners
            {
                s0 = s0,
                t0 = t0,
                s1 = 1 - s0,
                t1 = 1 - t0,
            };
        }
        /// <summary>
        /// Normalized source rectangle: s runs along the width and t along the height, with 0 and 1
        /// at the image edges.
        /// </summary>
        struct CropCorners
        {
            public float s0;
            public float t0;
            public float s1;
            public float t1;
        }
    }
}
