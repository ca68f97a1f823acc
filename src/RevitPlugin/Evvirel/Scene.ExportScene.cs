/*
 * Revit-side export scene built on vimexp.Scene. It carries the Revit document and public
 * per-export state for other code to read and write: current element and category ids, prop
 * components, instance maps, and decal and light data. The constructor ties the scene to a
 * document, installs a fresh SceneDesc, hashes the scene id for guid generation, and wraps the
 * base stats in RevitStats, which GetStatsObj returns. checkInstanceMesh lets instances without a
 * mesh of their own share one equal mesh, and counts each reuse in RevitStats.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Visual;
using amazon;
using amazon.lib;
using vim;
using vimexp;
using System.Diagnostics.CodeAnalysis;
using vim.Vimexp2;
using Guid = vimexp.Guid;

namespace Evvirel
{
    class Scene : vimexp.Scene
    {
        /// <summary>
        /// Keyed by an (int, Guid) pair rather than by guid alone.
        /// </summary>
        public Dictionary<KeyValuePair<int,Guid>, PropComponent> m_createdPropComponents = new Dictionary<KeyValuePair<int, Guid>, PropComponent>();
        public Dictionary<string, MeshObjectDesc> RPCs = new Dictionary<string, MeshObjectDesc>();
        public PropComponent m_prop_instance;

        public ElementId m_current_elementId;
        public ElementId m_current_categoryId;
        public PropComponent m_prop_type;
        public PropComponent m_prop_element;
        public Document m_doc = null;
        public Dictionary<int, Guid> m_instances = new Dictionary<int, Guid>();
        public Dictionary<int, MeshObjectDesc> instances = new Dictionary<int, MeshObjectDesc>();

        public List<string> m_AdditionalTexturePathes = new List<string>();

        public Guid m_current_decal_textureId = Guid.Empty;
        public Dictionary<string, vim.Vector2> m_current_decal = new Dictionary<string, vim.Vector2>();
        /// <summary>
        /// Candidate meshes grouped by noMeshInstanceId; checkInstanceMesh searches these lists and
        /// extends them.
        /// </summary>
        internal Dictionary<ElementId, List<MeshSource>> noMeshInstances = new Dictionary<ElementId, List<MeshSource>>();
        internal int stats_prev_objs = 0;

        internal PositionComponent rootPos { get; set; }
        internal PropComponent rootProp { get; set; }

        /// <summary>
        /// Resets the collections set up by the field declarations, then creates the description,
        /// the hash MakeGuid depends on, and the stats wrapper. The family name label passed to
        /// m_saver is null if the lookup threw.
        /// </summary>
        public Scene(vimexp.Project.Scene sc, Document _doc) : base(sc, true)
        {
            m_doc = _doc;
            m_createdPropComponents.Clear();
            m_instances = new Dictionary<int, Guid>();
            RPCs = new Dictionary<string, MeshObjectDesc>();
            m_sceneDesc = Evvirel.SceneDesc.NewSceneDesc();
            sceneIdHash = vim.Hash.Long(SceneId);
            rstats = new RevitStats { stats = stats };
            m_saver.StoreLocalizedFamilyName(getLocalizedFamilyName());
        }

        /// <summary>
        /// Assigned once in the constructor from SceneId; MakeGuid passes it along with the hash of
        /// id_data, so each guid is built from both.
        /// </summary>
        readonly UInt64 sceneIdHash;
        internal Guid MakeGuid(string id_data)
        {
            return vimexp.Utils.LongToGUID(Hash.Long(id_data), sceneIdHash);
        }

        internal bool linkBegined;
        private RevitStats rstats;

        /// <summary>
        /// True only when node and its childs list both exist and the list has at least one entry.
        /// </summary>
        internal bool hasChilds()
        {
            return node != null && node.childs != null && node.childs.Count > 0;
        }

        /// <summary>
        /// Prefers the label of ALL_MODEL_FAMILY_NAME and falls back to SYMBOL_FAMILY_NAME_PARAM
        /// when that is null or empty. Returns null if either lookup throws.
        /// </summary>
        internal static String getLocalizedFamilyName()
        {
            try
            {
                var label = LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_FAMILY_NAME);

                if (String.IsNullOrEmpty(label))
                {
                    label = LabelUtils.GetLabelFor(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
                }
  
                Log.Write("getLocalizedFamilyName = '" + label + "'");
                return label;
            }
            catch (Exception exp)
            {
                Log.Warning("ERROR at getLocalizedFamilyName : " + exp.Message);
            }
            return null;
        }

        /// <summary>
        /// Empty means the scene has no mods and no positions.
        /// </summary>
        public bool IsEmpty { get
            {
                return m_mods.Count == 0 && PosCount == 0;
            } }

        /// <summary>
        /// Named after the document id from Utils.GetDocId.
        /// </summary>
        protected override string SceneName
        {
            get { return Utils.GetDocId(m_doc); }
        }

        public override object GetStatsObj()
        {
            return rstats;
        }

        /// <summary>
        /// Returned by GetStatsObj: the base stats plus the number of instance meshes resolved to
        /// an already stored mesh.
        /// </summary>
        public class RevitStats
        {
            public Stats stats;
            public int resolved_instances;
        }

        /// <summary>
        /// A null list is ignored, and a linker whose computed guid is empty is skipped rather than
        /// added.
        /// </summary>
        public void Add(List<MaterialLinker> mls)
        {
            if (mls == null)
                return;
            foreach (MaterialLinker m in mls)
            {
                if (!m.CalculateGuid().IsEmpty())
                    Add(m);
            }
        }

        /// <summary>
        /// One candidate mesh plus the ids of the instance and element it came from, used in the
        /// reuse log line.
        /// </summary>
        internal class MeshSource {
            internal MeshComponent mesh;
            internal ElementId inst_id;
            internal ElementId elem_id;
        }
        /// <summary>
        /// When this element's mesh, taken back into instance space, matches one already stored for
        /// the same noMeshInstanceId, returns a MeshData pointing at that stored mesh. Otherwise it
        /// stores the mesh as a new candidate and returns null. Nothing happens unless instance
        /// checking is on in the global config, the element has a noMeshInstanceId and the position
        /// has a mesh.
        /// </summary>
        internal MeshData checkInstanceMesh(PositionComponent currentPosition, Export.ElementInfo curElemInfo, ElementId elementId)
        {
            MeshData md = null;
            var mc = currentPosition.meshData.mesh;
            if (ralveto.Utils.GlobalConfig.IsRevitCheckInstances()
                && curElemInfo.noMeshInstanceId != null
                && mc != null)
            {
                var t1 = stats._sw.ElapsedMilliseconds;

                // Works on a clone, so the inverse transform, guid calculation and closing apply
                // to the copy.
                var instMesh = mc.Clone();
                var t = Utils.fromTransform(curElemInfo.instanceTransform, false);
                // Undoes the instance transform so that meshes from different placements of the
                // same instance are compared in one frame.
                instMesh.TransformPointsInv(t);
                instMesh.CalculateGuid(0);

                MeshComponent meshToUse = null;
                List<MeshSource> chkMeshList;
                if (noMeshInstances.TryGetValue(curElemInfo.noMeshInstanceId, out chkMeshList))
                {
                    foreach (var chkMesh in chkMeshList)
                    {
                        // The first candidate that CompareTinned accepts is used, and the search
                        // stops there.
                        if (chkMesh.mesh.CompareTinned(instMesh))
                        {
                            Log.WriteOnce(3,"use existing mc.Id == instMesh.Id (inst: {0}, elem: {1})",chkMesh.inst_id,chkMesh.elem_id);
                            rstats.resolved_instances++;
                            meshToUse = chkMesh.mesh;
                            break;
                        }
                    }
                }
                // No match: close the copy if it isn't closed already, and register it as a
                // candidate for later elements of the same instance.
                if (meshToUse == null)
                {
                    if (!instMesh.IsClosed)
                    {
                        instMesh.Close(true);
                    }
                    else Log.Write("instMesh.IsClosed");
                    var meshSource = new MeshSource {
                        mesh = instMesh,
                        inst_id = curElemInfo.noMeshInstanceId,
                        elem_id = elementId };
                    // The first candidate for an instance id creates that id's list.
                    if (chkMeshList == null)
                    {
                        chkMeshList = new List<MeshSource>() { meshSource };
                        noMeshInstances.Add(curElemInfo.noMeshInstanceId, chkMeshList);
                    }
                    else
                        chkMeshList.Add(meshSource);
                }
                else
                {
                    // Reuse case: the stored mesh is paired with this position's material linkers,
                    // and the position is given the instance transform through
                    // UpdatedByAnalyticTransform.
                    md = new MeshData
                    {
                        mesh = meshToUse,
                        matLinkers = currentPosition.meshData.matLinkers,
                    };
                    mc = meshToUse;
                    currentPosition.UpdatedByAnalyticTransform(curElemInfo.instanceTransform);
                }

                // Elapsed milliseconds from the stats stopwatch are added to tm_meshes, whichever
                // branch ran.
                stats.tm_meshes += stats._sw.ElapsedMilliseconds - t1;
            }

            return md;
        }

        public List<Light_Component> m_current_light = new List<Light_Component>();
    }
}
