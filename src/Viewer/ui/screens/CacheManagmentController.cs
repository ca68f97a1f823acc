/*
 * Binds the cache-management settings page's toggles, combo boxes and numeric text fields to a
 * CacheManagmentModel. User input flows from the element callbacks set up in Subscribe into the
 * model's properties. The model's OnChanged event, subscribed through the Model setter, raises a
 * repaint flag, and Update copies every model value back into the elements once per visible frame.
 * Start must run first: it creates the model, re-reads stored settings whenever the settings
 * screen becomes current, wires the callbacks and requests the first repaint.
 */
using UnityEngine;
using ui.common;
using aux;
using ui.text;
using IssueFilterEnum = vim.LoadFullCahceAndGCSettings.ZENROVEX.IssueFilterEnum;
using RemoveBySyncOpenDateEnum = vim.LoadFullCahceAndGCSettings.ZENROVEX.RemoveBySyncOpenDateEnum;

using application.logic;

namespace ui.screens
{
	sealed public class CacheManagmentController : MonoBehaviour
    {
        [SerializeField] ToggleButton offloadContentFromCacheElement;
        [Space]
        [SerializeField] ToggleButton downloadContentsOfClosedIssuesForFieldElement;
        [SerializeField] ComboBox zenrovexIssueFilterElement;
        [SerializeField] TextControl attachedDocumentsSizeElement;

        [Space]
        [SerializeField] ToggleButton offloadDocumentsThatAreGreaterThanElement;
        [SerializeField] TextControl fileSizeElement;

        [Space]
        [SerializeField] ToggleButton keepProjectTemporaryCacheSizeUnderElement;
        [SerializeField] TextControl cacheSizeElement;

        [Space]
        [SerializeField] ToggleButton offloadDocumentsByDateElement;
        [SerializeField] ComboBox removeByElement;
        [SerializeField] TextControl dateElement;

        CacheManagmentModel _model;
        /// <summary>
        /// Moves the OnChanged subscription from the old model to the new one, so only the current
        /// model can request repaints. The equality check returns early, so assigning the same
        /// instance again does not subscribe the handler a second time. Every actual swap,
        /// including one to null, requests a repaint.
        /// </summary>
        CacheManagmentModel Model
        {
            get { return _model; }
            set
            {
                if (_model == value) return;

                if (_model != null)
                    _model.OnChanged -= FireRepaintRequest;
                this._model = value;
                if (_model != null)
                    _model.OnChanged += FireRepaintRequest;

                FireRepaintRequest();
            }
        }

        /// <summary>
        /// Start calls this once; each handler does nothing while Model is null.
        /// </summary>
        void Subscribe()
        {
            offloadContentFromCacheElement.clickCallback+=()=> {
                if (Model != null)
                {
                    // The two closed-issue options are kept opposite. Offload flips first, then
                    // download is set to the negation of the new offload value. Example: offload
                    // is true and download is false; a click makes offload false, then download
                    // true.
                    Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value =
                        !Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value;
                    Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value = 
                        !Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value;
                }
            };
            downloadContentsOfClosedIssuesForFieldElement.clickCallback += () => {
                if (Model != null)
                {
                    // Mirror of the offload handler: download flips, then offload becomes its
                    // negation, so after a click the two are always opposite.
                    Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value = 
                        !Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value;
                    Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value =
                        !Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value;
                }
            };
            zenrovexIssueFilterElement.Items.OnItemWasClicked += (long id) => {
                if (Model != null)
                {
                    // The clicked item id is narrowed to int and mapped to IssueFilterEnum by
                    // EnumUtil.FromInt, which is also given OnlyCurrentIssue.
                    Model.ZENROVEXIssueFilter.Value = EnumUtil.FromInt( (int) id, IssueFilterEnum.OnlyCurrentIssue);
                }
            };

            // Text that does not parse as int leaves the model untouched. That covers an empty
            // field and also digit strings beyond int range, such as 3000000000.
            System.Action<string> changeDocsSize = (string str) => {
                int val = 0;
                if (Model != null && int.TryParse(str, out val))
                {
                    Model.AttachedDocumentsSize.Value = val;
                }
            };
            // Both Enter and loss of focus commit the current text, so pressing Enter and then
            // leaving the field parses and assigns the same value twice.
            attachedDocumentsSizeElement.enterKeyCallback += (TextControl controll) => {
                changeDocsSize(controll.Title);
            };
            attachedDocumentsSizeElement.unFocusCallback += (TextControl controll) => {
                changeDocsSize(controll.Title);
            };
            attachedDocumentsSizeElement.ShouldChangeValue += TypeHelper.ValidateDigits;

            offloadDocumentsThatAreGreaterThanElement.clickCallback += () => {
                if (Model != null)
                {
                    Model.DoesNeedOffloadDocumentsThatAreGreaterThan.Value =
                        !Model.DoesNeedOffloadDocumentsThatAreGreaterThan.Value;
                }
            };
            // A successful parse repaints through the model's OnChanged. A failed parse or a null
            // model requests a repaint directly instead, so on the next visible frame an emptied
            // field is redrawn with the model's FileSize, or with empty text if there is no model.
            System.Action<string> changeFileSize = (string value) => {
                int val = 0;
                if (Model != null && int.TryParse(value, out val))
                {
                    Model.FileSize.Value = val;
                }
                else
                    FireRepaintRequest();                
            };
            fileSizeElement.enterKeyCallback += (TextControl controll) => {
                changeFileSize(controll.Title);
            };
            fileSizeElement.unFocusCallback += (TextControl controll) => {
                changeFileSize(controll.Title);
            };
            fileSizeElement.ShouldChangeValue += TypeHelper.ValidateDigits;

            keepProjectTemporaryCacheSizeUnderElement.clickCallback += () => {
                if (Model != null)
                {
                    Model.DoesNeedKeepProjectTemporaryCacheSizeUnder.Value =
                        !Model.DoesNeedKeepProjectTemporaryCacheSizeUnder.Value;
                }
            };
            System.Action<string> changeCacheSize = (string str) => {
                int val = 0;
                if (Model != null && int.TryParse(str, out val))
                {
                    Model.CacheSize.Value = val;
                }
            };
            cacheSizeElement.enterKeyCallback += (TextControl controll) => {
                changeCacheSize(controll.Title);
            };
            cacheSizeElement.unFocusCallback += (TextControl controll) => {
                changeCacheSize(controll.Title);
            };
            cacheSizeElement.ShouldChangeValue += TypeHelper.ValidateDigits;

            offloadDocumentsByDateElement.clickCallback += () => {
                if (Model != null)
                {
                    Model.DoesNeedOffloadDocumentsByDate.Value = !Model.DoesNeedOffloadDocumentsByDate.Value;
                }
            };
            removeByElement.Items.OnItemWasClicked += (long id) => {
                if (Model != null)
                {
                    // Same id-to-enum mapping as the issue filter, with NextSync given to
                    // EnumUtil.FromInt.
                    Model.RemoveByDate.Value = EnumUtil.FromInt((int) id, RemoveBySyncOpenDateEnum.NextSync);
                }
            };
            // Commits the number to Model.Date, which the model stores as
            // RemoveBySyncOpenDateDays, a count of days.
            System.Action<string> changeDate = (string str) => {
                int val = 0;
                if (Model != null && int.TryParse(str, out val))
                {
                    Model.Date.Value = val;
                }
            };
            dateElement.enterKeyCallback += (TextControl controll) => {
                changeDate(controll.Title);
            };
            dateElement.unFocusCallback += (TextControl controll) => {
                changeDate(controll.Title);
            };
            dateElement.ShouldChangeValue += TypeHelper.ValidateDigits;
        }

