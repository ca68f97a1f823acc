/*
 * Offers the four statuses, captioned from MarkersHelper.statuses, and allows Closed only when
 * canClose is set. It takes either the new RefreshData or the old form, where the Refresh
 * overloads open it on one status or on none and report the choice through onFinish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

namespace info
{
    /// <summary>
    /// Status editor: one option per status; Close only when the user may close the issue(s).
    /// </summary>
    public class GUIMarkerEditStatus : GUIMarkerEditOptions<Marker.StatusEnum, GUIMarkerEditStatus.RefreshData>
    {
        public struct RefreshData
        {
            public bool canClose;
            public bool canSelectNone;
            public RefNullable<Marker.StatusEnum> toSelect;
            public Action<RefNullable<Marker.StatusEnum>> OnReturn;
        }

        [SerializeField] private Option openOption;
        [SerializeField] private Option inProgressOption;
        [SerializeField] private Option solvedOption;
        [SerializeField] private Option closedOption;

        protected override List<Marker.StatusEnum> GetValues()
        {
            return new List<Marker.StatusEnum> { Marker.StatusEnum.Open, Marker.StatusEnum.InProgress, Marker.StatusEnum.Solved, Marker.StatusEnum.Closed };
        }

        protected override Option GetOption(int index)
        {
            // Index 3 and any larger index fall to closedOption, matching the fourth value in
            // GetValues.
            switch (index)
            {
                case 0: return openOption;
                case 1: return inProgressOption;
                case 2: return solvedOption;
                default: return closedOption;
            }
        }

        protected override string GetCaption(Marker.StatusEnum value)
        {
            MarkersHelper.Status look;
            // A status missing from the table shows its enum name.
            return MarkersHelper.statuses.TryGetValue(value, out look) ? look.text : value.ToString();
        }

        /// <summary>The old form's result: whether a status was chosen, and the status.</summary>
        public event Action<bool, Marker.StatusEnum> onFinish;

        /// <summary>Opens the editor in its old form on a status.</summary>
        public void Refresh(Marker.StatusEnum status, bool canClose)
        {
            // The given status starts highlighted.
            ShowOld(new RefNullable<Marker.StatusEnum>(status), canClose);
        }

        /// <summary>Opens the editor in its old form with no status chosen (the issues differ).</summary>
        public void Refresh(bool canClose)
        {
            ShowOld(null, canClose);
        }

        /// <summary>
        /// The old form always offers the none option. A pick of Solved reaches onFinish as (true,
        /// Solved), and the none option reaches it as false with the enum's default value.
        /// </summary>
        private void ShowOld(RefNullable<Marker.StatusEnum> status, bool canClose)
        {
            Show(new RefreshData
            {
                canClose = canClose,
                canSelectNone = true,
                toSelect = status,
                OnReturn = value =>
                {
                    if (onFinish != null)
                        onFinish(value != null, value != null ? value.Value : default(Marker.StatusEnum));
                }
            });
        }

        protected override void Show(RefreshData data)
        {
            // canClose is copied to a local so the predicate keeps this call's value. With
            // canClose false, Closed turns passive and Pick ignores it, so a Closed click then
            // calls nothing.
            bool canClose = data.canClose;
            ShowOptions(new OptionsData
            {
                toSelect = data.toSelect,
                canSelectNone = data.canSelectNone,
                isAllowed = status => status != Marker.StatusEnum.Closed || canClose,
                OnReturn = data.OnReturn
            });
        }
    }
}
