/*
 * Implements the gallery screen in three parts. ZenrovexGalleryUI is the Unity screen that holds
 * the home-folder and main-gallery views and forwards input to them. Gallery is the model that
 * shows a mode, records it in navigation history and opens the screen. It also follows
 * FeaturesController's screen state, connects the bottom toolbar while open, and clears history
 * when the project changes. GalleryModesController owns the current mode and shows it only while a
 * view is attached. While hidden it parks in MinimizedMode, whose members do nothing. Input flows
 * from Input2 through Gallery's queue into the UI's queue and then to the mode views.
 */
using System;
using aux;
using input2;
using application.logic;
using UnityEngine;
using ui5;
using ralveto;
using vim;
using zenrovex.homefolder;
using zenrovex.maingallery;
using zenrovex.multioperations;
using zenrovex.navhistory;

namespace zenrovex {
	public class ZenrovexGalleryUI : Screen5, IToggleConsumer {
		[SerializeField] HomeFolderModeView homeFolderModeView;
		[SerializeField] MainGalleryModeView mainGalleryModeView;

		ConsumersQueueAll queue;

		/// <summary>
		/// The input queue is built only in Start. Consume checks for a null queue because input
		/// can arrive before that, but Fill does not check.
		/// </summary>
		protected override void Start() {
			base.Start();
			InitHotkeys();
		}

		/// <summary>
		/// The mode binds itself to the matching serialized view.
		/// </summary>
		public void ShowMode( HomeFolderMode homeFolderMode ) {
			homeFolderMode.Activate( homeFolderModeView );
		}

		public void ShowMode( MainGalleryMode mainGalleryMode ) {
			mainGalleryMode.Activate( mainGalleryModeView );
		}

		protected override void ProcessStateChanging( ScreensEnum from, ScreensEnum to ) {
		}

		public bool IsActive { get { return IsVisible; } }

		/// <summary>
		/// Both mode views go into one queue named for logging; the queue type suggests every
		/// registered consumer is offered the input.
		/// </summary>
		private void InitHotkeys() {
			queue = new ConsumersQueueAll( "ZENROVEX Gallery UI", useGlobalLogger: true );
			queue.Register( homeFolderModeView );
			queue.Register(mainGalleryModeView);
		}

		public void Consume( IReusableData inputData ) {
			if( queue != null )
				queue.Consume( inputData );
		}

		public void Fill( Input2Log log ) {
			queue.Fill( log );
		}
	}

	/// <summary>
	/// Major model.
	/// </summary>
	public class Gallery : IMultiOperationsAPI, IToggleConsumer {
		
		public IEventedProperty<bool> isVisibleProp { get { return isVisible; } }

		[NonSerialized]
		ScreensEnum thisScreenEnum = ScreensEnum.ZENROVEX_GALLERY;
		ZenrovexGalleryUI ui;

		/// <summary>
		/// The single source of truth for whether the gallery is open; its change handler minimizes
		/// or restores the UI.
		/// </summary>
		EventedProperty<bool> isVisible = new EventedProperty<bool>();

		MainBottomToolbar.Connection toolbarConnection;
		GalleryModesController modesController;
		NavigationHistory navHistory;

		ConsumersQueueAll queue;

		/// <summary>
		/// The navigation history is created before the modes controller and before InitHotkeys,
		/// because both use it.
		/// </summary>
		public Gallery() {
			ui = Singleton<ZenrovexGalleryUI>.Instance;
			toolbarConnection = new MainBottomToolbar.Connection();
			isVisible.OnChanged += IsThisVisible_OnChanged;
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
			LoadedProject.OnProjectWasChanged += HandleProjectWasChanged;

			navHistory = new NavigationHistory();
			modesController = new GalleryModesController( navHistory );

			InitHotkeys();
		}

		/// <summary>
		/// Reopens the last visited location when history has one, and otherwise picks a starting
		/// view.
		/// </summary>
		public void ShowHistoryOrDefault() {
			if( !TryShowCurrentHistoryElement() )
				ShowDefaultView();
		}

		/// <summary>
		/// History is recorded first, then the mode is switched. If the gallery is hidden, the
		/// controller has no view, so the mode is only stored and is shown when Open attaches the
		/// UI.
		/// </summary>
		public void ShowHomeFolder( HomeOpenData openData ) {
			navHistory.AddElement( new HomeFolderNavHistoryElement() );
			modesController.ShowHomeFolder( openData );
			EnsureOpened();
		}

