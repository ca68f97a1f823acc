/*
 * Modal panel that shows and edits the import options of one importer source: 3D model import,
 * render appearance, sheets and viewpoints, plus schedule activity and an update-file action. Show
 * assigns the source, which subscribes Refresh to its change event and hands its schedule model to
 * the scheduler controller. Show then makes the panel visible and registers it as the screen's
 * modality panel. Toggle clicks only flip flags on the source. The panel redraws when the source
 * raises OnModelWasChanged or when it becomes visible again. Hiding the panel releases modality
 * and applies pending schedule changes.
 */
using System.Collections.Generic;
using System.IO;
using aux;
using ImportAndSync;
using DorviLin;
using ui.screens;
using UnityEngine;
using UnityEngine.UI;


namespace ui5
{
    /// <summary>
    /// Панель управления типом импортера для информации
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class ImporterSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Название файла для импорта/синхронизации
        /// </summary>
        [SerializeField]
        private Text titleView;

        /// <summary>
        /// Кнопка закрыть настройке для импорта/синхронизации файла
        /// </summary>
        [SerializeField]
        private Button closeView;

        /// <summary>
        /// Блокиратор панели на время загрузки файла
        /// </summary>
        [SerializeField]
        private CanvasGroup panelBlocker;

        /// <summary>
        /// Опция "Использовать настройку проецирования файла"
        /// </summary>
        [SerializeField]
        private ButtonToggle5 useRenderAppearenceElement;
        /// <summary>
        /// Refresh sets this group's interactable flag to enable or block the toggle above.
        /// </summary>
        [SerializeField]
        private CanvasGroup useRenderAppearenceElementBlocker;
        
        /// <summary>
        /// Опция "Импортировать листы и параметры списание"
        /// </summary>
        [SerializeField]
        private ButtonToggle5 importSheetsElement;
        /// <summary>
        /// Enables or blocks the sheets toggle and is set by Refresh.
        /// </summary>
        [SerializeField]
        private CanvasGroup importSheetsElementBlocker;

        /// <summary>
        /// Опция "Импортировать вьюпорты"
        /// </summary>
        [SerializeField]
        private ButtonToggle5 importViewPointsElement;
        /// <summary>
        /// Enables or blocks the viewpoints toggle and is set by Refresh.
        /// </summary>
        [SerializeField]
        private CanvasGroup importViewPointsElementBlocker;

        /// <summary>
        /// Импортировать 3d модель
        /// </summary>
        [SerializeField]
        private ButtonToggle5 import3dModelElement;
        /// <summary>
        /// Enables or blocks the 3D model toggle and is set by Refresh.
        /// </summary>
        [SerializeField]
        private CanvasGroup import3dModelElementBlocker;

        /// <summary>
        /// Two-way selector where item id 0 marks the schedule active and any other id marks it
        /// inactive.
        /// </summary>
        [SerializeField]
        private RadioGroup5 activitySchedulerController;

        /// <summary>
        /// Shows the current source's ScheduleModel. The Source setter assigns its Model, and
        /// Refresh repaints it.
        /// </summary>
        [SerializeField]
        SchedulerViewController schedulerViewController;
        
        [SerializeField]
        private Button updateFileButton;
        
        /// <summary>
        /// The panel's own RectTransform, registered as the screen's modality panel while the panel
        /// is visible.
        /// </summary>
        private RectTransform holder;
        /// <summary>
        /// False makes panelBlocker non-interactable, which blocks input to the whole panel.
        /// </summary>
        private bool IsWindowActive
        {
            get => panelBlocker.interactable;
            set
            {
                panelBlocker.interactable = value;
            }
        }

