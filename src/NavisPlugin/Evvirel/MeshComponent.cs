/*
 * Builds one exported mesh from the geometry fragments of a Navisworks path, and splits it into
 * extra meshes when the fragments mix topologies. CreateMesh walks the path's fragments and points
 * the scene's shared CallbackGeomListener at this mesh. Each fragment then streams its primitives
 * into that listener, which transforms the vertices, swaps axes and appends positions, colors and
 * normals to the mesh. After each fragment, CreateMesh records a surface covering the new points
 * and links a material to it. Once all fragments are read, SplitByTopology moves surfaces of
 * minority topologies into sub-meshes, and every resulting mesh is padded, analysed and given its
 * ids.
 */
using Autodesk.Navisworks.Api;
using amazon.lib;
using System;
using System.Collections.Generic;
using nwc2.vimnwc;
using vimexp;
using vim.Vimexp2;
using System.Linq;
using System.Windows;
using vmx;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.ComApi;
using System.IO;
using System.Windows.Threading;
using Guid = vimexp.Guid;

namespace Evvirel
{
    public class MeshComponent : vMesh
    {
        /// <summary>
        /// Key for the cache in m_mesh_obj_descs. The class does not override Equals or
        /// GetHashCode, so a lookup matches only the same instance, not another object holding
        /// equal ids.
        /// </summary>
        internal class MODInfo
        {
            public Guid propId;
            public Guid matLinkerId;
        }

        /// <summary>
        /// Transform of the first processed fragment; later fragments are expressed relative to it
        /// through m_transformInv.
        /// </summary>
        public Matrix4 m_transform;
        public Matrix4 m_transformInv;
        private Dispatcher m_dispatcher;

        private InwOaPath3 m_path;
        private MatProps m_propComponent;

        public Guid m_matLinkerId = Guid.Empty;

        /// <summary>
        /// Cache from MODInfo to an id, created lazily by AddMod and dropped again by ClearMods.
        /// </summary>
        private Dictionary<MODInfo, Guid> m_mesh_obj_descs;

        private bool isRoom = false;

        internal void ClearMods()
        {
            m_mesh_obj_descs = null;
        }

        /// <summary>
        /// Returns false with Guid.Empty while the cache is null, otherwise does a plain dictionary
        /// lookup.
        /// </summary>
        internal bool findMod(MODInfo mod, out Guid mod_id)
        {
            if (m_mesh_obj_descs == null)
            {
                mod_id = Guid.Empty;
                return false;
            }

            return m_mesh_obj_descs.TryGetValue(mod, out mod_id);
        }

        internal void AddMod(MODInfo mod, Guid modId)
        {
            if (m_mesh_obj_descs == null)
                m_mesh_obj_descs = new Dictionary<MODInfo, Guid>();

            // Dictionary.Add throws on a key already present, so each MODInfo instance can be
            // added only once while the cache lives.
            m_mesh_obj_descs.Add(mod, modId);
        }

        public MeshComponent()
        {
        }

        /// <summary>
        /// Builds a room placeholder. A room material and a linker holding only that material are
        /// added to the state's scene. The mesh gets two points, the bounding box's max and min
        /// corners mapped to (x, z, -y), before SetRoomMesh runs.
        /// </summary>
        public void CreateRoomMesh(ModelItem mi, State st)
        {
            var mat = new MaterialDesc(null, null, true);
            st.current_scene.Add(mat);
            var matLinker = new MaterialLinker();
            matLinker.data.materials.Add(mat.Id);
            matLinker.CalculateGuid();
            m_matLinkerId = matLinker.Id;
            st.current_scene.Add(matLinker);
            var bbox = mi.BoundingBox();
            AddPoint(bbox.Max.X, bbox.Max.Z, -bbox.Max.Y);
            AddPoint(bbox.Min.X, bbox.Min.Z, -bbox.Min.Y);
            SetRoomMesh();
        }

        public MeshComponent(ModelItem mi, MatProps propComponent, bool isRoom, Dispatcher dispatcher = null)
        {
            m_dispatcher = dispatcher;

            this.isRoom = isRoom;
            m_propComponent = propComponent;
            Id = Guid.NewGuid();
            m_path = (InwOaPath3)ComApiBridge.ToInwOaPath(mi);
        }

        public MeshComponent(InwOaPath3 path)
        {
            m_path = path;
        }

