using System;
using iGUI;
using ui.common;
using ui6;
using UnityEngine;

namespace ui.groups_list
{
    /// <summary>
    /// A row of a toggle list: a caption on a toggle button, with a stroke frame shown while the row is
    /// selected (the keyboard cursor). A click on the button goes to OnClick; the presenter sets the
    /// state through Refresh.
    /// </summary>
    public class ToggleStrokeButtonSelectable : BaseViewIGUI, IClickable
    {
        [SerializeField] private float _height = 24f;
        [SerializeField] protected ToggleButton button;
        [SerializeField] protected iGUIElement selectionStroke;

        public float height { get { return _height; } }

        public event Action OnClick;

        protected virtual void Awake()
        {
            if (button != null)
                button.clickCallback += HandleClick;
        }

        private void HandleClick()
        {
            if (OnClick != null)
                OnClick();
        }

        public void Refresh(string caption, bool selected, bool toggled)
        {
            if (button != null)
            {
                button.Title = caption;
                button.SetState(toggled);
            }
            if (selectionStroke != null)
                selectionStroke.setEnabled(selected);
        }
    }
}
