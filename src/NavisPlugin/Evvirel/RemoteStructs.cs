/*
 * Holds the serializable record types and RemoteScene, which gathers the positions, properties,
 * meshes, materials, material linkers and mesh objects of one exported model item and then
 * flattens them into a SerScene through ConvertScene. Materials and linkers are keyed by Id and
 * meshes by instance hash, so adding a duplicate key keeps the first entry. CreateMODs ties a mesh
 * to a position: it finds or creates the mesh object, grows the scene bounding box, and then
 * shifts the position by the mesh offset.
 */
using System;
using System.Collections.Generic;
using DBG;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Documents;
using System.Xml.Serialization;

using System.ServiceModel;
using System.ServiceModel.PeerResolvers;
using Autodesk.Navisworks.Api.ComApi;

using vb;
using ralveto;
using vim;

using vimexp;
using vim.Vimexp2;
using System.Windows.Threading;
using Guid = vimexp.Guid;

namespace Evvirel
{
    /// <summary>
    /// Serializable position record: transform parts, property link, parent ids and mesh-object
    /// ids.
    /// </summary>
    public class rPosition
    {
        public Guid Id { get; set; }             // Guid for serialization
        public Guid propId { get; set; }             // prop. Child of PropertyComponent
        /// <summary>
        /// Holds only the Ids of the source position's Parents; ConvertScene leaves it empty when
        /// Parents is null.
        /// </summary>
        public List<Guid> parents { get; set; }   // list of parents
        public vimexp.Vector3 scale { get; set; }
        public vimexp.Vector3d position { get; set; }
        public vimexp.Matrix3x3d rotation { get; set; }
        public string authoring_tool_id { get; set; }

        /// <summary>
        /// Taken from the position's data_model_ids in ConvertScene.
        /// </summary>
        public List<Guid> data_model_ids { get; set; }

        public rPosition()
        {
        }
    }

    public class rProperty
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Taken from PropComponent.Props; a SortedDictionary enumerates its entries in ascending
        /// key order.
        /// </summary>
        public SortedDictionary<uint, GroupKeyValue> props { get; set; }

