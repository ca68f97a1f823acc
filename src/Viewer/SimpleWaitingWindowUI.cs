/*
 * View side of the waiting window: it exposes the cancel area and fades visibility through an
 * animation.
 */
using UnityEngine;
using ui.common;

public sealed class SimpleWaitingWindowUI : MonoBehaviour
{
	[SerializeField]
	public Area cancelElement;

	[SerializeField]
	private Animatable transparencyAnimation;

	public void Toggle(bool visible)
	{
		transparencyAnimation.Visible = visible;
	}
}
