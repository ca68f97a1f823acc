/*
 * Walks a project's CAD links and, for each tree node the exporter accepts, opens the binary scene
 * file together with its SQLite property database, reporting results to the IExporter handler.
 * Each scene's binary side is read in a fixed order: magic and version, a Guid, the scene
 * definition found by an absolute offset, the project location, and then materials, meshes and
 * object families found through the definition's offsets. The database then supplies levels and
 * pages of hierarchy rows. These rows are linked into a PosComponent tree under a root and walked
 * depth-first to emit each placed object with its composed world matrix. The stream, version,
 * definition, families and tree are instance fields that each scene replaces, so the helpers rely
 * on OpenScene having set them in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using SQLite;
using vimexp;
using ralveto;
using System.ComponentModel;
using System.Runtime.InteropServices;
using vim;
using ProjectLocation = vimexp.ProjectLocation;
using Project = ralveto.Project;

namespace vimed
{
    public class Reader
    {
        /// <summary>
        /// One hierarchy row from the property database, filled by sqlite-net from the query's
        /// column aliases. Rows sharing an EvvirelId are merged into one instance, so a component
        /// may have several parents and appear under each of them.
        /// </summary>
        public class PosComponent
        {
            /// <summary>
            /// Every component this one has been attached under, checked by HasParent to avoid
            /// duplicate links; unlike parent, it keeps all of them.
            /// </summary>
            System.Collections.Generic.List<PosComponent> parent_objs = new List<PosComponent>();
            public System.Collections.Generic.List<PosComponent> childs = new List<PosComponent>();
            /// <summary>
            /// ParentObject ids from every row of this component, without duplicates; 0 is stored
            /// like any other id.
            /// </summary>
            public System.Collections.Generic.List<long> parent_obj_id = new List<long>();

            /// <summary>
            /// Holds only the most recent parent set by AddChild; AddToHier reads it to tell
            /// whether a component is still unlinked.
            /// </summary>
            private Reader.PosComponent parent;

            public long EvvirelId { get; set; }
            public long ParentObject { get; set; }
            public long Properties { get; set; }
            public string AuthoringToolId { get; set; }
            public byte[] data { get; set; }

            /// <summary>
            /// Decoded from data when the first row for this id is loaded. It stays null when the
            /// row had no blob, and traverseTree then passes the parent's matrix through unchanged.
            /// </summary>
            public vimexp.PosCompData loc;

            public bool HasParent(PosComponent pc)
            {
                if (pc == null)
                    return false;
                return this.parent_objs.Contains(pc);
            }

            /// <summary>
            /// Links both ways: el joins childs, el's parent becomes this, and this is added to
            /// el's parent list.
            /// </summary>
            public void AddChild(PosComponent el)
            {
                this.childs.Add(el);
                el.SetParent(this);
                el.parent_objs.Add(this);
            }
            public PosComponent GetParent()
            {
                return this.parent;
            }
            public void SetParent(PosComponent p)
            {
                this.parent = p;
            }

            public void setParentId(long parent_id)
            {
                if (!parent_obj_id.Contains(parent_id))
                {
                    parent_obj_id.Add(parent_id);
                }
            }
        }

        /// <summary>
        /// Synthetic root whose children are the components with no resolvable parent;
        /// LoadComponents replaces it for each page.
        /// </summary>
        Reader.PosComponent m_compRoot = new PosComponent();

        private IExporter handler;

        private int version;

        private BinaryReader br;

        private VimedSceneDef sceneDef;
        private ralveto.Project.ViewerSceneProps.PropsAccessor props;


        private System.Collections.Generic.Dictionary<vimexp.Guid, MeshObjectFamily> objectFamilies;
        private System.Collections.Generic.Dictionary<long, PosComponent> Components; // fast access to all components
        /// <summary>
        /// Passed down traverseTree by value, so each child starts from its own copy of the
        /// parent's value.
        /// </summary>
        private struct InstanceData
        {
            public ulong hash;
            public PosComponent comp;
            public bool ui_objects;

            InstanceData(ulong _hash, PosComponent _pc, bool _ui_objects)
            {
                comp = _pc;
                hash = _hash;
                ui_objects = _ui_objects;
            }
        }

        private Dictionary<int, vimexp.Level> levels;

        /// <summary>
        /// Runs the given action on each Dispose call, so a using block can attach a cleanup step;
        /// a null action does nothing.
        /// </summary>
        class Scope : IDisposable
        {
            private Action action;

            public Scope(Action action) { this.action = action; }

            public void Dispose()
            {
                if (action != null)
                    action();
            }
        };

        private Reader(IExporter handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Returns null if the project cannot be opened or if cancellation is seen between CAD
        /// entries. Otherwise it returns the reader after all accepted scenes have been sent to the
        /// handler.
        /// </summary>
        public static Reader Parse(string projectPath, IExporter handler)
        {
            var p = ralveto.Project.Open(projectPath);
            if (p == null)
                return null;
            Reader r = new Reader(handler);
            foreach (Project.Cad cad in p.Prj4_GetCads())
            {
                if (handler.IsCancel)
                    return null;
                if (cad.link == null)
                    continue;
                // A return inside the lambda ends only the current node, so the remaining nodes of
                // this CAD are still visited; Parse stops at the next CAD entry.
                cad.link.root.traverseChilds((Action<VimedTreeNode>)((VimedTreeNode node) =>
                {
                    if (handler.haveToProcess(node.SceneName))
                    {
                        // An exception from one scene is swallowed so the remaining nodes still
                        // load; a partly read scene may already have sent callbacks.
                        try
                        {
                            // node.index selects the matching file in both the body and the
                            // property content, and the node is skipped if either file is missing.
                            int depth = node.index;
                            string vimedPath = ((Project.Content)cad.body).FullLocalPathByIndex(depth);
                            if (!File.Exists(vimedPath))
                                return;
                            string propPath = ((Project.Content)cad.property).FullLocalPathByIndex(depth);
                            if (!System.IO.File.Exists(propPath))
                                return;
                            r.OpenScene(vimedPath, propPath, node);
                            if (handler.IsCancel)
                                return;
                        }
                        catch
                        { }
                    }

                }));
            }
            return r;
        }

        /// <summary>
        /// Maps each node's unique_id to its scene name across all linked CADs. A duplicate id
        /// makes Add throw, and the catch then returns what was gathered so far, as it does for any
        /// failure.
        /// </summary>
        public static Dictionary<ulong, string> GetScenesList(string projectPath)
        {
            Dictionary<ulong, string> scenes = new Dictionary<ulong, string>();
            try
            {
                var p = ralveto.Project.Open(projectPath);
                if (p != null)
                {
                    foreach (Project.Cad cad in p.Prj4_GetCads())
                    {
                        if (cad.link == null)
                            continue;
                        cad.link.root.traverseChilds((Action<VimedTreeNode>)((VimedTreeNode node) =>
                        {
                            scenes.Add(node.unique_id, node.SceneName);
                        }));
                    }
                }
            }
            catch
            {
            }

            return scenes;
        }

        /// <summary>
        /// Requires the first Int32 to equal the constant built from four characters, one per byte,
        /// and the version not to exceed VimedInfo.Version; file_version is 0 only when the magic
        /// is bad.
        /// </summary>
        bool ArcMagicAndVersion(out int file_version)
        {
            const int SCENE_DESC_CURRENT_MAGIC = 'V' + ('I' << 8) + ('M' << 16) + ('A' << 24);
            int magic = br.ReadInt32();
            if (magic != SCENE_DESC_CURRENT_MAGIC)
            {
                amazon.lib.Log.Write("Not valid scene archive");
                file_version = 0;
                return false;
            }
            file_version = br.ReadInt32();
            if (file_version > (int)VimedInfo.Version)
            {
                amazon.lib.Log.Write("Unsupported version (file_version[{0}] > version[{1}])", file_version, VimedInfo.Version);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up a scale factor by unit index, and indexes outside 0 to 10 give 1.0. Example:
        /// units 3, the default, gives our_scale[3] = 1.0.
        /// </summary>
        double UnitsToScale(int units)
        {
            double[] our_scale = new double[] { 3.280839895013123, 0.03280839895013123, 0.003280839895013123, 1.0, 0.08333333, 3.0,
                            3280.839895013123, 5280.0, 0.000003280839895013123, 6076.115485564304, 0.00008333333 };


            if (units < 0 || units > our_scale.Length - 1)
                return 1.0;
            return our_scale[units];
        }

        /// <summary>
        /// Reads the scene definition out of line and returns the unit scale. The stream is left
        /// just after the Int64 offset, so the project location follows it.
        /// </summary>
        private double ReadSceneDef()
        {
            System.IO.Stream arch = br.BaseStream;
            int units = 3;//pointUnits::meters
            if (version >= 36)
            {
                // Absolute offset of the scene definition; -1 means none, giving scale 1.0 with
                // sceneDef cleared.
                long sceneDefSeek = br.ReadInt64();
                long defaultSeek = arch.Position;
                if(sceneDefSeek == -1)
                {
                    sceneDef = null;
                    return 1.0;
                }
                arch.Seek(sceneDefSeek, SeekOrigin.Begin);

                sceneDef = VimedSceneDef.Deserialize(arch);

                units = sceneDef.units;

                arch.Seek(defaultSeek, SeekOrigin.Begin);
                SceneInst scene_desc = new SceneInst();
            }
            else
            {
                throw new System.NotSupportedException("version < 36");
            }

            return UnitsToScale(units);
        }




        void serializeProjLoc(ProjectLocation pl)
        {
            pl.EastWest = br.ReadDouble();
            pl.NorthSouth = br.ReadDouble();
            pl.Angle = br.ReadDouble();
            pl.Elevation = br.ReadDouble();
        }
    

    /// <summary>
    /// Needs sceneDef; without it objectFamilies is left empty, so traverseTree resolves every
    /// model to Guid.Empty. Each section is reached by seeking to its absolute offset, so the order
    /// of sections in the file does not matter here.
    /// </summary>
    bool serializeContent()
        {
            if (version == 34)
            {
                amazon.lib.Log.Write("Not supported version 34");
                return false;
            }
            if (sceneDef == null)
            {
                objectFamilies = new Dictionary<vimexp.Guid, MeshObjectFamily>();
                return false;
            }

            //material> start
            System.IO.Stream arch = br.BaseStream;

            // A later material with the same id replaces an earlier one.
            Dictionary<vimexp.Guid, MaterialDesc> sceneMats = new Dictionary<vimexp.Guid, MaterialDesc>();

            arch.Seek(sceneDef.materials.offset, SeekOrigin.Begin);

            int materialCount = br.ReadInt32();
            for (int m = 0; m < materialCount; m++)
            {
                MaterialDesc md = SceneSerializer.ReadMaterial(br);
                sceneMats[md.id] = md;
            }
            //material> end

            //mesh map
            arch.Seek(sceneDef.meshes.offset, SeekOrigin.Begin);
            int mesh_count = br.ReadInt32();
            // Every mesh record starts with a 16-byte Guid, which bounds the count against the
            // bytes that remain.
            if (mesh_count < 0 || (long)mesh_count * 16 > arch.Length - arch.Position)
                throw new InvalidDataException("Invalid mesh count");

            if(handler != null)
                handler.OnSetMeshCount(mesh_count);

            for (int i = 0; i < mesh_count; i++)
            {
                MeshData md = new MeshData();
                md.Id = SceneSerializer.ReadGuid(br);

                // Each mesh is handed to the handler as soon as it is read and is not kept by the
                // reader.
                md.Serialize(br, version, sceneMats);

                if (handler != null)
                    handler.OnMeshData(md);
            }

            //MaterialsComponent Start
            Dictionary<System.Guid, MaterialsComponent> materialsComponents = new Dictionary<System.Guid, MaterialsComponent>();
            arch.Seek(sceneDef.mesh_protos.offset, SeekOrigin.Begin);
            int object_count = br.ReadInt32();
            if (object_count < 0 || (long)object_count * 16 > arch.Length - arch.Position)
                throw new InvalidDataException("Invalid object family count");
            // traverseTree later looks families up by model id; a duplicate family id makes Add
            // throw.
            objectFamilies = new Dictionary<vimexp.Guid, MeshObjectFamily>(object_count);
            for (int i = 0; i < object_count; i++)
            {
                MeshObjectFamily prot = new MeshObjectFamily();
                prot.Id = SceneSerializer.ReadGuid(br);
                prot.Serialize(br);
                objectFamilies.Add(prot.Id, prot);
            }
            //MaterialsComponent End

            return true;
        }

        /// <summary>
        /// Attaches pc under the component with id parent if that id is in the current page, and
        /// otherwise under the root. When that parent is itself still unlinked, its own recorded
        /// parents are resolved recursively, so ancestors are linked on demand. Example: if A's
        /// parent is B and B's parent is C, linking A first also links B under C.
        /// </summary>
        private void AddToHier(PosComponent pc, long parent)
        {
            PosComponent f;
            if (parent != 0 && Components.TryGetValue(parent, out f))
            {
                var added = f;
                // HasParent stops a component gaining the same parent twice when several rows or
                // recursive calls reach it.
                if (!pc.HasParent(added))
                    f.AddChild(pc);

                // Only a parent that is not yet linked is resolved. Once linked, its parent is
                // set, which ends the recursion even when two components name each other.
                if (f.GetParent() == null && f.GetParent() != m_compRoot)
                {
                    foreach (long a in added.parent_obj_id)
                        AddToHier(added, a);
                }
            }
            else
            {
                // Checked so that repeated calls do not add the same component to the root twice.
                if (pc.GetParent() != m_compRoot)
                {
                    m_compRoot.AddChild(pc);
                }
            }

        }
        /// <summary>
        /// Depth-first walk that combines each component's local placement with parent_loc, emits a
        /// MeshObject for every component with model ids, and recurses with the combined matrix. A
        /// component reached through several parents is visited and emitted once per path.
        /// </summary>
        private void traverseTree(PosComponent parent_pc, ralveto.Matrix4 parent_loc, InstanceData parent_instance_data)
        {
            foreach (PosComponent pc in parent_pc.childs)
            {
                InstanceData child_instance_data = parent_instance_data;

                vimexp.PosCompData loc = pc.loc;
                ralveto.Matrix4 this_loc;

                if (loc != null)
                {
                    vimexp.Matrix3x3d ori;
                    if (loc.pos != null && loc.pos.rotation != null)
                    {
                        ori = new vimexp.Matrix3x3d()
                        {
                            m00 = loc.pos.rotation.m00,
                            m01 = loc.pos.rotation.m01,
                            m02 = loc.pos.rotation.m02,

                            m10 = loc.pos.rotation.m10,
                            m11 = loc.pos.rotation.m11,
                            m12 = loc.pos.rotation.m12,

                            m20 = loc.pos.rotation.m20,
                            m21 = loc.pos.rotation.m21,
                            m22 = loc.pos.rotation.m22,
                        };
                    }
                    else
                    {
                        ori = vimexp.Matrix3x3d.CreateIdentity();
                    }


                    vimexp.Vector3d lpos = new vimexp.Vector3d(loc.pos != null && loc.pos.position != null ? loc.pos.position.x : 0,
                        loc.pos != null && loc.pos.position != null ? loc.pos.position.y : 0, loc.pos != null && loc.pos.position != null ? loc.pos.position.z : 0);


                    // The parent's upper 3x3 block is its rotation, and _41 to _43 are its
                    // translation.
                    vimexp.Matrix3x3d rot = new vimexp.Matrix3x3d()
                    {
                        m00 = parent_loc._11,
                        m01 = parent_loc._12,
                        m02 = parent_loc._13,

                        m10 = parent_loc._21,
                        m11 = parent_loc._22,
                        m12 = parent_loc._23,

                        m20 = parent_loc._31,
                        m21 = parent_loc._32,
                        m22 = parent_loc._33,
                    };
                    var zs = new vimexp.Vector3d(parent_loc._41, parent_loc._42, parent_loc._43);

                    // World rotation is the parent rotation times the local rotation; world
                    // position is the parent rotation applied to the local position plus the
                    // parent translation. Example: an identity parent rotation with translation
                    // (10, 0, 0) and local position (1, 2, 3) gives (11, 2, 3).
                    var ori1 = rot * ori;
                    var check = new vimexp.Vector3d();
                    check.set(lpos.x * rot.m00 + lpos.y * rot.m01 + lpos.z * rot.m02 + zs.x, lpos.x * rot.m10 + lpos.y * rot.m11 + lpos.z * rot.m12 + zs.y, lpos.x * rot.m20 + lpos.y * rot.m21 + lpos.z * rot.m22 + zs.z);

                    var aa = new ralveto.Matrix4();
                    aa._11 = ori1.m00;
                    aa._12 = ori1.m01;
                    aa._13 = ori1.m02;
                    aa._21 = ori1.m10;
                    aa._22 = ori1.m11;
                    aa._23 = ori1.m12;
                    aa._31 = ori1.m20;
                    aa._32 = ori1.m21;
                    aa._33 = ori1.m22;


                    aa._41 = check.x;
                    aa._42 = check.y;
                    aa._43 = check.z;

                    if (loc.model_id.Count > 0)
                    {
                        MeshObject obj = new MeshObject() { loc = new ralveto.Matrix4(aa), meshesId = new vimexp.Guid[loc.model_id.Count] };

                        // Scale is applied only when all three factors are non-zero, and only to
                        // the emitted object's matrix. this_loc is built from the unscaled aa, so
                        // children do not inherit the scale.
                        if (loc.pos != null && loc.pos.scale != null && loc.pos.scale.x != 0.0f && loc.pos.scale.y != 0.0f && loc.pos.scale.z != 0.0f)
                        { 
                            obj.loc.Scale(loc.pos.scale.x, loc.pos.scale.y, loc.pos.scale.z);
                        }
                        int i = 0;
                        // meshesId stays aligned with model_id: a model without a known family
                        // gets Guid.Empty.
                        foreach (vimexp.Guid model_id in loc.model_id)
                        {
                            MeshObjectFamily prot_fam = null;
                            objectFamilies.TryGetValue(model_id, out prot_fam);
                            obj.meshesId[i] = prot_fam != null ? prot_fam.meshId : vimexp.Guid.Empty;
                            i++;
                        }
                        obj.props = props.GetProps(pc.Properties, false);

                        if (handler != null)
                            handler.OnObject(obj);
                    }

                    this_loc = new ralveto.Matrix4(aa);
                }
                else
                {
                    // A component without location data adds no transform, and its children use
                    // the parent's matrix.
                    this_loc = parent_loc;
                }
                traverseTree(pc, this_loc, child_instance_data);
            }
        }

        /// <summary>
        /// Reads every LevelData row keyed by id, with all negative ids folded into -1. Any
        /// exception, such as a second negative id colliding on -1, stops loading and returns the
        /// levels added so far.
        /// </summary>
        private Dictionary<int, vimexp.Level> LoadLevels(SQLiteConnection dbProps)
        {
            Dictionary<int, vimexp.Level> levelsL = new Dictionary<int, vimexp.Level>();
            try
            {
                var levelsList = dbProps.Table<ralveto.db.LevelData>().ToList();

                foreach (ralveto.db.LevelData p in levelsList)
                {
                    levelsL.Add(p.Id < 0 ? -1 : p.Id, vimexp.Level.Deserialize(p.data));
                }
            }
            catch
            {
            }
            return levelsL;
        }
        /// <summary>
        /// Loads the hierarchy in pages of up to 5,000,000 rows. For each page it merges rows by
        /// EvvirelId, builds the tree, reports the model count and walks the tree. props must be
        /// created before traverseTree, which reads object properties through it.
        /// </summary>
        private void LoadComponents(SQLiteConnection dbProps)
        {
            int offs = 0;
            const int count = 5000000;

            props = ralveto.Project.ViewerSceneProps.PropsAccessor.Create(dbProps);
            {
                while (true)
                {
                    // LIMIT offset, count is SQLite's paging form. The LEFT JOIN keeps rows that
                    // have no ObjectData blob, and those rows get null data.
                    var queryResult = dbProps.Query<Reader.PosComponent>("SELECT sh.EvvirelId as EvvirelId, sh.AuthoringToolId as AuthoringToolId,sh.ParentObject as ParentObject,sh.Properties as Properties, od.data as data FROM ObjectsInSceneHierarchy sh LEFT join ObjectData od on sh.BlobId = od.Id LIMIT " + offs + ", " + count);
                    if (queryResult == null || queryResult.Count == 0)
                    {
                        break;
                    }
                    offs += count;
                    // Rebuilt per page (with the root, so no earlier page or scene is walked again), so
                    // parents are resolved only within the same page.
                    Components = new Dictionary<long, PosComponent>();
                    m_compRoot = new PosComponent();

                    int backup_need_count = 0;
                    foreach (var item in queryResult)
                    {
                        Reader.PosComponent newItem = item;
                        {
                            PosComponent findItem;
                            // Only the first row for an id keeps its data; later rows for the same
                            // id add only their ParentObject to the existing instance.
                            if (Components.TryGetValue(newItem.EvvirelId, out findItem))
                            {
                                newItem = findItem;
                            }
                            else
                            {
                                Components[newItem.EvvirelId] = newItem;
                                if (item.data != null)
                                {
                                    item.loc = vimexp.PosCompData.Deserialize(item.data);
                                    // The blob is dropped once decoded, so only the decoded
                                    // location stays in memory.
                                    item.data = null;
                                    // Counted once per unique component, while traverseTree emits
                                    // once per path, so the number of OnObject calls can differ
                                    // from this total, for example when a component is reached
                                    // through several parents.
                                    backup_need_count += item.loc.model_id.Count;
                                }
                            }

                            newItem.setParentId(item.ParentObject);
                        }
                    }

                    handler.OnSetObjectsCount(backup_need_count);

                    // Every recorded parent id is linked, including 0, which AddToHier sends to
                    // the root.
                    foreach (var item in Components.Values)
                    {
                        if (item.parent_obj_id.Count > 0)
                        {
                            foreach (var parent_object in item.parent_obj_id)
                            {
                                AddToHier(item, parent_object);
                            }
                        }
                        else
                        {
                            AddToHier(item, 0);
                        }
                    }

                    traverseTree(m_compRoot, new ralveto.Matrix4(), new InstanceData());
                }
                     
            }
        }

        /// <summary>
        /// Reads one scene: the binary sections first, then levels and components from the property
        /// database, all after OnSceneBegin. The file and the database are closed on return,
        /// including the early returns for a bad header or cancellation.
        /// </summary>
        private void OpenScene(string vimedPath, string propPath, VimedTreeNode node)
        {
            SceneInst si = new SceneInst();
            si.node = node;

            using (SQLiteConnection sqlProp = new SQLiteConnection(propPath, SQLiteOpenFlags.ReadOnly, true))
            {

                using (FileStream fs = File.OpenRead(vimedPath))
                {
                    // Kept in a field because the helper methods read br and version without
                    // taking them as parameters.
                    br = new BinaryReader(fs);
                    if (!ArcMagicAndVersion(out version))
                    {
                        return;
                    }
                    using (ralveto.Utils.LogStopwatch.New("Parse scene", () => { if (handler != null) handler.OnSceneEnd(si); }, false, false))
                    {
                        SceneSerializer.ReadGuid(br);
                        var scene_scale = ReadSceneDef();
                        if (handler != null)
                            handler.OnSceneBegin(si, scene_scale);
                        if (handler.IsCancel)
                            return;

                        // This check runs after OnSceneBegin, so a version rejected here has
                        // already been announced to the handler before the exception reaches
                        // Parse.
                        if (version >= 20 && version < 41)
                        {
                            throw new System.NotSupportedException("Not supported version [20..41)");
                        }
                        if (version >= 31)
                        {
                            // The location is read only to keep the stream position in step.
                            ProjectLocation pl = new ProjectLocation();
                            serializeProjLoc(pl);
                        }

                        // The object families must be loaded before LoadComponents resolves model
                        // ids against them.
                        serializeContent();
                        levels = LoadLevels(sqlProp);
                        if (handler != null)
                            handler.OnLevels(levels);


                        LoadComponents(sqlProp);
                    }
                }
            }
        }
    }
}
