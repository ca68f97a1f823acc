/*
 * Shows a status as text over a colour taken from MarkersHelper.statuses. It is fed in three ways:
 * by the base class with RefreshData, directly through Refresh with one status, or through Refersh
 * with a list of issues, which first checks whether all of them share one status. Status is set
 * only while a single status is shown and is null otherwise.
 */
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using vim;

namespace info
{
    /// <summary>
    /// The status field: the status text on its colour, or "multiple" when the issues differ.
    /// </summary>
    public class MarkerInfoStatus : MarkerInfoFieldView<MarkerInfoStatus.RefreshData>
    {
        public struct RefreshData
        {
            public RefNullable<Marker.StatusEnum> statusEnum;
            public bool isInherited;
            public bool IsMultiple;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField] public iGUIElement background;
        [SerializeField] private iGUIElement statusColor;
        [SerializeField] private iGUILabel statusText;
        [SerializeField] private iGUIElement inheritedMark;

        public RefNullable<Marker.StatusEnum> Status { get; private set; }

        protected override void Show(RefreshData data)
        {
            RefreshEditField(data.baseData);
            if (inheritedMark != null)
                inheritedMark.setEnabled(data.isInherited);
            // A null status without the multiple flag also shows Multiple, whereas the priority
            // and colour fields show None in that case.
            if (data.IsMultiple || data.statusEnum == null)
                ShowMultiple();
            else
                Refresh(data.statusEnum.Value);
        }

        protected override void ClearView()
        {
            Status = null;
            SetTexts(string.Empty, Color.white);
        }

        public void Refresh(Marker.StatusEnum status)
        {
            Status = new RefNullable<Marker.StatusEnum>(status);
            MarkersHelper.Status look;
            // A status missing from the table shows its enum name on white.
            if (MarkersHelper.statuses.TryGetValue(status, out look))
                SetTexts(look.text, look.color);
            else
                SetTexts(status.ToString(), Color.white);
        }

        /// <summary>Shows the common status of the issues, or "multiple".</summary>
        public void Refersh(List<MarkerComponent> issues)
        {
            Marker.StatusEnum status;
            // ListUtil.IsSameFields is given each issue's Status and == as the comparison; a null
            // or empty list skips the check and shows Multiple.
            if (issues != null && issues.Count > 0 && ListUtil.IsSameFields(issues, i => i.data.Status, (a, b) => a == b, out status))
                Refresh(status);
            else
                ShowMultiple();
        }

        public void ShowMultiple()
        {
            Status = null;
            SetTexts(UserText.GetLocalizedString("Multiple"), Color.white);
        }

        private void SetTexts(string text, Color color)
        {
            if (statusText != null)
                statusText.label.text = text;
            if (statusColor != null)
                statusColor.setBackgroundColor(color);
        }
    }
}
