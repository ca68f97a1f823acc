/*
 * Shows a stamp colour as a swatch and a name. The swatch is filled through
 * ColorsDef.ConvertToColor, and the name comes from MarkersHelper.markupColorsLocalization,
 * falling back to the enum name when that table has no entry. As in the priority field, the
 * multiple flag overrides the given colour and leaves Color null.
 */
using aux;
using iGUI;
using markup;
using UnityEngine;

namespace info
{
    /// <summary>
    /// The stamp colour field: a swatch and the colour's name, or "multiple".
    /// </summary>
    public class MarkerInfoStampColor : MarkerInfoFieldView<MarkerInfoStampColor.RefreshData>
    {
        public struct RefreshData
        {
            public RefNullable<ColorTypeEnum> color;
            public bool isInherited;
            public bool IsMultiple;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField] private iGUIElement swatch;
        [SerializeField] private iGUILabel colorName;
        [SerializeField] private iGUIElement inheritedMark;

        /// <summary>
        /// This property hides UnityEngine.Color inside the class, so Unity colours here are
        /// written with their full name.
        /// </summary>
        public RefNullable<ColorTypeEnum> Color { get; private set; }

        protected override void Show(RefreshData data)
        {
            RefreshEditField(data.baseData);
            if (inheritedMark != null)
                inheritedMark.setEnabled(data.isInherited);

            // With the flag set, the given colour is discarded even if it is not null.
            Color = data.IsMultiple ? null : data.color;
            if (Color == null)
            {
                // Both multiple and none show a white swatch; only the label text tells them
                // apart.
                SetLook(data.IsMultiple ? UserText.GetLocalizedString("Multiple") : UserText.None, UnityEngine.Color.white);
                return;
            }
            string name;
            if (!MarkersHelper.markupColorsLocalization.TryGetValue(Color.Value, out name))
                name = Color.Value.ToString();
            SetLook(name, ColorsDef.ConvertToColor(Color.Value));
        }

        protected override void ClearView()
        {
            Color = null;
            SetLook(string.Empty, UnityEngine.Color.white);
        }

        private void SetLook(string text, UnityEngine.Color color)
        {
            if (colorName != null)
                colorName.label.text = text;
            if (swatch != null)
                swatch.setBackgroundColor(color);
        }
    }
}
