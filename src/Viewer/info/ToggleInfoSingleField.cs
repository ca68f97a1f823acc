/*
 * Renders one yes/no issue field. Show refreshes the base edit field, caption and inherited mark
 * from a RefreshData, then stores the value and writes Multiple, None, Yes or No into the value
 * label. ClearView empties both the stored value and the label.
 */
using aux;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// A yes/no field (public, I am watching) with its edit button; "multiple" when the issues
    /// differ.
    /// </summary>
    public class ToggleInfoSingleField : MarkerInfoFieldView<ToggleInfoSingleField.RefreshData>
    {
        public struct RefreshData
        {
            public RefNullable<bool> value;
            public bool IsMultiple;
            public bool isInherited;
            public string caption;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField] private iGUILabel captionLabel;
        [SerializeField] private iGUILabel valueLabel;
        [SerializeField] private iGUIElement inheritedMark;

        public RefNullable<bool> Value { get; private set; }

        protected override void Show(RefreshData data)
        {
            RefreshEditField(data.baseData);
            if (captionLabel != null && data.caption != null)
                captionLabel.label.text = data.caption;
            if (inheritedMark != null)
                inheritedMark.setEnabled(data.isInherited);

            // Value is forced to null when the issues differ, so a caller reading Value after a
            // multiple refresh gets no value rather than one issue's value. The label still reads
            // Multiple, not None.
            Value = data.IsMultiple ? null : data.value;
            string text;
            if (data.IsMultiple)
                text = UserText.GetLocalizedString("Multiple");
            else if (Value == null)
                text = UserText.None;
            else
                text = Value.Value ? UserText.Yes : UserText.No;
            if (valueLabel != null)
                valueLabel.label.text = text;
        }

        protected override void ClearView()
        {
            Value = null;
            if (valueLabel != null)
                valueLabel.label.text = string.Empty;
        }
    }
}