        /// <summary>
        /// Create mesh from omniverse descriptor
        /// </summary>
        internal bool CreateMesh(Scene scene, Matrix4 m4, out MaterialLinker materialLinker, bool render_appearance)
        {
            // The scene's listener is shared by every mesh, so it must point at this mesh before
            // any fragment generates primitives.
            scene.m_callbkListener.mesh = this; // set callback script
            // Timing happens only when the project stopwatch exists; an init_time of 0 turns off
            // the time limit, progress reports and statistics below.
            var init_time = vimexpProject.stats._sw == null ? 0 : vimexpProject.stats._sw.ElapsedMilliseconds;
            materialLinker = new MaterialLinker();
            bool breakCreateMesh = false;
            int limitCreateMeshTime = 30000; // 30 seconds
            try
            {
                // Only fragments whose own path hashes to the same value as this mesh's path are
                // used.
                int path_hash_code = Utils.PathToHash(m_path, null);
                bool f_durty = false;
                Guid material_id = Guid.Empty;
                int fragsCount = m_path.Fragments().Count;
                int processCount = 0;
                long time = init_time;
                foreach (InwOaFragment3 fr3 in m_path.Fragments())
                {
                    processCount++;
                    int h2 = Utils.PathToHash(fr3.path, null);
                    // Once a matching fragment has been seen, the first non-matching one ends the
                    // loop, so only the first run of matching fragments is read.
                    if (path_hash_code != h2 && f_durty)
                        break;
                    if (path_hash_code == h2)
                    {
                        f_durty = true;
                        // Until 30 s have passed, the limit is checked. After that, processing
                        // goes on but reports progress at most every 500 ms, and SetProgress
                        // returning true makes CreateMesh return false.
                        if (!breakCreateMesh)
                        {
                            if (init_time != 0 && vimexpProject.stats._sw.ElapsedMilliseconds - init_time > limitCreateMeshTime)
                            {
                                breakCreateMesh = true;
                                Log.Write("CreateMesh time is longer than {0}s [{1}], frags {2}/{3}", limitCreateMeshTime / 1000, vimexpProject.CurrentItemPathStr(), processCount, fragsCount);
                            }
                        }
                        else if (init_time != 0 && vimexpProject.stats._sw.ElapsedMilliseconds - time > 500)
                        {
                            time = vimexpProject.stats._sw.ElapsedMilliseconds;
                            if (vimexpProject.SetProgress(String.Format("process mesh : {0} of {1}", processCount, fragsCount)))
                                return false;
                        }
                        // t1 is the fragment's local-to-world matrix combined with m4.
                        Matrix4 t1 = CalculateTransform(m4, fr3);
                        // Reset for each fragment so a transform left by the previous fragment is
                        // not reused.
                        scene.m_callbkListener.transform = null;
                        // The first fragment's matrix becomes the mesh transform and its points
                        // get no listener transform. A later fragment with a different matrix gets
                        // t1 times the inverse, so its points land in the first fragment's frame.
                        if (m_transform == null)
                        {
                            m_transform = t1;
                            m_transformInv = new Matrix4(t1);
                            m_transformInv.inverse();
                        }
                        else if (m_transform != t1)
                        {
                            scene.m_callbkListener.transform = t1 * m_transformInv;
                        }
                        // With a model matrix set, that matrix is multiplied into the listener
                        // transform, and the listener's triangle path then skips its own y/z swap.
                        if (null != vimexpProject.currentModelMatrix)
                        {
                            scene.m_callbkListener.transform = scene.m_callbkListener.transform * vimexpProject.currentModelMatrix;
                        }

                        var vp = fr3.VertexProps;
                        // Vertex property flag 4 is always cleared before generating primitives;
                        // flag 1 is also cleared unless cylinder checking is on.
                        vp &= ~(nwEVertexProperty)4;
                        if (!vimexpProject.exportSettings.CheckCylinder)
                        {
                            vp &= ~(nwEVertexProperty)1; // performance improvement
                        }

                        scene.m_callbkListener.vertexProps = vp;
                        var time1 = vimexpProject.stats._sw == null ? 0 : vimexpProject.stats._sw.ElapsedMilliseconds;
                        var pointsBefore = NumPoints;

                        // Cleared so that, after GenerateSimplePrimitives, a non-null value shows
                        // this fragment made a point or triangle callback; the kind of the last
                        // callback wins.
                        scene.m_callbkListener.topology = null;
                        fr3.GenerateSimplePrimitives(vp, scene.m_callbkListener);

                        // Counts only the points this fragment added; for example, 12 before and
                        // 48 after gives a 36-point surface, which is 12 triangles.
                        var pointsCount = NumPoints - pointsBefore;
                        // A fragment that set a topology but added no points, such as points
                        // skipped because point-cloud export is off, gets no surface and no
                        // material.
                        if (scene.m_callbkListener.topology != null && pointsCount > 0)
                        {
                            var topology = scene.m_callbkListener.topology.Value;

                            // This fragment's elapsed time is charged to the statistics bucket of
                            // its topology.
                            if (time1 != 0)
                            {
                                var delta = vimexpProject.stats._sw.ElapsedMilliseconds - time1;

                                if (topology == MeshDesc.TopologyType.Points)
                                {
                                    vimexpProject.stats.tm_meshes_point += delta;
                                }
                                else if (topology == MeshDesc.TopologyType.Triangles)
                                {
                                    vimexpProject.stats.tm_meshes_triangle += delta;
                                }
                                else if (topology == MeshDesc.TopologyType.Lines)
                                {
                                    vimexpProject.stats.tm_meshes_lines += delta;
                                }
                            }

                            // Per-point colors are counted only for non-triangle topologies with
                            // the color flag on, one color per point; the listener stores three
                            // floats per color.
                            var colorCount = (topology != MeshDesc.TopologyType.Triangles) && (vp & nwEVertexProperty.eCOLOR) != 0 ? pointsCount : 0;
                            // Each surface added here appends exactly one material id to the
                            // linker; a rejected surface adds none.
                            if (AddSurface(t1, pointsCount, colorCount, topology))
                            {
                            // With render_appearance on, only the first surface creates a
                            // material, carrying the MatProps, and later surfaces reuse its id.
                            // With it off, every surface gets a material of its own fragment's
                            // appearance.
                            if (material_id.IsEmpty())
                            {
                                var mat = new MaterialDesc(fr3.Appearance, render_appearance ? m_propComponent : null, isRoom);
                                scene.Add(mat);
                                material_id = mat.Id;
                            }
                            else if (!render_appearance)
                            {
                                var mat = new MaterialDesc(fr3.Appearance, null, isRoom);
                                scene.Add(mat);
                                material_id = mat.Id;
                            }
                            materialLinker.data.materials.Add(material_id);
                        }
                    }
                    }
                }

                // No points from any fragment means no mesh, and the caller gets false.
                if (NumPoints == 0)
                    return false;

                // Room meshes keep all surfaces together; other meshes may be split into
                // sub-meshes by topology.
                if (isRoom)
                    SetRoomMesh();
                else
                    SplitByTopology();

                // Finishes one mesh. It is applied to this mesh and to every sub-mesh with the
                // same linker, and it uses this component's isRoom flag even for sub-meshes.
                var processMesh = new Action<MeshComponent, MaterialLinker>((mesh, _materialLinker) => {
                    // A mesh with fewer than 3 points is padded by repeating the first position,
                    // plus the first color's three floats when colors exist; a 1-point mesh gets
                    // two copies.
                    if (mesh.NumPoints < 3)
                    {
                        do
                        {
                            mesh.AddPoint(mesh.Positions[0]);
                            if (mesh.Colors.Count > 0)
                            {
                                var range = mesh.Colors.GetRange(0, 3);
                                mesh.Colors.AddRange(range);
                            }
                        } while (mesh.NumPoints < 3);
                    }
                    mesh.m_matLinkerId = _materialLinker.CalculateGuid();
                    // Cylinder analytics skip rooms; a positive result increments the scene's
                    // cylinder mesh count.
                    if (!isRoom && vimexpProject.exportSettings.CheckCylinder)
                    {
                        if (Analytics.CalculateAnalytics(mesh))
                            scene.stats.cylinderMeshesCount++;
                    }
                    mesh.CheckFarMesh();
                    // CalculateGuid comes last, after padding and CheckFarMesh, using the
                    // precision setting from export settings.
                    mesh.CalculateGuid(vimexpProject.exportSettings.LimitedMeshPrecision);
                });

                processMesh(this, materialLinker);
                                
                if(topoMeshes != null)
                {
                    foreach(var subMesh in topoMeshes)
                    {
                        processMesh(subMesh, materialLinker);
                    }
                }

            }
            catch (Exception e) { Log.WriteError("CreateMesh", e); return false; }
            finally
            {
                // Total mesh time is recorded even on failure or cancellation, as long as the
                // stopwatch was running at the start.
                if(init_time != 0)
                    vimexpProject.stats.tm_meshes += vimexpProject.stats._sw.ElapsedMilliseconds - init_time;
            }
            return true;
        }

