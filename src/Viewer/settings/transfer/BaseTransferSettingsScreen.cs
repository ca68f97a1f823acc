/*
 * Shared base for the settings-transfer screens. It wires an OptionsPicker and a
 * TransferRequestHandler to one TransferSettingsScreenContext, maps the context's output flags
 * onto button and picker visibility or interactability, and routes input to both children before
 * its own Return/Escape hotkeys. Screen-state changes from FeaturesController drive HandleEnter
 * and HandleExit. HandleEnter gives the picker a new, empty Options for the subclass's operation.
 * Selection changes then load rights and recompute whether a transfer can start, and the action
 * button sends the current Options to the request handler.
 */
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using aux;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer
{
    public abstract class BaseTransferSettingsScreen : Screen5, IToggleConsumer
    {
        [Header("Base")]
        [SerializeField] private OptionsPicker optionsPicker;
        [SerializeField] private TransferRequestHandler transferRequestHandler;

        protected ScreensEnum thisScreenEnum;
        protected TransferOperation thisOperation;

        protected ConsumersQueueAll childInputConsumers;
        protected TransferSettingsScreenContext context;
        protected Options options;

        private List<TriggerData> triggers;

        protected abstract Button CloseButton { get; }
        protected abstract Button ActionButton { get; }
        protected abstract string LogName { get; }
        protected abstract void HandleUserCanceledLoadingRights();
        
        public bool IsActive => IsVisible;

        /// <summary>
        /// The context must exist before the children's Init calls and before the output handlers
        /// are attached. SetHandlerAndRefresh applies each flag's current value at once, so the
        /// buttons and the picker start in a state that matches the context.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            context = new TransferSettingsScreenContext();
            optionsPicker.Init(context);
            transferRequestHandler.Init(context);
            Singleton<FeaturesController>.Instance.UpdateHistoryValidators += CheckNeedUpdateHistory;

            context.OUT.actionButtonVisible.SetHandlerAndRefresh(value => ActionButton.gameObject.SetActive(value));
            context.OUT.optionsVisible.SetHandlerAndRefresh(value => optionsPicker.gameObject.SetActive(value));
            context.OUT.optionsInteractable.SetHandlerAndRefresh(value => optionsPicker.canvasGroup.interactable = value);
            context.OUT.actionButtonInteractable.SetHandlerAndRefresh(value => ActionButton.interactable = value);
            context.OUT.closeButtonInteractable.SetHandlerAndRefresh(value => CloseButton.interactable = value);

            Clear();

            CloseButton.onClick.AddListener(Close);
            ActionButton.onClick.AddListener(HandleActionButtonClick);
            optionsPicker.OnSelectionStateChanged += HandleSelectedOptionsChanged;
            optionsPicker.OnUserCanceledLoadingRights += HandleUserCanceledLoadingRights;
            transferRequestHandler.OnRightsChangedDuringOperation += HandleRightsChangeDuringTransfer;
            transferRequestHandler.OnSuccessConfirmed += Close;

            // Both children are registered here, so Consume passes each input to both of them.
            childInputConsumers = new ConsumersQueueAll(LogName, true);
            childInputConsumers.Register(transferRequestHandler);
            childInputConsumers.Register(optionsPicker);

            triggers = new List<TriggerData>
            {
                TriggerData.Generate(ActionButton, new HotKeyConfig(KeyCode.Return)),
                TriggerData.Generate(CloseButton, new HotKeyConfig(KeyCode.Escape))
            };
        }

        protected virtual void HandleEnter()
        {
            // Passing false starts each entry with no option types checked; targets and source are
            // empty until set.
            options = new Options(false);
            optionsPicker.SetOptions(options, thisOperation);
            optionsPicker.FireRepaintRequest();

            IsMinimized = false;
            Singleton<FeaturesController>.Instance.CurrentState = thisScreenEnum;
        }

        private void HandleExit()
        {
            Clear();
            IsMinimized = true;
        }

        protected virtual void Clear()
        {
            optionsPicker.Clear();
            transferRequestHandler.Clear();
        }

        /// <summary>
        /// Rights are loaded only when there is a source and at least one target. With zero targets
        /// the picker is just refreshed, and readiness is recomputed in both cases.
        /// </summary>
        protected void HandleProjectsSelectionChanged()
        {
            var areProjectsSelected = options.sourceProject != null && options.targetProjects.Count > 0;
            context.IN.areProjectsSelected.Value = areProjectsSelected;

            if (areProjectsSelected)
            {
                optionsPicker.LoadRights();
            }
            else
            {
                optionsPicker.Refresh();
            }

            RefreshIsReadyForTransfer();
        }

        private void HandleActionButtonClick()
        {
            transferRequestHandler.RequestTransfer(options);
        }

        private void HandleSelectedOptionsChanged()
        {
            RefreshIsReadyForTransfer();
        }

        protected void RefreshIsReadyForTransfer()
        {
            context.IN.isReadyForTransfer.Value = optionsPicker.IsReadyForTransfer();
        }


        private void HandleImportBtnClick()
        {
            transferRequestHandler.RequestTransfer(options);
        }

        private void HandleRightsChangeDuringTransfer()
        {
            optionsPicker.ApplyRightsData(transferRequestHandler.Responces);
        }

        /// <summary>
        /// Message and modal boxes are skipped, so the screen is neither entered nor exited when
        /// one of them opens over it.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            {
                return;
            }
            var showScreen = to == thisScreenEnum;
            // A change is needed only when the wanted visibility differs from the current one:
            // showing while minimized, or hiding while shown. Repeated notifications for the same
            // state do nothing.
            if (showScreen == IsMinimized)
            {
                if (showScreen)
                {
                    HandleEnter();
                }
                else
                {
                    HandleExit();
                }
            }
        }

        /// <summary>
        /// Returns false only when leaving this screen for a state whose enum value lies between
        /// TRANSFER_LOADING_RIGHTS and DASHBOARDS inclusive. The check depends on the numeric order
        /// of ScreensEnum.
        /// </summary>
        private bool CheckNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
        {
            if (from != thisScreenEnum)
            {
                return true;
            }

            if ((int) to >= (int) ScreensEnum.TRANSFER_LOADING_RIGHTS && (int) to <= (int) ScreensEnum.DASHBOARDS)
            {
                return false;
            }

            return true;
        }

        protected void Close()
        {
            Singleton<FeaturesController>.Instance.RevertState();
        }

        /// <summary>
        /// Children get the input first; the Return and Escape triggers for the action and close
        /// buttons are checked afterwards.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            if (childInputConsumers != null)
            {
                childInputConsumers.Consume(inputData);
            }

            Strategy.Consume(inputData, triggers);
        }

        /// <summary>
        /// Uses childInputConsumers without a null check, so it depends on Start having run.
        /// </summary>
        public void Fill(Input2Log log)
        {
            childInputConsumers.Fill(log);
            TriggerData.Fill(log, triggers, true);
        }
    }
}
