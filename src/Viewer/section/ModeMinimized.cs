/*
 * Hidden state of the section feature. Constructing it marks the view minimized, hides it, makes
 * the box faces transparent and disconnects the section toolbar. Close reverses these steps and
 * also turns fly mode on. Activate and clipping-mode changes do nothing here.
 */
using vim;

namespace section
{
	public class ModeMinimized : IMode
	{
		Context context;
		ISectionMinimizedUI view;

		public bool IsVisible => false;
		public bool AllowsSheetApartFromPlaneCut => false;
		public bool IsClearSectionVisible => false;



		public ModeMinimized(Context context)
		{
			this.context = context;
			view = context.view;

			context.view.IsMinimized = true;
			view.SetHiddenState();
			context.box.ToggleFacesTransparent(true);
			MainBottomToolbar.Instance.DisconnectHandler(context.toolbarConnection);
		}

		public void Activate()
		{ }



		public void Close()
		{
			context.view.IsMinimized = false;
			context.box.ToggleFacesTransparent(false);
			MainBottomToolbar.Instance.ConnectHandler(context.toolbarConnection);
			aux.Singleton<FeaturesHlp>.Instance.FlyMode = true;
		}

		public void ClearCut()
		{
			// With no active box or plane model, clearing goes straight to the scene builder, if
			// one exists.
			if (SceneBuilder.Instance != null)
				SceneBuilder.Instance.DisableSectionClipping(false);
		}

		public void HandleClippingModeChanged()
		{ }
	}
}
