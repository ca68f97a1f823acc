using System.Collections.Generic;
using ui.common;
using UnityEngine;

namespace ui
{
    /// <summary>The colours of a scheme: the text and background of the normal, hovered and passive looks.</summary>
    public sealed class ColorSchemeData
    {
        public ColorSet text;
        public ColorSet background;
    }

    /// <summary>
    /// Base of the uGUI controls that take the look of a colour scheme (on white, gray or black), as the
    /// iGUI elements do through SchemeController; subclasses apply colorSchemes[colorScheme].
    /// </summary>
    public abstract class SchemeControllerBase : MonoBehaviour
    {
        protected static readonly IDictionary<ColorSchemeEnum, ColorSchemeData> colorSchemes = new Dictionary<ColorSchemeEnum, ColorSchemeData>
        {
            { ColorSchemeEnum.OnGray, new ColorSchemeData {
                text = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis),
                background = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis) } },
            { ColorSchemeEnum.OnWhite, new ColorSchemeData {
                text = new ColorSet(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis),
                background = new ColorSet(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis) } },
            { ColorSchemeEnum.OnBlack, new ColorSchemeData {
                text = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis),
                background = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis) } },
        };

        [SerializeField]
        protected ColorSchemeEnum colorScheme;
    }
}
