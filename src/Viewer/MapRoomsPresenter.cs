/*
 * Draws room name labels over the map, placing pooled RoomView objects at the screen positions of
 * room colliders on the displayed level. Each repaint reuses or spawns one view per room, keyed by
 * the room's hash code, and each drawn view stamps the current frame. Views not stamped in this
 * frame are then released to the pool. Label font size shrinks as the orthographic camera zooms
 * out, and above a size limit no labels are drawn.
 */
using System.Collections.Generic;
using static SceneBuilder2;
using UnityEngine;
using aux;

public sealed class MapRoomsPresenter : MonoBehaviour
{
	[SerializeField]
	private RectTransform contentHolder;

	[SerializeField]
	private RoomView roomViewPrefab;

	/// <summary>
	/// At an orthographic size of 30 or less labels use the largest font; above 80 no labels are
	/// drawn.
	/// </summary>
	private float maxRoomsZoom = 30f;

	private float minRoomsZoom = 80f;

	private int minFontSize = 8;

	private int maxFontSize = 14;

	private Dictionary<int, RoomView> model2viewCache = new Dictionary<int, RoomView>();

	private List<KeyValuePair<int, RoomView>> obsoleteNodes = new List<KeyValuePair<int, RoomView>>();

	private void Start()
	{
		roomViewPrefab.CreatePool(10);
	}

	public void Repaint(MapModel model, Camera camera)
	{
		if (model != null && !(camera == null) && !(SceneBuilder.Instance == null))
		{
			if (model.AreRoomsEnabled.Value)
			{
				RepaintImpl(model, camera);
			}
			// Runs even when rooms are disabled, so labels left from earlier frames get cleared.
			ReleaseObsoleteViews();
		}
	}

	private void RepaintImpl(MapModel model, Camera camera)
	{
		if (model.DBModel.Rooms.Value == null || camera.orthographicSize > minRoomsZoom)
		{
			return;
		}
		foreach (ObjectColliderMem value in model.DBModel.Rooms.Value)
		{
			SceneBuilder.Instance.Obj_ComputePos(value, out var pos);
			float y = pos.y;
			// Prefer the level the user selected and fall back to the current level.
			float levelElevation = ((model.SelectedLevel.Value != null) ? model.SelectedLevel.Value.elevation : model.CurrentLevel.elevation);
			if (MapRoomsPresenter.IsObjectMatchHeight(y, levelElevation))
			{
				Vector2 pos2 = camera.WorldToScreenPoint(pos);
				pos2 = pos2.AdoptCameraToUI();
				if (RectTransformUtility.RectangleContainsScreenPoint(contentHolder, pos2))
				{
					// Example: size 55 gives t = (55 - 30) / 50 = 0.5 and a font of (int)Lerp(14,
					// 8, 0.5) = 11.
					float t = Mathf.Clamp01((camera.orthographicSize - maxRoomsZoom) / (minRoomsZoom - maxRoomsZoom));
					int fontSize = (int)Mathf.Lerp(maxFontSize, minFontSize, t);
					string roomName = value.GetRoomName();
					Spawn(value.GetHashCode()).Repaint(value.GetHashCode(), pos2, roomName, fontSize);
				}
			}
		}
	}

	public void ReleaseViews()
	{
		foreach (KeyValuePair<int, RoomView> item in model2viewCache)
		{
			item.Value.Release();
		}
		model2viewCache.Clear();
	}

	private void ReleaseObsoleteViews()
	{
		foreach (KeyValuePair<int, RoomView> item in model2viewCache)
		{
			// Stale views are gathered first and removed afterwards, because the dictionary cannot
			// change while it is being enumerated.
			if (item.Value.WasRenderedInFrame < Time.renderedFrameCount)
			{
				obsoleteNodes.Add(item);
			}
		}
		if (obsoleteNodes.Count == 0)
		{
			return;
		}
		foreach (KeyValuePair<int, RoomView> obsoleteNode in obsoleteNodes)
		{
			obsoleteNode.Value.Release();
			model2viewCache.Remove(obsoleteNode.Key);
		}
		obsoleteNodes.Clear();
	}

	private RoomView GetView(int id)
	{
		if (model2viewCache.TryGetValue(id, out var value))
		{
			return value;
		}
		return null;
	}

	private RoomView Spawn(int id)
	{
		RoomView roomView = GetView(id);
		if (roomView != null)
		{
			return roomView;
		}
		roomView = Build();
		if (roomView == null)
		{
			return null;
		}
		roomView.transform.SetParent(contentHolder, worldPositionStays: false);
		model2viewCache.Add(id, roomView);
		return roomView;
	}

	private RoomView Build()
	{
		return roomViewPrefab.Spawn();
	}

	public static bool IsObjectMatchHeight(float objY, float height)
	{
		float offset = objY - height;
		// Accepts objects from 9.84252 below to 3.28084 above the level height, both bounds
		// exclusive.
		return offset > -9.84252f && offset < 3.28084f;
	}
}
