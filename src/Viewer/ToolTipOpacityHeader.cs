/*
 * Header row of the tooltip, with one toggle that hides or shows the hierarchy node in Id. Setting
 * Id refreshes the button from the scene root's visibility flags. Each scene load re-subscribes
 * Refresh to the root's visibility changes, so the button follows changes made elsewhere. Refresh
 * does nothing while the header is disabled.
 */
using System;

using scene;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(iGUI.iGUIElement))]
public class ToolTipOpacityHeader : MonoBehaviour
{
	[SerializeField]
	private ToggleButton visibilityButton;

	private iGUI.iGUIElement holder;

	private NodeId id = NodeId.InvalidRoot;

	private void Start()
	{
		holder = GetComponent<iGUI.iGUIElement>();

		visibilityButton.clickCallback += VisibilityHandler;

		SceneLoader.Instance.SceneLoaded += SubscribeToScene;
	}

	/// <summary>
	/// Each loaded scene subscribes Refresh to the scene root once; it is removed on destroy.
	/// </summary>
	private void SubscribeToScene()
	{
		// Removing before adding keeps a single subscription if the same root survives a reload.
		Scene.vimRoot.OnVisiblityWasChanged -= Refresh;
		Scene.vimRoot.OnVisiblityWasChanged += Refresh;
	}

	private void OnDestroy()
	{
		SceneLoader.Instance.SceneLoaded -= SubscribeToScene;

		if (Scene.vimRoot != null)
			Scene.vimRoot.OnVisiblityWasChanged -= Refresh;
	}

	public bool IsVisible
	{
		get
		{
			return holder.enabled;
		}

		set
		{
			holder.setEnabled(value);
		}
	}

	public NodeId Id
	{
		get
		{
			return id;
		}

		set
		{
			// An unchanged Id skips the refresh.
			if (id == value)
				return;

			id = value;
			Refresh();
		}
	}

	/// <summary>
	/// Refreshs this instance.
	/// </summary>
	public void Refresh()
	{
		if(!IsVisible)
			return;

		InternalRefresh();
	}

	/// <summary>
	/// Refreshs this instance.
	/// </summary>
	private void InternalRefresh()
	{
		var isValidId = Scene.vimRoot != null && Id != NodeId.InvalidRoot;

		// Without a scene root, or with InvalidRoot, the button goes passive and keeps its last
		// state.
		visibilityButton.Passive = !isValidId;

		if (!isValidId)
			return;

		 var state = Scene.vimRoot.GetHierarchyFlags(id);

		// VISIBLE_BLOCKED counts as visible: the button shows SHOW and a click hides the node. Any
		// other flag shows HIDE, and a click makes the node VISIBLE.
		var isVisible = state == vim.VisGroup.Flags.VISIBLE || state == vim.VisGroup.Flags.VISIBLE_BLOCKED;

		var actionAreaInteractable = SceneObjectTreeController.IsActionAreaInteractable(id);

		visibilityButton.CurrentState = isVisible ? (int)VisibilityState.SHOW : (int)VisibilityState.HIDE;
		// After the state is set, passivity is recomputed from whether this node's action area is
		// interactable.
		visibilityButton.Passive      = !actionAreaInteractable;
	}

	private void VisibilityHandler()
	{
		if (Scene.vimRoot == null)
			return;

		var state = Scene.vimRoot.GetHierarchyFlags(Id);
		var newState = state == vim.VisGroup.Flags.VISIBLE || state == vim.VisGroup.Flags.VISIBLE_BLOCKED ?
			vim.VisGroup.Flags.HIDDEN : vim.VisGroup.Flags.VISIBLE;

		Scene.vimRoot.ChangeState(id, newState);
	}

	enum VisibilityState
	{
		SHOW,
		HIDE
	}
}
