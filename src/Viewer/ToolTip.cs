/*
 * Drives the object info tooltip: which scene object it describes, the property table, the object
 * highlighted in the scene, and whether the panel is visible. Setting SceneObjectSilent loads the
 * object's properties through SceneBuilder, rebuilds the table, points the visibility header at
 * the object's hierarchy node, and raises OnSceneObjectWasChanged. SceneObject does the same and
 * also activates the panel when properties exist. IsActive, IsVisible and BacklightObject call
 * into one another, and the equality guard at the top of each setter stops those calls from
 * repeating endlessly. The tooltip also deactivates itself when the scene closes, the project
 * unloads, or certain screens open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using scene;
using static SceneBuilder2;
using UnityEngine;
using application.logic;

using Debug = UnityEngine.Debug;

sealed public class ToolTip : MonoBehaviour
{
	public const string CATEGORY_MARKER = "_CATEGORY_MARKER_";

	public Description descriptionPanel;
	public iGUI.iGUIElement tooltipPanel;

	public ToolTipOpacityHeader visibilitySettings;

	private DescriptionsWrapper _properties;

	private SceneBuilder.Obj _sceneObject;
	/// <summary>
	/// This is the object highlighted in the scene. It can differ from _sceneObject, for example
	/// after BacklightObjectIndex is set.
	/// </summary>
	private SceneBuilder.Obj _backlightedObject;

	public static ToolTip Instance
	{
		get { return aux.Singleton<ToolTip>.Instance; }
	}

	public Action<SceneBuilder.Obj> OnSceneObjectWasChanged;

	public DescriptionsWrapper Properties
	{
		get { return _properties; }
		// Every assignment, null included, is pushed to the description panel, so clearing the
		// properties empties the table.
		set
		{
			_properties = value;
			if (descriptionPanel != null) descriptionPanel.UpdateTable(_properties);
		}
	}

	public void SetSceneObject(SceneBuilder.Obj obj, int offsetX = 0, bool silently = false)
	{
		// The offset is applied before the object changes. silently picks the setter that loads
		// properties without turning the panel on.
		descriptionPanel.OffsetX = offsetX;
		if (silently) SceneObjectSilent = obj;
		else          SceneObject      = obj;
	}

	public SceneBuilder.Obj SceneObject
	{
		get { return SceneObjectSilent; }
		private set
		{
			// Assigning the same reference returns at once, so reselecting an object leaves
			// visibility unchanged.
			if (ReferenceEquals(SceneObjectSilent, value))
				return;

			SceneObjectSilent = value;

			// If the object has properties, IsActive is set to true. When the tooltip is already
			// active, this re-derives visibility; otherwise it shows the panel and raises
			// ObjectInfoStateChanged.
			if (Properties != null)
				IsActive = true;
		}
	}

	public SceneBuilder.Obj SceneObjectSilent
	{
		get { return _sceneObject; }
		private set
		{
			if (ReferenceEquals(_sceneObject, value))
				return;

			// The field is assigned first because LoadPropertiesFromDesctriptor reads SceneObject
			// to find the node title and phases.
			_sceneObject = value;
			
			var descriptor = SceneBuilder.Instance != null ? SceneBuilder.Instance.Obj_LoadProperties(_sceneObject) : null;
			LoadPropertiesFromDesctriptor(descriptor);

			var node = _sceneObject as ObjectBaseMem;
			// An object that is not ObjectBaseMem is looked up as node -1. If no node is found,
			// the header gets InvalidRoot and its button goes passive.
			var sceneNode = HierarchyLoader.Instance.GetSceneNode(node != null ? node.hash_index : -1);
			visibilitySettings.Id = sceneNode != null ? sceneNode.Id : NodeId.InvalidRoot;

			if (OnSceneObjectWasChanged != null)
				OnSceneObjectWasChanged.Invoke(_sceneObject);
		}
	}

	public void LoadPropertiesFromDesctriptor(IList<vim.EntryStringString> descriptor)
	{
		if (descriptor == null)
		{
			Properties = null;
			return;
		}

		// The node title is used as Name only when the descriptor has no Name entry. In debug
		// builds, phases 2 and 5 append '_ph1:2_ph2:5' to the Name value.
		ObjectBaseMem node = SceneObject as ObjectBaseMem;
		SceneNode sceneNode = (node == null) ? null : HierarchyLoader.Instance.GetSceneNode(node.hash_index);
		string name = (sceneNode == null) ? String.Empty : sceneNode.Title;
		string phaseSuffix = (Debug.isDebugBuild && node != null)
			? String.Format("_ph1:{0}_ph2:{1}", node.phase_created_index, node.phase_demolished_index)
			: String.Empty;

		Properties = CollectProperties(descriptor, name, phaseSuffix);
	}

	private ObjectHighlighter highlighter{ get { return aux.Singleton<ObjectHighlighter>.Instance; } }

	public event Action<bool> OnClashModeChanged;
	public void BacklightObject(SceneBuilder.Obj target, bool showVisibilitySettings = false)
	{
		// A null target leaves the header's visibility as it was. Otherwise the flag applies even
		// when the target is already backlighted.
		if (target != null)
			visibilitySettings.IsVisible = showVisibilitySettings;

		if (ReferenceEquals(target, _backlightedObject))
			return;

		// On a real change, the old highlight is removed and listeners are told before the new one
		// is requested.
		if (_backlightedObject != null && highlighter != null)
			highlighter.RemoveHighlighting();

		NotifySelectedObjectChanged(target);
		
		if (highlighter != null)
		{
			if (target != null)
			{
				// Relatives arrive asynchronously, so the callback checks the highlighter again
				// before drawing the blue outline.
				var outline = new Action<List<ObjectHighlighter.HighlightData>>((highlights) => {
						if (highlighter != null)
							highlighter.HighLightObjects(highlights);
				});
				
				highlighter.GetRelativesAsync(target, Color.blue, false, false, outline);
			}
			else
			{
				// A null target resets the highlighter instead of outlining anything.
				highlighter.Reset();
			}
		}
	}

	public bool IsClashMode
	{
		get { return _isClashMode; }
		private set
		{
			var cache = _isClashMode;
			_isClashMode = value;
			descriptionPanel.TopMargin = _isClashMode
				? 48 // issue buttons height
				: 0;
			// The margin is set on every assignment, but OnClashModeChanged fires only when the
			// value actually flips.
			if (cache != _isClashMode && OnClashModeChanged != null)
				OnClashModeChanged(_isClashMode);
		}
	}

	public void ShowWithIssueTraker(SceneBuilder.Obj target)
	{
		// Clash mode and a zero offset are set before SceneObject, so any activation the selection
		// triggers already uses the 48 margin. The header is then shown with its visibility
		// button.
		IsClashMode = true;
		descriptionPanel.OffsetX = 0;
		SceneObject = target;
		BacklightObject(target, true);
	}
	
	public event  Action<SceneBuilder.Obj> BacklightObjectChanged = delegate{};
	public void NotifySelectedObjectChanged(SceneBuilder.Obj target)
	{
		// The object is recorded before BacklightObjectChanged fires, so handlers reading
		// BacklightObjectIndex see the new value.
		_backlightedObject = target;

		if (BacklightObjectChanged != null)
			BacklightObjectChanged(target);
	}

	public event Action<bool> ObjectInfoStateChanged = delegate{};

	public int BacklightObjectIndex
	{
		get
		{
			// Returns -1 when there is no SceneBuilder2 or nothing is backlighted.
			return SceneBuilder2.Instance != null && _backlightedObject != null
				? SceneBuilder2.Instance.GetObjIndex(_backlightedObject)
				: -1;
		}
		set
		{
			// The object at the index is described and backlighted without changing SceneObject.
			// An index that does not resolve to an ObjectColliderMem clears the properties and the
			// backlight.
			var newBacklightedObject = SceneBuilder2.Instance != null
				? SceneBuilder2.Instance.GetObjByIndex(value) as ObjectColliderMem
				: null;
			var descriptor = newBacklightedObject != null ? SceneBuilder.Instance.Obj_LoadProperties(newBacklightedObject) : null;
			LoadPropertiesFromDesctriptor(descriptor);

			var node = newBacklightedObject != null ? newBacklightedObject.hash_index : (int?)null;
			var sceneNode = HierarchyLoader.Instance.GetSceneNode(node ?? -1);
			visibilitySettings.Id = sceneNode != null ? sceneNode.Id : NodeId.InvalidRoot;

			BacklightObject(newBacklightedObject);
		}
	}

	public bool IsActive
	{
		get { return IsVisible; }
// ReSharper disable AssignNullToNotNullAttribute
		set
		{
			// Assigning the current value raises no event. Assigning true again re-derives
			// visibility from whether an object is selected, and assigning false clears the
			// selection and, through BacklightObject(null), its highlight. A real change goes
			// through SetVisibleSilently and then raises ObjectInfoStateChanged.
			if (IsActive == value)
			{
				if (value)
					IsVisible = SceneObject != null;
				else
				{
					SceneObject = null;
					BacklightObject(SceneObject);
				}
			}
			else
			{
				SetVisibleSilently(value);
				ObjectInfoStateChanged(value);
			}
		}
// ReSharper restore AssignNullToNotNullAttribute
	}

	public void SetVisibleSilently(bool state)
	{
		// Hiding clears SceneObject first. With debugMouse or on touch platforms, the highlighter
		// is also reset.
		if (!state)
		{
			SceneObject = null;
			if ((aux.Singleton<InputmodeSelector>.Instance != null && aux.Singleton<InputmodeSelector>.Instance.debugMouse) || TouchInput.TouchablePlatform)
			{
				ObjectHighlighter.Instance.Reset();
			}
		}
		IsVisible = state;
	}

	public bool IsVisible
	{
		get { return _isVisible; }
		set
		{
			if (_isVisible == value)
				return;
				
			// Each real change re-applies the backlight to the current SceneObject and cancels a
			// pending show. Showing is deferred to the end of the frame, while hiding takes effect
			// at once and leaves clash mode.
			_isVisible = value;
			BacklightObject(SceneObject);

			if (changeVisibilityRoutine != null)
				StopCoroutine(changeVisibilityRoutine);

			if (_isVisible)
			{
				changeVisibilityRoutine = SetVisibilWithDelay();
				StartCoroutine(changeVisibilityRoutine);
			}
			else
				descriptionPanel.Visible = false;

			if (!_isVisible)
				IsClashMode = false;

			if (OnVisibilityWasChanged != null)
				OnVisibilityWasChanged.Invoke();
		}
	}

	public event Action OnVisibilityWasChanged;

	private IEnumerator changeVisibilityRoutine;
	private bool _isClashMode;
	private bool _isVisible;

	private IEnumerator SetVisibilWithDelay()
	{
		// The disposer clears changeVisibilityRoutine once the routine completes, so a later
		// IsVisible change only stops a routine that is still pending.
		using (new aux.ActionDisposer(() => { changeVisibilityRoutine = null; }))
		{
			yield return new WaitForEndOfFrame();
			if (descriptionPanel != null) descriptionPanel.Visible = true;
		}
	}

	private void OnEnable()
	{
		// Whether to subscribe depends on a ProjectOpener existing; OnDisable checks the same
		// condition before unsubscribing.
		if (aux.Singleton<ProjectOpener>.Instance != null)
			LoadedProject.OnProjectDidUnloaded += HandleProjectWasUnloaded;

		SceneLoader.Instance.SceneClosed += HandleSceneClosed;
	}

	private void OnDisable()
	{
		if (aux.Singleton<ProjectOpener>.Instance != null)
			LoadedProject.OnProjectDidUnloaded -= HandleProjectWasUnloaded;

		SceneLoader.Instance.SceneClosed -= HandleSceneClosed;
	}

	private void HandleProjectWasUnloaded()
	{
		IsActive = false;
	}

	private void HandleSceneClosed()
	{
		IsActive = false;
	}

	private void Start()
	{
		// Opening the issue tracker deactivates the tooltip and drops the backlight.
		aux.Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += (visible) =>
			{
				if (visible)
				{
					IsActive = false;
					BacklightObject(null);
				}
			};

		aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += (@from, to) => {
		                                      	// Switching to a message box or modal box is
		                                      	// ignored, so these overlays leave the tooltip as it
		                                      	// is.
		                                      	var shouldNotifyTooltipsController = to != ScreensEnum.MEASSAGE_BOX &&
		                                      	                                     to != ScreensEnum.MODAL_BOX;

		                                      	if(!shouldNotifyTooltipsController)
		                                      		return;
		                                      	
		                                      	var isToolTipVisible = to == ScreensEnum.SCENE_SCREEN && SceneObject != null;
		                                      	if (to == ScreensEnum.SCENE_SCREEN || to == ScreensEnum.RULER_SCREEN ||
		                                      	    to == ScreensEnum.SECTION_CUT || to == ScreensEnum.STAMPS_3D_SCREEN ||
		                                      	    to == ScreensEnum.MAP_SCREEN ||
		                                      	    to == ScreensEnum.OBSERVER_SCREEN
														)
		                                      	{
		                                      		// On the listed screens the backlight is dropped,
		                                      		// and the tooltip is also deactivated when the
		                                      		// backlighted object is the selected one.
		                                      		if (_backlightedObject != null && _backlightedObject == SceneObject)
		                                      			IsActive = false;
		                                      		BacklightObject(null);
		                                      	}

		                                      	// After any other screen change, the tooltip stays
		                                      	// visible only on SCENE_SCREEN with an object
		                                      	// selected.
		                                      	IsVisible = isToolTipVisible && SceneObject != null;
		                                      };

		// Along with HandleSceneClosed, this handler also drops the backlight when the scene
		// closes.
		SceneLoader.Instance.SceneClosed += () =>
		{
			IsActive = false;
			BacklightObject(null);
		};
	}

	private static DescriptionsWrapper CollectProperties(IDictionary<string, string> descriptor)
	{
		// Name, Model, Manufacturer and TypeObject come first, even when empty, followed by the
		// other non-empty values in dictionary order. URL is held back and added near the end.
		// Labels get a trailing colon.
		var propertiesWithSortingOrder = new List<KeyValuePair<string, string>>();
		if (descriptor == null)
			return null;

		var value = string.Empty;
		if (descriptor.TryGetValue("Name", out value))
			propertiesWithSortingOrder.Add(new KeyValuePair<string, string>("Name:", value.Trim()));
		if (descriptor.TryGetValue("Model", out value))
			propertiesWithSortingOrder.Add(new KeyValuePair<string, string>("Model:", value.Trim()));
		if (descriptor.TryGetValue("Manufacturer", out value))
			propertiesWithSortingOrder.Add(new KeyValuePair<string, string>("Manufacturer:", value.Trim()));
		if (descriptor.TryGetValue("TypeObject", out value))
		{
			propertiesWithSortingOrder.Add(new KeyValuePair<string, string>("Type of the object:", value.Trim()));
		}

		foreach (var e in descriptor)
		{
			if (e.Key != "Name" &&
				e.Key != "Model" &&
				e.Key != "Manufacturer" &&
				e.Key != "URL" &&
				e.Key != "TypeObject")
			{
				value = e.Value.Trim();
				if (!string.IsNullOrEmpty(value))
					propertiesWithSortingOrder.Add(new KeyValuePair<string, string>(e.Key + ":", value));
			}
		}

		if (descriptor.TryGetValue("URL", out value))
			propertiesWithSortingOrder.Add(new KeyValuePair<string, string>("URL:", value.Trim()));
		if (descriptor.TryGetValue("Product Documentation Link", out value))
			propertiesWithSortingOrder.Add(new KeyValuePair<string, string>("Product Documentation Link:", value.Trim()));

		return new DescriptionsWrapper(propertiesWithSortingOrder);
	}

	private static DescriptionsWrapper CollectProperties(IList<vim.EntryStringString> descriptor, string name, string suffix)
	{
		// Entries whose trimmed value is empty are skipped, as are evvirel_data and ecoScorecard.
		// Ungrouped entries keep descriptor order.
		if (descriptor == null)
			return null;

		var entries = new List<Entry>();
		var isNameAdded = false;
		foreach (var e in descriptor)
		{
			if (e.key == "evvirel_data" || e.key == "ecoScorecard")
				continue;

			var valueString = e.value.Trim();
			if (string.IsNullOrEmpty(valueString))
				continue;

			if (!string.IsNullOrEmpty(e.group))
			{
				var category = e.group;
				var key = e.key;

				// A group's keys merge into the last category of that name. For example, A(g1), B,
				// C(g1) becomes [g1:{A, C}, B].
				var entry = entries.FindLast(en => en.isCategory && en.CategoryName == category);
				if(entry != null)
					entry.AddToList(key, valueString);
				else
					entries.Add(new Entry(category, key, valueString));

				continue;
			}
			
			// Only an ungrouped key spelled exactly 'Name' gets the debug suffix, and it
			// suppresses the fallback name added below.
			if ("Name".Equals(e.key))
			{
				isNameAdded = true;
				valueString += suffix;
			}

			entries.Add(new Entry(e.key, valueString));
		}

		if (!isNameAdded && !string.IsNullOrEmpty(name))
			entries.Add(new Entry("Name", name));

		return new DescriptionsWrapper(entries);
	}

	/// <summary>
	/// An Entry is either a plain key/value row or a category whose pairs live in props. props
	/// stays null for plain rows, so call AddToList only on categories.
	/// </summary>
	public class Entry
	{
		public bool isCategory;

		public string key;
		public string value;

		public string CategoryName;
		public List<KeyValuePair<string,string>> props;

		public Entry(string key, string value)
		{
			isCategory = false;
			this.key = key;
			this.value = value;
		}

		public Entry(string category, string key, string value)
		{
			isCategory = true;
			CategoryName = category;
			props = new List<KeyValuePair<string, string>>();
			props.Add(new KeyValuePair<string, string>(key, value));
		}

		public void AddToList(string key, string value)
		{
			props.Add(new KeyValuePair<string, string>(key, value));
		}
	}

	[SuppressMessage("ReSharper", "UnusedMember.Local")]
	private static string GetEcoScore(IList<vim.EntryStringString> descriptor)
	{
		if (descriptor == null)
			return string.Empty;

		foreach (var e in descriptor)
		{
			if (e.key == "evvirel_data" || e.key == "ecoScorecard")
				return e.value.Trim();
		}

		return string.Empty;
	}
}