		public void ShowMainGallery( BaseOpenData openData ) {
			navHistory.AddElement( new MainGalleryNavHistoryElement( openData ) );
			modesController.ShowMainGallery( openData );
			EnsureOpened();
		}

		public void StartAttachOperation( MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView ) {
			modesController.StartAttachOperation( markerComponent, lastView );
		}
		public void StartMAOOperation() {
			modesController.StartMAOOperation();
		}
		public void StartExportOperation() {
			modesController.StartExportOperation();
		}
		public void StartToSheet2DOperation( StatActionType stat, Project.Sheet targetSheet = null, System.Collections.Generic.List<String> targetPath = null ) {
			modesController.StartToSheet2DOperation( stat, targetSheet, targetPath );
		}

		bool TryShowCurrentHistoryElement() {
			var element = navHistory.CurrentElement;
			if( element == null )
				return false;
			element.OpenIn( modesController );
			EnsureOpened();
			return true;
		}

		/// <summary>
		/// Shortcut data accumulates across all CDEs. As soon as more than one shortcut is
		/// collected, the home folder is shown. With exactly one shortcut in total, the main
		/// gallery opens directly on it. With none, the home folder is shown.
		/// </summary>
		void ShowDefaultView() {
			var datas = new System.Collections.Generic.List<BaseOpenData>();
			foreach( var zenrovex in ZenrovexHelper.CDEs ) {
				zenrovex.nn.GetGalleryShortcutOpenDatas( datas );
				if( 1 < datas.Count ) {
					ShowHomeFolder( new HomeOpenData( null ) );
					return;
				}
			}
			if( datas.Count == 1 )
				ShowMainGallery( datas[0] );
			else
				ShowHomeFolder( new HomeOpenData( null ) );
		}

		/// <summary>
		/// Opens only when hidden, so repeated Show calls do not resubscribe or reset the screen
		/// state.
		/// </summary>
		void EnsureOpened() {
			if( !isVisible.Value )
				Open();
		}

		void NavHistory_OnOpenElementRequested( INavHistoryElement element ) {
			element.OpenIn( modesController );
		}

		/// <summary>
		/// The gallery closes and history is cleared, so no element from the previous project can
		/// be reopened.
		/// </summary>
		void HandleProjectWasChanged( Project oldProj, Project newProj ) {
			if( isVisible.Value )
				Close();
			navHistory.Clear();
		}

		/// <summary>
		/// SetThisScreenState sets isVisible to true before it switches FeaturesController's state.
		/// The state change calls back into ProcessStateChanging, which then sees the gallery as
		/// already visible and does not call Open again. SetVisible comes last so a mode is shown
		/// only once the gallery is marked open.
		/// </summary>
		void Open() {
			Subscribe();
			SetThisScreenState();
			modesController.SetVisible( ui );
		}

		/// <summary>
		/// isVisible is cleared first. When this runs from ProcessStateChanging, the rest then
		/// tears down handlers and parks the controller in MinimizedMode.
		/// </summary>
		void Close() {
			isVisible.Value = false;
			Unsubscribe();
			modesController.SetHidden();
		}

		void SetThisScreenState() {
			isVisible.Value = true;
			Singleton<FeaturesController>.Instance.CurrentState = thisScreenEnum;
		}

		/// <summary>
		/// Message, modal and progress screens are overlays, so switching to them leaves the
		/// gallery as it is. Any other target opens the gallery if it is this screen and closes it
		/// otherwise, and only when that differs from the current visibility.
		/// </summary>
		void ProcessStateChanging( ScreensEnum from, ScreensEnum to ) {
			if( to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX ||
				to == ScreensEnum.PROGRESS_SCREEN )
				return;
			var shouldBeVisible = to == thisScreenEnum;
			if( shouldBeVisible != isVisible.Value ) {
				if( shouldBeVisible )
					Open();
				else
					Close();
			}
		}

		void IsThisVisible_OnChanged( bool visible ) {
			ui.IsMinimized = !visible;
		}

