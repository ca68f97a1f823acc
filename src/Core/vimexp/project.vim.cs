/*
 * Keeps the registry of open scenes and the vimed tree that records them. AddScene2 maps the
 * transform to project space and reuses a scene with the same id and transform if one exists.
 * Otherwise it creates a scene, borrowing the database of the first scene with the same id, and
 * links it into the tree through CreatePropsAndNodes, which also ensures a PropsLocs slot. At
 * commit, updateVimedTreeNode rewrites node indices through the remap table, and addDocContents
 * stores the link tree and the compacted property locations.
 */
using amazon.lib;
using LitJson;
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using vimexp;
using vim;

namespace vimexp
{
    public partial class Project : ralveto.Project
    {
        public List<Scene> Scenes
        {
            get { return scenes; }
        }

        private List<Scene> scenes = new List<Scene>();

        public Project(string path)
            : base(path)
        {
        }

        /// <summary>
        /// Задает исходное представление для вимэд-дерева.
        /// Приводит все преобразования вимэд-деревьев к обобщенному,
        /// соответствующему отображению за реальным методом.
        /// </summary>
        public Transform_d BaseTransform { get; set; }

        public static Project Open(string pathOrName, string bucketName = null, bool readOnly = false)
        {
            Project prj = new Project(pathOrName);
            prj.openFolderStorage(bucketName, readOnly);
            return prj;
        }

        private ulong generateUniqueId()
        {
            // Produces a 64-bit id by hashing a fresh GUID string; it is used when no previous
            // unique id is given.
            return Hash.Long(System.Guid.NewGuid().ToString());
        }

        public Scene FindScene(string sceneId)
        {
            return scenes.Find(s => s.sceneId == sceneId);
        }

        private static string VimedTreeNodeToString(VimedTreeNode node, string prefix = "")
        {
            return string.Format(prefix + "node :\n unique_id   : {0}\n source_id   : {1}\n source_name : {2}\n  index       : {3}\n vimed_id    : {4}", node.unique_id, node.source_id, node.source_name, node.index, node.vimed_id);
        }

        /// <summary>
        /// A prev_node_unique_id of 0 means there is none, so a new id is generated.
        /// </summary>
        void CreatePropsAndNodes(Scene sc, VimedTreeNode parent, ulong prev_node_unique_id, string prev_node_vimed_id)
        {
            string vimed_id = prev_node_vimed_id;
            ulong uniq_id = prev_node_unique_id != 0? prev_node_unique_id: generateUniqueId();

            VimedTreeNode nn = null;

            if (parent == null)
            {
                // Without a parent, the scene becomes the project's LinkLoc node, and that node's
                // index is not changed here.
                sc.node = LinkLoc;

                sc.node.source_id = sc.sceneId;
                sc.node.source_name = sc.path;
                if (!string.IsNullOrEmpty(vimed_id))
                    sc.node.vimed_id = vimed_id;
                sc.node.unique_id = uniq_id;
                nn = sc.node;
            }
            else
            {
                var p = parent;
                if (p.childs == null)
                    p.childs = new List<VimedTreeNode>();

                if (nn == null)
                {
                    // An original scene gets the next PropsLocs slot as its index. A reference
                    // scene reuses the original's index, so both point at the same location.
                    nn = new VimedTreeNode
                    {
                        source_id = sc.sceneId,
                        source_name = sc.path,
                        index = (sc.refScene == null) ? PropsLocs.list.Count : sc.refScene.node.index,
                        vimed_id = string.IsNullOrEmpty(vimed_id) ? System.Guid.NewGuid().ToString() : vimed_id,
                        unique_id = uniq_id
                    };

                    VimedTreeNode found_node = null;

                    // When previous links are in use, a child with the same unique id is reused
                    // instead of adding a duplicate. Differences are only logged, and the previous
                    // node's values are kept.
                    if (data.IsUsePrevLinks)
                    {
                        found_node = p.childs.Find(n => n.unique_id == nn.unique_id);
                        if (found_node != null)
                        {
                            if (found_node.source_id != nn.source_id
                                || found_node.source_name != nn.source_name
                                || found_node.index != nn.index
                                || found_node.vimed_id != nn.vimed_id)
                            {
                                Log.Warning(string.Format("prev_node mismatch with node.uniq_id='{0}'", nn.unique_id));
                                Log.Write(VimedTreeNodeToString(found_node, "prev"));
                                Log.Write(VimedTreeNodeToString(nn, ""));
                            }
                            nn = found_node;
                        }
                        else
                        {
                            Log.Warning(string.Format("prev_node not found for node.uniq_id='{0}'", nn.unique_id));
                        }
                    }
                    if (found_node == null)
                    {
                        p.childs.Add(nn);
                    }
                    sc.node = nn;
                }
            }

            nn.ref_scene_id = sc.refScene == null ? null : sc.refScene.node.vimed_id;

            // Appends a location for a new index. For example, with three entries an original
            // child gets index 3 and the count becomes 4; a reference scene's index is already
            // below the count, so nothing is added.
            if (nn.index >= PropsLocs.list.Count)
            {
                var loc = ralveto.Utils.LocalItemLocation(sc.dbPath, CurrentBranchFolderPath(), null);
                loc.cloud_flags = 1;
                PropsLocs.list.Add(loc);
            }
        }

