// The palette is sheetComment.ColorsDef (MarkersHelper names it so); every screen names it bare.
global using ColorsDef = sheetComment.ColorsDef;
using UnityEngine;
using markup;

namespace sheetComment
{
    /// <summary>
    /// The viewer's palette: the text and background colours of the three button schemes (on white,
    /// gray and black: default, hovered, disabled), the issue status colours, the stamp colours and the
    /// accents.
    /// </summary>
    public static class ColorsDef
    {
        public static readonly Color base_blue = FromInt(29, 133, 237);
        public static readonly Color notificationGreen = FromInt(44, 185, 44);
        public static readonly Color warningYellow = FromInt(255, 196, 0);
        public static readonly Color stampWhiteBG = FromInt(255, 255, 255);

        public static readonly Color wb_def = FromInt(255, 255, 255);
        public static readonly Color wb_def_text = FromInt(51, 51, 51);
        public static readonly Color wb_over = FromInt(230, 240, 252);
        public static readonly Color wb_dis = FromInt(189, 189, 189);
        public static readonly Color gb_def = FromInt(242, 242, 242);
        public static readonly Color gb_over = FromInt(222, 232, 245);
        public static readonly Color gb_dis = FromInt(170, 170, 170);
        public static readonly Color bb_def = FromInt(51, 51, 51);
        public static readonly Color bb_over = FromInt(80, 80, 80);
        public static readonly Color bb_dis = FromInt(120, 120, 120);

        public static readonly Color statusColorOpen = FromInt(204, 41, 41);
        public static readonly Color statusColorInProgress = FromInt(255, 140, 25);
        public static readonly Color statusColorSolved = FromInt(29, 133, 237);
        public static readonly Color statusColorClosed = FromInt(44, 185, 44);

        public static Color FromInt(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        /// <summary>The colour of a stamp or markup colour name.</summary>
        public static Color ConvertToColor(ColorTypeEnum color)
        {
            switch (color)
            {
                case ColorTypeEnum.Red: return FromInt(204, 41, 41);
                case ColorTypeEnum.Orange: return FromInt(255, 140, 25);
                case ColorTypeEnum.Yellow: return FromInt(255, 255, 25);
                case ColorTypeEnum.LightGreen: return FromInt(100, 192, 42);
                case ColorTypeEnum.Green: return FromInt(44, 185, 44);
                case ColorTypeEnum.LightBlue: return FromInt(182, 216, 255);
                case ColorTypeEnum.Blue: return FromInt(29, 133, 237);
                case ColorTypeEnum.Purple: return FromInt(140, 60, 200);
                case ColorTypeEnum.Pink: return FromInt(240, 110, 170);
                case ColorTypeEnum.Black: return FromInt(0, 0, 0);
                default: return FromInt(255, 255, 255);
            }
        }
    }
}
