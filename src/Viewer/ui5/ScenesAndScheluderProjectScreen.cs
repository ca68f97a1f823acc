/*
 * Screen for a project's scene and scheduler settings. It forwards each appearance lifecycle step,
 * and the reset, to its tab content controller after the base screen has handled it. Awake tags
 * the screen with its ScreensEnum value after base setup. ImporterSettingsPanel reaches it through
 * Singleton to set ModalityPanel and IsBackgroundTaskInProgress.
 */
using aux;
using UnityEngine;

namespace ui5
{
    /// <summary>
    /// Экран конфигурации сцен и планировщика для редактируемого проекта
    /// </summary>
    public sealed class ScenesAndScheluderProjectScreen : EditProjectScreen
    {
        /// <summary>
        /// Контроллер контента в области вкладок
        /// </summary>
        [SerializeField]
        private ImportAndSyncTab contentPanelController;

        protected override void Awake()
        {
            base.Awake();
            ScreenState = application.logic.ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN;
        }

        protected override void Start()
        {
            base.Start();
        }

        /// <summary>
        /// In each lifecycle override the base step runs before the tab controller's matching step.
        /// </summary>
        protected override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            contentPanelController.ViewWillDisappear();
        }

        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            contentPanelController.ViewDidDisappear();
        }

        protected override void ViewWillAppear()
        {
            base.ViewWillAppear();
            contentPanelController.ViewWillAppear();
        }

        protected override void ViewDidAppear()
        {
            base.ViewDidAppear();
            contentPanelController.ViewDidAppear();
        }

        /// <summary>
        /// A screen reset maps to the tab's ResetModel, so the tab's model state is cleared along
        /// with the view.
        /// </summary>
        protected override void ResetView()
        {
            base.ResetView();
            contentPanelController.ResetModel();
        }

        protected override void Refresh()
        {
            base.Refresh();
        }
    }
}
