/*
 * Offers a yes/no choice with a caption and optional custom labels for the two answers, on top of
 * the shared options editor. Show passes the data on and wraps its OnReturn so that the old
 * onFinish event fires too. The old Refresh overload maps its two flags to that data.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// Yes/no editor (public, I am watching, Procore attachment, elevate-to-RFI options).
    /// </summary>
    public class GUIMarkerEditBool : GUIMarkerEditOptions<bool, GUIMarkerEditBool.RefreshData>
    {
        public struct RefreshData
        {
            public string caption;
            public string trueText;
            public string falseText;
            public bool canSelectNone;
            public RefNullable<bool> toSelect;
            public Action<RefNullable<bool>> OnReturn;
        }

        [SerializeField] private iGUILabel captionLabel;
        [SerializeField] private Option yesOption;
        [SerializeField] private Option noOption;

        private string trueText;
        private string falseText;

        /// <summary>The old form of the editor's result: whether a value was chosen, and the value.</summary>
        public event Action<bool, bool> onFinish;

        protected override List<bool> GetValues()
        {
            // true comes first, so index 0 pairs with yesOption and index 1 with noOption in
            // GetOption.
            return new List<bool> { true, false };
        }

        protected override Option GetOption(int index)
        {
            return index == 0 ? yesOption : noOption;
        }

        protected override string GetCaption(bool value)
        {
            // Empty or null custom text falls back to the shared Yes/No words; the old Refresh,
            // for example, leaves both texts null.
            if (value)
                return string.IsNullOrEmpty(trueText) ? UserText.Yes : trueText;
            return string.IsNullOrEmpty(falseText) ? UserText.No : falseText;
        }

        protected override void Show(RefreshData data)
        {
            trueText = data.trueText;
            falseText = data.falseText;
            if (captionLabel != null)
                captionLabel.label.text = data.caption ?? string.Empty;
            // The new callback runs before onFinish. A null choice gives onFinish(false, false),
            // and a pick of true gives (true, true).
            var onReturn = data.OnReturn;
            ShowOptions(new OptionsData
            {
                toSelect = data.toSelect,
                canSelectNone = data.canSelectNone,
                OnReturn = value =>
                {
                    if (onReturn != null)
                        onReturn(value);
                    if (onFinish != null)
                        onFinish(value != null, value != null && value.Value);
                }
            });
        }

        /// <summary>Opens the editor in its old form: anySelected tells whether value is chosen.</summary>
        public void Refresh(bool anySelected, bool value)
        {
            // The none option is always offered here. When anySelected is false, nothing is
            // selected, so the none option is highlighted.
            Show(new RefreshData
            {
                canSelectNone = true,
                toSelect = anySelected ? new RefNullable<bool>(value) : null
            });
        }
    }
}
