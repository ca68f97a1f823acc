using System;
using iGUI;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// A tool window shown in a side panel (layers, rooms, ...). The panel (ChildHolderPanel) sets
    /// it as its child, moves it under its own transform (Parent) and shows or hides it; the window
    /// asks to be closed with FireClosed.
    /// </summary>
    public abstract class PanelChild : MonoBehaviour, IPanelChild
    {
        public event Action Closed;

        /// <summary>The root iGUI element of the window.</summary>
        protected iGUIElement panelHolder;

        protected virtual void Awake()
        {
            panelHolder = GetComponent<iGUIElement>();
        }

        public virtual bool Visible
        {
            get
            {
                if (panelHolder == null)
                    panelHolder = GetComponent<iGUIElement>();
                return panelHolder != null ? panelHolder.enabled : gameObject.activeSelf;
            }
            set
            {
                if (panelHolder == null)
                    panelHolder = GetComponent<iGUIElement>();
                if (panelHolder != null)
                    panelHolder.setEnabled(value);
                else
                    gameObject.SetActive(value);
            }
        }

        public Transform Parent
        {
            get { return transform.parent; }
            set { transform.SetParent(value, false); }
        }

        public virtual void Hide()
        {
            Visible = false;
        }

        public virtual void Minimize()
        {
        }

        public virtual void Open()
        {
            Visible = true;
        }

        public void FireClosed()
        {
            if (Closed != null)
                Closed();
        }
    }
}