		/// <summary>
		/// Unsubscribes first so a repeated Open does not attach the history handler twice.
		/// </summary>
		void Subscribe() {
			Unsubscribe();
			Singleton<MainBottomToolbar>.Instance.ConnectHandler( toolbarConnection );
			navHistory.OnOpenElementRequested += NavHistory_OnOpenElementRequested;
		}

		void Unsubscribe() {
			Singleton<MainBottomToolbar>.Instance.DisconnectHandler( toolbarConnection );
			navHistory.OnOpenElementRequested -= NavHistory_OnOpenElementRequested;
		}

		bool IToggleConsumer.IsActive { get { return ui.IsVisible; } }

		/// <summary>
		/// Gallery registers itself with Input2 and passes input on to the UI and history queue.
		/// </summary>
		private void InitHotkeys() {
			queue = new ConsumersQueueAll( "ZENROVEX Gallery", useGlobalLogger: true );
			queue.Register( ui );
			queue.Register( navHistory );
			LSingleton<Input2>.Instance.RegisterMainLogic( this );
		}

		void IConsumer.Consume( IReusableData inputData ) {
			if( queue != null )
				queue.Consume( inputData );
		}

		void IConsumer.Fill( Input2Log log ) {
			queue.Fill( log );
		}
	}

	public class GalleryModesController : INavHistoryElementOpener, IMultiOperationsAPI {
		ZenrovexGalleryUI view;
		MultiOperationsController multiOperations;
		INavHistory navHistory;
		IZenrovexGalleryMode currentMode;

		/// <summary>
		/// Starts minimized, so the first SetVisible goes through history or the default view.
		/// </summary>
		public GalleryModesController( INavHistory navHistory ) {
			this.navHistory = navHistory;
			multiOperations = new MultiOperationsController();
			currentMode = new MinimizedMode();
		}

		public void ShowHomeFolder( HomeOpenData openData ) {
			ChangeModeTo( new HomeFolderMode( navHistory, multiOperations, openData ) );
		}

		public void ShowMainGallery( BaseOpenData openData ) {
			ChangeModeTo( new MainGalleryMode( navHistory, multiOperations, openData ) );
		}

		/// <summary>
		/// The view is stored first so that modes chosen during this call are shown at once. From
		/// MinimizedMode it asks the Gallery singleton to choose a view, which comes back here
		/// through ShowHomeFolder or ShowMainGallery. Any other stored mode is shown again on the
		/// new view.
		/// </summary>
		public void SetVisible( ZenrovexGalleryUI view ) {
			this.view = view;
			if( currentMode is MinimizedMode )
				LSingleton<Gallery>.Instance.ShowHistoryOrDefault();
			else
				currentMode.ShowIn( view );
			multiOperations.HandleGalleryVisibilityChanged( true );
		}

		/// <summary>
		/// Switches to MinimizedMode while the view is still attached, so the old mode is disposed
		/// before the view reference is dropped.
		/// </summary>
		public void SetHidden() {
			ChangeModeTo( new MinimizedMode() );
			multiOperations.HandleGalleryVisibilityChanged( false );
			view = null;
		}

		/// <summary>
		/// The mode is always replaced. Disposing the old mode and showing the new one happen only
		/// while a view is attached. Without a view, the new mode waits for SetVisible.
		/// </summary>
		void ChangeModeTo( IZenrovexGalleryMode mode ) {
			var oldMode = currentMode;
			currentMode = mode;
			if( view != null ) {
				oldMode.Dispose();
				currentMode.ShowIn( view );
			}
		}

		public void StartAttachOperation( MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView ) {
			multiOperations.StartAttachOperation( markerComponent, lastView );
		}

		public void StartMAOOperation() {
			multiOperations.StartMAOOperation();
		}

		public void StartExportOperation() {
			multiOperations.StartExportOperation();
		}

		public void StartToSheet2DOperation( StatActionType stat, Project.Sheet targetSheet, System.Collections.Generic.List<String> targetPath ) {
			multiOperations.StartToSheet2DOperation( stat, targetSheet, targetPath );
		}
	}

	/// <summary>
	/// Placeholder mode used while the gallery is hidden; it disposes nothing, shows nothing, and
	/// is not persistent.
	/// </summary>
	public class MinimizedMode : IZenrovexGalleryMode {
		public void Dispose() {
		}

		public void ShowIn( ZenrovexGalleryUI ui ) {
		}

		public bool IsPersistent {
			get { return false; }
		}
	}
}
