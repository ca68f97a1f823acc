using System;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// The edit part of an info field: the edit button (shown while the field may be edited) and
    /// the background marking a pending multi-edit change.
    /// </summary>
    public class GUIEditInfoFiled : MonoBehaviour
    {
        public struct Data
        {
            public Action EditHandler;
            public bool isEditable;
            public bool showSelectionBackground;
        }

        [SerializeField] private iGUIElement editButton;
        [SerializeField] private iGUIElement selectionBackground;
        [SerializeField] private Color selectionColor = new Color(0.75f, 0.85f, 1f);
        [SerializeField] private Color normalColor = Color.white;

        private Action editHandler;

        public bool IsEditable { get; private set; }

        private void Awake()
        {
            if (editButton != null)
                editButton.clickCallback += e => Edit();
        }

        public void Refresh(Data data)
        {
            editHandler = data.EditHandler;
            IsEditable = data.isEditable && data.EditHandler != null;
            if (editButton != null)
                editButton.setEnabled(IsEditable);
            ShowSelection(data.showSelectionBackground);
        }

        public void ShowSelection(bool selected)
        {
            if (selectionBackground != null)
                selectionBackground.setBackgroundColor(selected ? selectionColor : normalColor);
        }

        /// <summary>Opens the field's editor (the button click; also the hotkey of the field).</summary>
        public void Edit()
        {
            if (IsEditable && editHandler != null)
                editHandler();
        }

        public void Clear()
        {
            editHandler = null;
            IsEditable = false;
            if (editButton != null)
                editButton.setEnabled(false);
            ShowSelection(false);
        }
    }
}
