using UnityEngine;

namespace view360
{
    /// <summary>
    /// Prepares a 360° (equirectangular) image for the 360 view: an image larger than the view can
    /// take is scaled down, keeping its proportions, into a render texture of its own.
    /// </summary>
    public sealed class View360TextureProcessor
    {
        public static View360TextureProcessor Instance { get { return aux.LSingleton<View360TextureProcessor>.Instance; } }

        /// <summary>
        /// The texture itself when it fits maxWidth x maxHeight; otherwise a new render texture with
        /// the image scaled to fit (the caller owns it and releases it).
        /// </summary>
        public Texture ProcessTexture(Texture texture, int maxWidth, int maxHeight)
        {
            if (texture == null || (texture.width <= maxWidth && texture.height <= maxHeight))
                return texture;
            float scale = Mathf.Min((float)maxWidth / texture.width, (float)maxHeight / texture.height);
            int width = Mathf.Max(1, Mathf.FloorToInt(texture.width * scale));
            int height = Mathf.Max(1, Mathf.FloorToInt(texture.height * scale));
            RenderTexture scaled = aux.TextureHelper.GetRenderTexture("view360 source", true, width, height);
            Graphics.Blit(texture, scaled);
            return scaled;
        }
    }
}