        /// <summary>
        /// Sub-meshes made by SplitByTopology, one per minority topology; null when no split
        /// happened.
        /// </summary>
        internal List<MeshComponent> topoMeshes = null;
        /// <summary>
        /// Keeps the topology with the most points for this mesh and moves surfaces of every other
        /// topology into new sub-meshes, copying their points and colors.
        /// </summary>
        void SplitByTopology()
        {
            topoMeshes = null;

            // Zero or one surface needs no split; a single surface just gives the mesh its
            // topology.
            if (data.surfaces.Count <= 1)
            {
                if(data.surfaces.Count > 0)
                {
                    data.topology = (MeshDesc.TopologyType)data.surfaces[0].topology;
                }
                return;
            }

            // One list per topology value, indexed by the topology number.
            List<SurfaceDef>[] surfacesByTopology = new List<SurfaceDef>[Enum.GetValues(typeof(MeshDesc.TopologyType)).Length];
            for (var idx = 0; idx < surfacesByTopology.Length; ++idx) surfacesByTopology[idx] = new List<SurfaceDef>();
            Dictionary<MeshDesc.TopologyType, int> numPointByTopologyType = new Dictionary<MeshDesc.TopologyType, int>();
            MeshDesc.TopologyType maxTopology=MeshDesc.TopologyType.Triangles;
            int maxPointCount=0, trianglesNumPoints=0;
            foreach (var surf in data.surfaces)
            {
                int pc = 0;
                if (numPointByTopologyType.TryGetValue((MeshDesc.TopologyType)surf.topology, out pc))
                    pc += surf.numPoints;
                else
                    pc = surf.numPoints;
                numPointByTopologyType[(MeshDesc.TopologyType)surf.topology] = pc;

                if (pc > maxPointCount)
                {
                    maxPointCount = pc;
                    maxTopology = (MeshDesc.TopologyType)surf.topology;
                }

                
                if ((MeshDesc.TopologyType)surf.topology != MeshDesc.TopologyType.Triangles)
                    surfacesByTopology[surf.topology].Add(surf);
                else
                    trianglesNumPoints++;

            }

            // set max topology for main mesh
            data.topology = maxTopology;

            // A single topology means every surface already matches the main one.
            if (numPointByTopologyType.Count > 1)
            {
                // we have mixed geometry - submeshes requeried
                Dictionary<MeshDesc.TopologyType, MeshComponent> meshByTopology = new Dictionary<MeshDesc.TopologyType, MeshComponent>(numPointByTopologyType.Count - 1);

                List<int> surfacesIndices = new List<int>(); // surfaces forthe extracting to submeshes
                int surfCnt = 0, pointIdx = 0, colorIdx = 0;
                // pointIdx and colorIdx advance over every surface, moved or not, so they always
                // give the surface's first point and first color; colors take three floats each,
                // hence colorIdx * 3.
                foreach (var surf in data.surfaces)
                {
                    if ((MeshDesc.TopologyType)surf.topology != maxTopology)
                    {
                        surfacesIndices.Add(surfCnt);
                        MeshComponent mesh;
                        if(!meshByTopology.TryGetValue((MeshDesc.TopologyType)surf.topology, out mesh))
                        {
                            mesh = new MeshComponent(); // create mesh for this topology type
                            mesh.data.topology = (MeshDesc.TopologyType)surf.topology;
                            meshByTopology.Add((MeshDesc.TopologyType)surf.topology, mesh);
                        }
                        // add surface to topology mesh
                        mesh.Positions.AddRange(Positions.GetRange(pointIdx, surf.numPoints)); 
                        // The positions appended just above are needed here, because AddSurface
                        // takes a sub-mesh's first face count from NumPoints and rejects an empty
                        // mesh.
                        mesh.AddSurface(null, surf.numPoints, surf.numColors, (MeshDesc.TopologyType)surf.topology); // adding surface in data.surfaces
                        if (surf.numColors > 0)
                            mesh.Colors.AddRange(Colors.GetRange(colorIdx * 3, surf.numColors * 3));
                    }
                    colorIdx += surf.numColors;
                    pointIdx += surf.numPoints;
                    ++surfCnt;
                }

                // remove surface that moved to submeshes
                for (int idx = surfacesIndices.Count - 1; idx >= 0; --idx)
                {
                    // Indices are removed from last to first, so each removal leaves the indices
                    // still waiting unshifted.
                    int rmIndex = surfacesIndices[idx];
                    data.surfaces.RemoveAt(rmIndex);
                }

                // Guards the case where no surface of the main topology remains.
                if (data.surfaces.Count == 0)
                {
                    Log.WriteError("SplitByTopology : data.surfaces.Count == 0 after split", null);
                    return; // something wrong
                }

                { // removing Colors for triangles topology
                    // The remaining surfaces keep their start indices: the moved surfaces' points
                    // stay in Positions, so each start still finds its own points.
                    if (data.topology == MeshDesc.TopologyType.Triangles)
                    {
                        Colors.Clear();
                    }
                    // Sub-meshes are published only after the main mesh has been trimmed.
                    topoMeshes = meshByTopology.Values.ToList();
                }
            }
        }

