/*
 * Keeps this scroll view in step with a reference scroll view. Its area height tracks the
 * reference's height minus deltaHeight, and vertical scrolling follows whichever view moved.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIScrollView))]
public class ScrollSyncronization : MonoBehaviour
{
	private iGUIScrollView holder;
	public iGUIScrollView reference;
	public float deltaHeight;
	public GUIStyle scrollBackground;
	public GUIStyle scrollThumble;

	private Vector2 oldScrollPosition;

	private void Awake()
	{
		holder = GetComponent<iGUIScrollView>();
		enabled = reference != null;
		oldScrollPosition = holder.scrollPosition;

		if (reference != null)
		{
			reference.enableCallback += OnEnableCallback;
		}
	}

	private void OnEnableCallback(iGUIElement element)
	{
		holder.setEnabled(element.enabled);
		reference.refreshRect();
	}

	private void OnDestroy()
	{
		if (reference != null)
		{
			reference.enableCallback -= OnEnableCallback;
		}
	}

	private void Update()
	{
		if (!reference.enabled)
		{
			return;
		}

		if (!Mathf.Approximately(reference.areaHeight, holder.areaHeight + deltaHeight))
		{
			holder.setAreaHeight(reference.areaHeight - deltaHeight);
			holder.refreshRect();
		}

		// If this view scrolled since the last frame, its offset is pushed to the reference.
		// Otherwise the reference's offset is pulled in, so either view can drive the scrolling.
		if (oldScrollPosition != holder.scrollPosition)
		{
			reference.setVerticalScrollPosition(holder.scrollPosition.y);
		}
		else
		{
			holder.setVerticalScrollPosition(reference.scrollPosition.y);
		}

		oldScrollPosition = holder.scrollPosition;
	}
}
