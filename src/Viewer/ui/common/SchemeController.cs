/*
 * Applies a chosen colour scheme and font scheme to the StyleController on the same object. Apply
 * runs at Start, and also whenever values change in the editor, through ExecuteInEditMode and
 * OnValidate; setting FontScheme from code applies again. Colours come from a static table of text
 * and background colour sets per scheme, and fonts from a switch over the font scheme. A scheme
 * missing from either source leaves that part of the style unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(StyleController))]
    public sealed class SchemeController : MonoBehaviour
    {
        /// <summary>
        /// Each scheme pairs a text ColorSet with a background ColorSet; schemes not listed here
        /// get no colour update.
        /// </summary>
        private static IDictionary<ColorSchemeEnum, ColorSchemeData> colorSchemes = new Dictionary<ColorSchemeEnum, ColorSchemeData> {
            {ColorSchemeEnum.OnGray, new ColorSchemeData {
                text = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis),
                background = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis)}},
            {ColorSchemeEnum.OnWhite, new ColorSchemeData {
                text = new ColorSet(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis),
                background = new ColorSet(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis)}},
            {ColorSchemeEnum.OnBlack, new ColorSchemeData {
                text = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis),
                background = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis)}},
        };
        
        [SerializeField]
        private ColorSchemeEnum colorScheme;

        [SerializeField]
        private FontSchemeEnum fontScheme;

        private StyleController styleController;

        #region MonoBehaviour functions

        private void Awake()
        {
            styleController = GetComponent<StyleController>();
        }

        private void Start()
        {
            Apply();
        }

        private void OnValidate()
        {
            Apply();
        }
        
        #endregion

        public void Apply()
        {
            // Guards calls made before Awake has stored the StyleController.
            if(styleController == null)
            {
                return;
            }

            ApplyColorScheme(colorScheme);
            ApplyFontScheme(fontScheme);
        }

        public ColorSchemeEnum ColorScheme
        {
            get { return colorScheme; }
        }

        public FontSchemeEnum FontScheme
        {
            get { return fontScheme; }
            set
            {
                // Only a changed value reapplies, and Apply reapplies the colour scheme as well.
                if(fontScheme == value)
                {
                    return;
                }

                fontScheme = value;
                Apply();
            }
        }

        private void ApplyColorScheme(ColorSchemeEnum scheme)
        {
            var colorData = DetermineColors(scheme);
            if (colorData == null)
            {
                return;
            }
            
            // Background is passed first, then text.
            styleController.UpdateColors(colorData.background, colorData.text);
        }

        private void ApplyFontScheme(FontSchemeEnum scheme)
        {
            var fontData = DetermineFont(scheme);
            // A null font marks an unknown scheme, so the current font and size stay as they are.
            if(fontData.Key == null)
            {
                return;
            }

            styleController.UpdateFont(fontData.Key, fontData.Value);
        }
        
        private static KeyValuePair<Font, int> DetermineFont(FontSchemeEnum scheme)
        {
            switch(scheme)
            {
                case FontSchemeEnum.FontLight14:
                    return new KeyValuePair<Font, int>(FontsDef.RobotoLight, FontsDef.FontSize14);
                case FontSchemeEnum.FontRegular14:
                    return new KeyValuePair<Font, int>(FontsDef.RobotoRegular, FontsDef.FontSize14);
                case FontSchemeEnum.FontMedium13:
                    return new KeyValuePair<Font, int>(FontsDef.RobotoMedium, FontsDef.FontSize13);
                case FontSchemeEnum.FontMedium14:
                    return new KeyValuePair<Font, int>(FontsDef.RobotoMedium, FontsDef.FontSize14);
                default:
                    return new KeyValuePair<Font, int>(null, 0);
            }
        }
        
        private static ColorSchemeData DetermineColors(ColorSchemeEnum scheme)
        {
            // Null for a scheme missing from the table, which ApplyColorScheme treats as no
            // change.
            if (!colorSchemes.ContainsKey(scheme))
            {
                return null;
            }

            return colorSchemes[scheme];
        }

        private class ColorSchemeData
        {
            public ColorSet text;
            public ColorSet background;
        }
    }
}
