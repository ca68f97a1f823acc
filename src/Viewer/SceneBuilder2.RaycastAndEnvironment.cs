/*
 * Answers ray queries against a collider BVH merged with Unity physics, keeps the scene builder's
 * memory budgets, applies the scene environment (skybox, fog, watermark, home camera, sun, sketch
 * effect) and provides loader-thread helpers. Raycasts first trim the ray to the active clipping
 * planes, then walk bvhColliders under unloadCollidersMonitor through the shared rayCast state,
 * then compare with Physics.Raycast and keep the nearer hit. Memory budgets are seeded by
 * srategyInit from device memory, then moved by strategyUpdate and strategyOnLowMemoryWarning
 * under strategy_lock_mem. threadStep0 loads the object and collider trees when absent and reports
 * their nodes to the objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using amazon.lib;
using aux;
using UnityEngine;
using weather;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

public sealed partial class SceneBuilder2 : SceneBuilder
{

    #region fileMap
    /// <summary>
    /// Returns the mapping registered for the blob index, or null when there is none, because
    /// TryGetValue leaves map at its default on a miss.
    /// </summary>
    public FileMap FileMap_Get(int blob_index)
    {
        FileMap map = null;
        fileMap.TryGetValue(blob_index, out map);
        return map;
    }

    /// <summary>
    /// Tears down the file mappings once; clearing fileMap_isUsed first makes a second call return
    /// at once. Each mapped view is released through the native plugin by plugin_indx and basePtr
    /// is zeroed so that entry is not unmapped again, then its stream is closed with any exception
    /// swallowed so one failing close does not stop the loop. The dictionary entries themselves
    /// stay in fileMap.
    /// </summary>
    private void FileMap_End()
    {
		if (!fileMap_isUsed)
			return;
		fileMap_isUsed = false;
        fileMap_isMeshUsed = false;
        foreach (KeyValuePair<int, FileMap> pair in fileMap)
		{
			FileMap map = pair.Value;
			if (map.basePtr != IntPtr.Zero)
			{
				SceneBuilder_FileMap_UnMap(map.plugin_indx);
				map.basePtr = IntPtr.Zero;
			}
			try
			{
				map.fileStream.Close();
			}
			catch
			{
			}
		}
	}
    #endregion fileMap

    #region mesh
    /// <summary>
    /// Static events, so subscribers hear about meshes from every SceneBuilder2 instance, not just
    /// one.
    /// </summary>
    public static event Action<Mesh> UnityMeshCreated;

    public static event Action<Mesh> UnityMeshDestroyed;
    #endregion mesh

    #region Raycast
    /// <summary>
    /// Limits the ray length to the main camera's far clip plane.
    /// </summary>
    public override bool Raycast(Ray ray, out RaycastHitObj hit)
    {
        return Raycast(ray, out hit, getMainCamera().farClipPlane);
    }

    /// <summary>
    /// Clears rayCast.check4transparency for this one query and passes usePhysics true; afterwards
    /// the flag is set to true, whatever it held before the call.
    /// </summary>
    public override bool Raycast_noCheckForTransparency(Ray ray, out RaycastHitObj hit, float distance, int layerMask)
    {
        rayCast.check4transparency = false;
        bool ret = Raycast(ray, out hit, distance, layerMask, true);
        rayCast.check4transparency = true;
        return ret;
    }

    /// <summary>
    /// Runs the query with usePhysics false, then copies the three triangle vertices held in the
    /// shared rayCast state; they are read from rayCast, not from the returned hit.
    /// </summary>
    public override bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, out Vector3 vert0, out Vector3 vert1, out Vector3 vert2)
    {
        bool ret = this.Raycast(ray, out hit, distance, layerMask, false);
        vert0 = rayCast.nearest_vert0;
        vert1 = rayCast.nearest_vert1;
        vert2 = rayCast.nearest_vert2;
        return ret;
    }

    /// <summary>
    /// With clipping on, the ray becomes a segment from its origin to distance and is cut against
    /// each active plane in turn, each cut applied to the already trimmed segment. NO_CLIP leaves
    /// the segment as it is, SEGMENT replaces it with the kept part, and any other result means
    /// nothing is left, so the query fails with an empty hit. The kept segment is cast as a new
    /// ray, and the hit distance is measured again from the original origin, so callers get a
    /// distance along their own ray.
    /// </summary>
    public override bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics)
    {
        if (Clipping)
        {
            // Section clipping adds either the clipping box planes or the single section plane;
            // map clipping adds a horizontal plane with an upward normal built from
            // MapClippingLevel.
            List<Plane> planes = new List<Plane>();
            if (IsSectionClipping)
            {
                if (IsClippingCube)
                    planes.AddRange(clippingBoxPlanes);
                else
                    planes.Add(ClippingPlane);
            }
            if (IsMapClipping)
                planes.Add(new Plane(Vector3.up, MapClippingLevel));
            Vector3 seg_start = ray.origin;
            Vector3 seg_end = ray.GetPoint(distance);
            Vector3 seg_tmp;
            Vector3 seg_tmp_end;
            bool bySegment = false;
            int iMax = planes.Count;
            for (int i = 0; i < iMax; ++i)
            {
                switch (clippingSegmentPlane(seg_start, seg_end, planes[i], out seg_tmp, out seg_tmp_end))
                {
                    case ClippingSegmentPlaneType.NO_CLIP:
                        continue;
                    case ClippingSegmentPlaneType.SEGMENT:
                        break;
                    default:
                        hit = new RaycastHitObj();
                        return false;
                }
                bySegment = true;
                seg_start = seg_tmp;
                seg_end = seg_tmp_end;
            }
            // No plane touched the segment, so the original ray is cast unchanged.
            if (!bySegment)
                return raycast(ray, out hit, distance, layerMask, usePhysics);
            // The segment length is read before normalizing and becomes the new ray's maximum
            // distance.
            Vector3 dir = seg_end - seg_start;
            float dist = dir.magnitude;
            dir.Normalize();
            Ray r = new Ray(seg_start, dir);
            if (raycast(r, out hit, dist, layerMask, usePhysics))
            {
                // Example: if clipping moves the start 3 units along the ray and the hit lies 2
                // beyond that, the reported distance is 5.
                hit.distance = (hit.point - ray.origin).magnitude;
                return true;
            }
            return false;
        }
        else
            return raycast(ray, out hit, distance, layerMask, usePhysics);
    }

    /// <summary>
    /// Tests the ray against one collider object instead of walking the tree. It returns false
    /// without touching rayCast when the object is not an ObjectColliderMem or no collider tree is
    /// loaded. It returns true whenever rayCast holds a nearest candidate, even one at or beyond
    /// distance; in that case hit.obj stays null and only hit.distance is filled.
    /// </summary>
    public override bool RaycastClash(Ray ray, Obj _obj, out RaycastHitObj hit, float distance)
    {
        ObjectColliderMem obj = _obj as ObjectColliderMem;
        if (obj == null || bvhColliders == null)
        {
            hit = new RaycastHitObj();
            return false;
        }

        // A layer mask of -1 has every bit set.
        rayCast.ReSet(ray, distance, -1);
        // The intersection runs under unloadCollidersMonitor, the same lock raycast takes around
        // its tree walk.
        lock (unloadCollidersMonitor)
        {
            if (fileMap_isUsed)
            {
                rayCast.Intersect(obj);
            }
            else
            {
                rayCast.Intersect(obj);
            }
        }
        hit = new RaycastHitObj();
        hit.obj = null;
        if (rayCast.nearest != null)
        {
            // rayCast stores squared distance; e.g. nearestDistance2 of 25 gives 5, which is
            // accepted only when below distance.
            hit.distance = Mathf.Sqrt(rayCast.nearestDistance2);
            if (hit.distance < distance)
            {
                hit.obj = rayCast.nearest;
                hit.point = ray.GetPoint(hit.distance);
                hit.normal = Vector3.Normalize(rayCast.nearestNormal);
                hit.backface = rayCast.nearestBackface;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Merges two sources: the collider BVH walked through rayCast, then Physics.Raycast with the
    /// same ray, distance and layer mask. The physics hit replaces the BVH result when the BVH
    /// found nothing in range or the physics hit is no farther, so a tie goes to physics. Returns
    /// whether either source produced an object.
    /// </summary>
    private bool raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics)
    {
        if (bvhColliders == null)
        {
            hit = new RaycastHitObj();
            return false;
        }

        // ReSet loads the ray, length and mask into the shared rayCast before the tree walk fills
        // its nearest fields; rayCast.ray_end is read next as the far corner of the box cast over
        // tree nodes.
        rayCast.ReSet(ray, distance, layerMask);
        lock (unloadCollidersMonitor)
        {
            if (fileMap_isUsed)
            {
                bvhColliders.reportBoxCastOverlappingNodex(rayCast.bvhCallback, ray.origin, rayCast.ray_end);
            }
            else
            {
                bvhColliders.reportBoxCastOverlappingNodex(rayCast.bvhCallback, ray.origin, rayCast.ray_end);
            }
        }
        hit = new RaycastHitObj();
        hit.obj = null;
        // A BVH candidate at or beyond distance leaves hit.obj null, so a physics hit can still
        // fill the result.
        if (rayCast.nearest != null)
        {
            hit.distance = Mathf.Sqrt(rayCast.nearestDistance2);
            if (hit.distance < distance)
            {
                hit.obj = rayCast.nearest;
                hit.point = ray.GetPoint(hit.distance);
                hit.normal = Vector3.Normalize(rayCast.nearestNormal);
                hit.backface = rayCast.nearestBackface;
            }
        }

        RaycastHit hitFromUnity;
        if (Physics.Raycast(ray, out hitFromUnity, distance, layerMask))
        {
            if (hit.obj == null || hit.distance >= hitFromUnity.distance)
            {
                if ("InteractiveCamera".Equals(hitFromUnity.transform.gameObject.name))
                {
                    //Ray stuck in InteractiveCamera plane. Temporary workaround for this situation.
                    float offset_step1 = hitFromUnity.distance + updateObjectsTime;
                    Ray rayFromCameraOffsetted = ray;
                    // The second cast starts past the camera plane, offset by that hit's distance
                    // plus updateObjectsTime, and its length shrinks by the same amount so the far
                    // limit stays at distance from the original origin.
                    rayFromCameraOffsetted.origin = ray.GetPoint(offset_step1);
                    if (Physics.Raycast(rayFromCameraOffsetted, out hitFromUnity, distance - offset_step1, layerMask))
                    {
                        if (hit.obj == null || hit.distance >= hitFromUnity.distance)
                        {
                            if (!"InteractiveCamera".Equals(hitFromUnity.transform.gameObject.name))
                            {
                                hit.obj = hitFromUnity.transform.gameObject;
                                // Physics measures from the shifted origin, so the offset is added
                                // back; e.g. plane at 1 with updateObjectsTime 0.2 gives offset
                                // 1.2, and a hit 3 further reports 4.2.
                                hit.distance = hitFromUnity.distance + offset_step1;
                                hit.point = hitFromUnity.point;
                                hit.normal = hitFromUnity.normal;
                                hit.backface = false;
                            }
                        }
                    }
                }
                else
                {
                    hit.obj = hitFromUnity.transform.gameObject;
                    hit.distance = hitFromUnity.distance;
                    hit.point = hitFromUnity.point;
                    hit.normal = hitFromUnity.normal;
                    hit.backface = false;
                }
            }
        }
        return hit.obj != null;
    }

    #endregion Raycast

    #region iOSUpdateEventHandler
    /// <summary>
    /// Assigning the instance it already holds does nothing, so one storage never gets the handler
    /// registered twice by this setter; a new non-null storage gets iOSUpdateEventHandler added.
    /// </summary>
    public ralveto.Storage storage
    {
        get
        { return _storage; }
        private set
        {
            if (_storage == value)
                return;
            _storage = value;
            if (_storage != null)
            {
                _storage.AddUpdateEventHandler(iOSUpdateEventHandler);
            }
        }
    }

    private void iOSUpdateEventHandler(bool begin)
    {
    }
    #endregion iOSUpdateEventHandler

    #region Strategy
    /// <summary>
    /// Turns the megabyte sizes Unity reports into byte budgets. GPU memory is floored at 500 MB
    /// and the frustum budget is three quarters of it; the total budget starts at half of system
    /// memory, is capped at four times GPU memory, then raised to at least GPU memory and at least
    /// 1000 MB. Example: 8192 MB system and 2048 MB GPU give a 1536 MB frustum budget and a 4096 MB
    /// total, since 4096 is under the 8192 cap.
    /// </summary>
    private void initStrategyMem()
    {
        Log.Write("SceneBuilder strategy systemMemorySize:{0} graphicsMemorySize:{1}", SystemInfo.systemMemorySize, SystemInfo.graphicsMemorySize);
        // The long casts make the multiply run in 64 bits, so sizes above 2 GB do not overflow
        // int.
        long gpu_mem = SystemInfo.graphicsMemorySize * (long)1024 * (long)1024;
        if (gpu_mem < 500L * (long)1024 * (long)1024)
            gpu_mem = 500L * (long)1024 * (long)1024;
        _strategy_max_frustum_mem = gpu_mem * 3L / 4L;
        _strategy_min_frustum_mem = 75L * (long)1024 * (long)1024;
        // systemMemorySize is an int, so halving is integer division in megabytes before the long
        // multiply.
        _strategy_max_mem = SystemInfo.systemMemorySize / 2 * (long)1024 * (long)1024;
        if (_strategy_max_mem > 4L * gpu_mem)
            _strategy_max_mem = 4L * gpu_mem;
        if (_strategy_max_mem < gpu_mem)
            _strategy_max_mem = gpu_mem;
        if (_strategy_max_mem < 1000L * (long)1024 * (long)1024)
            _strategy_max_mem = 1000L * (long)1024 * (long)1024;
        _strategy_min_mem = 75L * (long)1024 * (long)1024;
        // Zone widths used by strategyComputeRedGreenMem to place the red and green thresholds
        // below the maximum.
        strategy_red_zone_mem = (long)(100) * (long)1024 * (long)1024;
        strategy_yellow_zone_mem = (long)(200) * (long)1024 * (long)1024;
    }

    private bool strategyIsNoTextures
    {
        get
        {
            return false;
        }
    }
    private bool strategyIsNoLightMaps
    {
        get
        {
            return false;
        }
    }
    #region propertis
    /// <summary>
    /// These getters read the live fields without taking strategy_lock_mem, unlike
    /// strategyMemCurGtMax and strategyMemCurGtRed.
    /// </summary>
    public long Strategy_max_frustum_mem
    {
        get
        {
            return strategy_max_frustum_mem;
        }
    }

    public long Strategy_min_frustum_mem
    {
        get
        {
            return strategy_min_frustum_mem;
        }
    }

    public long Strategy_max_mem
    {
        get
        {
            return strategy_max_mem;
        }
    }

    public long Strategy_red_mem
    {
        get
        {
            return strategy_red_mem;
        }
    }

    public long Strategy_cur_mem
    {
        get
        {
            return strategy_cur_mem;
        }
    }

    public long Strategy_cur_mem_real
    {
        get
        {
            return strategy_cur_mem_real;
        }
    }

    public long Strategy_min_mem
    {
        get
        {
            return strategy_min_mem;
        }
    }

    public long Strategy_cur_mem_textures
    {
        get
        {
            return strategy_cur_mem_textures;
        }
    }

    public long Strategy_cur_mem_lightmaps
    {
        get
        {
            return strategy_cur_mem_lightmaps;
        }
    }

    public long Strategy_cur_mem_meshes
    {
        get
        {
            return strategy_cur_mem_meshes;
        }
    }

    public long Strategy_cur_mem_colliders
    {
        get
        {
            return strategy_cur_mem_colliders;
        }
    }

    public int Strategy_cur_mem_buf
    {
        get
        {
            return strategy_cur_mem_buf;
        }
    }

    public long Strategy_cur_mem_texture_cache
    {
        get
        {
            return strategy_cur_mem_texture_cache;
        }
    }

    public long Strategy_cur_mem_texture_tracker
    {
        get
        {
            return strategy_cur_mem_texture_tracker;
        }
    }

    public long Strategy_cur_mem_reserve
    {
        get
        {
            return strategy_cur_mem_reserve;
        }
    }

    public bool SceneStreamingInProgress
    {
        get;
        private set;
    }
    #endregion propertis

    /// <summary>
    /// Compares under strategy_lock_mem, the lock strategyUpdate and strategyOnLowMemoryWarning
    /// hold while changing current usage and the maximum.
    /// </summary>
    private bool strategyMemCurGtMax
    {
        get
        {
            bool ret = false;
            lock (strategy_lock_mem)
            {
                ret = strategy_cur_mem > strategy_max_mem;
            }
            return ret;
        }
    }

    private bool strategyMemCurGtRed
    {
        get
        {
            bool ret = false;
            lock (strategy_lock_mem)
            {
                ret = strategy_cur_mem > strategy_red_mem;
            }
            return ret;
        }
    }

    /// <summary>
    /// Counts every warning. When stategyGetMemApp is nonzero, it tracks available memory: the
    /// first reading is stored as is, and each later one is averaged with the stored value, e.g.
    /// 400 MB then 200 MB gives 300 MB, then 100 MB gives 200 MB. Otherwise only the first warning
    /// acts: the total budget drops to current usage and the thresholds are recomputed, and later
    /// warnings return before anything below. When it does not return early, it marks the warning
    /// active and calls threadWakeup.
    /// </summary>
    public override void strategyOnLowMemoryWarning()
    {
        strategy_LowMemoryWarning_counter++;
        if (stategyGetMemApp() != 0)
        {
            long available_mem = stategyGetMemAvailable();
            if (strategy_LowMemoryWarning_available_mem == 0)
                strategy_LowMemoryWarning_available_mem = available_mem;
            else
                strategy_LowMemoryWarning_available_mem = (available_mem + strategy_LowMemoryWarning_available_mem) / 2;
        }
        else
        {
            if (strategy_LowMemoryWarning_counter != 1)
                return;
            lock (strategy_lock_mem)
            {
                strategy_max_mem = strategy_cur_mem;
                // If usage is under the minimum, the maximum is set 10 MB above the minimum so it
                // never ends below it.
                if (strategy_min_mem > strategy_max_mem)
                    strategy_max_mem = strategy_min_mem + 10L * (long)1024 * (long)1024;
                strategyComputeRedGreenMem();
            }
        }
        strategy_LowMemoryWarning_activated = true;
        threadWakeup();
    }

    private void strategyCheckAppMem(bool from_main_thread = false)
    {
    }

    /// <summary>
    /// Places red one red zone below the maximum and green one yellow zone below red. When red
    /// would be at or below the minimum, or green below it, that threshold is set halfway instead,
    /// so with max above min the order min &lt;= green &lt;= red &lt;= max holds. Example: max 1000
    /// MB, min 75 MB gives red 900 and green 700. With max 150 MB, red becomes 112.5 MB and green
    /// 93.75 MB.
    /// </summary>
    private void strategyComputeRedGreenMem()
    {
        strategy_red_mem = strategy_max_mem - strategy_red_zone_mem;
        if (strategy_red_mem <= strategy_min_mem)
            strategy_red_mem = (strategy_max_mem + strategy_min_mem) / 2;

        strategy_green_mem = strategy_red_mem - strategy_yellow_zone_mem;
        if (strategy_green_mem < strategy_min_mem)
            strategy_green_mem = (strategy_red_mem + strategy_min_mem) / 2;
    }

    /// <summary>
    /// Seeds the live strategy fields from the defaults computed in initStrategyMem; current usage,
    /// both tracked and real, starts at the minimum budget rather than zero, so later deltas add
    /// onto that base before the thresholds are derived.
    /// </summary>
    private void srategyInit()
    {
        initStrategyMem();
        strategy_max_frustum_mem = _strategy_max_frustum_mem;
        strategy_min_frustum_mem = _strategy_min_frustum_mem;
        strategy_max_mem = _strategy_max_mem;
        strategy_min_mem = _strategy_min_mem;
        strategy_cur_mem = strategy_min_mem;
        strategy_cur_mem_real = strategy_min_mem;
        strategyComputeRedGreenMem();
    }

    /// <summary>
    /// Adds only the change in texture cache and tracked texture memory since the previous call, so
    /// each byte is counted once: a cache going from 40 MB to 55 MB adds 15 MB, and a shrink
    /// subtracts. The same delta moves current usage, real usage and the minimum frustum budget
    /// together, all under strategy_lock_mem.
    /// </summary>
    private void strategyUpdate()
    {
        strategy_cur_tick++;

        lock (strategy_lock_mem)
        {
            long new_texture_cache = aux.TextureCache.GetCacheMemoryUsage();
            long delta = new_texture_cache - strategy_cur_mem_texture_cache;
            strategy_cur_mem_texture_cache = new_texture_cache;
            strategy_cur_mem += delta;
            strategy_cur_mem_real += delta;
            strategy_min_frustum_mem += delta;

            long new_texture_tracker = aux.TextureHelper.GetTextureMemoryUsage();
            delta = new_texture_tracker - strategy_cur_mem_texture_tracker;
            strategy_cur_mem_texture_tracker = new_texture_tracker;
            strategy_cur_mem += delta;
            strategy_cur_mem_real += delta;
            strategy_min_frustum_mem += delta;

        }
        strategyCheckAppMem();
    }

    /// <summary>
    /// Wraps the requested byte count and the callback in a MemReserve2.
    /// </summary>
    protected override SceneBuilder.MemReserve MemReserveRequest(long memSizeBytes, Action<SceneBuilder.MemReserve> answer)
    {
        return new MemReserve2(memSizeBytes, answer);
    }
    #endregion Strategy

    /// <summary>
    /// FindObjectOfType searches the loaded objects on every call and yields null when none is
    /// active.
    /// </summary>
    private PlanarReflection getWaterReflection()
    {
        return FindObjectOfType(typeof(PlanarReflection)) as PlanarReflection;
    }

    private WaterBase getWaterBase()
    {
        return FindObjectOfType(typeof(WaterBase)) as WaterBase;
    }

    /// <summary>
    /// Applies the environment in a fixed order: skybox, watermark, home camera pose, then sun
    /// light, ambient colour, sketch effect and shadow refresh. isValidSkyBox has already called
    /// LoadAndCreate on each face before the instance reads below. The camera defaults to the
    /// origin looking along +X with +Y up when there is no home view point or reading it throws.
    /// Without a Sun light the method returns right after the camera, so lighting type, ambient,
    /// sketch mode and shadows stay as they were.
    /// </summary>
    private void applyEnvironment(ralveto.Project project)
    {
        vim.EnvironmentDef environment = sceneDef.environment;
        if (isValidSkyBox(environment.skyBoxTextures_index))
        {
            Texture2D skyRight = textures[environment.skyBoxTextures_index[(int)vim.EnvironmentDef.skybox_name.SkyBox_RIGHT]].instance;
            Texture2D skyLeft = textures[environment.skyBoxTextures_index[(int)vim.EnvironmentDef.skybox_name.SkyBox_LEFT]].instance;
            Texture2D skyUp = textures[environment.skyBoxTextures_index[(int)vim.EnvironmentDef.skybox_name.SkyBox_UP]].instance;
            Texture2D skyDown = textures[environment.skyBoxTextures_index[(int)vim.EnvironmentDef.skybox_name.SkyBox_DOWN]].instance;
            Texture2D skyBack = textures[environment.skyBoxTextures_index[(int)vim.EnvironmentDef.skybox_name.SkyBox_BACK]].instance;
            Texture2D skyFront = textures[environment.skyBoxTextures_index[(int)vim.EnvironmentDef.skybox_name.SkyBox_FRONT]].instance;

            // applySkyBox indexes this array by skybox_name values, so the element order must
            // match that enum's numbering.
            applySkyBox(
                new Texture2D[] { skyRight, skyLeft, skyUp, skyDown, skyFront, skyBack }
            );
        }
        else
        {
            DebugConsole.LogError($"SceneBuilder: Invalid textures for skybox");
        }

        if (environment.watermarkTexture_index >= 0 &&
            environment.watermarkTexture_index < textures.Count)
        {
            TextureMem texMem = textures[environment.watermarkTexture_index];
            texMem.isLightMap = true;
            if (texMem.LoadAndCreate())
            {
                Singleton<Watermark>.Instance.PlaceWatermark(texMem.instance);
            }
        }
        else
        {
            Singleton<Watermark>.Instance.RemoveWatermark();
        }

        // Defaults used when the project has no home view point or reading it throws.
        var position = new Vector3(0f, 0f, 0f);
        var forward = new Vector3(1f, 0f, 0f);
        var up = new Vector3(0f, 1f, 0f);

        ralveto.Project.ViewPoint viewPoint = project.HomeViewPoint;
        if (viewPoint != null)
        {
            try
            {
                var cameraTransform = viewPoint.Camera;
                position = cameraTransform.Position.toUnity2();
                forward = cameraTransform.Forward.toUnity2();
                up = cameraTransform.Up.toUnity2();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

        }
        UnityHelpers.SetCameraTransformation(position, forward, up, false);
        UnityHelpers.FierOnCameraWasInitialized(position, forward, up);

        Light light = Sun;
        if (light == null)
        {
            Debug.LogWarning("SceneBuilder: Can't find/create sun light!");
            return;
        }

        Scene seceneVimRoot = Scene.vimRoot;
        seceneVimRoot.LightingType = environment.type;

        // Only Advanced lighting maps to FullLight; every other type is Ambient.
        lightingType = vim.EnvironmentDef.LightingType.Advanced == environment.type ? "FullLight" : "Ambient";
        light.type = LightType.Directional;
        weather.Sun sun = new weather.Sun(environment.latitude, environment.month, environment.day,
            environment.hour, environment.minutes, environment.rotation);
        light.color = sun.Color;
        light.intensity = sun.Bright * 0.5f;
        // The light faces along the direction from the sun; envFromSun keeps a normalized copy of
        // that direction.
        light.transform.rotation = Quaternion.LookRotation(sun.FromSun);
        envFromSun = sun.FromSun;
        envFromSun.Normalize();

        // Color times float scales all four channels, so sun.Ambient of 0.3 gives (0.3, 0.3, 0.3,
        // 0.3).
        RenderSettings.ambientLight = Color.white * sun.Ambient;
        tryStartSketch(project);
        var settings = Singleton<SettingsService>.Instance.CurrentSettings;
        settings.RefreshRealTimeShadows();
    }

    private Material skyBoxMaterial = null;

    /// <summary>
    /// Needs exactly six indices, each inside textures, and loads each texture while checking,
    /// setting clamp wrapping so face borders do not wrap around. It stops at the first bad face,
    /// so faces already loaded stay loaded.
    /// </summary>
    private bool isValidSkyBox(List<int> sky_textures_index)
    {
        if (sky_textures_index == null || sky_textures_index.Count != 6)
            return false;
        for (int i = 0; i < 6; i++)
        {
            int skyTexIndex = sky_textures_index[i];
            if (skyTexIndex < 0 || skyTexIndex >= textures.Count)
                return false;
            TextureMem texMem = textures[skyTexIndex];
            if (!texMem.LoadAndCreate())
                return false;
            texMem.instance.wrapMode = TextureWrapMode.Clamp;
        }
        return true;
    }

    /// <summary>
    /// Builds a new skybox material on each call and sets it on RenderSettings; skyBoxMaterial
    /// keeps it so deleteSkyBox can destroy it. The parameter named textures hides the class field
    /// of the same name here.
    /// </summary>
    private void applySkyBox(Texture2D[] textures)
    {
        skyBoxMaterial = ralveto.MaterialBuilder.Instance.Build(ralveto.ShaderType.Skybox);
        skyBoxMaterial.SetTexture("_FrontTex", textures[(int)vim.EnvironmentDef.skybox_name.SkyBox_FRONT]);
        skyBoxMaterial.SetTexture("_BackTex", textures[(int)vim.EnvironmentDef.skybox_name.SkyBox_BACK]);
        skyBoxMaterial.SetTexture("_UpTex", textures[(int)vim.EnvironmentDef.skybox_name.SkyBox_UP]);
        skyBoxMaterial.SetTexture("_DownTex", textures[(int)vim.EnvironmentDef.skybox_name.SkyBox_DOWN]);
        skyBoxMaterial.SetTexture("_RightTex", textures[(int)vim.EnvironmentDef.skybox_name.SkyBox_RIGHT]);
        skyBoxMaterial.SetTexture("_LeftTex", textures[(int)vim.EnvironmentDef.skybox_name.SkyBox_LEFT]);
        RenderSettings.skybox = skyBoxMaterial;
        applyFog(textures);
    }

    // Use avarage pixel of slope towards horion as fog color
    private void applyFog(Texture2D[] textures)
    {
        // Uses the side faces only, skipping up and down, and averages each face's middle row.
        var sides = new int[] { (int)vim.EnvironmentDef.skybox_name.SkyBox_FRONT,
            (int)vim.EnvironmentDef.skybox_name.SkyBox_BACK,
            (int)vim.EnvironmentDef.skybox_name.SkyBox_RIGHT,
            (int)vim.EnvironmentDef.skybox_name.SkyBox_LEFT };
        Color fogColor = new Color(0, 0, 0, 0);
        for (int i = 0; i < sides.Length; ++i)
        {
            if (textures[sides[i]] == null) continue;
            var pixels = textures[sides[i]].GetPixels();
            var avarage = new Color(0, 0, 0, 0);
            // GetPixels returns rows one after another, so height/2 times width is the first pixel
            // of the middle row; a 512x512 face starts at 256*512 = 131072.
            var row = textures[sides[i]].height / 2 * textures[sides[i]].width;
            for (int j = 0; j < textures[sides[i]].width; ++j)
            {
                avarage += pixels[row + j];
            }
            avarage /= textures[sides[i]].width;
            fogColor += avarage;
        }
        fogColor /= sides.Length;
        RenderSettings.fogColor = fogColor;
    }

    /// <summary>
    /// Returns at once when no skybox material exists. The scene skybox is cleared only if it is
    /// still this material, the six textures are detached before the material is destroyed, and
    /// each in-range face texture has every use released by calling UnUse until Used is false.
    /// </summary>
    private void deleteSkyBox(List<int> sky_textures_index)
    {
        if (skyBoxMaterial == null)
            return;
        if (RenderSettings.skybox == skyBoxMaterial)
            RenderSettings.skybox = null;
        skyBoxMaterial.SetTexture("_FrontTex", null);
        skyBoxMaterial.SetTexture("_BackTex", null);
        skyBoxMaterial.SetTexture("_UpTex", null);
        skyBoxMaterial.SetTexture("_DownTex", null);
        skyBoxMaterial.SetTexture("_RightTex", null);
        skyBoxMaterial.SetTexture("_LeftTex", null);
        UnityEngine.Object.Destroy(skyBoxMaterial);
        skyBoxMaterial = null;
        for (int i = 0; i < 6; i++)
        {
            int skyTexIndex = sky_textures_index[i];
            if (skyTexIndex >= 0 && skyTexIndex < textures.Count)
            {
                TextureMem texMem = textures[skyTexIndex];
                while (texMem.Used())
                    texMem.UnUse();
            }
        }
    }

    /// <summary>
    /// Enables the edge detect effect on the main camera when the environment asks for sketch mode,
    /// using Sobel for thick lines and FastTriangles otherwise; with sketch mode off the effect is
    /// disabled and its mode left as it was.
    /// </summary>
    private void tryStartSketch(ralveto.Project project)
    {
        vim.EnvironmentDef environment = sceneDef.environment;
        EffectsService effects = getMainCamera().GetComponent<EffectsService>();
        if (effects.EdgeDetectEffectNormalsComponent != null)
        {
            effects.EdgeDetectEffectNormalsComponent.enabled = environment.sketchMode;
            if (environment.sketchMode)
                effects.EdgeDetectEffectNormalsComponent.mode = environment.sketchThickLine ?
                    EdgeDetectEffectNormals.EdgeDetectMode.Sobel : EdgeDetectEffectNormals.EdgeDetectMode.FastTriangles;
        }
    }

    /// <summary>
    /// Checks both the camera and the effects service for null before disabling the edge detect
    /// effect.
    /// </summary>
    private void stopSketch()
    {
        Camera cam = getMainCamera();
        if (cam != null)
        {
            EffectsService effects = cam.GetComponent<EffectsService>();
            if (effects != null && effects.EdgeDetectEffectNormalsComponent != null)
                effects.EdgeDetectEffectNormalsComponent.enabled = false;
        }
    }

    #region thread addition
    /// <summary>
    /// Wraps the buffer in CreateTextureArgs behind a GC handle whose address goes to
    /// SceneBuilder_RequestTexture with the texture index; the handle is freed as soon as that call
    /// returns.
    /// </summary>
    private void threadAddForLoadNativeTexture(TextureMem textureMem)
    {
        GCHandle a = SceneBuilder.GCHandleAlloc(new CreateTextureArgs { buf = textureMem.buffer });
        SceneBuilder_RequestTexture(textureMem.indx, SceneBuilder.GCHandleAddr(a));
        a.Free();
    }

    /// <summary>
    /// Drains native texture answers until the queue reports EMPTY, threadRun goes false, or an
    /// unknown code arrives, sleeping 5 ms on WAIT. Each OK answer names a texture index: a nonzero
    /// err marks that texture as failed and logs its blob path, otherwise the native pointer is
    /// stored on it. SB is used only to look up that path.
    /// </summary>
    private void threadWaitLoadingNativeTextures(SceneBuilder2 SB)
    {
        int indx_texture = 0;
        IntPtr native = IntPtr.Zero;
        int err = 0;
        while (true)
        {
            if (!threadRun)
                return;
            AnsferNativeTexture ret = SceneBuilder_GetAnsferTexture(ref indx_texture, ref native, ref err);
            TextureMem textureMem;
            switch (ret)
            {
                case AnsferNativeTexture.EMPTY:
                    return;
                case AnsferNativeTexture.WAIT:
                    Thread.Sleep(5);
                    continue;
                case AnsferNativeTexture.OK:
                    break;
                default:
                    Log.Write("SceneBuilder_GetAnsferTexture return unsupported code: {0}", (int)ret);
                    return;
            }
            textureMem = textures[indx_texture];
            if (err != 0)
            {
                textureMem.error = true;
                Log.Write("Can't create DXTtexture, blob: {0}, err:{1}", SB.getBlobPath(textureMem.def.storage.blob_index), err);
            }
            else
            {
                textureMem.native = native;
            }
        }
    }

    /// <summary>
    /// Returns a quantized BVH for RT-format definitions, and null for a null def, any other
    /// format, or any exception during loading. Under storage.UpdateMonitor it reads the header
    /// itself and hands node loading to the native side when streaming from the shared file;
    /// otherwise it deserializes the whole tree from the storage entry.
    /// </summary>
    private QuantizedBvh threadLoadTree(vim.TreeDef def)
    {
        if (def == null || def.format != vim.TreeDef.Format.RT)
            return null;

        try
        {
            lock (storage.UpdateMonitor)
            {
                if (enableNativeStreamming && getSharedFile(this, def.storage.blob_index, -1, out string sharedPath, out long basePos))
                {
                    QuantizedBvh bvh = new QuantizedBvh();
                    long indx = basePos + def.storage.offset;
                    sharedFileStream.Position = indx;
                    using (BinaryReaderNoClose stream = new BinaryReaderNoClose(sharedFileStream))
                    {
                        bvh.m_bvhAabbMin = new Vector3(stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle());
                        bvh.m_bvhAabbMax = new Vector3(stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle());
                        bvh.m_bvhQuantization = new Vector3(stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle());
                        bvh.m_bvhQuantizationInv = new Vector3(1f / bvh.m_bvhQuantization.x, 1f / bvh.m_bvhQuantization.y, 1f / bvh.m_bvhQuantization.z);
                        bvh.m_curNodeIndex = stream.ReadInt32();
                        // The header is nine floats and one int, 40 bytes, so the nodes get the
                        // entry length minus 40; m_curNodeIndex + 1 nodes of 16 bytes must fit.
                        // Example: a 1000-byte entry leaves 960 bytes, allowing index up to 59.
                        int lenNodes = (int)def.storage.lenght - 40;
                        if (bvh.m_curNodeIndex < 0 || (bvh.m_curNodeIndex + 1) * 16 > lenNodes)
                            throw new Exception("Error data of QuantizedBvh");
                        bvh.m_quantizedContiguousNodes = new QuantizedBvh.Node[bvh.m_curNodeIndex + 1];
                    }
                    GCHandle gcA = SceneBuilder.GCHandleAlloc(new LoadBvhNodesArgs { nodes = bvh.m_quantizedContiguousNodes });
                    // Native reading starts where the header reads left sharedFileStream, for the
                    // entry length minus the bytes read since indx, which is length minus 40.
                    bool ret = SceneBuilder_LoadBvhNodes(sharedFileStream.Handle, sharedFileStream.Position, (int)def.storage.lenght - (int)(sharedFileStream.Position - indx), SceneBuilder.GCHandleAddr(gcA));
                    gcA.Free();
                    if (!ret)
                        throw new Exception($"Error reading QuantizedBvh from file {sharedPath}");
                    return bvh;
                }
                else
                {
                    using (Stream fileStream = storage.OpenEntry(getBlobPath(def.storage.blob_index)))
                    {
                        fileStream.Position = def.storage.offset;
                        BinaryReader br = new BinaryReader(fileStream);
                        QuantizedBvh bvh = new QuantizedBvh();
                        bvh.DeSerialize(br, (int)def.storage.lenght);
                        return bvh;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Write("SceneBuilder thread load tree error: {0}", e.ToString());
            return null;
        }
    }

    /// <summary>
    /// Hands the object tree's reported nodes to setObjectBvhNodeIndex; returns when no object tree
    /// is loaded.
    /// </summary>
    private void threadScanObjects()
    {
        if (bvhObjects == null)
            return;
        bvhObjects.reportNodex(setObjectBvhNodeIndex);
    }

    private void threadScanObjectsCollider()
    {
        if (bvhColliders == null)
            return;
        bvhColliders.reportNodex(setObjectColliderBvhNodeIndex);
    }

    /// <summary>
    /// Starts a fresh visible map, loads each tree only when absent, then scans both so objects get
    /// their node indices. The scans tolerate a null tree, and any exception is logged and ends the
    /// step, leaving whatever trees were already assigned.
    /// </summary>
    private void threadStep0()
    {
        visibleMap = new HashMapExt();
        try
        {
            if (bvhObjects == null)
                bvhObjects = threadLoadTree(storage.sceneDef.tree_objects);
            if (bvhColliders == null)
                bvhColliders = threadLoadTree(storage.sceneDef.tree_colliders);
            threadScanObjects();
            threadScanObjectsCollider();
        }
        catch (Exception e)
        {
            Log.Write("SceneBuilder thread step0: {0}", e.ToString());
        }
    }

    /// <summary>
    /// Moves pending environment changes into the thread's own copies: each changed flag is cleared
    /// and the matching thread flag set, and the selected map is replaced by clear then putAll.
    /// </summary>
    private void threadShowModeGetEnv()
    {
        if (envShowMode_changed)
        {
            envShowMode_changed = false;
            threadShowMode_changed = true;
            threadShowMode = envShowMode;
        }
        if (envMapSelected_changed)
        {
            envMapSelected_changed = false;
            threadMapSelected_changed = true;
            threadMapSelected.clear();
            threadMapSelected.putAll(envMapSelected);
        }
    }

    /// <summary>
    /// Pulls an object that is not yet loaded out of every loading stage before breaking its load;
    /// loaded objects return at once. It drops the object from the loading and load lists, waits
    /// while the loader holds it, and returns if it is still not loaded. Otherwise it waits for it
    /// to leave preWorksList, removes it from worksList, waits while it is the work object, and
    /// calls LoadMeshBreak.
    /// </summary>
    private void threadRemoveFromQueues(ObjectMem obj)
    {
        if (obj.IsLoaded)
            return;

        lock (threadLoadingList)
        {
            threadLoadingList.Remove(obj);
        }
        lock (threadLoadList)
        {
            threadLoadList.Remove(obj);
        }

        while (threadLoadListObject == obj)
        {
            Thread.Sleep(1);
        }
        if (obj.IsNotLoaded)
            return;

        while (true)
        {
            lock (preWorksList)
            {
                if (preWorksList.Contains(obj))
                {
                    // Processes pending native texture answers, then checks again, sleeping 1 ms
                    // while the object is still listed; preWorksList stays locked the whole time.
                    threadLoad_WaitLoadingNativeTextures();
                    if (preWorksList.Contains(obj))
                        Thread.Sleep(1);
                    else
                        break;
                }
                else
                    break;
            }
        }
        lock (worksList)
        {
            worksList.Remove(obj);
        }
        while (workObject == obj)
        {
            Thread.Sleep(1);
        }
        obj.LoadMeshBreak(this);
    }

    /// <summary>
    /// Swaps an extended mesh back to the mesh it came from. Once the object has left all queues, a
    /// MeshMemExt is added to threadRemoveMeshList and its origin is used instead. Under renderLock
    /// the object becomes Loaded when the origin has a Unity mesh, or None otherwise, and points at
    /// the origin.
    /// </summary>
    private void threadRemoveMeshExt(ObjectMem obj)
    {
        threadRemoveFromQueues(obj);

        var mm = obj.meshMem;
        if (mm is MeshMemExt mme)
        {
            mm = mme.origin;
            threadRemoveMeshList.Add(mme);
        }

        bool haveUnityMesh = mm.instance.mesh != null;

        lock (renderLock)
        {
            obj.loadState = haveUnityMesh ? ObjectBaseMem.LoadState.Loaded : ObjectBaseMem.LoadState.None;
            obj.meshMem = mm;
        }

        if (obj.IsNotLoaded && haveUnityMesh)
        {
            lock (visibleMap)
            {
                visibleMap.put(obj, null);
            }
        }
    }
    #endregion thread
}