        private void Awake()
        {
            holder = transform as RectTransform;

            closeView.onClick.AddListener(Close);
            // These lambdas read Source when they run, not when they are registered, so they act
            // on whichever source Show set last.
            activitySchedulerController.OnSelectedItemWasChanged += () => Source.ScheduleModel.IsScheduleActive =
                activitySchedulerController.SelectedItemId == 0;
            // Each click inverts the flag on the source, and the toggle's visual state is then set
            // by Refresh.
            useRenderAppearenceElement.clickCallback += () => Source.DoesUseRenderAppearence = !Source.DoesUseRenderAppearence;
            importSheetsElement.clickCallback += () => Source.DoesImportSheets = !Source.DoesImportSheets;
            importViewPointsElement.clickCallback += () => Source.DoesImportViewpoints = !Source.DoesImportViewpoints;
            import3dModelElement.clickCallback += () => Source.DoesImport3dModel = !Source.DoesImport3dModel;
            updateFileButton.onClick.AddListener(UpdateFileHandler);
        }

        #region Operation scheduler

        private void Start()
        {
            // Лучше инициализировать в Start
            // Сначала выполняеться OnEnable (Awake)
            // После выполняеться Start в элементах
            // Тогда можно будет гарантировать правильный порядок настройки и инициализации
            schedulerViewController.Init();
            
            // First draw after the scheduler controller is initialised. If Source is still null,
            // every option shows off and blocked, and the update button is hidden.
            Refresh();
        }
        #endregion
        /// <summary>
        /// Only FBX, IFC and OBJ sources start a re-import of their source file path. With any
        /// other importer, or no source, the button just closes the panel. Refresh uses the same
        /// three types to decide the button's visibility.
        /// </summary>
        private void UpdateFileHandler()
        {
            if (Source !=null)
            {
                if (Source.ImporterId == ImporterIdEnum.FBX ||
                    Source.ImporterId == ImporterIdEnum.IFC ||
                    Source.ImporterId == ImporterIdEnum.OBJ)
                {
                    ViewerMaster.instance.ActivateImport(Source.SourceFilePath);
                }
            }
            
            // Closing hides the panel, which also applies pending schedule changes.
            Close();
        }
        /// <summary>
        /// Yields progress fractions 0, 0.01 … 0.99 over 100 steps while the panel is blocked and
        /// the screen is flagged busy. The panel is unblocked and the flag cleared after the loop
        /// only if the caller enumerates the sequence to the end.
        /// </summary>
        private IEnumerable<float> UpdateFileImpl()
        {
            IsWindowActive = false;
            Singleton<ScenesAndScheluderProjectScreen>.Instance.IsBackgroundTaskInProgress = true;
      
            const int maxIndex = 100;
            for (uint i = 0; i < maxIndex; ++i)
            {
                if (i == 0x32)
                    ProgressScreen.Information = UserText.UpdateYourProjet;
                yield return 1f*i/maxIndex;
            }
            
            IsWindowActive = true;
            Singleton<ScenesAndScheluderProjectScreen>.Instance.IsBackgroundTaskInProgress = false;
        }

        

        /// <summary>
        /// Исходник файла который нужно проинспектировать в панели
        /// </summary>
        private IImporterSourceModel _source;
        /// <summary>
        /// Assigning the same instance returns early, so Refresh is never subscribed twice.
        /// Otherwise the old source's handler is removed before the new one is added, so Refresh
        /// listens to at most one source. The scheduler model follows the source and becomes null
        /// along with it.
        /// </summary>
        private IImporterSourceModel Source
        {
            get
            {
                return _source;
            }
            set
            {
                if (_source == value)
                {
                    return;
                }

                if (_source != null)
                {
                    _source.OnModelWasChanged -= Refresh;
                }
                
                _source = value;
                
                if (_source != null)
                {
                    _source.OnModelWasChanged += Refresh;
                }

                schedulerViewController.Model = _source != null ? _source.ScheduleModel : null;
            }
        }
        
