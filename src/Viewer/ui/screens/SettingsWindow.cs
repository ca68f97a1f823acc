/*
 * A settings window screen that remembers its opaque or transparent mode across sessions in
 * PlayerPrefs. It switches between the preference panels and a graphics-quality confirmation view.
 * Awake wires the close button, the transparency toggle and the confirmation events, and Start
 * restores the saved mode. Screen-state changes minimize the window unless the settings screen is
 * current.
 */
using UnityEngine;
using application.logic;
using aux;
using iGUI;
using ui.common;
using ui.text;
using System;
using settings;
using SettingsService = global::SettingsService;

namespace ui.screens
{
    sealed public class SettingsWindow : ui.common.Screen
    {
        /// <summary>
        /// The values double as ToggleButton states: Opaque is 0 and Transparent is 1.
        /// </summary>
        public enum WindowStateEnum
        {
            None = -1,

            Opaque = 0,            
            Transparent,
        }
        
        [Header("Common")]
        [SerializeField] Area close;
        [SerializeField] Area transparencyGroup;
        [SerializeField] ToggleButton transparency;

        [Header("3d preview")]
        [SerializeField] TransparencyAnimation backgroundTransparencyAnimation;
        [SerializeField] SettingsConfirmationGUI confirmationGui;
        [SerializeField] GraphicsSettingController qualitySettings;

        [Header("Preference panels")]
        [SerializeField] PreferencePanelController prefrencesController;

        WindowStateEnum _windowState;
        public WindowStateEnum WindowState
        {
            get { return this._windowState; }
            // Each actual change is saved under the same PlayerPrefs key that Start reads, then
            // announced. Assigning the current value does nothing.
            set
            {
                if (this._windowState == value) return;

                this._windowState = value;

                const string SettingsWindowTransparencyKey = "SettingsWindowTransparencyKey";
                PlayerPrefs.SetInt(SettingsWindowTransparencyKey, (int)this._windowState);

                if (this.OnWindowStateWasChanged != null)
                    this.OnWindowStateWasChanged(this._windowState);
            }
        }
        public event Action<WindowStateEnum> OnWindowStateWasChanged;

        protected override void Awake()
        {
            base.Awake();

            close.clickCallback += this.Close;
            // Any state other than Opaque, including None, toggles to Opaque.
            transparency.clickCallback += () => {WindowState = WindowState == WindowStateEnum.Opaque ? WindowStateEnum.Transparent : WindowStateEnum.Opaque;};
            confirmationGui.finished += () => toggleViews(false);

            qualitySettings.OnShowConfirmation += (q) => {

                toggleViews(true);
                confirmationGui.HandleConfirmQualityChange(q);
            };
            OnWindowStateWasChanged += OnWindowStateWasChangedHandler;
        }

        protected override void Start()
        {
            base.Start();
            const string SettingsWindowTransparencyKey = "SettingsWindowTransparencyKey";
            // The field starts at 0, which is Opaque, so restoring a saved Opaque returns early in
            // the setter without raising the event. The direct handler call below makes the toggle
            // and background match in every case.
            WindowState = EnumUtil.FromInt(PlayerPrefs.GetInt(SettingsWindowTransparencyKey, 0), WindowStateEnum.Opaque);
            this.OnWindowStateWasChangedHandler(WindowState);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Modal overlays leave the window's minimized state and transparency button as they
            // are.
            if (to == ScreensEnum.MEASSAGE_BOX ||
                to == ScreensEnum.MODAL_BOX ||
                to == ScreensEnum.MODAL_SCREEN)
                return;

            Minimized = to != ScreensEnum.SETTINGS_SCREEN;

            this.RefreshTransparencyBtn();
        }

        void Close()
        {
            FeaturesController.Instance.RevertState();
        }

        void toggleViews(bool isConfirmationVisible)
        {
            SuperTopToolbar.Instance.forceHideOnSettingsConfirmation = isConfirmationVisible;

            prefrencesController.IsVisble = !isConfirmationVisible;
            confirmationGui.container.enabled = isConfirmationVisible;

            // The camera may be disabled when the preference panels are hidden, which happens
            // while confirmation shows, or when the background is transparent. Listeners receive
            // that decision through CameraDisablingNeedWasChanged.
            bool willDisableCamera = !prefrencesController.IsVisble || backgroundTransparencyAnimation.Transparent;
            this.CameraDisablingNeedWasChanged?.Invoke(willDisableCamera);
        }

        public event Action<bool> CameraDisablingNeedWasChanged;

        void OnWindowStateWasChangedHandler(WindowStateEnum state)
        {
            transparency.CurrentState = (int)state;
            backgroundTransparencyAnimation.Transparent = state == WindowStateEnum.Transparent;
        }

        void RefreshTransparencyBtn()
        {
            // Transparency is offered only while a SceneBuilder instance exists. Without one, the
            // window is forced to Opaque, which the setter saves if the state differs.
            this.transparencyGroup.setEnabled(SceneBuilder.Instance != null);
            if (SceneBuilder.Instance == null)
                this.WindowState = WindowStateEnum.Opaque;
        }      
    }
}
