using aux;

namespace issue
{
    /// <summary>The picture an issue's markups are drawn over, and what it shows.</summary>
    public struct TextureInfo
    {
        public readonly ITextureObject texture;
        public readonly BackgroundType type;

        /// <summary>The type (Markers2's name, stored as the snapshot's background type).</summary>
        public BackgroundType etype { get { return type; } }

        public TextureInfo(ITextureObject texture, BackgroundType type)
        {
            this.texture = texture;
            this.type = type;
        }

        /// <summary>Whether both hold the same picture (the same texture, or none).</summary>
        public static bool IsTexturesEqual(TextureInfo? a, TextureInfo? b)
        {
            var ta = a.HasValue && a.Value.texture != null ? a.Value.texture.texture : null;
            var tb = b.HasValue && b.Value.texture != null ? b.Value.texture.texture : null;
            return ReferenceEquals(ta, tb);
        }
    }
}
