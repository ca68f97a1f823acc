/*
 * Tracks memory and loading state for scene objects, colliders and textures, and keeps the shared
 * SceneBuilder2 memory counters in step with them under strategy_lock_mem. ObjectMem combines one
 * mesh with its materials: it forwards Use/Load to each of them and binds them to the renderer
 * once all report ready. TextureMem reads texture bytes into a cycle buffer in Load, and Update,
 * on the graphics thread, turns that buffer into a Texture2D and releases the buffer.
 * ObjectColliderMem holds per-instance collider placement, property lookup and highlight meshes,
 * which RayCast tests through BVH callbacks to find the nearest hit. MemReserve2 books a block of
 * budget and answers once the running total drops below the red mark.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using amazon.lib;
using iGUI;

using ralveto;
    public sealed partial class SceneBuilder2 : SceneBuilder
    {
        //-------------------------------------------------------------

        partial class ObjectMem : ObjectBaseMem
        {
	        /// <summary>
	        /// Flag values are distinct powers of two, so they can be OR-ed together in one field.
	        /// </summary>
	        [Flags]
	        enum Bits
	        {
		        Water = 1,
		        Transpatent = 2,
		        Culling = 4
	        }

		    /// <summary>
		    /// Starts with only Culling set; Water and Transpatent are clear until set elsewhere.
		    /// </summary>
		    Bits bitsWaterTranspatentCulling = Bits.Culling;

		    /// <summary>
		    /// True only when the mesh and every material are in use; with an empty materials array
		    /// the mesh alone decides.
		    /// </summary>
		    public bool Used()
            {
                if (!meshMem.Used())
                    return false;

                foreach (MaterialMem m in materialsMem)
                    if (!m.Used())
                        return false;

                return true;
            }

            /// <summary>
            /// Adds one use to the mesh and to each material; the unloading branch of Update gives
            /// these back through UnUse.
            /// </summary>
            public void Use()
            {
                meshMem.Use();

                foreach (MaterialMem m in materialsMem)
                    m.Use();
            }

            /// <summary>
            /// Stops at the first part that fails, so later materials are not attempted in that
            /// call and false tells the caller to try again.
            /// </summary>
            public bool Load(SceneBuilder2 SB)
            {
                if (!meshMem.Load(SB))
                    return false;

                foreach (MaterialMem m in materialsMem)
                    if (!m.Load(SB))
                        return false;

                return true;
            }

            public void LoadMeshBreak(SceneBuilder2 SB)
            {
                meshMem.LoadMeshBreak(SB);
            }

            /// <summary>
            /// True as soon as any material still has a native texture waiting to be created.
            /// </summary>
            public bool ExistTextureNativeCreating()
            {
                foreach (MaterialMem m in materialsMem)
                    if (m.ExistNativeCreating())
                        return true;

                return false;
            }

            /// <summary>
            /// True as soon as any material reports a finished native texture, even if others are
            /// still pending.
            /// </summary>
            public bool ExistTextureNativeCreated()
            {
                foreach (MaterialMem m in materialsMem)
                    if (m.ExistNativeCreated())
                        return true;
                return false;
            }

		    /// <summary>
		    /// Advances loadState: while loading it waits for the mesh and textures, then assigns
		    /// lightmaps, builds the material array and binds everything to the GameObject; while
		    /// unloading it detaches the mesh and releases uses.
		    /// </summary>
		    public void Update(SceneBuilder2 SB)
		    {
			    if (IsLoadingMain)
			    {
				    // If the mesh is not ready, the state goes back to LoadingThread so the loader
				    // thread makes another pass before this runs again.
				    if (!meshMem.Update())
				    {
					    loadState = LoadState.LoadingThread;
					    return;
				    }

				    // Local copy of the array reference for the loops below.
				    MaterialMem[] materialsMem = this.materialsMem;

				    // Any texture that is not yet ready sends the object back to LoadingThread,
				    // just like an unready mesh.
				    foreach (MaterialMem m in materialsMem)
					    if (!m.UpdateTextures())
					    {
						    loadState = LoadState.LoadingThread;
						    return;
					    }

				    // Material i is matched with surface i of the mesh definition, so the surfaces
				    // array must be at least as long as materialsMem.
				    for (int i = 0; i < materialsMem.Length; i++)
				    {
					    vim.LightMapDef lightMap = null;
					    if (lightMaps != null)
					    {
						    int indx = meshMem.instance.def.surfaces[i].lightmap_index;
						    // Only an index inside the list picks a lightmap; with 3 lightmaps,
						    // indexes 0 to 2 are used, while -1 or 3 leave lightMap null.
						    if (indx >= 0 && indx <= lightMaps.Count - 1)
							    lightMap = lightMaps[indx];
					    }
					    materialsMem[i].Update(lightMap, ambientCube, meshMem.instance.def);
				    }

				    // The array is built only on the first completed load, so keywords are enabled
				    // once and later loads reuse the same Material objects.
				    if (materials == null)
				    {
					    materials = new Material[materialsMem.Length];
					    for (int i = 0; i < materialsMem.Length; i++)
					    {
						    materials[i] = materialsMem[i].instance;
						    // A vertex-colour lighting keyword is enabled only when the mesh has
						    // lights and the environment is not FlatColors; LightMaps selects the
						    // lightmap keyword and any other type selects the ambient one.
						    if (meshMem.instance.def.exist_lights && SB.sceneDef.environment.type != vim.EnvironmentDef.LightingType.FlatColors)
						    {
							    if (SB.sceneDef.environment.type == vim.EnvironmentDef.LightingType.LightMaps)
								    materials[i].EnableKeyword("VERTEX_COLOR_LIGHTING_LIGHTMAP");
							    else
								    materials[i].EnableKeyword("VERTEX_COLOR_LIGHTING_AMBIENTMAP");
						    }
					    }
				    }

				    // Without a GameObject the object is still marked Loaded; the mesh and
				    // materials are simply not attached here.
				    if (instance != null)
				    {
					    MeshFilter meshFilter = instance.GetComponent<MeshFilter>();
					    meshFilter.sharedMesh = meshMem.instance.mesh;
					    Renderer renderer = instance.GetComponent<Renderer>();
					    renderer.sharedMaterials = materials;
				    }

				    loadState = LoadState.Loaded;
			    }

			    if (IsUnloading)
			    {
				    if (instance != null)
				    {
					    // The mesh is detached from the filter before UnUse, so the renderer does
					    // not keep pointing at a mesh that may be released.
					    MeshFilter meshFilter = instance.GetComponent<MeshFilter>();
					    meshFilter.sharedMesh = null;
				    }

				    meshMem.UnUse(SB);

				    MaterialMem[] materialsMem = this.materialsMem;
				    // Materials of type VIM_NATIVE are skipped, so their use counters are not
				    // reduced here.
				    foreach (MaterialMem m in materialsMem)
					    if (m.def.materialType != vim.MaterialDef.MaterialType.VIM_NATIVE)
						    m.UnUse();

				    loadState = LoadState.None;
			    }
		    }

	    } // class ObjectMem

        //-------------------------------------------------------------

        public class ObjectColliderMem : ObjectBaseMem, Obj
        {
            /// <summary>
            /// Identifiers copied from the definition in PreCreate and reported again by TryGet.
            /// </summary>
            public long evvirel_id;
            /// <summary>
            /// Key passed to HierarchyLoader.GetExt to fetch the extended record for this object.
            /// </summary>
            public uint ext_offset_div4;
            public int db_scene_index;
            public long unique_evvirel_id;

            /// <summary>
            /// Taken from THIS.colliders by index in PreCreate, so several instances can share one
            /// ColliderMem.
            /// </summary>
            public ColliderMem colliderMem;

            /// <summary>
            /// Reciprocal of the largest scale component; for scale (2, 4, 1) the result is 1 / 4 =
            /// 0.25.
            /// </summary>
            public float invScale
            {
                get
                {
                    float maxs = scale.x;
                    if (maxs < scale.y)
                        maxs = scale.y;
                    if (maxs < scale.z)
                        maxs = scale.z;
                    return 1f / maxs;
                }
            }

            /// <summary>
            /// Objects with a negative bvhNodeIndex fall back to the base bounds; otherwise the
            /// quantized BVH node bounds are turned back into world values.
            /// </summary>
            public override bool GetAABB(out Vector3 aabbMin, out Vector3 aabbMax)
            {
                if (bvhNodeIndex < 0)
                    return base.GetAABB(out aabbMin, out aabbMax);

                QuantizedBvh bvh = Instance.bvhColliders;
                var node = bvh.m_quantizedContiguousNodes[bvhNodeIndex];
                aabbMin = bvh.unQuantize(ref node.aabbMin);
                aabbMax = bvh.unQuantize(ref node.aabbMax);
                return true;
            }

            /// <summary>
            /// Fills the property definition from the extended record; when GetExt fails it returns
            /// false and propertyDef stays default-constructed.
            /// </summary>
            public bool TryGet(out vim.ObjectPropertyDef propertyDef)
            {
                propertyDef = new vim.ObjectPropertyDef();

                vim.ObjectColliderDefExt ext;
				if (scene.HierarchyLoader.Instance.GetExt(ext_offset_div4, out ext))
                {
                    propertyDef.evvirel_id = evvirel_id;
                    propertyDef.DB_SceneIndex = db_scene_index;
                    propertyDef.authoring_tool_id = ext.authoring_tool_id;
                    propertyDef.DB_ParentPropsId = ext.parent_group_index64;
                    propertyDef.DB_PropsId = ext.obj_descriptor_index64;
                    propertyDef.unique_evvirel_id = unique_evvirel_id;

                    return true;
                }

                return false;
            }
            /// <summary>
            /// Colliders whose PreCreate failed have no colliderMem and are skipped.
            /// </summary>
            public override void InitUseCounter()
            {
                if (colliderMem == null)
                    return;
                colliderMem.InitUseCounter();
            }

            /// <summary>
            /// colliderMem is used without a null check, so this needs a successful PreCreate
            /// first.
            /// </summary>
            public void MemCheck(SceneBuilder2 SB)
            {
                colliderMem.MemCheck(SB);
            }

            /// <summary>
            /// Returns true at once if already created; on any failure it sets error and leaves
            /// isCreated false.
            /// </summary>
            public bool PreCreate(vim.ObjectColliderDef44 def)
            {
                if (isCreated)
                    return true;

                evvirel_id = def.evvirel_id;
                discipline = def.discipline;
                // A discipline of 0 is replaced with 31.
                if (discipline == 0)
                    discipline = 31;
                ext_offset_div4 = def.ext_offset_div4;
                phase_created_index = def.phase_created_index;
                phase_demolished_index = def.phase_demolished_index;
				scene_index = def.scene_index;
                db_scene_index = def.db_scene_index;
                level_index = def.level_index;
                semanticType_index = def.semanticType_index;
                unique_evvirel_id = def.unique_evvirel_id;

                float maxs = def.scale.x;
                if (maxs < def.scale.y)
                    maxs = def.scale.y;
                if (maxs < def.scale.z)
                    maxs = def.scale.z;
                // Rejects a degenerate scale such as (0, 0, 0), which also keeps invScale finite
                // for created objects.
                if (maxs <= 1e-5f)
                {
                    error = true;
                    return false;
                }
                // The transform is stored only after the scale check passes.
                rotation = def.rotation;
                scale = def.scale;
                position = def.position;

                int indx = def.collider_index;
                // Same range rule as the lightmap lookup: with 10 colliders only indexes 0 to 9
                // are accepted.
                if (indx < 0 || indx > THIS.colliders.Count - 1)
                {
                    error = true; return false;
                }
                colliderMem = THIS.colliders[indx];
                // On failure the reference is cleared, so InitUseCounter and BackLightWithColor
                // later return early for this object.
                if (!colliderMem.PreCreate())
                {
                    colliderMem = null;
                    error = true;
                    return false;
                }

                isCreated = true;
                // One bit chosen by object type; RayCast ANDs it with the query mask to filter
                // hits.
                layerMask = 1 << vim.ObjectDef.type2ObjectLayer(def.objectType);
                return true;
            }

		    /// <summary>
		    /// When the file map is in use this always reports loaded; otherwise the shared
		    /// collider decides.
		    /// </summary>
		    public bool Loaded(SceneBuilder2 SB)
		    {
			    if (SB.fileMap_isUsed)
				    return true;

			    ColliderMem colliderMem = this.colliderMem;
			    return colliderMem.Loaded();
		    }

		    /// <summary>
		    /// Adds a use before loading and marks the object Loaded whatever the collider load
		    /// does.
		    /// </summary>
		    public void Load(SceneBuilder2 SB)
		    {
			    ColliderMem colliderMem = this.colliderMem;
			    colliderMem.Use();
			    colliderMem.Load(SB);
			    loadState = LoadState.Loaded;
		    }

		    /// <summary>
		    /// Returns null when there is no property source, no extended record, no property ids,
		    /// or when reading fails.
		    /// </summary>
		    public IList<vim.EntryStringString> LoadProperties()
		    {
			    if (THIS.sceneProps == null)
				    return null;

			    vim.ObjectPropertyDef propertyDef;
			    if (!TryGet(out propertyDef))
				    return null;

			    // Both ids equal to -1 means there is no property entry to read.
			    if (propertyDef.DB_PropsId == -1 && propertyDef.DB_ParentPropsId == -1)
				    return null;

			    try
			    {
				    vim.ObjectDescripData props = new vim.ObjectDescripData();
				    THIS.sceneProps.GetProperties(propertyDef, props, true);
				    if(props.descriptions != null)
				    {
					    // The authoring tool id from the extended record is used first, and
					    // sceneProps is asked only when that is empty.
					    string strValue = propertyDef.authoring_tool_id;
					    if(string.IsNullOrEmpty(strValue))
						    strValue = THIS.sceneProps.GetAuthoringToolId(propertyDef);
					    if(!string.IsNullOrEmpty(strValue))
					    {
						    // Only an ungrouped entry keyed "Id" counts; an "Id" inside a group
						    // does not stop the extra entry from being added.
						    bool hasId = false;
						    foreach(var kv in props.descriptions)
						    {
							    if(string.IsNullOrEmpty(kv.group) && (kv.key == "Id")) // exist main Id
							    {
								    hasId = true;
								    break;
							    }
						    }
						    if(!hasId)
							    props.descriptions.Add(new vim.EntryStringString(){ key = "Id", value = strValue});
					    }
				    }

				    return props.descriptions;
			    }
			    catch(Exception e)
			    {
				    // Exceptions are logged and turned into a null result, so callers see the same
				    // outcome as "no properties".
				    Debug.Log(e.ToString());
				    return null;
			    }
		    }

		    /// <summary>
		    /// With state true, builds a highlight mesh with a shader chosen by clash/opaque, or
		    /// queues a request when the mesh cannot be built yet; with state false, drops any
		    /// request and destroys the object's highlight mesh.
		    /// </summary>
		    public void BackLightWithColor(bool state, Color color, bool clash, bool opaque, bool checkCount = true)
            {
                if (colliderMem == null)
                    return;

                if (state)
                {
                    // With checkCount set, once pending plus active highlights exceed 64 the call
                    // returns and the request is not recorded.
                    if (checkCount && THIS.backlightObjectsRequest.Count + THIS.backlightObjects.Count > 64)
                        return; // overload

                    // The clash culling test runs only while section clipping with a clipping cube
                    // is active.
                    if (clash && THIS.Clipping && THIS.IsSectionClipping && THIS.IsClippingCube)
                    {
                        Log.Write("BackLightWithColor clash {0}", color.ToString());
            
                        // planes clash test
                        var planes = THIS.clippingBoxPlanes;
		                
                        // A shared scratch array is filled with the six box planes, each with its
                        // normal and distance negated, which flips the side of each plane being
                        // tested.
                        Plane[] test_clash_planes = THIS.test_clash_planes;
		                for (int i = 0; i < 6; ++i)
		                {
			                var plane = planes[i];
			                plane.normal.Normalize();
			                plane.normal = -plane.normal;
			                plane.distance = -plane.distance;
			                test_clash_planes[i] = plane;
		                }
                        var bvh = Instance.bvhColliders;
                        if (bvh != null && bvhNodeIndex >= 0)
                        {
                            var node = bvh.m_quantizedContiguousNodes[bvhNodeIndex];
                            QuantizedBvh.Code code = bvh.testPlanesCode(ref node, test_clash_planes);
                            // A node reported OUTSIDE the flipped planes gets no highlight, and
                            // any pending request for it is cleared.
                            if (code == QuantizedBvh.Code.OUTSIDE)
                            {
                                if (THIS.backlightObjectsRequest.ContainsKey(this))
                                    THIS.backlightObjectsRequest.Remove(this);
                                return;
                            }
                        }
                    }

                    // A null mesh sends the call to the request branch below, which stores the
                    // colour and flags instead of a wrapper.
                    Mesh backlightMesh = colliderMem.CreateMesh();
                    if (backlightMesh != null)
                    {
                        if (THIS.backlightObjectsRequest.ContainsKey(this))
                            THIS.backlightObjectsRequest.Remove(this);

                        BacklightObjectWrapper wrapper = new BacklightObjectWrapper();
                        wrapper.backlightMesh = backlightMesh;

                        ShaderType type;

                        if (clash)
                        {
                            if (opaque)
                                type = ShaderType.ClashOpaque;
                            else
                                type = ShaderType.ClashTransparent;
                        }
                        else
                            type = ShaderType.Backlighter;

                        // Materials are cached per shader type and shared, so setting the colour
                        // here also changes the colour of every highlight using that type.
                        if (!THIS.highLightingMaterials.ContainsKey(type))
                            THIS.highLightingMaterials[type] = MaterialBuilder.Instance.Build(type);

                        wrapper.backlightMaterial = THIS.highLightingMaterials[type];
                        wrapper.backlightMaterial.color = color;
                        wrapper.backlightObject = this;

                        THIS.backlightObjects[this] = wrapper;
                    }
                    else
                    {
                        // An existing request is not overwritten, so the first colour and flags
                        // queued for this object remain.
                        if (!THIS.backlightObjectsRequest.ContainsKey(this))
                            THIS.backlightObjectsRequest[this] = new ObjectHighlighter.HighlightColor(color, clash, opaque);
                    }
                }
                else
                {
                    if (THIS.backlightObjectsRequest.ContainsKey(this))
                        THIS.backlightObjectsRequest.Remove(this);

                    // The GameObject.Destroy call releases the highlight mesh when the wrapper is
                    // removed.
                    if (THIS.backlightObjects.Count > 0)
                    {
                        if (!THIS.backlightObjects.ContainsKey(this))
                            return;
                        var wrapper = THIS.backlightObjects[this];
                        if (wrapper != null) // Concurrent exception fix
                        {
                            THIS.backlightObjects.Remove(this);
                            GameObject.Destroy(wrapper.backlightMesh); // real mesh mem free here 
                        }
                    }
                }

                // Reached after every change that does not return early.
                THIS.renderDisableScreenshotRequest();
            }

        } // class ObjectColliderMem

        //-------------------------------------------------------------

        class TextureMem
        {
			public int indx { get; private set; }

            public vim.TextureDef def;
            public bool isLightMap;

            /// <summary>
            /// -1 means not yet initialised; InitUseCounter moves it to 0, and UnUse releases
            /// memory when it falls back to 0.
            /// </summary>
            public int useCounter = -1;
            /// <summary>
            /// Estimated byte cost set in the constructor and used by every counter except the
            /// buffer counter.
            /// </summary>
            public int memSize;

            public bool instanceCreated;
            public Texture2D instance;

            /// <summary>
            /// Native texture handle set outside this class once a native-format texture has been
            /// created from the buffer.
            /// </summary>
            public IntPtr native = IntPtr.Zero;

            /// <summary>
            /// Cycle-buffer allocation holding the raw file bytes between Load and Update.
            /// </summary>
            public byte[] buffer;

            public bool error;

            /// <summary>
            /// Tick at which this texture was last counted by MemCheck.
            /// </summary>
            public int strategy_tick;

            /// <summary>
            /// Any format other than jpg and png goes through the native texture path rather than
            /// LoadImage.
            /// </summary>
            public bool IsNative { get 
			{ 
				return def.format != vim.TextureDef.ImageFormat.jpg && def.format != vim.TextureDef.ImageFormat.png;
			} 
		    }

		    public void InitUseCounter()
            {
                if (useCounter == -1)
                    useCounter = 0;
            }

		    /// <summary>
		    /// Counts memSize at most once per strategy tick; returns false if already counted this
		    /// tick or if the strategy currently disables this category. With bInc false nothing is
		    /// stamped or added, so the check can be repeated.
		    /// </summary>
		    public bool MemCheck(SceneBuilder2 SB, bool bInc)
            {
                if (strategy_tick != SB.strategy_cur_tick)
                {
                    if (bInc)
                        strategy_tick = SB.strategy_cur_tick;

                    if (isLightMap)
                    { if (SB.strategyIsNoLightMaps) return false; }
				    else
					    if (SB.strategyIsNoTextures) return false;

                    if (bInc)
                        SB.strategy_cur_check_frustum_mem += memSize;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Adds or removes memSize in the lightmap or texture total and in the overall total,
            /// all under one lock.
            /// </summary>
            private void MemInc(SceneBuilder2 SB, bool bInc)
            {
                int inc = bInc ? memSize : -memSize;
                lock (SB.strategy_lock_mem)
                {
                    if (isLightMap)
                        SB.strategy_cur_mem_lightmaps += inc;
                    else
                        SB.strategy_cur_mem_textures += inc;
                    SB.strategy_cur_mem += inc;
                }
            }

            /// <summary>
            /// Tracks memory of created texture instances only.
            /// </summary>
            private void MemRealInc(SceneBuilder2 SB, bool bInc)
            {
                int inc = bInc ? memSize : -memSize;
                lock (SB.strategy_lock_mem)
                {
                    SB.strategy_cur_mem_real += inc;
                }
            }
		    /// <summary>
		    /// The buffer counter uses the stored file length, not memSize.
		    /// </summary>
		    public void MemBufInc(SceneBuilder2 SB, bool bInc)
		    {
			    lock (SB.strategy_lock_mem)
			    {
				    SB.strategy_cur_mem_buf += bInc ? (int)def.storage.lenght : -(int)def.storage.lenght;
			    }
		    }
		    /// <summary>
		    /// The decrement and release happen under one lock, so no other use can be added
		    /// between them.
		    /// </summary>
		    public void UnUse()
            {
                lock (this)
                {
                    useCounter--;
                    RemoveUnUsed();
                }
            }

            /// <summary>
            /// At zero uses, a created texture frees its instance, its native handle and both
            /// counters added for it; a texture that only holds a buffer frees the buffer and its
            /// two counters.
            /// </summary>
            public void RemoveUnUsed()
            {
                lock (this)
                {
                    if (useCounter == 0)
                    {
                        if (instanceCreated)
                        {
                            GameObject.Destroy(instance);
                            instance = null;
                            instanceCreated = false;
                            if (native != IntPtr.Zero)
                            {
                                SceneBuilder_DeleteTexture(native);
                                native = IntPtr.Zero;
                            }
                            MemInc(THIS, false);
                            MemRealInc(THIS, false);
                        }
                        else
                        {
                            if (buffer != null)
                            {
                                MemBufInc(THIS, false); 
                                CycleBuf2.FreeTextureBuf(this);
                                MemInc(THIS, false);
                            }
                        }
                    }
                }
            }

            public bool Used()
            {
                return useCounter > 0;
            }

            public void Use()
            {
                lock (this)
                {
                    useCounter++;
                }
            }

            /// <summary>
            /// Returns false only when the cycle buffer cannot be allocated, so the caller retries;
            /// all other outcomes, including errors and categories disabled by the strategy, return
            /// true.
            /// </summary>
            public bool Load(SceneBuilder2 SB)
            {
			    // single thread code!
			    if (instanceCreated || buffer != null || native != IntPtr.Zero || error)
                    return true;

                // A zero-length entry is marked as an error, so later loads and updates skip it.
                if (def.storage.lenght == 0)
                {
                    error = true;
                    return true;
                }

                if (isLightMap)
				{ if (SB.strategyIsNoLightMaps) return true; }
				else
					if(SB.strategyIsNoTextures) return true;

				if (!CycleBuf2.AllocTextureBuf(this, (int)def.storage.lenght))
				    return false;

                // Both counters are added before reading; Update removes the buffer counter and
                // either moves the amount to the real counter or takes it back on error.
                MemBufInc(SB, true);
                MemInc(SB, true);

                try
                {
                    // Reads are serialised on the storage monitor, covering both the shared-file
                    // and the zip path.
                    lock (SB.storage.UpdateMonitor)
                    {
                        string shareFileName;
                        long shareFileOffset;
                        // Shared file: a native reader fills the buffer through a GCHandle that is
                        // freed right after the call.
                        if (SB.getSharedFile(SB, def.storage.blob_index, -1, out shareFileName, out shareFileOffset))
                        {
                            // FileMap
                            GCHandle hLoad = GCHandleAlloc(new LoadTextureArgs() { buf = buffer });
                            bool bLoad = SceneBuilder_LoadTexture(SB.sharedFileStream.Handle, shareFileOffset + (long)def.storage.offset, (int)def.storage.lenght, GCHandleAddr(hLoad));
                            hLoad.Free();
                            if (!bLoad)
                                throw new Exception(String.Format("Error reading texture from file {0}", shareFileName));

                        }
                        else
                            // zip
                        using (var file = SB.storage.OpenEntry(SB.getBlobPath(def.storage.blob_index)))
                        {
                            // Zip: seek to the entry offset and read the stored length into the
                            // buffer.
                            file.Position = (long)def.storage.offset;
                            file.Read(buffer, 0, (int)def.storage.lenght);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // The exception is logged through the Unity dispatcher, and the error flag
                    // makes Update discard the buffer.
                    UnityDispatcher.BeginInvoke(() =>
                    {
                        DebugConsole.LogError("SceneBuilder thread: {0}", exception.ToString());
                    });
                    error = true;
                }

                if (IsNative && !error)
                {
                    // Native formats are queued for the native texture thread, which is expected
                    // to set native or error before Update can finish.
                    SB.threadAddForLoadNativeTexture(this);
                }

                return true;
            }

            /// <summary>
            /// True while the bytes are loaded but no native handle exists yet and no error has
            /// occurred.
            /// </summary>
            public bool IsNativeCreating()
            {
                if (!IsNative || instanceCreated)
                    return false;

                if (buffer != null && native == IntPtr.Zero && !error)
                    return true;
				
                return false;
            }

            /// <summary>
            /// True when a buffered native-format texture has either its handle or an error, so
            /// Update can finish it.
            /// </summary>
            public bool IsNativeCreated()
            {
                if (!IsNative || instanceCreated)
                    return false;

                if (buffer != null)
                {
                    if (native != IntPtr.Zero || error)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Returns false only while waiting for the buffer or the native handle; otherwise it
            /// builds the texture or records an error, releases the buffer, and returns true.
            /// </summary>
            public bool Update()
            {
			    // single graphic thread code!
			    if (instanceCreated)
                    return true;

                if (error)
                {
                    // After an error only the buffer and its counter are released here.
                    if (buffer != null)
                    {
                        MemBufInc(THIS, false);
                        CycleBuf2.FreeTextureBuf(this);
                    }

                    return true;
                }

                if (buffer == null)
                    return false;

                if (isLightMap)
                {
                    // Lightmaps are decoded with LoadImage, which resizes the zero-size texture to
                    // the image.
                    instance = new Texture2D(0, 0, TextureFormat.ARGB32, false);
                    if (!instance.LoadImage(buffer))
                    {
                        DebugConsole.LogError("Can't load image for lightMap, blob: {0}", THIS.getBlobPath(def.storage.blob_index));
                        error = true;
                    }
                    else
                    {
                        // Apply(false, true) uploads without mipmaps and drops the CPU copy; point
                        // filtering follows.
                        instance.Apply(false, true);
                        instance.anisoLevel = 0;
                        instance.filterMode = FilterMode.Point;
                        instanceCreated = true;
                    }
                }
                else
                    if (IsNative)
                {
                    if (native != IntPtr.Zero)
                    {
                        // Formats not listed in the switch keep DXT1.
                        TextureFormat unityFormat = TextureFormat.DXT1;
                        switch (def.format)
                        {
                            case vim.TextureDef.ImageFormat.dxt1:
                                unityFormat = TextureFormat.DXT1; break;
                            case vim.TextureDef.ImageFormat.dxt5:
                                unityFormat = TextureFormat.DXT5; break;
                            case vim.TextureDef.ImageFormat.pvrtc_rgb2:
                                unityFormat = TextureFormat.PVRTC_RGB2; break;
                            case vim.TextureDef.ImageFormat.pvrtc_rgba2:
                                unityFormat = TextureFormat.PVRTC_RGBA2; break;
                            case vim.TextureDef.ImageFormat.pvrtc_rgb4:
                                unityFormat = TextureFormat.PVRTC_RGB4; break;
                            case vim.TextureDef.ImageFormat.pvrtc_rgba4:
                                unityFormat = TextureFormat.PVRTC_RGBA4; break;
                        }

                        // Wraps the existing native texture instead of copying pixels.
                        instance = Texture2D.CreateExternalTexture(def.width, def.height, unityFormat, true, true, native);
                        if (instance == null)
                        {
                            DebugConsole.LogError("Can't create external texture, blob: {0}", THIS.getBlobPath(def.storage.blob_index));
                            error = true;
                        }

                        if (!error)
                            instance.filterMode = FilterMode.Trilinear;
                        instanceCreated = true;
                    }
                    else
                        return false;
                }
                else
                {
                    // The 2x2 size is a placeholder that LoadImage replaces with the image size.
                    instance = new Texture2D(2, 2);
                    if (!instance.LoadImage(buffer))
                    {
                        DebugConsole.LogError("Can't load image for texture, blob: {0}", THIS.getBlobPath(def.storage.blob_index));
                        error = true;
                    }
                    else
                    {
                        instance.filterMode = FilterMode.Trilinear;
                        // With bMakeTextureReadOnly, mipmaps are rebuilt and the CPU copy is
                        // dropped.
                        if (THIS.bMakeTextureReadOnly)
                            instance.Apply(true, true);
                        instanceCreated = true;
                    }
                }

                // Every path that reaches here releases the buffer and its counter.
                MemBufInc(THIS, false);
                CycleBuf2.FreeTextureBuf(this);
                // On error, any instance and handle are released and the budget added in Load is
                // taken back; on success the same amount is added to the real counter.
                if (error)
                {
                    if (instance != null)
                    {
                        GameObject.Destroy(instance);
                        instance = null;
                        if (native != IntPtr.Zero)
                        {
                            SceneBuilder_DeleteTexture(native);
                            native = IntPtr.Zero;
                        }
                    }
                    MemInc(THIS, false);
                }
                else
                    MemRealInc(THIS, true);
                return true;
            }

            /// <summary>
            /// Runs Use, Load and Update in one call on the current thread; for native formats
            /// Update keeps waiting until the native handle exists, so the result can be false.
            /// </summary>
            public bool LoadAndCreate()
            {
                if (instanceCreated)
                    return true;

                Use();
                Load(THIS);
                Update();

                return instanceCreated;
            }

            public TextureMem(int indx, bool isLightMap, vim.TextureDef def)
            {
                this.indx = indx;
                this.isLightMap = isLightMap;
                this.def = def;

                // Lightmaps count 4 bytes per pixel: 256x256 gives 262144.
                if (this.isLightMap)
                    memSize = def.width * def.height * 4;
                else // hi mip map memory consumption for uncompressed rgba 4/3
                    switch (def.format)
                    {
                        case vim.TextureDef.ImageFormat.jpg:
                        case vim.TextureDef.ImageFormat.png:
                            // The 4/3 factor adds a full mip chain: a 256x256 jpg gives 262144 * 4
                            // / 3 = 349525.
                            memSize = (int)(def.width * def.height * 4 * 4 / 3d); //guest
                            break;
                        case vim.TextureDef.ImageFormat.dxt1:
                            // 8 bytes per 4x4 block, rounding sizes up: 100x60 gives 25 * 15 * 8 =
                            // 3000, and 4000 with mipmaps.
                            memSize = (int)((def.width + 3) / 4 * ((def.height + 3) / 4) * 8 * 4 / 3d);
                            break;
                        case vim.TextureDef.ImageFormat.dxt5:
                            // DXT5 doubles DXT1 to 16 bytes per block: 100x60 gives 8000.
                            memSize = (int)((def.width + 3) / 4 * ((def.height + 3) / 4) * 16 * 4 / 3d);
                            break;
                        case vim.TextureDef.ImageFormat.pvrtc_rgb2:
                        case vim.TextureDef.ImageFormat.pvrtc_rgba2:
                            {
                                // 2 bpp PVRTC uses 8x4 blocks of 8 bytes with at least 2 blocks
                                // per side: 64x64 gives 8 * 16 * 8 = 1024, and 1365 with mipmaps.
                                int blockPixels = 32; // block 8x4
                                int blockX = def.width / 8;
                                int blockY = def.height / 4;
                                int bitsPerPixel = 2;
                                if (blockX < 2)
                                    blockX = 2;
                                if (blockY < 2)
                                    blockY = 2;
                                int len = blockX * blockY * (blockPixels * bitsPerPixel / 8);
                                memSize = (int)((len) * 4 / 3d);
                            }
                            break;
                        case vim.TextureDef.ImageFormat.pvrtc_rgb4:
                        case vim.TextureDef.ImageFormat.pvrtc_rgba4:
                            {
                                // 4 bpp PVRTC uses 4x4 blocks of 8 bytes: 64x64 gives 16 * 16 * 8
                                // = 2048, and 2730 with mipmaps.
                                int blockPixels = 16; // block 4x4
                                int blockX = def.width / 4;
                                int blockY = def.height / 4;
                                int bitsPerPixel = 4;
                                if (blockX < 2)
                                    blockX = 2;
                                if (blockY < 2)
                                    blockY = 2;
                                int len = blockX * blockY * (blockPixels * bitsPerPixel / 8);
                                memSize = (int)((len) * 4 / 3d);
                            }
                            break;
                        // Unlisted formats are estimated like uncompressed RGBA.
                        default:
                            memSize = (int)(def.width * def.height * 4 * 4 / 3d); //guest
                            break;
                    }
            }
        } // class TextureMem

        //-------------------------------------------------------------

        public partial class PriorityQueueGC
        {
            /// <summary>
            /// List used as the backing store of the heap.
            /// </summary>
            private List<Item> _baseHeap;

            public PriorityQueueGC()
            {
                _baseHeap = new List<Item>();
            }
            /// <summary>
            /// The capacity only presizes the list; the queue still starts empty.
            /// </summary>
            public PriorityQueueGC(int capacity)
            {
                _baseHeap = new List<Item>(capacity);
            }
        } //class PriorityQueueGC

        //-------------------------------------------------------------

        private class BinaryReaderNoClose : BinaryReader
        {
            /// <summary>
            /// Close and Dispose are empty, so disposing the reader leaves the wrapped stream open
            /// for further use.
            /// </summary>
            public override void Close()
            {
            }
            protected override void Dispose(bool disposing)
            {
            }
            public BinaryReaderNoClose(Stream input)
                : base(input)
            {
            }
        } // class BinaryReaderNoClose

        //-------------------------------------------------------------

        private class RayCast
        {
            /// <summary>
            /// Query state set by ReSet, plus the nearest hit found so far.
            /// </summary>
            public Ray ray;
            public Vector3 ray_end;
            public int layerMask;
            public float maxDistance;
            /// <summary>
            /// Squared limits let hits be compared without square roots.
            /// </summary>
            public float maxDistance2;
            public float nearestDistance2;
            public ObjectColliderMem nearest;
            public Vector3 nearestNormal;
            public bool nearestBackface;
            public Vector3 nearest_vert0;
            public Vector3 nearest_vert1;
            public Vector3 nearest_vert2;
            public QuantizedBvh.NodeOverlapCallback bvhCallback;
            public RayCast()
            {
                // The callback delegate is created once here and reused for every BVH traversal.
                bvhCallback = bvhCallBackEvent;
            }
            /// <summary>
            /// When true, visible but transparent objects are skipped by the BVH callback.
            /// </summary>
            public bool check4transparency = true;

            /// <summary>
            /// Tests one object directly, skipping the layer, show-mode and visibility filters that
            /// the BVH callback applies; returns true only when this hit becomes the new nearest.
            /// </summary>
            public bool Intersect(ObjectColliderMem obj)
            {
                if (!obj.error && obj.Loaded(Instance))
                {
                    float distance2 = 0f;
                    Vector3 normal = new Vector3();
                    bool backface = false;
                    if (intersect(obj, ref distance2, ref normal, ref backface))
                        if (distance2 <= maxDistance2)
                            if (nearest == null || distance2 < nearestDistance2)
                            {
                                nearest = obj;
                                nearestDistance2 = distance2;
                                nearestNormal = normal;
                                nearestBackface = backface;
                                nearest_vert0 = bhvo_vert0;
                                nearest_vert1 = bhvo_vert1;
                                nearest_vert2 = bhvo_vert2;
                                return true;
                            }
                }
                return false;
            }

            void bvhCallBackEvent(int subPart, int triangleIndex)
            {
                // Rebuilds the object index from two 16-bit halves: subPart 2 and triangleIndex 5
                // give 131077; indexes outside the list are ignored.
                int objarrayIndx = (subPart << 16) | triangleIndex;

                SceneBuilder2 SB = SceneBuilder2.Instance;
                if (objarrayIndx < 0 || objarrayIndx >= SB.objectsColliderList.Count)
                    return;

                ObjectColliderMem obj = SB.objectsColliderList[objarrayIndx];
                bool ok = !obj.error && obj.Loaded(SB);

                // Objects whose layer bit is not in the query mask are rejected.
                if (ok)
                    if ((layerMask & obj.layerMask) == 0)
                        ok = false;
            
                // In ExcludeSelected or OnlySelected mode, objects are filtered by whether they
                // are in the selection.
                if (ok) // show filtrator
                    if (SB.showMode != ShowMode.Normal)
                    {
                        bool selected = SB.mapSelected.containsKey(obj);
                        switch (SB.showMode)
                        {
                            case ShowMode.ExcludeSelected: 
                                ok = !selected; 
                                break;
                            case ShowMode.OnlySelected: 
                                ok = selected; 
                                break;
                        }

                        if (!ok)
                            return;
                    }

                // Invisible objects are rejected, and so are transparent ones when
                // check4transparency is set.
                if (ok)
                {
                    bool transpatent;
                    if (!obj.IsVisible(out transpatent, false))
                        ok = false;
                    else if (check4transparency && transpatent)
                        ok = false;
                }

                // Same nearest-hit update as Intersect, but without a return value.
                if (ok)
				{
					float distance2 = 0f;
					Vector3 normal = new Vector3();
					bool backface = false;
					if (intersect(obj, ref distance2, ref normal, ref backface))
						if (distance2 <= maxDistance2)
							if (nearest == null || distance2 < nearestDistance2)
							{
								nearest = obj;
								nearestDistance2 = distance2;
								nearestNormal = normal;
								nearestBackface = backface;
                                nearest_vert0 = bhvo_vert0;
                                nearest_vert1 = bhvo_vert1;
                                nearest_vert2 = bhvo_vert2;
                            }
				}
            } // bvhCallBackEvent

            /// <summary>
            /// Triangle of the last hit, already in world space; copied only when that hit becomes
            /// the nearest.
            /// </summary>
            Vector3 bhvo_vert0;
            Vector3 bhvo_vert1;
            Vector3 bhvo_vert2;
            /// <summary>
            /// Moves the ray ends into the object's local space for the collider test, then maps
            /// the hit back to world space, so distances from different objects are compared in the
            /// same units.
            /// </summary>
            bool intersect(ObjectColliderMem obj, ref float dist2, ref Vector3 normal, ref bool backface)
            {
                Matrix4x4 invt = obj.instanceInverseMatrix;
                Vector3 begin = invt.MultiplyPoint3x4(ray.origin);
                Vector3 end = invt.MultiplyPoint3x4(ray_end);

                float dist = obj.colliderMem.Intersect(begin, end, ref normal, ref backface);

                // Only a positive distance counts as a hit; 0 is treated as a miss.
                if (dist > 0.0)
                {
                    Ray localRay = new Ray(begin, invt.MultiplyVector(ray.direction));
                    Vector3 pt = localRay.GetPoint(dist);

                    Matrix4x4 tmat = obj.instanceMatrix;
                    Vector3 worldPt = tmat.MultiplyPoint3x4(pt);
                    dist2 = (worldPt - ray.origin).sqrMagnitude;
                    normal = tmat.MultiplyVector(normal);

                    obj.colliderMem.GetIntersectTriangle(ref bhvo_vert0, ref bhvo_vert1, ref bhvo_vert2);
                    bhvo_vert0 = tmat.MultiplyPoint3x4(bhvo_vert0);
                    bhvo_vert1 = tmat.MultiplyPoint3x4(bhvo_vert1);
                    bhvo_vert2 = tmat.MultiplyPoint3x4(bhvo_vert2);
                

                    return true;
                }

                // A miss reports a very large squared distance that no limit passes.
                dist2 = 1e18f;
                return false;
            } // intersect

            /// <summary>
            /// Must be called before each query; nearestDistance2 is set after maxDistance2 so it
            /// starts at the new limit, and nearest is cleared.
            /// </summary>
            public void ReSet(Ray ray, float maxDistance, int layerMask)
            {
                this.ray = ray;
                this.ray_end = ray.GetPoint(maxDistance);

                this.maxDistance = maxDistance;
                this.maxDistance2 = maxDistance * maxDistance;
                this.nearestDistance2 = maxDistance2;
                this.layerMask = layerMask;

                nearest = null;
            }

        } // class RayCast

        //-------------------------------------------------------------

        public class MemReserve2 : MemReserve
        {
            /// <summary>
            /// Builder captured at creation; counters are changed only while it is still the
            /// current instance.
            /// </summary>
            private SceneBuilder2 sb;
            long memSize;

            /// <summary>
            /// Disposed once closed or once a different SceneBuilder2 has become current.
            /// </summary>
            public override bool IsDisposed { get { return sb == null || sb != SceneBuilder2.Instance; } }

            /// <summary>
            /// Takes back the three amounts added by the constructor and clears sb, so a second
            /// close does nothing, then wakes the builder thread.
            /// </summary>
            protected override void close()
            {
                if (IsDisposed)
                    return;

                lock (sb.strategy_lock_mem)
                {
                    sb.strategy_cur_mem_reserve -= memSize;
                    sb.strategy_cur_mem -= memSize;
                    sb.strategy_min_frustum_mem -= memSize;
                    sb = null;
                }

                if (SceneBuilder2.Instance != null)
                    SceneBuilder2.Instance.threadWakeup();
            } // close

            /// <summary>
            /// Ready once the total is below the red mark, or once the mesh counter is 0.
            /// </summary>
            protected override void update()
            {
                if (IsDisposed)
                    return;

                lock (sb.strategy_lock_mem)
                {
                    ready = sb.strategy_cur_mem < sb.strategy_red_mem;
                    if (!ready)
                        ready = sb.strategy_cur_mem_meshes == 0;
                }

                if (ready)
                    doAnswer();
            }

            /// <summary>
            /// A negative size is treated as 0; the amount is added at once, and if over the red
            /// mark the builder thread is woken and an Updater is queued to check again.
            /// </summary>
            public MemReserve2(long memSizeBytes, System.Action<MemReserve> answer) : base(answer)
            {
                if (memSizeBytes < 0) 
                    memSizeBytes = 0;

                sb = SceneBuilder2.Instance;

                memSize = memSizeBytes;
                lock (sb.strategy_lock_mem)
                {
                    sb.strategy_cur_mem_reserve += memSizeBytes;
                    sb.strategy_cur_mem += memSizeBytes;
                    sb.strategy_min_frustum_mem += memSizeBytes;

                    ready = sb.strategy_cur_mem < sb.strategy_red_mem;  
                }

                if (ready)
                    doAnswer();
                else
                {
                    SceneBuilder2.Instance.threadWakeup();
                    UnityDispatcher.BeginInvoke(new Action(new MemReserve.Updater(this).update));
                }
            }

        } // class MemReserve2


    }