        public Point3D GetCenter()
        {
            // Converts the center of the inherited bbox to a Navisworks Point3D.
            Vector3d c = bbox.GetCenter();
            return new Point3D(c.x, c.y, c.z);
        }

        /// <summary>
        /// Appends a SurfaceDef for the points just added. The first surface starts at point 0, and
        /// each later one starts where the previous ended. Triangle surfaces count numPoints / 3
        /// faces, and other topologies count one face. Example: after a surface at 0 with 36
        /// points, 12 new triangle points give start 36 and 4 faces; fewer than 3 triangle points
        /// give 0 faces and a false result.
        /// </summary>
        private bool AddSurface(Matrix4 transform, int numPoints, int numColors, MeshDesc.TopologyType topology)
        {
            try
            {
                if (0 == data.surfaces.Count)
                {
                    if (NumPoints == 0)
                        return false;

                    int face_count;
                    if (topology == MeshDesc.TopologyType.Triangles)
                    {
                        // For the first surface the face count comes from NumPoints, which equals
                        // numPoints only when the mesh held no points before this surface.
                        face_count = NumPoints / 3;
                    }
                    else
                    {
                        face_count = 1;
                    }
                    SurfaceDef vsd = new SurfaceDef
                    {
                        first_face = 0,
                        face_count = face_count, // only this mesh coord added
                        topology = (int)topology,
                        startPointIndex = 0,
                        numPoints = numPoints,
                        numColors = numColors
                    };
                    data.surfaces.Add(vsd);
                }
                else
                {
                    SurfaceDef osd = data.surfaces[data.surfaces.Count - 1];
                    int first_vertex = osd.startPointIndex + osd.numPoints;
                    int face_count = topology == MeshDesc.TopologyType.Triangles ? numPoints / 3 : 1;
                    if (face_count == 0)
                        return false;

                    var sd = new SurfaceDef
                    {
                        face_count = face_count,   // only this mesh coord added
                        startPointIndex = first_vertex,
                        topology = (int)topology,
                        numPoints = numPoints,
                        numColors = numColors
                    };

                    data.surfaces.Add(sd);
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Add Surface", e);
                return false;
            }
            return true;
        }


        public override void PositionOptimizer()
        {
            optimizePositions();
        }

        /// <summary>
        /// Multiplies the fragment's local-to-world matrix by m4, with the fragment matrix on the
        /// left.
        /// </summary>
        private Matrix4 CalculateTransform(Matrix4 m4, InwOaFragment3 frag)
        {
            var m1 = Utils.Transform3f_To_Matrix4(frag.GetLocalToWorldMatrix());
            m1 = m1 * m4;
            return m1;
        }

        public void WriteToStream(System.IO.BinaryWriter writer)
        {
        }

        public void ReadFromStream(System.IO.BinaryReader breader)
        {
        }
    }

