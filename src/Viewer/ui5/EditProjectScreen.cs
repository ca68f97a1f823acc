/*
 * Base screen for project-editing views: it keeps the project title, a busy indicator and an
 * optional modal panel in step with the loaded project. Awake wires the close button and
 * subscribes a history validator with the features controller. Start subscribes to project changes
 * so that each change ends in Refresh. On a state change, ProcessStateChanging decides whether the
 * screen opens, waits for login, hands over to the profile screen, or minimizes at once or after a
 * short delay. Subclasses set ScreenState to say which state is theirs.
 */
using System;
using ralveto;
using vim;
using aux;
using UnityEngine;
using vim.extensions;
using application.logic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine.Events;
using ui.screens;
using services;
using Debug = UnityEngine.Debug;

namespace ui5
{
   public abstract class EditProjectScreen: Screen5
   {
      #region SerializeField

      [SerializeField] private UnityEngine.UI.Button close;
      [SerializeField] private UnityEngine.UI.Text projectTitleElement;
      [SerializeField] private RawImageAnimation indicator;
      [SerializeField] private CanvasGroup screenCanvasGroup;
      [SerializeField] private RectTransform _modalityPlaceHolder;

      #endregion

      #region Data

      private bool _isBackgroundTaskInProgress = false;

      /// <summary>
      /// The features-controller state in which this screen is shown; it is compared against the
      /// from and to states in the history and state handlers.
      /// </summary>
      protected ScreensEnum ScreenState;

      /// <summary>
      /// Parent the current modality panel had before it was moved into the placeholder, so the
      /// panel can be put back there.
      /// </summary>
      private Transform _modalityPanelOriginalParent;

      private RectTransform _modalityPanel;

      #endregion

      #region Access

      public bool IsBackgroundTaskInProgress
      {
         get
         {
            return _isBackgroundTaskInProgress;
         }
         set
         {
            // Only a real change touches the indicator, so repeated sets with the same value don't
            // call Play or Stop again.
            if (_isBackgroundTaskInProgress == value)
            {
               return;
            }
            _isBackgroundTaskInProgress = value;
            RefreshIndicator();
         }
      }

      public bool IsInteractable
      {
         get
         {
            return screenCanvasGroup.interactable;
         }
         set
         {
            if (IsInteractable == value)
            {
               return;
            }
            screenCanvasGroup.interactable = value;
         }
      }

      #endregion

      #region UnityMessageDispatcher

      protected override void Awake()
      {
         base.Awake();
         close.onClick.AddListener(CloseHandler);
         // Lets the features controller consult this screen through NeedUpdateStateHistory
         // whenever it updates its state history.
         Singleton<FeaturesController>.Instance.UpdateHistoryValidators += NeedUpdateStateHistory;
      }

      protected override void Start()
      {
         base.Start();
         // The project-changed event passes the old and the new project; only the new one is
         // forwarded to UpdateData.
         LoadedProject.OnProjectWasChanged += (from, to)=>UpdateData(to);
         LoadedProject.OnProjectPropertiesWereChanged += UpdateData;
         // Screens start minimized; ProcessStateChanging expands the screen once the state becomes
         // ScreenState.
         IsMinimized = true;
      }
      #endregion

      #region Screen

      protected override void ViewWillAppear()
      {
         IsInteractable = false;
         RefreshIndicator();
      }

      protected override void ViewDidAppear()
      {
         IsInteractable = true;
         Refresh();
      }

      protected override void ViewWillDisappear()
      {
         IsInteractable = false;
      }

      protected override void ViewDidDisappear()
      {
         RefreshIndicator();
      }

      protected override void ResetView()
      {
         IsInteractable = true;
      }

      #endregion

      #region IProjectScreen

      /// <summary>
      /// Returns false only when leaving this screen for the integration list, or for a state whose
      /// enum value lies between the integration cache and orientation screens inclusive, because
      /// the range test uses the enum's underlying order. Every other transition returns true,
      /// including any that doesn't start here.
      /// </summary>
      protected virtual bool NeedUpdateStateHistory(ScreensEnum from, ScreensEnum to)
      {
         if (from != ScreenState)
            return true;
         if ((ScreensEnum.INTEGRATION_LIST_SCREEN == to) || (ScreensEnum.INTEGRATION_CACHE_SCREEN <= to && ScreensEnum.INTEGRATION_ORIENTATION_SCREEN >= to))
            return false;
         return true;
      }

      protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
      {
         // Message and modal boxes open on top of this screen, so it is neither expanded nor
         // minimized for them.
         if ((ScreensEnum.MEASSAGE_BOX == to) || (ScreensEnum.MODAL_BOX == to))
         {
            return;
         }
         if (to == ScreenState)
         {
            // Coming back from the progress, modal or new-project screens skips the entry
            // animation, because for those states the screen was only delay-minimized. Any other
            // source uses the initial animation.
            AnimationType = (ScreensEnum.PROGRESS_SCREEN == from || ScreensEnum.MODAL_SCREEN == from || ScreensEnum.NEW_PROJECT_SCREEN == from)
               ?
            AnimationEnum.None
               :
            InitialAnimationType;
            // When login is required the screen stays closed. The callback runs after
            // authorization: it expands the screen if this is still the current state, and
            // otherwise sets the state again so that this handler runs once more.
            if (Singleton<RevisionControl>.Instance.NeedAuthorization)
            {
               Action focused = () => 
               {
                  if (Singleton<FeaturesController>.Instance.CurrentState == ScreenState)
                  {
                     StopAllCoroutines();
                     IsMinimized = false;
                  }
                  else
                  {
                     Singleton<FeaturesController>.Instance.CurrentState = ScreenState;
                  }
               };
               Singleton<LoginScreen>.Instance.CallAgainIfAuthorized(focused);

               string login;
               string password;
               // Enterprise builds on the Windows player or editor log in straight away with
               // single sign-on credentials, if SSO.Auth returns them.
               if (vim.HostApp.IsEnterprise
                  && (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                  && SSO.Auth(out login, out password))
               {
                  Singleton<LoginScreen>.Instance.Login(login, password);
               }
            }
            else
            {
               // An enterprise user whose account is pending gets the profile screen expanded
               // instead of this one.
               if (vim.HostApp.IsEnterprise && UserInfo.CurrentUser.pending)
               {
                  Singleton<ProfileScreen>.Instance.Minimized = false;
               }
               else
               {
                  // Stopping coroutines cancels a pending delayed minimize that would otherwise
                  // hide the screen again right after it opens.
                  StopAllCoroutines();
                  IsMinimized = false;
               }
            }
         }
         else if ((ScreensEnum.PROGRESS_SCREEN == to)
            || (ScreensEnum.MODAL_SCREEN == to)
            || (ScreensEnum.NEW_PROJECT_SCREEN == to))
         {
            // For these states the minimize is delayed by 0.3 seconds. Earlier coroutines are
            // stopped first, so only this delayed minimize remains pending.
            StopAllCoroutines();
            var coroutine = MinimizeWithDelay(0.3f);
            StartCoroutine(coroutine);
         }
         else
         {
            StopAllCoroutines();
            IsMinimized = true;
         }
      }

      #endregion

      #region Modality
      public RectTransform ModalityPanel
      {
         get
         {
            return _modalityPanel;
         }
         set
         {
            // Setting the same panel again returns early; otherwise the placeholder would be
            // stored as the panel's original parent.
            if (_modalityPanel == value)
            {
               return;
            }

            if (_modalityPanel != null)
            {
               // The previous panel goes back under its original parent; passing false keeps its
               // local layout values instead of its world position.
               _modalityPanel.SetParent(_modalityPanelOriginalParent, false);
            }

            _modalityPanel = value;

            if (_modalityPanel != null)
            {
               // The new panel's parent is recorded before the move, so a later assignment, or
               // null, can restore it.
               _modalityPanelOriginalParent = _modalityPanel.parent;
               _modalityPanel.SetParent(_modalityPlaceHolder, false);
            }
         }
      }
      #endregion

      #region Request

      protected virtual void UpdateData(Project project)
      {
         Refresh();
      }

      protected virtual void Refresh()
      {
         RefreshIndicator();
         // The title comes from the currently loaded project, not from the project passed to
         // UpdateData.
         RefreshTitle(LoadedProject.Instance);
      }

      protected virtual void RefreshIndicator()
      {
         if (IsBackgroundTaskInProgress)
         {
            indicator.Play();
         }
         else
         {
            indicator.Stop();
         }
      }

      protected void RefreshTitle(string title)
      {
         projectTitleElement.text = title;
      }

      protected virtual void RefreshTitle(Project project)
      {
         // When no project is loaded, the title is cleared to an empty string.
         RefreshTitle(project != null ? project.Title : string.Empty);
      }

      #endregion

      #region Event Hadlers

      protected virtual void CloseHandler()
      {
         // Close asks the features controller to revert to the previous state instead of hiding
         // the screen directly; ProcessStateChanging then minimizes it.
         Singleton<FeaturesController>.Instance.RevertState();
      }

      #endregion

   }
}
