using aux;

namespace issue
{
    /// <summary>What an issue's picture shows: any picture, or a view of the 3D scene without or with the issue's pin in it.</summary>
    public enum BackgroundType { UNKNOWN, EVVIREL_SCENE_3D_NO_ISSUE_PIN, EVVIREL_SCENE_3D_WITH_ISSUE_PIN }

    /// <summary>The picture an issue's markups are drawn over, and what it shows.</summary>
    public struct TextureInfo
    {
        public readonly ITextureObject texture;
        public readonly BackgroundType type;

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
