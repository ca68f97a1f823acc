/*
 * Builds the export scene from Navisworks model items. AddMesh turns an item's geometry into a
 * MeshComponent, detects repeated geometry, writes new meshes through the saver and updates the
 * statistics. CreateMODs links a mesh to a positioned node through a mesh object description
 * chosen by property set and material. Two dictionaries hold the mesh bookkeeping: m_meshes_guids
 * maps a mesh Id to an instance key, and m_meshes maps that key to the stored mesh, so a later
 * item with the same Id reuses the first mesh. For STEP scenes, the first transform mismatch is
 * folded once into sceneRootPos.
 */
using System;
using System.Collections.Generic;
using amazon.lib.STEP;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vim.Vimexp2;
using vimexp;
using static vimexp.Utils;

namespace Evvirel
{
    internal class Scene : vimexp.Scene
    {
        /// <summary>
        /// Stored meshes keyed by instance key: the item's InstanceHashCode, or a random hash for
        /// items with an override colour. Only AddMesh fills this.
        /// </summary>
        public Dictionary<int, MeshComponent> m_meshes = null;
        public Dictionary<vimexp.Guid, MeshObjectDesc> m_mod = null;
        /// <summary>
        /// Maps a mesh Id to its key in m_meshes; this lookup is how AddMesh detects identical
        /// geometry.
        /// </summary>
        public Dictionary<vimexp.Guid, int> m_meshes_guids = null;

        /// <summary>
        /// Set after the STEP root rotation has been corrected, so AddMesh applies that correction
        /// at most once per scene.
        /// </summary>
        private bool m_step_scene_root_updated = false;
        /// <summary>
        /// A fixed culture makes the logged export start time read the same under any machine
        /// locale.
        /// </summary>
        System.Globalization.CultureInfo m_culture = new System.Globalization.CultureInfo("en-US");
        internal Dictionary<int, PosComponent> m_hash_inst_toPosCom = new Dictionary<int, PosComponent>();
        /// <summary>
        /// Path hash codes seen by GetAllInstansesOfPath, each mapped to a freshly generated Guid.
        /// </summary>
        Dictionary<int, vimexp.Guid> m_paths = new Dictionary<int, vimexp.Guid>();
        internal string SourceFileUIKey = null;

        string sceneName = "Unknown";

        override protected int MeshesCount
        {
            get
            {
                // Reading this after Cleanup throws, because Cleanup sets m_meshes to null.
                return m_meshes.Count;
            }
        }

        override protected string SceneName
        {
            get
            {
                return sceneName;
            }
        }

        override protected void CreateMeshObjDescs()
        {
        }

        override protected void CreateMeshes()
        {
        }

        override protected void Cleanup()
        {
            // Base cleanup runs first, then this scene's own collections are released.
            base.Cleanup();

            m_props = null;
            m_meshes = null;
            m_meshes_guids = null;
        }

        internal void SetSceneName(string name)
        {
            sceneName = name;
        }

        internal CallbackGeomListener     m_callbkListener = new CallbackGeomListener(false);
        internal PosComponent             sceneRootPos;

        internal string                   m_binary_cash_tmp = null;

        internal vim.Vimexp2.vPhases phases = new vim.Vimexp2.vPhases();

        internal vim.Vimexp2.vStringsDictionary m_matStringsStore = null;

        private DateTime m_StartedExportTime;

        public Scene(vimexp.Project.Scene sc) : base(sc, true)
        {
            CreateProps();
            m_mod = new Dictionary<vimexp.Guid, MeshObjectDesc>();
            m_meshes = new Dictionary<int, MeshComponent>();
            m_meshes_guids = new Dictionary<vimexp.Guid, int>();
            m_matStringsStore = new vim.Vimexp2.vStringsDictionary(sc, new vim.Vimexp2.Saver(null));
            m_StartedExportTime = DateTime.Now;

            // The scene descriptor captures the active Navisworks viewpoint at the moment the
            // scene is constructed.
            m_sceneDesc = Evvirel.SceneDesc.NewSceneDesc();

            // The start message is logged only for scenes that are not hidden.
            if(IsHidden == false)
            {
                amazon.lib.Log.Write("Scene export started {0}\nScene name = {1}", m_StartedExportTime.ToString("F", m_culture), sc.VimexpPath);
            }
        }


        internal void SavePhases()
        {
            int i;

            try
            {
                // Rebuilds the phase list without null entries before the phases object is added.
                // Any exception is logged and swallowed, so the phases may be left unsaved.
                System.Collections.Generic.List<vimexp.PhaseDesc> phase_copy = new System.Collections.Generic.List<vimexp.PhaseDesc>();

                for (i = 0; i < phases.m_phases.Count; i++)
                {
                    if (phases.m_phases[i] != null)
                        phase_copy.Add(phases.m_phases[i]);
                }
                phases.m_phases = phase_copy;

                Add(phases);
            }
            catch (Exception except)
            {
                amazon.lib.Log.Write("During SavePhases exception occurred: {0}", except.ToString());
            }
        }