        /// <summary>
        /// The getter reflects isActiveAndEnabled, so it is false under an inactive parent even
        /// when activeSelf is true. The setter compares activeSelf to skip no-op changes.
        /// </summary>
        public bool IsVisble
        {
            get { return isActiveAndEnabled; }
            private set
            {
                if (gameObject.activeSelf == value)
                {
                    return;
                }
                
                gameObject.SetActive(value);
                
                // This checks the resulting isActiveAndEnabled, not value. With an inactive
                // parent, showing the panel therefore takes the else branch.
                if (IsVisble == true)
                {
                    Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel = holder;

                    Refresh();
                }
                else
                {
                    // Clears the slot only if this panel still holds it, so a panel that took
                    // modality in the meantime keeps it.
                    if (Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel == holder)
                    {
                        Singleton<ScenesAndScheluderProjectScreen>.Instance.ModalityPanel = null;
                    }

                    if (Source != null && Source.ScheduleModel != null)
                    {
                        // Schedule edits are committed when the panel hides, not as each option
                        // changes.
                        Source.ScheduleModel.ApplyChanges();
                    }
                }
            }
        }

        /// <summary>
        /// An option is enabled only when the source exists, is editable overall and that option is
        /// editable. Its shown state is further ANDed with the source flag, so a blocked option
        /// always appears off. Render appearance also requires 3D model import to be on. For
        /// example, with IsEditable true, IsImport3dModelEditable true and DoesImport3dModel false,
        /// do3dModelImport is false, so render appearance is blocked and shown off even if its own
        /// flag is true.
        /// </summary>
        private void Refresh()
        {
            // Path.GetFileName drops the directory, so a Path of "models/house.ifc" shows
            // "house.ifc".
            titleView.text = Source != null ? Path.GetFileName(Source.Path) : string.Empty;
            var isImport3dModelEditable = Source != null && Source.IsEditable && Source.IsImport3dModelEditable;
            import3dModelElementBlocker.interactable = isImport3dModelEditable;
            var do3dModelImport = isImport3dModelEditable && Source.DoesImport3dModel;
            import3dModelElement.SetState(do3dModelImport);

            var useRenderAppearenceAvailable = Source != null && Source.IsEditable &&
                                               do3dModelImport && Source.IsRenderAppearenceEditable;
            useRenderAppearenceElementBlocker.interactable = useRenderAppearenceAvailable;
            var doUseRenderAppearence = useRenderAppearenceAvailable && Source.DoesUseRenderAppearence;
            useRenderAppearenceElement.SetState(doUseRenderAppearence);

            var importSheetsElementEditable = Source != null && Source.IsEditable && Source.IsImportSheetsEditable;
            importSheetsElementBlocker.interactable = importSheetsElementEditable;
            var doImportSheets = importSheetsElementEditable && Source.DoesImportSheets;
            importSheetsElement.SetState(doImportSheets);

            var importViewPointsElementEditable = Source != null && Source.IsEditable && Source.IsImportViewpointsEditable;
            importViewPointsElementBlocker.interactable = importViewPointsElementEditable;
            var doImportViewPoints = importViewPointsElementEditable && Source.DoesImportViewpoints;
            importViewPointsElement.SetState(doImportViewPoints);

            schedulerViewController.Refresh();

            // Must list the same importer types that UpdateFileHandler acts on.
            var updateAvailable = Source != null && (
                Source.ImporterId == ImporterIdEnum.FBX ||
                Source.ImporterId == ImporterIdEnum.IFC ||
                Source.ImporterId == ImporterIdEnum.OBJ);
            updateFileButton.gameObject.SetActive(updateAvailable);
        }

        /// <summary>
        /// Отобразить окно панели
        /// </summary>
        /// <param name="file">Информация файла для просмотра</param>
        public void Show(IImporterSourceModel file)
        {
            // Source is set before showing so the Refresh triggered by IsVisble draws the new
            // source. If the panel is already visible, the IsVisble setter returns early and no
            // Refresh runs here.
            Source = file;
            IsVisble = true;
        }

        /// <summary>
        /// Закрыть окно панели
        /// </summary>
        public void Close()
        {
            IsVisble = false;
        }
    }
}
