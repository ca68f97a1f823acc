/*
 * Shared base for plane-cut modes. The constructor makes the plane model interactable and
 * subscribes to the view's new, clear, toggle and link-sheet controls and to the model's
 * sheet-exists and sheet-linked properties, and Close undoes both. Activate places a cut control
 * at screen center only when no cut exists, whereas New always clears and re-centers. The link
 * button either unlinks the sheet or positions the scene cut by the sheet's cut.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using vim;

namespace section
{
	public abstract class PlaneModeSimple<T> : IMode
		where T : IPlaneUISimple
	{

		protected Context context { get; private set; }
		protected SectionPlaneModel plane {get; private set; }
		protected T view { get; private set; }

		public event System.Action OnTogglePlaneCube = () => { };
		public event System.Action OnSomeoneSwitchedToBoxCut = () => { };

		public bool IsVisible => true;
		public bool AllowsSheetApartFromPlaneCut => false;
		public bool IsClearSectionVisible => true;



		protected PlaneModeSimple(Context context, T view)
		{
			this.context = context;
			plane = context.plane;
			this.view = view;

			plane.ToggleInteractable(true);
			// Runs before derived constructor bodies, so Subscribe overrides can rely only on the
			// members assigned above.
			Subscribe();
		}

		public void HandleClippingModeChanged()
		{
			// Only a box cut appearing matters; the owner then switches to a box mode.
			if (SceneBuilder.IsBoxCutPresentProp.Value)
				OnSomeoneSwitchedToBoxCut();
		}

		public void Activate()
		{
			plane.ClearAndPositionCutControlAtScreenCenterIfNoCut();
		}

		public void Close()
		{
			Unsubscribe();
			plane.ToggleInteractable(false);
		}

		public void ClearCut()
		{
			plane.Clear();
		}

		protected virtual void Unsubscribe()
		{
			view.newButton.onClick.RemoveListener(HandleNew);
			view.clearButton.onClick.RemoveListener(HandleClear);
			view.togglePlaneCube.clickCallback -= HandleTogglePlaneCube;
			view.linkSheet.clickCallback -= HandleLinkSheetClick;
			plane.IsSheetExists.OnChanged -= HandleSheetExistsChanged;
			plane.IsSheetLinked.OnChanged -= HandleSheetLinkedChanged;
		}

		protected virtual void Subscribe()
		{
			// Removing first prevents duplicate handlers if Subscribe runs again, including those
			// added by derived overrides.
			Unsubscribe();
			view.newButton.onClick.AddListener(HandleNew);
			view.clearButton.onClick.AddListener(HandleClear);
			view.togglePlaneCube.clickCallback += HandleTogglePlaneCube;
			view.linkSheet.clickCallback += HandleLinkSheetClick;

			// The link button's visibility follows whether a sheet exists, and its state follows
			// whether that sheet is linked.
			aux.TypeHelper.SetHandlerAndRefresh<bool>(plane.IsSheetExists, HandleSheetExistsChanged);

			aux.TypeHelper.SetHandlerAndRefresh<bool>(plane.IsSheetLinked, HandleSheetLinkedChanged);
		}

		void HandleTogglePlaneCube()
		{
			OnTogglePlaneCube();
		}

		void HandleSheetLinkedChanged(bool isLinked)
		{
			view.linkSheet.SetState(isLinked);
		}

		void HandleSheetExistsChanged(bool exists)
		{
			view.linkSheet.gameObject.SetActive(exists);
		}

		private void HandleLinkSheetClick()
		{
			// Each click does one action: a linked sheet is unlinked, otherwise the scene cut is
			// moved to match the sheet's cut.
			if (plane.IsSheetLinked.Value)
			{
				plane.UnlinkSheetFromCut();
				return;
			}

			plane.PositionSceneCutBySheetCut();
		}

		private void HandleNew()
		{
			plane.ClearAndPositionCutControlAtScreenCenter();
		}

		private void HandleClear()
		{
			plane.Clear();
		}
	}
}
