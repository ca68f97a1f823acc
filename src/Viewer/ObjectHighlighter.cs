/*
 * Keeps the set of backlit scene objects in one dictionary that maps each object to its colour,
 * clash, opaque and multiselect flags, and turns backlighting on or off through SceneBuilder as
 * entries are added or removed. Replacing calls clear the current set first, while toggle and add
 * calls change it in place. Most changes end by raising HighlightingChanged once, and only the
 * special-event add passes true. Relatives can be fetched on a pool thread and handed back on the
 * main thread, and a selection can be saved and later reapplied.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using amazon.lib;
using UnityEngine;

/// <summary>
/// This is a singleton class that backlights scene objects
/// </summary>

public sealed class ObjectHighlighter : MonoBehaviour
{
	public Action<bool> HighlightingChanged = (a) => { };

	public static ObjectHighlighter Instance
	{
		get { return aux.Singleton<ObjectHighlighter>.Instance; }
	}

	public Dictionary<SceneBuilder.Obj, HighlightColor> CurrentHighlightedObjects
	{
		get { return _currentHighlightedObjects; }
	}

	/// <summary>
	/// The copies build fresh HighlightColor objects, so changing them leaves the live entries
	/// untouched.
	/// </summary>
	public List<HighlightData> GetCurrentHightedNonMultiSelect()
	{
		var res = new List<HighlightData>();
		foreach (var kvp in CurrentHighlightedObjects)
		{
			var aut = kvp.Key;
			var data = kvp.Value;
			if (data.multiselect == false)
			{
				res.Add(new HighlightData(aut, data.color, data.clash, data.opaque));
			}
		}

		return res;
	}

	public bool GetCenterOfSelectedObjects(out Vector3 center)
	{
		center = Vector3.zero;
		Vector3 vmin;
		Vector3 vmax;
		if (GetSelectedObjectsBox(CurrentHighlightedObjects.Keys, out vmin, out vmax))
		{
			center = (vmax + vmin) * 0.5f;
			return true;
		}

		return false;
	}

	public bool HasSelectedObjects()
	{
		return CurrentHighlightedObjects.Count > 0;
	}
	
	/// <summary>
	/// Starts vmin at +infinity and vmax at -infinity so the first item sets both corners; an empty
	/// collection returns false with both corners at zero.
	/// </summary>
	public bool GetSelectedObjectsBox(ICollection<SceneBuilder.Obj> items, out Vector3 vmin, out Vector3 vmax)
	{
		vmin = Vector3.zero;
		vmax = Vector3.zero;
		if (items.Count == 0)
		{
			return false;
		}
		vmax = new Vector3(Mathf.NegativeInfinity, Mathf.NegativeInfinity, Mathf.NegativeInfinity);
		vmin = new Vector3(Mathf.Infinity, Mathf.Infinity, Mathf.Infinity);
		foreach (var item in items)
		{
			Vector3 min, max;
			SceneBuilder.Instance.Obj_GetAABB(item, out max, out min);

			if (max.x < vmin.x) vmin.x = max.x;
			if (max.y < vmin.y) vmin.y = max.y;
			if (max.z < vmin.z) vmin.z = max.z;
			if (min.x > vmax.x) vmax.x = min.x;
			if (min.y > vmax.y) vmax.y = min.y;
			if (min.z > vmax.z) vmax.z = min.z;
		}
		
		return true;
	}

	public void Reset()
	{
		RemoveHighlighting();
	}

	/// <summary>
	/// Runs the relative lookup on a thread-pool thread and queues the finalizer onto
	/// MainThreadActions, so it runs on the main thread. Any exception is only logged, and the
	/// finalizer is then never called.
	/// </summary>
	public void GetRelativesAsync(SceneBuilder.Obj obj, Color color, bool clash, bool opaque, Action<List<HighlightData>> finalizer)
	{
		ThreadPool.QueueUserWorkItem(_state =>
		{
			try
			{
				var objRelatives = SceneBuilder.Instance.GetObjRelatives(obj);
				var res = objRelatives.ConvertAll(coldr => new HighlightData(coldr, color, clash, opaque));
				if (res != null)
				{
					vim.MainThreadActions.Add(() =>
					{
						if (finalizer != null)
						{
							finalizer(res);
						}
					});
				}
			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
			}
		});
	}

	/// <summary>
	/// Synchronous lookup keyed by id; it returns an empty list when SceneBuilder has no instance.
	/// </summary>
	public static List<HighlightData> GetRelatives(string autId, Color color, bool clash, bool opaque)
	{
		if (SceneBuilder.Instance == null)
		{
			return new List<HighlightData>();
		}

		var objRelatives = SceneBuilder.Instance.GetObjRelatives(autId);
		return objRelatives.ConvertAll(coldr => new HighlightData(coldr, color, clash, opaque));
	}
	
	private readonly Dictionary<SceneBuilder.Obj, HighlightColor> _currentHighlightedObjects =
		new Dictionary<SceneBuilder.Obj, HighlightColor>();

	public class HighlightData
	{
		public SceneBuilder.Obj obj;
		public HighlightColor data;

		public Color color { get { return data.color; } }
		public bool clash { get { return data.clash; } }
		public bool opaque { get { return data.opaque; } }
		/// <summary>
		/// Writes through to the shared HighlightColor, so the flag lands in the dictionary entry
		/// that is stored from data.
		/// </summary>
		public bool multiselect
		{ 
			get
			{
				return data.multiselect;
			}
			set
			{
				data.multiselect = value;
			}
		}

		public HighlightData(SceneBuilder.Obj obj, Color color, bool clash, bool opaque)
		{
			this.obj = obj;
			data = new HighlightColor(color, clash, opaque);
		}

		public HighlightData(SceneBuilder.Obj obj, Color color)
		{
			this.obj = obj;
			data = new HighlightColor(color, false, false);
		}
	}

	public class HighlightColor
	{
		public bool multiselect;
		public Color color;
		public bool clash;
		public bool opaque;

		public HighlightColor(Color color, bool clash, bool opaque)
		{
			this.color = color;
			this.clash = clash;
			this.opaque = opaque;
		}
	}

	List<HighlightData> savedHighlights = new List<HighlightData>();

	public void ClearMultiselectHighlight()
	{
		ClearMultiselectDependentHighlight(true);
	}

	/// <summary>
	/// Keys are gathered first because removing entries while enumerating the dictionary would
	/// throw; the event fires only if something was removed.
	/// </summary>
	private void ClearMultiselectDependentHighlight(bool multiselect)
	{
		var removed = new List<SceneBuilder.Obj>();
		foreach (var o in CurrentHighlightedObjects.Keys)
		{
			if (CurrentHighlightedObjects[o].multiselect == multiselect)
			{
				removed.Add(o);
			}
		}

		if (removed.Count > 0)
		{
			foreach (var item in removed)
			{
				RemoveHighLighting(item, true);
			}
			HighlightingChanged(false);
		}
	}

	/// <summary>
	/// Each listed object flips: present ones are unlit and removed, and absent ones are marked
	/// multiselect and lit, so ClearMultiselectHighlight can later drop just these.
	/// </summary>
	public void ToggleObjectHightlight(List<HighlightData> highlights)
	{
		for (var i = 0; i < highlights.Count; i++)
		{
			var highlight = highlights[i];
			var autId = highlight.obj;
			if (CurrentHighlightedObjects.ContainsKey(autId))
			{
				RemoveHighLighting(autId, true);
			}
			else
			{
				highlight.multiselect = true;
				HighLightObject(highlight, false);
			}
		}

		HighlightingChanged(false);
	}

	/// <summary>
	/// Replaces the whole selection; with a null highlight it only clears the current set.
	/// </summary>
	public  void HighLightObject(HighlightData highlight)
	{
		if (CurrentHighlightedObjects.Count > 0)
		{
			RemoveHighlighting();
		}
		HighLightObject(highlight, true);
	}

	void HighLightObject(HighlightData highlight, bool callback)
	{
		// a null argument simply causes removing of previously highlighted objects
		if (highlight == null || highlight.obj == null)
		{
			return;
		}

		// BackLightObject(object to be highlighted, true => turn light on)
		SceneBuilder.Instance.Obj_BackLightWithColor(highlight.obj, true, highlight.color, highlight.clash, highlight.opaque);

		// Overwrites any existing entry, so highlighting an object twice keeps only the latest
		// colour.
		CurrentHighlightedObjects[highlight.obj] = highlight.data;
		if (callback)
		{
			HighlightingChanged(false);
		}
	}

	void RemoveHighLighting(SceneBuilder.Obj obj, bool removeFromDict = true)
	{
		if (obj == null)
		{
			return;
		}
		if (removeFromDict)
		{
			CurrentHighlightedObjects.Remove(obj);
		}
		SceneBuilder.Instance.Obj_BackLightWithColor(obj, false, Color.blue, false, false);
	}

	/// <summary>
	/// Snapshots colour, clash and opaque but not multiselect, so restored entries come back as
	/// non-multiselect.
	/// </summary>
	public void SaveCurrentSelection()
	{
		savedHighlights = new List<HighlightData>();
		foreach (var kvp in CurrentHighlightedObjects)
		{
			savedHighlights.Add(new HighlightData(kvp.Key, kvp.Value.color, kvp.Value.clash, kvp.Value.opaque));
		}
	}

	/// <summary>
	/// An empty snapshot only logs a warning and leaves the current highlighting in place.
	/// </summary>
	public void RestoreSavedSelection()
	{
		HighLightObjects(savedHighlights);
	}

	public void HighLightObjects(List<HighlightData> highlights)
	{
		if (highlights == null || highlights.Count == 0)
		{
			Debug.LogWarning("HighLightObjects with empty lists will do nothing");
			return;
		}
		// we remove the highlighting from currently highlighted
		if (CurrentHighlightedObjects.Count > 0)
		{
			RemoveHighlighting();
		}

		for (var i = 0; i < highlights.Count; i++)
		{
			var highlight = highlights[i];
			HighLightObject(highlight, false);
		}

		HighlightingChanged(false);
	}


	/// <summary>
	/// Adds to the current set without clearing it and signals true;
	/// CallRegular_ChangeEvent_OnFinishedHighlighting then raises the ordinary false event.
	/// </summary>
	public void AddHighLightObjects_SpecialEvent(List<HighlightData> highlights)
	{
		if (highlights == null || highlights.Count == 0)
		{
			return;
		}

		for (var i = 0; i < highlights.Count; i++)
		{
			var highlight = highlights[i];
			HighLightObject(highlight, false);
		}

		HighlightingChanged(true);
	}

	public void CallRegular_ChangeEvent_OnFinishedHighlighting()
	{
		HighlightingChanged(false);
	}

	public void RemoveHighlighting()
	{
		if (CurrentHighlightedObjects.Count == 0)
		{
			return;
		}

		// Unlights each object without removing it during the enumeration, then clears the
		// dictionary in one step, since removing keys mid-loop would throw.
		foreach (var obj in CurrentHighlightedObjects.Keys)
		{
			RemoveHighLighting(obj, false);
		}

		CurrentHighlightedObjects.Clear();

		HighlightingChanged(false);
	}
}