    /// <summary>
    /// Receives the primitives of one fragment at a time and appends them to the mesh field;
    /// CreateMesh sets mesh, transform and vertexProps, and clears topology, before each fragment.
    /// </summary>
    public class CallbackGeomListener : InwSimplePrimitivesCB
    {
        bool m_isRemote = false;
        /// <summary>
        /// Threshold for the squared cross product: 0.001 squared is 1e-6, and squared again is
        /// 1e-12. A triangle therefore counts as degenerate when twice its scaled area is below
        /// 1e-6.
        /// </summary>
        readonly double min_sq2;
        internal MeshComponent mesh;
        internal Matrix4 transform = null;
        internal nwEVertexProperty vertexProps;
        internal MeshDesc.TopologyType? topology = null;

        #region Tex
        /// <summary>
        /// Planes for flat texture projection, chosen from a direction by GetProjectionType and
        /// applied by CalcTexCoords.
        /// </summary>
        public enum ProjectionType
        {
            PlaneYX,
            Plane_YX,
            PlaneZX,
            Plane_ZX,
            PlaneZY,
            Plane_ZY
        };

        /// <summary>
        /// Drops the axis the plane faces and mirrors the remaining two by plane, with Plane_YX
        /// taking the default (X, Y, 0); for example, (1, 2, 3) with Plane_ZX becomes (1, -3, 0).
        /// </summary>
        void CalcTexCoords(ref Vector3 A, ProjectionType pt)
        {
            switch (pt)
            {
                case ProjectionType.PlaneZX:
                    A = new Vector3(-A.X, -A.Z, 0);
                    return;

                case ProjectionType.Plane_ZX:
                    A = new Vector3(A.X, -A.Z, 0);
                    return;

                case ProjectionType.PlaneZY:
                    A = new Vector3(A.Y, -A.Z, 0);
                    return;

                case ProjectionType.Plane_ZY:
                    A = new Vector3(-A.Y, -A.Z, 0);
                    return;

                case ProjectionType.PlaneYX:
                    A = new Vector3(-A.X, A.Y, 0);
                    return;

                default:
                    A = new Vector3(A.X, A.Y, 0);
                    return;
            }
        }

