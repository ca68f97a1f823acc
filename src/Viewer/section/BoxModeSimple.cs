/*
 * Shared base for box-cut modes. The constructor takes the box model from the context, makes it
 * interactable, forces MOVE_ONE_FACE and subscribes to the view's clear, new, plane/cube toggle
 * and mode controls, and Close undoes the subscriptions and the interactability. Derived modes
 * extend Subscribe and Unsubscribe and implement Activate, which the owner calls after
 * construction.
 */
using System;

namespace section
{
	public abstract class BoxModeSimple<T> : IMode
		where T : IBoxUISimple
	{
		protected Context context { get; private set; }
		protected SectionBoxModel box { get; private set; }
		protected T view { get; private set; }

		public event System.Action OnTogglePlaneCube = () => { };
		public event System.Action OnSomeoneSwitchedToPlaneCut = () => { };

		public bool IsVisible => true;
		public bool AllowsSheetApartFromPlaneCut => false;
		public bool IsClearSectionVisible => true;



		public BoxModeSimple(Context context, T view)
		{
			this.context = context;
			box = context.box;
			this.view = view;

			// Subscribe is virtual and runs here, before any derived constructor body, so
			// overrides may only use members assigned above.
			box.ToggleInteractable(true);
			SetMode(SectionBoxModel.Mode.MOVE_ONE_FACE);
			Subscribe();
		}



		public abstract void Activate();



		public void Close()
		{
			Unsubscribe();
			box.ToggleInteractable(false);
		}

		public void HandleClippingModeChanged()
		{
			// Reacts only when a plane cut is now present; the owner answers
			// OnSomeoneSwitchedToPlaneCut by switching to a plane mode.
			if (SceneBuilder.IsPlaneCutPresentProp.Value)
				OnSomeoneSwitchedToPlaneCut();
		}

		protected virtual void Subscribe()
		{
			// Removing first keeps repeated Subscribe calls from adding handlers twice; because
			// Unsubscribe is virtual, derived listeners are removed here too.
			Unsubscribe();
			view.clearButton.onClick.AddListener(HandleClear);
			view.newButton.onClick.AddListener(HandleNew);
			view.togglePlaneCube.clickCallback += HandleTogglePlaneCube;
			view.OnModeClicked += SetMode;
		}

		protected virtual void Unsubscribe()
		{
			view.clearButton.onClick.RemoveListener(HandleClear);
			view.newButton.onClick.RemoveListener(HandleNew);
			view.togglePlaneCube.clickCallback -= HandleTogglePlaneCube;
			view.OnModeClicked -= SetMode;
		}

		public void ClearCut()
		{
			box.Clear();
		}

		void HandleTogglePlaneCube()
		{
			OnTogglePlaneCube();
		}

		private void HandleNew()
		{
			box.CreateNewBoxAtScreenCenter();
		}

		private void HandleClear()
		{
			box.Clear();
		}

		private void SetMode(SectionBoxModel.Mode mode)
		{
			box.SetMode(mode);
			// The view is given box.currentMode rather than the requested mode, so it shows
			// whatever mode the model actually ended up in.
			view.SetMode(box.currentMode);
		}
	}
}
