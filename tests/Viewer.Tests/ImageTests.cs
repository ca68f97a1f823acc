using StbImage;
using Xunit;

namespace Viewer.Tests
{
    public class ImageTests
    {
        // Pixels whose bytes differ from their neighbours.
        private static byte[] Pattern(int width, int height, int channels)
        {
            var pixels = new byte[width * height * channels];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)(i * 7 + 3);
            }
            return pixels;
        }

        [Fact]
        public void PngOfRawPixelsDecodesBackToTheSamePixels()
        {
            var info = new ImageInfo(3, 2, 4);
            var pixels = Pattern(3, 2, 4);
            var png = ImagePngConverter.ConvertFromRawBytes(pixels, info);
            using (var loaded = ImageLoader.FromCompressedBytes(png))
            {
                Assert.Equal(pixels, loaded.ToRawBytes());
                // Encoding the decoded image again gives the same pixels once more.
                using (var again = ImageLoader.FromCompressedBytes(ImagePngConverter.ConvertFromSource(loaded)))
                {
                    Assert.Equal(pixels, again.ToRawBytes());
                }
            }
            Assert.Null(ImageLoader.FromCompressedBytes(new byte[] { 1, 2, 3, 4, 5 }));
        }

        [Fact]
        public void InfoReadsSizeAndChannelsFromTheHeader()
        {
            var png = ImagePngConverter.ConvertFromRawBytes(Pattern(5, 3, 3), new ImageInfo(5, 3, 3));
            var info = ImageInfo.FromCompressedBytes(png);
            Assert.Equal(5, info.Width);
            Assert.Equal(3, info.Height);
            Assert.Equal(3, info.Channels);
            Assert.Null(ImageInfo.FromCompressedBytes(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7 }));
        }

        [Fact]
        public void ResizeScalesAndCropResizeKeepsTheCentre()
        {
            // 4x2 grey: columns 10, 20, 30, 40 on both rows.
            var grey = new byte[] { 10, 20, 30, 40, 10, 20, 30, 40 };
            var png = ImagePngConverter.ConvertFromRawBytes(grey, new ImageInfo(4, 2, 1));
            using (var source = ImageLoader.FromCompressedBytes(png))
            {
                // A square target crops the middle half (s 0.25..0.75): columns 20 and 30, unscaled.
                Assert.Equal(new byte[] { 20, 30, 20, 30 },
                    ImageResizer.CropAndResizeFromSource(source, new ImageInfo(2, 2, 1)));
                // Halving weighs neighbours 1:3:3:1 (triangle filter, edges clamped): (10+30+60+30)/8, (20+90+120+40)/8.
                Assert.Equal(new byte[] { 16, 34 }, ImageResizer.ResizeFromSource(source, 2, 1));
                // Doubling the height repeats the rows; the columns stay as they were.
                Assert.Equal(new byte[] { 10, 20, 30, 40, 10, 20, 30, 40, 10, 20, 30, 40, 10, 20, 30, 40 },
                    ImageResizer.ResizeFromSource(source, 4, 4));
            }
        }
    }
}
