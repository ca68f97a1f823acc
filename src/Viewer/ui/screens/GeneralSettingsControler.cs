/*
 * Binds the general settings screen's controls to the current settings in both directions. Each
 * combo box selection or toggle click writes a setting, and each settings change event pushes the
 * value back into its control; Start also pushes the initial values. The RTL and auto-update
 * toggles are not set directly: their events only raise a repaint flag, which Update consumes
 * while the screen is visible. The language titles are filled before any subscription, and the
 * working folder path is reloaded from the global config each time the feature controller enters
 * the settings screen.
 */
using settings;
using UnityEngine;
using static ralveto.Utils;

namespace ui.screens {
    public sealed class GeneralSettingsControler : MonoBehaviour {
        [SerializeField]
        private ui.common.ToggleButton showTutorialOnStartUpElement;
        [SerializeField]
        private ui.common.BrowseFolderController workinFolderController;
        [SerializeField]
        private ui.common.ExpandableComboBox languagesComboBox;
        [SerializeField]
        private ui.common.ExpandableComboBox measureUnitsComboBox;
        [SerializeField]
        private ui.common.ExpandableComboBox projectStartupModeComboBox;
        [SerializeField]
        private ui.common.ExpandableComboBox uiScaleComboBox;
        [SerializeField]
        private ui.common.ToggleButton rtlSupportElement;
        [SerializeField]
        private ui.common.ToggleButton autoUpdateElement;

        /// <summary>
        /// FireRepaintRequest sets this flag and Update clears it after Repaint, so several changes
        /// within one frame cause a single repaint, done only while the screen is visible.
        /// </summary>
        private bool doesNeedRepaint;


        private void Start() {
            InitializeLanguageComboBox();

            showTutorialOnStartUpElement.clickCallback += ShowTutorialOnStartUpElementClickHandler;

            languagesComboBox.Items.OnSelectedItemWasChanged += ChangeLanguageHandler;
            SettingsService.Instance.CurrentSettings.OnCurrentLanguageWasChanged += OnCurrentLanguageWasChangedHandler;
            // Called once by hand so the combo box shows the current language before any change
            // event arrives.
            OnCurrentLanguageWasChangedHandler(SettingsService.Instance.CurrentSettings.CurrentLanguage);

            SettingsService.Instance.CurrentSettings.OnChangedTutorialShowOnStartup += OnChangedTutorialShowOnStartupHandler;
            OnChangedTutorialShowOnStartupHandler(SettingsService.Instance.CurrentSettings.DoesTutorialShowOnStartup);

            // The combo box item ids are the numeric values of UnitsEnum, so the id is cast
            // directly; the UI scale and startup mode boxes work the same way.
            measureUnitsComboBox.Items.OnSelectedItemWasChanged += (long id) => {
                SettingsService.Instance.CurrentSettings.Units = (UnitsEnum)id;
            };
            SettingsService.Instance.CurrentSettings.UnitsChanged += OnMeasureUnitsWasChangedHandler;
            OnMeasureUnitsWasChangedHandler(SettingsService.Instance.CurrentSettings.Units);

            workinFolderController.OnPathWasChanged += ChangeWorkingFolder;

            OnUIScaleWasChangedHandler(SettingsService.Instance.CurrentSettings.UIScale);
            SettingsService.Instance.CurrentSettings.OnUIScaleWasChanged += OnUIScaleWasChangedHandler;
            uiScaleComboBox.Items.OnSelectedItemWasChanged += (long id) => {
                SettingsService.Instance.CurrentSettings.UIScale = (UIScaleEnum)id;
            };

            projectStartupModeComboBox.Items.OnSelectedItemWasChanged += (long id) => {
				SettingsService.Instance.CurrentSettings.StartupMode = (ProjectOpener.StartupMode)id;
			};

			SettingsService.Instance.CurrentSettings.OnChangedStartupMode += OnProjectStartupModeChangedHandler;
			OnProjectStartupModeChangedHandler ();

			// Reloads the path each time the settings screen is entered, so the shown folder is
			// current whenever the screen opens.
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (application.logic.ScreensEnum from, application.logic.ScreensEnum to) => {
                if(to == application.logic.ScreensEnum.SETTINGS_SCREEN) {
                    workinFolderController.PathSilent = GlobalConfig.WorkingFolder;
                }
            };

            rtlSupportElement.clickCallback += () => {
                SettingsService.Instance.CurrentSettings.IsRTLEnabled = !SettingsService.Instance.CurrentSettings.IsRTLEnabled;
            };

            autoUpdateElement.clickCallback += () => {
                // IsAutoUpdateEnabled is an evented property, so this write goes through its
                // Value, and the OnChanged subscription below requests the repaint.
                SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value = !SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value;
            };

            SettingsService.Instance.CurrentSettings.OnIsRTLEnabledWasChanged += FireRepaintRequest;
            SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.OnChanged += (value) => FireRepaintRequest();
            // Requests the first repaint, which runs on the first Update in which the screen is
            // visible.
            FireRepaintRequest();
        }

