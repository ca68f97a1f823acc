/*
 * Answers collision and picking queries against the scene's collider objects and maps generic Obj
 * handles to their per-object data. A collision query runs in a fixed order: beginCollectTriangles
 * locks unloadCollidersMonitor and walks the collider BVH over a swept box; collectBvhItem filters
 * each reported leaf into collectItems; nearestPointInTrianglesCollected or raycastCollected scan
 * only the first collectItemsCount entries; endCollectTriangles resets the count and releases the
 * lock. The Obj_* accessors cast the handle to ObjectColliderMem or ObjectBaseMem and fall back to
 * the base class or a neutral value otherwise. The GetObjRelatives overloads expand an object,
 * selection or authoring tool id into related colliders using ids from sceneProps.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Debug = UnityEngine.Debug;

using UnityEngine;
using UnityEngine.Rendering;


using vib = VIZCore3D;

// SceneBuilder2

public sealed partial class SceneBuilder2 : SceneBuilder {
	/// <summary>
	/// Number of valid entries at the front of collectItems; the list is reused between queries, so
	/// slots past this count hold stale objects.
	/// </summary>
	int collectItemsCount;
	/// <summary>
	/// Layer mask stored by beginCollectTriangles and tested against each collider's layerMask in
	/// collectBvhItem.
	/// </summary>
	int collect_layerMask;
	QuantizedBvh.NodeOverlapCallback collectBvhProcess;
	QuantizedBvh.NodeOverlapCallback collectBvhCallbackNearest;
	QuantizedBvh.NodeOverlapCallback collectBvhCallbackRay;

	/// <summary>
	/// Cache used by getSharedFile: the name of the file currently open, its read stream, and a
	/// load buffer that only grows.
	/// </summary>
	string sharedFileName;
	FileStream sharedFileStream;
	byte[] sharedLoadBuf;

	object instanceGetObjectCollidersRelativesAsync;

	static SceneBuilder2 THIS = null;

	vim.SceneDef _sceneDef;

	List<TextureMem> textures;
	List<TextureMem> lightMaps;
	List<MaterialMem> materials;
	int material_counter;
	List<MeshMem> meshes;
	List<ColliderMem> colliders;
	List<ObjectMem> objectsList;
	List<ObjectColliderMem> objectsColliderList;
	bool bMakeTextureReadOnly = true;

	private ralveto.Project.ViewerSceneProps sceneProps = null;


	int materials_change_tick;
	private Vector3 envCameraLastPosition;
	private Quaternion envCameraLastRotation;
	private int envCameraTransformNotChangedStartTick;
	private bool envCameraTransformChanged;
	private bool envCameraOrtho;
	private Vector3 envCameraPos;
	private float envLimitPriority;
	private bool renderAllAround;
	private Plane[] envBoxPlanes;
	private Plane[] envFrustumPlanes;
	private Plane[] envFrustumPlanesClip;
	private float envNearClipPlane;
	private bool envCollisionsDetector;

	private int workExecCounter;
	bool envClippingModeChanged;

	Matrix4x4 envVPMatrix;

	CycleList<ObjectBaseMem> preWorksList;
	CycleList<ObjectBaseMem> worksList;
	ObjectMem workObject;

	[NonSerialized]
	bool fileMap_isUsed = false;
	[NonSerialized]
	bool fileMap_isMeshUsed = false;

	List<ObjectMem> renderList;
	List<ObjectMem> renderListBuf;
	bool renderListBufChanged;
	List<ObjectMem> renderListThread;
	Vector3 renderListCameraPosition; Quaternion renderListCameraRotation;
	private Vector3 _renderListCameraPosition;
	private Quaternion _renderListCameraRotation;
	private ShowMode _showMode = ShowMode.Normal;

	bool showMode_changed = false;
	ShowMode envShowMode;
	bool envShowMode_changed = false;
	bool mapSelected_changed = false;
	bool envMapSelected_changed = false;
	Dictionary<string, int> phasesMap = new Dictionary<string, int>();

	const string CullingOffShaderSuffix = "_CullOff";
	const string TransparencyShaderSuffix = "_alphablend";
	public const bool IsInstancingModeEnabledByDefault = false;

	private ralveto.Storage _storage;

	ScreenShotState screenShotState = ScreenShotState.None;
	RenderTexture backupTexture = null;
	int screenShotIntervalStart;
	int screenShotInterval;
	int screenShotRequestObjects;
	int screenShotRequestObjectsStep;
	int screenShotRequestObjectsAll;
	bool screenShotTop;
	int updateObjects;
	int skippedObjects;
	bool updateObjectsChanged;
	float updateObjectsSpeed;
	int updateObjects_save;
	float updateObjectsSpeed_save;
	const float updateObjectsTime = 0.1f;
	const float updateObjectsTimeVR = 0.05f;
	bool updateIgnorePrevTick = false;

	float workDeltaTime;

	long strategy_max_mem;
	long strategy_red_mem;
	long strategy_green_mem;
	long strategy_min_mem;
	long strategy_max_frustum_mem;
	long strategy_min_frustum_mem;

	long strategy_cur_mem;
	long strategy_cur_mem_real;

	long strategy_cur_mem_textures;
	long strategy_cur_mem_lightmaps;
	long strategy_cur_mem_meshes;
	long strategy_cur_mem_colliders;
	int strategy_cur_mem_buf;
	long strategy_cur_mem_texture_cache;
	long strategy_cur_mem_texture_tracker;
	long strategy_cur_mem_reserve;
	long strategy_cur_check_frustum_mem;
	long strategy_delta_mem;
	volatile int strategy_cur_tick;

	long startegy_max_app_mem;

	int strategy_LowMemoryWarning_counter;
	long strategy_LowMemoryWarning_available_mem;
	volatile bool strategy_LowMemoryWarning_activated = false;


	Thread thread = null;
	bool threadRun = false;

	HashMapExt visibleMap;

	public QuantizedBvh bvhObjects = null;
	public QuantizedBvh bvhColliders = null;

	QuantizedBvh.NodeOverlapContextFunc threadBvhFProcessObject = null;
	QuantizedBvh.NodeOverlapContextFunc threadBvhFProcessCollider = null;
	QuantizedBvh.NodeOverlapCallback threadBvhProcessCollider = null;
	bool thread_cameraOrtho;
	Vector3 thread_camPos;
	float thread_nearClipPlane;
	float threadLimitPriority;
	float thread_maxDistance;
	volatile bool threadWakeuped = false;
	int threadWalkObjects;
	bool threadLoadListReset = false;
	ObjectBaseMem threadLoadListObject = null;
	volatile bool threadLoadingActive = false;

	int threadGCworkExecCounter;

	ShowMode threadShowMode;
	bool threadShowMode_changed = false;
	bool threadMapSelected_changed = false;

	Plane[] threadFrustumPlanesClip;

	public bool enableNativeStreamming = true;

	bool threadMOC_enabled;
	bool threadMOC_use;
	bool threadMOC_created;
	Matrix4x4 threadVPMatrix;
	static bool _MOC_Matrix4x4_HandleInited = false;
	static GCHandle _MOC_Matrix4x4_Handle;

#region Native Helpers
	/// <summary>
	/// P/Invoke entry points into the native StreamVIM library; the runtime resolves each one on
	/// its first call, so a missing library or export throws at that call rather than when the
	/// class loads.
	/// </summary>
	[DllImport("StreamVIM")]
	static extern IntPtr SceneBuilder_Collider_New(int verticesCount, IntPtr args, int format);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_Collider_Delete(IntPtr obj);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_Collider_SetData(IntPtr obj, IntPtr data, uint offset, int lenght);

	[DllImport("StreamVIM")]
	static extern bool SceneBuilder_Collider_LoadData(IntPtr obj, IntPtr file, long offset, int lenght);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_Collider_UnLoadData(IntPtr obj);

	[DllImport("StreamVIM")]
	static extern float SceneBuilder_Collider_Intersect(IntPtr obj, IntPtr args);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_Collider_GetIntersectTriangle(IntPtr obj, IntPtr args);

	[DllImport("StreamVIM")]
	static extern bool SceneBuilder_Collider_Nearest(IntPtr obj, IntPtr args);

	[DllImport("StreamVIM")]
	static extern bool SceneBuilder_Collider_GetMesh(IntPtr obj, IntPtr args);

	[DllImport("StreamVIM")]
	static extern bool SceneBuilder_CycleBuf_AllocLodBuf(IntPtr args, IntPtr result);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_CycleBuf_FreeLodBuf(IntPtr result);

	[DllImport("StreamVIM")]
	static extern int SceneBuilder_ReadByte(IntPtr data, ulong offset);

	/// <summary>
	/// baseOffset is marshalled in both directions, so the native side can both read and overwrite
	/// the caller's value.
	/// </summary>
	[DllImport("StreamVIM")]
	static extern IntPtr SceneBuilder_FileMap_Map(int indx, IntPtr file, long offset, long lenght, [In, Out]ref uint baseOffset);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_FileMap_UnMap(int indx);

	[DllImport("StreamVIM")]
	static extern bool SceneBuilder_LoadLod(IntPtr file, long offset, int lenght, IntPtr args, int format);

	[DllImport("StreamVIM")]
	static extern bool SceneBuilder_LoadBvhNodes(IntPtr file, long offset, int lenght, IntPtr args);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_SetResolution(int width, int height);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_ClearBuffer();

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_SetVPMatrix(IntPtr args);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_SetNearClipPlane(float dist);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_SetClipPlanes(int count);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_SetClipPlane(int index, float a, float b, float c, float d);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_SetMVPMatrix(IntPtr args);

	[DllImport("StreamVIM")]
	static extern bool SceneBuilder_MOC_SetVertices(IntPtr data, uint offset, int lenght, int format, int verticesCount, int existBits);

	[DllImport("StreamVIM")]
	static extern int SceneBuilder_MOC_RenderSurface(int indexOffset, int indexCount);

	[DllImport("StreamVIM")]
	static extern bool SceneBuilder_MOC_Create(int maxVertecsCount, int maxIndexCount);

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_DebugDepthImage();

	[DllImport("StreamVIM")]
	static extern void SceneBuilder_MOC_Destroy();

#endregion

	/// <summary>
	/// Returns false without taking the lock when there is no collider BVH, so endCollectTriangles
	/// must only follow a true result; Monitor.Exit on an unheld lock throws. On true the monitor
	/// stays held by this thread until endCollectTriangles.
	/// </summary>
	public override bool beginCollectTriangles(Vector3 pUp, Vector3 pDown, float radius, Vector3 motion, int layerMask) {
		if (bvhColliders == null)
			return false;

		Monitor.Enter(unloadCollidersMonitor);
		collectItemsCount = 0;
		collect_layerMask = layerMask;

		// The box starts at the capsule ends and is stretched along each axis in the motion's
		// direction. Example: pDown (0,0,0), pUp (0,2,0), motion (1,0,-1), radius 0.5 gives min
		// (-0.5,-0.5,-1.5) and max (1.5,2.5,0.5).
		Vector3 aabbMin = pDown;
		Vector3 aabbMax = pUp;
		if (motion.x > 0f) aabbMax.x += motion.x; else aabbMin.x += motion.x;
		if (motion.y > 0f) aabbMax.y += motion.y; else aabbMin.y += motion.y;
		if (motion.z > 0f) aabbMax.z += motion.z; else aabbMin.z += motion.z;

		// Inflate by the radius on every axis so the capsule's rounded caps and sides stay inside
		// the query box.
		Vector3 extent = new Vector3(radius, radius, radius);
		aabbMin -= extent;
		aabbMax += extent;
		bvhColliders.reportAabbOverlappingNodex(collectBvhProcess, aabbMin, aabbMax);
		return true;
	}

	/// <summary>
	/// Rebuilds the collider list index from the leaf's two parts, so triangleIndex must be below
	/// 65536 for the packing to be unique. Example: subPart 2, triangleIndex 5 gives 131077.
	/// Out-of-range or negative indexes are dropped.
	/// </summary>
	void collectBvhItem(int subPart, int triangleIndex) {
		int index = subPart << 16 | triangleIndex;
		if (index < 0 || index >= objectsColliderList.Count)
			return;

		ObjectColliderMem obj = objectsColliderList[index];
		// Skips colliders that failed, are not loaded, or share no bit with the query layer mask.
		if (obj.error || !obj.Loaded(this) || (collect_layerMask & obj.layerMask) == 0)
			return;

		// OnlySelected keeps only colliders in mapSelected and ExcludeSelected drops them; Normal
		// keeps both.
		if (showMode != ShowMode.Normal) {
			bool selected = mapSelected.containsKey(obj);
			if (showMode == ShowMode.ExcludeSelected && selected)
				return;
			if (showMode == ShowMode.OnlySelected && !selected)
				return;
		}

		if (!obj.IsVisible(false))
			return;

		// Overwrite a reused slot when one exists, otherwise grow the list, so the list never
		// shrinks between queries.
		if (collectItemsCount < collectItems.Count)
			collectItems[collectItemsCount] = obj;
		else
			collectItems.Add(obj);
		collectItemsCount++;
	}

	public override void endCollectTriangles() {
		collectItemsCount = 0;
		Monitor.Exit(unloadCollidersMonitor);
	}

	/// <summary>
	/// Each collected collider is tested in its own local space: the capsule ends go through the
	/// inverse instance matrix and the radius is scaled by invScale. The two closest points come
	/// back to world space, and the pair with the smallest squared gap wins. Returns false with a
	/// null object when nothing is found.
	/// </summary>
	protected override bool nearestPointInTrianglesCollected(Vector3 cUp, Vector3 cDown, float r, out Vector3 nearest, out Obj nearestObject) {
		bool found = false;
		nearest = default(Vector3);
		nearestObject = null;
		Vector3 pointOnMesh = default(Vector3);
		Vector3 pointOnCapsule = default(Vector3);
		// Sentinel larger than any real squared distance, so the first hit always replaces it.
		float minSqrDist = 1e+18f;
		for (int count = collectItemsCount, i = 0; i < count; i++) {
			ObjectColliderMem item = collectItems[i];
			Matrix4x4 inverse = item.instanceInverseMatrix;
			Vector3 localUp = inverse.MultiplyPoint3x4(cUp);
			Vector3 localDown = inverse.MultiplyPoint3x4(cDown);
			float localR = r * item.invScale;
			if (item.colliderMem.Nearest(localUp, localDown, localR, ref pointOnMesh, ref pointOnCapsule)) {
				Matrix4x4 matrix = item.instanceMatrix;
				pointOnMesh = matrix.MultiplyPoint3x4(pointOnMesh);
				pointOnCapsule = matrix.MultiplyPoint3x4(pointOnCapsule);
				float sqrDist = (pointOnMesh - pointOnCapsule).sqrMagnitude;
				if (minSqrDist > sqrDist) {
					minSqrDist = sqrDist;
					found = true;
					nearest = pointOnMesh;
					nearestObject = item;
				}
			}
		}
		return found;
	}

	/// <summary>
	/// Tests the segment from the ray origin to the point at the given distance against every
	/// collected collider in local space. The hit with the smallest world-space distance to the
	/// origin wins. Only obj, distance and point are filled in.
	/// </summary>
	protected override bool raycastCollected(Ray ray, out RaycastHitObj hit, float distance) {
		Vector3 end = ray.GetPoint(distance);
		hit = default(RaycastHitObj);
		float minSqrDist = 1e+18f;
		for (int count = collectItemsCount, i = 0; i < count; i++) {
			ObjectColliderMem item = collectItems[i];
			Matrix4x4 inverse = item.instanceInverseMatrix;
			Vector3 localOrigin = inverse.MultiplyPoint3x4(ray.origin);
			Vector3 localEnd = inverse.MultiplyPoint3x4(end);
			Vector3 normal = Vector3.zero;
			bool backFace = false;
			float t = item.colliderMem.Intersect(localOrigin, localEnd, ref normal, ref backFace);
			if (t > 0f) {
				// t is measured along a local ray whose direction is the world direction passed
				// through the inverse matrix, so the hit point is rebuilt in local space and
				// mapped back to measure a true world distance.
				Ray localRay = new Ray(localOrigin, inverse.MultiplyVector(ray.direction));
				Vector3 localPoint = localRay.GetPoint(t);
				float sqrDist = (item.instanceMatrix.MultiplyPoint3x4(localPoint) - ray.origin).sqrMagnitude;
				if (minSqrDist > sqrDist) {
					minSqrDist = sqrDist;
					hit.obj = item;
				}
			}
		}
		// hit.obj stays set even when the nearest hit lies beyond the requested distance and the
		// method returns false.
		if (hit.obj != null) {
			hit.distance = Mathf.Sqrt(minSqrDist);
			hit.point = ray.GetPoint(hit.distance);
			return hit.distance <= distance;
		}
		return false;
	}

	/// <summary>
	/// Finds the file and offset that storage holds for the blob and keeps a single read stream
	/// open on SB. The stream is reopened only when the file name differs, ignoring case. If
	/// File.Open throws, the previous stream is already closed and the cache is empty.
	/// </summary>
	bool getSharedFile(SceneBuilder2 SB, int blob_index, int bufSize, out string entryFileName, out long entryFileOffset) {
		if (!SB.storage.GetEntryFileInfo(SB.getBlobPath(blob_index), out entryFileName, out entryFileOffset))
			return false;

		if (!string.Equals(entryFileName, SB.sharedFileName, StringComparison.InvariantCultureIgnoreCase)) {
			if (SB.sharedFileStream != null) {
				SB.sharedFileStream.Close();
				SB.sharedFileStream = null;
				SB.sharedFileName = null;
			}
			// FileShare.ReadWrite lets the file stay open while other handles read or write it.
			SB.sharedFileStream = File.Open(entryFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			SB.sharedFileName = entryFileName;
		}
		// A bufSize of zero or less leaves the buffer untouched; otherwise the buffer is replaced
		// only when it is too small, so it never shrinks.
		if (bufSize > 0) {
			if (SB.sharedLoadBuf == null || SB.sharedLoadBuf.Length < bufSize)
				SB.sharedLoadBuf = new byte[bufSize];
		}
		return true;
	}

	/// <summary>
	/// True when at least one collider object is registered.
	/// </summary>
	public override bool IsExistCollisions {
		get {
			return objectsColliderList.Count > 0;
		}
	}

	/// <summary>
	/// Uses the root bounds of the object BVH once it exists, otherwise the base implementation.
	/// </summary>
	public override bool GetAaBbObjects(out Vector3 aabbMin, out Vector3 aabbMax) {
		if (bvhObjects == null)
			return base.GetAaBbObjects(out aabbMin, out aabbMax);

		aabbMin = bvhObjects.m_bvhAabbMin;
		aabbMax = bvhObjects.m_bvhAabbMax;
		return true;
	}

	/// <summary>
	/// Returns the list instance itself rather than a copy.
	/// </summary>
	public List<ObjectColliderMem> GetAllObjectColliders() {
		return objectsColliderList;
	}

	/// <summary>
	/// A type of -1 selects every non-null collider; any other value matches semanticType_index.
	/// Each call builds a new list, which is empty when there are no colliders.
	/// </summary>
	public List<ObjectColliderMem> GetLayersObjectList(int type) {
		List<ObjectColliderMem> result = new List<ObjectColliderMem>();
		if (objectsColliderList == null)
			return result;

		foreach (ObjectColliderMem item in objectsColliderList) {
			if (item != null && (type == -1 || type == item.semanticType_index))
				result.Add(item);
		}
		return result;
	}

	/// <summary>
	/// Returns the collider's hash_index, or -1 for objects that are not colliders.
	/// </summary>
	public int GetObjIndex(Obj obj) {
		ObjectColliderMem item = obj as ObjectColliderMem;
		if (item != null)
			return item.hash_index;
		return -1;
	}

	/// <summary>
	/// Returns null for a negative or too-large index instead of throwing.
	/// </summary>
	public Obj GetObjByIndex(int indx) {
		if (objectsColliderList != null && indx >= 0 && indx < objectsColliderList.Count)
			return objectsColliderList[indx];
		return null;
	}

	/// <summary>
	/// Returns 0 for non-collider objects and for a scene_index outside sceneDef.db_scenes.
	/// </summary>
	public override ulong Obj_GetUniqueSceneId(Obj obj) {
		ObjectColliderMem item = obj as ObjectColliderMem;
		if (item == null)
			return 0;

		int sceneIndex = item.scene_index;
		if (sceneIndex < 0 || sceneIndex >= sceneDef.db_scenes.Count)
			return 0;
		return sceneDef.db_scenes[sceneIndex].unique_id;
	}

	public override IList<vim.EntryStringString> Obj_LoadProperties(Obj obj) {
		ObjectColliderMem item = obj as ObjectColliderMem;
		if (item == null)
			return null;
		return item.LoadProperties();
	}

	public override void Obj_BackLightWithColor(Obj obj, bool state, Color color, bool clash, bool opaque) {
		ObjectColliderMem item = obj as ObjectColliderMem;
		if (item == null)
			return;
		item.BackLightWithColor(state, color, clash, opaque, true);
	}

	/// <summary>
	/// This accessor and the three Compute* accessors below accept any ObjectBaseMem, not only
	/// colliders, and defer to the base class for other Obj types.
	/// </summary>
	public override bool Obj_GetAABB(Obj obj, out Vector3 aabbMin, out Vector3 aabbMax) {
		ObjectBaseMem item = obj as ObjectBaseMem;
		if (item == null)
			return base.Obj_GetAABB(obj, out aabbMin, out aabbMax);
		return item.GetAABB(out aabbMin, out aabbMax);
	}

	public override bool Obj_ComputePos(Obj obj, out Vector3 pos) {
		ObjectBaseMem item = obj as ObjectBaseMem;
		if (item == null)
			return base.Obj_ComputePos(obj, out pos);
		return item.ComputePos(out pos);
	}

	public override bool Obj_ComputeRadius(Obj obj, out float r) {
		ObjectBaseMem item = obj as ObjectBaseMem;
		if (item == null)
			return base.Obj_ComputeRadius(obj, out r);
		return item.ComputeRadius(out r);
	}

	public override bool Obj_ComputePosAndRadius(Obj obj, out Vector3 pos, out float r) {
		ObjectBaseMem item = obj as ObjectBaseMem;
		if (item == null)
			return base.Obj_ComputePosAndRadius(obj, out pos, out r);
		return item.ComputePosAndRadius(out pos, out r);
	}

	/// <summary>
	/// Non-collider objects report the identity matrix, i.e. they are treated as already in world
	/// space.
	/// </summary>
	public override Matrix4x4 Obj_GetInstanceMatrix(Obj obj) {
		ObjectColliderMem item = obj as ObjectColliderMem;
		if (item == null)
			return Matrix4x4.identity;
		return item.instanceMatrix;
	}

	public override bool Obj_GetMeshTriangles(Obj obj, out Vector3[] vertices, out int[] indexes) {
		ObjectColliderMem item = obj as ObjectColliderMem;
		if (item == null || item.colliderMem == null) {
			vertices = null;
			indexes = null;
			return false;
		}
		return item.colliderMem.GetMeshTriangles(out vertices, out indexes);
	}

	/// <summary>
	/// Returns null when there are no scene properties, when the object is not a collider, or when
	/// it has no property definition.
	/// </summary>
	public override vim.Marker.Selection Obj_GetSelection(Obj obj) {
		if (sceneProps == null)
			return null;

		ObjectColliderMem item = obj as ObjectColliderMem;
		if (item == null)
			return null;

		vim.ObjectPropertyDef def;
		if (item.TryGet(out def))
			return new vim.Marker.Selection(sceneProps.GetAuthoringToolId(def), def.unique_evvirel_id);
		return null;
	}

	/// <summary>
	/// The result starts as just the object itself and stays so when no relative ids are found.
	/// Once ids exist, it is replaced by every collider in the same scene whose evvirel_id matches,
	/// which can be empty.
	/// </summary>
	public override List<Obj> GetObjRelatives(Obj obj) {
		ObjectColliderMem source = obj as ObjectColliderMem;
		if (source == null)
			return base.GetObjRelatives(obj);

		List<Obj> result = new List<Obj>();
		result.Add(obj);

		vim.ObjectPropertyDef def;
		if (sceneProps != null && source.TryGet(out def)) {
			List<long> ids = sceneProps.GetRelatives(def);
			if (ids != null) {
				result.Clear();
				foreach (long id in ids) {
					List<ObjectColliderMem> found = objectsColliderList.FindAll(_obj => _obj.evvirel_id == id && _obj.scene_index == source.scene_index);
					if (found != null) {
						foreach (ObjectColliderMem item in found)
							result.Add(item);
					}
				}

				// When the relatives carry differing unique ids, the ids list returned by
				// sceneProps is cleared and refilled with one unique id per result entry, in the
				// same order, so CheckInstancing can judge them position by position.
				if (source.unique_evvirel_id != 0) {
					bool differs = false;
					foreach (Obj item in result) {
						if (((ObjectColliderMem)item).unique_evvirel_id != source.unique_evvirel_id) {
							differs = true;
							break;
						}
					}
					if (differs) {
						ids.Clear();
						foreach (Obj item in result)
							ids.Add(((ObjectColliderMem)item).unique_evvirel_id);

						// On success, keeps the results whose id at the same position is still
						// non-zero after the call; on failure, returns no relatives at all.
						if (sceneProps.CheckInstancing(def, ids)) {
							List<Obj> filtered = new List<Obj>();
							for (int i = 0; i < result.Count; i++) {
								if (ids[i] != 0)
									filtered.Add(result[i]);
							}
							result = filtered;
						} else {
							result.Clear();
						}
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// A null selection yields an empty list. A non-zero unique id is tried first against the first
	/// collider carrying it; otherwise the lookup falls back to the authoring tool id.
	/// </summary>
	public override List<Obj> GetObjRelatives(vim.Marker.Selection selection) {
		if (selection == null)
			return new List<Obj>();

		if (selection.UniqueEvvirelId != 0) {
			ObjectColliderMem item = objectsColliderList.Find(_obj => _obj.unique_evvirel_id == selection.UniqueEvvirelId);
			if (item != null)
				return GetObjRelatives((Obj)item);
		}
		return GetObjRelatives(selection.AuthoringToolId);
	}

	/// <summary>
	/// Unlike the Obj overload, matches colliders in every scene and never includes a starting
	/// object. Returns an empty list when there are no scene properties or no relatives.
	/// </summary>
	public override List<Obj> GetObjRelatives(string authoring_tool_id) {
		List<Obj> result = new List<Obj>();
		if (sceneProps != null) {
			List<long> ids = sceneProps.GetRelatives(authoring_tool_id);
			if (ids != null) {
				foreach (long id in ids) {
					List<ObjectColliderMem> found = objectsColliderList.FindAll(_obj => _obj.evvirel_id == id);
					if (found != null) {
						foreach (ObjectColliderMem item in found)
							result.Add(item);
					}
				}
			}
		}
		return result;
	}
}
