/*
 * World-space variant of the room labels: each nearby room gets a pooled label placed above it on
 * a canvas, and the label turns each frame to face the camera. Room lists arrive from
 * RoomsProvider and reset the label slots. While Show has enabled labels, LateUpdate spawns, turns
 * or recycles labels by height and distance. Under forced VR the canvas is bound to the VR UI
 * camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using vim;
using aux;

public class RoomsInScene5 : SceneRoomsBase
{
	private const float detectionDist = 35f;
	private const float detectionDistSqr = detectionDist * detectionDist;

	[SerializeField] private Canvas canvas;

	[SerializeField] private RectTransform roomsContainer;
	[SerializeField] private SceneRoom5 roomLabelPrefab;
	[NonSerialized] private List<SceneRoom5> roomsLabels = new List<SceneRoom5>();

	[NonSerialized] private List<SceneBuilder2.ObjectColliderMem> rooms = null;
	IEnumerator doubleClick;

	bool labelsEnabled = false;

	void Awake()
	{
		if (roomLabelPrefab != null)
			ObjectPoolExtensions.CreatePool(roomLabelPrefab, 10);
		Singleton<RoomsProvider>.Instance.roomsChanged += HandleRoomsChanged;
	}

	void Start()
	{
		if (VRManager.VRForced)
		{
			canvas.worldCamera = Singleton<VRManager>.Instance.GetUI5Camera();
		}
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
	}

	/// <summary>
	/// One null slot per room keeps label indices aligned with room indices.
	/// </summary>
	private void HandleRoomsChanged(List<SceneBuilder2.ObjectColliderMem> rooms)
	{
		ObjectPoolExtensions.RecycleAll(roomLabelPrefab, true);
		roomsLabels.Clear();
		this.rooms = rooms;
		for (int i = 0; i < rooms.Count; ++i)
			roomsLabels.Add(null);
	}

	void LateUpdate()
	{
		if (labelsEnabled)
			PositionRoomsLabels();
	}

	bool RecycleLabel(int i)
	{
		if (roomsLabels[i] != null)
		{
			var recycledItem = roomsLabels[i];
			ObjectPoolExtensions.Recycle(recycledItem, true);
			roomsLabels[i] = null;
			return true;
		}

		return false;
	}

	bool SpawnLabelIfNull(int i, Vector3 pos)
	{
		if (roomsLabels[i] == null)
		{
			var room = ObjectPoolExtensions.Spawn(roomLabelPrefab, roomsContainer.transform);
			room.label.text = TypeHelper.GetRoomName(rooms[i]);
			// Position is set only when the label is spawned, so an existing label keeps its
			// place.
			room.transform.position = pos;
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
				if (Time.time - firstClickTime > doubleClickInterval)
				{
					doubleClickOrigin = UnityHelpers.screenMousePosition;
					firstClickTime = Time.time;
				}
				else
				{
					firstClickTime = 0f;
					if ((UnityHelpers.screenMousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr)
					{
						if (onDoubleClick != null)
							onDoubleClick((Vector2)doubleClickOrigin);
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
		var camPos = cam.transform.position;
		var camTransform = UnityHelpers.CameraTransform;
		// Label height is the room centre raised by the camera height setting minus 0.5.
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
			// The test is squared distance below (r + 35)²; for r = 1 that is 1296, so the room
			// must be within 36 units.
			heightValid &= ((pos - camPos).sqrMagnitude < (r*r + 2*r*detectionDist + detectionDistSqr));
			if (heightValid)
			{
				needToRefreshRect |= SpawnLabelIfNull(i, pos);

				var _room = roomsLabels[i];
				var objToCenter = camTransform.position - _room.transform.position;
				// Zeroing y turns labels only about the vertical axis so they stay upright; the
				// zero check skips a camera straight above or below, where no facing direction
				// exists.
				objToCenter.y = 0f;
				if (objToCenter != Vector3.zero)
				{
					// Forward points away from the camera, the direction a Unity UI canvas needs
					// for its face to be read from the front.
					_room.transform.forward = -objToCenter;
				}
			}

			if (heightValid == false)
			{
				needToRefreshRect |= RecycleLabel(i);
			}
		}
	}

	float func(float max, float min, float t)
	{
		return min + (max-min) * t*t*t;
	}
}
