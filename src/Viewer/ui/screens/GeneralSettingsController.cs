/*
 * Connects the general settings page to SettingsService.Instance.CurrentSettings in both
 * directions. Start wires each combo box and toggle so that clicks assign a setting, subscribes to
 * the settings' change events, and seeds each control from the current value. Combo selections are
 * set directly inside those change handlers. The three toggles and the spell-checker language
 * instead go through a repaint flag that Update clears on the next visible frame. Choosing a
 * working folder queues a folder-change process on the progress screen.
 */
using UnityEngine;
using System;

using application.logic;
using aux;
using ui.common;
using Daltalia.Localization;
using settings;

namespace ui.screens
{
	sealed public class GeneralSettingsController : MonoBehaviour
    {
        [SerializeField] BrowseFolderController workinFolderController;
        [SerializeField] ExpandableComboBox languagesComboBox;
        [SerializeField] ExpandableComboBox measureUnitsComboBox;
        [SerializeField] ExpandableComboBox projectStartupModeComboBox;
        [SerializeField] ExpandableComboBox uiScaleComboBox;

        [SerializeField] ToggleButton rtlSupportElement;
        [SerializeField] ToggleButton autoUpdateElement;
        [SerializeField] ToggleButton spellCheckerElement;
        [SerializeField] Area spellCheckerLanguageComboboxContainer;
        [SerializeField] ExpandableComboBox spellCheckerLanguageCombobox;