        public Scene FindScene(string sceneId, Transform_d trans, bool transIsProject, Action<Scene> onFind = null)
        {
            // Comparison happens in project space. Callers that already converted the transform
            // pass transIsProject so BaseTransform is not applied twice.
            if (!transIsProject)
                trans = toProjectTransform(trans);
            foreach (var s in scenes)
            {
                if (s.sceneId == sceneId)
                {
                    // onFind runs for every scene with a matching id before the transform check,
                    // so it also sees scenes at other placements.
                    if (onFind != null)
                        onFind(s);
                    if (s.node != null && Transform_d.transformsEqual(s.node.transform, trans))
                    {
                        return s;
                    }
                }
            }
            if (onFind == null)
                Log.Write("ACHTUNG : FindScene returns null");
            return null;
        }

        public Scene AddScene(string sceneId, string path, VimedTreeNode parent)
        {
            return AddScene(sceneId, path, Transform_d.CreateIdentity(), parent);
        }

        public Transform_d toProjectTransform(Transform_d trans)
        {
            // With no BaseTransform, trans is returned unchanged, even if null. Otherwise a null
            // transform is treated as identity before it is composed with the base.
            if (BaseTransform != null)
            {
                if (trans == null)
                    trans = Transform_d.CreateIdentity();
                trans = Transform_d.RelToAbs(BaseTransform, trans);
            }

            return trans;
        }

        public Scene AddScene(string sceneId, string path, Transform_d trans, VimedTreeNode parent, CadModelMergeData merge_data = null)
        {
            return AddScene2(sceneId, path, trans, parent, merge_data).scene;
        }

