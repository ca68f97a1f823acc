/*
 * Shows one text value of an issue or template, with an optional inherited mark. In normal mode it
 * shows the given text in normalTextColor. In multiple mode it shows the localized "Multiple" text
 * in multipleTextColor. The base class routes refresh and clear calls here. ChangeText and
 * ShowMultiple can also be called directly, and they raise the height change themselves because
 * the new text may wrap differently. RefreshStyle only tints the container background to mark a
 * pending multi-edit change.
 */
using aux;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// A text field of the info panel (title, dates, users, yes/no texts).
    /// </summary>
    public class MarkerInfoCommonField : MarkerInfoFieldView<MarkerInfoCommonField.RefreshData>
    {
        public enum Mode
        {
            NORMAL,
            MULTIPLE
        }

        /// <summary>Selected marks a pending multi-edit change.</summary>
        public enum eStyle
        {
            Normal,
            Selected
        }

        public struct RefreshData
        {
            public GUIEditInfoFiled.Data baseData;
            public string text;
            public Mode mode;
            public bool isInherited;

            public RefreshData(GUIEditInfoFiled.Data baseData, string text, Mode mode, bool isInherited)
            {
                this.baseData = baseData;
                this.text = text;
                this.mode = mode;
                this.isInherited = isInherited;
            }
        }

        [SerializeField] private iGUILabel valueLabel;
        [SerializeField] private iGUIElement inheritedMark;
        [SerializeField] private Color normalTextColor = Color.black;
        [SerializeField] private Color multipleTextColor = Color.gray;
        [SerializeField] private Color selectedBackground = new Color(0.75f, 0.85f, 1f);

        public string Text { get; private set; }

        protected override void Show(RefreshData data)
        {
            RefreshEditField(data.baseData);
            // In MULTIPLE mode data.text is ignored and the label shows the localized Multiple
            // text instead.
            if (data.mode == Mode.MULTIPLE)
                ShowMultiple();
            else
                ChangeText(data.text);
            if (inheritedMark != null)
                inheritedMark.setEnabled(data.isInherited);
        }

        protected override void ClearView()
        {
            ChangeText(string.Empty);
            if (inheritedMark != null)
                inheritedMark.setEnabled(false);
        }

        public void ChangeText(string text)
        {
            // Null becomes empty, so Text is never null.
            Text = text ?? string.Empty;
            if (valueLabel != null)
            {
                valueLabel.label.text = Text;
                // The colour is reset on every call, so text written after multiple mode no longer
                // shows in multipleTextColor.
                valueLabel.setLabelColor(normalTextColor);
            }
            CallHeightChanged();
        }

        /// <summary>The selected issues hold different values.</summary>
        public void ShowMultiple()
        {
            // Text holds the localized word itself, so readers of Text see "Multiple" rather than
            // an empty value in this state.
            Text = UserText.GetLocalizedString("Multiple");
            if (valueLabel != null)
            {
                valueLabel.label.text = Text;
                valueLabel.setLabelColor(multipleTextColor);
            }
            CallHeightChanged();
        }

        public void RefreshStyle(eStyle style)
        {
            if (container != null)
                container.setBackgroundColor(style == eStyle.Selected ? selectedBackground : Color.white);
        }
    }
}
