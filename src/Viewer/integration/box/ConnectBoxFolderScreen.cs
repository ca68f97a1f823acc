/*
 * Owns the lifecycle of the connect-folder screen, pairing the view singleton with a
 * ConnectBoxFolderMode and keeping both in step with the app's current screen state. Show
 * subscribes, makes this screen the current state and activates the mode. A later change to any
 * other state closes the screen and clears the mode; the message box, modal box and progress
 * overlays are the exceptions. isVisible follows this and minimizes the view when false. When the
 * mode asks to hide, the previous state is restored, and a state change away from this screen then
 * reaches ProcessStateChanging and closes it.
 */
using System;

using aux;

using application.logic;

using zenrovex;

namespace integration.box
{
	public class ConnectBoxFolderScreen
	{
		public event Action OnClosedByInternalUserActions;
		
		
		[NonSerialized]
		private ScreensEnum thisScreenEnum = ScreensEnum.CONNECT_BOX_FOLDER_SCREEN;
		private EventedProperty<bool> isVisible = new EventedProperty<bool>();






		private MainBottomToolbar.Connection toolbarConnection;
		
		
		private ConnectBoxFolderMode mode;
		private ConnectBoxFolderModeView view;





		public ConnectBoxFolderScreen()
		{
			toolbarConnection = new MainBottomToolbar.Connection();
			
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
			isVisible.OnChanged += IsThisVisible_OnChanged;

			
			view = Singleton<ConnectBoxFolderModeView>.Instance;
			mode = new ConnectBoxFolderMode();
		}
		
		
		public EventedPropertyGet<bool> IsVisible
		{
			get { return isVisible; }
		}






		public void Show()
		{
			Open();
		}

		private void Open()
		{
			Subscribe();

			SetThisScreenState();
			
			mode.Activate(view);
		}

		private void Close()
		{
			isVisible.Value = false;


			Unsubscribe();

			mode.Clear();
		}










		private void SetThisScreenState()
		{
			isVisible.Value = true;
			Singleton<FeaturesController>.Instance.CurrentState = thisScreenEnum;
		}











		private void Subscribe()
		{
			// Unsubscribes first so that repeated opens do not attach handlers twice.
			Unsubscribe();


			mode.OnHideNeeded += Mode_OnHideNeeded;



			Singleton<MainBottomToolbar>.Instance.ConnectHandler(toolbarConnection);
		}

		private void Unsubscribe()
		{
			mode.OnHideNeeded -= Mode_OnHideNeeded;




			Singleton<MainBottomToolbar>.Instance.DisconnectHandler(toolbarConnection);
		}





		private void Mode_OnHideNeeded()
		{
			Singleton<FeaturesController>.Instance.RevertState();
			
			OnClosedByInternalUserActions?.Invoke();
		}

		private void IsThisVisible_OnChanged(bool visible)
		{
			// When hidden, the view is minimized rather than torn down.
			view.IsMinimized = !visible;
		}

		private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Overlay states leave visibility unchanged, so the screen stays open beneath a popup.
			if ((to == ScreensEnum.MEASSAGE_BOX) ||
			    (to == ScreensEnum.MODAL_BOX) ||
			    (to == ScreensEnum.PROGRESS_SCREEN))
			{
				return;
			}


			var shouldBeVisible = (to == thisScreenEnum);


			// Open or Close runs only on a real change. Switching to this state from another opens
			// the screen once, and a repeated event for the same state does nothing.
			if (shouldBeVisible != isVisible.Value)
			{
				if (shouldBeVisible)
				{
					Open();
				}
				else
				{
					Close();
				}
			}
		}
	}
}
