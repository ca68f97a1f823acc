/*
 * Wraps one button whose action is supplied on each refresh. The click callback is bound once in
 * Awake and forwards to whatever handler is current at click time.
 */
using System;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// A field that is a single button (attach photo, duplicate template).
    /// </summary>
    public class MarkerInfoSingleButton : MonoBehaviour, IRefreshableBy<MarkerInfoSingleButton.RefreshData>, IChangeVisible, IClearable
    {
        public struct RefreshData
        {
            public Action ClickHandler;
        }

        [SerializeField] private iGUIElement container;
        [SerializeField] private iGUIElement button;

        private Action clickHandler;

        private void Awake()
        {
            if (button != null)
                button.clickCallback += e => Click();
        }

        public void Click()
        {
            if (clickHandler != null)
                clickHandler();
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            clickHandler = data.ClickHandler;
            if (button != null)
                button.setEnabled(clickHandler != null);
        }

        void IClearable.Clear()
        {
            // After Clear a click does nothing, while the button keeps its last enabled state.
            clickHandler = null;
        }

        void IChangeVisible.SetVisible(bool visible)
        {
            if (container != null)
                container.setEnabled(visible);
        }
    }
}
