using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    /// <summary>A scene material from an element's symbology (the Bentley flavour; written from ElementProcessor).</summary>
    class MaterialDesc : SceneMaterial
    {
        /// <summary>Fallback material: mid grey.</summary>
        public MaterialDesc()
        {
            data.name = "grey";
            data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
            CalculateId();
        }

        /// <summary>An element whose symbology is not announced: the grey fallback (its level may give it a transparency).</summary>
        public MaterialDesc(Element element) : this()
        {
        }

        /// <summary>The element's material by name, else its fill colour (line colour when not filled); colours are TBGR.</summary>
        public MaterialDesc(ElementMatSymbology matSymb, Element element)
        {
            uint tbgr = matSymb.IsFilled ? matSymb.FillColorTBGR : matSymb.LineColorTBGR;
            data.diffuse_color = new Vector3
            {
                x = (tbgr & 0xFF) / 255f,
                y = ((tbgr >> 8) & 0xFF) / 255f,
                z = ((tbgr >> 16) & 0xFF) / 255f,
            };
            data.name = !string.IsNullOrEmpty(matSymb.MaterialName) ? matSymb.MaterialName : string.Format("Color {0:X6}", tbgr & 0xFFFFFF);
            data.transparency = (float)matSymb.Transparency;
            CalculateId();
        }
    }
}
