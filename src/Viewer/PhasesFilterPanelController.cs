/*
 * Shows or hides the phase filter panel and keeps its radio group in step with the phase filter
 * held on Scene.vimRoot. A radio click writes the filter through PhaseFilter, and Refresh reads it
 * back. Refresh enables the group only when a scene is open and has phases. Visibility changes
 * raise VisibilityWasChanged so the owning list can refresh.
 */
using System;
using aux;
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public sealed class PhasesFilterPanelController : MonoBehaviour
{
	[NonSerialized]
	private RectTransform holder;

	[Header("Filter")]
	[SerializeField]
	private ui5.RadioGroup5 phasesFilterGroup;

	[SerializeField]
	private CanvasGroup phasesGroupBlocker;

	private bool _isVisible;

	public event Action VisibilityWasChanged;

	private void Start()
	{
		holder = base.transform as RectTransform;
		phasesFilterGroup.OnItemWasClicked += delegate(ulong id)
		{
			PhaseFilter = EnumUtil.FromInt(id, PhaseFilterEnum.Complete);
		};
	}

	public void Refresh()
	{
		((Component)holder).gameObject.SetActive(IsVisible);
		if (IsVisible)
		{
			bool interactable = SceneBuilder.Instance != null && SceneBuilder.Instance.IsOpened && SceneBuilder.Instance.PhasesCount > 0;
			phasesGroupBlocker.interactable = interactable;
			phasesFilterGroup.SelectedItemId = (ulong)PhaseFilter;
		}
	}

	public bool IsVisible
	{
		get
		{
			return _isVisible;
		}
		set
		{
			// The event fires only on a real change, so setting the same value twice does not
			// trigger extra refreshes.
			if (_isVisible != value)
			{
				_isVisible = value;
				Action visibilityWasChanged = this.VisibilityWasChanged;
				if (visibilityWasChanged != null)
				{
					visibilityWasChanged();
				}
			}
		}
	}

	public PhaseFilterEnum PhaseFilter
	{
		get
		{
			if (Scene.vimRoot != null)
			{
				return Scene.vimRoot.GetPhaseFilter();
			}
			// Without a vimRoot, the filter reads as None and writes are ignored.
			return PhaseFilterEnum.None;
		}
		set
		{
			// The filter is reassigned only when it differs, so clicking the already selected item
			// leaves vimRoot untouched.
			if (!(Scene.vimRoot == null) && PhaseFilter != value)
			{
				Scene.vimRoot.PhaseFilter = value;
			}
		}
	}
}