        internal double curScaleSq { get; private set; }

        /// <summary>
        /// Builds a room mesh, checks it as far, computes its Guid with the project's limited
        /// precision setting, and adds it to state.current_scene, which need not be this instance.
        /// </summary>
        internal MeshComponent AddRoom(ModelItem mi, vim.Vimexp2.vPos_component absTransform, ref State state)
        {
            MeshComponent new_mesh = new MeshComponent();

            new_mesh.CreateRoomMesh(mi, state);
            new_mesh.CheckFarMesh(true);
            new_mesh.CalculateGuid(vimexpProject.exportSettings.LimitedMeshPrecision);

            state.current_scene.Add(new_mesh);
            return new_mesh;
        }

        public void ClearScene(bool isFinish)
        {
        }


        /// <summary>
        /// Follows the chain of instances through GetNextInstance and records each unseen path hash
        /// with a new Guid. Returns true on reaching a hash that is already recorded, and false
        /// when the chain ends in null.
        /// </summary>
        bool GetAllInstansesOfPath(InwOaPath3 path)
        {
            bool res = false;
            if (path == null)
                return false;

            int hash = path.GetHashCode();

            if (!m_paths.ContainsKey(hash))
            {
                System.Guid gid = System.Guid.NewGuid();
                m_paths.Add(hash, (vimexp.Guid)gid);
                res |= GetAllInstansesOfPath((InwOaPath3)path.GetNextInstance());
                return res;
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Returns the mesh for modelItem, or null for empty geometry. hasData becomes true only
        /// when the method completes and false for an empty mesh; it is left unchanged if an
        /// exception is logged.
        /// </summary>
        internal MeshComponent AddMesh(ModelItem modelItem, vim.Vimexp2.vPos_component absTransform, ref State state, 
                                        List<PropertyCategory> mat_props, bool render_appearance, ref bool hasData)
        {
            MeshComponent m_new_mesh = null;
            try
            {
                PropComponent m_curr_mat = null; //кеширование набора свойств материала
                // Given material properties are gathered into one PropComponent, and its MatProps
                // are handed to the new mesh.
                if (mat_props != null)
                {
                    m_curr_mat = new PropComponent("", ref state);
                    m_curr_mat.matProps = new MatProps();
                    foreach (PropertyCategory curr_mat in mat_props)
                    {
                        m_curr_mat.CollectCategoryProps(curr_mat, null, true, ref state, true);
                    }
                }

                m_new_mesh = new MeshComponent(modelItem, m_curr_mat != null ? m_curr_mat.matProps : null, state.isRoom, null);   //Извлечение и анализ полигонов с занесением в структуру состояния

                Matrix4 m_meshMatrix = Utils.PosComp_To_Matrix4(absTransform);
                Matrix4 m_itemTrans = Utils.Transform3D_To_Matrix4(modelItem.Geometry.ActiveTransform);
                // For STEP scenes, the first time the given absolute transform differs from the
                // item's active transform, inverse(abs) * active goes into the scene root
                // rotation. The item transform is then used from that point on. This step needs
                // sceneRootPos to be set.
                if (state.st == SceneType.STEP && !m_step_scene_root_updated && m_meshMatrix != m_itemTrans)
                {
                    Matrix4 m_invMeshMatrix = new Matrix4(m_meshMatrix);
                    m_invMeshMatrix.inverse();
                    Matrix4 res = m_invMeshMatrix * m_itemTrans;
                    sceneRootPos.SetRot(res);
                    m_meshMatrix = m_itemTrans;
                    m_step_scene_root_updated = true;
                    amazon.lib.Log.Write("Warning: Mismatch in trasomation was found. Injection into root scene matrix.");
                }

                // CreateMesh receives the inverted matrix, not the absolute one.
                m_meshMatrix.inverse();

                MaterialLinker material = null;

                // This is the squared length of the scale vector; for example, a uniform scale of
                // 2 gives 4+4+4 = 12.
                curScaleSq = modelItem.Geometry.ActiveTransform.Factor().Scale.LengthSquared;

                if (!m_new_mesh.CreateMesh(this, m_meshMatrix, out material, render_appearance)) //Формирование таблицы вершин
                {
                    stats.empty_meshes++;
                    hasData = false;
                    return null;
                }

                Add(material);

                //Add mesh to internal scene representation        
                int instanceId = 0;
                Matrix4 curScaleMatrix = m_new_mesh.m_transform;
                vimexp.Guid curMatLinkerId = m_new_mesh.m_matLinkerId;

                // A known Id means the geometry was already stored. Its faces are counted from the
                // surfaces, then the stored mesh replaces the new one and takes this item's
                // transform and material linker, and that stored mesh is what gets returned.
                if (m_meshes_guids.TryGetValue(m_new_mesh.Id, out instanceId))
                {
                    if (m_new_mesh.data.surfaces != null)
                    {
                        foreach (vimexp.SurfaceDef pair in m_new_mesh.data.surfaces)
                        {
                            stats.faces += (ulong)(pair.face_count);
                        }
                    }

                    // В случае повторяющегося instanceId и той же геометрии, сохраняем матрицу трансформации в вершинном буфере.
                    // Поскольку при создании полигонов проводятся преобразования координат в мировые, то из-за этого возникали небольшие артефакты
                    m_meshes.TryGetValue(instanceId, out m_new_mesh);
                    m_new_mesh.m_transform = curScaleMatrix;
                    if (m_new_mesh.m_matLinkerId != curMatLinkerId)
                    {
                        m_new_mesh.m_matLinkerId = curMatLinkerId;
                    }
                    stats.meshes__repeat++;
                }
                else
                {
                    // An item with an override colour gets a random key, so its entry is not keyed
                    // by the shared instance hash.
                    int instanceHashCode = Utils.hasOverrideColor(modelItem) ? System.Guid.NewGuid().ToString().GetHashCode() : modelItem.InstanceHashCode;
                    m_meshes_guids.Add(m_new_mesh.Id, instanceHashCode);

                    m_saver.WriteSceneObjectInMainThread(m_new_mesh);


                    {
                        // Indices are counted as triangles; for example, 36 indices add 12 faces.
                        stats.faces += ((ulong)m_new_mesh.Indexes.Count / 3);
                        if (m_new_mesh.data.topology == MeshDesc.TopologyType.PointCloud)
                        {
                            stats.points += (ulong)m_new_mesh.NumPoints;
                        }
                    }


                    m_meshes.Add(instanceHashCode, m_new_mesh);
                    // The mesh is closed only after the saver has been given it.
                    m_new_mesh.CloseMesh(false);

                    // Topology sub-meshes are written, counted and closed in the same order as the
                    // main mesh.
                    if (m_new_mesh.topoMeshes != null)
                    {
                        foreach (MeshComponent m in m_new_mesh.topoMeshes)
                        {
                            m_saver.WriteSceneObjectInMainThread(m);
                            {
                                stats.faces += ((ulong)m.Indexes.Count / 3);
                                if (m_new_mesh.data.topology == MeshDesc.TopologyType.PointCloud)
                                {
                                    stats.points += (ulong)m_new_mesh.NumPoints;
                                }
                            }

                            m.CloseMesh(false);
                        }
                    }
                }

                hasData = true;
            }
            catch (Exception except)
            {
                // Exceptions are logged and not rethrown, so the caller receives whatever mesh had
                // been built so far.
                amazon.lib.Log.Write("During AddMesh to Scene exception occured: {0}", except.ToString());
            }

            return m_new_mesh;
        }

        /// <summary>
        /// Chooses the property set for the node, then reuses or creates a MeshObjectDesc for this
        /// mesh with that property set and material, and stores its Id in
        /// pos_component.data_model_id. Returns the new description, or null when an existing one
        /// was reused.
        /// </summary>
        public MeshObjectDesc CreateMODs(MeshComponent mesh, PosComponent pos_component, ref State state)
        {
            MeshObjectDesc mod = null;
            vimexp.ObjectDesc.ObjectType objType = ObjectDesc.ObjectType.OT_Unknown;

            vimexp.Guid propId = pos_component.data_prop_id;

            // For NWD, Element properties are tried first, then Room properties for rooms; getting
            // data_prop_id back means there was no match.
            if (state.st == SceneType.NWD)
            {
                propId = Utils.GetPropertyForNodeType(NodeType.Element, pos_component, out objType);
                if (state.isRoom && propId == pos_component.data_prop_id)
                    propId = Utils.GetPropertyForNodeType(NodeType.Room, pos_component, out objType);
            }

            // Any scene type other than NWC falls back to generic metadata when there is still no
            // match.
            if (propId == pos_component.data_prop_id && (state.st != SceneType.NWC))
            {
                //если у нас не получилось использовать свойства для NodeType.Element то формируем код для generic metadata
                propId = Utils.GetPropertyForNodeType(NodeType.GenericMetadata, pos_component, out objType);
            }

            MeshComponent.MODInfo modInfo = new MeshComponent.MODInfo { propId = propId, matLinkerId = mesh.m_matLinkerId };
            vimexp.Guid  modId;
            // Descriptions are deduplicated per mesh by the pair of propId and matLinkerId.
            if (!mesh.findMod(modInfo, out modId))
            {
                mod = new MeshObjectDesc(mesh.Id, mesh.m_matLinkerId, propId, objType);
                mesh.AddMod(modInfo, mod.Id);
                m_saver.WriteSceneObjectInMainThread(mod);
                stats.meshobjdesc++;
                pos_component.data_model_id = mod.Id;
            }
            else
            {
                stats.meshobjdesc_repeat++;
                pos_component.data_model_id = modId;
            }
            // The bounding box is extended by the mesh at this node's position, after the model id
            // has been assigned.
            AddBBoxPoint(mesh, pos_component);

            // A nonzero mesh offset shifts the node so that it matches the offset geometry.
            if (mesh.vOffset.LenghtSquared != 0)
            {
                pos_component.UpdateByOffset(mesh.vOffset);
            }

            return mod;
        }

    }
}
