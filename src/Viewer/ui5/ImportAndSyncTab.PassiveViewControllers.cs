/*
 * Three serializable view controllers bind UI widgets to model interfaces: cloud sync settings to
 * ISyncModel, the schedule editor to IScheduleModel, and the scheduler panel to
 * ICommonScheduleModel, which wraps a schedule sub-model. Each Model setter moves the Refresh
 * subscription from the old model to the new one, so a widget action writes to the model and the
 * model's change event redraws the view. Init has to run once to wire the widget events before any
 * user input arrives, and the panel's Init also initializes its nested scheduler. Applying changes
 * may first ask for confirmation about deleted sources. It then starts the model's apply process
 * and hands that process to listeners.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ImportAndSync;
using application.logic;

namespace ui5
{
   [Serializable]
   internal class CloudSyncSettingsViewController
   {
      [SerializeField] private CanvasGroup panelBlocker;
      [SerializeField] private CanvasGroup syncTypeViewBlocker;
      [SerializeField] private RadioGroup5 syncTypeView;
      [SerializeField] private ButtonToggle5 automaticalySyncButton;
      [SerializeField] private Button uploadOnTheCloud;
      [SerializeField] private GameObject localProjectPanel;
      [SerializeField] private GameObject cloudProjectPanel;

      private ISyncModel _model;
      public ISyncModel Model
      {
         get
         {
            return _model;
         }
         set
         {
            if (_model == value)
            {
               return;
            }
            if (_model != null)
            {
               Model.OnModelWasChanged -= Refresh;
            }
            _model = value;
            if (_model != null)
            {
               Model.OnModelWasChanged += Refresh;
            }

         }
      }

      public void Init()
      {
         // The clicked radio id is converted to a SyncType value and written to the model; the
         // model's change event then refreshes the view.
         syncTypeView.OnItemWasClicked += id => Model.SyncType =  aux.EnumUtil.FromInt(id, Model.SyncType);
         UnityEngine.Events.UnityAction uploadOnTehCouldHandler = () =>
         {
            // Upload hands the loaded project to the new-project screen and switches the state to
            // that screen.
            aux.Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance;
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
         };
         uploadOnTheCloud.onClick.AddListener(uploadOnTehCouldHandler);
         // The controller stays unbound until the tab assigns a model.
         Model = null;
      }

      public void Refresh()
      {
         // The whole panel is blocked unless a model is bound; the sync-type radio group has its
         // own blocker, driven by IsEditable.
         panelBlocker.interactable = Model != null;
         IsLocalProject = Model.IsLocal;
         syncTypeView.SelectedItemId = (UInt64)Model.SyncType;
         syncTypeViewBlocker.interactable = Model.IsEditable;
      }

      public bool IsLocalProject
      {
         set
         {
            // Only one of the local and cloud panels is shown at a time.
            localProjectPanel.SetActive(value);
            cloudProjectPanel.SetActive(!value);
         }
      }
   }

   [Serializable]
   public class SchedulerViewController
   {
      [SerializeField] private CanvasGroup blocker;
      [SerializeField] private RadioGroup5 activityScheduleControllerElement;
      [SerializeField] private ButtonToggle5 doesAutomaticalyUploadOnTheCloud;
      [SerializeField] private CanvasGroup automaticalyUploadOnTheCloudElementBlocker;
      [SerializeField] private RadioGroupItem5[] weekOfDays;
      [SerializeField] private InputField hoursElement;
      [SerializeField] private InputField minutesElement;
      [SerializeField] private ExpandableComboBox5 am_pmChoser;

      private IScheduleModel _model;
      /// <summary>
      /// True while Refresh writes into the widgets. Setting the hours text fires onValueChanged,
      /// and without this flag UpdateTime would push a half-updated time (new hours with old
      /// minutes or AM/PM) back into the model.
      /// </summary>
      private Boolean areInRefreshState;

      public IScheduleModel Model
      {
         get
         {
            return _model;
         }
         set
         {
            if (_model == value)
            {
               return;
            }
            if (_model != null)
            {
               _model.OnModelWasChanged -= Refresh;
            }
            _model = value;
            if (_model != null)
            {
               _model.OnModelWasChanged += Refresh;
            }
         }
      }

      /// <summary>
      /// Set only by a click that switches the schedule from inactive to active; SendStatistic
      /// consumes it once, after the changes are applied.
      /// </summary>
      private Boolean NeedSendShedulerActivittyStatistic { get; set; }

      public void SendStatistic()
      {
         if (NeedSendShedulerActivittyStatistic)
         {
            var statParams = new System.Collections.Generic.Dictionary<String, String>()
            {
               { "initiator", "viewer" },
            };
            Statistics.AddStat(vim.StatActionType.SCHEDULE_UPLOAD_ON_CLOUD, statParams);
            NeedSendShedulerActivittyStatistic = false;
         }
      }

      /// <summary>
      /// Turns the 12-hour inputs into a 24-hour TimeSpan. Hours are clamped to 1..12, then AM
      /// turns 12 into 0 and PM adds 12 to every hour except 12. So '12' AM gives 0, '3' PM gives
      /// 15, '12' PM stays 12, and '30' is clamped to 12. Empty fields skip the update; unparsable
      /// text counts as 0 before clamping, which makes it 1 for hours and 0 for minutes.
      /// </summary>
      private void UpdateTime()
      {
         if (areInRefreshState || String.IsNullOrEmpty(hoursElement.text) || String.IsNullOrEmpty(minutesElement.text))
         {
            return;
         }
         Int32 newHour;
         if (!Int32.TryParse(hoursElement.text, out newHour))
         {
            newHour = 0;
         }
         newHour = Mathf.Clamp(newHour, 1, 12);
         if (am_pmChoser.Items.SelectedItemId == 0)
         {
            // AM
            if (newHour == 12)
            {
               newHour = 0;
            }
         }
         else
         {
            // PM
            if (newHour != 12)
            {
               newHour += 12;
            }
         }
         newHour %= 24;

         Int32 newMinutes;
         if (!Int32.TryParse(minutesElement.text, out newMinutes))
         {
            newMinutes = 0;
         }
         newMinutes = Mathf.Clamp(newMinutes, 0, 59);

         // An unchanged time is not written back, so the model raises no change event and Refresh
         // doesn't run again.
         if (newHour == Model.ScheduleTime.Hours && newMinutes == Model.ScheduleTime.Minutes)
         {
            return;
         }
         TimeSpan time = new TimeSpan(newHour, newMinutes, 0);
         Model.ScheduleTime = time;
      }

      private void UpdateHours(System.String value)
      {
         UpdateTime();
      }

      private void UpdateMinutes(System.String value)
      {
         UpdateTime();
      }

      public void Refresh()
      {
         // Radio id 0 means the schedule is active and 1 means inactive; the time controls can
         // only be used while the schedule is active.
         blocker.interactable = Model != null && Model.IsScheduleActive;
         activityScheduleControllerElement.SelectedItemId = (UInt64)(Model != null && Model.IsScheduleActive ? 0 : 1);

         areInRefreshState = true;
         using (new aux.ActionDisposer(()=> areInRefreshState = false ))
         {
            Action<RadioGroupItem5> updateRequest = item =>
            {
               // Each day item's Id is the flag value of its ScheduleDayEnum day.
               var day = (ScheduleDayEnum)(Int32)item.Id;
               item.IsSelected.Value = Model != null ? Model.ScheduleDay.Has(day) : false;
            };
            Array.ForEach(weekOfDays, updateRequest);
            var time = Model != null ? Model.ScheduleTime : TimeSpan.Zero;
            // Inverse of UpdateTime: hours 0..11 select AM (id 0) and 12..23 select PM (id 1). The
            // shown hour maps 0 to 12 and 13..23 to 1..11, so 15:05 displays '3', '5' and PM, with
            // minutes not zero-padded.
            am_pmChoser.Items.SelectedItemId = (UInt64)(time.Hours <= 11 ? 0 : 1);
            hoursElement.text = String.Format("{0}", time.Hours > 12 ? time.Hours - 12 : (time.Hours == 0 ? 12 : time.Hours));
            minutesElement.text = String.Format("{0}", time.Minutes);

            Boolean isEditable = Model != null && Model.IsAutomaticalyCommitEditable;
            automaticalyUploadOnTheCloudElementBlocker.interactable = isEditable;
            // The auto-upload toggle shows as on only when it is editable and enabled in the
            // model.
            doesAutomaticalyUploadOnTheCloud.SetState(isEditable && Model.DoesAutomaticalyCommit);
         }
      }

      public void Init()
      {
         NeedSendShedulerActivittyStatistic = false;
         activityScheduleControllerElement.OnItemWasClicked += id =>
         {
            Boolean state = Model.IsScheduleActive;
            Model.IsScheduleActive = id == 0;
            // The flag is true only after a click that changes the schedule from inactive to
            // active; any other click clears it.
            NeedSendShedulerActivittyStatistic = !state && Model.IsScheduleActive;
         };
         doesAutomaticalyUploadOnTheCloud.clickCallback += () => Model.DoesAutomaticalyCommit = !Model.DoesAutomaticalyCommit;
         // Starts on AM before the time listeners are attached, so this assignment does not
         // trigger UpdateTime.
         am_pmChoser.Items.SelectedItemId = 0;

         am_pmChoser.Items.OnSelectedItemWasChanged += UpdateTime;
         
         hoursElement.onValueChanged.AddListener(UpdateHours);
         minutesElement.onValueChanged.AddListener(UpdateMinutes);

         // A day click toggles that day's flag in the model: the flag is set with OR when missing
         // and cleared with AND NOT when present.
         Action<RadioGroupItem5> onWeekDayClick = item =>
         {
            var day = (ScheduleDayEnum)(Int32)item.Id;
            if (!Model.ScheduleDay.Has(day))
            {
               Model.ScheduleDay |= day;
            }
            else
            {
               Model.ScheduleDay &= ~day;
            }
         };
         Action<RadioGroupItem5> registryListener = item =>
         {
            // Items start deselected; Refresh later reflects the model's days.
            item.IsSelected.Value = false;
            item.OnAction += onWeekDayClick;
         };
         Array.ForEach(weekOfDays, registryListener);
      }
   }

   [Serializable]
   internal class SyncSchedulerPanelViewController
   {
      [SerializeField] private CanvasGroup panelBlocker;
      [SerializeField] private Button applyButton;
      [SerializeField] private Button resetScheguleButton;

      [SerializeField] private Canvas schedulerPanel;
      [SerializeField] private GameObject customSettingsMessagePanel;

      [SerializeField] private SchedulerViewController schedulerViewController;
      private ICommonScheduleModel _model;

      public ICommonScheduleModel Model
      {
         get
         {
            return _model;
         }
         set
         {
            if (_model == value)
            {
               return;
            }
            if (_model != null)
            {
               Model.OnModelWasChanged -= Refresh;
            }
            _model = value;
            // The nested scheduler is rebound to the common model's schedule sub-model, or unbound
            // when the common model is null.
            schedulerViewController.Model = _model != null ? _model.ScheduleModel : null;
            if (_model != null)
            {
               Model.OnModelWasChanged += Refresh;
            }
         }
      }

      public void Init()
      {
         UnityEngine.Events.UnityAction reset = () => Model.Reset();
         resetScheguleButton.onClick.AddListener(reset);
         Model = null;
         // The nested scheduler is initialized here, so owners only need to initialize this panel.
         schedulerViewController.Init();
         applyButton.onClick.AddListener(ApplyButtonHandler);
      }

      public void Refresh()
      {
         panelBlocker.interactable = Model != null && Model.ScheduleModel != null && Model.ScheduleModel.IsScheduleEditable;
         Boolean enableScheduleCustomSettings = Model != null && Model.DoScheduleCustomSettingsEnable;
         // The scheduler canvas is hidden while custom schedule settings are on; the message panel
         // appears only if the schedule is also active.
         schedulerPanel.enabled = !enableScheduleCustomSettings;

         Boolean isScheduleOn = Model != null && Model.ScheduleModel != null && Model.ScheduleModel.IsScheduleActive;
         customSettingsMessagePanel.SetActive(enableScheduleCustomSettings && isScheduleOn);
         resetScheguleButton.interactable = isScheduleOn;

         schedulerViewController.Refresh();
         // Apply is enabled only while the model reports unapplied changes.
         applyButton.interactable = Model != null && Model.WasChanged;
      }

      /// <summary>
      /// Raised with the process that ApplyChanges returns, when it is not null, so the owner can
      /// show its progress.
      /// </summary>
      public event Action<threading.vibAsyncProcess> OnBackgroundProcessWasStarted;

      /// <summary>
      /// Reused across clicks; setting Length to 0 clears it before each string is built.
      /// </summary>
      private readonly System.Text.StringBuilder buffer = new System.Text.StringBuilder();
      private void ApplyButtonHandler()
      {
         // A locked host database stops the apply with a warning, before any confirmation is
         // shown.
         if (DorviLin.ViewerMaster.instance.IsLockHostDB)
         {
            aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
            return;
         }
         
         // Does nothing when cancelled. Otherwise it applies the changes, forwards any background
         // process, and then sends the pending schedule statistic.
         Action<Boolean> okRequest = approved =>
         {
            if (!approved)
            {
               return;
            }
            threading.vibAsyncProcess process = Model.ApplyChanges();
            if (process != null && OnBackgroundProcessWasStarted != null)
            {
               OnBackgroundProcessWasStarted(process);
            }
            schedulerViewController.SendStatistic();
         };
         System.Collections.Generic.IList<IImporterSourceModel> deletedSource;
         System.Collections.Generic.IList<IImporterSourceModel> existedSources;
         Model.GetDeletedSources(out deletedSource, out existedSources);
         // Confirmation is asked for only when both lists are non-empty; in every other case the
         // changes are applied without asking.
         if (existedSources != null && existedSources.Count > 0 && deletedSource != null && deletedSource.Count > 0)
         {
            buffer.Length = 0;
            System.String prefix = System.String.Empty;
            foreach (IImporterSourceModel source in deletedSource)
            {
               // Paths are quoted and joined with commas: sources a and b give 'a','b'.
               buffer.AppendFormat("{0}'{1}'", prefix, source.Path);
               prefix = ",";
            }
            System.String deletedSourcePath = buffer.ToString();

            buffer.Length = 0;
            prefix = System.String.Empty;
            foreach (IImporterSourceModel source in existedSources)
            {
               buffer.AppendFormat("{0}'{1}'", prefix, source.Path);
               prefix = ",";
            }
            System.String exitsSourcePath = buffer.ToString();

            buffer.Length = 0;
            buffer.AppendFormat(aux.UserText.GetLocalizedString( "Some of the scene source files are not available. Along with {0}, the following scenes will be deleted: {1}. Do you wish to proceed?"), deletedSourcePath, exitsSourcePath);
            aux.Trace.Confirmation(buffer.ToString(), aux.UserText.OK, aux.UserText.Cancel, okRequest);
         }
         else
         {
            okRequest(true);
         }
      }
   }
}
