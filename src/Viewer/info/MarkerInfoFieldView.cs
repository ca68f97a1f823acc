using System;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// Common part of the read-only fields of the info panel: the field is shown while it has data,
    /// cleared when its controller is cleared, and reports height changes to the panel.
    /// </summary>
    public abstract class MarkerInfoFieldView<DATA> : MonoBehaviour, IRefreshableBy<DATA>, IChangeVisible, IClearable, MarkerInfoGuiElements.IHeightChanger
    {
        [SerializeField] public iGUIElement container;
        [SerializeField] protected GUIEditInfoFiled editField;

        public event Action OnHeightChanged;

        protected void RefreshEditField(GUIEditInfoFiled.Data baseData)
        {
            if (editField != null)
                editField.Refresh(baseData);
        }

        /// <summary>Binds the edit button directly (the multi-issue panel of 014).</summary>
        public void SetEditHandler(Action handler, bool editable)
        {
            RefreshEditField(new GUIEditInfoFiled.Data { EditHandler = handler, isEditable = editable });
        }

        protected void CallHeightChanged()
        {
            if (OnHeightChanged != null)
                OnHeightChanged();
        }

        void IRefreshableBy<DATA>.Refresh(DATA data)
        {
            Show(data);
            CallHeightChanged();
        }

        void IClearable.Clear()
        {
            if (editField != null)
                editField.Clear();
            ClearView();
        }

        void IChangeVisible.SetVisible(bool visible)
        {
            if (container != null && container.enabled != visible)
            {
                container.setEnabled(visible);
                CallHeightChanged();
            }
        }

        protected abstract void Show(DATA data);

        protected abstract void ClearView();
    }
}