        /// <summary>
        /// Picks the dominant component of v, with ties going to Y, then X, then Z; for example,
        /// (0.2, -0.9, 0.1) has the largest |Y| and a negative Y, so it gives Plane_ZX.
        /// </summary>
        public ProjectionType GetProjectionType(Vector3 v)
        {
            if (Math.Abs(v.Y) >= Math.Abs(v.X) && Math.Abs(v.Y) >= Math.Abs(v.Z))
            {
                if (v.Y > 0)
                    return ProjectionType.PlaneZX;

                return ProjectionType.Plane_ZX;
            }

            if (Math.Abs(v.X) >= Math.Abs(v.Y) && Math.Abs(v.X) >= Math.Abs(v.Z))
            {
                if (v.X > 0)
                    return ProjectionType.PlaneZY;

                return ProjectionType.Plane_ZY;
            }
            if (v.Z > 0)
                return ProjectionType.PlaneYX;

            return ProjectionType.Plane_YX;
        }
        #endregion

        public CallbackGeomListener(bool isRemote = false)
        {
            m_isRemote = isRemote;

            var mm = 0.001;
            var min_len_sq = mm * mm;
            min_sq2 = min_len_sq * min_len_sq;
        }
        public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
        {
        }

        /// <summary>
        /// Scratch buffer shared by every vertex read, so a color must be taken out before the
        /// coordinates are copied over it.
        /// </summary>
        float[] cc = new float[4]; // array for vertex coordination

        /// <summary>
        /// Stores the vertex color (first three components only) when the color flag is set, then
        /// the position. With a transform, the position is transformed and swapped to (x, z, -y)
        /// only when no model matrix is set; without a transform it is always swapped.
        /// </summary>
        void addPoint(InwSimpleVertex v1)
        {
            Array coord = (Array)v1.coord;
            if ((vertexProps & nwEVertexProperty.eCOLOR) != 0)
            {
                ((Array)v1.color).CopyTo(cc, 0);
                mesh.Colors.Add(cc[0]);
                mesh.Colors.Add(cc[1]);
                mesh.Colors.Add(cc[2]);
            }
            coord.CopyTo(cc, 0);
            vimexp.Vector3d V3 = new Vector3d
            {
                x = cc[0],
                y = cc[1],
                z = cc[2],
            };
            if (transform != null)
            {
                transform.Mul(ref V3);
                if (null == vimexpProject.currentModelMatrix)
                    V3 = new Vector3d(V3.x, V3.z, -V3.y);
            }
            else
            { // flip coord y to z
                V3 = new Vector3d(V3.x, V3.z, -V3.y);
            }

            mesh.AddPoint(ref V3);
        }

