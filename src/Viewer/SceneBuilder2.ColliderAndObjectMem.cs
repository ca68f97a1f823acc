/*
 * Handles several parts of SceneBuilder2: starting and stopping its worker threads, releasing
 * scene resources on shutdown, and wrapping native collider BVH objects for ray and proximity
 * queries. It also holds per-object visibility and load state, native LOD and texture buffer
 * allocation, and a size-capped pooled red-black set. threadStop first clears threadRun and waits
 * for the loop and loading threads, and only then closes the shared file, removes mesh extensions,
 * unloads visible objects, the skybox, materials and colliders. A ColliderMem moves through
 * PreCreate (allocate the native object), Load (fill it from the shared file and add memUsage to
 * the strategy counters) and Use/UnUse reference counting, which unloads the data when the count
 * falls to zero. ObjectBaseMem caches its visibility result until the scene's renewal tick
 * changes.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

public sealed partial class SceneBuilder2 : SceneBuilder
{
    #region shared file reader

    // for storage types:
    // - none: is not file, read url from storage.blob_path
    // - unity_dir: is file, read url from storage.blob_path
    // - unity_package: is file, read file from package.{name}_vimpk
    // - file: is file, read from storage.blob_path
    // - index: is not file, tag index only, file must to be initialized for plugin
    // - json_blob: is not file, read file from memory - file must presented as a TextAsset
    //
    // returned values:
    // - fileName
    // - fileStream
    // - offset
    public class FileMap
    {
        public int plugin_indx;

        public string fileName;
        public FileStream fileStream;

        public int blobIndx;
        public string blobPath;
        public long blobSize;
        public long blobOffset;

        public IntPtr basePtr;
        public uint baseOffset;
    }
    #endregion shared file reader

    #region Thread

    /// <summary>
    /// Static, so it counts starts across every SceneBuilder2 instance; it is only changed under
    /// thread_guard_lock.
    /// </summary>
    static int thread_guard = 0;
    static object thread_guard_lock = new object();

    /// <summary>
    /// Starts the main loop thread, the load-loop thread and, when fileMap_isMeshUsed is set, a
    /// preloading thread, all as background threads, so none of them keeps the process alive at
    /// exit. Only the main thread is stored in the thread field; threadStop waits on that field and
    /// on threadLoadingActive, not on the preloading thread.
    /// </summary>
    void threadStart()
    {
        thread = new Thread(threadLoop);
        lock (thread_guard_lock) thread_guard++;
        // Set before any thread starts, so the flag is already true when the loops first run.
        threadRun = true;
        thread.IsBackground = true;
        thread.Start();
        new Thread(threadLoadLoop) { IsBackground = true }.Start();
        // Wakes the main loop once right after start, so it runs without waiting for another
        // signal.
        threadWakeup();

        if (fileMap_isMeshUsed)
            new Thread(threadPreLoading) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Shutdown order matters: worker threads are stopped before any shared resource is released,
    /// so no worker touches the file, the maps or the meshes while they are torn down. When
    /// threadRun is already false, the wait is skipped but the cleanup still runs.
    /// </summary>
    void threadStop()
    {
        if (threadRun)
        {
            // The flag is cleared first, then both the main loop and the load-list event are
            // signalled, so a thread blocked on either one wakes and sees the flag.
            threadRun = false;
            threadWakeup();
            threadLoadListEvent.Set();
            // wait for terminating thread and loading thread
            while (thread != null || threadLoadingActive)
            {
                // Polls every 10 ms until thread is null and threadLoadingActive is false; there
                // is no timeout.
                Thread.Sleep(10);
            }
        }

        // close shared file for open partial view
        if (sharedFileStream != null)
        {
            // A failure while closing is logged and not rethrown, so the rest of the cleanup still
            // runs.
            try
            {
                Log.Write("SceneBuilder2: close sharedFile: {0}", sharedFileName);
                // The name is cleared before Close, so it is already null even if Close throws.
                sharedFileName = null;
                sharedFileStream.Close();
                sharedFileStream = null;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        // nextEntry(null) starts the walk at the first entry. Each selected object's mesh
        // extension is removed before the map is cleared.
        HashMapExt.IEntry entry = threadMapObjSelected.nextEntry(null);
        while (entry != null)
        {
            ObjectMem obj = entry.getKey() as ObjectMem;
            threadRemoveMeshExt(obj);
            entry = threadMapObjSelected.nextEntry(entry);
        }
        threadMapObjSelected.clear();

        // delete temporary mesh resources
        foreach (MeshMemExt ext in removeMeshList)
        {
            // Temporary mesh resources are released through this builder, and the list is emptied
            // afterwards.
            ext.Remove(this);
        }
        removeMeshList.Clear();
        
        // unload visible objects
        if (visibleMap != null)
        {
            // The next entry is fetched before the current object is updated, so the walk does not
            // need the current entry after Update runs.
            HashMapExt.IEntry entry2 = visibleMap.nextEntryNoCheck(null);
            while (entry2 != null)
            {
                object obj = entry2.getKey();
                entry2 = visibleMap.nextEntryNoCheck(entry2);
                
                if (obj is ObjectMem)
                {
                    ObjectMem _obj = (ObjectMem)obj;
                    // Any object outside the None state, including one still in a loading state,
                    // is switched to Unloading and updated at once.
                    if (!_obj.IsNotLoaded)
                    {
                        _obj.loadState = ObjectBaseMem.LoadState.Unloading;
                        _obj.Update(this);
                    }
                }
            }
        }
        // unload skybox
        if (sceneDef != null)
        {
            // Runs while sceneDef is still set, because the skybox texture index comes from it.
            deleteSkyBox(sceneDef.environment.skyBoxTextures_index);
        }
        
        // stop sketch
        stopSketch();
        
        // unload loaded items
        if (materials != null) foreach (MaterialMem mem in materials) mem.delete();
        // delete frees each native BVH and zeroes its pointer, so a second delete on the same
        // collider does nothing.
        if (colliders != null) foreach (ColliderMem mem in colliders) mem.delete();
        sceneDef = null;
        if (visibleMap != null)
        {
            // The map's contents and cached memory are both released before the reference is
            // dropped.
            visibleMap.clear();
            visibleMap.freeCachedMem();
            visibleMap = null;
        }
    }
    #endregion Thread

    static bool _isInstancingModeEnabled = false;
    static MOC_Matrix4x4_Args _MOC_Matrix4x4_Args;
    static float[] _MOC_Matrix4x4_ArgsP = new float[16];

    /// <summary>
    /// Callback that stores a BVH node index on the matching object. The object index packs subPart
    /// into the high 16 bits and triangleIndex into the low bits: subPart 1 and triangleIndex 5
    /// give 65541. A subPart of 0x8000 or more sets the sign bit, and like any index past the list
    /// end it is ignored.
    /// </summary>
    void setObjectBvhNodeIndex(int nodeIndex, ref QuantizedBvh.Node node, int subPart, int triangleIndex)
    {
        int objIndx = (subPart << 16) | triangleIndex;
        if (objIndx >= 0 && objIndx < objectsList.Count)
            objectsList[objIndx].bvhNodeIndex = nodeIndex;
    }

    /// <summary>
    /// Same packing as setObjectBvhNodeIndex, but the index selects an entry in
    /// objectsColliderList.
    /// </summary>
    void setObjectColliderBvhNodeIndex(int nodeIndex, ref QuantizedBvh.Node node, int subPart, int triangleIndex)
    {
        int objIndx = (subPart << 16) | triangleIndex;
        if (objIndx >= 0 && objIndx < objectsColliderList.Count)
            objectsColliderList[objIndx].bvhNodeIndex = nodeIndex;
    }
    
    /// <summary>
    /// Owns one native collider BVH. The constructor stores def, PreCreate allocates the native
    /// object, Load fills it from the shared file, Use and UnUse count references, removeUnUsed
    /// unloads the data while keeping the native object, and delete frees the native object.
    /// </summary>
    public class ColliderMem
    {
        /// <summary>
        /// Frees the native object but leaves loaded, useCounter and the memory counters as they
        /// are.
        /// </summary>
        public void delete()
        {
            if (bvhPtr != IntPtr.Zero)
            {
                SceneBuilder_Collider_Delete(bvhPtr);
                bvhPtr = IntPtr.Zero;
            }
        }

        // init use counter
        public void InitUseCounter()
        {
            if (useCounter == -1) useCounter = 0;
        }

        /// <summary>
        /// Decrements and then tries to unload at once; the counter update itself takes no lock.
        /// </summary>
        public void UnUse(SceneBuilder2 SB)
        {
            useCounter--;
            removeUnUsed(SB);
        }
        public void Use()
        {
            useCounter++;
        }

        /// <summary>
        /// Unloads only when the count is exactly 0, the collider has no error and its data is
        /// loaded. The native object stays allocated, so Load can fill it again later. memUsage is
        /// subtracted from the same three counters that Load adds it to. The locks are taken in the
        /// order unloadCollidersMonitor, then strategy_lock_mem.
        /// </summary>
        void removeUnUsed(SceneBuilder2 SB)
        {
            if (useCounter == 0 && !error && Loaded())
            {
                lock (SB.unloadCollidersMonitor)
                {
                    // is needed collider thread safe?
                    SceneBuilder_Collider_UnLoadData(bvhPtr);
                    lock (SB.strategy_lock_mem)
                    {
                        SB.strategy_cur_mem_colliders -= memUsage;
                        SB.strategy_cur_mem -= memUsage;
                        SB.strategy_cur_mem_real -= memUsage;
                    }
                    loaded = false;
                }
            }
        }

        /// <summary>
        /// -1 means counting has not started. Use before InitUseCounter moves the count from -1 to
        /// 0, and an UnUse from there gives -1, which triggers no unload.
        /// </summary>
        public int useCounter = -1;
        
        public int strategy_tick;
        /// <summary>
        /// Adds memUsage to the frustum memory total at most once per strategy tick: three calls in
        /// the same tick add it once, and the first call in the next tick adds it again.
        /// </summary>
        public void MemCheck(SceneBuilder2 SB)
        {
            // check mem only once per frame
            if (strategy_tick != SB.strategy_cur_tick)
            {
                strategy_tick = SB.strategy_cur_tick;
                SB.strategy_cur_check_frustum_mem += memUsage;
            }
        }

        /// <summary>
        /// Only stores the definition; no native memory is taken until PreCreate.
        /// </summary>
        public ColliderMem(vim.ColliderDef def)
        {
            this.def = def;
        }

        public vim.ColliderDef def;
        /// <summary>
        /// Native BVH handle; IntPtr.Zero means no native object exists.
        /// </summary>
        [NonSerialized]
        public IntPtr bvhPtr = IntPtr.Zero;

        /// <summary>
        /// Rejects meshes with more than 65000 vertices and sets error, which also makes Load and
        /// LoadAndCreate return early. Otherwise it records memUsage, passes one index count per
        /// surface to the native constructor and keeps the returned handle. Two surfaces with 300
        /// and 120 indices give NIndexes [300, 120].
        /// </summary>
        public bool PreCreate()
        {
            // ray tracing limit to 65000 vertices (16 bit index limitation)
            if (def.verticesCount > 65000)
            {
                Log.Write("Big collider mesh object found, vertices: " + def.verticesCount);
                error = true;
                return false;
            }

            // The stored byte length, cast to int, is the figure added to and later subtracted
            // from the memory counters.
            memUsage = (int)def.storage.lenght;

            IntPtr ret;

            Collider_New_Args _args = new Collider_New_Args();
            _args.NIndexes = new int[def.surfaces.Count];
            for (int surf = 0; surf < def.surfaces.Count; surf++)
            {
                _args.NIndexes[surf] = def.surfaces[surf].indicesCount;
            }

            // The arguments are pinned only for the native call and freed right after it returns.
            GCHandle args = GCHandleAlloc(_args);

            ret = SceneBuilder_Collider_New(def.verticesCount, GCHandleAddr(args), (int)def.format);

            args.Free();
            bvhPtr = ret;

            return true;
        }

        public int memUsage;
        public bool loaded;
        public bool error;

        public bool Loaded()
        {
            return loaded;
        }

        /// <summary>
        /// Reads the collider bytes under storage.UpdateMonitor. The position passed to the native
        /// read is the value returned in lastWriteTimeUtc plus def.storage.offset, and the length
        /// is def.storage.lenght. When fileMap_isUsed is set, the locked block reads nothing, but
        /// the method still adds memUsage and marks the collider loaded.
        /// </summary>
        public void Load(SceneBuilder2 SB)
        {
            if (Loaded() || error) return;

            try
            {
                bool res;
                lock (SB.storage.UpdateMonitor)
                {
                    // NOTE, без взаимного блокировка памяти и файлов не избежать
                    if (!SB.fileMap_isUsed)
                    {
                        string fileName;
                        long lastWriteTimeUtc;
                        if (SB.getSharedFile(SB, def.storage.blob_index, -1, out fileName, out lastWriteTimeUtc))
                        {
                            res = SceneBuilder_Collider_LoadData(bvhPtr, SB.sharedFileStream.Handle, lastWriteTimeUtc + def.storage.offset, (int)def.storage.lenght);
                            if (!res)
                                throw new Exception(string.Format("Error reading collider from file {0}", fileName));
                        }
                        else
                            throw new Exception(string.Format("Error reading collider from blob {0}", def.storage.blob_index));
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is queued to the Unity dispatcher rather than logged here, and error
                // is set so later calls return early without retrying.
                UnityDispatcher.BeginInvoke(() => DebugConsole.LogError("SceneBuilder thread: {0}", ex.ToString()));
                error = true;
                return;
            }

            // Mirrors the subtraction in removeUnUsed, under the same lock.
            lock (SB.strategy_lock_mem)
            {
                SB.strategy_cur_mem_colliders += memUsage;
                SB.strategy_cur_mem += memUsage;
                SB.strategy_cur_mem_real += memUsage;
            }

            loaded = true;
        }


        /// <summary>
        /// PreCreate runs before Load, and the load goes into the SceneBuilder2 referenced by THIS.
        /// </summary>
        public void LoadAndCreate()
        {
            if (Loaded() || error) return;
            if (!PreCreate()) return;
            Load(THIS);
        }


        /// <summary>
        /// One static float buffer and pinned handle are shared by Intersect, GetIntersectTriangle
        /// and Nearest for every collider. They are allocated once, on first use, and not freed
        /// here, so these calls must not run on two threads at once. The slots are: 0–5 for the ray
        /// or point inputs, 6 for the Nearest radius, 6–9 for the Intersect outputs and 7–12 for
        /// the Nearest outputs.
        /// </summary>
        static bool _intersectHandleInited;
        static Collider_IntersectNearest_Args _intersectArgs;
        static float[] _intersectArgsP = new float[13];
        static GCHandle _intersectHandle;

        /// <summary>
        /// Writes the ray ends into slots 0–5 and calls the native intersect. Only a positive
        /// result fills normal (slots 6–8) and backface (slot 9 &gt; 0); otherwise the ref
        /// arguments keep their values.
        /// </summary>
        public float Intersect(Vector3 raySource, Vector3 rayTarget, ref Vector3 normal, ref bool backface)
        {
            _intersectArgsP[0] = raySource.x;
            _intersectArgsP[1] = raySource.y;
            _intersectArgsP[2] = raySource.z;
            _intersectArgsP[3] = rayTarget.x;
            _intersectArgsP[4] = rayTarget.y;
            _intersectArgsP[5] = rayTarget.z;

            if (!_intersectHandleInited)
            {
                _intersectArgs.floats = _intersectArgsP;
                _intersectHandle = GCHandleAlloc(_intersectArgs);
                _intersectHandleInited = true;
            }

            float retv = SceneBuilder_Collider_Intersect(bvhPtr, GCHandleAddr(_intersectHandle));
            if (retv > 0.0f)
            {
                normal.x = _intersectArgsP[6];
                normal.y = _intersectArgsP[7];
                normal.z = _intersectArgsP[8];
                backface = _intersectArgsP[9] > 0.0f;
            }

            return retv;
        }


        /// <summary>
        /// Takes no ray of its own: the native call gets only this collider's handle and the shared
        /// buffer, and the three vertices are read back from slots 0–8.
        /// </summary>
        public void GetIntersectTriangle(ref Vector3 vert0, ref Vector3 vert1, ref Vector3 vert2)
        {
            if (!_intersectHandleInited)
            {
                _intersectArgs.floats = _intersectArgsP;
                _intersectHandle = GCHandleAlloc(_intersectArgs);
                _intersectHandleInited = true;
            }

            SceneBuilder_Collider_GetIntersectTriangle(bvhPtr, GCHandleAddr(_intersectHandle));

            vert0.x = _intersectArgsP[0];
            vert0.y = _intersectArgsP[1];
            vert0.z = _intersectArgsP[2];
            vert1.x = _intersectArgsP[3];
            vert1.y = _intersectArgsP[4];
            vert1.z = _intersectArgsP[5];
            vert2.x = _intersectArgsP[6];
            vert2.y = _intersectArgsP[7];
            vert2.z = _intersectArgsP[8];
        }

        /// <summary>
        /// Sends two points in slots 0–5 and the radius in slot 6. On success nearest comes from
        /// slots 7–9 and closest from slots 10–12; on failure both ref arguments are left
        /// unchanged.
        /// </summary>
        public bool Nearest(Vector3 pUp, Vector3 pDown, float r, ref Vector3 nearest, ref Vector3 closest)
        {
            _intersectArgsP[0] = pUp.x;
            _intersectArgsP[1] = pUp.y;
            _intersectArgsP[2] = pUp.z;
            _intersectArgsP[3] = pDown.x;
            _intersectArgsP[4] = pDown.y;
            _intersectArgsP[5] = pDown.z;
            _intersectArgsP[6] = r;


            if (!_intersectHandleInited)
            {
                _intersectArgs.floats = _intersectArgsP;
                _intersectHandle = GCHandleAlloc(_intersectArgs);
                _intersectHandleInited = true;
            }

            if (SceneBuilder_Collider_Nearest(bvhPtr, GCHandleAddr(_intersectHandle)))
            {
                nearest = new Vector3(_intersectArgsP[7], _intersectArgsP[8], _intersectArgsP[9]);
                closest = new Vector3(_intersectArgsP[10], _intersectArgsP[11], _intersectArgsP[12]);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Exports the BVH geometry into a double-sided Unity mesh. It returns null when no native
        /// object exists or the export fails. The index buffer holds all surfaces together:
        /// surfaces of 30 and 12 indices give one array of 42 and a single submesh.
        /// </summary>
        public Mesh CreateMesh()
        {
            bool _createNormals = true;

            if (bvhPtr == IntPtr.Zero) return null;

            // temporary export mesh from bvh structure
            var vertices = new Vector3[def.verticesCount];
            int indexesSum = 0;
            for (int surf = 0; surf < def.surfaces.Count; surf++)
            {
                indexesSum += def.surfaces[surf].indicesCount;
            }
            var indexes = new int[indexesSum];

            var args = new Collider_GetMesh_Args() { vertices = vertices, surface = indexes };
            GCHandle gcPtr = GCHandleAlloc(args);
            bool res;
            res = SceneBuilder_Collider_GetMesh(bvhPtr, GCHandleAddr(gcPtr));

            gcPtr.Free();

            if (res) return CreateMesh(vertices, indexes, _createNormals);

            return null;
        }

        /// <summary>
        /// Adds a reversed copy of every triangle so both faces render. Normals are made only when
        /// the doubled index count stays under 65000: 32500 indices double to 65000, so that mesh
        /// gets no normals and keeps the shared vertices. This keeps the per-index vertex copies
        /// inside the 16-bit index range Unity meshes use by default.
        /// </summary>
        Mesh CreateMesh(Vector3[] verts, int[] indexes, bool createNormals)
        {
            if (indexes.Length * 2 >= 65000) createNormals = false;

            Mesh mesh = new Mesh();

            if (createNormals)
            {
                // duplicate mesh for backface and create normals
                Vector3[] _verts;
                int[] _indexes;

                DuplicateVertsByIndexList(verts, indexes, out _verts, out _indexes);

                mesh.vertices = _verts;
                mesh.subMeshCount = 1;
                mesh.SetTriangles(_indexes, 0);
                // Each triangle owns its vertices here, so the recalculated normals are flat per
                // face, and the reversed copy gets the opposite normal.
                mesh.RecalculateNormals();
            }
            else
            {
                // create backface indexes
                int[] _indexes;
                AddBackfaceIndexes(verts, indexes, out _indexes);
                mesh.vertices = verts;
                mesh.subMeshCount = 1;
                mesh.SetTriangles(_indexes, 0);
            }

            // Passing true releases the CPU copy, so the mesh data can no longer be read back from
            // script.
            mesh.UploadMeshData(true);

            return mesh;
        }

        /// <summary>
        /// Fills the second half with the indices in reverse order. [a,b,c,d,e,f] becomes
        /// [a,b,c,d,e,f,f,e,d,c,b,a], adding triangles (f,e,d) and (c,b,a) with flipped winding.
        /// This assumes the count is a multiple of three.
        /// </summary>
        void AddBackfaceIndexes(Vector3[] verts, int[] indexes, out int[] indexesDuplicated)
        {
            indexesDuplicated = new int[2 * indexes.Length];
            for (int i = 0; i < indexes.Length; i++)
            {
                indexesDuplicated[i] = indexes[i];
                indexesDuplicated[2 * indexes.Length - i - 1] = indexes[i];
            }
        }

        /// <summary>
        /// Makes one vertex per index slot and uses identity indices. For [a,b,c] the vertices are
        /// v[a],v[b],v[c],v[c],v[b],v[a] and the indices are 0–5, so triangle (3,4,5) is (c,b,a)
        /// with reversed winding.
        /// </summary>
        void DuplicateVertsByIndexList(Vector3[] verts, int[] indexes, out Vector3[] vertsDuplicated, out int[] indexesDuplicated)
        {
            vertsDuplicated = new Vector3[2 * indexes.Length];
            indexesDuplicated = new int[2 * indexes.Length];
            for (int i = 0; i < indexes.Length; i++)
            {
                vertsDuplicated[i] = verts[indexes[i]];
                indexesDuplicated[i] = i;

                vertsDuplicated[2 * indexes.Length - i - 1] = verts[indexes[i]];
                indexesDuplicated[2 * indexes.Length - i - 1] = 2 * indexes.Length - i - 1;
            }
        }

        /// <summary>
        /// Same native export as CreateMesh, but it returns the raw shared-vertex arrays without
        /// building a mesh.
        /// </summary>
        public bool GetMeshTriangles(out Vector3[] vertices, out int[] indexes)
        {
            vertices = new Vector3[def.verticesCount];
            int indexesSum = 0;
            for (int surf = 0; surf < def.surfaces.Count; surf++)
            {
                indexesSum += def.surfaces[surf].indicesCount;
            }
            indexes = new int[indexesSum];

            var args = new Collider_GetMesh_Args() { vertices = vertices, surface = indexes };
            GCHandle gcPtr = GCHandleAlloc(args);
            bool res;
            res = SceneBuilder_Collider_GetMesh(bvhPtr, GCHandleAddr(gcPtr));

            gcPtr.Free();

            return res;
        }
    }

    // position uses for frustum culling
    public abstract class ObjectBaseMem
    {
        /// <summary>
        /// Packs four boolean states into the single baseBits field; Created and Error have public
        /// getters and protected setters.
        /// </summary>
        [Flags]
        enum BaseBits
        {
            Created = 0x00000001,
            Error = 0x00000002,
            Visible = 0x00000004,
            Transparent = 0x00000008,
        }

        /// <summary>
        /// Loading steps for an object; only None counts as not loaded, so every other state is
        /// unloaded by threadStop.
        /// </summary>
        public enum LoadState
        {
            None,
            LoadingThread,
            LoadingTexture,
            LoadingMain,
            Loaded,
            Unloading
        }

        [NonSerialized]
        public LoadState loadState = LoadState.None;


        /// <summary>
        /// The scene, level and semantic-type indices build the NodeId in IsVisible, and the two
        /// phase indices are passed to the flag lookup with it.
        /// </summary>
        [NonSerialized]
        public int phase_created_index;
        [NonSerialized]
        public int phase_demolished_index;
        [NonSerialized]
        public int scene_index;
        [NonSerialized]
        public int level_index;
        [NonSerialized]
        public int semanticType_index;
        /// <summary>
        /// Bit mask ANDed with the discipline filter in IsVisible; 0 hides the object under any
        /// filter except Automatically.
        /// </summary>
        [NonSerialized]
        public int discipline;

        /// <summary>
        /// Together with scale and position, this builds instanceMatrix and its inverse.
        /// </summary>
        [NonSerialized]
        public vim.Matrix3x3 rotation;
        [NonSerialized]
        public vim.Vector3 scale;
        [NonSerialized]
        public vim.Vector3 position;

        [NonSerialized]
        public int layerMask;
        /// <summary>
        /// -1 until one of the BVH callbacks above writes a node index.
        /// </summary>
        [NonSerialized]
        public int bvhNodeIndex = -1;

        [NonSerialized]
        public int strategy_tick;

        /// <summary>
        /// Returned as the hash code while Equals stays reference-based, so it must not change
        /// while the object is a key in a hashed map.
        /// </summary>
        [NonSerialized]
        public int hash_index;
        public override int GetHashCode()
        {
            return hash_index;
        }

        public Matrix4x4 instanceMatrix { get { return Extension.toUnity2(rotation, position, scale); } }
        public Matrix4x4 instanceInverseMatrix { get { return Extension.toInverseUnity2(rotation, position, scale); } }

        /// <summary>
        /// The base class has no bounds and returns false, so the Compute methods report failure
        /// and give zero values.
        /// </summary>
        public virtual bool GetAABB(out Vector3 aabbMin, out Vector3 aabbMax)
        {
            aabbMin = new Vector3();
            aabbMax = new Vector3();
            return false;
        }

        public bool ComputePos(out Vector3 pos)
        {
            Vector3 p0, p1;
            if (!GetAABB(out p0, out p1))
            {
                pos = new Vector3();
                return false;
            }
            else
            {
                pos = (p0 + p1) * 0.5f;
                return true;
            }
        }

        public bool ComputeRadius(out float r)
        {
            Vector3 p0, p1;
            if (!GetAABB(out p0, out p1))
            {
                r = 0;
                return false;
            }
            else
            {
                r = (p1 - p0).magnitude * 0.5f;
                return true;
            }
        }

        /// <summary>
        /// Centre is the box midpoint and radius is half the diagonal: p0 (0,0,0) and p1 (2,4,4)
        /// give pos (1,2,2) and r = 6 × 0.5 = 3.
        /// </summary>
        public bool ComputePosAndRadius(out Vector3 pos, out float r)
        {
            Vector3 p0, p1;
            if (!GetAABB(out p0, out p1))
            {
                pos = new Vector3();
                r = 0;
                return false;
            }
            else
            {
                pos = (p0 + p1) * 0.5f;
                r = (p1 - p0).magnitude * 0.5f;
                return true;
            }
        }

        public bool IsNotLoaded { get { return loadState == LoadState.None; } }
        public bool IsLoadingThread { get { return loadState == LoadState.LoadingThread; } }
        public bool IsLoadingTexture { get { return loadState == LoadState.LoadingTexture; } }
        public bool IsLoadingMain { get { return loadState == LoadState.LoadingMain; } }
        public bool IsLoaded { get { return loadState == LoadState.Loaded; } }
        public bool IsUnloading { get { return loadState == LoadState.Unloading; } }

        public bool isCreated { get { return (baseBits & BaseBits.Created) != 0; } protected set { if (value) baseBits |= BaseBits.Created; else baseBits &= ~BaseBits.Created; } }
        public bool error { get { return (baseBits & BaseBits.Error) != 0; } protected set { if (value) baseBits |= BaseBits.Error; else baseBits &= ~BaseBits.Error; } }
        /// <summary>
        /// Starts at -1, so the first IsVisible call computes the result unless the scene tick is
        /// itself -1.
        /// </summary>
        [NonSerialized]
        public int renewalTick = -1;
        bool visible { get { return (baseBits & BaseBits.Visible) != 0; } set { if (value) baseBits |= BaseBits.Visible; else baseBits &= ~BaseBits.Visible; } }
        bool transparent { get { return (baseBits & BaseBits.Transparent) != 0; } set { if (value) baseBits |= BaseBits.Transparent; else baseBits &= ~BaseBits.Transparent; } }

        [NonSerialized]
        BaseBits baseBits;

        /// <summary>
        /// Recomputes only when the scene's renewal tick has changed and otherwise returns the
        /// cached bits; the cache does not record which lookup, thread-safe or not, filled it. The
        /// Automatically filter passes every discipline. After that, flags of 0 or all bits set
        /// (-1) mean hidden, and transparent holds only when the flags equal IsTransparent exactly.
        /// With no scene root, both results are false and the cache is left as it was.
        /// </summary>
        public bool IsVisible(out bool isTransparent, bool isThreadSafe = false)
        {
            Scene sceneRoot = Scene.vimRoot;
            if (sceneRoot != null)
            {
                if (renewalTick != sceneRoot.TickOfSceneRenewal)
                {
                    renewalTick = sceneRoot.TickOfSceneRenewal;
                    vim.SViewPoint.ViewDiscipline viewDiscipline = sceneRoot.DisciplineFilter;
                    
                    bool visible = viewDiscipline == vim.SViewPoint.ViewDiscipline.Automatically || ((int)viewDiscipline & discipline) != 0;
                    
                    if (visible)
                    {
                        scene.NodeId nodeId = scene.NodeId.CreateObject(scene_index, level_index, semanticType_index, -1, 0);
                        vim.VisGroup.Flags flags;
                        if (isThreadSafe)
                            flags = sceneRoot.GetFlagsThreadSafe(nodeId, phase_created_index, phase_demolished_index);
                        else
                            flags = sceneRoot.GetFlags(nodeId, phase_created_index, phase_demolished_index);
                        visible = flags != 0 && flags != unchecked((vim.VisGroup.Flags)(-1));
                        isTransparent = flags == vim.VisGroup.Flags.IsTransparent;
                    } else {
                        // object hierarhy is not visible
                        isTransparent = false;
                    }

                    this.visible = visible;
                    this.transparent = isTransparent;

                    return visible;
                }
                else {
                    isTransparent = transparent;
                    return visible;
                }
            }
            else
            {
                isTransparent = false;
                return false;
            }
        }
        /// <summary>
        /// Same check when the caller does not need the transparency result.
        /// </summary>
        public bool IsVisible(bool isThreadSafe = false)
        {
            bool isTransparent;
            return IsVisible(out isTransparent, isThreadSafe);
        }

        /// <summary>
        /// No-op in the base class.
        /// </summary>
        public virtual void InitUseCounter()
        {

        }
    }




    struct RenderItemInstance
    {
        public ObjectMem obj;
        public int meshIndx;
        public int materialIndx;

        /// <summary>
        /// Packed with r in the lowest byte: Color32(255,128,0,255) becomes 0xFF0080FF. Any alpha
        /// of 128 or more makes the int negative.
        /// </summary>
        public int color; // UnityEngine.Color32

        public UnityEngine.Color32 color32
        {
            get
            {
                return new Color32
                {
                    r = (byte)((color & 0x000000FF)),
                    g = (byte)((color & 0x0000FF00) >> 8),
                    b = (byte)((color & 0x00FF0000) >> 16),
                    a = (byte)((color & 0xFF000000) >> 24),
                };
            }
            set
            {
                color = (value.r) | (value.g << 8) | (value.b << 16) | (value.a << 24);
            }
        }


        /// <summary>
        /// Orders items by mesh, then material, then packed colour, so items that share a mesh and
        /// material sort next to each other.
        /// </summary>
        public static int Compare(RenderItemInstance x, RenderItemInstance y)
        {
            int v;
            v = x.meshIndx - y.meshIndx;
            if (v != 0) return v;
            v = x.materialIndx - y.materialIndx;
            if (v != 0) return v;
            return x.color - y.color;
        }
    }
    
    /// <summary>
    /// Groups the mesh, material and collider object used for a backlight.
    /// </summary>
    class BacklightObjectWrapper
    {
        public Mesh backlightMesh { get; set; }
        public Material backlightMaterial { get; set; }
        public ObjectColliderMem backlightObject { get; set; }
    }





    /// <summary>
    /// Static wrappers over the native cycle buffer. Each call does nothing, or returns false,
    /// while buffer is null, and every native call is made under loc.
    /// </summary>
    class CycleBuf2 : CycleBuf
    {
        /// <summary>
        /// Sends the vertex count, the exist value and one index count per surface. After a
        /// successful call, the LOD arrays are read from the handle's Target, which is the object
        /// the native call filled. On failure lodBuf is left untouched.
        /// </summary>
        public static bool AllocLodBuf(MeshMem.LodBuf lodBuf, vim.LodDef def)
        {
            if (buffer == null) return false;
            lock (loc)
            {
                CycleBuf_AllocLodArgs args = new CycleBuf_AllocLodArgs();
                args.verticesCount = def.verticesCount;
                args.exist = def.exist;
                args.surfaces = new int[def.surfaces.Count];
                for (int surf = 0; surf < args.surfaces.Length; surf++)
                {
                    args.surfaces[surf] = def.surfaces[surf].indicesCount;
                }
                LoadLodArgs ret_args = new LoadLodArgs();

                var gcArgs = GCHandleAlloc(args);
                var gcRetArgs = GCHandleAlloc(ret_args);
                bool res = SceneBuilder_CycleBuf_AllocLodBuf(GCHandleAddr(gcArgs), GCHandleAddr(gcRetArgs));
                if (res)
                {
                    ret_args = (LoadLodArgs)gcRetArgs.Target;
                    lodBuf.vertices = ret_args.vertices;
                    lodBuf.colors = ret_args.colors;
                    lodBuf.uvs1 = ret_args.uvs1;
                    lodBuf.uvs2 = ret_args.uvs2;
                    lodBuf.normals = ret_args.normals;
                    lodBuf.tangents = ret_args.tangents;
                    lodBuf.lights = ret_args.lights;
                    lodBuf.surfaces = ret_args.surfaces;
                }
                gcRetArgs.Free();

                gcArgs.Free();
                return res;
            }
        }
        /// <summary>
        /// lodBuf's references are cleared before the native free, so after this call it holds none
        /// of the released arrays.
        /// </summary>
        public static void FreeLodBuf(MeshMem.LodBuf lodBuf)
        {
            if (buffer == null) return;
            lock (loc)
            {
                LoadLodArgs _args = new LoadLodArgs();
                _args.vertices = lodBuf.vertices;
                _args.colors = lodBuf.colors;
                _args.uvs1 = lodBuf.uvs1;
                _args.uvs2 = lodBuf.uvs2;
                _args.normals = lodBuf.normals;
                _args.tangents = lodBuf.tangents;
                _args.lights = lodBuf.lights;
                _args.surfaces = lodBuf.surfaces;
                lodBuf.vertices = null;
                lodBuf.colors = null;
                lodBuf.uvs1 = null;
                lodBuf.uvs2 = null;
                lodBuf.normals = null;
                lodBuf.tangents = null;
                lodBuf.lights = null;
                lodBuf.surfaces = null;

                var gcPtr = GCHandleAlloc(_args);
                SceneBuilder_CycleBuf_FreeLodBuf(GCHandleAddr(gcPtr));
                gcPtr.Free();
            }
        }
        /// <summary>
        /// On success textureMem.buffer receives the native buffer of the requested size; on
        /// failure it keeps its old value.
        /// </summary>
        public static bool AllocTextureBuf(TextureMem textureMem, int size)
        {
            if (buffer == null) return false;
            lock (loc)
            {
                LoadTextureArgs ret_args = new LoadTextureArgs();
                var gcRetArgs = GCHandleAlloc(ret_args);
                bool res = SceneBuilder_CycleBuf_AllocTextureBuf(size, GCHandleAddr(gcRetArgs));
                if (res)
                {
                    ret_args = (LoadTextureArgs)gcRetArgs.Target;
                    textureMem.buffer = ret_args.buf;
                }
                gcRetArgs.Free();
                return res;
            }
        }
        /// <summary>
        /// The buffer reference is moved into the arguments and cleared on textureMem before it is
        /// handed back.
        /// </summary>
        public static void FreeTextureBuf(TextureMem textureMem)
        {
            if (buffer == null) return;
            lock (loc)
            {
                LoadTextureArgs _args = new LoadTextureArgs();
                _args.buf = textureMem.buffer;
                textureMem.buffer = null;

                var gcPtr = GCHandleAlloc(_args);
                SceneBuilder_CycleBuf_FreeTextureBuf(GCHandleAddr(gcPtr));
                gcPtr.Free();
            }
        }
    }
    // Пул вставляет всегда сразу же после удаления(частый случай, объекты привязаны один к одному), а не в конец, чтобы освежить кэш память.

    internal partial class FixedSet<T>
    {
        Node root;
        IComparer<T> comparer;
        int count;

        /// <summary>
        /// Free list of nodes linked through Right; nodes in the pool are not counted in count.
        /// </summary>
        Node _pool;

        /// <summary>
        /// Takes the head of the pool, or a new node when the pool is empty (its Right is null, so
        /// the pool stays empty). Freed nodes go back to the head, so the last node freed is reused
        /// first.
        /// </summary>
        Node newNode(T item, bool isRed = true)
        {
            Node node = _pool;
            if (node == null)
            {
                node = new Node(item);
            }
            _pool = node.Right;
            node.Item = item;
            node.IsRed = isRed;
            node.Right = null;
            count++;

            return node;
        }

        /// <summary>
        /// Clears Item and Left so the pooled node keeps no references, then pushes it on the pool.
        /// </summary>
        void freeNode(Node node)
        {
            node.Right = _pool;
            node.Item = default(T);
            node.Left = null;
            _pool = node;
            count--;
        }

        /// <summary>
        /// Post-order walk that returns a whole subtree to the pool; its recursion depth is the
        /// tree height.
        /// </summary>
        void toPool(Node node)
        {
            if (node == null) return;
            toPool(node.Left);
            toPool(node.Right);
            freeNode(node);
        }

        /// <summary>
        /// Builds a pool of pool_size nodes (4 gives 4), and at least one node even when pool_size
        /// is 0 or less.
        /// </summary>
        public FixedSet(IComparer<T> comparer, int pool_size, int max_size)
        {
            this.comparer = comparer;
            this.max_size = max_size;
            enumerator = new Enumerator(this, pool_size);

            _pool = new Node(default(T));
            for (int indx = 0; indx < pool_size - 1; indx++)
            {
                Node n = new Node(default(T));
                n.Right = _pool;
                _pool = n;
            }
        }

        /// <summary>
        /// Number of items in the tree; Clear brings it back to 0 through freeNode.
        /// </summary>
        public int Count { get { return count; } }
        public int max_size { get; set; }

        public void Clear()
        {
            toPool(root);
            root = null;
        }

        /// <summary>
        /// Unlinks every pooled node so the garbage collector can reclaim them; later inserts
        /// allocate new nodes.
        /// </summary>
        public void FreePool()
        {
            while (_pool != null)
            {
                var tmp = _pool;
                _pool = tmp.Right;
                tmp.Right = null;
            }
        }

        public bool Add(T item)
        {
            // When full, the set keeps only its smallest max_size items. The rightmost node is the
            // current maximum, and a new item is accepted only if it compares less than it.
            // With max_size > 0, count is at least 1 here, so root is not null. A max_size of 0 or
            // less means no cap.
            if (max_size > 0 && count >= max_size)
            {
                // remove last item if greather then added
                var tmp = root;
                while (tmp.Right != null) tmp = tmp.Right;
                // With max_size 3 and items {1,4,7}: Add(5) removes 7 and keeps {1,4,5}, while
                // Add(7) or Add(9) returns false and leaves the set unchanged.
                if (comparer.Compare(item, tmp.Item) >= 0) return false;
                remove(tmp.Item);
            }
            return add(item);
        }

        /// <summary>
        /// Top-down red-black insertion: 4-nodes are split on the way down and any red-red pair is
        /// rotated away. A duplicate returns false before newNode runs, so it uses no pool node and
        /// does not change count.
        /// </summary>
        bool add(T item)
        {
            if (root == null)
            {
                root = newNode(item, isRed: false);
                return true;
            }

            Node current = root;
            Node parent = null;
            Node grandParent = null;
            Node greatGrandParent = null;

            // Search for a node
            int order = 0;
            while (current != null)
            {
                order = comparer.Compare(item, current.Item);
                if (order == 0)
                {
                    // We could have changed root node to red during the search process.
                    // We need to set it to black before we return.
                    root.IsRed = false;
                    return false;
                }

                // Split a 4-node into two 2-nodes
                if (Is4Node(current))
                {
                    Split4Node(current);
                    // We could have introduced two consecutive red nodes after split. Fix that by rotation.
                    if (IsRed(parent))
                    {
                        InsertionBalance(current, ref parent, grandParent, greatGrandParent);
                    }
                }
                // Move up the tree, keeping track of parent and grandparent
                greatGrandParent = grandParent;
                grandParent = parent;
                parent = current;
                // Goes left when the item compares smaller and right otherwise; an equal item has
                // already returned.
                current = (order < 0) ? current.Left : current.Right;
            }

            // We're ready to insert the new item
            Node node = newNode(item);

            // Connect the new node to the parent node.
            if (order > 0)
            {
                parent.Right = node;
            }
            else
            {
                parent.Left = node;
            }

            // Rebalancing is needed only when the new red node hangs under a red parent.
            if (parent.IsRed)
            {
                InsertionBalance(node, ref parent, grandParent, greatGrandParent);
            }
            // The root node is always black
            root.IsRed = false;
            return true;
        }

        /// <summary>
        /// True when the node and both of its children are black or null.
        /// </summary>
        static bool Is2Node(Node node)
        {
            return IsBlack(node) && IsNullOrBlack(node.Left) && IsNullOrBlack(node.Right);
        }

        /// <summary>
        /// Created once in the constructor with pool_size.
        /// </summary>
        Enumerator enumerator;
    }
}
