/*
 * Pairs each stamp colour, by its position in StampsHelper.StampColors, with the serialized option
 * at the same index, tints that option's button with the colour and hands selection and return
 * handler to the base options editor. Captions come from the localized colour names, falling back
 * to the enum name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using markup;
using UnityEngine;

namespace info
{
    /// <summary>
    /// Stamp colour editor: one swatch per stamp colour.
    /// </summary>
    public class GUIStampEditColor : GUIMarkerEditOptions<ColorTypeEnum, GUIStampEditColor.RefreshData>
    {
        public struct RefreshData
        {
            public bool canSelectNone;
            public RefNullable<ColorTypeEnum> toSelect;
            public Action<RefNullable<ColorTypeEnum>> OnReturn;
        }

        /// <summary>In the order of StampsHelper.StampColors.</summary>
        [SerializeField] private Option[] colorOptions = new Option[0];

        protected override List<ColorTypeEnum> GetValues()
        {
            return StampsHelper.StampColors.ToList();
        }

        protected override Option GetOption(int index)
        {
            // Indices past the serialized options give null: with 8 colours and 6 options, indices
            // 6 and 7 have no option.
            return index < colorOptions.Length ? colorOptions[index] : null;
        }

        protected override string GetCaption(ColorTypeEnum value)
        {
            string name;
            return MarkersHelper.markupColorsLocalization.TryGetValue(value, out name) ? name : value.ToString();
        }

        protected override void Show(RefreshData data)
        {
            var values = GetValues();
            // Stops at the shorter of the colour list and the options, and skips options or
            // buttons that are not set.
            for (int i = 0; i < values.Count && i < colorOptions.Length; i++)
                if (colorOptions[i] != null && colorOptions[i].button != null)
                    colorOptions[i].button.labelColor = ColorsDef.ConvertToColor(values[i]);
            ShowOptions(new OptionsData
            {
                toSelect = data.toSelect,
                canSelectNone = data.canSelectNone,
                OnReturn = data.OnReturn
            });
        }
    }
}
