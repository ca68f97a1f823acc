/*
 * Scene bootstrap: on Start it reports a missing zoom handler reference and then creates, in a
 * fixed order, the singletons for input, sections, sheets, stamps, markup, gallery, embedded
 * viewer and waiting window.
 */
using UnityEngine;
using input2;
using aux;
using section;
using manage_stamps_logic;
using markup_editor_controller;
using viewer_gizmos;
using stamps;
using stamp.stamp_actions;
using zenrovex;

public class Initializer : MonoBehaviour 
{	
	[SerializeField]
	private ZoomSheetsHandler _zoomGesture;
	public ZoomSheetsHandler zoomGesture
	{
		get{return _zoomGesture;}
	}

	void Start () 
	{
		// A missing handler is only logged; the singletons below are still created.
		if (_zoomGesture == null)
		{
			Debug.LogError("Exception _zoomGesture == null");
		}
		
		LSingleton<Input2>.CreateInstance();
		LSingleton<section.Manager>.CreateInstance();
		LSingleton<SheetFullscreenLogic>.CreateInstance();
		LSingleton<ManageStampsLogic>.CreateInstance();
		LSingleton<SheetsTagsCollector>.CreateInstance();
		LSingleton<SheetSourceFileCollector>.CreateInstance();
		LSingleton<LastSheetRevisionUpdateDatesCollector>.CreateInstance();
		LSingleton<MarkupEditor>.CreateInstance();
		LSingleton<StampsMode3D>.CreateInstance();
		LSingleton<Stamps>.CreateInstance();
		LSingleton<zenrovex.Gallery>.CreateInstance();
		LSingleton<embedded_viewer.Controller>.CreateInstance();
		LSingleton<SimpleWaitingWindowLogic>.CreateInstance();
	}
}
