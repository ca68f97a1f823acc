using UnityEngine;

namespace ui.text
{
    /// <summary>Text layout helpers that follow the engine's own text rendering.</summary>
    public static class Visualizer
    {
        /// <summary>
        /// The extra width to allow when wrapping text for a font: the engine breaks a line only when a
        /// word and the space after it overflow, so one space of the font is added to the wrap width.
        /// </summary>
        public static float GetWrapCorrection(Font font)
        {
            if (font == null)
            {
                return 0f;
            }
            font.RequestCharactersInTexture(" ", font.fontSize, FontStyle.Normal);
            CharacterInfo info;
            return font.GetCharacterInfo(' ', out info, font.fontSize, FontStyle.Normal) ? info.advance : 0f;
        }
    }
}
