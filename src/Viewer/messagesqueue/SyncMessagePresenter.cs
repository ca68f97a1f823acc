/*
 * Presents the cloud-sync message with a fixed localized label and source, and routes the view's
 * sync click to the message's FireOnSyncCommand. The subscribe and unsubscribe overrides are
 * paired so the handler is attached once per bound view and removed when it is unbound.
 */
using aux;
using ui.common;
using UnityEngine;

namespace messagesqueue
{
	public class SyncMessagePresenter : BaseMessagePresenter<SyncMessage, SyncMessageView>
	{
		public SyncMessagePresenter(SyncMessage data, SyncMessageView prefab) : base(data, prefab)
		{
		}

		protected override string GetLabelText()
		{
			return UserText.GetLocalizedString("The project was updated on the cloud.");
		}

		protected override string GetSourceText()
		{
			return UserText.GetLocalizedString("Sync");
		}

		protected override void SubscribeForView()
		{
			base.SubscribeForView();

			// The null check skips wiring when no view is bound.
			if (View != null)
				View.OnSyncClicked += data.FireOnSyncCommand;
		}

		protected override void UnsubscribeFromView()
		{
			base.UnsubscribeFromView();

			if (View != null)
				View.OnSyncClicked -= data.FireOnSyncCommand;
		}
	}
	
	public class SyncMessageView : BaseMessageView
	{
        [SerializeField]
        private Element syncElement;

		public event System.Action OnSyncClicked;

		private void FireOnSyncClicked()
		{
			OnSyncClicked?.Invoke();
		}
        
        /// <summary>
        /// The sync element's click is hooked in Start after base setup and re-raised as
        /// OnSyncClicked.
        /// </summary>
        protected override void Start()
		{
			base.Start();
	        
			syncElement.clickCallback += FireOnSyncClicked;
		}

		/// <summary>
		/// Shows or hides the sync button by enabling or disabling its element.
		/// </summary>
		public void SetReloginBtnVisible(bool visible)
		{
			syncElement.setEnabled(visible);
		}
	}
}
