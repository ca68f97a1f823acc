/*
 * Decodes mesh LOD data from storage blobs into CPU arrays, builds Unity meshes from those arrays,
 * keeps the builder's memory counters in step, and prepares scene objects for rendering. A LOD
 * passes through Use and then Load, which reads the buffer either with a native reader on a shared
 * file or by managed decoding of the full or quantized layouts. Update then builds the Mesh and
 * frees the buffer, and UnUse at a zero count destroys the mesh or discards the buffer. Each step
 * moves the LOD's memory between counters guarded by strategy_lock_mem. MeshMemExt and its nested
 * types derive a variant mesh from an origin LOD that keeps only, or removes, selected index
 * ranges. ObjectMem.PreCreate resolves an object definition into its mesh, per-surface materials
 * and, when a water material is present, a water GameObject.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using UnityEngine.Rendering;
using System.Runtime.InteropServices;

using SysMem = System.Int64;
using DrvMem = System.Int64;

#region Memory
/// MEMORY START //////////////////////////////////////////////////////////////////////////////////////////////////////
public sealed partial class SceneBuilder2 : SceneBuilder
{
    partial class MeshMem
    {
        public partial class LodBuf
        {
            /// <summary>
            /// Fills this buffer's CPU arrays for one LOD from blob storage and charges its byte
            /// size to the builder's buffer memory. Returns false only when Create fails. Read
            /// errors are thrown inside the try and logged, and the method still marks the buffer
            /// loaded and returns true.
            /// </summary>
            public bool Load(SceneBuilder2 SB, vim.LodDef def)
            {
                // The byte estimate is computed once and reused on later loads: 12 bytes per
                // position, 4 per color, 8 per UV set, 12 per normal, 16 per tangent, 4 per light
                // color and 4 per index. Example: 100 vertices with normals and uv1, plus one
                // 300-index surface, give 1200 + 800 + 1200 + 1200 = 4400 bytes.
                if (memBuf == 0)
                {
                    int vertexCount = def.verticesCount;
                    memBuf = vertexCount * 3 * 4;
                    if (def.exist_colors)
                        memBuf += vertexCount * 4;
                    if (def.exist_uv1)
                        memBuf += vertexCount * 8;
                    if (def.exist_uv2)
                        memBuf += vertexCount * 8;
                    if (def.exist_normals)
                        memBuf += vertexCount * 3 * 4;
                    if (def.exist_tangents)
                        memBuf += vertexCount * 4 * 4;
                    if (def.exist_lights)
                        memBuf += vertexCount * 4;
                    for (int i = 0; i < def.surfaces.Count; i++)
                    {
                        vim.SurfaceDef surface = def.surfaces[i];
                        memBuf += surface.indicesCount * 4;
                    }
                }
                // The reads below write into vertices, surfaces and the other arrays by index, so
                // those arrays must already hold at least def's vertex and index counts when this
                // returns true.
                if (!Create(def))
                    return false;
                // Memory is charged before reading, so the charge stands even if the read below
                // fails and is only logged.
                MemBufInc(SB, true);
                try
                {
                    // Holding the storage monitor serializes this read with any other code that
                    // locks the same monitor.
                    lock (SB.storage.UpdateMonitor)
                    {
                        string blobPath;
                        long blobOffset;
                        // When the blob lies inside a shared file, the native reader decodes it
                        // straight from that file's handle. Otherwise the entry is opened as a
                        // stream and decoded in managed code below.
                        if (SB.getSharedFile(SB, def.storage.blob_index, (int)def.storage.lenght, out blobPath, out blobOffset))
                        {
                            // The argument block is pinned so native code can write into the
                            // arrays through its address. The handle is freed right after the
                            // call, before the result is checked.
                            GCHandle args = GCHandleAlloc(new LoadLodArgs
                                                          {
                                                              buf       = SB.sharedLoadBuf,
                                                              vertices  = vertices,
                                                              colors    = colors,
                                                              uvs1      = uvs1,
                                                              uvs2      = uvs2,
                                                              normals   = normals,
                                                              tangents  = tangents,
                                                              lights    = lights,
                                                              surfaces  = surfaces
                                                          }
                                                         );
                            // The absolute file offset is the blob's position in the shared file
                            // plus the LOD's offset within the blob. The format value tells the
                            // native side which layout to decode.
                            bool successeded = SceneBuilder_LoadLod(SB.sharedFileStream.Handle, blobOffset + def.storage.offset, (int)def.storage.lenght, GCHandleAddr(args), (int)def.format);
                            args.Free();
                            if (!successeded)
                                throw new Exception(string.Format("Error reading lod from file {0}", blobPath));
                        } else
                        {
                            // The stream is disposed when the using block ends, including when a
                            // decode exception is thrown.
                            using (Stream file = SB.storage.OpenEntry(SB.getBlobPath(def.storage.blob_index)))
                            {
                                BinaryReader reader = new BinaryReader(file);
                                // All reads proceed sequentially from this position, so the order
                                // of sections below must match the stored layout exactly.
                                file.Position = def.storage.offset;
                                int vertexCount = def.verticesCount;
                                // Full layout: positions, colors, uv1, uv2, normals and tangents
                                // as raw floats or bytes, then each surface's indices, then light
                                // colors last. Sections whose flag is false take no bytes.
                                if (def.format == vim.LodDef.Format.Full)
                                {
                                    for (int i = 0; i < vertexCount; i++)
                                        vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    // Colors store three bytes per vertex, and alpha is forced to
                                    // 255.
                                    if (def.exist_colors)
                                        for (int i  = 0; i < vertexCount; i++)                                                  
                                            colors[i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), 255);    
                                    if (def.exist_uv1)                                                                             
                                        for (int i = 0; i < vertexCount; i++)                                                   
                                            uvs1[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());                        
                                    if (def.exist_uv2)                                                                             
                                        for (int i = 0; i < vertexCount; i++)                                                   
                                            uvs2[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());                        
                                    if (def.exist_normals)                                                                         
                                        for (int i = 0; i < vertexCount; i++)                                                   
                                            normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    if (def.exist_tangents)                                                                        
                                        for (int i = 0; i < vertexCount; i++)                                                   
                                            tangents[i] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    // Indices are stored as unsigned 16-bit values and widened
                                    // into the int arrays, so one surface can address only
                                    // vertices 0 to 65535.
                                    for (int j = 0; j < surfaces.Length; j++)
                                    {
                                        int index_count = def.surfaces[j].indicesCount;
                                        int[] surface = surfaces[j];
                                        for (int i = 0; i < index_count; i++)
                                            surface[i] = reader.ReadUInt16();
                                        surfaces[j] = surface;
                                    }
                                    // Light colors follow the indices in the stream rather than
                                    // the other vertex attributes, and keep all four bytes
                                    // including alpha.
                                    if (def.exist_lights)                                                                          
                                        for (int i = 0; i < vertexCount; i++)                                                   
                                            lights[i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                                } else if (def.format == vim.LodDef.Format.Quantized)
                                {
                                    // The quantized layout starts with a per-axis scale and
                                    // offset, 24 bytes in all, that map 16-bit position values
                                    // back to floats.
                                    Vector3 scale  = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    Vector3 offset = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    // Each axis decodes as offset + scale * q. Example: scale.x
                                    // 0.01, offset.x -5 and q 1000 give x = 5.0.
                                    for (int i = 0; i < vertexCount; i++)
                                        vertices[i] = new Vector3(offset.x + scale.x * reader.ReadUInt16(), offset.y + scale.y * reader.ReadUInt16(), offset.z + scale.z * reader.ReadUInt16());
                                    if (def.exist_colors)                                                                          
                                        for (int i = 0; i < vertexCount; i++)                                                   
                                            colors[i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), 255);
                                    // The quantized format keeps uv1 as full floats; only uv2 is
                                    // compressed.
                                    if (def.exist_uv1)
                                        for (int i = 0; i < vertexCount; i++)
                                            uvs1[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                                    // uv2 components are 16-bit values scaled by 1/4095, so 0 maps
                                    // to 0 and 4095 to 1.0. A value of 2048 gives about 0.5001,
                                    // and values above 4095 land beyond 1.
                                    if (def.exist_uv2)
                                    {
                                        float k = 1 / 4095.0f;
                                        for (int i = 0; i < vertexCount; i++)
                                            uvs2[i] = new Vector2(k * reader.ReadUInt16(), k * reader.ReadUInt16());
                                    }
                                    if (def.exist_normals)
                                    {
                                        // The sine and cosine lookup tables must be filled before
                                        // the first normal is decoded. The call is repeated for
                                        // tangents so that either section can appear alone.
                                        initSinCos256();

                                        for (int i = 0; i < vertexCount; i++)
                                        {
                                            // Each normal is one 16-bit word. The low byte picks
                                            // table entry ex and the high byte entry ey, combined
                                            // in spherical-coordinate form (sin ex cos ey, sin ex
                                            // sin ey, cos ex).
                                            UInt16 n = reader.ReadUInt16();
                                            int ex = (n     ) & 0xff;                                                          
                                            int ey = (n >> 8) & 0xff;                                                          
                                            normals[i] = new Vector3(sin256[ex] * cos256[ey], sin256[ex] * sin256[ey], cos256[ex]);
                                        }
                                    }
                                    if (def.exist_tangents)
                                    {
                                        initSinCos256();

                                        for (int i = 0; i < vertexCount; i++)
                                        {
                                            // Tangents pack ex in the low byte and a 7-bit ey in
                                            // bits 8 to 14, which is doubled so only even table
                                            // entries are reached; bit 15 sets w to -1. Example:
                                            // 0x8305 gives ex 5, table entry 6 for ey, and w = -1.
                                            UInt16 n = reader.ReadUInt16();
                                            int ex = (n     ) & 0xff;
                                            int ey = (n >> 8) & 0x7f;
                                            tangents[i] = new Vector4(sin256[ex] * cos256[ey * 2], sin256[ex] * sin256[ey * 2], cos256[ex], (n & 0x8000) != 0 ? -1.0f : 1.0f);
                                        }
                                    }
                                    // Indices use the same 16-bit layout as in the full format.
                                    for (int j = 0; j < surfaces.Length; j++)
                                    {
                                        int index_count = def.surfaces[j].indicesCount;
                                        int[] surface = surfaces[j];
                                        for (int i = 0; i < index_count; i++)
                                            surface[i] = reader.ReadUInt16();
                                        surfaces[j] = surface;
                                    }
                                    if (def.exist_lights)
                                        for (int i = 0; i < vertexCount; i++)
                                            lights[i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                                } else
                                {
                                    // Thrown inside the try, so an unknown format is logged rather
                                    // than propagated to the caller.
                                    throw new Exception(string.Format("Unknown lod format {0}", def.format));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged through the Unity dispatcher and not rethrown; execution
                    // falls through to mark the buffer loaded.
                    UnityDispatcher.BeginInvoke(() => { DebugConsole.LogError("SceneBuilder thread: {0}", e); });
                }
                loaded = true;
                return true;
            }

            /// <summary>
            /// Uses this buffer's own surfaces as the index data.
            /// </summary>
            public Mesh Update(Mesh mesh, MeshTopology topology = MeshTopology.Triangles) { return Update(mesh, surfaces, topology); }
            /// <summary>
            /// Writes the buffer's arrays into mesh, creating a mesh when null. Attributes whose
            /// arrays are null are left as they were on a reused mesh. With isUploadMeshData the
            /// data is sent to the GPU and the mesh is marked no longer readable.
            /// </summary>
            public Mesh Update(Mesh mesh, int[][] _surfaces, MeshTopology topology = MeshTopology.Triangles, bool isUploadMeshData = true)
            {
                if (mesh == null)
                    mesh = new Mesh();
                mesh.vertices = vertices;
                if (normals != null)
                    mesh.normals = normals;
                if (tangents != null)
                    mesh.tangents = tangents;
                if (uvs1 != null)
                    mesh.uv = uvs1;
                if (uvs2 != null)
                    mesh.uv2 = uvs2;
                if (colors != null)
                    mesh.colors32 = colors;
                // Light colors are assigned after vertex colors and replace them when both arrays
                // exist.
                if (lights != null)
                    mesh.colors32 = lights;
                // Point meshes ignore the surfaces and draw each vertex once through an identity
                // index list. Example: 4 vertices give indices 0, 1, 2, 3 in a single submesh.
                if (topology == MeshTopology.Points)
                {
                    int n = vertices.Length;
                    int[] indices = new int[n];
                    for (int i = 0; i < n; i++)
                        indices[i] = i;
                    mesh.subMeshCount = 1;
                    mesh.SetIndices(indices, topology, 0);
                } else
                {
                    // One submesh per surface keeps submesh i matched to surface i. A null entry
                    // leaves that submesh's indices unset, while an empty array sets it to no
                    // indices.
                    mesh.subMeshCount = _surfaces.Length;

                    for (int i = 0; i < _surfaces.Length; i++)
                    {
                        int[] indices = _surfaces[i];
                        if (indices != null)
                        {
                            mesh.SetIndices(indices, topology, i);
                        }
                    }
                }
                if (isUploadMeshData)
                    mesh.UploadMeshData(true);
                return mesh;
            }
        }

        /// <summary>
        /// Holds one LOD: its decoded CPU buffer, the Unity mesh built from it, a use count, and
        /// the accounting that moves its memory between the builder's counters as it goes from
        /// loaded buffer to mesh and back.
        /// </summary>
        public class Lod
        {
            /// <summary>
            /// Setting a new mesh destroys the previous one, raising UnityMeshDestroyed first, and
            /// keeps meshCreated equal to whether a mesh is held. Assigning the same mesh again
            /// does nothing.
            /// </summary>
            public Mesh mesh
            {
                get
                {
                    return _mesh;
                } set
                {
                    if (_mesh == value)
                        return;
                    if (_mesh != null)
                    {
                        if (UnityMeshDestroyed != null)
                            UnityMeshDestroyed(_mesh);
                        // In the editor the mesh is destroyed at once with asset destruction
                        // allowed; in a player, Destroy defers it to the end of the frame.
                        if (UnityEngine.Application.isEditor)
                            UnityEngine.Object.DestroyImmediate(_mesh, true);
                        else
                            UnityEngine.Object.Destroy(_mesh);
                    }
                    _mesh = value;
                    meshCreated = _mesh != null;
                    if (meshCreated && UnityMeshCreated != null)
                        UnityMeshCreated(_mesh);
                }
            }
            /// <summary>
            /// Counts this LOD's driver memory toward the frustum check at most once per strategy
            /// tick. Returns true when the LOD was not yet counted this tick. With bInc false it
            /// only reports that, without stamping the tick or adding memory.
            /// </summary>
            public bool MemCheck(SceneBuilder2 SB, bool bInc)
            {
                if (strategy_tick != SB.strategy_cur_tick)
                {
                    if (bInc)
                    {
                        strategy_tick = SB.strategy_cur_tick;
                        SB.strategy_cur_check_frustum_mem += memUsage.driver;
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Adds or subtracts the LOD's system memory in both the mesh total and the overall
            /// total under the builder's memory lock. Load adds it, and either LoadMeshBreak or,
            /// once a mesh exists, RemoveUnUsed removes it.
            /// </summary>
            private void MemInc(SceneBuilder2 SB, bool bInc)
            {
                lock(SB.strategy_lock_mem)
                {
                    SysMem inc = memUsage.sys;
                    if (!bInc)
                        inc = -inc;
                    SB.strategy_cur_mem_meshes += inc;
                    SB.strategy_cur_mem        += inc;
                }
            }

            /// <summary>
            /// Tracks the system memory of LODs that have become Unity meshes: Update adds it and
            /// RemoveUnUsed removes it.
            /// </summary>
            private void MemRealInc(SceneBuilder2 SB, bool bInc)
            {
                lock (SB.strategy_lock_mem)
                {
                    SysMem inc = memUsage.sys;
                    if (!bInc)
                        inc = -inc;
                    SB.strategy_cur_mem_real += inc;
                }
            }
            /// <summary>
            /// Monitor locks are reentrant, so RemoveUnUsed can take the same lock again inside
            /// this one.
            /// </summary>
            public virtual void UnUse(SceneBuilder2 SB)
            {
                lock(this)
                {
                    useCounter--;
                    RemoveUnUsed();
                }
            }
            /// <summary>
            /// Nothing happens while useCounter is above zero. At zero, it either destroys the mesh
            /// and reverses both memory charges or, if only a buffer was loaded, discards the
            /// buffer.
            /// </summary>
            public void RemoveUnUsed()
            {
                lock(this)
                {
                    if (useCounter == 0)
                    {
                        if (meshCreated)
                        {
                            mesh = null;
                            MemInc    (THIS, false);
                            MemRealInc(THIS, false);
                        } else
                        {
                            LoadMeshBreak(THIS);
                        }
                    }
                }
            }

            /// <summary>
            /// Accepts only triangle and point topologies and binds one MaterialMem per surface
            /// from the builder's material list. An out-of-range material index returns false and
            /// leaves the later entries of materialsMem null.
            /// </summary>
            public bool PreCreate()
            {
                if (def.topology != (int)vim.LodDef.Topology.Triangles && def.topology != (int)vim.LodDef.Topology.Points)
                    return false;
                materialsMem = new MaterialMem[def.surfaces.Count];
                for (int i = 0; i < materialsMem.Length; i++)
                {
                    int material_index = def.surfaces[i].material_index;
                    if (material_index >= 0 && material_index <= THIS.materials.Count - 1)
                    {
                        MaterialMem materialMem = THIS.materials[material_index];
                        materialsMem[i] = materialMem;
                        materialMem.PreCreate();
                    } else
                    {
                        return false;
                    }
                }
                return true;
            }
            public bool Used() { return useCounter > 0; }
            /// <summary>
            /// Use and UnUse must be paired; the UnUse that brings the count to zero releases the
            /// mesh or the buffer.
            /// </summary>
            public void Use()
            {
                lock(this)
                {
                    useCounter++;
                }
            }

            /// <summary>
            /// Loads the CPU buffer only when neither a mesh nor a loaded buffer exists, so
            /// repeated calls charge memory once. Returns false only when the buffer load itself
            /// fails.
            /// </summary>
            public bool Load(SceneBuilder2 SB)
            {
                if (!meshCreated && !lodBuf.loaded)
                {
                    if (!lodBuf.Load(SB, def))
                        return false;
                    MemInc(SB, true);

                }
                return true;
            }

            /// <summary>
            /// Drops a loaded buffer that never became a mesh, undoing both the buffer charge and
            /// the system charge added by Load.
            /// </summary>
            public void LoadMeshBreak(SceneBuilder2 SB)
            {
                if (lodBuf.loaded)
                {
                    lodBuf.Clear();
                    lodBuf.MemBufInc(SB, false);
                    MemInc(SB, false);
                }
            }

            /// <summary>
            /// Turns the loaded buffer into a Unity mesh. Returns true at once when a mesh already
            /// exists. Returns false when no buffer is loaded or the topology is unsupported.
            /// </summary>
            public bool Update()
            {
                if (meshCreated)
                    return true;
                if (!lodBuf.loaded)
                    return false;

                MeshTopology topology = MeshTopology.Triangles;
                if (def.topology == (int)vim.LodDef.Topology.Points)
                    topology = MeshTopology.Points;
                else if (def.topology != (int)vim.LodDef.Topology.Triangles)
                    return false;
                // The buffer is cleared and its memory released right after the mesh is built. The
                // system charge from Load stays, and real memory is now charged as well.
                mesh = lodBuf.Update(mesh, topology);
                lodBuf.Clear();
                lodBuf.MemBufInc(THIS, false);
                MemRealInc(THIS, true);
                return true;
            }

            /// <summary>
            /// A fresh LOD gets its own buffer; memory usage is derived from def once, here.
            /// </summary>
            public Lod(vim.LodDef def)
            {
                this.def = def;
                memUsage = new MemUsage(def);
                lodBuf = new LodBuf();
            }
            /// <summary>
            /// The copy shares def, memUsage and the material list with other but gets no buffer
            /// and no mesh, and its use count and tick start at zero. lodBuf must be assigned
            /// before loading.
            /// </summary>
            public Lod(Lod other)
            {
                def = other.def;
                memUsage =    other.memUsage;
                materialsMem = other.materialsMem;
            }

            public vim.LodDef   def;
            public MemUsage     memUsage;

            public LodBuf lodBuf;

            public bool         meshCreated = false;
            private Mesh        _mesh;
            public MaterialMem[] materialsMem;

            /// <summary>
            /// Number of current users; RemoveUnUsed releases resources when this reaches zero.
            /// </summary>
            public int useCounter = 0;
            /// <summary>
            /// Last strategy tick in which MemCheck counted this LOD.
            /// </summary>
            public int strategy_tick = 0;
        }
    }
    /// <summary>
    /// A mesh variant that shows only, or everything except, selected index ranges of an origin
    /// mesh. It keeps its own buffer and mesh but shares the definition and materials with the
    /// origin's LOD.
    /// </summary>
    class MeshMemExt : MeshMem
    {
        public class LodBufExt : LodBuf
        {
            /// <summary>
            /// Builds a mesh from the buffer with index ranges filtered by selection. Positions in
            /// the info lists are global across surfaces: surface j starts after the lengths of all
            /// earlier surfaces. Example: surfaces of 30 and 60 indices put surface 1 at global
            /// indices 30 to 89.
            /// </summary>
            public Mesh Update(Mesh mesh, int sysMem, ShowMode showMode, List<vim.BakedMeshLodInfo> bakedMeshLodInfoList)
            {
                // Any other show mode returns the passed mesh unchanged and leaves the buffer as
                // it is.
                if (showMode != ShowMode.ExcludeSelected && showMode != ShowMode.OnlySelected)
                    return mesh;

                int[][] _surfaces = null;
                bool bAllSurfaces = false;
                // A non-null, empty surface list on any entry stands for the whole mesh and skips
                // the range filtering.
                foreach (vim.BakedMeshLodInfo bakedMeshLodInfo in bakedMeshLodInfoList)
                {
                    if (bakedMeshLodInfo.surfaces != null && bakedMeshLodInfo.surfaces.Count == 0)
                    {
                        bAllSurfaces = true;
                        break;
                    }
                }
                if (bAllSurfaces)
                {
                    // Excluding everything yields one empty index array per surface, so the
                    // submeshes remain but draw nothing. OnlySelected reuses the full surfaces.
                    if (showMode == ShowMode.ExcludeSelected)
                    {
                        _surfaces = new int[surfaces.Length][];
                        for (int i = 0; i < surfaces.Length; i++)
                            _surfaces[i] = new int[0];
                    } else
                    {
                        _surfaces = surfaces;
                    }
                } else
                {
                    // chunkList holds the global index ranges to keep for the current surface and
                    // is cleared after each surface.
                    _surfaces = new int[surfaces.Length][];
                    int surface_start = 0;
                    int surface_count;
                    List<Chunk> chunkList = new List<Chunk>();
                    for (int j = 0; j < surfaces.Length; j++)
                    {
                        surface_count = surfaces[j].Length;
                        // ExcludeSelected starts from the whole surface and cuts selected ranges
                        // out of it; OnlySelected starts empty and adds selected ranges.
                        if (showMode == ShowMode.ExcludeSelected)
                            chunkList.Add(new Chunk {start = surface_start, count = surface_count});
                        foreach (vim.BakedMeshLodInfo bakedMeshLodInfo in bakedMeshLodInfoList)
                        {
                            if (bakedMeshLodInfo.surfaces != null)
                            {
                                foreach (vim.SurfaceInfo surface_info in bakedMeshLodInfo.surfaces)
                                {
                                    // Overlap test between the selected range and this surface.
                                    // The upper comparison also lets a range that starts exactly
                                    // at the surface end pass, which in OnlySelected yields a
                                    // zero-length chunk.
                                    if (surface_info.start_index + surface_info.index_count > surface_start && surface_info.start_index <= surface_start + surface_count)
                                    {
                                        if (showMode == ShowMode.ExcludeSelected)
                                        {
                                            // Splits each kept chunk that overlaps the selected
                                            // range. Example: a kept chunk with start 30 and count
                                            // 60, and a selection with start 40 and count 10,
                                            // become chunks 30+10 and 50+40.
                                            int count = chunkList.Count;
                                            int i = 0;
                                            while (i < count)
                                            {
                                                Chunk chunk = chunkList[i];
                                                if (surface_info.start_index + surface_info.index_count > chunk.start && surface_info.start_index < chunk.start + chunk.count)
                                                {
                                                    // The left remainder is inserted before the current
                                                    // chunk, and i and count advance past it so the loop
                                                    // keeps working on the right part.
                                                    if (surface_info.start_index > chunk.start)
                                                    {
                                                        int t = surface_info.start_index - chunk.start;
                                                        chunkList.Insert(i, new Chunk {start = chunk.start, count = t});
                                                        i++;
                                                        count++;
                                                        chunk.start += t;
                                                        chunk.count -= t;
                                                    }
                                                    // If the selection ends inside the chunk, the chunk
                                                    // keeps only the part after it. Otherwise the rest
                                                    // of the chunk is selected and the chunk is removed
                                                    // without advancing i.
                                                    if (surface_info.start_index + surface_info.index_count - chunk.start < chunk.count)
                                                    {
                                                        int t = surface_info.start_index + surface_info.index_count - chunk.start;
                                                        chunk.start += t;
                                                        chunk.count -= t;
                                                        chunkList[i] = chunk;
                                                    } else
                                                    {
                                                        chunkList.RemoveAt(i);
                                                        count--;
                                                    }
                                                } else
                                                {
                                                    i++;
                                                }
                                            }
                                        } else
                                        {
                                            // Clips the selected range to this surface. Example:
                                            // surface 30..89 and a selection with start 20 and
                                            // count 20 give start 30 and count 10.
                                            int start = surface_info.start_index;
                                            int count = surface_info.index_count;
                                            if (start < surface_start)
                                            {
                                                count -= surface_start - start;
                                                start = surface_start;
                                            }
                                            if (surface_info.start_index + surface_info.index_count > surface_start + surface_count)
                                            {
                                                count -= (surface_info.start_index + surface_info.index_count) - (surface_start + surface_count);
                                            }
                                            chunkList.Add(new Chunk{start = start, count = count});
                                        }
                                    }
                                }
                            }
                        }
                        if (chunkList.Count > 0)
                        {
                            // Sorted selected chunks that overlap or touch are merged so that
                            // shared indices are copied once. Example: 35+10 and 40+10 merge into
                            // 35+15.
                            if (showMode == ShowMode.OnlySelected && chunkList.Count > 1)
                            {
                                chunkList.Sort((x, y) => x.start - y.start);
                                int i = 1;
                                int count = chunkList.Count;
                                while (i < count)
                                {
                                    Chunk chunk1 = chunkList[i - 1];
                                    Chunk chunk2 = chunkList[i];
                                    if (chunk1.start + chunk1.count >= chunk2.start)
                                    {
                                        int t = (chunk2.start + chunk2.count) - (chunk1.start + chunk1.count);
                                        if (t > 0)
                                            chunk1.count += t;
                                        chunkList[i - 1] = chunk1;
                                        chunkList.RemoveAt(i);
                                        count--;
                                    } else
                                    {
                                        i++;
                                    }
                                }
                            }

                            // The total kept length sizes the new index array. Chunk starts are
                            // global, so subtracting surface_start gives the offset inside
                            // surfaces[j].
                            int count2 = 0;
                            foreach (Chunk chunk in chunkList)
                                count2 += chunk.count;
                            int[] surfcaceBackup = surfaces[j];
                            int[] surfcaceNew = new int[count2];
                            int index = 0;
                            foreach (Chunk chunk in chunkList)
                            {
                                Array.Copy(surfcaceBackup, chunk.start - surface_start, surfcaceNew, index, chunk.count);
                                index += chunk.count;
                            }
                            _surfaces[j] = surfcaceNew;
                        } else
                        {
                            // A surface with nothing kept gets an empty array rather than null, so
                            // its submesh is set to no indices.
                            _surfaces[j] = new int[0];
                        }
                        chunkList.Clear();
                        surface_start += surface_count;
                    }
                }
                // The filtered mesh is built as triangles and uploaded.
                return Update(mesh, _surfaces, MeshTopology.Triangles, true);
            }

            /// <summary>
            /// A range of global index positions: start offset and length.
            /// </summary>
            struct Chunk
            {
                public int start;
                public int count;
            }
        }

        /// <summary>
        /// A LOD whose buffer is a LodBufExt and that produces filtered meshes.
        /// </summary>
        public class LodExt : Lod
        {
            public override void UnUse(SceneBuilder2 SB)
            {
                lock(this)
                {
                    useCounter--;
                    RemoveUnUsed();
                }
            }
            /// <summary>
            /// Returns false when a mesh already exists, unlike the base Update, and also when no
            /// buffer is loaded. The cast relies on the constructor having assigned a LodBufExt.
            /// After the build, the buffer is cleared and its memory released.
            /// </summary>
            public bool Update(ShowMode showMode, List<vim.BakedMeshLodInfo> bakedMeshLodInfoList)
            {
                if (meshCreated || !lodBuf.loaded)
                    return false;
                mesh = ((LodBufExt)lodBuf).Update(mesh, memUsage.sys, showMode, bakedMeshLodInfoList);
                lodBuf.Clear();
                lodBuf.MemBufInc(THIS, false);
                return true;
            }

            /// <summary>
            /// Shares the definition and materials with other through the base copy constructor and
            /// takes the supplied buffer as its own.
            /// </summary>
            public LodExt(Lod other, LodBufExt lodBufExt) : base(other)
            {
                lodBuf = lodBufExt;
            }
        }

        /// <summary>
        /// Wraps origin's LOD in a LodExt with a fresh LodBufExt, so loading and building here do
        /// not touch origin's buffer or mesh. An object that is already loaded takes a use at once.
        /// </summary>
        public MeshMemExt(ObjectMem obj, MeshMem origin, Mesh prevMesh, ShowMode showMode, SceneBuilder.HashMapExt infoMap) : base(origin)
        {
            parent = obj;
            this.origin = origin;
            this.prevMesh = prevMesh;
            this.showMode = showMode;
            this.infoMap = infoMap;
            // An origin without a LOD leaves instance unset here.
            if (origin.instance != null)
                instance = new LodExt(origin.instance, new LodBufExt());
            if (obj.IsLoaded)
                Use();
        }

        /// <summary>
        /// Gathers the first info of each non-empty entry in infoMap, walking it from
        /// nextEntry(null) until null, and builds the filtered mesh from them.
        /// </summary>
        public override bool Update()
        {
            List<vim.BakedMeshLodInfo> bakedMeshLodInfoList = new List<vim.BakedMeshLodInfo>(infoMap.size());
            SceneBuilder.HashMapExt.IEntry entry = infoMap.nextEntry(null);
            while (entry != null)
            {
                List<vim.BakedMeshLodInfo> list = entry.getValue() as List<vim.BakedMeshLodInfo>;
                if (list != null && list.Count > 0)
                    bakedMeshLodInfoList.Add(list[0]);
                entry = infoMap.nextEntry(entry);
            }
            return ((LodExt)instance).Update(showMode, bakedMeshLodInfoList);
        }

        /// <summary>
        /// Fallback order: this variant's mesh once the object is loaded, then the previous mesh,
        /// then origin's mesh, so something can be drawn while the variant is still loading.
        /// </summary>
        public override Mesh GetForRender(ObjectMem obj)
        {
            if(obj.IsLoaded)
                return instance.mesh;
            if (prevMesh != null)
                return prevMesh;
            if (origin != null)
                return origin.instance.mesh;
            return null;
        }

        /// <summary>
        /// Releases this variant's use. Before that, if the object's current mesh memory is a
        /// variant whose previous mesh is this mesh, that reference is cleared so it no longer
        /// returns this mesh.
        /// </summary>
        public void Remove(SceneBuilder2 SB)
        {
            if(instance.Used())
            {
                MeshMemExt prevMemMesh = parent.meshMem as MeshMemExt;
                if(prevMemMesh != null)
                {
                    Mesh mesh = instance.mesh;
                    if(prevMemMesh.prevMesh == mesh)
                        prevMemMesh.prevMesh = null;
                }
                UnUse(SB);
            }
        }

        /// <summary>
        /// The mesh memory this variant was built from.
        /// </summary>
        public MeshMem origin { get; private set; }

        private ObjectMem parent;
        /// <summary>
        /// Mesh returned while this variant's own mesh is not ready.
        /// </summary>
        private Mesh prevMesh;
        private ShowMode showMode;
        /// <summary>
        /// Map whose entries carry selection infos; Update reads it on each call.
        /// </summary>
        private SceneBuilder.HashMapExt infoMap;
    }
    partial class ObjectMem : ObjectBaseMem
    {
        public List<vim.LightMapDef> lightMaps;
        public List<vim.Color>       ambientCube;

        public GameObject           instance;
        public MaterialMem[]        materialsMem;
        public Material[]           materials;
        public MeshMem              meshMem;
        #region Bits
        /// <summary>
        /// The water, transparency and culling flags share one bitfield, and each setter changes
        /// only its own bit.
        /// </summary>
        public bool IsWater
        {
            get { return (bitsWaterTranspatentCulling & Bits.Water) != 0; }
            set { if(value) bitsWaterTranspatentCulling |= Bits.Water; else bitsWaterTranspatentCulling &= ~Bits.Water; }
        }
        public bool IsTransparent
        {
            get { return (bitsWaterTranspatentCulling & Bits.Transpatent) != 0; }
            set { if (value) bitsWaterTranspatentCulling |= Bits.Transpatent; else bitsWaterTranspatentCulling &= ~Bits.Transpatent; }
        }
        public bool IsCulling
        {
            get { return (bitsWaterTranspatentCulling & Bits.Culling) != 0; }
            set { if (value) bitsWaterTranspatentCulling |= Bits.Culling; else bitsWaterTranspatentCulling &= ~Bits.Culling; }
        }
        #endregion

        /// <summary>
        /// Objects placed in the bounding-volume tree take their box from the quantized node;
        /// others fall back to the base implementation. The Vector4 results are narrowed to Vector3
        /// by dropping w.
        /// </summary>
        public override bool GetAABB(out Vector3 aabbMin, out Vector3 aabbMax)
        {
            if(bvhNodeIndex < 0)
                return base.GetAABB(out aabbMin, out aabbMax);
            QuantizedBvh bvh = SceneBuilder2.Instance.bvhObjects;
            QuantizedBvh.Node node = bvh.m_quantizedContiguousNodes[bvhNodeIndex];
            Vector4 mn = bvh.unQuantize(ref node.aabbMin);
            Vector4 mx = bvh.unQuantize(ref node.aabbMax);
            aabbMin = mn;
            aabbMax = mx;
            return true;
        }
        /// <summary>
        /// Objects without a mesh have nothing to reset. Otherwise the mesh and each per-object
        /// material are reset.
        /// </summary>
        public override void InitUseCounter()
        {
            if (meshMem == null)
                return;
            meshMem.InitUseCounter();
            for (int i = 0; i < materialsMem.Length; i++)
                materialsMem[i].InitUseCounter();
        }

        /// <summary>
        /// Each material is checked even after one returns true, so with bInc each one is stamped
        /// and counted for this tick.
        /// </summary>
        public bool MemCheck(SceneBuilder2 SB, bool bInc)
        {
            bool ret = meshMem.instance.MemCheck(SB, bInc);
            foreach(MaterialMem materialMem in materialsMem)
            {
                if (materialMem.MemCheck(SB, bInc))
                    ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Resolves an object definition into a transform, a mesh, per-surface materials and, for
        /// water, a GameObject. Runs once: an object already created returns true at once. On a bad
        /// scale, mesh index or mesh, error is set and false is returned.
        /// </summary>
        public bool PreCreate(SceneBuilder2 THIS, int semanticsCount, vim.ObjectDef def)
        {
            if (isCreated)
                return true;

            lightMaps = def.lightMaps;
            ambientCube = def.ambientCube;
            phase_created_index  = def.phase_created_index;
            phase_demolished_index = def.phase_demolished_index;
            scene_index = def.scene_index;
            level_index = def.level_index;
            semanticType_index = def.semanticType_index;
            discipline = def.discipline;
            // A discipline of zero is replaced by 31.
            if (discipline == 0)
                discipline = 31;

            // check for det0
            {
                // Rejects degenerate transforms: if the largest absolute scale component is at
                // most 1e-5, as with scale (0, 0, 0.000001), the object is marked as an error.
                float max = Mathf.Abs(def.scale.x);
                if (max < Mathf.Abs(def.scale.y))
                    max = Mathf.Abs(def.scale.y);
                if (max < Mathf.Abs(def.scale.z))
                    max = Mathf.Abs(def.scale.z);

                if (max <= 1e-05f)
                {
                    error = true;
                    return false;
                }
            }
            rotation   = def.rotation  ;
            scale      = def.scale     ;
            position   = def.position  ;

            int mesh_index = def.mesh_index;

            // Mesh indices out of range, such as -1 or meshes.Count, mark the object as an error.
            if (mesh_index < 0 || mesh_index > THIS.meshes.Count - 1)
            {
                error = true;
                return false;
            }

            meshMem = THIS.meshes[mesh_index];
            if (!meshMem.PreCreate())
            {
                meshMem = null;
                error = true;
                return false;
            }

            materialsMem = null;

            TextureMem[] lightmapArray = null;
            // One slot per lightmap entry; texture indices outside the builder's list leave that
            // slot null.
            if (def.lightMaps != null && def.lightMaps.Count > 0)
            {
                lightmapArray = new TextureMem[def.lightMaps.Count];
                for (int light_map_index = 0; light_map_index < def.lightMaps.Count; light_map_index++)
                {
                    int texture_index = def.lightMaps[light_map_index].texture_index;
                    if (texture_index >= 0 && texture_index <= THIS.lightMaps.Count - 1)
                        lightmapArray[light_map_index] = THIS.lightMaps[texture_index];
                }
            }

            // Lightmapped objects, and objects with a six-entry ambient cube, get their own
            // MaterialMem per surface that is not shared. Texture slots 0 and 1 come from the
            // shared material, and slot 2 from the lightmap named by the surface's lightmap_index
            // in LOD 0.
            if (lightmapArray != null || (def.ambientCube != null && def.ambientCube.Count == 6))
            {
                MaterialMem[] myMaterialMems = new MaterialMem[meshMem.instance.materialsMem.Length];
                materialsMem = myMaterialMems;
                for (int i = 0; i < myMaterialMems.Length; i++)
                {
                    MaterialMem materialMem = meshMem.instance.materialsMem[i];
                    MaterialMem myMaterialMem = new MaterialMem(THIS.material_counter++, materialMem.def);
                    myMaterialMem.texturesMem = new TextureMem[3];
                    myMaterialMem.texturesMem[0] = materialMem.texturesMem[0];
                    myMaterialMem.texturesMem[1] = materialMem.texturesMem[1];
                    if (lightmapArray != null) {
                        int lightmap_index = meshMem.def.lods[0].surfaces[i].lightmap_index;
                        if (lightmap_index >= 0 && lightmap_index <= lightmapArray.Length - 1)
                            myMaterialMem.texturesMem[2] = lightmapArray[lightmap_index];
                    }
                    myMaterialMems[i] = myMaterialMem;
                }
            } else
            {
                // Packs five 12-bit fields into one key at bits 0, 12, 24, 36 and 48. Example:
                // semantic type 5 and level 2, with the other fields zero, give 0x2005.
                Int64 object_type = semanticType_index & 0xfff;
                object_type |= ((Int64)(level_index           & 0xfff)) << 12;
                object_type |= ((Int64)(phase_created_index   & 0xfff)) << 24;
                object_type |= ((Int64)(phase_demolished_index& 0xfff)) << 36;
                object_type |= ((Int64)(scene_index           & 0xfff)) << 48;

                MaterialMem[] myMaterialMems = new MaterialMem[meshMem.instance.materialsMem.Length];
                materialsMem = myMaterialMems;
                for (int i = 0; i < myMaterialMems.Length; i++)
                {
                    MaterialMem materialMem = meshMem.instance.materialsMem[i];
                    // A shared material still at -1 is claimed by the first key that reaches it;
                    // objects with the same key then share it directly.
                    if (materialMem.objectType == -1)
                        materialMem.objectType = object_type;
                    if (materialMem.objectType == object_type)
                    {
                        myMaterialMems[i] = materialMem;
                    } else
                    {
                        // Other keys look for a variant in otherObjectTypes and create and
                        // register one if it is missing, so objects with the same key share one
                        // variant per surface.
                        MaterialMem myMaterialMem = null;
                        if (materialMem.otherObjectTypes != null)
                        {
                            for (int j = 0; j < materialMem.otherObjectTypes.Count; j++)
                            {
                                if(materialMem.otherObjectTypes[j].objectType == object_type)
                                {
                                    myMaterialMem = materialMem.otherObjectTypes[j];
                                    break;
                                }
                            }
                        } else
                            materialMem.otherObjectTypes = new List<MaterialMem>();
                        if (myMaterialMem == null)
                        {
                            myMaterialMem = new MaterialMem(THIS.material_counter++, materialMem.def);
                            myMaterialMem.texturesMem = new TextureMem[3];
                            myMaterialMem.texturesMem[0] = materialMem.texturesMem[0];
                            myMaterialMem.texturesMem[1] = materialMem.texturesMem[1];
                            myMaterialMem.objectType = object_type;
                            materialMem.otherObjectTypes.Add(myMaterialMem);
                        }
                        myMaterialMems[i] = myMaterialMem;
                    }
                }
            }
            materials = null;

            bool has_water = false;
            // The first water material found flags the object. materialsMem is non-null here
            // because both branches above set it.
            foreach (MaterialMem materialMem in materialsMem)
            {
                if (materialMem.def.materialType == vim.MaterialDef.MaterialType.Water)
                {
                    has_water = true;
                    IsWater = true;
                    break;
                }
            }

            System.Type systemType = typeof(WaterTile);
            // Water objects get a GameObject named after the zero-padded mesh index, so mesh 42
            // gives water_00042. It is placed under the scene root with the definition's
            // transform, on the Water layer, and wired to the builder's reflection, water base and
            // main camera.
            if (has_water)
            {
                Type[] types = { typeof(MeshFilter), typeof(MeshRenderer), systemType };
                GameObject obj = new GameObject(string.Format("water_{0:00000}", mesh_index), types);

                obj.transform.parent = Scene.vimRoot.transform;
                obj.transform.position = def.position.toUnity2();
                obj.transform.rotation = def.rotation.toUnity2();
                obj.transform.localScale = new Vector3(def.scale.x, def.scale.y, def.scale.z);
                obj.layer = LayerMask.NameToLayer("Water");

                WaterTile waterTile = obj.GetComponent<WaterTile>();
                waterTile.reflection = THIS.getWaterReflection();
                waterTile.waterBase = THIS.getWaterBase();
                waterTile.cam = THIS.getMainCamera();

                instance = obj;
            }
            // Marking the object created here makes later PreCreate calls return early.
            isCreated = true;

            // The layer mask has a single bit set, for the object's layer.
            layerMask = 1 << vim.ObjectDef.type2ObjectLayer(def.objectType);

            return true;
        }
        /// <summary>
        /// Drops the variant lists built on the shared materials during PreCreate. After this, a
        /// later PreCreate with a non-matching key creates a new variant instead of finding an
        /// earlier one. The loop bound uses this object's materialsMem, which PreCreate sized to
        /// match the mesh's list.
        /// </summary>
        public void ClearPreCreateTmpData()
        {
            if (meshMem != null)
            {
                for (int i = 0; i < materialsMem.Length; i++)
                    meshMem.instance.materialsMem[i].otherObjectTypes = null;
            }
        }
    }
}
        /// MEMORY END ////////////////////////////////////////////////////////////////////////////////////////////////////
#endregion
