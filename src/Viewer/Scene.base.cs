/*
 * Keeps the viewer's per-node visibility, color, discipline filter and construction-phase
 * settings, and answers "how should this node be drawn" queries from them. Visibility lives in
 * four override trees (scene, level, category, object), each a root node whose flags are the
 * default plus sparse child overrides; ChangeState and SetRootVisibility edit them,
 * OptimizeVisibilityGroups prunes redundant nodes, and the visibility events fire. GetFlags
 * combines an object's own override, its scene, level and category groups, the scene-wide
 * visibility mode and the phase filter. Render threads read cloned snapshots of the trees,
 * refreshed by UpdateThreadSafeData. Start wires input, loader and renderer events to these
 * methods.
 */
using application;
using application.logic;
using aux;
using checkpoints;
using documents;
using issues.bcf;
using jsoncontracts.data;
using mpcm.contracts;
using scene;
using SimpleJson;
using System;
using System.Collections.Generic;
using system.contracts;
using UnityEngine;
using vim;

/// <summary>
/// Abstract base for the scene behaviour; subclasses supply the single and double click interaction
/// through InteractWithScene and InteractWithSceneDoubleClick.
/// </summary>
public abstract class Scene : MonoBehaviour
{
	/// <summary>
	/// Returns the static vimRoot field, so it is null until something assigns that field.
	/// </summary>
	public static Scene Instance { get { return vimRoot; } }
	/// <summary>
	/// Scene-wide visibility mode; every mode except Normal overrides the per-node trees in
	/// GetHierarchyFlags.
	/// </summary>
	protected SceneVisibilityEnum _sceneVisibility = SceneVisibilityEnum.Normal;
	private SViewPoint.ViewDiscipline _disciplineFilter = 0;
	/// <summary>
	/// Cap on individual object overrides kept in ObjectStates; ChangeState evicts the oldest entry
	/// once the list reaches this count.
	/// </summary>
	const int maxIndividualStatesForObjects = 32;
	/// <summary>
	/// Set when the live visibility trees change; UpdateThreadSafeData clones them into the
	/// snapshot properties only when this is true.
	/// </summary>
	private bool areRenderDataChanged = false;
	/// <summary>
	/// Guards the snapshot trees, both while UpdateThreadSafeData replaces them and while
	/// GetFlagsThreadSafe reads them.
	/// </summary>
	private readonly object sceneLocker = new object();
	private TreeTypeEnum _treeType = TreeTypeEnum.None;


	private ScenePhaseStateEnum _scenePhaseState = ScenePhaseStateEnum.Normal;
	public System.Action OnScenePhaseStateWasChanged;
	/// <summary>
	/// Sentinel for "no phase"; used for the active phase and for a demolished index meaning "never
	/// demolished".
	/// </summary>
	public const int NonePhaseId = -1;
	private int _activePhaseId = NonePhaseId;
	public System.Action OnActivePhaseWasChanged;
	private PhaseFilterEnum _phaseFilter = PhaseFilterEnum.None;
	public System.Action OnPhaseFilterWasChanged;