        void Update() {
            // While the screen is hidden the flag stays set, so a pending repaint is applied once
            // the screen becomes visible again.
            if(!UIHelper.IsVisible(transform)) {
                return;
            }

            if(doesNeedRepaint) {
                Repaint();
                doesNeedRepaint = false;
            }
        }

        public void FireRepaintRequest() {
            doesNeedRepaint = true;
        }

        private void Repaint() {
            rtlSupportElement.CurrentState = SettingsService.Instance.CurrentSettings.IsRTLEnabled ?
                ui.common.ToggleButton.ToggleState.On :
                ui.common.ToggleButton.ToggleState.Off;

            autoUpdateElement.CurrentState = SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value ?
                ui.common.ToggleButton.ToggleState.On :
                ui.common.ToggleButton.ToggleState.Off;
        }

        private void ChangeWorkingFolder() {
        }

        /// <summary>
        /// Fills the language item titles. None is skipped, as are languages with no localization
        /// data and languages with no item whose id matches the enum value. The Japanese item is
        /// disabled and gets no new title.
        /// </summary>
        private void InitializeLanguageComboBox() {
            foreach(SupportedLanguageEnum lang in System.Enum.GetValues(typeof(SupportedLanguageEnum))) {
                if(lang == SupportedLanguageEnum.None) {
                    continue;
                }

                var language = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Language(lang.ToString());
                if(language == null) {
                    continue;
                }

                ui.common.RadioGroupItem item = languagesComboBox.Items.GetView((int)lang);
                if(item == null) {
                    Debug.LogWarning("Can't find item for id: " + lang);
                    continue;
                }
                if(SupportedLanguageEnum.Japanese == lang) {
                    item.holder.setEnabled(false);
                    continue;
                }

                item.Title = language.name;
            }
        }

        private void OnMeasureUnitsWasChangedHandler(UnitsEnum value) {
            measureUnitsComboBox.Items.SelectedItemId = (int)value;
        }

        private void OnUIScaleWasChangedHandler(UIScaleEnum value) {
            uiScaleComboBox.Items.SelectedItemId = (int)value;
        }

        private void OnCurrentLanguageWasChangedHandler(SupportedLanguageEnum value) {
            languagesComboBox.Items.SelectedItemId = (int)value;
        }

        private void OnProjectStartupModeChangedHandler() {
			projectStartupModeComboBox.Items.SelectedItemId = (int)SettingsService.Instance.CurrentSettings.StartupMode;
		}

		private void ChangeLanguageHandler(long id) {
            // An id of -1 selects English; any other id is cast to the language enum.
            SettingsService.Instance.CurrentSettings.CurrentLanguage = id == -1L ? SupportedLanguageEnum.English : (SupportedLanguageEnum)id;
        }

        private void ShowTutorialOnStartUpElementClickHandler() {
            // Only the setting is flipped; the toggle follows through the handler subscribed in
            // Start.
            SettingsService.Instance.CurrentSettings.DoesTutorialShowOnStartup = !SettingsService.Instance.CurrentSettings.DoesTutorialShowOnStartup;
        }

        private void OnChangedTutorialShowOnStartupHandler(bool value) {
            showTutorialOnStartUpElement.CurrentState = value ?
                ui.common.ToggleButton.ToggleState.On :
                ui.common.ToggleButton.ToggleState.Off;
        }
    }
}
