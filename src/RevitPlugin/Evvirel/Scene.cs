/*
 * Builds property components (named, optionally grouped key/value metadata) for Revit elements,
 * documents, rooms, point clouds and helper nodes, and exports rooms of the active document as
 * mesh, material, property and position records added to the current scene. Element and document
 * components are cached per scene, so repeated requests return the same object, and the factories
 * add their elapsed time to the scene's stats. RevitEvent stores a delegate and raises a Revit
 * external event; Revit later calls Execute, which runs that delegate. ROOMS.Clear must run before
 * ExportRoomsFromCurrentDocument, because Clear creates the exported-documents set and resolves
 * the 3D view; without it the export fails into its catch and only logs. The RPC classes are plain
 * data holders with defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using System.Windows;
using amazon.lib;
using Autodesk.Revit.UI;

using vim;
using vim.Vimexp2;
using vimexp;
using lib = vim.Vimexp2;
using system = System;
using Guid = vimexp.Guid;
using Units = Autodesk.Revit.DB.Units;
using Level = Autodesk.Revit.DB.Level;


namespace Evvirel
{
    public class PropComponent : vProp_Component
    {
       
        /// <summary>
        /// The cache key pairs the element's integer id with the parent's Id, or Guid.Empty when
        /// there is no parent, so the same element under two parents gives two components, while a
        /// repeat under the same parent returns the cached one. The finally block adds the elapsed
        /// time to tm_props on cache hits and on exceptions as well.
        /// </summary>
        public static PropComponent Create(ElementId elementId, Category elementCategory, PropComponent _parent, string propType)
        {
            long tm_beg = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            try
            {

                // With an invalid element id the category id stands in, so category-only
                // components are keyed and built from the category.
                if (ElementId.InvalidElementId == elementId)
                    elementId = elementCategory.Id;
                var key = new KeyValuePair<int, Guid>(elementId.IntegerValue, _parent != null ? _parent.Id : Guid.Empty);

                PropComponent ret;
                if (DocStack.CurrentScene.m_createdPropComponents.TryGetValue(key, out ret))
                    return ret;

                ret = new PropComponent(elementId, _parent, elementCategory, propType);

                DocStack.CurrentScene.m_createdPropComponents.Add(key, ret);

                return ret;
            }
            finally
            {
                DocStack.CurrentScene.stats.tm_props += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - tm_beg;
            }
        }
        /// <summary>
        /// On the first call the document-level parent is built with the source path and written
        /// back through ref, so later calls with the same variable share it. Children are not
        /// cached: each call makes a new one named from idx, e.g. idx 3 gives "PointCloud3".
        /// </summary>
        public static PropComponent CreatePointCloud(string sourcePath, ref PropComponent _parent, int idx, 
            string categoryName = null, 
            string familyName = null)
        {
            if (null == _parent)
            {
                _parent = new PropComponent(DocStack.GetCurrent(), sourcePath);
                DocStack.CurrentScene.Add(_parent);
            }

            return new PropComponent("PointCloud" + idx, _parent, categoryName, familyName);
        }

        /// <summary>
        /// Not cached, so each call adds another "grids helper" child to the parent.
        /// </summary>
        public static PropComponent CreateFake(PropComponent _parent)
        {
            return new PropComponent("grids helper", _parent);
        }

        public static PropComponent Create(Document doc)
        {
            long tm_beg = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            try
            {
                // A document is keyed by its hash code with Guid.Empty, in the same dictionary as
                // the element components.
                var key = new KeyValuePair<int, Guid>(doc.GetHashCode(), Guid.Empty);

                PropComponent ret;
                if (DocStack.CurrentScene.m_createdPropComponents.TryGetValue(key, out ret))
                    return ret;

                ret = new PropComponent(doc);
                DocStack.CurrentScene.m_createdPropComponents.Add(key, ret);

                return ret;
            }
            finally
            {
                DocStack.CurrentScene.stats.tm_props += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - tm_beg;
            }
        }

        private void AddProperty(string s_key, string s_value, string s_group = null)
        {
            // Every property string goes through the current scene's string store, so a component
            // must be built while the right scene is current.
            base.AddProperty(DocStack.CurrentScene.m_StringsStore, s_key, s_value, s_group);
        }

        /// <summary>
        /// Holds the element's integer id as text; only the element constructor sets it, so other
        /// components leave it empty.
        /// </summary>
        public string authoring_tool_id = string.Empty;
        /// <summary>
        /// Adds the basic element fields, then every parameter that has a value, and finally the
        /// discipline and category name. If reading a parameter throws, the error is logged and the
        /// remaining parameters are skipped, but the category properties and CalculateGuid still
        /// run.
        /// </summary>
        private PropComponent(ElementId elementId, PropComponent _parent, Category elementCategory, string propType)
        {
            SetParent(_parent);
            var doc = DocStack.GetCurrent();
            Element element = doc.GetElement(elementId);
            Units units = Utils.GetUnits(doc);
            authoring_tool_id = elementId.IntegerValue.ToString();
            
            if (null != element)
            {
                AddProperty("Name", element.Name);
                if (element.LevelId != ElementId.InvalidElementId)
                    AddProperty("LevelId", element.LevelId.ToString());
                if (element.CreatedPhaseId != ElementId.InvalidElementId)
                    AddProperty("CreatedPhaseId", element.CreatedPhaseId.ToString());
                if (element.DemolishedPhaseId != ElementId.InvalidElementId)
                    AddProperty("DemolishedPhaseId", element.DemolishedPhaseId.ToString());

                try
                {
                    foreach (Parameter param in element.Parameters)
                    {
                        if (!param.HasValue)
                            continue;
                        // Parameters with this name are skipped entirely.
                        if (param.Definition.Name == "Render Appearance Properties")
                            continue;
                        // The Workset parameter is turned into text by a separate helper; all
                        // others use the unit-aware value formatter, and empty results are
                        // dropped.
                        string paramVal = param.Definition.Name.Equals("Workset") ? Utils.GetWorksetByParameter(param, doc) : Utils.GetParamerterValue(param, doc, units);
                        if (string.IsNullOrEmpty(paramVal))
                            continue;

                        // The group enum name loses its first three characters and underscores
                        // become spaces, e.g. PG_IDENTITY_DATA becomes "IDENTITY DATA".
                        string groupName = param.Definition.ParameterGroup.ToString().Substring(3).Replace('_', ' ');
                        AddProperty(param.Definition.Name, paramVal, groupName);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError("PropComponent.Getting", e);
                }
            }


            if (null != elementCategory)
            {
                // Built-in category ids are the BuiltInCategory enum values, so the id casts
                // directly to look up the discipline.
                AddProperty("discipline", Discipline.GetDiscipineAsString((BuiltInCategory)elementCategory.Id.IntegerValue));
                AddProperty("Category name", elementCategory.Name);
            }

            CalculateGuid();
        }

        /// <summary>
        /// Public and not cached, so every call builds a new component. Rooms and spaces differ
        /// only in the value stored under the localized family-name key. Time is added to tm_props
        /// at the end, without a finally.
        /// </summary>
        public PropComponent(Autodesk.Revit.DB.Architecture.Room room, bool isSpace = false)
        {
            long tm_beg = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            string fname = Scene.getLocalizedFamilyName();
            if (isSpace)
            {
                AddProperty("Name", room.Name);
                AddProperty(fname, "Spaces");
            }
            else
            {
                AddProperty("Name", room.Name);
                AddProperty(fname, "Rooms");
            }
            AddProperty("Area", room.Area.ToString());
            AddProperty("Category name", room.Category.Name);
            AddProperty("Unbounded Height", room.UnboundedHeight.ToString());
            AddProperty("Number", room.Number.ToString());

            Level rl = DocStack.GetCurrent().GetElement(room.LevelId) as Level;
            if (null != rl)
            {
                AddProperty("LevelId", room.LevelId.ToString());
                AddProperty("Level", rl.Name);
            }
            // Volume is recorded only when non-zero.
            if (room.Volume != 0)
                AddProperty("Volume", room.Volume.ToString());
            try
            {
                // Unlike the element constructor, this loop does not check HasValue and uses the
                // formatter overload without document and units; an empty group name yields an
                // ungrouped property.
                foreach (Parameter param in room.Parameters)
                {
                    if (param.Definition.Name == "Render Appearance Properties") // slow and puny
                        continue;
                    string groupName = param.Definition.ParameterGroup.ToString().Substring(3).Replace('_', ' ');
                    string paramVal = Utils.GetParamerterValue(param);
                    if (!string.IsNullOrEmpty(paramVal))
                    {
                        if (string.IsNullOrEmpty(groupName))
                            AddProperty(param.Definition.Name, paramVal);
                        else AddProperty(param.Definition.Name, paramVal, groupName);
                    }
                }
            }
            catch(System.Exception ex)
            {
                Log.Write("PropComponent.Getting parameters exception:  {0}", ex.ToString());
            }
            CalculateGuid();
            DocStack.CurrentScene.stats.tm_props += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - tm_beg;
        }

        /// <summary>
        /// Name and Document are both the file name without extension, e.g. a path ending in
        /// Tower.rvt gives "Tower".
        /// </summary>
        private PropComponent(Autodesk.Revit.DB.Document doc, string pointCloudSource = null)
        {
            string projectPath = doc.PathName;
            string docName = Path.GetFileNameWithoutExtension(projectPath);
            AddProperty("Name", docName);
            AddProperty("Document", docName);
            if (!string.IsNullOrEmpty(pointCloudSource))
                AddProperty("PointCloudSource", pointCloudSource);
            string groupName = "Project Information";
            try
            {
                AddProperty("Project source path", projectPath, groupName);
                // A failure reading the author is swallowed on its own, so client name and address
                // are still tried; a failure in those two drops the rest silently.
                try
                {
                    AddProperty("Author", doc.ProjectInformation.Author, groupName);
                }
                catch { }
                AddProperty("Client Name", doc.ProjectInformation.ClientName, groupName);
                AddProperty("Address", doc.ProjectInformation.Address, groupName);
            }
            catch (System.Exception)
            {
            }
            // This constructor never sets a parent, so CalculateDocGuid takes its no-parent branch
            // from here.
            CalculateDocGuid(docName);
        }

        // for cloud and helpers
        private PropComponent(string name, PropComponent _parent
            , string categoryName = null
            , string familyName = null
            )
        {
            // Family and category are stored under the shared vim constant keys, and only when
            // non-empty.
            SetParent(_parent);
            AddProperty("Name", name);
            if (!string.IsNullOrEmpty(familyName))
                AddProperty(vim.Constants.FamilyName, familyName);

            if (!string.IsNullOrEmpty(categoryName))
                AddProperty(vim.Constants.CategoryName, categoryName);
            CalculateGuid();
        }

        /// <summary>
        /// Setting the same parent again is a no-op, so a component is not added to the same child
        /// list twice; the child list is created on first use.
        /// </summary>
        public void SetParent(PropComponent parent)
        {
            if (Parent == parent)
                return;

            Parent = parent;
            if (null != parent)
            {
                if (null == parent.Childs)
                    parent.Childs = new List<vProp_Component>();
                parent.Childs.Add(this);
            }
        }

       

        // it is hack to transfer all group'ed properties
        private void CalculateDocGuid(string docName)
        {
            // Hashes both parts of each property key and its value. Values containing the document
            // name are hashed with that name replaced by the scene id, e.g. a path ending in
            // "Tower.rvt" is hashed as ending in "<SceneId>.rvt", so the resulting id does not
            // depend on the file name. With a parent, the low half comes from the hash mixed with
            // the parent's id bytes; otherwise the id is built from the hash alone. In both cases
            // the high half is zeroed.
            ulong hash = 0;
            foreach(var prop in Props2)
            {
                hash = vim.Hash.incLong(hash, prop.Key.Key);
                hash = vim.Hash.incLong(hash, prop.Key.Value);
                if (null != prop.Value && !string.IsNullOrEmpty(docName) && prop.Value.Contains(docName))
                    hash = vim.Hash.incLong(hash, prop.Value.Replace(docName, DocStack.CurrentScene.SceneId));
                else 
                    hash = vim.Hash.incLong(hash, prop.Value);
            }
            if (null != Parent)
            {
                data.id.lo = vim.Hash.incLong(hash, Parent.Id.ToByteArray());
            }
            else Id = vimexp.Utils.LongToGUID(hash, 0);
            data.id.hi = 0;
        }
    }

    public class RevitEvent : IDisposable, IExternalEventHandler
    {
        /// <summary>
        /// Make external event handler for given name and encapsulated action
        /// </summary>
        public RevitEvent(string name)
        {
            m_name = name;
            // The handler is this object, so Revit calls Execute on it when the raised event runs.
            m_externalEvent = ExternalEvent.Create(this);
        }

        /// <summary>
        /// Dispose event
        /// </summary>
        public void Dispose()
        {
            if (null != m_externalEvent)
            {
                m_externalEvent.Dispose();
                m_externalEvent = null;
            }
        }

        /// <summary>
        /// Execute the stored procedure
        /// </summary>
        public void Execute(UIApplication app)
        {
            if(m_exec != null)
                m_exec(app);
        }

        /// <summary>
        /// event's name
        /// </summary>
        public string GetName()
        {
            return m_name;
        }

        /// <summary>
        /// Whether event is already in queue
        /// </summary>
        public bool IsPending
        {
            // A disposed event also reports pending, so Raise rejects it as well.
            get { return (null == m_externalEvent || m_externalEvent.IsPending); }
        }

        public delegate void Exec(UIApplication app);
        /// <summary>
        /// Stores the delegate and queues the external event; Execute runs the delegate later in
        /// Revit's API context. Raising a disposed or already pending event throws inside the try
        /// and is swallowed, so the request is dropped silently and the caller gets no signal.
        /// </summary>
        public void Raise(Exec exec)
        {
            try
            {
                if(null == m_externalEvent)
                    throw new system.Exception(string.Format("RevitEvent '{0}' is disposed.", m_name));

                // Checking pending before storing the delegate keeps a queued delegate from being
                // replaced before Revit runs it.
                if (IsPending)
                    throw new system.Exception(string.Format("RevitEvent '{0}' is pending.", m_name));

                this.m_exec = exec;
                m_externalEvent.Raise();
            }
            catch (system.Exception)
            {
            }
        }


        private ExternalEvent m_externalEvent;
        string m_name;
        Exec m_exec;
    }

    static class ROOMS
    {
        /// <summary>
        /// Documents whose rooms were already exported since the last Clear; a repeat export for
        /// the same document returns immediately.
        /// </summary>
        static HashSet<Document> m_exported_docs;

        /// <summary>
        /// Null when viewId does not name a 3D view, which turns room export into a no-op.
        /// </summary>
        static View3D m_view;

        public static void Clear(Document doc, ElementId viewId)
        {
            m_exported_docs = new HashSet<Document>();
            m_view = doc.GetElement(viewId) as View3D;
        }

        /// <summary>
        /// Rooms with zero or negative area are skipped. The material linker is added to the scene
        /// before the location check, so a room without a location point still leaves a linker
        /// behind but gets no mesh object or position.
        /// </summary>
        static void CreateRoomGeometry(Autodesk.Revit.DB.Architecture.Room room)
        {
            if (room.Area <= 0)
            {
                return;
            }
            Scene scene = DocStack.CurrentScene;
            PositionComponent pc = TransformStack.GetCurrentPosition();
            MaterialLinker materialLinker = new MaterialLinker();

            vMesh mesh = vMesh.CreateRoomMesh(new MeshComponent());

            MaterialDesc mat = new MaterialDesc(1.0f);
            materialLinker.data.materials.Add(mat.Id);
            materialLinker.CalculateGuid();
            DocStack.CurrentScene.Add(materialLinker);

            DocStack.CurrentScene.m_current_elementId = room.Id;

            LocationPoint point = room.Location as LocationPoint;
            if (null == point)
            {
                return;
            }
            PropComponent prop = new PropComponent(room);
            scene.Add(prop);

            PositionComponent pos = new PositionComponent(point, pc);
            // The position comes from the room's location point relative to the current transform,
            // with rotation turned off.
            pos.flags |= PosCompData.Flags.FLAG_POS_COMP_NO_ROTATION;

            MeshObjectDesc mobj = new MeshObjectDesc(mesh.Id, materialLinker, prop.Id);
            scene.Add(mobj);

            pos.data_prop_id = prop.Id;
            pos.data_model_id = mobj.Id;
            // The position links the property and mesh object ids and is added with the room's
            // export id.
            scene.Add(pos, ExportUtils.GetExportId(DocStack.GetCurrent(), room.Id));
        }

        /// <summary>
        /// Builds the mesh from the room itself and skips it when that yields no points; the mesh
        /// is closed before being referenced. The position uses the identity transform with
        /// translation turned off and is added without an export id.
        /// </summary>
        static void CreateSpaceGeometry(Autodesk.Revit.DB.Architecture.Room room)
        {
            MaterialLinker materialLinker = new MaterialLinker();
            PositionComponent pc = TransformStack.GetCurrentPosition();
            Scene scene = DocStack.CurrentScene;

            MeshComponent mesh = new MeshComponent(room);
            if (mesh.NumPoints <= 0)
                return;
            mesh.Close();

            MaterialDesc mat = new MaterialDesc(0.5f);
            materialLinker.data.materials.Add(mat.Id);
            materialLinker.CalculateGuid();
            DocStack.CurrentScene.Add(materialLinker);

            DocStack.CurrentScene.m_current_elementId = room.Id;

            PropComponent prop = new PropComponent(room, true);
            scene.Add(prop);


            PositionComponent pos = new PositionComponent(Transform.Identity, pc, "na");
            pos.flags |= PosCompData.Flags.FLAG_POS_COMP_NO_TRANSLATION;
            
            MeshObjectDesc mobj = new MeshObjectDesc(mesh.Id, materialLinker, prop.Id);
            scene.Add(mobj);

            pos.data_prop_id = prop.Id;
            pos.data_model_id = mobj.Id;
            scene.Add(pos, null);
        }


        // NOTE: We export models only in current active document.
    public static void ExportRoomsFromCurrentDocument(ElementId viewId)
        {
            try
            {
                var doc = DocStack.GetCurrent();
                var scene = DocStack.CurrentScene;
                // The document is recorded as exported even when there is no 3D view, so a later
                // call before Clear also returns early.
                if (!m_exported_docs.Add(doc)
                    || null == m_view) // no special creation if no 3D view
                    return;

                FilteredElementCollector collector = new FilteredElementCollector(doc);
                collector.OfCategory(BuiltInCategory.OST_Rooms);
                Autodesk.Revit.DB.Architecture.Room room = null;
                // Elements of the rooms category that are not Room instances are skipped. An
                // exception logs and stops the loop, leaving the remaining rooms unexported.
                foreach(var el in collector)
                {
                    room = el as Autodesk.Revit.DB.Architecture.Room;
                    if (null != room)
                        CreateRoomGeometry(room);
                }
            }
            catch (System.Exception ex)
            { 
               Log.WriteError("ExportRoomsFromCurrentDocument", ex);
            }
        }
    }

    class RPC_OBJECT
    {
        public string FileName;
        /// <summary>
        /// -1 is the default before an object number is assigned.
        /// </summary>
        public int n_object = -1;
        public double height;
        public double width;
        public RPC_TYPE type;

        public RPC_OBJECT() { }
    }
    
    public class RPC_MATERIAL
    {
        public Guid Id = (Guid)System.Guid.Empty;
        public string Name;
        public string diffuseMAP = string.Empty;
        public string bumpMAP = string.Empty;
        public float[] diffuse = new float[3];
        public float[] specular = new float[3];
        public float transparancy;
        public bool b_alphaTest;

        public RPC_MATERIAL()
        {
            // Defaults are mid-grey diffuse and a low specular level on all three channels.
            diffuse[0] = diffuse[1] = diffuse[2] = 0.5f;
            specular[0] = specular[1] = specular[2] = 0.1f;
        }
    }
}
