/*
 * Keeps two radio filters mutually exclusive and reports which one is on. Init sets captions and
 * the starting state without notifying anyone, then wires the clicks.
 */
using System;
using UnityEngine;

public class TwoFilterGroup : MonoBehaviour
{
	[SerializeField]
	private MarkerRadioFilter firstFilter;

	[SerializeField]
	private MarkerRadioFilter secondFilter;

	public Action<bool> OnFilterChanged;

	public void Init(string caption1Key, string caption2Key, bool firstIsOn)
	{
		firstFilter.SetCaptionKey(caption1Key);
		secondFilter.SetCaptionKey(caption2Key);
		SetState(firstIsOn, silent: true);
		firstFilter.onClick += delegate
		{
			// Clicking the filter that is already on does nothing, so OnFilterChanged fires only
			// on a real switch; true means the first filter is on.
			if (!firstFilter.IsOn())
			{
				SetState(firstIsOn: true);
			}
		};
		secondFilter.onClick += delegate
		{
			if (!secondFilter.IsOn())
			{
				SetState(firstIsOn: false);
			}
		};
	}

	public void SetState(bool firstIsOn, bool silent = false)
	{
		firstFilter.Toggle(firstIsOn);
		secondFilter.Toggle(!firstIsOn);
		if (!silent && OnFilterChanged != null)
		{
			OnFilterChanged(firstIsOn);
		}
	}
}
