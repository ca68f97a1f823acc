/*
 * Exports Navisworks model items into in-memory RemoteScene objects and later hands them to a
 * remote client as one serialized file. The constructor takes the items, a total count used for
 * progress, a dispatcher that is passed on to mesh building, and the client's guid. StartExport
 * must run before GetScenes, because GetScenes only converts what m_rscenes already holds.
 * StartExport builds one RemoteScene per selected item and walks its subtree through the recursive
 * ExportItem. ExportItem passes a State object down the tree, reuses nodes and meshes by instance
 * hash, and sends RetFlags back up to decide which nodes enter the scene. GetProgress reads the
 * counters that ExportItem advances while this runs.
 */
using System;
using System.Collections.Generic;
using amazon.lib;

using Autodesk.Navisworks.Api;
using System.IO;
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
    class RemoteExport
    {
        /// <summary>
        /// Top-level items to export; each one becomes its own RemoteScene in StartExport.
        /// </summary>
        List<ModelItem> m_itemsForExport;
        /// <summary>
        /// Denominator for GetProgress; it is supplied by the caller, not counted here.
        /// </summary>
        int m_totalItems;
        /// <summary>
        /// Incremented once per ExportItem call, which includes every recursive child and every
        /// revisit of an already exported instance, then set to m_totalItems when StartExport
        /// finishes.
        /// </summary>
        int m_itemsProcessed;
        /// <summary>
        /// Filled by StartExport in the same order as m_itemsForExport; GetScenes reads it but does
        /// not clear it.
        /// </summary>
        public List<RemoteScene> m_rscenes; //временное хранилище для RemoteScene, далее происходит сериализация одного общего объекта SerScene

        System.Windows.Threading.Dispatcher m_dispatcher;
        /// <summary>
        /// Names the per-client temp folder in GetScenes, so each client's export replaces only
        /// that client's previous file.
        /// </summary>
        System.Guid m_client_guid;

        /// <summary>
        /// Converts each RemoteScene into a SerScene, writes the whole list to
        /// EvvirelRemoteScenes/&lt;client guid&gt;/scenes.bin under the temp path, and returns a
        /// read stream on that file with its size in length. It returns null when serialization
        /// fails or any step throws; the exception is only logged. The stream is opened with
        /// FileShare.None and belongs to the caller; while it stays open, a later call for the same
        /// client cannot delete the folder and gets null.
        /// </summary>
        public Stream GetScenes(out long length)
        {
            FileStream stream = null;
            length = 0;
            try
            {
                List<SerScene> scenes = new List<SerScene>();
                foreach (RemoteScene rS in m_rscenes)
                {
                    SerScene s = new SerScene();
                    rS.ConvertScene(s);

                    scenes.Add(s);
                }

                string path = Path.Combine(Path.GetTempPath(), "EvvirelRemoteScenes", m_client_guid.ToString());
                // clear previous folder if exists
                if (Directory.Exists(path))
                    Directory.Delete(path, true);

                // create clear folder
                Directory.CreateDirectory(path);

                string filePath = Path.Combine(path, "scenes.bin");

                // SerializeToFile swallows its own exceptions and returns false, in which case
                // stream stays null and length stays 0.
                if (RemoteSerializer.SerializeToFile(scenes, filePath))
                {
                    FileInfo info = new FileInfo(filePath);
                    length = info.Length;
                    stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                }
            }
            catch (Exception e)
            {
                Log.Write("GetScenes exception: " + e.Message);
            }
            return stream;
        }

        /// <summary>
        /// Only stores its arguments; no export work happens until StartExport is called.
        /// </summary>
        public RemoteExport(List<ModelItem> itemsForExport, int totalItems, System.Windows.Threading.Dispatcher server_dispatcher, System.Guid client_guid)
        {
            m_dispatcher = server_dispatcher;
            m_itemsForExport = itemsForExport;
            m_totalItems = totalItems;
            m_client_guid = client_guid;
            m_rscenes = new List<RemoteScene>();
        }

        /// <summary>
        /// Runs the whole export synchronously on the calling thread. One State is created for the
        /// run, with objType STRING and isRemoteExport set once, and it is passed into the
        /// ExportItem call for every top-level item.
        /// </summary>
        public void StartExport()
        {
            State state = new State();
            state.objType = ObjectDesc.ObjectType.STRING;
            state.isRemoteExport = true;

            foreach (ModelItem modelItem in m_itemsForExport)
            {
                RemoteScene rScene = new RemoteScene(modelItem);

                // Exposes the scene under construction through the static
                // vimexpProject.m_remoteScene; it is overwritten for each item and still points at
                // the last scene after the loop.
                vimexpProject.m_remoteScene = rScene;

                PosComponent rootPosCom = null;
                // An item that has a parent gets a synthetic root: a PropComponent named "root"
                // and a PosComponent built from the parent item, so the exported subtree hangs
                // under its parent's position. Items without a parent start with a null root.
                if (modelItem.Parent != null)
                {
                    PropComponent rootProps = new PropComponent("root", ref state);
                    rScene.m_props.Add(rootProps);
                    rootPosCom = new PosComponent(null, modelItem.Parent, rootProps);
                    rScene.Add(rootPosCom);
                }
                ExportItem(rScene, modelItem, rootPosCom, state);

                m_rscenes.Add(rScene);
            }

            // Sets progress to complete, because the recursive counter does not have to match the
            // caller's total.
            m_itemsProcessed = m_totalItems;
        }

        /// <summary>
        /// Returns processed/total as a fraction and also returns both counts through the out
        /// parameters. A total of zero reports 1 and nothing processed reports 0; for example, 30
        /// of 120 gives 0.25.
        /// </summary>
        public double GetProgress(out int itemsProcessed, out int itemsTotal)
        {
            itemsProcessed = m_itemsProcessed;
            itemsTotal = m_totalItems;

            if (m_totalItems == 0)
                return 1;

            return itemsProcessed != 0 ? (double)m_itemsProcessed / (double)m_totalItems : 0;
        }

        /// <summary>
        /// Recursively exports one item and its subtree into rscene under parent. A node is added
        /// to the scene only when it built a new mesh or at least one child came back Ok. Otherwise
        /// the children's combined flags are returned and the node stays out of the scene. A return
        /// of AddParentProp tells the caller that its own PropComponent should be relinked as well.
        /// </summary>
        private vimexpProject.RetFlags ExportItem(RemoteScene rscene, ModelItem modelItem, PosComponent parent, State state)
        {
            m_itemsProcessed++;
            bool success = false;
            try
            {
                PosComponent posComponent;
                // An instance already exported in this scene is not rebuilt. Its existing
                // PosComponent is re-parented, appended to the new parent's Childs, and the call
                // ends with Ok.
                if (rscene.m_hash_inst_toPosCom.TryGetValue(modelItem.InstanceHashCode, out posComponent))
                {
                    posComponent.Parent = parent;
                    if (parent.Childs == null)
                    {
                        parent.Childs = new List<vPos_component>();
                    }
                    parent.Childs.Add(posComponent);
                    return vimexpProject.RetFlags.Ok;
                }

                bool hasChildren;
                List<Autodesk.Navisworks.Api.ModelItem> children = null;

                // Without the FullNwHierarchy flag, the children are actually enumerated. With the
                // flag, hasChildren is inferred from the item kind (collection, composite or
                // model) without enumerating.
                if (!ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.FullNwHierarchy))
                {
                    children = new List<Autodesk.Navisworks.Api.ModelItem>();
                    modelItem.Children.CopyTo(children);
                    hasChildren = children.Count > 0;
                }
                else
                {
                    hasChildren = modelItem.IsCollection || modelItem.IsComposite || modelItem.HasModel;
                }
                // A leaf without geometry contributes nothing: it returns NoMesh before any
                // component is built or the instance map is updated.
                if (!hasChildren)
                {
                    if (!modelItem.HasGeometry)
                    {
                        return vimexpProject.RetFlags.NoMesh;
                    }
                }

                List<PropertyCategory> propCats = null;

                // propCats exists only for items with geometry. It is handed to the PropComponent
                // constructor and later walked to build the mesh's material properties, so items
                // without geometry get no geomProps.
                if (modelItem.HasGeometry)
                    propCats = new List<PropertyCategory>();

                state.st = ClashUtils.GetModelType(modelItem, String.Empty, state.st, false, SceneType.REVIT);
                // Category and Family collections and layers record their display names in state
                // before the PropComponent is built, so this item and the children it passes state
                // to can use them. A layer also clears the category.
                if (modelItem.IsCollection)
                {
                    // Пробрасываем категории в состояние для того, чтобы получить Category и Family.
                    if (modelItem.ClassDisplayName == "Category")
                    {
                        state.setCategory(modelItem.DisplayName);
                    }
                    else if (modelItem.ClassDisplayName == "Family")
                    {
                        state.familyName = modelItem.DisplayName;
                    }
                }
                else if (modelItem.IsLayer)
                {
                    state.levelName = modelItem.DisplayName;
                    state.setCategory(null);
                }

                PropComponent propComponent = new PropComponent(modelItem, ref state, propCats);

                PosComponent posComponent_current = new PosComponent(parent, modelItem, propComponent);

                // Determine if the node has children that passed validation (have transformations)
                bool bPositionInserted = false;
                bool hasGeometry = false;

                vimexpProject.RetFlags retFlag = vimexpProject.RetFlags.Ok;
                MeshObjectDesc current_mod = null;
                if (modelItem.HasGeometry)
                {
                    PosComponent posComponent_active;
                    bool skipGeometryPosition = posComponent_current.IsIdentity;//skipGeometryPosition - чтобы не добавлялся posComponent_active если identity - просто так красивее и всё
                    // A separate geometry PosComponent under the current one is created when the
                    // item also has children or its own transform is not identity. Only an
                    // identity leaf puts its geometry directly on posComponent_current.
                    if (hasChildren || !skipGeometryPosition)
                    {
                        if (skipGeometryPosition)
                            Log.Write("modelItem.HasGeometry && modelItem.HasChildren");

                        posComponent_active = new PosComponent(posComponent_current, modelItem, propComponent);
                    }
                    else
                        posComponent_active = posComponent_current;
                    
                    MeshComponent m_current_mesh;
                    // Meshes are cached per instance hash. Only on a cache miss is a MeshComponent
                    // built, using material properties gathered from propCats and the inverse of
                    // the item's active transform.
                    if (!rscene.m_meshes.TryGetValue(modelItem.InstanceHashCode, out m_current_mesh))
                    {
                        PropComponent geomProps = null;
                        if (propCats != null)
                        {
                            geomProps = new PropComponent("", ref state);
                            geomProps.matProps = new MatProps();

                            foreach (PropertyCategory category in propCats)
                                geomProps.CollectCategoryProps(category, null, true, ref state, true);
                        }

                        m_current_mesh = new MeshComponent(modelItem, geomProps != null? geomProps.matProps : null, state.isRoom, m_dispatcher);
                        Matrix4 item_transform = Utils.Transform3D_To_Matrix4(modelItem.Geometry.ActiveTransform); //Autodesk.Navisworks.Api.Transform3D

                        item_transform.inverse();

                        MaterialLinker m_linker = null;
                        // If mesh creation fails, the item returns NoMesh and is left out
                        // entirely, children included, because they have not been visited yet.
                        if (!m_current_mesh.CreateMesh(rscene, item_transform, out m_linker, success))
                            return vimexpProject.RetFlags.NoMesh;

                        rscene.Add(m_linker);

                        int meshInstanceHash = 0;
                        Matrix4 meshTransform = m_current_mesh.m_transform;
                        Guid matLinkerId = m_current_mesh.m_matLinkerId;
                        // Deduplicates by mesh Id. When another instance already produced a mesh
                        // with the same Id, that cached mesh is reused and takes the new transform
                        // and material linker id. Otherwise the new mesh is recorded in
                        // m_meshes_guids and passed to AddMesh under this item's instance hash.
                        if (rscene.m_meshes_guids.TryGetValue(m_current_mesh.Id, out meshInstanceHash))
                        {
                            rscene.m_meshes.TryGetValue(meshInstanceHash, out m_current_mesh);
                            m_current_mesh.m_transform = meshTransform;
                            if (m_current_mesh.m_matLinkerId != matLinkerId)
                                m_current_mesh.m_matLinkerId = matLinkerId;
                        }
                        else
                        {
                            rscene.m_meshes_guids.Add(m_current_mesh.Id, modelItem.InstanceHashCode);
                            rscene.AddMesh(modelItem.InstanceHashCode, m_current_mesh);
                        }
                        bPositionInserted = true;
                    }

                    // The separate geometry position is added to the scene right away, while
                    // posComponent_current is added only once it is known that something below was
                    // inserted.
                    if (posComponent_active != posComponent_current)
                        rscene.Add(posComponent_active);
                    posComponent_current.mesh_instance_hash = modelItem.InstanceHashCode;
                    posComponent_active.SetGeometryTransform(m_current_mesh.m_transform);

                    // current_mod is kept so its component id list can be patched if the
                    // PropComponent's Id changes further down.
                    current_mod = rscene.CreateMODs(m_current_mesh, posComponent_active);
                    hasGeometry = true;
                }

                // Copied into state so that descendants processed below receive this authoring
                // tool id.
                if (!string.IsNullOrEmpty(propComponent.authoring_tool_id))
                    state.authoringToolId = propComponent.authoring_tool_id;

                // Process children, if any.
                // Recursively call item iterator...
                PropComponent saveParent = state.parentProps;
                state.parentProps = propComponent; // In calls below parent attributes might be overwritten.
                foreach (ModelItem prim in modelItem.Children)
                {
                    // Children hang under posComponent_current, not under the geometry position.
                    // Any child returning Ok marks this node as inserted; other flags are OR-ed
                    // into retFlag.
                    vimexpProject.RetFlags retFlag1 = ExportItem(rscene, prim, posComponent_current, state);
                    if (retFlag1.HasFlag(vimexpProject.RetFlags.Ok))
                        bPositionInserted = true;
                    else
                        retFlag |= retFlag1;

                }
                state.parentProps = saveParent;

                // The instance is mapped even when nothing was inserted, so a later occurrence of
                // the same instance hash takes the reuse path at the top.
                if (!rscene.m_hash_inst_toPosCom.ContainsKey(modelItem.InstanceHashCode))
                {
                    rscene.m_hash_inst_toPosCom.Add(modelItem.InstanceHashCode, posComponent_current);
                }

                if (bPositionInserted)
                {
                    // prop & current_active maybe changed after children handling
                    if (hasGeometry || 
                        (retFlag.HasFlag(vimexpProject.RetFlags.AddParentProp) &&
                            string.IsNullOrEmpty(propComponent.authoring_tool_id) && 
                            !string.IsNullOrEmpty(state.authoringToolId)))
                    {
                        // Relinking happens when this node carries geometry, or when a child asked
                        // for AddParentProp and this node has no tool id while state holds one.
                        // SetParent may give propComponent a new Id, so the old Id is kept to
                        // update data_prop_id and the first matching entry in current_mod's
                        // components.
                        Guid prevId = propComponent.Id;

                        propComponent.SetParent(saveParent); // Связывание параметров детей с параметрами родителя
                        posComponent_current.data_prop_id = propComponent.Id;

                        if (current_mod != null)
                        {
                            for (int i = 0; i < current_mod.data.components.Count; i++)
                            {
                                if (current_mod.data.components[i] == prevId)
                                {
                                    current_mod.data.components[i] = propComponent.Id;
                                    break;
                                }
                            }
                        }
                    }

                    rscene.Add(propComponent);
                    rscene.Add(posComponent_current);

                    // Passes the request one level up: saveParent is the caller's PropComponent,
                    // and the caller relinks it when it lacks a tool id but state has one.
                    if (saveParent != null && retFlag.HasFlag(vimexpProject.RetFlags.AddParentProp) && string.IsNullOrEmpty(saveParent.authoring_tool_id) && !string.IsNullOrEmpty(state.authoringToolId))
                    {
                        return vimexpProject.RetFlags.AddParentProp;
                    }
                }
                else
                {
                    // Nothing below this node was inserted, so the node is not added to the scene
                    // and its children's combined flags go up instead.
                    return retFlag;
                }

            }
            catch (Exception)
            {
                throw;
            }
            // Reached by an inserted node that has no pending AddParentProp request.
            return vimexpProject.RetFlags.Ok;
        }
    }
}