		void Start ()
        {
            // The model's constructor already loads stored settings, and the setter subscribes to
            // its OnChanged and requests a repaint.
            Model = new CacheManagmentModel();

            FeaturesController.Instance.CurrentStateChanged += (
                ScreensEnum from, ScreensEnum to ) => {

                if (to == ScreensEnum.MEASSAGE_BOX)
                    return;
                // Re-reads the settings stored through WorkingFolderDB each time the settings
                // screen becomes current.
                if (to == ScreensEnum.SETTINGS_SCREEN)
                    Model.ReadSettings();
            };

            Subscribe();
            FireRepaintRequest();
        }

        void Update ()
        {
            // While the page is hidden the flag stays set, so changes made off screen produce a
            // single repaint once it becomes visible. Several requests in one frame also collapse
            // into one Repaint.
            if (! UIHelper.IsVisible(transform) ) return;

            if (doesNeedRepaint)
            {
                Repaint();
                doesNeedRepaint = false;
            }
        }

        /// <summary>
        /// Set by FireRepaintRequest and cleared in Update only after Repaint has run.
        /// </summary>
        bool doesNeedRepaint;
        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }
        void Repaint()
        {
            // When Model is null, each element falls back to its off state, item id 0 or empty
            // text. Toggles use state 1 for on and 0 for off.
            offloadContentFromCacheElement.CurrentState = Model != null && Model.DoesNeedOffloadContentsOfClosedIissuesFromLocalCache.Value
                ? 1 : 0;
            downloadContentsOfClosedIssuesForFieldElement.CurrentState = Model != null && Model.DoesNeedDownloadContentsOfClosedIssuesForField.Value
                ? 1 : 0;

            // The enum's integer value is used as the combo item id, the same id space the click
            // handler converts back into the enum.
            zenrovexIssueFilterElement.Items.SelectedItemId = Model != null ? (int)Model.ZENROVEXIssueFilter.Value : 0;
            zenrovexIssueFilterElement.Repaint();

            attachedDocumentsSizeElement.Title = Model != null ? Model.AttachedDocumentsSize.Value.ToString() : string.Empty;

            offloadDocumentsThatAreGreaterThanElement.CurrentState = Model != null && Model.DoesNeedOffloadDocumentsThatAreGreaterThan.Value
                ? 1 : 0;
            fileSizeElement.Title = Model != null ? Model.FileSize.Value.ToString() : string.Empty;

            keepProjectTemporaryCacheSizeUnderElement.CurrentState = Model != null && Model.DoesNeedKeepProjectTemporaryCacheSizeUnder.Value
                ? 1 : 0;
            cacheSizeElement.Title = Model != null ? Model.CacheSize.Value.ToString() : string.Empty;

            offloadDocumentsByDateElement.CurrentState = Model != null && Model.DoesNeedOffloadDocumentsByDate.Value
                ? 1 : 0;
            removeByElement.Items.SelectedItemId = Model != null ? (int)Model.RemoveByDate.Value : 0;
            removeByElement.Repaint();
            dateElement.Title = Model != null ? Model.Date.Value.ToString() : string.Empty;
        }

        /// <summary>
        /// Needs Start to have run, because Model is assigned only there. The model's Reset raises
        /// OnChanged, which requests the repaint.
        /// </summary>
        public void Restore()
        {
            Model.Reset();
        }
    }
}
