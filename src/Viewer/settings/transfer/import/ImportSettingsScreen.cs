/*
 * Import screen built on BaseTransferSettingsScreen: on entry it has the picker load the project
 * list with the current project filtered out, so that project becomes the import target and a
 * source is picked from the rest. Both the picker's load and selection events go to the base
 * class's HandleProjectsSelectionChanged, and cancelling the list load closes the screen.
 */
using application.logic;
using aux;
using common;
using common.screen;
using input2;
using logic;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using vim4;
using Event = UnityEngine.Event;

namespace settings.transfer.import
{
    public class ImportSettingsScreen : BaseTransferSettingsScreen
    {
        [Header("Components")] [SerializeField]
        private Button closeBtn;

        [SerializeField] private Button importBtn;
        [SerializeField] private ImportSettingsProjectPicker projectsPicker;

        protected override Button CloseButton
        {
            get { return closeBtn; }
        }

        protected override Button ActionButton
        {
            get { return importBtn; }
        }
        
        protected override string LogName
        {
            get { return "ImportSettingsScreen"; }
        }

        /// <summary>
        /// Fixes which screen and which transfer operation the base class works with.
        /// </summary>
        private ImportSettingsScreen()
        {
            thisScreenEnum = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;
            thisOperation = TransferOperation.Import;
        }

        protected override void Start()
        {
            base.Start();

            childInputConsumers.Register(projectsPicker);

            // The context's projectsInteractable value is bound to the picker's canvas group
            // interactable flag.
            context.OUT.projectsInteractable.SetHandlerAndRefresh(value =>
            {
                projectsPicker.canvasGroup.interactable = value;
            });
            
            projectsPicker.OnUserCanceledLoading += Close;
            projectsPicker.OnLoaded += HandleProjectsSelectionChanged;
            projectsPicker.OnProjectsSelected += HandleProjectsSelectionChanged;
            
            Input2.Instance.RegisterMainLogic(this);
        }

        protected override void HandleEnter()
        {
            base.HandleEnter();
            
            projectsPicker.SetFilterOutCurrentProject(true);
            projectsPicker.SetOptions(options);
            projectsPicker.LoadProjectList();

            context.IN.areProjectsSelected.Value = false;
        }

        /// <summary>
        /// Drops the chosen source both from options and from the combobox, and marks no projects
        /// as selected.
        /// </summary>
        protected override void HandleUserCanceledLoadingRights()
        {
            options.SetSourceProject(null);
            projectsPicker.DeselectProject();

            context.IN.areProjectsSelected.Value = false;
        }

        protected override void Clear()
        {
            base.Clear();

            projectsPicker.Clear();

            context.IN.areProjectsSelected.Value = false;
        }
    }
}