	[NonSerialized]
	public static Scene vimRoot;
	/// <summary>
	/// Вычисляем текущую версию формата. Надо, когда подгружаем сцену с более новой версией формата, чем имеющийся клиент. - SceneBuilder.Instance.sceneDef
	/// Base Obj 65537			ManagedObj 65538
	/// </summary>
	public SceneFormatVersionEnum SceneFormatVersion
	{
		get
		{
			if (SceneBuilder2.Instance == null)
			{
				return SceneFormatVersionEnum.Undefined;
			}
			else
			{
				SceneDef info = SceneBuilder2.Instance.sceneDef;
				// Packs the major version into the high 16 bits and the minor into the low 16, so
				// versions compare in order; major 1, minor 2 gives 65536 + 2 = 65538.
				return (SceneFormatVersionEnum)((info.major_version << 16) | (info.minor_version));
			}
		}
	}
	/// <summary>
	/// This flag determines the state of the objects tree and the availability of the hide/show menu
	/// In file format v1.1 ManagedObj functionality was added, which is previously not supported
	/// </summary>
	public bool IsObjectHidingSupported
	{
		get
		{
			// Relies on the packed version ordering, so any later major or minor also passes;
			// Undefined is returned when no builder exists.
			return SceneFormatVersion >= SceneFormatVersionEnum.v42;
		}
	}
	/// <summary>
	/// This property determines the existence of this object group type tree.
	/// </summary>
	public bool DoesObjectTreeExist(TreeTypeEnum treeType)
	{
		// Both tree queries delegate to HierarchyLoader, whose trees are built by BuildHierarchies
		// after a scene loads.
		return HierarchyLoader.Instance.IsExist(treeType);
	}
	/// <summary>
	/// This method return object hierarchy tree.
	/// </summary>
	public SceneNode GetObjectTree(TreeTypeEnum treeType)
	{
		return HierarchyLoader.Instance.GetRoot(treeType);
	}
	/// <summary>
	/// True if no object is hidden and no objects discipline filter is set. 
	/// </summary>
	public bool AreAllObjectsAndDisciplineVisible
	{
		get
		{
			// A filter of 0 and a filter of AllValues both mean no discipline is excluded; any
			// other mask counts as filtering.
			if (DisciplineFilter != 0 && DisciplineFilter != SViewPoint.ViewDiscipline.AllValues)
				return false;
			return AreAllObjectsInSceneVisible;
		}
	}
	/// <summary>
	/// True if no object is hidden.
	/// </summary>
	public bool AreAllObjectsInSceneVisible
	{
		get
		{
			// ForciblyVisible reports true regardless of the trees; the hide and transparency
			// modes fall through to false.
			if (SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
			{
				return true;
			}
			else if (SceneVisibility == SceneVisibilityEnum.Normal)
			{
				// Each tree counts as untouched when it is null or is a root with Visible flags
				// and no child overrides; all four must pass.
				if (ObjectStates == null || ObjectStates.Flags == VisGroup.Flags.Visible && ObjectStates.Children == null)
				{
					if (CategoryStates == null || CategoryStates.Flags == VisGroup.Flags.Visible && CategoryStates.Children == null)
					{
						if (LevelStates == null || LevelStates.Flags == VisGroup.Flags.Visible && LevelStates.Children == null)
						{
							if (SceneStates == null || SceneStates.Flags == VisGroup.Flags.Visible && SceneStates.Children == null)
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}
	}

	public event Action OnSceneVisibilityWasChanged;
	public SceneVisibilityEnum SceneVisibility
	{
		get { return _sceneVisibility; }
		set
		{
			if (_sceneVisibility != value)
			{
				_sceneVisibility = value;

				// Bumps the renewal counter before raising the event, so handlers already see the
				// new tick value.
				TickOfSceneRenewal++;

				if (OnSceneVisibilityWasChanged != null)
				{
					OnSceneVisibilityWasChanged();
				}
			}
		}
	}
	public SViewPoint.ViewDiscipline DisciplineFilter
	{
		get
		{
			// While ForciblyVisible is active the getter reports no filter, but the stored filter
			// is kept and comes back once the mode changes.
			return SceneVisibility == SceneVisibilityEnum.ForciblyVisible ? 0 : _disciplineFilter;
		}
		set
		{
			// A rejected value is dropped silently: no field change, no tick, no event.
			if (version_support_check())
			{
				// Masks off bits outside AllValues, so 33 becomes 1 before it is compared with the
				// stored filter.
				value &= SViewPoint.ViewDiscipline.AllValues; // AllValues=31

				if (_disciplineFilter != value)
				{
					_disciplineFilter = value;
					TickOfSceneRenewal++;
					FireDisciplineFilterWasCahnged();
				}
			}

			// Clearing the filter (0) or selecting everything (AllValues) is always allowed; a
			// partial mask is accepted only for format v42 or later.
			bool version_support_check()
			{
				if (value == 0)
				{
					return true;
				}
				if (value == SViewPoint.ViewDiscipline.AllValues)
				{
					return true;
				}
				if (SceneFormatVersion < SceneFormatVersionEnum.v42)
				{
					return false;
				}
				return true;
			}
		}
	}

	public NodeVisibility CategoryStates
	{
		get;
		set;
	}
	public NodeVisibility SceneStates
	{
		get;
		set;
	}
	public NodeVisibility LevelStates
	{
		get;
		set;
	}
	public NodeVisibility ObjectStates
	{
		get;
		set;
	}
	/// <summary>
	/// Subscribed to OnVisiblityWasChanged in Start, so every visibility edit marks the snapshots
	/// stale instead of cloning on the spot.
	/// </summary>
	void FireUpdateThreadDataRequest()
	{
		areRenderDataChanged = true;
	}
	/// <summary>
	/// Clones each live tree under the lock so readers of the snapshot never see a half-edited
	/// tree; a null tree stays null in the snapshot.
	/// </summary>
	protected void UpdateThreadSafeData()
	{
		if (areRenderDataChanged)
		{
			lock (sceneLocker)
			{
				SceneStatesThreadSafe = SceneStates == null ? null : SceneStates.Clone() as NodeVisibility;
				LevelStatesThreadSafe = LevelStates == null ? null : LevelStates.Clone() as NodeVisibility;
				CategoryStatesThreadSafe = CategoryStates == null ? null : CategoryStates.Clone() as NodeVisibility;
				ObjectStatesThreadSafe = ObjectStates == null ? null : ObjectStates.Clone() as NodeVisibility;
				areRenderDataChanged = false;
				// The counter is bumped again for the snapshot refresh, separately from the bump
				// made by the edit itself.
				TickOfSceneRenewal++;
			}
			// Called after the lock is released, so the screenshot call does not run while readers
			// are blocked.
			DisableScreenshot.Call();
		}
	}

	/// <summary>
	/// Snapshot copies read only by GetFlagsThreadSafe; they stay null until the first
	/// UpdateThreadSafeData after a visibility change.
	/// </summary>
	private NodeVisibility CategoryStatesThreadSafe
	{
		get;
		set;
	}
	private NodeVisibility SceneStatesThreadSafe
	{
		get;
		set;
	}
	private NodeVisibility LevelStatesThreadSafe
	{
		get;
		set;
	}
	private NodeVisibility ObjectStatesThreadSafe
	{
		get;
		set;
	}

	public event System.Action OnTreeTypeWasChanged;
	public TreeTypeEnum TreeType
	{
		// Changing the tree type does not touch the stored trees; it only selects which tree
		// root-level edits and ResetColors act on.
		get { return _treeType; }
		set
		{
			if (_treeType != value)
			{
				_treeType = value;
				if (OnTreeTypeWasChanged != null)
				{
					OnTreeTypeWasChanged();
				}
			}
		}
	}
	public NodeVisibility CurrentStates(TreeTypeEnum treeType)
	{
		// ByObject and None both fall through to the object tree.
		switch (treeType)
		{
			case TreeTypeEnum.ByCategory:
				return CategoryStates;
			case TreeTypeEnum.ByLevel:
				return LevelStates;
			case TreeTypeEnum.ByScene:
				return SceneStates;
			default:// scene.TreeTypeEnum.ByObject
				return ObjectStates;
		}
	}

	/// <summary>
	/// Every change scene_states, scene_color, screen, filter
	/// </summary>
	public int TickOfSceneRenewal { get; private set; }

	public event System.Action OnVisiblityWasChanged;
	protected void FireVisiblityWasChanged()
	{
		if (OnVisiblityWasChanged != null)
		{
			OnVisiblityWasChanged();
		}
	}


	public event System.Action OnDisciplineFilterWasChanged;
	protected void FireDisciplineFilterWasCahnged()
	{
		if (OnDisciplineFilterWasChanged != null)
		{
			OnDisciplineFilterWasChanged();
		}
	}

	/// <summary>
	/// Writes the backing field directly, so OnSceneVisibilityWasChanged is not raised and the
	/// renewal tick is not bumped here; only the visibility and discipline events fire.
	/// </summary>
	public void ResetSceneVisibilityAndStatesAndDiscipline()
	{
		_sceneVisibility = SceneVisibilityEnum.Normal;
		ResetVisibilityAndDiscipline();

		FireVisiblityWasChanged();
		FireDisciplineFilterWasCahnged();
	}

	/// <summary>
	/// Clears the trees and discipline without raising any event; callers fire the events
	/// themselves.
	/// </summary>
	void ResetVisibilityAndDiscipline()
	{
		ResetVisibilityStatesImpl();
		_disciplineFilter = 0;
	}
	/// <summary>
	/// Creates any missing tree as a root and then sets every root to newState with no children, so
	/// afterwards all four trees exist and carry no overrides.
	/// </summary>
	public void ResetVisibilityStatesImpl(VisGroup.Flags newState = VisGroup.Flags.Visible)
	{
		if (ObjectStates == null)
		{
			ObjectStates = new NodeVisibility(NodeId.Root);
		}
		if (CategoryStates == null)
		{
			CategoryStates = new NodeVisibility(NodeId.Root);
		}
		if (LevelStates == null)
		{
			LevelStates = new NodeVisibility(NodeId.Root);
		}
		if (SceneStates == null)
		{
			SceneStates = new NodeVisibility(NodeId.Root);
		}

		ObjectStates.Flags = newState;
		ObjectStates.Children = null;
		CategoryStates.Flags = newState;
		CategoryStates.Children = null;
		LevelStates.Flags = newState;
		LevelStates.Children = null;
		SceneStates.Flags = newState;
		SceneStates.Children = null;
	}
	/// <summary>
	/// Applies a root-wide change recursively: Visible only un-hides Hidden nodes, Ghost only
	/// ghosts Visible nodes, Opaque turns Ghost back into Visible, and Hidden hides every node it
	/// reaches. A null node is ignored.
	/// </summary>
	void ReplaceFlag(scene.NodeVisibility node, VisGroup.Flags newState)
	{
		if (node == null)
		{
			return;
		}
		switch (newState)
		{
			case VisGroup.Flags.Visible:
				if (node.Flags == VisGroup.Flags.Hidden)
				{
					node.Flags = newState;
				}
				break;
			case VisGroup.Flags.Ghost:
				if (node.Flags == VisGroup.Flags.Visible)
				{
					node.Flags = newState;
				}
				break;
			case VisGroup.Flags.Hidden:
				// Object nodes inside the category tree are left alone when hiding, so the hide
				// acts through their categories rather than each object.
				if (node.Id.TreeType == TreeTypeEnum.ByCategory && node.Id.NodeType == NodeTypeEnum.Object)
				{
					break; //Commented for compatibility with BIM360. ManagedObj hides (categories instead of individual objects).
				}
				node.Flags = newState;
				break;
			case VisGroup.Flags.Opaque:
				if (node.Flags == VisGroup.Flags.Ghost)
				{
					node.Flags = VisGroup.Flags.Visible;
				}
				break;
		}


		// Recursion reaches every descendant, whether or not the parent's own flags changed.
		if (node.Children != null)
		{
			foreach (NodeVisibility child in node.Children)
			{
				ReplaceFlag(child, newState);
			}
		}
	}
	/// <summary>
	/// Acts only on the tree for the current TreeType; ByObject and None make no change.
	/// </summary>
	void SetRootVisibilityImpl(VisGroup.Flags newState = VisGroup.Flags.Visible)
	{
		switch (TreeType)
		{
			case TreeTypeEnum.ByCategory:
				if (CategoryStates == null)
				{
					CategoryStates = new NodeVisibility(NodeId.Root);
				}
				ReplaceFlag(CategoryStates, newState);

				if (ObjectStates == null)
				{
					ObjectStates = new NodeVisibility(NodeId.Root);
				}
				// Showing or hiding the whole category tree also drops all individual object
				// overrides, while Ghost and Opaque keep them.
				if (newState is VisGroup.Flags.Visible or VisGroup.Flags.Hidden)
				{
					ObjectStates.Flags = VisGroup.Flags.Visible;
					ObjectStates.Children = null;
				}
				break;
			case TreeTypeEnum.ByLevel:
				if (LevelStates == null)
				{
					LevelStates = new NodeVisibility(NodeId.Root);
				}
				ReplaceFlag(LevelStates, newState);
				break;
			case TreeTypeEnum.ByScene:
				if (SceneStates == null)
				{
					SceneStates = new NodeVisibility(NodeId.Root);
				}
				ReplaceFlag(SceneStates, newState);
				break;
		}
	}
	/// <summary>
	/// Clears any forced scene mode without raising OnSceneVisibilityWasChanged, then prunes and
	/// raises the visibility event.
	/// </summary>
	public void SetRootVisibility(VisGroup.Flags newState)
	{
		SetRootVisibilityImpl(newState);
		_sceneVisibility = SceneVisibilityEnum.Normal;
		OptimizeVisibilityGroups();
		FireVisiblityWasChanged();
	}

	/// <summary>
	/// Returns Default both when the tree is null and when no matching child exists, so callers
	/// treat Default as "no override here".
	/// </summary>
	VisGroup.Flags GetIndividualFlags(NodeVisibility root, int sceneId = scene.NodeId.NoneId, int levelId = scene.NodeId.NoneId, int categoryId = scene.NodeId.NoneId, int objectId = scene.NodeId.NoneId)
	{
		if (root == null)
		{
			return VisGroup.Flags.Default;
		}
		scene.NodeVisibility child = root.Find(sceneId, levelId, categoryId, objectId) as scene.NodeVisibility;
		if (child == null)
		{
			return VisGroup.Flags.Default;
		}
		return child.Flags;
	}
	/// <summary>
	/// Overload matching on a whole NodeId; used for object nodes, whose lookup needs the full id
	/// rather than one component.
	/// </summary>
	VisGroup.Flags GetIndividualFlags(NodeVisibility root, scene.NodeId id)
	{
		if (root == null)
		{
			return VisGroup.Flags.Default;
		}
		if (id == scene.NodeId.InvalidRoot)
		{
			return VisGroup.Flags.Default;
		}
		scene.NodeVisibility child = root.Find(id) as scene.NodeVisibility;
		if (child == null)
		{
			return VisGroup.Flags.Default;
		}
		return child.Flags;
	}

	/// <summary>
	/// Summarises how the matching children differ from parentFlags. Children with Default or the
	/// parent's own flags add nothing; a Hidden child adds Visibility; a Visible child adds
	/// Transparency under a Ghost parent and Visibility otherwise; a Ghost child adds Transparency
	/// under a Visible parent and All otherwise. For example, a Visible parent with one Hidden and
	/// one Ghost child yields Visibility plus Transparency.
	/// </summary>
	scene.MixingModeEnum GetChildMixing(NodeVisibility parent, VisGroup.Flags parentFlags, Func<NodeId, bool> predicate)
	{
		MixingModeEnum retValue = MixingModeEnum.None;
		foreach (scene.NodeVisibility child in parent.Children)
		{
			if (predicate(child.Id))
			{
				if (child.Flags != VisGroup.Flags.Default && parentFlags != child.Flags)
				{
					if (child.Flags == VisGroup.Flags.Hidden)
					{
						retValue = retValue.Add(MixingModeEnum.Visibility);
					}
					else if (child.Flags == VisGroup.Flags.Visible)
					{
						retValue = parentFlags == VisGroup.Flags.Ghost ? retValue.Add(MixingModeEnum.Transparency) : retValue.Add(MixingModeEnum.Visibility);
					}
					else if (child.Flags == VisGroup.Flags.Ghost)
					{
						retValue = parentFlags == VisGroup.Flags.Visible ? retValue.Add(MixingModeEnum.Transparency) : retValue.Add(MixingModeEnum.All);
					}
					// Stops at All because no further child can change the result.
					if (retValue == MixingModeEnum.All)
					{
						return retValue;
					}
				}
			}
		}
		return retValue;
	}
	/// <summary>
	/// Only category nodes and tree roots can report mixed children; leaf-like node types return
	/// None. ForciblyVisible also returns None, since every node is drawn Visible then.
	/// </summary>
	public scene.MixingModeEnum GetChildMixing(NodeId id, VisGroup.Flags nodeFlags)
	{
		if (SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
		{
			return scene.MixingModeEnum.None;
		}

		// For a category, only object overrides with the same CategoryId count as its children.
		Func<scene.NodeId, bool> predicate = id1 => id1.CategoryId == id.CategoryId;
		Func<scene.NodeId, bool> floorOrSceneOrLevelPredicate = (id1) => true;
		switch (id.NodeType)
		{
			case NodeTypeEnum.Object:
			case NodeTypeEnum.Room:
			case NodeTypeEnum.Family:
			case NodeTypeEnum.Level:
			case NodeTypeEnum.Scene:
			case NodeTypeEnum.None:
				return scene.MixingModeEnum.None;
			case NodeTypeEnum.Category:
				if (ObjectStates != null && ObjectStates.Children != null)
				{
					return GetChildMixing(ObjectStates, nodeFlags, predicate);
				}
				else
				{
					return scene.MixingModeEnum.None;
				}
			case NodeTypeEnum.Root:
				switch (id.TreeType)
				{
					case TreeTypeEnum.ByScene:
						if (SceneStates != null && SceneStates.Children != null)
						{
							return GetChildMixing(SceneStates, nodeFlags, floorOrSceneOrLevelPredicate);
						}
						else
						{
							return scene.MixingModeEnum.None;
						}
					case TreeTypeEnum.ByLevel:
						if (LevelStates != null && LevelStates.Children != null)
						{
							return GetChildMixing(LevelStates, nodeFlags, floorOrSceneOrLevelPredicate);
						}
						else
						{
							return scene.MixingModeEnum.None;
						}
					// The category root combines object overrides and category overrides,
					// returning All early once either alone reaches it.
					case TreeTypeEnum.ByCategory:
						MixingModeEnum retValue = scene.MixingModeEnum.None;
						if (ObjectStates != null && ObjectStates.Children != null)
						{
							retValue = GetChildMixing(ObjectStates, nodeFlags, floorOrSceneOrLevelPredicate);
							if (retValue == MixingModeEnum.All)
							{
								return scene.MixingModeEnum.All;
							}
						}
						if (CategoryStates != null && CategoryStates.Children != null)
						{
							retValue = retValue.Add(GetChildMixing(CategoryStates, nodeFlags, floorOrSceneOrLevelPredicate));
							if (retValue == MixingModeEnum.All)
							{
								return scene.MixingModeEnum.All;
							}
						}
						return retValue;
				}
				break;
		}
		return scene.MixingModeEnum.None;
	}

	VisGroup.Flags GetIndividualFlags(NodeId id)
	{
		return GetIndividualFlags(id, SceneStates, LevelStates, CategoryStates, ObjectStates);
	}

	/// <summary>
	/// Reads only the node's own entry in the tree matching its type; parent groups are not
	/// combined here.
	/// </summary>
	VisGroup.Flags GetIndividualFlags(NodeId id, NodeVisibility sceneStates, NodeVisibility levelStates, NodeVisibility categoryStates, NodeVisibility objectStates)
	{
		if (id == scene.NodeId.InvalidRoot)
		{
			return VisGroup.Flags.Default;
		}
		switch (id.NodeType)
		{
			case NodeTypeEnum.Root:
				// Picks the tree matching the root's tree type, falling back to the object tree; a
				// root with Default flags, or a null tree, reads as Visible.
				NodeVisibility root = id.TreeType == TreeTypeEnum.ByCategory ? categoryStates : id.TreeType == TreeTypeEnum.ByLevel ? levelStates : id.TreeType == TreeTypeEnum.ByScene ? sceneStates : objectStates;
				VisGroup.Flags ret = GetIndividualFlags(root);
				if (ret == VisGroup.Flags.Default)
				{
					return VisGroup.Flags.Visible;
				}
				return ret;
			case NodeTypeEnum.Scene:
				return GetIndividualFlags(sceneStates, id.SceneId);
			case NodeTypeEnum.Level:
				return GetIndividualFlags(levelStates, levelId: id.LevelId);
			case NodeTypeEnum.Category:
				return GetIndividualFlags(categoryStates, categoryId: id.CategoryId);
			case NodeTypeEnum.Object:
				return GetIndividualFlags(objectStates, id);
		}

		return VisGroup.Flags.Default;
	}

	/// <summary>
	/// Потоко-безопасная функция определения видимости. Параметры индексы, а не id.
	/// </summary>
	public VisGroup.Flags GetFlagsThreadSafe(NodeId id, int phase_created_index = -1, int phase_demolished_index = -1)
	{
		// Reads the snapshot trees, which lag the live trees until the next UpdateThreadSafeData;
		// the scene visibility mode and phase settings are still read from the live fields.
		lock (sceneLocker)
		{
			return GetFlagsImpl(id, phase_created_index, phase_demolished_index, SceneStatesThreadSafe, LevelStatesThreadSafe, CategoryStatesThreadSafe, ObjectStatesThreadSafe);
		}
	}
	/// <summary>
	/// Потоко-НЕ-безопасная функция определения видимости. Параметры индексы, а не id.
	/// </summary>
	public VisGroup.Flags GetFlags(NodeId id, int phase_created_index = -1, int phase_demolished_index = -1)
	{
		return GetFlagsImpl(id, phase_created_index, phase_demolished_index, SceneStates, LevelStates, CategoryStates, ObjectStates);
	}
	/// <summary>
	/// Starts from the hierarchy result; phase filtering applies only to objects, and only while
	/// phases are active and an active phase is set.
	/// </summary>
	VisGroup.Flags GetFlagsImpl(NodeId id, int phase_created_index, int phase_demolished_index, NodeVisibility sceneStates, NodeVisibility levelStates, NodeVisibility categoryStates, NodeVisibility objectStates)
	{
		VisGroup.Flags this_flags = GetHierarchyFlags(id, sceneStates, levelStates, categoryStates, objectStates);
		if (id.NodeType != NodeTypeEnum.Object)
		{
			return this_flags;
		}
		if (ScenePhaseState == ScenePhaseStateEnum.Deactivate)
		{
			return this_flags;
		}
		if (ActivePhaseId == Scene.NonePhaseId)
		{
			return this_flags;
		}

		// Negative created indexes are treated as phase 0, and any demolished index below
		// NonePhaseId is treated as NonePhaseId.
		if (phase_created_index < 0)
		{
			phase_created_index = 0;
		}
		if (phase_demolished_index < NonePhaseId)
		{
			phase_demolished_index = NonePhaseId;
		}
		// When phases exist, "never demolished" becomes PhasesCount, one past the last index, so
		// the later-than-active comparisons hold for it.
		if (phase_demolished_index == NonePhaseId && SceneBuilder.Instance != null && SceneBuilder.Instance.IsExistPhases)
		{
			phase_demolished_index = SceneBuilder.Instance.PhasesCount;
		}

		VisGroup.Flags phase_state = Scene.GetPhaseFlags(PhaseFilter, ActivePhaseId, phase_created_index, phase_demolished_index);
		// The stricter of the two results wins: Hidden over Ghost over the hierarchy flags. With 4
		// phases, active phase 3, filter All, created 1 and demolished -1 (becoming 4), the phase
		// state is Visible, so the hierarchy flags are returned.
		if (this_flags == VisGroup.Flags.Hidden || phase_state == VisGroup.Flags.Hidden)
		{
			return VisGroup.Flags.Hidden;
		}
		else if (this_flags == VisGroup.Flags.Ghost || phase_state == VisGroup.Flags.Ghost)
		{
			return VisGroup.Flags.Ghost;
		}
		else
		{
			return this_flags;
		}
	}
	/// <summary>
	/// Maps a phase filter plus an object's created and demolished indexes to a flag; unknown
	/// filters hide the object.
	/// </summary>
	static VisGroup.Flags GetPhaseFlags(PhaseFilterEnum phaseFilter, int activePhaseId, int phase_created_index, int phase_demolished_index)
	{
		if (phaseFilter == PhaseFilterEnum.None)
		{
			return VisGroup.Flags.Visible;
		}

		else if (phaseFilter == PhaseFilterEnum.New)
		{
			// New shows only objects created in the active phase that are not demolished by then;
			// everything else is hidden.
			if (phase_created_index == activePhaseId)
			{
				if (phase_demolished_index == Scene.NonePhaseId || phase_demolished_index > activePhaseId)
				{
					return VisGroup.Flags.Visible;
				}
			}
			return VisGroup.Flags.Hidden;
		}

		else if (phaseFilter == PhaseFilterEnum.All)
		{
			// All ghosts objects demolished in the active phase and shows those created at or
			// before it and still standing afterwards.
			if (phase_demolished_index == activePhaseId)
			{
				return VisGroup.Flags.Ghost;
			}
			else if (phase_created_index <= activePhaseId)
			{
				if (phase_demolished_index == Scene.NonePhaseId || phase_demolished_index > activePhaseId)
				{
					return VisGroup.Flags.Visible;
				}
			}
			return VisGroup.Flags.Hidden;
		}

		else if (phaseFilter == PhaseFilterEnum.Complete)
		{
			// Complete shows whatever exists after the active phase: created at or before it and
			// demolished later or never.
			if (phase_created_index <= activePhaseId)
			{
				if (phase_demolished_index == Scene.NonePhaseId || phase_demolished_index > activePhaseId)
				{
					return VisGroup.Flags.Visible;
				}
			}
			return VisGroup.Flags.Hidden;
		}

		else if (phaseFilter == PhaseFilterEnum.DemolishedAndNew)
		{
			// DemolishedAndNew ghosts objects demolished in the active phase, shows objects
			// created in it, and hides the rest.
			if (phase_demolished_index == activePhaseId)
			{
				return VisGroup.Flags.Ghost;
			}
			else if (phase_created_index == activePhaseId)
			{
				return VisGroup.Flags.Visible;
			}
			return VisGroup.Flags.Hidden;
		}

		else if (phaseFilter == PhaseFilterEnum.PreviousAndDemolished)
		{
			// The Previous filters accept a demolished index as low as activePhaseId - 1; with
			// active phase 2, an object created in 0 and demolished in 1 stays Visible.
			if (phase_demolished_index == activePhaseId)
			{
				return VisGroup.Flags.Ghost;
			}
			else if (phase_created_index < activePhaseId)
			{
				if (phase_demolished_index == Scene.NonePhaseId || phase_demolished_index >= activePhaseId - 1)
				{
					return VisGroup.Flags.Visible;
				}
			}
			return VisGroup.Flags.Hidden;
		}

		else if (phaseFilter == PhaseFilterEnum.PreviousAndNew)
		{
			if (phase_created_index <= activePhaseId)
			{
				if (phase_demolished_index == Scene.NonePhaseId || phase_demolished_index >= activePhaseId - 1)
				{
					return VisGroup.Flags.Visible;
				}
			}
			return VisGroup.Flags.Hidden;
		}

		else if (phaseFilter == PhaseFilterEnum.Previous)
		{
			if (phase_created_index < activePhaseId)
			{
				if (phase_demolished_index == Scene.NonePhaseId || phase_demolished_index >= activePhaseId - 1)
				{
					return VisGroup.Flags.Visible;
				}
			}
			return VisGroup.Flags.Hidden;
		}

		else if (phaseFilter == PhaseFilterEnum.PreviousGrayNewColoured)
		{
			// Visibility here matches PreviousAndNew; the gray and colored split is done in
			// GetColor.
			if (phase_created_index <= activePhaseId)
			{
				if (phase_demolished_index == Scene.NonePhaseId || phase_demolished_index >= activePhaseId - 1)
				{
					return VisGroup.Flags.Visible;
				}
			}
			return VisGroup.Flags.Hidden;
		}

		else if (phaseFilter == PhaseFilterEnum.ExistingGrayCompleteColoured)
		{
			// Visibility here matches Complete; existing items are grayed in GetColor.
			if (phase_created_index <= activePhaseId)
			{
				if (phase_demolished_index == Scene.NonePhaseId || phase_demolished_index > activePhaseId)
				{
					return VisGroup.Flags.Visible;
				}
			}
			return VisGroup.Flags.Hidden;
		}

		return VisGroup.Flags.Hidden;
	}

	public VisGroup.Flags GetHierarchyFlags(NodeId id)
	{
		return GetHierarchyFlags(id, SceneStates, LevelStates, CategoryStates, ObjectStates);
	}
	/// <summary>
	/// Object flags combine the object's own override with its category, level and scene groups,
	/// falling back to each tree's root flags when the group has no entry.
	/// </summary>
	VisGroup.Flags GetHierarchyFlags(NodeId id, NodeVisibility sceneStates, NodeVisibility levelStates, NodeVisibility categoryStates, NodeVisibility objectStates)
	{
		// Reads the node's own override from the trees passed in, so a snapshot caller never
		// touches the live trees.
		VisGroup.Flags thisFlags = GetIndividualFlags(id, sceneStates, levelStates, categoryStates, objectStates);

		switch (id.NodeType)
		{
			case NodeTypeEnum.Object:
				VisGroup.Flags categoryFlags = id.CategoryId == scene.NodeId.NoneId ? VisGroup.Flags.Default : GetIndividualFlags(categoryStates, categoryId: id.CategoryId);
				if (categoryFlags == VisGroup.Flags.Default)
				{
					categoryFlags = categoryStates != null ? categoryStates.Flags : VisGroup.Flags.Visible;
				}
				VisGroup.Flags levelFlag = id.LevelId == scene.NodeId.NoneId ? VisGroup.Flags.Default : GetIndividualFlags(levelStates, levelId: id.LevelId);
				if (levelFlag == VisGroup.Flags.Default)
				{
					levelFlag = levelStates != null ? levelStates.Flags : VisGroup.Flags.Visible;
				}

				VisGroup.Flags sceneFlag = id.SceneId == scene.NodeId.NoneId ? VisGroup.Flags.Default : GetIndividualFlags(sceneStates, sceneId: id.SceneId);
				if (sceneFlag == VisGroup.Flags.Default)
				{
					sceneFlag = sceneStates != null ? sceneStates.Flags : VisGroup.Flags.Visible;
				}

				// A Hidden group hides the object even when the object has its own Visible
				// override.
				if (categoryFlags == VisGroup.Flags.Hidden || levelFlag == VisGroup.Flags.Hidden || sceneFlag == VisGroup.Flags.Hidden)
				{
					thisFlags = VisGroup.Flags.Hidden;
				}
				else if (thisFlags == VisGroup.Flags.Default)
				{
					if (categoryFlags == VisGroup.Flags.Ghost || levelFlag == VisGroup.Flags.Ghost || sceneFlag == VisGroup.Flags.Ghost)
					{
						thisFlags = VisGroup.Flags.Ghost;
					}
					else
					{
						thisFlags = VisGroup.Flags.Visible;
					}
				}
				break;
			case NodeTypeEnum.Category:
				if (thisFlags == VisGroup.Flags.Default)
				{
					thisFlags = categoryStates != null ? categoryStates.Flags : VisGroup.Flags.Visible;
				}
				break;
			case NodeTypeEnum.Level:
				if (thisFlags == VisGroup.Flags.Default)
				{
					thisFlags = levelStates != null ? levelStates.Flags : VisGroup.Flags.Visible;
				}
				break;
			case NodeTypeEnum.Scene:
				if (thisFlags == VisGroup.Flags.Default)
				{
					thisFlags = sceneStates != null ? sceneStates.Flags : VisGroup.Flags.Visible;
				}
				break;
		}

		// The forced modes are applied last, replacing whatever the trees produced;
		// ForciblyMakeTransparentVisibleObjects keeps hidden nodes hidden and ghosts all others.
		if (SceneVisibility == SceneVisibilityEnum.ForciblyHide)
		{
			return VisGroup.Flags.Hidden;
		}
		else if (SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
		{
			return VisGroup.Flags.Visible;
		}
		else if (SceneVisibility == SceneVisibilityEnum.ForciblyMakeTransparentAll)
		{
			return VisGroup.Flags.Ghost;
		}
		else if (SceneVisibility == SceneVisibilityEnum.ForciblyMakeTransparentVisibleObjects)
		{
			if (thisFlags != VisGroup.Flags.Hidden)
			{
				return VisGroup.Flags.Ghost;
			}
			else
			{
				return VisGroup.Flags.Hidden;
			}
		}

		// Any remaining non-Normal mode draws the node Visible.
		if (SceneVisibility != SceneVisibilityEnum.Normal)
		{
			return VisGroup.Flags.Visible;
		}
		else
		{
			return thisFlags;
		}
	}

	void BuildHierarchies()
	{
		HierarchyLoader.Instance.Open();
	}
	public static VisGroup.GroupType SceneNodeType2VisGroupType(scene.NodeTypeEnum nodeType)
	{
		switch (nodeType)
		{
			case NodeTypeEnum.None:
				return VisGroup.GroupType.None;

			case NodeTypeEnum.Root:
				return VisGroup.GroupType.Root;
			case NodeTypeEnum.Scene:
				return VisGroup.GroupType.Scene;
			case NodeTypeEnum.Level:
				return VisGroup.GroupType.Level;
			case NodeTypeEnum.Category:
				return VisGroup.GroupType.Category;
			case NodeTypeEnum.Family:
				return VisGroup.GroupType.Family;
			case NodeTypeEnum.Object:
				return VisGroup.GroupType.Object;
		}
		return VisGroup.GroupType.None;
	}
	/// <summary>
	/// Each tree root is checked against Default, so a root with no remaining children is kept but
	/// not compared with a parent.
	/// </summary>
	void OptimizeVisibilityGroups()
	{
		OptimizeVisibilityGroup(SceneStates, VisGroup.Flags.Default);
		OptimizeVisibilityGroup(LevelStates, VisGroup.Flags.Default);
		OptimizeVisibilityGroup(CategoryStates, VisGroup.Flags.Default);
		OptimizeVisibilityGroup(ObjectStates, VisGroup.Flags.Default);
	}
	/// <summary>
	/// Удаление лишних узлов дерева
	/// </summary>
	bool OptimizeVisibilityGroup(NodeVisibility group, VisGroup.Flags parentFlags)
	{
		if (group == null)
		{
			return true;
		}
		if (group.Children == null)
		{
			if (group.Id == scene.NodeId.InvalidRoot)
			{
				return true;
			}
			// A childless tree root is never removed, so each tree keeps its root.
			if (group.Id == scene.NodeId.Root)
			{
				return false;
			}
			if (group.Flags == VisGroup.Flags.Default)
			{
				return true;
			}
			switch (group.Id.NodeType)
			{
				case NodeTypeEnum.Root:
					return false;
				case NodeTypeEnum.Category:
				case NodeTypeEnum.Level:
				case NodeTypeEnum.Scene:
					return group.Flags == parentFlags;
				case NodeTypeEnum.Object:
					// An object override is compared with its nearest explicit group in the order
					// category, level, scene; an object set Ghost inside a Ghost category is
					// removed.
					VisGroup.Flags categoryFlags = group.Id.CategoryId == scene.NodeId.NoneId ? VisGroup.Flags.Default : GetIndividualFlags(CategoryStates, categoryId: group.Id.CategoryId);
					if (categoryFlags != VisGroup.Flags.Default)
					{
						return categoryFlags == group.Flags;
					}
					VisGroup.Flags levelFlag = group.Id.LevelId == scene.NodeId.NoneId ? VisGroup.Flags.Default : GetIndividualFlags(LevelStates, levelId: group.Id.LevelId);
					if (levelFlag != VisGroup.Flags.Default)
					{
						return levelFlag == group.Flags;
					}
					VisGroup.Flags sceneFlag = group.Id.SceneId == scene.NodeId.NoneId ? VisGroup.Flags.Default : GetIndividualFlags(SceneStates, sceneId: group.Id.SceneId);
					if (sceneFlag != VisGroup.Flags.Default)
					{
						return sceneFlag == group.Flags;
					}
					return group.Flags == parentFlags;
			}
			return true;
		}
		else
		{
			List<int> invalidIndexes = new List<int>();
			for (int i = 0; i < group.Children.Count; i++)
			{
				if (OptimizeVisibilityGroup(group.Children[i] as scene.NodeVisibility, group.Flags))
				{
					invalidIndexes.Add(i);
				}
			}
			// Removes in reverse index order so earlier removals do not shift the indexes still
			// waiting to be removed.
			for (int i = invalidIndexes.Count - 1; i >= 0; i--)
			{
				int index = invalidIndexes[i];
				group.Children.RemoveAt(index);
			}
			if (group.Children.Count == 0)
			{
				group.Children = null;
				// Re-evaluates the node as a leaf, so a parent left empty can itself be pruned.
				return OptimizeVisibilityGroup(group, parentFlags);
			}
			else
			{
				return false;
			}
		}
	}
	/// <summary>
	/// Records one override and returns true when a supported node type was changed; InvalidRoot
	/// and other node types return false with no event.
	/// </summary>
	public bool ChangeState(scene.NodeId id, VisGroup.Flags newState)
	{
		if (id == scene.NodeId.InvalidRoot)
		{
			return false;
		}
		bool retValue = false;
		switch (id.NodeType)
		{
			case NodeTypeEnum.Root:
				SetRootVisibilityImpl(newState);
				retValue = true;
				break;
			case NodeTypeEnum.Scene:
				if (this.SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
				{
					// Leaving ForciblyVisible wipes every tree override and the discipline filter
					// before the new override is recorded, without firing the discipline event.
					ResetVisibilityAndDiscipline();
				}
				if (SceneStates != null && SceneStates.Children != null)
				{
					// Any previous entry for this scene is removed first, so the tree holds at
					// most one entry per scene and the new one goes to the end.
					SceneStates.Remove(id.SceneId);
					NodeVisibility node = new NodeVisibility(id)
					{
						Flags = newState
					};
					SceneStates.Children.Add(node);
					retValue = true;
				}
				else
				{
					// A missing tree is created as a Visible root, so the new override sits under
					// a visible default.
					if (SceneStates == null)
					{
						SceneStates = new NodeVisibility(NodeId.Root)
						{
							Flags = VisGroup.Flags.Visible
						};
					}
					NodeVisibility node = new NodeVisibility(id)
					{
						Flags = newState
					};
					SceneStates.Children = new List<NodeState>()
					{
						node
					};
					retValue = true;
				}
				break;
			case NodeTypeEnum.Level:
				if (this.SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
				{
					ResetVisibilityAndDiscipline();
				}
				if (LevelStates != null && LevelStates.Children != null)
				{
					LevelStates.Remove(levelId: id.LevelId);
					NodeVisibility node = new NodeVisibility(id)
					{
						Flags = newState
					};
					LevelStates.Children.Add(node);
					retValue = true;
				}
				else
				{
					if (LevelStates == null)
					{
						LevelStates = new NodeVisibility(NodeId.Root)
						{
							Flags = VisGroup.Flags.Visible
						};
					}
					NodeVisibility node = new NodeVisibility(id)
					{
						Flags = newState
					};
					LevelStates.Children = new List<NodeState>()
					{
						node
					};
					retValue = true;
				}
				break;
			case NodeTypeEnum.Category:
				if (this.SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
				{
					ResetVisibilityAndDiscipline();
				}
				if (CategoryStates != null && CategoryStates.Children != null)
				{
					CategoryStates.Remove(categoryId: id.CategoryId);
					NodeVisibility node = new NodeVisibility(id)
					{
						Flags = newState
					};
					CategoryStates.Children.Add(node);
					retValue = true;
				}
				else
				{
					if (CategoryStates == null)
					{
						CategoryStates = new NodeVisibility(NodeId.Root)
						{
							Flags = VisGroup.Flags.Visible
						};
					}
					NodeVisibility node = new NodeVisibility(id)
					{
						Flags = newState
					};
					CategoryStates.Children = new List<NodeState>()
					{
						node
					};
					retValue = true;
				}
				break;
			case NodeTypeEnum.Object:
				if (this.SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
				{
					ResetVisibilityAndDiscipline();
				}
				if (ObjectStates != null && ObjectStates.Children != null)
				{
					// Existing object overrides are updated in place and keep their position in
					// the list.
					NodeVisibility existChild = ObjectStates.Find(id) as NodeVisibility;
					if (existChild != null)
					{
						existChild.Flags = newState;
						retValue = true;
					}
					else
					{
						NodeVisibility node = new NodeVisibility(id)
						{
							Flags = newState
						};
						// At 32 entries the entry at index 0, the oldest added, is dropped before
						// appending, so the list never exceeds the cap.
						if (ObjectStates.Children.Count == maxIndividualStatesForObjects)
						{
							ObjectStates.Children.RemoveAt(0);
						}
						ObjectStates.Children.Add(node);
						retValue = true;
					}
				}
				else
				{
					if (ObjectStates == null)
					{
						ObjectStates = new NodeVisibility(NodeId.Root)
						{
							Flags = VisGroup.Flags.Visible
						};
					}
					NodeVisibility node = new NodeVisibility(id)
					{
						Flags = newState
					};
					ObjectStates.Children = new List<NodeState>()
					{
						node
					};
					retValue = true;
				}
				break;
		}
		if (retValue)
		{
			// Any accepted change ends a forced scene mode, prunes redundant nodes, and raises the
			// visibility event, which marks the snapshots stale.
			_sceneVisibility = SceneVisibilityEnum.Normal;
			OptimizeVisibilityGroups();
			FireVisiblityWasChanged();
		}
		return retValue;
	}
	/// <summary>
	/// Bulk import from a saved group; pruning and the visibility event follow the same path as
	/// ChangeState.
	/// </summary>
	public void SetStates(VisGroup rootGroup)
	{
		SceneObjectHelper.FillSceneVisibilityFromVisGroup(rootGroup, this);
		OptimizeVisibilityGroups();
		FireVisiblityWasChanged();
	}
	public VisGroup GetStates()
	{
		return SceneObjectHelper.SceneStates2VisGroup(this);
	}
	public void SetNStates(NVisGroup rootGroup)
	{
		SceneObjectHelper.FillSceneVisibilityFromNVisGroup(rootGroup, this);
		OptimizeVisibilityGroups();
		FireVisiblityWasChanged();
	}
	public NVisGroup GetNStates()
	{
		return SceneObjectHelper.SceneStates2NVisGroup(this);
	}

	/// <summary>
	/// Color imports only raise the color event; they do not prune or touch the visibility trees.
	/// </summary>
	public void SetColors(ColorGroup rootGroup)
	{
		SceneObjectHelper.ColorGroup2SceneColors(rootGroup, this);
		FireColorWasCahnged();
	}
	public ColorGroup GetColors()
	{
		return SceneObjectHelper.SceneColors2ColorGroup(this);
	}
	public void SetNColors(NColorGroup rootGroup)
	{
		SceneObjectHelper.NColorGroup2SceneColors(rootGroup, this);
		FireColorWasCahnged();
	}
	public NColorGroup GetNColors()
	{
		return SceneObjectHelper.SceneColors2NColorGroup(this);
	}

	void ChangeObjectsVisibilityInSceneBuilder()
	{
		if (SceneBuilder2.Instance != null)
		{
			// In ForciblyVisible the builder receives null instead of the object tree.
			scene.NodeVisibility root = SceneVisibility == SceneVisibilityEnum.ForciblyVisible ? null : ObjectStates;
			SceneBuilder2.Instance.ChangeObjectsVisibility(root);
		}
	}

	public scene.NodeColor SceneColors
	{
		get;
		set;
	}
	public scene.NodeColor LevelColors
	{
		get;
		set;
	}
	public scene.NodeColor CategoryColors
	{
		get;
		set;
	}

	public event System.Action OnColorWasChanged;
	protected void FireColorWasCahnged()
	{
		if (OnColorWasChanged != null)
		{
			OnColorWasChanged();
		}
	}
	/// <summary>
	/// Inserts or updates a color for a scene, level or category node and returns true; Root,
	/// Object and other node types are ignored and return false.
	/// </summary>
	public bool ChangeColor(NodeId id, Color32 newColor)
	{
		bool retValue = false;
		switch (id.NodeType)
		{
			case NodeTypeEnum.Scene:
				if (SceneColors != null && SceneColors.Children != null)
				{
					// Lookup by scene id alone, so a second call for the same scene overwrites the
					// first color rather than adding another entry.
					NodeColor existChild = SceneColors.Find(id.SceneId) as NodeColor;
					if (existChild != null)
					{
						existChild.Color = newColor;
						retValue = true;
					}
					else
					{
						NodeColor node = new NodeColor(id)
						{
							Color = newColor
						};
						SceneColors.Children.Add(node);
						retValue = true;
					}
				}
				else
				{
					if (SceneColors == null)
					{
						SceneColors = new NodeColor(NodeId.Root);
					}
					NodeColor node = new NodeColor(id)
					{
						Color = newColor
					};
					SceneColors.Children = new List<NodeState>()
					{
						node
					};
					retValue = true;
				}
				break;
			case NodeTypeEnum.Level:
				if (LevelColors != null && LevelColors.Children != null)
				{
					NodeColor existChild = LevelColors.Find(levelId: id.LevelId) as NodeColor;
					if (existChild != null)
					{
						existChild.Color = newColor;
						retValue = true;
					}
					else
					{
						NodeColor node = new NodeColor(id)
						{
							Color = newColor
						};
						LevelColors.Children.Add(node);
						retValue = true;
					}
				}
				else
				{
					if (LevelColors == null)
					{
						LevelColors = new NodeColor(NodeId.Root);
					}
					NodeColor node = new NodeColor(id)
					{
						Color = newColor
					};
					LevelColors.Children = new List<NodeState>()
					{
						node
					};
					retValue = true;
				}
				break;
			case NodeTypeEnum.Category:
				if (CategoryColors != null && CategoryColors.Children != null)
				{
					NodeColor existChild = CategoryColors.Find(categoryId: id.CategoryId) as NodeColor;
					if (existChild != null)
					{
						existChild.Color = newColor;
						retValue = true;
					}
					else
					{
						NodeColor node = new NodeColor(id)
						{
							Color = newColor
						};
						CategoryColors.Children.Add(node);
						retValue = true;
					}
				}
				else
				{
					if (CategoryColors == null)
					{
						CategoryColors = new NodeColor(NodeId.Root);
					}
					NodeColor node = new NodeColor(id)
					{
						Color = newColor
					};
					CategoryColors.Children = new List<NodeState>()
					{
						node
					};
					retValue = true;
				}
				break;
		}
		if (retValue)
		{
			FireColorWasCahnged();
		}
		return retValue;
	}



	/// <summary>
	/// В детей цвет не распространяется.
	/// Parameters createdPhaseId, demolishedPhaseId is indexes, not a ids
	/// </summary>
	public Color32 GetColor(NodeId id, int createdPhaseId, int demolishedPhaseId)
	{
		// Color is not inherited by children; GetHierarchyColor only searches the groups that
		// directly contain the node. Phase coloring then applies only to objects with phases
		// active and an active phase set.
		Color32 thisColor = GetHierarchyColor(id);

		if (id.NodeType != NodeTypeEnum.Object)
		{
			return thisColor;
		}
		if (ScenePhaseState == ScenePhaseStateEnum.Deactivate)
		{
			return thisColor;
		}
		if (ActivePhaseId == Scene.NonePhaseId)
		{
			return thisColor;
		}

		// As in GetFlagsImpl, "never demolished" becomes PhasesCount; the negative-index clamping
		// done there is not repeated here.
		if (demolishedPhaseId == Scene.NonePhaseId && SceneBuilder.Instance != null && SceneBuilder.Instance.IsExistPhases)
		{
			demolishedPhaseId = SceneBuilder.Instance.PhasesCount;
		}

		if (PhaseFilter == PhaseFilterEnum.None)
			return thisColor;

		else if (PhaseFilter == PhaseFilterEnum.New)
		{
			return thisColor;
		}

		else if (PhaseFilter == PhaseFilterEnum.All)
		{
			// With All, DemolishedAndNew and PreviousAndDemolished, objects demolished in the
			// active phase get demoColor; those are the same objects GetPhaseFlags ghosts.
			if (demolishedPhaseId == ActivePhaseId)
			{
				return demoColor;
			}
			return thisColor;
		}

		else if (PhaseFilter == PhaseFilterEnum.Complete)
		{
			return thisColor;
		}

		else if (PhaseFilter == PhaseFilterEnum.DemolishedAndNew)
		{
			if (demolishedPhaseId == ActivePhaseId)
			{
				return demoColor;
			}
			return thisColor;
		}

		else if (PhaseFilter == PhaseFilterEnum.PreviousAndDemolished)
		{
			if (demolishedPhaseId == ActivePhaseId)
			{
				return demoColor;
			}
			return thisColor;
		}

		else if (PhaseFilter == PhaseFilterEnum.PreviousAndNew)
		{
			return thisColor;
		}

		else if (PhaseFilter == PhaseFilterEnum.Previous)
		{
			return thisColor;
		}

		else if (PhaseFilter == PhaseFilterEnum.PreviousGrayNewColoured)
		{
			// Objects created before the active phase are drawn in grayColor; new ones keep their
			// hierarchy color.
			if (createdPhaseId < ActivePhaseId)
			{
				return grayColor;
			}
			return thisColor;
		}

		else if (PhaseFilter == PhaseFilterEnum.ExistingGrayCompleteColoured)
		{
			// Compares the upper-cased name of the creation phase, so a phase named "Existing" in
			// any letter case matches; a null name does not match.
			if (phaseNameUpper(createdPhaseId) == "EXISTING")
			{
				return grayColor;
			}
			return thisColor;
		}

		return thisColor;
	}

	string phaseNameUpper(int createdPhaseId)
	{
		return SceneBuilder.Instance.PhaseName(createdPhaseId)?.ToUpper();
	}

	/// <summary>
	/// For objects and categories the first color found wins in the order scene, level, category;
	/// ColorNone means no color is assigned.
	/// </summary>
	public Color32 GetHierarchyColor(NodeId id)
	{
		Color32 thisColor = scene.NodeColor.ColorNone;
		if (id == scene.NodeId.InvalidRoot)
		{
			return thisColor;
		}
		switch (id.NodeType)
		{
			case NodeTypeEnum.Level:
				return GetHierarchyColor(LevelColors, levelId: id.LevelId);
			case NodeTypeEnum.Scene:
				return GetHierarchyColor(SceneColors, id.SceneId);
			case NodeTypeEnum.Object:
			case NodeTypeEnum.Category:
				thisColor = GetHierarchyColor(SceneColors, id.SceneId);
				if (!TypeHelper.IsEquals(thisColor, scene.NodeColor.ColorNone))
				{
					return thisColor;
				}
				thisColor = GetHierarchyColor(LevelColors, levelId: id.LevelId);
				if (!TypeHelper.IsEquals(thisColor, scene.NodeColor.ColorNone))
				{
					return thisColor;
				}
				thisColor = GetHierarchyColor(CategoryColors, categoryId: id.CategoryId);
				if (!TypeHelper.IsEquals(thisColor, scene.NodeColor.ColorNone))
				{
					return thisColor;
				}
				return scene.NodeColor.ColorNone;
		}
		return thisColor;
	}

	Color32 GetHierarchyColor(scene.NodeColor root, int sceneId = scene.NodeId.NoneId, int levelId = scene.NodeId.NoneId, int categoryId = scene.NodeId.NoneId, int objectId = scene.NodeId.NoneId)
	{
		if (root == null)
		{
			return scene.NodeColor.ColorNone;
		}
		scene.NodeColor child = root.Find(sceneId, levelId, categoryId, objectId) as scene.NodeColor;
		if (child == null)
		{
			return scene.NodeColor.ColorNone;
		}
		return child.Color;
	}
	Color32 GetHierarchyColor(scene.NodeColor root, scene.NodeId id)
	{
		if (root == null)
		{
			return scene.NodeColor.ColorNone;
		}
		if (id == scene.NodeId.InvalidRoot)
		{
			return scene.NodeColor.ColorNone;
		}
		scene.NodeColor child = root.Find(id) as scene.NodeColor;
		if (child == null)
		{
			return scene.NodeColor.ColorNone;
		}
		return child.Color;
	}
	/// <summary>
	/// Clears only the color tree of the current tree type, but the color event is raised in every
	/// case, including ByObject and None.
	/// </summary>
	public void ResetColors()
	{
		switch (this.TreeType)
		{
			case TreeTypeEnum.ByScene:
				SceneColors = null;
				break;
			case TreeTypeEnum.ByLevel:
				LevelColors = null;
				break;
			case TreeTypeEnum.ByCategory:
				CategoryColors = null;
				break;
		}
		FireColorWasCahnged();
	}

	public ViewpointsManager ViewpointsManager
	{
		get;
		private set;
	}

	public DBScenesManager DBScenesManager
	{
		get;
		private set;
	}

	public ScenePhaseStateEnum ScenePhaseState
	{
		get { return _scenePhaseState; }
		set
		{
			if (_scenePhaseState != value)
			{
				_scenePhaseState = value;
				TickOfSceneRenewal++;
				if (OnScenePhaseStateWasChanged != null)
				{
					OnScenePhaseStateWasChanged();
				}
			}
		}
	}
	public int ActivePhaseId
	{
		get { return _activePhaseId; }
		set
		{
			if (_activePhaseId != value)
			{
				Debug.LogFormat("ActivePhaseId will changed: {0}({1}) => {2}({3})", SceneBuilder.Instance.PhaseName(_activePhaseId), _activePhaseId, value, SceneBuilder.Instance.PhaseName(value));
				// Moving to another phase reactivates phases by forcing the state to Normal,
				// without raising OnScenePhaseStateWasChanged.
				if (_scenePhaseState != ScenePhaseStateEnum.Normal)
				{
					_scenePhaseState = ScenePhaseStateEnum.Normal;
				}
				_activePhaseId = value;
				TickOfSceneRenewal++;
				if (OnActivePhaseWasChanged != null)
				{
					OnActivePhaseWasChanged();
				}
			}
		}
	}
	public PhaseFilterEnum PhaseFilter
	{
		get { return _phaseFilter; }
		set
		{
			// Assigning the current filter still runs when phases are not Normal, so re-setting
			// the same filter reactivates them.
			if (PhaseFilter != value || ScenePhaseState != ScenePhaseStateEnum.Normal)
			{
				Debug.LogFormat("PhaseFilter will changed: {0} => {1}", _phaseFilter, value);
				_phaseFilter = value;
				if (_scenePhaseState != ScenePhaseStateEnum.Normal)
				{
					_scenePhaseState = ScenePhaseStateEnum.Normal;
				}
				TickOfSceneRenewal++;
				if (OnPhaseFilterWasChanged != null)
				{
					OnPhaseFilterWasChanged();
				}
			}
		}
	}
	public PhaseFilterEnum GetPhaseFilter()
	{
		// Reports None while phases are deactivated, while the stored filter is kept for when they
		// are reactivated.
		return ScenePhaseState == ScenePhaseStateEnum.Deactivate ? PhaseFilterEnum.None : PhaseFilter;
	}
	/// <summary>
	/// With phases, selects the last phase (PhasesCount - 1) with the All filter; without them, no
	/// phase and no filter.
	/// </summary>
	public void ResetPhases()
	{
		bool exist = SceneBuilder.Instance.IsExistPhases;
		ActivePhaseId = exist ? SceneBuilder.Instance.PhasesCount - 1 : Scene.NonePhaseId;
		PhaseFilter = exist ? PhaseFilterEnum.All : PhaseFilterEnum.None;
		ScenePhaseState = ScenePhaseStateEnum.Normal;
	}
	/// <summary>
	/// Drops every subscriber, including the handlers Start attached, then resets the two managers'
	/// own events.
	/// </summary>
	public void ResetEvents()
	{
		OnColorWasChanged = null;
		OnVisiblityWasChanged = null;
		OnSceneVisibilityWasChanged = null;
		OnDisciplineFilterWasChanged = null;
		OnActivePhaseWasChanged = null;
		OnPhaseFilterWasChanged = null;
		OnScenePhaseStateWasChanged = null;
		OnTreeTypeWasChanged = null;
		ViewpointsManager.ResetEvents();
		DBScenesManager.ResetEvents();
	}
	static Color32 demoColor = UIHelper.HexToRGB(16728128);
	static Color32 grayColor = Color.white;

	public vim.EnvironmentDef.LightingType LightingType { get; set; }
	public bool DoesPreferDisabledRealtimeShadows
	{
		get
		{
			if (LoadedProject.Instance == null)
			{
				return false;
			}
			return LoadedProject.Instance.Prj4_EditorSceneSettings_RealtimeShadows() == false;
		}
	}
	// pivot позиция указывающая на какой объект направлен взгляд
	public Vector3 navigatePivot { get; set; } = UnityEngine.Vector3.zero;
	public float navigatePivot_timeStartAnimate { get; private set; } = 0.0f;
	public float navigatePivot_timeStopAnimate { get; private set; } = 0.0f;

	/// <summary>
	/// Starts a one-second animation window only when the previous window has ended; calls during a
	/// running window leave it unchanged.
	/// </summary>
	public void navigatePivot_trayStartAnimate()
	{
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		if (realtimeSinceStartup > navigatePivot_timeStopAnimate)
		{
			navigatePivot_timeStartAnimate = realtimeSinceStartup;
			navigatePivot_timeStopAnimate = realtimeSinceStartup + 1.0f;
		}
	}

	protected FeaturesController controller => singleton<FeaturesController>();
	protected static T singleton<T>() where T : MonoBehaviour
	{
		return Singleton<T>.Instance;
	}

	public abstract bool InteractWithScene(Vector3 position);
	public abstract void InteractWithSceneDoubleClick(Vector3 position);
	/// <summary>
	/// A tap first tries the single interaction and falls back to the double-click action when that
	/// returns false.
	/// </summary>
	protected virtual void InteractWithSceneTap(Vector3 screenPosition)
	{
		Vector3 position = UnityHelpers.AdoptScreenToCamera(screenPosition);
		Debug.LogFormat("___________ InteractWithSceneTap, position: {0}", position);

		if (!InteractWithScene(position))
		{
			InteractWithSceneDoubleClick(position);
		}
	}

	/// <summary>
	/// A tap that lands on a hovered UI element leaves the selection alone.
	/// </summary>
	protected virtual void Escape(Vector3 position)
	{
		if (UIHelper.IsAnyElementHovered)
		{
			return;
		}
		ResetObjectInformation();
	}

	/// <summary>
	/// With the issue tracker open, only the tooltip and highlight are cleared; otherwise nothing
	/// happens unless the tooltip or the tree panel is showing.
	/// </summary>
	protected void ResetObjectInformation()
	{
		if (aux.Singleton<IssueTrackerScreen>.Instance.Visible)
		{
			ToolTip.Instance.BacklightObject(null);
			ToolTip.Instance.IsActive = false;
			return;
		}

		if (!ToolTip.Instance.IsActive && !(ui5.SceneObjectTreePanel.Instance.IsVisible))
		{
			return;
		}

		if (ui5.SceneObjectTreePanel.Instance.IsVisible)
		{
			// Deselects the tree node and closes the info panel when the tree panel is minimised;
			// without the tree panel the scene mode returns to Normal and the highlight is
			// cleared.
			ui5.SceneObjectTreePanel.Instance.Controller.SelectedNodeId = scene.NodeId.InvalidRoot;
			if (ui5.SceneObjectTreePanel.Instance.IsMinimized)
			{
				ui5.SceneObjectTreePanel.Instance.OnInfoPanelCloseButtonWasClicked();
			}
		}
		else
		{
			SceneVisibility = SceneVisibilityEnum.Normal;
			ToolTip.Instance.BacklightObject(null);
		}
		ToolTip.Instance.IsActive = false;
	}
	public SceneBuilder2.ObjectColliderMem GetCollider(scene.NodeId id)
	{
		// Returns null for the invalid root or a node with no object id; otherwise looks up the
		// builder object by ObjectId used as an index.
		if (id == scene.NodeId.InvalidRoot || id.ObjectId == scene.NodeId.NoneId)
		{
			return null;
		}
		return SceneBuilder2.Instance.GetObjByIndex(id.ObjectId) as SceneBuilder2.ObjectColliderMem;
	}
	/// <summary>
	/// Sets up the managers and all event wiring; SceneLoader.Instance and SceneBuilder.Instance
	/// must exist at this point since they are used without null checks.
	/// </summary>
	protected virtual void Start()
	{
		InteractiveProvider interactiveProvider = FindObjectOfType(typeof(InteractiveProvider)) as InteractiveProvider;
		if (interactiveProvider != null)
		{
			interactiveProvider.DoubleTap += InteractWithSceneTap;
			interactiveProvider.HoldTap += InteractWithSceneTap;
			interactiveProvider.SingleTap += Escape;
		}

		Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
		ViewpointsManager = new ViewpointsManager();
		ViewpointsManager.Subscribe();
		DBScenesManager = new DBScenesManager();
		DBScenesManager.Subscribe();

		SceneLoader.Instance.SceneLoaded += OnSceneWasLoaded;
		SceneLoader.Instance.SceneClosed += Reset;

		// Visibility edits both mark the render snapshots stale and push the object tree to the
		// scene builder.
		OnVisiblityWasChanged += FireUpdateThreadDataRequest;

		OnVisiblityWasChanged += ChangeObjectsVisibilityInSceneBuilder;
		OnSceneVisibilityWasChanged += ChangeObjectsVisibilityInSceneBuilder;

		OnColorWasChanged += SceneBuilder.Instance.renderDisableScreenshotRequest;
		OnDisciplineFilterWasChanged += SceneBuilder.Instance.renderDisableScreenshotRequest;
		OnActivePhaseWasChanged += SceneBuilder.Instance.renderDisableScreenshotRequest;
		OnPhaseFilterWasChanged += SceneBuilder.Instance.renderDisableScreenshotRequest;
		OnScenePhaseStateWasChanged += SceneBuilder.Instance.renderDisableScreenshotRequest;
		OnSceneVisibilityWasChanged += SceneBuilder.Instance.renderDisableScreenshotRequest;
	}

	protected virtual void OnDestroy()
	{
		SceneLoader.Instance.SceneLoaded -= OnSceneWasLoaded;
		HierarchyLoader.Instance.Reset();
		ViewpointsManager.Unsubscribe();
	}

	/// <summary>
	/// Rebuilds the hierarchy trees first, then reloads viewpoints and stored scenes for the newly
	/// loaded scene.
	/// </summary>
	public virtual void OnSceneWasLoaded()
	{
		BuildHierarchies();
		ViewpointsManager.GetViewPoints();
		DBScenesManager.ReloadScenes();
	}

	void Reset()
	{
		ViewpointsManager.Reset();
		DBScenesManager.Reset();
	}
	/// <summary>
	/// Input is checked in order: UI focus or navigation mode blocks everything, a teleport click
	/// consumes the frame, and mouse clicks are skipped in debug-mouse mode or while touches are
	/// active.
	/// </summary>
	protected virtual void Update()
	{
		if (UIHelper.IsAnyElementFocusedOrHovered || NavigationManager.IsThisNavigationMode)
		{
			ClearTeleportCursor();
			return;
		}
		if (CheckTeleportClick())
		{
			return;
		}
		if (singleton<InputmodeSelector>().debugMouse || TouchInput.touchCount > 0)
		{
			return;
		}
		CheckMouseClicks(MouseTriggerClick);
	}

	private void ClearTeleportCursor()
	{
		if (CursorManager.LastCursor == CursorManager.CURSOR.eTELEPORT_CLICK)
		{
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
		}
	}
	/// <summary>
	/// Holding left Alt outside forced VR shows the teleport cursor; a left click then teleports
	/// along the ray through the mouse position.
	/// </summary>
	private bool CheckTeleportClick()
	{
		if (IsReadyForTeleportClick())
		{
			CursorManager.SetCursor(CursorManager.CURSOR.eTELEPORT_CLICK);
			if (MouseTriggerClick())
			{
				Vector3 position = UnityHelpers.AdoptScreenToCamera(Input.mousePosition);
				Scene2.TeleportByRay(UnityHelpers.Camera3d.ScreenPointToRay(position));
				return true;
			}
		}
		else
		{
			ClearTeleportCursor();
		}
		return false;
	}
	void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
	{
		// The X gamepad button feeds the same click handling, with forced VR and a hidden VR GUI
		// as the trigger.
		if (ev.buttons.Contains(GamepadButtons.X))
		{
			CheckMouseClicks(VR_XboxTriggerClick);
		}
	}
	bool waitForDoubleClick = false;
	bool timer_running;
	float timer_for_double_click;
	/// <summary>
	/// Double-click window in seconds, measured with Time.time.
	/// </summary>
	const float delay = 0.250f;
	protected bool IsMultiselectClick => Input.GetKey(KeyCode.LeftControl);

	public static bool IsReadyForTeleportClick() => !VRManager.VRForced && Input.GetKey(KeyCode.LeftAlt);

	/// <summary>
	/// The first click interacts and arms the double-click wait; a second click inside the window
	/// runs the double-click action instead. With a click at 1.00 s, another at 1.20 s is a double
	/// click, while one at 1.30 s comes after the wait was cleared and counts as a new single
	/// click. Holding left Ctrl never arms the wait.
	/// </summary>
	void CheckMouseClicks(Func<bool> trigger)
	{
		if (trigger())
		{
			Vector3 position = UnityHelpers.camera3dMousePosition;

			if (!waitForDoubleClick)
			{
				waitForDoubleClick = !IsMultiselectClick;
				timer_for_double_click = Time.time;
				InteractWithScene(position);
			}
			else
			{
				waitForDoubleClick = false;
				InteractWithSceneDoubleClick(position);
			}
		}
		if (waitForDoubleClick)
		{
			if (Time.time - timer_for_double_click > delay)
			{
				waitForDoubleClick = false;
			}
		}
	}

	bool MouseTriggerClick() => Input.GetMouseButtonDown(0);
	bool VR_XboxTriggerClick() => (VRManager.VRForced && !VRGUI.IsGUIVisible());

	/// <summary>
	/// В данный момент используется только в issuetracker (показывает и бликует клаш если есть)
	/// </summary>
	public static SceneBuilder.Obj RaycastClash(Ray ray, bool onlyWhenIssueTrackerOpened, out SceneBuilder.RaycastHitObj hit)
	{
		// Returns null with a default hit unless clash objects are highlighted for the selected
		// issue; optionally only while the issue tracker is visible.
		hit = default(SceneBuilder.RaycastHitObj);
		SceneBuilder.Obj retValue = null;
		if (!onlyWhenIssueTrackerOpened || singleton<IssueTrackerScreen>().Visible)
		{
			if (UnityHelpers.Camera3d != null && SceneBuilder.Instance != null)
			{
				var vmi = singleton<GUIMarkersList>().GetSelectedNotHistoryIssueData();
				var objs = singleton<Markers2>().lastHighlightedObjects;
				if (vmi != null && vmi.IsExistClash() && objs != null && objs.Count > 0 && objs[0].clash)
				{
					// Keeps the nearest hit among the highlighted objects, testing each up to the
					// camera's far clip distance.
					float distance = float.MaxValue;
					foreach (var obj in objs)
					{
						SceneBuilder.RaycastHitObj h = new SceneBuilder.RaycastHitObj();
						if (SceneBuilder.Instance.RaycastClash(ray, obj.obj, out h, UnityHelpers.Camera3d.farClipPlane))
						{
							if (h.distance < distance)
							{
								hit = h;
								distance = hit.distance;
								retValue = obj.obj;
							}
						}
					}
				}
			}
		}
		return retValue;
	}
}