        public rProperty()
        {

        }
    }


    public class rMLinker
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Taken from the MaterialLinker's data.materials list.
        /// </summary>
        public List<Guid> m_materials { get; set; }
        public rMLinker()
        {

        }
    }

    public class rMod
    {
        public Guid Id { get; set; }
        public Guid mesh_id { get; set; }
        /// <summary>
        /// Taken from the MeshObjectDesc's data.components; ExportItem may already have swapped one
        /// entry for a property Id changed by SetParent.
        /// </summary>
        public List<Guid> m_components { get; set; }
        public rMod()
        {

        }
    }
    public class rMaterial
    {
        public Guid Id { get; set; }
        public string name { get; set; }
        public vimexp.Vector3 diffuse { get; set; }
        /// <summary>
        /// Filled from MaterialDesc.data.transparency.
        /// </summary>
        public float trancparency { get; set; }
        public float roughness { get; set; }

        public rMaterial()
        {

        }
    }

    /// <summary>
    /// Flat form of a RemoteScene in which component graphs become id lists for
    /// DataContractSerializer.
    /// </summary>
    internal class SerScene
    {
        /// <summary>
        /// Receives RemoteScene.m_rStringStore; the material string store is not carried over.
        /// </summary>
        public remoteStringStore m_rStringStore;
        public List<rPosition> m_rpos;
        public List<rProperty> m_rprops;
        /// <summary>
        /// Unlike the other lists, meshes are kept as MeshComponent objects rather than turned into
        /// r-records, and their instance-hash keys are dropped.
        /// </summary>
        public List<MeshComponent> m_meshes;
        public List<rMaterial> m_mats;
        public List<rMLinker> m_matlinks;
        public List<rMod> m_mods;

        public string m_scene_name
        {
            get;
            set;
        }

        public vim.Vector3d m_baseTranslation;
        public vim.BoundingBoxXYZ bbox;
    }

    /// <summary>
    /// Filled by RemoteExport.ExportItem for one model item and read once by ConvertScene.
    /// </summary>
    class RemoteScene : Scene
    {
        public List<PropComponent> m_props = new List<PropComponent>();
        /// <summary>
        /// Plain lists with no duplicate check, so every Add call appends, even for an object
        /// already present.
        /// </summary>
        public List<PosComponent> m_pos = new List<PosComponent>();
        /// <summary>
        /// Keyed by model item instance hash; AddMesh ignores a second mesh added under the same
        /// key.
        /// </summary>
        public Dictionary<int, MeshComponent> m_meshes = new Dictionary<int, MeshComponent>();
        public Dictionary<Guid, MaterialDesc> m_mats = new Dictionary<Guid, MaterialDesc>();
        /// <summary>
        /// Keyed by Id; the Add overloads keep the first object stored under an Id and ignore later
        /// ones.
        /// </summary>
        public Dictionary<Guid, MaterialLinker> m_matlinks = new Dictionary<Guid, MaterialLinker>();  // Key == Guid
        /// <summary>
        /// Every Add appends; CreateMODs adds only mesh objects it newly creates.
        /// </summary>
        public List<MeshObjectDesc> m_mods = new List<MeshObjectDesc>();

        public remoteStringStore m_rStringStore = new remoteStringStore();
        /// <summary>
        /// Strings are numbered in the order they are added; only m_rStringStore is copied to
        /// SerScene.
        /// </summary>
        public remoteStringStore m_matStringsStore = new remoteStringStore();

        public string m_scene_name;

        /// <summary>
        /// Stays at zero unless set from outside; the constructor also assigns zero.
        /// </summary>
        public vim.Vector3d m_baseTranslation = new vim.Vector3d(0, 0, 0);

        public RemoteScene(ModelItem mi) : base(null)
        {
            bbox = new vim.BoundingBoxXYZ();

            // The display name is passed through GetValidFileName before it becomes the scene
            // name.
            m_scene_name = ralveto.Utils.GetValidFileName(mi.DisplayName);
            vim.Vector3d baseTranslation = new vim.Vector3d(0, 0, 0);
            m_baseTranslation = baseTranslation;
        }

        /// <summary>
        /// Positions keep only parent Ids, and properties, links and mesh objects become id-based
        /// records. Lists and stores are shared with this scene, not copied.
        /// </summary>
        public void ConvertScene(SerScene s)
        {
            RemoteScene s1 = this;
            s.m_rStringStore = s1.m_rStringStore;
            s.m_scene_name = s1.m_scene_name;
            s.m_rpos = new List<rPosition>();
            s.m_rprops = new List<rProperty>();
            s.m_meshes = new List<MeshComponent>();
            s.m_mats = new List<rMaterial>();
            s.m_matlinks = new List<rMLinker>();
            s.m_mods = new List<rMod>();
            s.m_baseTranslation = s1.m_baseTranslation;
            s.bbox = s1.bbox;

            // Object links between positions are replaced by Id lists, so the output holds no
            // references between rPosition records.
            foreach (PosComponent pc in s1.m_pos)
            {
                List<Guid> parent_ids = new List<Guid>();

                if (pc.Parents != null)
                {
                    foreach (PosComponent prc in pc.Parents)
                    {
                        parent_ids.Add(prc.Id);
                    }
                }

                rPosition rp = new rPosition();
                rp.Id = pc.Id;
                rp.scale = pc.data_scale;
                rp.rotation = pc.data_rotation;
                rp.position = pc.data_position;
                rp.propId = pc.data_prop_id;
                rp.parents = parent_ids;
                rp.data_model_ids = pc.data_model_ids;
                rp.authoring_tool_id = pc.data_authoring_tool_id;

                s.m_rpos.Add(rp);
            }

            foreach (PropComponent prp in s1.m_props)
            {
                rProperty rp = new rProperty();
                rp.Id = prp.Id;
                rp.props = prp.Props;

                s.m_rprops.Add(rp);
            }

            // Values are added in the dictionary's enumeration order.
            foreach (var meshPair in s1.m_meshes)
            {
                s.m_meshes.Add(meshPair.Value);
            }

            foreach (KeyValuePair<Guid, MaterialDesc> mDesc in s1.m_mats)
            {
                rMaterial rm = new rMaterial();
                rm.Id = mDesc.Value.Id;
                rm.name = mDesc.Value.data.name;
                rm.diffuse = mDesc.Value.data.diffuse_color;
                rm.trancparency = mDesc.Value.data.transparency;
                rm.roughness = mDesc.Value.data.roughness;
                s.m_mats.Add(rm);
            }

            foreach (KeyValuePair<Guid, MaterialLinker> mlinks in s1.m_matlinks)
            {
                rMLinker rm = new rMLinker();
                rm.Id = mlinks.Value.Id;
                rm.m_materials = mlinks.Value.data.materials;
                s.m_matlinks.Add(rm);
            }

            foreach (MeshObjectDesc mod in s1.m_mods)
            {
                rMod rm = new rMod();
                rm.Id = mod.Id;
                rm.mesh_id = mod.data.mesh_id;
                rm.m_components = mod.data.components;
                s.m_mods.Add(rm);
            }
        }

        public void Add(PosComponent pos)
        {
            m_pos.Add(pos);
        }

        public void Add(PropComponent prop)
        {
            m_props.Add(prop);
        }

        public void Add(MaterialDesc mat)
        {
            // A material whose Id is already stored is ignored, so the first descriptor for an Id
            // wins.
            if (!m_mats.ContainsKey(mat.Id))
            {
                m_mats.Add(mat.Id, mat);
            }
        }

        public void Add(MaterialLinker mat_linker)
        {
            // Same rule as for materials: the first linker stored for an Id is kept.
            if (!m_matlinks.ContainsKey(mat_linker.Id))
            {
                m_matlinks.Add(mat_linker.Id, mat_linker);
            }
        }

        public void AddMesh(int instance_hash, MeshComponent m_current_mesh)
        {
            // A second mesh for the same instance hash is ignored; ExportItem relies on this and
            // on m_meshes_guids so that each mesh is stored once.
            if (!m_meshes.ContainsKey(instance_hash))
                m_meshes.Add(instance_hash, m_current_mesh);
        }

        public void Add(MeshObjectDesc mod)
        {
            m_mods.Add(mod);
        }

        /// <summary>
        /// Adds the absolute position to the bounding box, or the transformed mesh-box centre when
        /// a mesh is given. Always returns true.
        /// </summary>
        public bool AddBBoxPoint(vMesh mesh, vPos_component pos)
        {
            // A null position returns at once and touches neither bbox nor boxPoints.
            if (pos == null)
                return true;

            vimexp.Vector3d v = new vimexp.Vector3d();

            if (pos != null)
            {
                // With no mesh the point is the position's absolute translation; with a mesh it is
                // the centre of the mesh's own box, mapped through the position's absolute
                // transform.
                v = mesh == null ? pos.AbsTransform().data_position : pos.AbsTransform().MultVector3d(mesh.bbox.GetCenter());

                bbox.AddPoint(v.x, v.y, v.z);
            }

            // The same point is also appended to boxPoints, which grows by one entry for each
            // non-null position.
            boxPoints.Add(v);

            return true;
        }

        /// <summary>
        /// Reuses an existing mesh object when the mesh already has one for the same property id.
        /// Returns null in that case, so callers get a non-null result only for a new object.
        /// </summary>
        public MeshObjectDesc CreateMODs(MeshComponent mesh, PosComponent pos_component)
        {
            MeshObjectDesc current_mod = null;
            ObjectDesc.ObjectType desired_mod_type = ObjectDesc.ObjectType.GEOMETRY;
            // The out parameter replaces the GEOMETRY default, so the mesh object type comes from
            // GetPropertyForNodeType and not from the initial value.
            Guid desired_prop_id = Utils.GetPropertyForNodeType(NodeType.MESH, pos_component, out desired_mod_type);
            MeshComponent.MODInfo modInfo = new MeshComponent.MODInfo
            {
                propId = desired_prop_id
            };
            Guid modId;
            // Mesh objects are looked up per mesh by property Id, so positions that resolve to the
            // same property Id share one mesh object.
            if (!mesh.findMod(modInfo, out modId))
            {
                current_mod = new MeshObjectDesc(mesh.Id, mesh.m_matLinkerId, desired_prop_id, desired_mod_type);
                mesh.AddMod(modInfo, current_mod.Id);
                Add(current_mod);
                // Both branches set data_model_id on the position, so it always names a mesh
                // object, whether new or reused.
                pos_component.data_model_id = current_mod.Id;
            }
            else
            {
                pos_component.data_model_id = modId;
            }

            AddBBoxPoint(mesh, pos_component);

            // Runs after the bbox point is added, so the bbox uses the position before it is
            // shifted by the mesh offset.
            pos_component.UpdateByOffset(mesh.vOffset);

            // ExportItem uses a non-null result to patch the component list after SetParent; a
            // reused object stays untouched.
            return current_mod;
        }

    }
}
