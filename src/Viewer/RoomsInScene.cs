/*
 * Shows a floating 2D label over each nearby room, taking positions from room colliders supplied
 * by RoomsProvider and pulling labels from an object pool. HandleRoomsChanged swaps in a new room
 * list and resets the label slots. While Show has enabled labels, LateUpdate places, sizes or
 * recycles each label, and Update steps a hand-driven double-click detector. A double click on a
 * label selects that room in the tooltip and clears list selections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using vim;

public class RoomsInScene : SceneRoomsBase
{
	private const float distOpaque = 12f;
	private const float detectionDist = 28f;
	private const float detectionDiff = 16f;
	private const float distOpaqueSqr = distOpaque * distOpaque;
	private const float detectionDistSqr = detectionDist * detectionDist;

	private const float IconSizeMin = 10f;
	private float IconSizeMax;
	private const float maxFontDist = 3f;
	private const int minFont = 8;
	private const int maxFont = 24;

	private class SceneRoomWrapper
	{
		public SceneRoom room;
		public int index;
	}


	[SerializeField] private iGUIElement roomsContainer;
	[SerializeField] private SceneRoom roomLabelPrefab;
	[NonSerialized] private List<SceneRoom> roomsLabels = new List<SceneRoom>();

	[NonSerialized] private List<SceneBuilder2.ObjectColliderMem> rooms = null;
	private IEnumerator doubleClick;

	private	bool labelsEnabled = false;
	
	void Awake()
	{
		if (roomLabelPrefab != null)
			ObjectPoolExtensions.CreatePool(roomLabelPrefab, 10);


		Singleton<RoomsProvider>.Instance.roomsChanged += HandleRoomsChanged;
		// The coroutine is stepped by Update through MoveNext rather than started, so it only sees
		// input while labels are enabled.
		doubleClick = DoubleClick(DoubleClickAction);
	}


	void Start()
	{
		IconSizeMax = roomLabelPrefab.container.positionAndSize.width;
	}
	
	public override void Show()
	{
		labelsEnabled = true;
	}
	
	public override void Hide()
	{
		HideAllLabels();
		labelsEnabled = false;
	}

	void HideAllLabels()
	{
		for (int i = 0; i < roomsLabels.Count; ++i)
			RecycleLabel(i);

		roomsContainer.refreshRect();
	}

	/// <summary>
	/// Fills roomsLabels with one null slot per room so that label indices match room indices.
	/// </summary>
	private void HandleRoomsChanged(List<SceneBuilder2.ObjectColliderMem> rooms)
	{
		ObjectPoolExtensions.RecycleAll(roomLabelPrefab, true);
		roomsLabels.Clear();
		this.rooms = rooms;
		for (int i = 0; i < rooms.Count; ++i)
			roomsLabels.Add(null);
	}

	void Update()
	{
		if (labelsEnabled)
			doubleClick.MoveNext();
	}

	void LateUpdate()
	{
		if (labelsEnabled)
			PositionRoomsLabels();
	}

	void DoubleClickAction(Vector2 mousepos)
	{
		// Flips y because mouse coordinates count up from the bottom while the label rects count
		// down from the top.
		mousepos.y = UnityHelpers.ui3ScreenHeight - mousepos.y;

		var result = new List<SceneRoomWrapper>();
		for (int i = 0; i < roomsLabels.Count; ++i)
		{
			var room = roomsLabels[i];
			if (room != null)
				if (room.container.getAbsoluteRectNonScaled().Contains(mousepos))
					result.Add(new SceneRoomWrapper() {room = room, index = i});
		}

		if (result.Count > 0)
		{
			ToolTip.Instance.BacklightObject(null);
			// Sorts by font size, largest first, so among overlapping labels the closest room,
			// whose label has the biggest font, wins.
			result.Sort((a, b) => b.room.label.style.fontSize.CompareTo(a.room.label.style.fontSize));
			var roomObj = rooms[result[0].index];
			ToolTip.Instance.SetSceneObject(roomObj);
			ToolTip.Instance.NotifySelectedObjectChanged(roomObj);
			var rw = Singleton<layers.RoomsWindow>.Instance;
			// When the rooms window is open, its selection is cleared and the layer items window
			// is left alone.
			if (rw.Visible)
			{
				if (rw.HasSelectedItem())
				{
					rw.UnselectCurrentItem();
				}
				return;
			}

			var liw = Singleton<layers.LayerItemsWindow>.Instance;
			if (liw.Visible && liw.HasSelectedItem())
			{
				liw.UnselectCurrentItem();
			}
		}
	}

	bool RecycleLabel(int i)
	{
		if (roomsLabels[i] != null)
		{
			ObjectPoolExtensions.Recycle(roomsLabels[i], true);
			roomsLabels[i] = null;
			return true;
		}

		return false;
	}

	bool SpawnLabelIfNull(int i)
	{
		if (roomsLabels[i] == null)
		{
			var room = ObjectPoolExtensions.Spawn(roomLabelPrefab, roomsContainer.transform);
			room.label.label.text = TypeHelper.GetRoomName(rooms[i]);
			roomsLabels[i] = room;
			return true;
		}
		return false;
	}

	IEnumerator DoubleClick(Action<Vector2> onDoubleClick)
	{
		const float doubleClickThresholdDistanceSqr = 40f*40f;
		const float doubleClickInterval = 0.35f;
		Vector3 doubleClickOrigin = Vector3.zero;
		float firstClickTime = 0f;

		while (true)
		{
			if (Input.GetMouseButtonDown(0))
			{
				// A click more than 0.35 s after the last recorded one starts a new pair. A
				// quicker click ends the pair and resets the time so that a third click starts
				// afresh; it fires only if it lands within 40 units of the first click.
				if (Time.time - firstClickTime > doubleClickInterval)
				{
					doubleClickOrigin = UnityHelpers.ui3MousePosition;
					firstClickTime = Time.time;
				}
				else
				{
					firstClickTime = 0f;
					if ((UnityHelpers.ui3MousePosition - doubleClickOrigin).sqrMagnitude <
					    doubleClickThresholdDistanceSqr)
					{
						if (onDoubleClick != null)
							onDoubleClick((Vector2) doubleClickOrigin);
					}
				}
			}
			yield return null;
		}
	}

	void PositionRoomsLabels()
	{
		if (UnityHelpers.Camera3d == null)
			return;
		var needToRefreshRect = false;
		var cam = UnityHelpers.Camera3d;
		var camTransform = cam.transform;
		var camPos = camTransform.position;
		var upOffset = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight - 0.5f;


		for (var i = 0; i < rooms.Count; i++)
		{
			var room = rooms[i];
			Vector3 roomPos;
			float r;
			SceneBuilder.Instance.Obj_ComputePosAndRadius(room, out roomPos, out r);

			var heightValid = Singleton<RoomsProvider>.Instance.IsObjectMatchHeight(roomPos.y, camPos.y);
			// the object has to be in the elivation window from camPos.y - up to camPos.y + upOffset.
			var pos = roomPos;
			pos.y += upOffset;
			var camPos2RoomPos = pos - camPos;
			// Keeps rooms whose squared distance is below (r + 28)²; for r = 2 that is 900, so the
			// room must be within 30 units.
			heightValid &= camPos2RoomPos.sqrMagnitude < (r * r + 2 * r * detectionDist + detectionDistSqr);
			if (heightValid)
			{
				var screenPos = cam.WorldToScreenPoint(pos);
				// A non-positive z means the point is behind the camera, so the label is recycled
				// instead.
				if (screenPos.z > 0)
				{
					needToRefreshRect |= SpawnLabelIfNull(i);
					// adopt coords
					screenPos.y = UnityHelpers.Height3d - screenPos.y;
					screenPos = UnityHelpers.AdoptCameraToUI(screenPos);

					// Maps the distance past the room edge onto 0..1 over 3 to 28 units. At 17.5
					// units with r = 2, relDist is 12.5 / 25 = 0.5, which gives font 16 and an
					// icon halfway between IconSizeMax and 10.
					var relDist = Mathf.Clamp01((camPos2RoomPos.magnitude - r - maxFontDist) / (detectionDist - maxFontDist));
					var fontSize = (int)Mathf.Lerp(maxFont, minFont, relDist);

					var roomLabel = roomsLabels[i];
					// setting the font size
					roomLabel.label.style.fontSize = fontSize;

					var iconSize = (int) Mathf.Lerp(IconSizeMax, IconSizeMin, relDist);
					roomLabel.icon.setPositionAndSize(new Rect(0.5f, 0.5f, iconSize, iconSize));
					// setting the position
					roomLabel.container.setPosition(screenPos);
					// Order follows font size, so nearer labels get a higher order.
					roomLabel.container.order = fontSize;
				}
				else
				{
					heightValid = false;
				}
			}

			// this should be an else to the previous if, but we modify heightValid in the previous if, so we introduce an extra another if
			if (heightValid == false)
			{
				needToRefreshRect |= RecycleLabel(i);
			}
		}

		// The container rect is refreshed only when a label was spawned or recycled this frame.
		if (needToRefreshRect)
			roomsContainer.refreshRect();
	}
}
