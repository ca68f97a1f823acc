/*
 * Pushes both UI layout roots below the top toolbar. On Start and on each possible visibility
 * change, Refresh sets a top margin of 33 when the toolbar is visible and 0 when hidden.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(SuperTopToolbar))]
public sealed class TopToolbarLayoutCorrector : MonoBehaviour
{
	[SerializeField]
	private iGUIElement iGUILayoutRoot;
	[SerializeField]
	private RectTransform ui5LayoutRoot;

	#region Vars

	/// <summary>
	/// -1 differs from both 33 and 0, so the first Refresh always applies a margin.
	/// </summary>
	private int _top = -1;

	#endregion

	#region Components

	private SuperTopToolbar topToolBar;

	#endregion

	#region Properties

	private int TopMargin
	{
		get
		{
			return _top;
		}
		set
		{
			if (_top == value)
				return;

			_top = value;

			var uiMargin = iGUILayoutRoot.margin;
			uiMargin.top = _top;
			iGUILayoutRoot.setMargin(uiMargin);

			// A negative offsetMax.y moves the rect's top edge down by the margin, e.g. -33.
			ui5LayoutRoot.offsetMax = new Vector2(0f, -_top);
		}
	}

	#endregion

	#region Unity Lifecycle

	void Awake()
	{
		topToolBar = GetComponent<SuperTopToolbar>();
	}

	private void TopToolBar_OnVisibilityCouldOfChanged()
	{
		Refresh();
	}

	void Start()
	{
		topToolBar.OnVisibilityCouldOfChanged += TopToolBar_OnVisibilityCouldOfChanged;
		Refresh();
	}

	#endregion

	#region Methods

	void Refresh(iGUIElement e)
	{
		Refresh();
	}

	void Refresh()
	{
		TopMargin = topToolBar.IsVisible ? 33 : 0;
	}

	#endregion
}
