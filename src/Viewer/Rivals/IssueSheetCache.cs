/*
 * Keeps two caches, built on demand: which sheet documents each marker can be drawn on, and which
 * markers each sheet shows, each paired with the marker's position in sheet coordinates. The
 * marker-keyed map is filled per marker GUID and the sheet-keyed map per sheet UUID. Both decide
 * membership through BelongsToThisSheet. When documents or markers change, the update methods
 * patch entries that already exist rather than rebuilding them, and Clear drops everything. Some
 * updates touch only one map, so the two maps are not guaranteed to mirror each other at any
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using aux;
using UnityEngine;
using vim;
using Debug = UnityEngine.Debug;
using Plane = UnityEngine.Plane;

public class IssueSheetCache
{
	/// <summary>
	/// One sheet a marker can appear on: the sheet document's UUID and the marker position computed
	/// for it by BelongsToThisSheet.
	/// </summary>
	public class Sheet
	{
		public string UUID;
		public Vector2 pos;

		public Sheet(string UUID, Vector2 pos)
		{
			this.UUID = UUID;
			this.pos = pos;
		}
	}

	/// <summary>
	/// Keyed by marker GUID, holding the sheets in the order SheetsHelper.GetSheets returned them.
	/// An entry exists once GetMarkerSheets has run for the marker, even if its list is empty.
	/// </summary>
	private Dictionary<Guid, List<Sheet>> marker2Sheets = new Dictionary<Guid, List<Sheet>>();
	/// <summary>
	/// Keyed by sheet UUID. Entries are created only by GetSheetMarkers, so a new marker reaches
	/// only sheets that are already cached here.
	/// </summary>
	private Dictionary<string, List<SheetMarkers.MarkerCreateData>> sheet2Markers = new Dictionary<string, List<SheetMarkers.MarkerCreateData>>();

	public void Clear()
	{
		marker2Sheets.Clear();
		sheet2Markers.Clear();
	}

	/// <summary>
	/// Works on a copy, so reordering never touches the cache. The marker's own sheet is moved to
	/// the front: cached [A, B, C] with the marker's sheet C gives [C, A, B]. If that sheet is
	/// already first (index 0) or missing (-1), the order is unchanged.
	/// </summary>
	public List<Sheet> GetPossibleMarkerSheets(MarkerComponent markerComp)
	{
		var result = new List<Sheet>(GetMarkerSheets(markerComp));

		var markerSheet = markerComp.data.sheet;
		if (markerSheet == null) return result;

		var selectedIndx = result.FindIndex(s => s.UUID == markerSheet.UUID);
		if (selectedIndx > 0)
		{
			var currentSheet = result[selectedIndx];
			result.RemoveAt(selectedIndx);
			result.Insert(0, currentSheet);
		}
		return result;
	}

	public List<Sheet> GetMarkerSheets(MarkerComponent markerComp)
	{
		var sheetDocs = SheetsHelper.GetSheets();
		// A null sheet list is not cached, so the next call tries again.
		if (sheetDocs == null) return new List<Sheet>();

		var markerData = markerComp.data;
		if (!marker2Sheets.ContainsKey(markerData.GUID))
		{
			var sheets = new List<Sheet>();
			foreach (var sheetDoc in sheetDocs)
			{
				Vector2 pos;
				if (BelongsToThisSheet(sheetDoc, markerComp, out pos))
				{
					sheets.Add(new Sheet(sheetDoc.UUID, pos));
				}
			}
			marker2Sheets[markerData.GUID] = sheets;
			// The cached list instance is returned, not a copy, so callers that modify it also
			// change the cache.
			return marker2Sheets[markerData.GUID];
		}

		return marker2Sheets[markerData.GUID];
	}

	/// <summary> Не использовать (слишком долго). Только для дебага </summary>
	public void CalculateFullCache()
	{
		// Fills both maps for every marker and every sheet, then logs how many sheet entries were
		// found and the time each pass took.
		var markers = Markers2.Instance.markers;
		var sheets = SheetsHelper.GetSheets();
		Stopwatch sw = new Stopwatch();
		sw.Start();

		Stopwatch sw1 = new Stopwatch();
		sw1.Start();
		for (int i = 0; i < markers.Count; i++)
		{
			// collect markers into sheets directly
			GetMarkerSheets(markers[i]);
		}
		sw1.Stop();


		Stopwatch sw2 = new Stopwatch();
		sw2.Start();
		
		int count = 0;
		for (int i = 0; i < sheets.Count; i++)
		{
			var cachedMarkers = GetSheetMarkers(sheets[i], markers);
			count += cachedMarkers.Count;
		}
		sw2.Stop();
		Debug.LogWarning(count);
		sw.Stop();
		Debug.LogError(" CalculateFullCache " + markers.Count + " markers to " + sheets.Count + " sheets :" + sw.Elapsed.TotalSeconds + " = " + sw1.Elapsed.TotalSeconds + " + " + sw2.Elapsed.TotalSeconds);
	}

	/// <summary>
	/// On the first call for a sheet, it tests each marker passed in. Later calls return the cached
	/// list and ignore the markers argument.
	/// </summary>
	public List<SheetMarkers.MarkerCreateData> GetSheetMarkers(ralveto.Project.Sheet sheetDoc, List<MarkerComponent> markers)
	{
		if (!sheet2Markers.ContainsKey(sheetDoc.UUID))
		{
			List<SheetMarkers.MarkerCreateData> cachedResults = new List<SheetMarkers.MarkerCreateData>();
			foreach (var marker in markers)
			{
				Vector2 pos;
				if (BelongsToThisSheet(sheetDoc, marker, out pos))
				{
					cachedResults.Add(new SheetMarkers.MarkerCreateData { marker = marker, pos = pos });
				}
			}
			sheet2Markers[sheetDoc.UUID] = cachedResults;
		}
		return sheet2Markers[sheetDoc.UUID];
	}

	bool HasPortId(vim.Marker.Sheet sheetData)
	{
		if (sheetData == null) return false;
		return !string.IsNullOrEmpty(sheetData.PortId);
	}

	/// <summary>
	/// True only for markers placed on a 2D sheet. Scene markers and markers without sheet data
	/// return false.
	/// </summary>
	public static bool MarkerCreatedOnSheet(vim.Marker data)
	{
		return data.sheet != null && !data.sheet.Is3d;
	}

	/// <summary>
	/// Sheet-created markers belong to their own sheet, matched by UUID or Guid. There they are
	/// placed through their viewport when possible, otherwise at their stored ViewMarker. They also
	/// belong to any other sheet onto which their scene position projects. Scene-created markers
	/// need a scene position and loaded sheet data. They use a direct projection, or, for
	/// clash-less 3D markers on their own sheet, a projection through a plane.
	/// </summary>
	bool BelongsToThisSheet(ralveto.Project.Sheet sheetDoc, MarkerComponent markerComp, out Vector2 pos)
	{
		pos = new Vector2();

		var sheet = sheetDoc.sheet;
		var markerData = markerComp.data;
		var markerSheet = markerData.sheet;
		if (MarkerCreatedOnSheet(markerData))
		{
			// created from a drawing
			bool belongs = false;
			// by UUID
			if (!belongs && !string.IsNullOrEmpty(markerSheet.UUID) && sheetDoc.UUID == markerSheet.UUID) belongs = true;
			// by GUID
			if (!belongs && !string.IsNullOrEmpty(markerSheet.Guid) && sheetDoc.UUID == markerSheet.Guid) belongs = true;

			if (belongs)
			{
				// Exact placement needs a viewport id, loaded sheet data and a set scene position.
				// If any is missing, or the viewport isn't found, or the transform fails, the code
				// falls back to ViewMarker below.
				if (HasPortId(markerSheet) && sheet != null && markerComp.issuePosIsSet)
				{
					var viewPort = sheet.viewPorts.Find(p => { return p.Id == markerSheet.PortId; });
					if (viewPort != null)
					{
						if(SheetsHelper.TransformScenePosition2Sheet(sheetDoc, markerComp.issuePos, out pos, viewPort))
						{
							return true;
						}
					}
				}

				// appeared on the sheet by dragging outside viewport so still it should bge located in a marker sheet position
				pos = markerSheet.ViewMarker.ToV2();
				return true;
			}

			// if issue pos is out of viewport - there's no way to show it on any sheet
			if (markerComp.issuePosIsSet && SheetsHelper.TransformScenePosition2Sheet(sheetDoc, markerComp.issuePos, out pos))
			{
				return true;
			}
		}
		else
		{
			// created from a Scene
			if (markerComp.issuePosIsSet && sheet != null)
			{
				if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, markerComp.issuePos, out pos))
				{
					return true;
				}

				// Markers that are 3D but have no clashes.
				// if marker is 3d - but do not have a clash - project marker pos to the plane and query calculate in that case
				if (!markerData.IsExistClash() && markerSheet != null && markerSheet.Is3d && markerSheet.UUID == sheetDoc.UUID
				   )
				{
					// Reached only for the marker's own sheet; the viewport is the one recorded in
					// the marker's PortId.
					var viewPort = SheetsHelper.GetViewPort(sheet, markerSheet.PortId);
					if (viewPort != null)
					{
						var sheetViewDir = SheetsHelper.GetPortViewDir(sheetDoc, viewPort);
						// Plane facing the viewport's view direction through the marker's stored
						// 3D position.
						var plane = new Plane(sheetViewDir, markerSheet.Position3d.ToV3());

						// Problem 2012: If the Marker is on the Marker Sheet, it should be positioned on the camera's pov
						if (markerData.Camera != null && aux.MarkupHelper.Math2d.ApproximatelySame(markerData.Camera.Position.ToV3(), markerComp.issuePos))
						{
							// The issue position equals the camera position here, so a ray is cast
							// along the camera's forward vector to the point it looks at on the
							// plane.
							var from = markerComp.issuePos;
							var dir = markerData.Camera.Forward.ToV3();
							float enter;
							var ray = new Ray(from, dir);
							if (plane.Raycast(ray, out enter))
							{
								var planePoint = ray.origin + enter * ray.direction;

								var portOrigin = SheetsHelper.GetPortOrigin(sheetDoc, viewPort);
								var dist = plane.GetDistanceToPoint(portOrigin);
								// GetDistanceToPoint is signed. Adding it along the view direction
								// moves the point to the depth of the port origin, for example 2
								// units forward when the origin lies 2 units in front of the
								// plane.
								planePoint += sheetViewDir * dist;

								if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, planePoint, out pos))
								{
									return true;
								}
							}
						}
						else
						{
							var point = markerComp.issuePos;
							var dist = plane.GetDistanceToPoint(point);
							// Orthogonal projection onto the plane. A point 3 units in front is
							// moved 3 units back along the normal.
							var onPlane = point - dist * plane.normal;

							var portOrigin = SheetsHelper.GetPortOrigin(sheetDoc, viewPort);
							var dist2 = plane.GetDistanceToPoint(portOrigin);
							// Then the same shift to the port origin's depth as in the camera
							// branch.
							onPlane += plane.normal * dist2;

							if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, onPlane, out pos))
							{
								return true;
							}
						}
					}
				}
			}
		}

		return false;
	}

	/// <summary> Рефрешит кеш, существует для того, чтобы после закрытия сценового экрана обновлять кат </summary>
	public void HandleDocumentsChanged(List<ralveto.Project.Sheet> docs)
	{
		// Removal drops these sheets' marker lists so GetSheetMarkers rebuilds them later.
		// AddDocuments then re-tests the docs only against markers that already have cached sheet
		// lists.
		RemoveDocuments(docs);
		AddDocuments(docs);
	}

	public void AddDocuments(List<ralveto.Project.Sheet> docs)
	{
		// Only the marker-keyed lists change. A marker no longer in Markers2 is skipped, and so is
		// a sheet already listed for a marker, which avoids duplicates.
		if (!docs.Any()) return;
		for (int j = 0; j < docs.Count; j++)
		{
			var newDoc = docs[j];
			foreach (var mrkGuid in marker2Sheets.Keys)
			{
				var comp = Markers2.Instance.markers.Find(c => c.data.GUID == mrkGuid);
				if (comp == null) continue;

				var sheets = marker2Sheets[mrkGuid];
				if (sheets != null && sheets.Exists(sh => sh.UUID == newDoc.UUID)) continue;

				Vector2 pos;
				if (BelongsToThisSheet(newDoc, comp, out pos))
				{
					if (sheets != null)
						sheets.Add(new Sheet(newDoc.UUID, pos));
				}
			}
		}
	}

	public void RemoveDocuments(List<ralveto.Project.Sheet> docs)
	{
		if (!docs.Any()) return;
		// Removes these sheets, by UUID, from every marker's list, and discards each sheet's own
		// marker list entirely.
		foreach (var sheetCollection in marker2Sheets.Values)
		{
			if (sheetCollection == null) continue;
			sheetCollection.RemoveAll(sh => docs.Exists(removedDoc => removedDoc.UUID == sh.UUID));
		}
		foreach (var doc in docs)
		{
			sheet2Markers.Remove(doc.UUID);
		}
	}

	/// <summary>
	/// Appends the marker to each cached sheet list it belongs to. Sheets already holding its GUID,
	/// or whose document can't be found by UUID, are skipped. The marker-keyed map is not updated.
	/// </summary>
	public void IncludeNewMarkerIntoSheetsCache(MarkerComponent comp)
	{
		foreach (var sheetUUID in sheet2Markers.Keys)
		{
			var markerCollection = sheet2Markers[sheetUUID];
			if (markerCollection.Exists(m => m.marker.data.GUID == comp.data.GUID)) continue;
			Vector2 pos;
			var sheetDoc = SheetsHelper.GetSheetDocByUUID(sheetUUID);
			if (sheetDoc != null && BelongsToThisSheet(sheetDoc, comp, out pos))
			{
				markerCollection.Add(new SheetMarkers.MarkerCreateData { marker = comp, pos = pos });
			}
		}
	}

	public void RemoveMarkersFromSheetsCache(List<MarkerComponent> comps)
	{
		using (var compsIter = comps.GetEnumerator())
		{
			while (compsIter.MoveNext())
			{
				var comp = compsIter.Current;
				// The marker's sheet list, computed now if it was absent, tells which sheet lists
				// to remove it from. Its own entry is then dropped.
				var sheetsOfmarker = GetMarkerSheets(comp);
				foreach (var sheet in sheetsOfmarker)
				{
					List<SheetMarkers.MarkerCreateData> markerCollection;
					if (!sheet2Markers.TryGetValue(sheet.UUID, out markerCollection)) continue;
					var foundIndx = markerCollection.FindIndex(m => m.marker.data.GUID == comp.data.GUID);
					if (foundIndx < 0) continue;
					// Only the first match is removed; IncludeNewMarkerIntoSheetsCache never adds
					// the same GUID twice to one list.
					markerCollection.RemoveAt(foundIndx);
				}
				marker2Sheets.Remove(comp.data.GUID);
			}
		}
	}
}