        public SceneRes AddScene2(string sceneId, string path, Transform_d trans, VimedTreeNode parent, CadModelMergeData merge_data = null)
        {
            Scene refScene = null;

            // The copy is taken before conversion. It is kept as the node's origTransform, while
            // transform holds the project-space value.
            var orig_trans = new Transform_d(trans);
            trans = toProjectTransform(trans);

            // The callback records the first scene with the same document id as the reference,
            // whose database the new scene then shares.
            var existScene = FindScene(sceneId, trans, true, s => { if (refScene == null) refScene = s; });
            if (existScene != null)
            {
                Log.Write("ACHTUNG! AddScene : scene with same doc & transform exist [{0}]", sceneId);
                return new SceneRes { scene = existScene, newAdded = false };    // такой документ уже открыт
            }

            Scene newsc = new Scene(this) { sceneId = sceneId, path = path, refScene = refScene };
            scenes.Add(newsc);

            if (refScene == null)
            {
                newsc.CreatePropsDB(null);
            }
            else
            {
                Log.Write("REF SCENE = {0} {1}", refScene.sceneId, refScene.path);
            }

            var found_node = findVimedTreeNode(sceneId, trans, merge_data);
            if (found_node != null)
            {
                if (found_node.source_id != sceneId || !Transform_d.transformsEqual(found_node.transform, trans))
                {
                    Log.WarningOnce(3, "findVimedTreeNode : source_id/transform mismatch");
                }
            }
            else if (data.IsUsePrevLinks)
            {
                Log.WarningOnce(3, "AddScene : No prev node for IsUsePrevLinks");
                    
            }

            string existNodeVimedId = found_node == null ? null : found_node.vimed_id;
            // merge_data's unique id takes precedence over the found node's. When neither exists
            // the value is 0, which makes CreatePropsAndNodes generate a new id.
            var existNodeUniqId = merge_data != null ? merge_data.unique_id : found_node == null ? 0 : found_node.unique_id;

            CreatePropsAndNodes(newsc, parent, existNodeUniqId, existNodeVimedId);

            if (newsc.node != null)
            {
                newsc.node.transform = trans;
                newsc.node.origTransform = orig_trans;
            }

            return new SceneRes {scene = newsc, newAdded = true};
        }

        /// <summary>
        /// Returns whether the subtree still holds a kept scene. A leaf is usable when its remapped
        /// index is non-negative; a node with children is usable when any child is, and its own
        /// index does not count. Every child is visited, because the recursive call runs before the
        /// result is combined. An out-of-range index is logged and left as it is.
        /// </summary>
        private bool updateVimedTreeNode(VimedTreeNode node, int[] scene_remaps)
        {
            if (node.index < scene_remaps.Length)
            {
                node.index = scene_remaps[node.index];
            }
            else
            {
                Log.WriteError(string.Format("updateVimedTreeNode : node.index({0}) >= scene_remaps.Length({1}) '{2}'", node.index, scene_remaps.Length, node.SceneName), null);
            }

            bool useable = node.index >= 0;

            if (node.childs == null)
                return useable;

            useable = false;
            foreach (var n in node.childs)
            {
                if (updateVimedTreeNode(n, scene_remaps))
                    useable = true;
            }

            return useable;
        }

        void addDocContents(int[] scene_remaps, bool export3d)
        {
            if (data.linkLoc != null)
            {
                updateVimedTreeNode(data.linkLoc.root, scene_remaps);
                try
                {
                    Log.Write("addDocContents (link.childs) : " + (data.linkLoc.root.childs != null ? data.linkLoc.root.childs.Count.ToString() : "null"));
                }
                catch (Exception e)
                {
                    Log.Write("dbgInfo : " + e.Message);
                }

                data.InsertDocContent(ralveto.db.DocumentContentType.link, LinkLocation.SerializeToBytes(data.linkLoc));
            }

            if (export3d)
            {
                var prec_locs = data.propsLocs;

                int data_scenes_count = 0;
                for (int i = 0; i < scene_remaps.Length; i++)
                    if (scene_remaps[i] >= 0) data_scenes_count++;

                // scene_remaps has one entry per master and added scene, so compaction happens
                // only when some entry is -1.
                if (scenes.Count + data.MasterScenesCount != data_scenes_count)
                {
                    Log.Write("remap scenes {0}->{1}", scenes.Count, data_scenes_count);

                    var new_locs = new VimedsLocation { list = new System.Collections.Generic.List<ItemLocation>() };
                    // Locations keep their original order, so list position i matches the remapped
                    // index. For example, remaps [0,1,2,-1,3] keep entries 0, 1, 2 and 4, which
                    // become positions 0 to 3.
                    for (int i = 0; i < scene_remaps.Length; i++)
                        if (scene_remaps[i] >= 0)
                            new_locs.list.Add(data.propsLocs.list[i]);

                    prec_locs = new_locs;
                }

                data.InsertDocContent(ralveto.db.DocumentContentType.property, VimedsLocation.SerializeToBytes(prec_locs));
            }
        }
    }
}
