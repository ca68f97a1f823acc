/*
 * Shows a scene-object tree panel that can be hidden, minimized to a narrow strip, or opened in
 * full. It is exposed to a panel host through a nested IPanelChild adapter, whose Visible, Open
 * and Hide calls drive the panel's private IsVisible setter. That setter brackets each change with
 * will/did callbacks: appearing hooks the ToolTip visibility and close events and refreshes the
 * controller, while disappearing unhooks them, deactivates the tooltip and resets the controller.
 * Refresh toggles the canvas, the two panels and the toolbar, and pushes LeftBorderX into the
 * tooltip's description panel offset. Moving from the scene screen to a non-modal screen hides the
 * panel.
 */
using application.logic;
using aux;
using controller;
using System;
using UnityEngine;
using UnityEngine.UI;

using ui.screens;
using UnityEngine.EventSystems;

namespace ui5
{
    public sealed class SceneObjectTreePanel : MonoBehaviour
    {
        [SerializeField] SceneObjectTreeController controller = null;

        [NonSerialized] Canvas canvas;

        [SerializeField] RectTransform minimizedPanel = null;
        [SerializeField] RectTransform fullPanel = null;

        [Header("Toolbar")]
        [SerializeField] Button hideElement = null;
        [SerializeField] Button unhideElement = null;
        [SerializeField] Button closeElement = null;

        /// <summary>
        /// Being nested, its Visible setter can reach the outer panel's private IsVisible setter.
        /// Minimize does nothing, so minimizing happens only through the toolbar.
        /// </summary>
        private class UI3Panel : IPanelChild
        {
            public bool Visible
            {
                get { return SceneObjectTreePanel.Instance.IsVisible; }
                set { SceneObjectTreePanel.Instance.IsVisible = value; }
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

        bool _isMinimized;
        bool _isVisble;
        UI3Panel _ui3Panel = new UI3Panel();

        public static SceneObjectTreePanel Instance
        {
            get { return aux.Singleton<SceneObjectTreePanel>.Instance; }
        }

        private void Start()
        {
            canvas = GetComponent<Canvas>();

            hideElement.onClick.AddListener(Hide);
            unhideElement.onClick.AddListener(Unhide);
            closeElement.onClick.AddListener(Close);

            aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += ApplicationStateWasChanged;
        }

        private void ApplicationStateWasChanged(ScreensEnum from, ScreensEnum to)
        {
            // Moves into the message box, modal box or modal screen states are ignored, so the
            // panel keeps its state under an overlay; any other move away from the scene screen
            // hides it.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MODAL_SCREEN)
            {
                return;
            }

            if (from == ScreensEnum.SCENE_SCREEN)
            {
                IsVisible = false;
            }
        }

        public void OnInfoPanelCloseButtonWasClicked()
        {
            // Acts only when the panel is both visible and minimized; in that case the panel is
            // hidden and Closed is raised for the host.
            if (!IsVisible || !IsMinimized)
            {
                return;
            }

            IsVisible = false;

            Close();
        }

        private void OnInfoPanelVisibilityWasChanged()
        {
            if (!IsVisible)
            {
                return;
            }

            RefreshToolbar();

            // backlight an object if it's highlighted
            if (!ToolTip.Instance.IsActive && Scene.vimRoot != null)
            {
                var colliderMem = Scene.vimRoot.GetCollider(controller.SelectedNodeId);
                ToolTip.Instance.BacklightObject(colliderMem, true);
            }
        }

        private void Hide()
        {
            IsMinimized = true;
        }

        private void Unhide()
        {
            IsMinimized = false;
        }

        private void Close()
        {
            ui3Panel.FireClosed();
        }

        public SceneObjectTreeController Controller
        {
            get { return controller; }
        }

        // Border
        public float LeftBorderX
        {
            // Zero when hidden, the minimized strip's width when minimized, and otherwise the
            // controller's own LeftBorderX; Refresh uses this value to offset the tooltip's
            // description panel.
            get { return IsVisible ? (IsMinimized ? minimizedPanel.sizeDelta.x : Controller.LeftBorderX) : 0; }
        }

        public void OnViewWillAppear()
        {
        }

        public void OnViewDidAppear()
        {
            // Hooked here and unhooked in OnViewWillDisappear, so tooltip events reach the panel
            // only while it is visible.
            ToolTip.Instance.OnVisibilityWasChanged += OnInfoPanelVisibilityWasChanged;
            ToolTip.Instance.descriptionPanel.OnCloseWasClicked += OnInfoPanelCloseButtonWasClicked;
            Controller.OnViewDidAppear();

            Refresh();
        }

        public void OnViewWillDisappear()
        {
            ToolTip.Instance.OnVisibilityWasChanged -= OnInfoPanelVisibilityWasChanged;
            ToolTip.Instance.descriptionPanel.OnCloseWasClicked -= OnInfoPanelCloseButtonWasClicked;
            // Closing the panel also deactivates the tooltip and minimizes the color picker
            // screen.
            ToolTip.Instance.IsActive = false;
            ColorPickerScreen.Instance.IsMinimized = true;
        }

        public void OnViewDidDisappear()
        {
            Controller.Reset();

            Refresh();
        }

        private void Refresh()
        {
            // Does nothing while the GameObject is inactive or the component is disabled.
            if (!isActiveAndEnabled) { return; }

            // Visibility is expressed through the canvas alone; the GameObject itself stays
            // active.
            canvas.enabled = IsVisible;

            if (!IsVisible) { return; }

            RefreshToolbar();
            minimizedPanel.gameObject.SetActive(IsMinimized);
            fullPanel.gameObject.SetActive(!IsMinimized);

            if (!IsMinimized)
            {
                RefreshElements();
            }

            if (ToolTip.Instance.IsActive)
            {
                ToolTip.Instance.descriptionPanel.OffsetX = (int)LeftBorderX;
            }
        }

        private void RefreshToolbar()
        {
            // Exactly one of the hide and close buttons is shown: hide only while the full panel
            // is open and the tooltip is active, close in every other case.
            var isSpecial = !IsMinimized && ToolTip.Instance.IsActive;
            hideElement.gameObject.SetActive(isSpecial);
            closeElement.gameObject.SetActive(!isSpecial);
        }

        private void RefreshElements()
        {
            controller.FireRefreshRequest();
        }

        public bool IsMinimized
        {
            get { return _isMinimized; }
            set
            {
                // Assigning the value it already has is ignored, so Refresh runs only on a real
                // change.
                if (_isMinimized == value) { return; }

                _isMinimized = value;
                Refresh();
            }
        }

        public bool IsVisible
        {
            get { return _isVisble; }
            private set
            {
                if (_isVisble == value) { return; }

                // The will-callback runs while the old value is still stored, and the did-callback
                // runs after the new one is stored. As a result, Refresh inside OnViewDidAppear or
                // OnViewDidDisappear sees the new visibility and enables or disables the canvas to
                // match.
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