        /// <summary>
        /// Topology is marked as Points even when point-cloud export is off and nothing is added,
        /// so CreateMesh sees zero new points and makes no surface.
        /// </summary>
        public void Point(InwSimpleVertex v1)
        {
            topology = MeshDesc.TopologyType.Points;
            if (!vimexpProject.exportArgs.export_params.point_cloud)
                return;
            addPoint(v1);
        }

        public void SnapPoint(InwSimpleVertex v1)
        {
        }

        /// <summary>
        /// Squared length of u × v, the square of twice the triangle's area; u = (0.001, 0, 0) and
        /// v = (0, 0.001, 0) give 1e-12.
        /// </summary>
        public static double TriSquareSq(Vector3d u, Vector3d v)
        {
            Vector3 cross = new Vector3( u.y * v.z - u.z * v.y, u.z * v.x - u.x * v.z, u.x * v.y - u.y * v.x );
            return cross.LengthSquared();
        }

        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {
            topology = MeshDesc.TopologyType.Triangles;

            Array coord = (Array)v1.coord;
            coord.CopyTo(cc, 0);
            Vector3d V1 = new Vector3d
            {
                x = cc[0],
                y = cc[1],
                z = cc[2],
            };

            coord = (Array)v2.coord;
            coord.CopyTo(cc, 0);
            Vector3d V2 = new Vector3d
            {
                x = cc[0],
                y = cc[1],
                z = cc[2],
            };

            coord = (Array)v3.coord;
            coord.CopyTo(cc, 0);
            Vector3d V3 = new Vector3d
            {
                x = cc[0],
                y = cc[1],
                z = cc[2],
            };

            // Scaled by the current scene's squared scale; degenerate triangles are only counted
            // and are still added to the mesh.
            double sq_size = TriSquareSq(new Vector3d(V2 - V1), new Vector3d(V3 - V1)) * vimexpProject.m_current_scene.curScaleSq;
            if (sq_size < min_sq2)
            {
                vimexpProject.m_current_scene.stats.degenerated_faces++;
            }

            // Unlike single points, triangles get the y/z swap based only on the model matrix, not
            // on whether a transform is set.
            if (transform != null)
            {
                transform.Mul(ref V1);
                transform.Mul(ref V2);
                transform.Mul(ref V3);
            }

            if (null == vimexpProject.currentModelMatrix)
            { // flip coord y to z
                V1 = new Vector3d(V1.x, V1.z, -V1.y);
                V2 = new Vector3d(V2.x, V2.z, -V2.y);
                V3 = new Vector3d(V3.x, V3.z, -V3.y);
            }

            mesh.AddPoint(ref V1);
            mesh.AddPoint(ref V2);
            mesh.AddPoint(ref V3);
            // Adds one normal per vertex, three floats each, kept in step with the positions. Each
            // is read from array elements 1 to 3 and swapped to (x, z, -y) like the positions, but
            // it is not transformed.
            if (vimexpProject.exportSettings.CheckCylinder)
            {
                var normals = mesh.Normals;
                var ary = (Array)v1.normal;
                var n1 = new Vector3((Single)ary.GetValue(1), (Single)ary.GetValue(2), (Single)ary.GetValue(3));
                normals.Add(n1.X); normals.Add(n1.Z); normals.Add(-n1.Y);
                ary = (Array)v2.normal;
                var n2 = new Vector3((Single)ary.GetValue(1), (Single)ary.GetValue(2), (Single)ary.GetValue(3));
                normals.Add(n2.X); normals.Add(n2.Z); normals.Add(-n2.Y);
                ary = (Array)v3.normal;
                var n3 = new Vector3((Single)ary.GetValue(1), (Single)ary.GetValue(2), (Single)ary.GetValue(3));
                normals.Add(n3.X); normals.Add(n3.Z); normals.Add(-n3.Y);
            }
        }
    }
}
