/*
 * Shows a priority as a name and an icon looked up in MarkersHelper.priorities. A priority missing
 * from that table falls back to its enum name with no icon. The multiple flag overrides any given
 * priority. With no priority and no flag, the None text is shown.
 */
using aux;
using iGUI;
using UnityEngine;
using vim;

namespace info
{
    /// <summary>
    /// The priority field: the priority's name and icon, or "multiple" when the issues differ.
    /// </summary>
    public class MarkerInfoPriority : MarkerInfoFieldView<MarkerInfoPriority.RefreshData>
    {
        public struct RefreshData
        {
            public RefNullable<Marker.PriorityEnum> priority;
            public bool isInherited;
            public bool IsMultiple;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField] private iGUILabel priorityText;
        [SerializeField] private iGUIImage priorityIcon;
        [SerializeField] private iGUIElement inheritedMark;

        public RefNullable<Marker.PriorityEnum> Priority { get; private set; }

        protected override void Show(RefreshData data)
        {
            RefreshEditField(data.baseData);
            if (inheritedMark != null)
                inheritedMark.setEnabled(data.isInherited);

            // Priority stays null while the issues differ, so code that reads Priority cannot tell
            // multiple apart from none.
            Priority = data.IsMultiple ? null : data.priority;
            if (Priority == null)
            {
                SetLook(data.IsMultiple ? UserText.GetLocalizedString("Multiple") : UserText.None, null, Color.white);
                return;
            }
            IssuePriorityData look;
            // The table entry supplies the name, the texture and the tint used as the icon's
            // background colour.
            if (MarkersHelper.priorities.TryGetValue(Priority.Value, out look))
                SetLook(look.name, look.texture, look.textureColor);
            else
                SetLook(Priority.Value.ToString(), null, Color.white);
        }

        protected override void ClearView()
        {
            Priority = null;
            SetLook(string.Empty, null, Color.white);
        }

        private void SetLook(string text, Texture icon, Color iconColor)
        {
            if (priorityText != null)
                priorityText.label.text = text;
            if (priorityIcon != null)
            {
                priorityIcon.setImage(icon);
                priorityIcon.setBackgroundColor(iconColor);
                // The icon element is hidden whenever no texture is given, which covers the
                // multiple, none, cleared and fallback cases.
                priorityIcon.setEnabled(icon != null);
            }
        }
    }
}
