/*
 * Runs the scene builder's background work in two loops. Each pass of the step loop copies camera
 * and environment state, frees memory from the visible set, and walks the object and collider BVHs
 * front to back; objects may also be tested against a software occlusion buffer. The walk fills
 * the render list and queues loads. A second loop takes the queued objects, loads them, and passes
 * each one to the works list or to a texture-wait list. Shared lists are guarded by locking the
 * lists themselves, and also by envLock, renderLock and strategy_lock_mem. The selection show mode
 * swaps object meshes for MeshMemExt wrappers and queues the replaced wrappers for removal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using amazon;
using amazon.lib;

using scene;
using vim;
using UnityEngine.UI;

public sealed partial class SceneBuilder2 : SceneBuilder
{
    /// <summary>
    /// Replaces an object's selection wrapper with a new one built over the same base mesh. If
    /// meshMem is already a MeshMemExt, the wrapper is unwrapped to its origin, so wrappers never
    /// nest. Its mesh instance is reused only when the object is loaded. The old wrapper goes to
    /// threadRemoveMeshList, which threadStepN hands to the render side at the end of the step.
    /// </summary>
    private void threadChangeMeshExt(ObjectMem obj, HashMapExt infoMap)
    {
        threadRemoveFromQueues(obj);
        MeshMem origin = obj.meshMem;
        Mesh ins = null;
        MeshMemExt ext = origin as MeshMemExt;
        if (ext != null)
        {
            origin = ext.origin;
            if (obj.IsLoaded)
                ins = ext.instance.mesh;
            threadRemoveMeshList.Add(ext);
        }
        ext = new MeshMemExt(obj, origin, ins, threadShowMode, infoMap);
        // The load state and meshMem are changed together under renderLock, so the render side
        // never sees the new wrapper with the old load state.
        lock (renderLock)
        {
            obj.loadState = ObjectBaseMem.LoadState.None;
            obj.meshMem = ext;
        }
    }

    /// <summary>
    /// Wraps an object's current mesh in a new MeshMemExt with no existing mesh instance. It is
    /// used for objects entering the selection for the first time, whose meshMem is expected to be
    /// the plain base mesh.
    /// </summary>
    private void threadAddMeshExt(ObjectMem obj, HashMapExt infoMap)
    {
        threadRemoveFromQueues(obj);
        MeshMemExt ext = new MeshMemExt(obj, obj.meshMem, null, threadShowMode, infoMap);
        lock (renderLock)
        {
            obj.loadState = ObjectBaseMem.LoadState.None;
            obj.meshMem = ext;
        }
    }

    /// <summary>
    /// Keeps the per-object selection wrappers in step with the show mode and the selected
    /// colliders. A mode change drops every wrapper and forces the selection to be rebuilt. A
    /// selection change builds a map from object to (collider to lods) and compares it with
    /// threadMapObjSelected. Objects that have left get their wrapper removed, objects whose set of
    /// colliders differs get it replaced, and new objects get one added.
    /// </summary>
    private void threadShowModeUpdate()
    {
        // Starts each step with an empty removal list; whatever this method adds is flushed to
        // removeMeshList near the end of threadStepN.
        threadRemoveMeshList.Clear();
        if (threadShowMode_changed)
        {
            threadShowMode_changed = false;
            threadMapSelected_changed = true;
            // Normal mode shows no selection, so the selected colliders are dropped as well as the
            // wrappers.
            if (threadShowMode == ShowMode.Normal)
            {
                threadMapSelected.clear();
            }
            HashMapExt.IEntry iter = threadMapObjSelected.nextEntry(null);
            while (iter != null)
            {
                ObjectMem obj = iter.getKey() as ObjectMem;
                threadRemoveMeshExt(obj);
                iter = threadMapObjSelected.nextEntry(iter);
            }
            threadMapObjSelected.clear();
        }
        if (threadMapSelected_changed)
        {
            threadMapSelected_changed = false;
            // In Normal mode the rebuild is skipped, so with the map emptied by a mode change no
            // wrappers are added back.
            if (threadShowMode != ShowMode.Normal)
            {
                HashMapExt mapNewSelected = new HashMapExt();           // Map<ObjectMem, Map<ObjectColliderMem>>
                HashMapExt.IEntry iter = threadMapSelected.nextEntry(null);
                while (iter != null)
                {
                    ObjectColliderMem collider = iter.getKey() as ObjectColliderMem;
                    ObjectColliderDefExt colliderExt = null;
                    // Colliders without an ext record or without baked mesh info add nothing to
                    // the new selection.
                    if (scene.HierarchyLoader.Instance.GetExt(collider.ext_offset_div4, out colliderExt) && colliderExt.baked_mesh_info != null)
                    {
                        foreach (var m in colliderExt.baked_mesh_info)
                        {
                            // Only entries with at least one lod, whose object_index falls inside
                            // objectsList, count. For example, an index of -1 or one equal to
                            // objectsList.Count is ignored.
                            if (m.lods != null && m.lods.Count >= 1)
                            {
                                int i = m.object_index;
                                if (i >= 0 && i < objectsList.Count)
                                {
                                    ObjectMem obj = objectsList[i];
                                    HashMapExt map = mapNewSelected.get(obj) as HashMapExt;
                                    if (map == null)
                                    {
                                        map = new HashMapExt();
                                        mapNewSelected.put(obj, map);
                                    }
                                    map.put(collider, m.lods);
                                }
                            }
                        }
                    }
                    iter = threadMapSelected.nextEntry(iter);
                }

                // Changes are gathered into lists first and applied after the loop, so
                // threadMapObjSelected is not modified while it is being iterated.
                List<ObjectMem> lstToDelExt = new List<ObjectMem>();     // objects,       which should  be removed from threadMapObjSelected and MeshMemExt applied   ( objVis && ObjectCollider visible )
                List<ObjectMem> lstToUpdExt = new List<ObjectMem>();     // objects,       which should  be changed
                iter = threadMapObjSelected.nextEntry(null);
                while (iter != null)
                {
                    ObjectMem mem = iter.getKey() as ObjectMem;
                    if (!mapNewSelected.containsKey(mem))
                    {
                        lstToDelExt.Add(mem);
                    }
                    else
                    {
                        HashMapExt map = mapNewSelected.get(mem) as HashMapExt;
                        HashMapExt oldmap = iter.getValue() as HashMapExt;
                        // Equality compares only the key sets of collider maps, not the lod
                        // values. Old {c1, c2} against new {c1, c3} has equal sizes, but c3 is
                        // missing from the old map, so the object is updated.
                        bool isequal = true;
                        if (oldmap.size() != map.size())
                        {
                            isequal = false;
                        }
                        else
                        {
                            HashMapExt.IEntry iter1 = map.nextEntry(null);
                            while (iter1 != null)
                            {
                                if (!oldmap.containsKey(iter1.getKey()))
                                {
                                    isequal = false;
                                    break;
                                }
                                iter1 = map.nextEntry(iter1);
                            }
                        }
                        if (!isequal)
                        {
                            lstToUpdExt.Add(mem);
                        }
                    }                       
                    iter = threadMapObjSelected.nextEntry(iter);
                }
                foreach (ObjectMem mem in lstToDelExt)
                {
                    threadMapObjSelected.remove(mem);
                    threadRemoveMeshExt(mem);
                }
                foreach (ObjectMem mem in lstToUpdExt)
                {
                    HashMapExt newMemVal = mapNewSelected.get(mem) as HashMapExt;
                    threadMapObjSelected.put(mem, newMemVal);
                    threadChangeMeshExt(mem, newMemVal);
                }
                // Objects that are in the new map but not yet in threadMapObjSelected are new.
                // Updated objects were already put back in the previous loop, so they are not
                // added twice.
                iter = mapNewSelected.nextEntry(null);
                while (iter != null)
                {
                    ObjectMem newMem = iter.getKey() as ObjectMem;
                    if (!threadMapObjSelected.containsKey(newMem))
                    {
                        HashMapExt newMemVal = iter.getValue() as HashMapExt;
                        threadMapObjSelected.put(newMem, newMemVal);
                        threadAddMeshExt(newMem, newMemVal);
                    }
                    iter = mapNewSelected.nextEntry(iter);
                }
            }
        }
    }

    // ******************************************** occlusion culling ********************************************
    private void threadMOC_storeMatrix(Matrix4x4 m)
    {
        // Copies the matrix column by column into the pinned float array: element (row r, column
        // c) lands at index c*4 + r. For example, m.m01 goes to p[4]. The buffer is shared, so
        // each store must be consumed by its native Set call before the next store overwrites it.
        float[] p = _MOC_Matrix4x4_ArgsP;
        p[ 0] = m.m00; p[ 1] = m.m10; p[ 2] = m.m20; p[ 3] = m.m30;
        p[ 4] = m.m01; p[ 5] = m.m11; p[ 6] = m.m21; p[ 7] = m.m31;
        p[ 8] = m.m02; p[ 9] = m.m12; p[10] = m.m22; p[11] = m.m32;
        p[12] = m.m03; p[13] = m.m13; p[14] = m.m23; p[15] = m.m33;
    }

    /// <summary>
    /// Prepares the occlusion buffer for one frame and returns whether it may be used. It returns
    /// false when mesh file maps are not in use, when occlusion is disabled for this step or in the
    /// settings, or when the native buffer could not be created. On success it clears the buffer
    /// and uploads the view-projection matrix, the near plane and the clip planes.
    /// </summary>
    private bool threadMOC_StartFrame()
    {
        if (!fileMap_isMeshUsed || !threadMOC_enabled || !SettingsService.Instance.CurrentSettings.IsOcclusionCullingEnabled)
        {
            threadMOC_use = false;
            return false;
        }

        // The argument block is pinned once and kept, so its address stays valid across every
        // native call that reads the matrix.
        if (!_MOC_Matrix4x4_HandleInited)
        {
            _MOC_Matrix4x4_Args.floats = _MOC_Matrix4x4_ArgsP;
            _MOC_Matrix4x4_Handle = GCHandle.Alloc(_MOC_Matrix4x4_Args, GCHandleType.Pinned);
            _MOC_Matrix4x4_HandleInited = true;
        }

        if (!threadMOC_created)
        {
            // The native buffer is sized for the largest lod-0 vertex count and the largest
            // single-surface index count over all meshes. For example, lods with 300 and 1200
            // vertices and surfaces with 900 and 3000 indices give Create(1200, 3000).
            int verticesCount = 0;
            int indicesMaxCount = 0;
            foreach (MeshMem m in this.meshes)
            {
                vim.LodDef ld = m.def.lods[0];
                if(verticesCount < ld.verticesCount)
                    verticesCount = ld.verticesCount;
                foreach (vim.SurfaceDef sd in ld.surfaces)
                {
                    if (indicesMaxCount < sd.indicesCount)
                        indicesMaxCount = sd.indicesCount;
                }
            }
            if (SceneBuilder_MOC_Create(verticesCount, indicesMaxCount))
            {
                SceneBuilder_MOC_SetResolution(640, 480);
                threadMOC_created = true;
            }
        }

        // If creation failed, it is tried again on the next frame, because threadMOC_created stays
        // false.
        if (!threadMOC_created)
        {
            return false;
        }

        threadMOC_use = true; 
        SceneBuilder_MOC_ClearBuffer();
        threadMOC_storeMatrix(threadVPMatrix);
        SceneBuilder_MOC_SetVPMatrix(_MOC_Matrix4x4_Handle.AddrOfPinnedObject());
        SceneBuilder_MOC_SetNearClipPlane(thread_nearClipPlane);
        
        // The extra clip planes are read from slot 6 onward, because slots 0 to 5 of the same
        // array hold the frustum planes that threadStepN copies in. The array identity picks
        // between none, one and six planes.
        if (threadFrustumPlanesClip == null)
            SceneBuilder_MOC_SetClipPlanes(0);
        else if (threadFrustumPlanesClip == threadFrustumPlanesClip1)
        {
            SceneBuilder_MOC_SetClipPlanes(1);
            Plane p = threadFrustumPlanesClip[6];
            SceneBuilder_MOC_SetClipPlane(0, p.normal.x, p.normal.y, p.normal.z, p.distance);
        }
        else if (threadFrustumPlanesClip == threadFrustumPlanesClip6)
        {
            SceneBuilder_MOC_SetClipPlanes(6);
            for (int i = 0; i < 6; i++)
            {
                Plane p = threadFrustumPlanesClip[6 + i];
                SceneBuilder_MOC_SetClipPlane(i, p.normal.x, p.normal.y, p.normal.z, p.distance);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns false only when no surface gave a reason to keep the object; the caller then drops
    /// it from the render list. Opaque and cutout surfaces set the result to true without being
    /// rasterized. Other surfaces are drawn with the object's MVP matrix, and any draw that returns
    /// 0 sets the result to true. A missing file map or a failed vertex upload returns true, so the
    /// object stays visible.
    /// </summary>
    private bool threadMOC_render(ObjectMem obj)
    {
        bool canOcclusion = false;
        bool isInited = false;

        vim.LodDef ld = obj.meshMem.def.lods[0];
        int faceIndex = 0;
        for (int i = 0; i < ld.surfaces.Count; i++)
        {
            vim.SurfaceDef sd = ld.surfaces[i];
            MaterialMem mm = obj.materialsMem[i];
            switch (mm.def.materialType)
            {
                case vim.MaterialDef.MaterialType.Opaque:
                case vim.MaterialDef.MaterialType.CutoutMaterial:
                case vim.MaterialDef.MaterialType.CutoutMaterial2T:
                    canOcclusion = true;
                    break;
                default:
                    // The MVP matrix and the vertex data are uploaded once per object, on the
                    // first surface that is rasterized, then shared by its later surfaces.
                    if (!isInited)
                    {
                        isInited = true;
                        Matrix4x4 m = threadVPMatrix * obj.instanceMatrix;
                        threadMOC_storeMatrix(m);
                        SceneBuilder_MOC_SetMVPMatrix(_MOC_Matrix4x4_Handle.AddrOfPinnedObject());
                        FileMap fm = FileMap_Get(ld.storage.blob_index);
                        if (fm == null)
                            return true;
                        if (!SceneBuilder_MOC_SetVertices(fm.basePtr, (uint)(fm.baseOffset + (ulong)ld.storage.offset), (int)ld.storage.lenght, (int)ld.format, ld.verticesCount, ld.exist))
                            return true;
                    }
                    if (SceneBuilder_MOC_RenderSurface(faceIndex, sd.indicesCount) == 0)
                    {
                        canOcclusion = true;
                    }
                    break;
            }
            // Surfaces lie back to back in one index range. With surfaces of 36 and 60 indices,
            // the second is drawn starting at index 36.
            faceIndex += sd.indicesCount;
        }
        return canOcclusion;
    }

    /// <summary>
    /// Frees the native occlusion buffer and clears both flags, so a later threadMOC_StartFrame
    /// would create it again.
    /// </summary>
    private void threadMOC_Destroy()
    {
        if (threadMOC_created)
        {
            threadMOC_created = false;
            threadMOC_use = false;
            SceneBuilder_MOC_Destroy();
        }
    }
    // ******************************************** occlusion culling ********************************************

    private void threadLoad_WaitLoadingNativeTextures()
    {
        // Moves objects from preWorksList to worksList once their native textures are ready. It
        // stops at the first object whose textures are still being created, so the order of
        // preWorksList is kept.
        lock (preWorksList)
        {
            // !!! кол-во элементов preWorksList небольшое , тест реального устройства показал, что блокирзовка и проверка списка малым
            //     кол-вом элементов - 1мсек ( почему??? 1 тик потока )
            if (preWorksList.Count == 0)
                return;

            threadWaitLoadingNativeTextures(this);

            lock (worksList)
            {
                while (true)
                {
                    ObjectBaseMem obj = preWorksList.Peek();
                    if (obj == null)
                        return;
                    if ((obj as ObjectMem).ExistTextureNativeCreated() || !(obj as ObjectMem).ExistTextureNativeCreating())     // если создались или неизвестно когда создадутся
                    {
                        // Takes the peeked head off preWorksList. Objects with created textures,
                        // or with no texture creation in progress, go to the end of worksList for
                        // the main-thread stage.
                        preWorksList.First();     // obj == _preWorksList.first();
                        obj.loadState = ObjectBaseMem.LoadState.LoadingMain;
                        worksList.AddLast(obj);
                        continue;
                    }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Load loop for the loader thread. It takes one object at a time, first from threadLoadingList
    /// and then from threadLoadList, loads it, and hands it on. New items are taken only while
    /// memory is below the red and buffer limits and no low-memory warning is active. The loop ends
    /// when threadRun is cleared, and threadLoadingActive is reset even if an exception escapes.
    /// </summary>
    private void threadLoadLoop()
    {
        int firstTime = Environment.TickCount;
        threadLoadingActive = true;

        try
        {
            threadLoadListObject = null;
            while (threadRun)
            {
                // About every 100 ms the texture-wait list is checked, independent of whether any
                // load work is pending.
                if (SceneBuilder.DeltaTicks(Environment.TickCount, firstTime) > 100)
                {
                    firstTime = Environment.TickCount;
                    threadLoad_WaitLoadingNativeTextures();
                }

                if (!strategyMemCurGtRed && (strategy_cur_mem_buf <= SceneBuilder.strategy_max_mem_buf) && !strategy_LowMemoryWarning_activated)
                {
                    lock (threadLoadingList)
                    {
                        threadLoadListObject = threadLoadingList.First();
                    }
                    if (threadLoadListObject == null)
                    {
                        lock (threadLoadList)
                        {
                            threadLoadListObject = threadLoadList.First();
                        }
                    }
                }

                if (threadLoadListObject == null)
                {
                    // With nothing to load, the loop waits up to 100 ms for threadLoadLoopAdd's
                    // signal before checking again.
                    threadLoadListEvent.WaitOne(100);
                    if (!threadRun)
                        break;
                }

                while (threadLoadListObject != null)
                {
                    if (threadLoadListObject is ObjectMem)
                    {
                        ObjectMem mem = threadLoadListObject as ObjectMem;
                        bool addToVis = false;
                        // Only objects in the NotLoaded state are marked LoadingThread, gain a
                        // use, and are later added to visibleMap. An object already LoadingThread
                        // is loaded again without being added a second time.
                        if (mem.IsNotLoaded)
                        {
                            mem.loadState = ObjectBaseMem.LoadState.LoadingThread;
                            mem.Use();
                            addToVis = true;
                        }
                        if (mem.IsLoadingThread)
                        {
                            mem.Load(this);
                            if (addToVis)
                            {
                                lock (visibleMap)
                                {
                                    visibleMap.put(mem, null);
                                }
                            }
                            // Objects whose native textures are still being created wait in
                            // preWorksList, and threadLoad_WaitLoadingNativeTextures moves them on
                            // later.
                            if (mem.ExistTextureNativeCreating())
                            {
                                mem.loadState = ObjectBaseMem.LoadState.LoadingTexture;
                                lock (preWorksList)
                                {
                                    preWorksList.AddLast(mem);
                                }
                                threadLoadListObject = null;
                                continue;
                            }
                            lock (worksList)
                            {
                                // Under memory pressure a freshly loaded object is sent straight
                                // to unloading, at the head of worksList so that this runs first.
                                // Otherwise it is queued at the tail for the main-thread stage.
                                if (strategyMemCurGtMax || strategy_LowMemoryWarning_activated)
                                {
                                    mem.loadState = ObjectBaseMem.LoadState.Unloading;
                                    worksList.AddFirst(mem);
                                }
                                else
                                {
                                    mem.loadState = ObjectBaseMem.LoadState.LoadingMain;
                                    worksList.AddLast(mem);
                                }
                            }
                        }
                    }
                    else // if (threadLoadListObject is ObjectColliderMem)
                    {
                        ObjectColliderMem mem = threadLoadListObject as ObjectColliderMem;
                        if (mem.IsNotLoaded)
                        {
                            mem.Load(this);
                            lock (visibleMap)
                            {
                                visibleMap.put(mem, null);
                            }
                        }
                    }
                    // Clearing the field ends the inner loop, so each pass handles exactly one
                    // object.
                    threadLoadListObject = null;
                }
            }
        }
        catch (Exception e)
        {
            Log.Write(e.ToString());
        }
        finally
        {
            threadLoadingActive = false;
        }
    }

    /// <summary>
    /// Queues an object for loading and wakes the loader. The first call after threadStepN sets
    /// threadLoadListReset empties the old queue, so only objects found in the current walk stay
    /// pending. A null argument just applies the reset and signals.
    /// </summary>
    private void threadLoadLoopAdd(ObjectBaseMem obj = null)
    {
        lock (threadLoadList) // multithread access
        {
            if (threadLoadListReset)
            {
                threadLoadListReset = false;
                threadLoadList.Clear();
            }
            if (obj != null)
            {
                threadLoadList.AddLast(obj);
            }
        }
        threadLoadListEvent.Set();
    }

    /// <summary>
    /// Unloads a collider at once on this thread. Colliders that are not loaded are left unchanged.
    /// </summary>
    private void threadRemoveCollider(ObjectColliderMem obj)
    {
        if (obj.IsLoaded)
        {
            obj.loadState = ObjectBaseMem.LoadState.None;
            obj.colliderMem.UnUse(this);
            lock (visibleMap)
            {
                visibleMap.remove(obj);
            }
        }
    }

    /// <summary>
    /// Marks a loaded object Unloading, drops it from visibleMap, and puts it at the head of
    /// worksList. This way its release runs before any pending loads; objects that are not loaded
    /// are ignored.
    /// </summary>
    private void threadAddWorkRemoveObject(ObjectMem objectMem)
    {
        if (objectMem.IsLoaded)
        {
            objectMem.loadState = ObjectBaseMem.LoadState.Unloading;
            lock (visibleMap)
            {
                visibleMap.remove(objectMem);
            }
            lock (worksList)
            {
                worksList.AddFirst(objectMem);
            }
        }
    }

    /// <summary>
    /// Frees memory by unloading visible-map entries until about remove_mem has been reclaimed.
    /// Loaded entries that are not visible in the current tick are given a priority of squared AABB
    /// size over squared distance to the camera. For example, a size of (2,2,1) and a center offset
    /// of (3,0,4) give 9/25 = 0.36. The loop depends on the unload calls raising
    /// strategy_cur_check_frustum_mem, and ends at remove_mem or when the queue is empty.
    /// </summary>
    private void threadVisibleMapGC(long remove_mem)
    {
        // соберем данные для gc
        lock (visibleMap) // multithread access
        {
            HashMapExt.IEntry iter = visibleMap.nextEntryNoCheck(null);
            while (iter != null)
            {
                ObjectBaseMem obj = iter.getKey() as ObjectBaseMem;
                // The iterator is advanced before the entry is used, because the removal below
                // deletes that entry from visibleMap. The nested lock on the same map is allowed
                // because C# monitors are reentrant.
                iter = visibleMap.nextEntryNoCheck(iter);

                if (obj == null || !obj.IsLoaded)
                    continue;

                if (obj.strategy_tick == strategy_cur_tick)
                {
                    //  если сейчас в области видимости, то пропустим
                    bool sharedVisibilityTest = false;
                    if (obj.IsVisible(out sharedVisibilityTest, true))
                        continue;
                }

                Vector3 aabb_min, aabb_max;
                if (!obj.GetAABB(out aabb_min, out aabb_max))
                {
                    continue;
                }
                Vector3 aabb_size = aabb_max - aabb_min;
                float aabb_size2 = aabb_size.sqrMagnitude;

                Vector3 aabb_center = (aabb_max + aabb_min) * 0.5f;
                Vector3 aabb_center_to_cam = aabb_center - thread_camPos;
                float aabb_dist2 = aabb_center_to_cam.sqrMagnitude;
                // A camera at the exact AABB center would make the distance zero; using 1 instead
                // avoids division by zero.
                if (aabb_dist2 == 0)
                    aabb_dist2 = 1;

                // priority: как меньше - тем важнее
                thread_priorityStackGC.Enqueue(new PriorityQueueGC.Item()
                {
                    obj = obj,
                    priority = aabb_size2 / aabb_dist2
                });
            }
        }

        strategy_cur_check_frustum_mem = 0;
        while (thread_priorityStackGC.Count > 0 && strategy_cur_check_frustum_mem < remove_mem)
        {
            var sp = thread_priorityStackGC.Dequeue();

            ObjectBaseMem obj = sp.obj;
            if (obj is ObjectMem)
            {
                threadAddWorkRemoveObject(obj as ObjectMem);
                (obj as ObjectMem).MemCheck(this, true);
            }
            else // if (obj is ObjectColliderMem)
            {
                threadRemoveCollider(obj as ObjectColliderMem);
                (obj as ObjectColliderMem).MemCheck(this);
            }
        }
        // The queue is cleared so that entries left over when the limit was reached do not carry
        // into the next call.
        thread_priorityStackGC.Clear();
    }

    /// <summary>
    /// Unloads every visible-map entry not yet stamped this tick whose AABB lies wholly outside a
    /// cube around the camera. For example, with the camera at the origin and thread_maxDistance
    /// 100, an AABB with min.x 150 fails areaMax.x &lt; aabb_min.x and is removed. Entries are
    /// stamped first, so each is checked once per tick.
    /// </summary>
    private void threadVisibleMapRemoveOutArea()
    {
        // соберем данные для gc
        Vector3 areaMin = new Vector3(thread_camPos.x - thread_maxDistance, thread_camPos.y - thread_maxDistance, thread_camPos.z - thread_maxDistance);
        Vector3 areaMax = new Vector3(thread_camPos.x + thread_maxDistance, thread_camPos.y + thread_maxDistance, thread_camPos.z + thread_maxDistance);
        lock (visibleMap) // multithread access
        {
            HashMapExt.IEntry iter = visibleMap.nextEntryNoCheck(null);
            while (iter != null)
            {
                ObjectBaseMem obj = iter.getKey() as ObjectBaseMem;
                iter = visibleMap.nextEntryNoCheck(iter);

                if (obj == null || obj.strategy_tick == strategy_cur_tick)
                    continue;
                obj.strategy_tick = strategy_cur_tick;

                Vector3 aabb_min, aabb_max;
                if (!obj.GetAABB(out aabb_min, out aabb_max))
                    continue;
                // This is the separating test. It is true when the AABB lies outside
                // the cube of half-size thread_maxDistance around the camera.
                if (((areaMin.x > aabb_max.x) | (areaMax.x < aabb_min.x) |
                    (areaMin.y > aabb_max.y) | (areaMax.y < aabb_min.y) |
                    (areaMin.z > aabb_max.z) | (areaMax.z < aabb_min.z)))
                {
                    if (obj is ObjectMem)
                    {
                        threadAddWorkRemoveObject(obj as ObjectMem);
                    }
                    else // if (obj is ObjectColliderMem)
                    {
                        threadRemoveCollider(obj as ObjectColliderMem);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unloads every visible-map entry that was not stamped with the current tick, and stamps it,
    /// so each is handled once.
    /// </summary>
    private void threadVisibleMapRemoveUnused()
    {
        lock (visibleMap) // multithread access
        {
            HashMapExt.IEntry iter = visibleMap.nextEntryNoCheck(null);
            while (iter != null)
            {
                ObjectBaseMem obj = iter.getKey() as ObjectBaseMem;
                iter = visibleMap.nextEntryNoCheck(iter);

                if (obj == null || obj.strategy_tick == strategy_cur_tick)
                    continue;
                obj.strategy_tick = strategy_cur_tick;
                if (obj is ObjectMem)
                {
                    threadAddWorkRemoveObject(obj as ObjectMem);
                }
                else // if (obj is ObjectColliderMem)
                {
                    threadRemoveCollider(obj as ObjectColliderMem);
                }
            }
        }
    }

    /// <summary>
    /// BVH visitor for one collider. The collider index is packed into two values, with subPart in
    /// the high 16 bits; subPart 1 and triangle 5 give 65541. Out-of-range, failed or
    /// already-visited colliders are skipped. Visible colliders that are not loaded are queued for
    /// loading. It returns false only to stop the walk once threadRun is cleared.
    /// </summary>
    private bool threadBvhFuncCollider(System.Object context, int subPart, int triangleIndex)
    {
        if (!threadRun)
            return false;

        int colliderIndex = (subPart << 16) | triangleIndex;
        if ((colliderIndex < 0) || (colliderIndex >= objectsColliderList.Count))
            return true;
        ObjectColliderMem collider = objectsColliderList[colliderIndex];

        if (collider.error) return true;

        // The per-tick stamp makes sure each collider is handled once, even if several walks reach
        // it in the same step.
        if (collider.strategy_tick == strategy_cur_tick)
            return true;

        collider.strategy_tick = strategy_cur_tick;

        if (collider.IsVisible(true))
        {
            if (collider.IsNotLoaded)
            {
                threadLoadLoopAdd(collider);
            }
        }

        return true;
    }

    void threadBvhCallbackCollider(int subPart, int triangleIndex)
    {
        threadBvhFuncCollider(null, subPart, triangleIndex);            // если делегат создавать, то в нем будут лишние действия по упаковке и распаковке параметров и потребуется лишняя память, что приведет к разным spikes
    }

    // ProcessVisibleObject
    private bool threadBvhFuncObject(System.Object context, int subPart, int triangleIndex)
    {
        // true - to continue with the next ray triangle intersection
        // false - to terminate the walk
        if (!threadRun)
            return false;

        // The walk stops once strategy_cur_check_frustum_mem reaches the frame budget,
        // strategy_max_frustum_mem.
        if (strategy_cur_check_frustum_mem >= strategy_max_frustum_mem)
            return false;

        // Same packing as in threadBvhFuncCollider: subPart gives the high 16 bits and
        // triangleIndex the low bits of the objectsList index.
        int index = (subPart << 16) | triangleIndex;
        if ((index < 0) || (index >= objectsList.Count))
            return true;
        ObjectMem objectMem = objectsList[index];

        if (objectMem.error) return true;

        if (objectMem.strategy_tick == strategy_cur_tick)
            return true;

        objectMem.strategy_tick = strategy_cur_tick;

        bool sharedVisibilityTest = false;
        if (objectMem.IsVisible(out sharedVisibilityTest, true))
        {
            // Only loaded, non-water objects with a plain base mesh and no shared visibility
            // result are tested against the occlusion buffer. Objects it rejects are skipped
            // without being added to the render list or queued for loading.
            if (threadMOC_use && objectMem.IsLoaded && !sharedVisibilityTest && !objectMem.IsWater && !(objectMem.meshMem is MeshMemExt))
            {
                if (!threadMOC_render(objectMem))
                    return true;
            }

            renderListThread.Add(objectMem);

            objectMem.MemCheck(this, true);

            if (objectMem.IsNotLoaded)
            {
                threadLoadLoopAdd(objectMem);
            }

            // ! это нельзя выносить вне _visibilityTest.Test() !
            //   Только после полного обхода всего дерева в renderListThread.Add необходимо сортировать .
            //   Если вызывать после возврата false, то потеряется большая часть объектов
            if (objectMem.IsLoaded)
            {
                // After a wakeup, the walk is cut short once more than twice updateObjects loaded
                // objects have been visited. With updateObjects at 50, it stops at the 101st.
                threadWalkObjects++;
                if (threadWakeuped && threadWalkObjects > updateObjects * 2)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /** Оценивает "размер" (дистанцию) одного пикселя данной камеры, 
    *   на удаленности, равной ее far clip плоскости.
    *   Затем по известной проекции - размеру (для камеры под прямым углом) 
    *   или угловому размеру (для перспективной проекции)
    *   вычисляет размер объекта в пикселях.
    *   Порог определет, на каком объекте мы останавливаем дальнейший обход дерева
    */
    private float computeLimitPriority(Camera cam)
    {
        // Returns the inverse square of the size, at distance 1, of a span of th = 2 pixels. For
        // an orthographic camera with size 5 and height 1000 px: d = 2*5*2/1000 = 0.02, giving
        // 1/0.0004 = 2500. For a perspective camera the field of view in degrees is scaled by
        // th/(180*pixelHeight).
        float th = 2;
        if (cam.orthographic)
        {
            float d = 2f * cam.orthographicSize * th / cam.pixelHeight;
            float sq = d * d;
            return 1f / sq;
        }
        else
        {
            float s = cam.fieldOfView * th / (180.0f * cam.pixelHeight);
            float sq = s * s;
            return 1f / sq;
        }
    }

    private void threadWakeup()
    {
        // Releases a waiting threadStepN. The flag tells the walk it may stop early after 2 ×
        // updateObjects loaded objects.
        threadEvent.Set();
        threadWakeuped = true;
    }

    /// <summary>
    /// Runs one pass of the scene thread. It waits for a wakeup only while memory is below the red
    /// level. It then snapshots the environment under envLock and frees memory down to the maximum.
    /// Next it rebuilds the selection wrappers, walks the BVHs to fill renderListThread and queue
    /// loads, and frees memory again down to the green level. Finally it publishes the render list
    /// and any mesh wrappers to remove.
    /// </summary>
    private void threadStepN()
    {
        try
        {
            if (strategy_cur_mem < strategy_red_mem)
            {
                threadEvent.WaitOne();
                threadWakeuped = false;
            }
            
            if (!threadRun)
                return;

            strategyUpdate();

            Plane[] frustumPlanes;
            Plane[] boxPlanes = null;
            Plane[] planesForShadows = null;	//Самолетики для для теневых объектов
            bool detectCollisions;
            float envNear;
            float envFar;
            float envShadowDist;
            bool renderAllAroundLoc;

            // All camera and environment fields are copied under envLock, so the rest of the step
            // works on one consistent snapshot while the main thread keeps updating the env
            // fields.
            lock (envLock)
            {
                _renderListCameraPosition = envCameraLastPosition;
                _renderListCameraRotation = envCameraLastRotation;

                thread_cameraOrtho = envCameraOrtho;
                thread_camPos = envCameraPos;
                threadLimitPriority = envLimitPriority;

                thread_nearClipPlane = envNearClipPlane;

                if (envFrustumPlanesClip != null)
                {
                    // The extra clip planes are copied to slots 6 and up of the preallocated
                    // arrays. Slots 0 to 5 are filled with the frustum planes later in this step,
                    // so the walkers and the occlusion setup see a single plane list.
                    if (envFrustumPlanesClip.Length == 6)
                    {
                        threadFrustumPlanesClip = threadFrustumPlanesClip6;
                        for (int i = 0; i < 6; i++)
                            threadFrustumPlanesClip6[6 + i] = envFrustumPlanesClip[i];
                    }
                    else // if (envFrustumPlanesClip.Length == 1)
                    {
                        threadFrustumPlanesClip = threadFrustumPlanesClip1;
                        threadFrustumPlanesClip1[6] = envFrustumPlanesClip[0];
                    }
                }
                else
                {
                    threadFrustumPlanesClip = null;
                }
                frustumPlanes = envFrustumPlanes;
                envNear = envNearClipPlane;
                envFar = envFarClipPlane;
                envShadowDist = envShadowClipPlane;
                detectCollisions = envCollisionsDetector;
                boxPlanes = envBoxPlanes;

                threadShowModeGetEnv();
                threadVPMatrix = envVPMatrix;       // только если нет TAA и др. shader effects

                renderAllAroundLoc = renderAllAround;
            }

            // ------------------------------ окружение -------------------------------

            if (frustumPlanes == null)
                return;

            // нормализовать plane-ы
            foreach (Plane planeForNormalize in frustumPlanes)
            {
                Vector3 normalPlane = planeForNormalize.normal;
                normalPlane.Normalize();
            }

            if (envShadowDist > envNear)
            {
                planesForShadows = makePlanesForShadows(frustumPlanes, envNear, envShadowDist, thread_camPos, envFromSun);
            }

            // The occlusion buffer is used only when no shadow-caster plane set was built, since
            // shadow casters can be out of view and must not be culled against the view depth.
            threadMOC_enabled = (planesForShadows == null);
            threadMOC_use = false;

            // -------------------------------------------------------------
            if (threadFrustumPlanesClip != null)
            {
                // The frustum planes are put ahead of the clip planes, and that combined array
                // replaces frustumPlanes for every walker below.
                for (int i = 0; i < 6; i++)
                    threadFrustumPlanesClip[i] = frustumPlanes[i];
                frustumPlanes = threadFrustumPlanesClip;
            }
            thread_maxDistance = envFar;

            long remove_mem = 0;
            lock (strategy_lock_mem)
            {
                remove_mem = strategy_cur_mem - strategy_max_mem;
            }

            // The first collection uses the hard maximum, so memory is brought under
            // strategy_max_mem before new objects are visited.
            if (remove_mem > 0) // чтобы уменьшить затраты на подсчет, делаем удаление кадров только после полного завершения прохода деревьев
            {
                threadVisibleMapGC(remove_mem);
            }

            renderListThread.Clear();

            threadShowModeUpdate();

            // The load queue built by the previous walk is dropped on the next threadLoadLoopAdd,
            // and the visit budget and the early-stop counter restart.
            threadLoadListReset = true;
            strategy_cur_check_frustum_mem = strategy_min_frustum_mem;
            threadWalkObjects = 0;

            thread_walkerRoot.Set(thread_priorityStackFB);
            thread_walkerRoot.Reset();

            if (bvhColliders != null && !fileMap_isUsed)
            {
                if (detectCollisions)
                {
                    // Colliders within 10 units of the camera on each axis are reported for
                    // collision detection. This is separate from the frustum walk.
                    Vector3 area = new Vector3(10, 10, 10);
                    Vector3 areaMin = thread_camPos - area;
                    Vector3 areaMax = thread_camPos + area;

                    bvhColliders.reportAabbOverlappingNodex(threadBvhProcessCollider, areaMin, areaMax);
                }
                thread_walkerFrontToBackPlanesCollider.Set(bvhColliders, null, threadBvhFProcessCollider, thread_camPos, frustumPlanes, !thread_cameraOrtho, threadLimitPriority);
                thread_walkerRoot.PushRoot(thread_walkerFrontToBackPlanesCollider);
            }

            if (bvhObjects != null)
            {
                // When renderAllAround is set, the objects are walked against boxPlanes instead of
                // the camera frustum. If boxPlanes is null, no object walk is pushed.
                if (renderAllAroundLoc)
                {
                    if (boxPlanes != null)
                    {       // если камера не перемещалась, то используем все объекты
                        thread_walkerFrontToBackPlanes.Set(bvhObjects, null, threadBvhFProcessObject, thread_camPos, boxPlanes, !thread_cameraOrtho, threadLimitPriority);
                        thread_walkerRoot.PushRoot(thread_walkerFrontToBackPlanes);
                    }
                }
                else
                {
                    // threadMOC_StartFrame is called only when there are no shadow planes. If it
                    // returns false, the plain frustum walk is used instead.
                    if (planesForShadows == null && threadMOC_StartFrame())
                    {       // отсечение по пирамиде кадра + отсечение по окклюдерам
                        thread_walkerMOCFrontToBackPlanes.Set(bvhObjects, threadBvhFProcessObject, thread_camPos, frustumPlanes, !thread_cameraOrtho, threadLimitPriority);
                        thread_walkerRoot.PushRoot(thread_walkerMOCFrontToBackPlanes);
                    }
                    else
                    {       // отсечение по пирамиде кадра
                            // (если тени не используются, то достаточно однопроходного отсечения.)
                        thread_walkerFrontToBackPlanes.Set(bvhObjects, null, threadBvhFProcessObject, thread_camPos, frustumPlanes, !thread_cameraOrtho, threadLimitPriority);
                        thread_walkerRoot.PushRoot(thread_walkerFrontToBackPlanes);
                    }
                    if (planesForShadows != null)
                    {
                        thread_walkerFrontToBackPlanesShadow.Set(bvhObjects, null, threadBvhFProcessObject, thread_camPos, planesForShadows, !thread_cameraOrtho, threadLimitPriority);
                        thread_walkerRoot.PushRoot(thread_walkerFrontToBackPlanesShadow);
                    }
                }
            }

            // All pushed walkers run here, calling the visitor methods above for each BVH leaf
            // they reach.
            thread_walkerRoot.Process();
            
            if (!threadRun)
                return;

            long remove_mem_green = 0;
            lock (strategy_lock_mem)
            {
                remove_mem_green = strategy_cur_mem - strategy_green_mem;
            }

            // The collection down to the green level runs only if the works list has executed
            // since the last one, so repeated passes do not try to free the same memory again.
            if (remove_mem_green > 0 && threadGCworkExecCounter != workExecCounter)  // чтобы уменьшить затраты на подсчет, делаем удаление кадров только после полного завершения прохода деревьев
            {
                threadVisibleMapGC(remove_mem_green);
                threadGCworkExecCounter = workExecCounter;
            }

            if (!threadRun)
                return;

            // взять следующую очередь рендеринга но не блокировать рендеринг более чем на 2-3 мсек.
            this.toRenderListBuf();

            // Wrappers replaced during threadShowModeUpdate are handed to removeMeshList under its
            // lock for the render side. The local list is then cleared.
            if (threadRemoveMeshList.Count > 0)
            {
                lock (removeMeshList)
                {
                    int size = threadRemoveMeshList.Count;
                    for (int i = 0; i < size; i++)
                        removeMeshList.AddLast(threadRemoveMeshList[i]);
                }
                threadRemoveMeshList.Clear();
            }

            strategy_LowMemoryWarning_activated = false;

            lock (strategy_lock_mem)
            {
                // When the gap between the minimum and maximum frame budgets is under 10 MiB (10 *
                // 1024 * 1024 bytes), the event is set so the next step runs without waiting for a
                // wakeup.
                if (strategy_min_frustum_mem + 10 * 1024 * 1024 > strategy_max_frustum_mem)
                {
                    threadEvent.Set();
                }
            }
        }
        catch (Exception e)
        {
            Log.Write("SceneBuilder thread: {0}", e.ToString());
        }
    }


    // необходимо освобождать все ресурсы в потоке
    private void threadLoop()
    {
        // Before stepping, the thread sleeps in 30 ms slices while thread_guard is above 1, and
        // starts once it drops to 1 or below or threadRun is cleared.
        while (threadRun)
        {
            bool stop = false;
            lock (thread_guard_lock)
            {
                stop = thread_guard > 1;
            }
            if (!stop)
                break;
            Thread.Sleep(30);
        }

        while (threadRun)
        {
            threadStepN();
        }
        // Releases the native resources on this thread: the occlusion buffer, pending and created
        // native textures, and the storage. Exceptions are caught, so the guard decrement and the
        // clearing of thread still happen.
        try
        {
            threadMOC_Destroy();

            SceneBuilder.SceneBuilder_CancelTextures();

            foreach (var tex in textures)
            {
                if (tex.native != IntPtr.Zero)
                {
                    SceneBuilder.SceneBuilder_DeleteTexture(tex.native);
                    tex.native = IntPtr.Zero;
                }
            }

            if (storage != null)
            {
                storage.Close();
                storage = null;
            }
        }
        catch
        {
        }

        // Lowering thread_guard under its lock is the signal that another thread's threadLoop,
        // waiting in its first loop, may begin stepping.
        lock (thread_guard_lock)
        {
            thread_guard--;
        }

        this.thread = null;
    }

    /// <summary>
    /// Reads one byte at each 64 KiB step through every mesh file blob, from blobOffset for
    /// blobSize bytes. A 200 KiB blob is read at 0, 64, 128 and 192 KiB. It returns as soon as
    /// threadRun is cleared and logs any exception instead of throwing.
    /// </summary>
    private void threadPreLoading()
    {
        try
        {
            Log.Write("SceneBuilder Begin Preloading");

            foreach(FileMap fm in fileMeshList)
            {
                for(long pos = 0; pos < fm.blobSize; pos += 64*1024)
                {
                    if (!threadRun)
                        return;
                    SceneBuilder_ReadByte(fm.basePtr, fm.baseOffset + (ulong)fm.blobOffset + (ulong)pos);
                }
            }
            Log.Write("SceneBuilder End Preloading");
        }
        catch (Exception e)
        {
            Log.Write("SceneBuilder preloading: {0}", e.ToString());
        }
    }
}
