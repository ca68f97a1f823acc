/*
 * Shows a viewpoints tree panel whose visibility is driven by a panel host through a nested
 * IPanelChild adapter. The adapter's Visible, Open and Hide calls go to the private IsVisible
 * setter, and the close button raises the adapter's Closed event for the host to act on. Each
 * visibility change resets the tree controller, and Refresh turns the canvas on or off, asking the
 * controller to refresh when the panel is shown.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;

using ui.screens;
using vim.unity2.shared.Constants;

namespace ui5
{
    public sealed class ViewpointsTreePanel : MonoBehaviour
    {
        [SerializeField] ViewpointsTreeController controller = null;

        [NonSerialized] Canvas canvas;

        [Header("Toolbar")]
        [SerializeField] Button closeElement = null;

        /// <summary>
        /// Being nested, its Visible setter can reach the outer panel's private IsVisible setter;
        /// Minimize does nothing.
        /// </summary>
        private class UI3Panel : IPanelChild
        {
            public bool Visible
            {
                get { return ViewpointsTreePanel.Instance.IsVisible; }
                set { ViewpointsTreePanel.Instance.IsVisible = value; }
            }

            public Transform Parent { get; set; }

            public event Action Closed;

            public void FireClosed()
            {
                if (Closed != null)
                {
                    Closed();
                }
            }

            public void Minimize()
            {
            }

            public void Open()
            {
                Visible = true;
            }

            public void Hide()
            {
                Visible = false;
            }
        }

        public IPanelChild ui3Panel
        {
            get { return _ui3Panel; }
        }

        bool _isVisble;
        UI3Panel _ui3Panel = new UI3Panel();

        public static ViewpointsTreePanel Instance
        {
            get { return aux.Singleton<ViewpointsTreePanel>.Instance; }
        }
        
        
        private void Awake()
        {           
        }

        private void Start()
        {
            canvas = GetComponent<Canvas>();

            closeElement.onClick.AddListener(Close);
        }

        private void Close()
        {
            // The panel does not hide itself here; it only raises Closed.
            ui3Panel.FireClosed();
        }

        public ViewpointsTreeController Controller
        {
            get { return controller; }
        }

        public void OnViewWillAppear()
        {
        }

        public void OnViewDidAppear()
        {
            // The controller is reset both on appearing and on disappearing, so every opening
            // starts from a reset tree.
            controller.Reset();
            Refresh();
        }

        public void OnViewWillDisappear()
        {
        }

        public void OnViewDidDisappear()
        {
            controller.Reset();

            Refresh();
        }

        private void Refresh()
        {
            // While the GameObject is inactive, the canvas state is left unchanged.
            if (!isActiveAndEnabled)
            { 
              return; 
            }

            canvas.enabled = IsVisible;

            if (!IsVisible)
            { 
              return; 
            }

            RefreshElements ();
        }

        private void RefreshElements()
        {
            controller.FireRefreshRequest();
        }

        public bool IsVisible
        {
            get { return _isVisble; }
            private set
            {
                if (_isVisble == value) { return; }

                // Will-callbacks run before the stored value changes and did-callbacks after, so
                // Refresh in OnViewDidAppear or OnViewDidDisappear sees the new visibility.
                if (_isVisble)
                {
                    OnViewWillDisappear();
                }
                else
                {
                    OnViewWillAppear();
                }

                _isVisble = value;

                if (_isVisble)
                {
                    OnViewDidAppear();
                }
                else
                {
                    OnViewDidDisappear();
                }
            }
        }
    }
}
