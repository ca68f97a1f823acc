/*
 * Regular box-cut mode. It keeps optional object data from construction and hands it to the box
 * model on Activate. It forwards the close button and the add-marker control as OnClose and
 * OnCreateMarker for the owner to handle.
 */
using System;
using vim;

namespace section
{
	public class BoxModeRegular : BoxModeSimple<ISectionBoxUIRegular>
	{
		/// <summary>
		/// May be null. It is set once in the constructor and read only by Activate.
		/// </summary>
		Manager.BoxOverObjectsData boxObjectsData;

		public event System.Action OnCreateMarker = () => { };
		public event System.Action OnClose = () => { };

		public BoxModeRegular(Context context, Manager.BoxOverObjectsData boxObjectsData = null) : base(context, context.view)
		{
			this.boxObjectsData = boxObjectsData;
			view.Show();
		}

		override public void Activate()
		{
			box.CutObjectsByBoxOrCreateNewIfNoCut(boxObjectsData);
		}

		protected override void Subscribe()
		{
			base.Subscribe();
			view.close.onClick.AddListener(HandleClose);
			view.addMarker.onCreateMarker += HandleCreateMarker;
		}

		protected override void Unsubscribe()
		{
			base.Unsubscribe();
			view.close.onClick.RemoveListener(HandleClose);
			view.addMarker.onCreateMarker -= HandleCreateMarker;
		}

		private void HandleCreateMarker()
		{
			OnCreateMarker();
		}

		private void HandleClose()
		{
			OnClose();
		}
	}
}
