/*
 * Offers one option per priority value, captioned from MarkersHelper.priorities, with no
 * restriction on which value may be picked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

namespace info
{
    /// <summary>
    /// Priority editor: one option per priority, named as MarkersHelper.priorities shows them.
    /// </summary>
    public class GUIMarkerEditPriority : GUIMarkerEditOptions<Marker.PriorityEnum, GUIMarkerEditPriority.RefreshData>
    {
        public struct RefreshData
        {
            public bool canSelectNone;
            public RefNullable<Marker.PriorityEnum> toSelect;
            public Action<RefNullable<Marker.PriorityEnum>> OnReturn;
        }

        /// <summary>In the order of Marker.PriorityEnum (None, Trivial, Minor, Major, Critical, Blocker).</summary>
        [SerializeField] private Option[] priorityOptions = new Option[0];

        protected override List<Marker.PriorityEnum> GetValues()
        {
            // Enum.GetValues returns the values sorted by their numbers, and that order sets which
            // priorityOptions entry each value pairs with.
            return new List<Marker.PriorityEnum>((Marker.PriorityEnum[])Enum.GetValues(typeof(Marker.PriorityEnum)));
        }

        protected override Option GetOption(int index)
        {
            // Values beyond the array get no element, so ShowOptions skips them and they cannot be
            // clicked.
            return index < priorityOptions.Length ? priorityOptions[index] : null;
        }

        protected override string GetCaption(Marker.PriorityEnum value)
        {
            IssuePriorityData look;
            // A priority missing from the table shows its enum name.
            return MarkersHelper.priorities.TryGetValue(value, out look) ? look.name : value.ToString();
        }

        protected override void Show(RefreshData data)
        {
            // OnReturn is passed on unwrapped, so callers receive the result directly.
            ShowOptions(new OptionsData
            {
                toSelect = data.toSelect,
                canSelectNone = data.canSelectNone,
                OnReturn = data.OnReturn
            });
        }
    }
}
