using System.IO;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// Image work on textures: loading a picture file, fitting a picture into a size (keeping its shape),
    /// cutting it to a shape and size (thumbnails), and the same for PNG streams (the project code's image
    /// workers, set by Platform).
    /// </summary>
    public static class TextureOperations
    {
        /// <summary>The largest picture an issue keeps (the size of an issue's snapshot).</summary>
        const int issueWidth = 1024, issueHeight = 768;

        public static Texture2D LoadTexture(string path, bool markNonReadable)
        {
            if (!File.Exists(path))
                return null;
            return TextureHelper.CreateFromBytes(File.ReadAllBytes(path), Path.GetFileName(path), false, false, markNonReadable, FilterMode.Bilinear);
        }

        /// <summary>The texture scaled down (keeping its shape) to fit maxWidth x maxHeight; the texture itself when it fits.</summary>
        public static Texture2D FitTextureIfLarger(Texture2D texture, int maxWidth, int maxHeight)
        {
            if (texture == null || (texture.width <= maxWidth && texture.height <= maxHeight))
                return texture;
            float k = Mathf.Min((float)maxWidth / texture.width, (float)maxHeight / texture.height);
            return resample(texture, new Rect(0, 0, texture.width, texture.height), Mathf.Max(1, Mathf.RoundToInt(texture.width * k)), Mathf.Max(1, Mathf.RoundToInt(texture.height * k)));
        }

        public static Texture2D Scale2FitIfLargerForIssue(Texture2D texture)
        {
            return FitTextureIfLarger(texture, issueWidth, issueHeight);
        }

        /// <summary>The middle of the texture with the shape of width x height, scaled to that size.</summary>
        public static Texture2D CropAndResize(this Texture2D texture, int width, int height)
        {
            float k = Mathf.Min((float)texture.width / width, (float)texture.height / height);
            float w = width * k, h = height * k;
            return resample(texture, new Rect((texture.width - w) / 2f, (texture.height - h) / 2f, w, h), width, height);
        }

        public static Stream CropAndResizePng(Stream image, int width, int height)
        {
            var texture = TextureHelper.CreateFromBytes(readAll(image), "CropAndResizePng", false, false, false, FilterMode.Bilinear);
            if (texture == null)
                return null;
            var result = CropAndResize(texture, width, height);
            var output = new MemoryStream(result.EncodeToPNG());
            TextureHelper.DestroyTexture(texture);
            TextureHelper.DestroyTexture(result);
            return output;
        }

        public static void ConvertToPng(Stream input, Stream output)
        {
            var texture = TextureHelper.CreateFromBytes(readAll(input), "ConvertToPng", false, false, false, FilterMode.Bilinear);
            if (texture == null)
                throw new IOException("not an image");
            var png = texture.EncodeToPNG();
            output.Write(png, 0, png.Length);
            TextureHelper.DestroyTexture(texture);
        }

        public static void ShowAttachmentTooLargeMsg()
        {
            Trace.Warning(UserText.GetLocalizedString("The attachment is too large"));
        }

        static Texture2D resample(Texture2D source, Rect area, int width, int height)
        {
            var result = TextureHelper.CreateEmpty("resample " + source.name, width, height, TextureFormat.RGBA32);
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = source.GetPixelBilinear((area.x + (x + 0.5f) * area.width / width) / source.width,
                                                                   (area.y + (y + 0.5f) * area.height / height) / source.height);
            result.SetPixels(pixels);
            result.Apply();
            return result;
        }

        static byte[] readAll(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
