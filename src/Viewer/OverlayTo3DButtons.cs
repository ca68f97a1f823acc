/*
 * Puts clickable "open in 3D" buttons over a 2D sheet image, one for each viewport that has a crop
 * box. MySheetTiles wraps only non-vector sheets. OverlayButton2D pins a button to a normalized
 * point and hit-tests screen positions against its click area. OverlayTo3DButtons spawns these
 * buttons in Refresh and recycles them in Clear. On a hit it loads the 3D scene if needed,
 * switches to the section-cut screen, and then sets the section plane, sheet and view phase from
 * the clicked viewport.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using application.logic;
using aux;
using ui.screens;
using vim;
using vim4;
using ralveto;

public class MySheetTiles
{
	public Project.Sheet sheetDoc { get; private set; }
	public string UUID => sheetDoc.UUID;
	public  SSheet sheet => sheetDoc.sheet;
	
	public MySheetTiles(Project.Sheet sheetDoc)
	{
		if (sheetDoc.IsVector())
		{
			Debug.LogError("check BodyType");
		}
		else
		{
			this.sheetDoc = sheetDoc;
		}
	}
 
	/// <summary>
	/// Gives false and a null out value for a null or vector sheet, so the constructor only ever
	/// runs on non-vector sheets from here.
	/// </summary>
	public static bool TryCreate(Project.Sheet sheetDoc, out MySheetTiles sheetTiles)
	{
		sheetTiles = null;
		if (sheetDoc != null && !sheetDoc.IsVector())
		{
				sheetTiles = new MySheetTiles(sheetDoc);
		}
		return sheetTiles != null;
	}
}

public class OverlayButton2D : MonoBehaviour
{
	[SerializeField] private GameObject container;
	[SerializeField] private RectTransform containerRect;
	[SerializeField] private RectTransform clickArea;

	/// <summary>
	/// Setting both anchors to the same normalized point pins the button there whatever the
	/// parent's size. For example, (0.25, 0.5) puts it a quarter of the way across and halfway up.
	/// Zeroing anchoredPosition removes any leftover offset.
	/// </summary>
	public void SetPosition(Vector2 pos)
	{
		containerRect.anchorMin = pos;
		containerRect.anchorMax = pos;
		containerRect.anchoredPosition = Vector2.zero;
	}

	/// <summary>
	/// A button whose container is inactive never reports a click. The position must already be in
	/// screen coordinates.
	/// </summary>
	public bool IsClicked(Vector2 pos)
	{
		if (container.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(clickArea, pos))
		{
			return true;
		}

		return false;
	}
}

public class OverlayTo3DButtons : MonoBehaviour, IGestureHandler
{
	private struct Data
	{
		public readonly Project.Sheet sheetDoc;
		public readonly SViewPort port;
		public readonly OverlayButton2D button;
		
		public Data(Project.Sheet sheetDoc, SViewPort port, OverlayButton2D button)
		{
			this.sheetDoc = sheetDoc;
			this.port = port;
			this.button = button;
		}
	}
	
	[SerializeField] private GameObject container;
	[SerializeField] private RectTransform movableContainer;
	
	[SerializeField] private OverlayButton2D prefab;
	
	/// <summary>
	/// Holds every button spawned by Refresh, so that Clear can recycle them and empty the list.
	/// </summary>
	private List<Data> port3dButtons = new List<Data>();
	
	public bool Visible { 
		get { return _visible; }
		set {
			_visible = value;
			container.SetActive(value);
		}
	}
	
	private bool _visible = false;
	
	/// <summary>
	/// Clicks and double clicks are hit-tested only while the overlay is visible. Every other
	/// gesture returns false, so it is never consumed here.
	/// </summary>
	public bool Click(Vector2 mouse) => Visible && ClickAction(mouse);
	public bool DoubleClick(Vector2 mouse) => Visible && ClickAction(mouse);
	public bool ZoomGesture(Vector2 center, float value) => Wheel(center, value);
	public bool Wheel(Vector2 center, float value) => false;
	public bool BlockMouseDown(Vector2 mouse) => false;
	public bool Press(Vector2 mouse) => false;
	public bool Hover(Vector2 mouse) => false;
	public bool DragStart(Vector2 fromMouse, Vector2 delta) => false;
	public void Drag(Vector2 mouse, Vector2 delta) {}
	public void FinishDrag() {}
	
	/// <summary>
	/// The rect's y is negated, so a downward offset in the rect becomes a negative anchored y for
	/// the container.
	/// </summary>
	public void SetImageRect(Rect rect)
	{
		movableContainer.anchoredPosition = new Vector2(rect.position.x, -rect.position.y);
		movableContainer.sizeDelta = rect.size;
	}

	public void Refresh(Project.Sheet sheetDoc, ISheetView sheetView)
	{
		// Clearing first means a refresh never keeps buttons from the previous sheet. An early
		// return then leaves the overlay empty.
		Clear();
		
		if ((sheetDoc?.sheet == null) || (sheetView == null)) return;
		
		var sheet = sheetDoc.sheet;

		// Without a sheet outline no buttons are made. Each viewport with a crop box gets one
		// button, anchored at the origin of its UV rect.
		if (sheet.outline != null)
			foreach (var port in sheet.viewPorts)
			{
				if (port.cropBox != null)
				{
					var rectUV = SheetsHelper.GetPortRectUV(sheet, port);
					var button = prefab.Spawn(movableContainer);
					button.SetPosition(rectUV.position);
					port3dButtons.Add(new Data(sheetDoc, port, button));
				}
			}
	}

	public void Clear()
	{
		foreach (var elem in port3dButtons)
		{ 
			elem.button.Recycle(true);
		}
		port3dButtons.Clear();
	}

	private bool ClickAction(Vector2 mousepos)
	{
		// Converts the UI-space mouse position to screen space, as IsClicked expects.
		mousepos = UnityHelpers.AdoptUIToScreen(mousepos);

		foreach (var elem in port3dButtons)
			if (elem.button.IsClicked(mousepos))
			{
				// The first button hit wins, and true is returned before the scene finishes
				// loading. The coroutine starts only if the load reports Loaded.
				SceneScreen.LoadTheSceneIfNotLoaded(state =>
				{
					if (state == SceneLoader.StateEnum.Loaded)
					{
						StartCoroutine(OpenSheetIn3d(elem.sheetDoc, elem.port));
					}
				});
				return true;
			}
		return false;
	}

	IEnumerator OpenSheetIn3d(Project.Sheet sheetDoc, SViewPort port)
	{
		Statistics.AddStat(StatActionType.SHEET_OPEN_3D_VIEW);
		
		Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;
		// The plane, sheet and view phase are applied only after two end-of-frame waits that
		// follow the switch to the section-cut screen.
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();

		SheetsHelper.GetSheetPlaneExtended(sheetDoc, port, out var plane, out var point);
		Singleton<SectionPlaneModel>.Instance.SetSectionPlane(plane, point);
		Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, port);
		Singleton<Markers2>.Instance.SetViewPhaseFromViewport(port);
	}
}
