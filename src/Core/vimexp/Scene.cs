/*
 * Collects the objects of one exported scene and writes each to a Saver. These objects are
 * materials, material linkers, textures, props, object descriptors, meshes, positions, lights,
 * grids, phases, levels and the scene descriptor. Guid sets make a repeated id write only once,
 * and the repeat is tallied in the nested Stats object. The constructor builds the saver and
 * strings store, then calls virtual Create hooks that subclasses can override. Add overloads feed
 * objects in during export, and AddBBoxPoint grows bbox while recording every point. Close then
 * trims far points, writes the descriptor and positions, logs stats, closes the saver and caches
 * the result, so a second Close returns that result and does nothing else.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using amazon.lib;
using vim;
using vim.Vimexp2;
using ralveto;

namespace vimexp
{
	public abstract class Scene
	{
		/// <summary>
		/// Built from the project scene and this scene's saver, then cleared in the constructor
		/// before any object is added.
		/// </summary>
		public vStringsDictionary m_StringsStore;

		protected SceneDescriptor m_sceneDesc;
        /// <summary>
        /// Written to the saver during Close, and its unit scale converts node.aabb in
        /// CheckFarScene.
        /// </summary>
        public SceneDescriptor SceneDesc { get => m_sceneDesc;
            set {
                m_sceneDesc = value;
                }
        }
        public int refCount { get; set; }

		protected Saver m_saver;

		/// <summary>
		/// Source of SceneId, DisplayName and IsHidden. When it is null, these give empty strings
		/// and false, and Close leaves aabb and stats unset.
		/// </summary>
		protected VimedTreeNode node;

		public HashSet<Guid> m_materials;
		public HashSet<Guid> m_matLinkers;
		public HashSet<Guid> m_textures;

		/// <summary>
		/// Exactly one of m_pos and m_posList is created, chosen by usePosList. The dictionary
		/// keeps the first position per id, and the list keeps every one.
		/// </summary>
		protected Dictionary<Guid, vPos_component> m_pos;
		protected List<vPos_component> m_posList;

		public HashSet<Guid> m_props;
		protected HashSet<Guid> m_mods;
		public HashSet<Guid> m_meshes;
        public Stats stats;
		public vim.BoundingBoxXYZ bbox;

		public HashSet<Guid> m_lights = new HashSet<Guid>();

		public string SceneId => node == null ? "" : node.vimed_id;
		public virtual string DisplayName => node == null ? "" : node.display_name;

		public bool IsHidden => node == null ? false : node.invisible;

		/// <summary>
		/// The Create hooks run from the base constructor, before the body of any derived
		/// constructor, so overrides cannot rely on fields set there.
		/// </summary>
		protected virtual void CreateProps()
		{
			m_props = new HashSet<Guid>();
		}

		protected virtual void CreateMeshObjDescs()
		{
			m_mods = new HashSet<Guid>();
		}

		protected virtual void CreateMeshes()
		{
			m_meshes = new HashSet<Guid>();
		}

		/// <summary>
		/// Counts whichever position container the constructor created.
		/// </summary>
		protected int PosCount
		{
			get {
				if (m_pos == null)
                    return m_posList.Count;
				return m_pos.Count;
			}
		}

		protected virtual int PropsCount
		{
			get {
				return m_props.Count;
			}
		}

		protected virtual int MeshesCount
		{
			get {
				return m_meshes.Count;
			}
		}

		protected virtual string SceneName
		{
			get {
				return "unnamed scene";
			}
		}

		protected virtual void Cleanup()
		{
		}

		/// <summary>
		/// The saver is built first because the strings store takes it. A hidden scene gets a Saver
		/// with a null path.
		/// </summary>
		protected Scene(Project.Scene sc, bool usePosList = false)
		{
			node = sc.node;
			bbox = new vim.BoundingBoxXYZ();
			m_saver = new Saver(IsHidden ? null : sc.VimexpPath);
			m_saver.dbProps = sc.dbProps;
			stats = new Stats(this);
			m_StringsStore = new vStringsDictionary(sc, m_saver);
			m_StringsStore.Clear();
			if (usePosList)
				m_posList = new List<vPos_component>();
			else
				m_pos = new Dictionary<Guid, vPos_component>();

			// A subclass override may leave m_mods or m_meshes null. The matching Add then writes
			// every object without de-duplication.
			CreateProps();
			CreateMeshObjDescs();
			CreateMeshes();
			m_materials = new HashSet<Guid>();
			m_matLinkers = new HashSet<Guid>();
			m_textures = new HashSet<Guid>();
		}

		/// <summary>
		/// printStats serializes whatever this returns to JSON, so an override can expose a richer
		/// object.
		/// </summary>
		public virtual object GetStatsObj()
        {
			return stats;
        }

		void printStats()
		{
            Log.Write("Stats for '{0}'", SceneName);
            LitJson.JsonWriter jw = new LitJson.JsonWriter();

            jw.PrettyPrint = true;
            JsonMapper.ToJson(GetStatsObj(), jw);
            Log.Write(jw.ToString());
			Log.Write("scene bbox : {0}", bbox);
        }

        /// <summary>
        /// A null position is ignored. tmp receives a copy of bbox before it grows, and the point
        /// AddPoint returns is kept in boxPoints for checkFarBox. The method always returns true.
        /// </summary>
        public bool AddBBoxPoint(vMesh mesh, vPos_component pos)
        {
            if (pos == null) return true;
            tmp.Set(bbox);
            Vector3d p = bbox.AddPoint(mesh, pos);
            boxPoints.Add(p);
			return true;
        }


        vim.BoundingBoxXYZ tmp = new vim.BoundingBoxXYZ();
        /// <summary>
        /// First bbox seen for each mesh id, compared against later meshes that reuse the id.
        /// </summary>
        private Dictionary<Guid, vim.BoundingBoxXYZ> mesh_boxes = new Dictionary<Guid, vim.BoundingBoxXYZ>();

        public List<Vector3d> boxPoints = new List<Vector3d>();
        /// <summary>
        /// Returns bbox itself when Utils.CheckBBox accepts it. Otherwise it runs passes that each
        /// rebuild a box and centroid from finite points, skipping any point whose squared distance
        /// from the previous centroid exceeds 0.7 of the previous box's squared extent length. The
        /// first pass keeps all finite points, since mdist starts at 0.
        /// </summary>
        vim.BoundingBoxXYZ checkFarBox(vim.BoundingBoxXYZ bbox)
        {
            if (Utils.CheckBBox(bbox))
                return bbox;
            vim.BoundingBoxXYZ tbbox = new vim.BoundingBoxXYZ();
            using (ralveto.Utils.LogStopwatch lsw = new ralveto.Utils.LogStopwatch("removing far box points", null, false, false))
            {
                double mdist = 0;
                Vector3d center = new Vector3d();
                // With 100 points, a pass must keep at least 90. If it keeps 95, the next bound is
                // 9*95/10 = 85 by integer division.
                int min_valid = 9 * boxPoints.Count / 10; // minimum of 90% points
                if (min_valid == 0) min_valid = 0;
                // At most ten passes.
                int max_iter = 10;
                int num_pts;
                vim.BoundingBoxXYZ accepted = null;
                do
                {
                    Vector3d ctmp = new Vector3d();
                    tbbox = new vim.BoundingBoxXYZ();
                    double mdist_pct = mdist * 0.7;
                    num_pts = 0;
                    for (int i=0; i<boxPoints.Count; i++)
                    {
                        var p = boxPoints[i];
                        if (double.IsInfinity(p.x) || double.IsNaN(p.x) || double.IsInfinity(p.y) || double.IsNaN(p.y)
                            || double.IsInfinity(p.z) || double.IsNaN(p.z))
                            continue;
                        if (mdist > 0)
                        {
                            if ((p - center).LenghtSquared > mdist_pct)
                                continue;
                        }
                        tbbox.AddPoint(p.x, p.y, p.z);
                        ctmp.x += p.x;
                        ctmp.y += p.y;
                        ctmp.z += p.z;
                        num_pts++;
                    }

                    // Stop when a pass would drop more than 10% of the points kept by the previous
                    // pass. tbbox then goes back to the last accepted pass, if there was one.
                    if (num_pts < min_valid)
                    {
                        Log.Write("too many far point");
                        if (accepted != null)
                            tbbox = accepted;
                        break;
                    }
                    accepted = tbbox;

                    min_valid = 9 * num_pts / 10; // minimum of 90% points
                    if (min_valid == 0) min_valid = 0;

                    center.x = ctmp.x / num_pts;
                    center.y = ctmp.y / num_pts;
                    center.z = ctmp.z / num_pts;
                    mdist = tbbox.GetExtent().LenghtSq();
                    max_iter--;
                } while (max_iter > 0 && num_pts > min_valid && mdist > ralveto.Utils.maxFarSceneDistSq);

                // The removed count is measured against all recorded points, not against the
                // previous pass.
                lsw.ExtInfo = string.Format("{0} removed", (boxPoints.Count - num_pts));
             }

            return tbbox;
        }

        public bool IsClosed => closedRes != null;
        /// <summary>
        /// Set in finally, so IsClosed becomes true even when Close rethrows an exception.
        /// </summary>
        ResultInfo? closedRes = null;

        int num_mesh_collis;
        /// <summary>
        /// Cancelling or a hidden scene skips the export steps, but the saver is still closed and
        /// Cleanup still runs.
        /// </summary>
        public ResultInfo Close(Project vib_project, bool cancel)
		{
			ResultInfo info = new ResultInfo();

			if (closedRes!=null)
				return closedRes.Value;

			using (ralveto.Utils.LogStopwatch sw = IsHidden ? null : new ralveto.Utils.LogStopwatch(cancel ? "Scene.Cleanup" : "Scene.Close", null, true, true))
			{
				try
				{
					if (cancel == false && !IsHidden)
					{
						// The box is fixed first, then the descriptor and positions are written,
						// and stats are logged last.
						CheckFarScene(vib_project);
                        Add(m_sceneDesc);
						SavePositions();

                        printStats();
                        if (node != null)
                            node.stats = stats.ToSceneStats();
                    }
                }
                catch (Exception ex)
				{
					// Makes the finally block close the saver with cancel set to true before the
					// exception propagates.
					cancel = true;

					sw.ExceptionWasThrown = true;
					sw.ExtInfo = ex.Message;

					throw;
				}
				finally
				{
                    if (!IsHidden)
                        Log.Write("vimexp.Guid: from System.Guid : {0}, to : {1}", Guid.num_converts, Guid.num_converts_to);
					// Runs whether or not the steps succeeded, and its ResultInfo becomes the
					// cached result.
					info = m_saver.Close(cancel);
					Cleanup();
					closedRes = info;
				}
			}
			return info;
		}

		/// <summary>
		/// Maps the center as a point and the extent as a vector. Taking absolute values keeps
		/// minPt at or below maxPt after sign-flipping transforms. An invalid input yields a fresh,
		/// unset box.
		/// </summary>
		vim.BoundingBoxXYZ transformBox(vim.BoundingBoxXYZ box, Transform_d transform)
		{
			vim.BoundingBoxXYZ nbox = new vim.BoundingBoxXYZ();
			if (box.IsValid)
			{
				vim.Vector3d pt = transform.TransformPoint(box.GetCenter());
				vim.Vector3d ext = transform.TransformVector(box.GetExtent());
				ext.x = Math.Abs(ext.x);
				ext.y = Math.Abs(ext.y);
				ext.z = Math.Abs(ext.z);

				nbox.minPt = pt - ext;
				nbox.maxPt = pt + ext;
			}
			return nbox;
		}

        /// <summary>
        /// node.aabb may be the same object as bbox when checkFarBox accepts it unchanged. With a
        /// unit scale of 0.5, the box is scaled by 2.
        /// </summary>
        protected void CheckFarScene(Project vib_project)
        {
            if (node != null)
            {
                node.aabb = checkFarBox(bbox);
                if (m_sceneDesc != null)
                {
                    var scale = 1 / m_sceneDesc.GetUnitScale();
                    node.aabb.Scale(scale);
                }
            }
        }

		/// <summary>
		/// The id is derived from the material's content before the lookup, so equal materials
		/// share an id and the repeat is only counted.
		/// </summary>
		public void Add(SceneMaterial mat)
		{
            mat.CalculateId();
			if (!m_materials.Contains(mat.Id))
			{
				m_materials.Add(mat.Id);
				// store the material to database
				m_saver.WriteSceneObjectInMainThread(mat);
			}
			else
				this.stats.mats_repeat++;
		}

		/// <summary>
		/// A linker whose computed Guid is empty is dropped. Repeats are ignored without being
		/// counted.
		/// </summary>
		public void Add(vMaterialLinker matLinker)
		{
			if (matLinker.CalculateGuid().IsEmpty())
				return;
			if (!m_matLinkers.Contains(matLinker.Id)) { 
				
				m_matLinkers.Add(matLinker.Id);
				m_saver.WriteSceneObjectInMainThread(matLinker);
			}
		}

		public void Add(SceneTexture texture)
		{
			if (!m_textures.Contains(texture.Id))
			{
				// store the texture to database
				m_textures.Add(texture.Id);
				m_saver.WriteSceneObjectInMainThread(texture);
			}
		}
		/// <summary>
		/// Props go through CreateDbEntry with asyncSave rather than the main-thread writer.
		/// Returns true only the first time an id appears.
		/// </summary>
		public virtual bool Add(vProp_Component prop)
		{
			if (!m_props.Contains(prop.Id))
			{
				// store property in database
				m_props.Add(prop.Id);
				m_saver.CreateDbEntry(prop, ThreadSaver.asyncSave);

				return true;
			}
			else
				stats.props_repeat++;

			return false;
		}

		public void Add(vPos_component pos)
		{
            AddToList(pos);
		}
        /// <summary>
        /// The IFC id is set on the position before storing it, so in dictionary mode a position
        /// whose id is already present is dropped with the new IFC id.
        /// </summary>
        public void Add(vPos_component pos, System.Guid guid)
        {
            pos.SetIfcGuid(guid);
            AddToList(pos);
        }
        public void Add(vPos_component pos, string unique_id)
        {
            pos.SetIfcGuid(unique_id);
            AddToList(pos);
        }
        /// <summary>
        /// meshobj counts every position that carries data_model_ids, including ones the dictionary
        /// drops as repeats.
        /// </summary>
        void AddToList(vPos_component pos)
        {
            if (pos.data_model_ids != null)
                stats.meshobj++;

            if (m_pos != null)
            {
                if (m_pos.ContainsKey(pos.Id) == false)
                {
                    m_pos.Add(pos.Id, pos);
                }
            }
            else
            {
                m_posList.Add(pos);
            }
        }
        /// <summary>
        /// Needs dictionary mode, because m_pos is null when positions go to the list. Returns null
        /// for an unknown id.
        /// </summary>
        public vPos_component GetPos(Guid id)
        {
            vPos_component res;
            m_pos.TryGetValue(id, out res);
            return res;
        }

        public virtual void Add(vMeshObjDesc mod)
		{
			if (m_mods == null || m_mods.Contains(mod.Id)==false)
			{
				if (m_mods != null)
					m_mods.Add(mod.Id);
				//store objdesc in database
				stats.meshobjdesc++;
				m_saver.WriteSceneObjectInMainThread(mod);
			}
			else
				stats.meshobjdesc_repeat++;
		}

		/// <summary>
		/// Faces count on repeats too, for example 36 indexes add 12. A repeated id whose bbox
		/// differs from the first one seen is logged once and counted as a collision.
		/// </summary>
		public virtual void Add(vMesh mesh)
		{
			if (m_meshes == null || m_meshes.Contains(mesh.Id) == false)
			{
				if (m_meshes != null)
					m_meshes.Add(mesh.Id);

                if (!mesh_boxes.ContainsKey(mesh.Id))
                {
                    mesh_boxes.Add(mesh.Id, mesh.bbox);
                }
                stats.faces += (ulong)mesh.Indexes.Count / 3;
                m_saver.WriteSceneObjectInMainThread(mesh);
			}
			else
			{
                stats.faces += (ulong)mesh.Indexes.Count / 3;
                stats.meshes__repeat++;
                {
                    vim.BoundingBoxXYZ b;
                    if (mesh_boxes.TryGetValue(mesh.Id, out b))
                    {
                        if (!b.AlmostEqual(mesh.bbox))
                        {
                            Log.WriteOnce("mesh with same id, but differs mesh.bbox\n    current :{0}\n    existing:{1}", mesh.bbox, b);
                            num_mesh_collis++;
                        }
                    }
                }
            }
		}

        /// <summary>
        /// Queues every stored position for asynchronous saving, then reports blob and mesh hash
        /// collisions as errors.
        /// </summary>
        public void SavePositions()
        {
            if (m_pos != null) 
			{ 
                foreach (var pair in m_pos)
                { 
                    vPos_component pos = pair.Value;
                    m_saver.CreatePosDB(pos, ThreadSaver.asyncSave); 
                }
            }
            else
            {
                foreach (vPos_component pos in m_posList)
                {
                    m_saver.CreatePosDB(pos, ThreadSaver.asyncSave);
                }
            }


            if (m_saver.blobs_collis != 0)
            {
                amazon.lib.Log.WriteError(m_saver.blobs_collis.ToString() + " BLOB HASH COLLIS (total blobs : " + m_saver.TotalBlobs+ ")", null);
            }
            if (num_mesh_collis != 0)
            {
                amazon.lib.Log.WriteError("MESH_HASH_COLLIS :" + num_mesh_collis, null);
            }
        }

        public void Add(SceneDescriptor sd)
        {
            m_saver.WriteSceneObjectInMainThread(sd);
        }
        public bool HasGrids { get; private set; }
        /// <summary>
        /// Reflects only the last grid added, and a null grid sets it to false.
        /// </summary>
        public void Add(vim.Vimexp2.vGrid vgrid)
        {
            HasGrids = (vgrid != null) && vgrid.HasData;
            m_saver.WriteSceneObjectInMainThread(vgrid);
        }

        public void Add(vPhases phases)
        {
            // The id is computed only when the caller left it empty.
            if (phases.Id.IsEmpty())
                phases.CalculateId();
            m_saver.WriteSceneObjectInMainThread(phases);
        }
        public void Add(vLevels levels)
        {
            m_saver.WriteSceneObjectInMainThread(levels);
        }
        public void Add(vLight_Component light)
        {
            if (!m_lights.Contains(light.Id))
            {
                m_lights.Add(light.Id);
                m_saver.WriteSceneObjectInMainThread(light);
            }
        }
        

        /// <summary>
        /// Mixes live counts read through the owning scene with counters the scene increments. The
        /// stopwatch starts when the scene is constructed, and the Hidden attribute is applied to
        /// it.
        /// </summary>
        public class Stats
        {
            Scene sc;
            public Stats(Scene _sc)
            {
                sc = _sc;
                _sw = System.Diagnostics.Stopwatch.StartNew();
            }
            public int posc { get => sc.PosCount; }
            public int props { get => sc.PropsCount; }
            public int props_repeat;
            public int props_hash_collis;
            public int meshes { get => sc.MeshesCount; }
            public int meshes__repeat;
            public int empty_meshes;
            public int mats { get => sc.m_materials.Count; }
            public ulong faces;
            public ulong points;
            public ulong degenerated_faces;
            public uint meshobj;
            public int meshobjdesc;
            public int meshobjdesc_repeat;
            public int mats_repeat;
            public int cylinderMeshesCount;
            public int instance_repeat;
            public int sourceFilenames;
            [ralveto.scene.Hidden]
            public System.Diagnostics.Stopwatch _sw;
            public long tm_props;
            public long tm_mats;
            public long tm_meshes;
            public long tm_meshes_triangle;
            public long tm_rpc;

            /// <summary>
            /// Returns null when no faces, meshes or mesh objects were counted, so node.stats stays
            /// null for an empty scene.
            /// </summary>
            public vim.SceneStats ToSceneStats()
            {
                if (faces != 0 || meshes != 0 || meshobj != 0)
                {
                    return new vim.SceneStats()
                    {
                        faces = faces,
                        meshes = (uint)meshes,
                        objects = meshobj,
                    };
                }
                return null;
            }
        }
    }
}