        /// <summary>
        /// Set by FireRepaintRequest and cleared in Update only after Repaint has run while the
        /// page is visible.
        /// </summary>
        bool doesNeedRepaint;
        void Start ()
        {
            InitializeLanguageComboBox();
            this.languagesComboBox.Items.OnItemWasClicked += this.ChangeLanguageHandler;
            SettingsService.Instance.CurrentSettings.OnCurrentLanguageWasChanged += this.OnCurrentLanguageWasChangedHandler;
            // Each subscription is followed by a direct call with the current value, so the
            // control shows the setting before any change event arrives.
            OnCurrentLanguageWasChangedHandler( SettingsService.Instance.CurrentSettings.CurrentLanguage );

            // Item ids equal the UnitsEnum integer values, and OnMeasureUnitsWasChangedHandler
            // maps the same values back to the selection.
            measureUnitsComboBox.Items.OnItemWasClicked += 
                (long id) => { SettingsService.Instance.CurrentSettings.Units = (UnitsEnum) id; };
            SettingsService.Instance.CurrentSettings.UnitsChanged += this.OnMeasureUnitsWasChangedHandler;
            OnMeasureUnitsWasChangedHandler(SettingsService.Instance.CurrentSettings.Units);

            // ChangeWorkingFolder reads workinFolderController.Path at the moment the event fires.
            this.workinFolderController.OnPathWasChanged += this.ChangeWorkingFolder;

            OnUIScaleWasChangedHandler( SettingsService.Instance.CurrentSettings.UIScale );
            SettingsService.Instance.CurrentSettings.OnUIScaleWasChanged += this.OnUIScaleWasChangedHandler;
            uiScaleComboBox.Items.OnItemWasClicked += 
                (long id) => { SettingsService.Instance.CurrentSettings.UIScale = (UIScaleEnum)id; };

            projectStartupModeComboBox.Items.OnItemWasClicked +=
                (long id) => { SettingsService.Instance.CurrentSettings.StartupMode = (ProjectOpener.StartupMode)id; };
            SettingsService.Instance.CurrentSettings.OnChangedStartupMode +=
                this.OnProjectStartupModeChangedHandler;
            this.OnProjectStartupModeChangedHandler();

            // Each time the settings screen becomes current, the shown path is refreshed from
            // GlobalConfig.WorkingFolder through PathSilent rather than Path.
            FeaturesController.Instance.CurrentStateChanged += ( ScreensEnum from, ScreensEnum to ) => {
                if (to == ScreensEnum.SETTINGS_SCREEN)
                {
                    workinFolderController.PathSilent = ralveto.Utils.GlobalConfig.WorkingFolder;
                }
            };

            // The toggles only flip the setting. Their visual state changes later, when the
            // matching change event below requests a repaint.
            rtlSupportElement.clickCallback += () => {
                SettingsService.Instance.CurrentSettings.IsRTLEnabled = 
                    !SettingsService.Instance.CurrentSettings.IsRTLEnabled;
            };
            autoUpdateElement.clickCallback += () => {
                SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value = 
                    !SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value;
            };
            spellCheckerElement.clickCallback += () => {
                SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value = 
                    !SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value;
            };
            spellCheckerLanguageCombobox.Items.OnItemWasClicked += (long id) => {
                // The id is cast to ulong before EnumUtil.FromInt, which is also given
                // SupportedLanguageEnum.None.
                SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.Value = EnumUtil.FromInt( (ulong) id, SupportedLanguageEnum.None );
            };

            SettingsService.Instance.CurrentSettings.OnIsRTLEnabledWasChanged += FireRepaintRequest;
            SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.OnChanged += (bool value) => { FireRepaintRequest(); };
            SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.OnChanged += (bool value) => { FireRepaintRequest(); };
            SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.OnChanged += (value) => { FireRepaintRequest(); };

            FireRepaintRequest();
        }
        void Update ()
        {
            // While the page is hidden, pending repaints wait; several requests in one frame lead
            // to a single Repaint.
            if (! UIHelper.IsVisible(transform) ) return;

            if (doesNeedRepaint)
            {
                Repaint();
                doesNeedRepaint = false;
            }
        }
        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }
        void Repaint()
        {
            rtlSupportElement.CurrentState = SettingsService.Instance.CurrentSettings.IsRTLEnabled ? 1 : 0;
            autoUpdateElement.CurrentState = SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value ? 1 : 0;
            spellCheckerElement.CurrentState = SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value ? 1 : 0;
            // The language combo is made passive while the spell checker is off, but its selection
            // still follows the stored language.
            spellCheckerLanguageComboboxContainer.Passive = !SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value;
            spellCheckerLanguageCombobox.Items.SelectedItemId = (int) SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.Value;
        }
        private void ChangeWorkingFolder()
        {
            // The change runs as a process queued on ProgressScreenController rather than inline
            // in the callback.
            var process = new @async.ChangeWorkingFolderProcess(workinFolderController.Path); 
            ProgressScreenController.Instance.QueueProcess(process);
        }
        /// <summary>
        /// Fills combo item titles with the localization's language names. The loop skips None, any
        /// language the localization does not return, and any enum value without a combo item
        /// (logging a warning for the last case), and it never stops early.
        /// </summary>
        private void InitializeLanguageComboBox()
        {
            foreach (SupportedLanguageEnum langId in Enum.GetValues(typeof(SupportedLanguageEnum)))
            {
                if (langId == SupportedLanguageEnum.None)
                    continue;

                var language = LocalizationImpl.Instance.Language(langId.ToString());

                if (language == null)
                    continue;

                var item = languagesComboBox.Items.GetView((int)langId);
                if (item == null)
                {
                    Debug.LogWarning("Can't find item for id: " + langId); continue;
                }
                item.Title = language.name;
            }
        }
        private void OnMeasureUnitsWasChangedHandler(UnitsEnum value)
        {
            this.measureUnitsComboBox.Items.SelectedItemId = (int)value;
        }
        private void OnUIScaleWasChangedHandler(UIScaleEnum value)
        {
            this.uiScaleComboBox.Items.SelectedItemId = (int)value;
        }
        private void OnCurrentLanguageWasChangedHandler(SupportedLanguageEnum value)
        {
            this.languagesComboBox.Items.SelectedItemId = (int)value;
        }
        private void OnProjectStartupModeChangedHandler()
        {
            this.projectStartupModeComboBox.Items.SelectedItemId =
                (int)SettingsService.Instance.CurrentSettings.StartupMode;
        }

        private void ChangeLanguageHandler(long id)
        {
            // An id of -1 becomes None; any other id is cast straight to SupportedLanguageEnum.
            // For example, id 2 selects the language whose enum value is 2.
            SettingsService.Instance.CurrentSettings.CurrentLanguage = (SupportedLanguageEnum) ( id == -1L ? (int) SupportedLanguageEnum.None : (int) id);
        }
    }
}
