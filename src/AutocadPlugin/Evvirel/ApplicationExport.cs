/*
 * Turns the active drawing into scene data. Export.Start walks either the pick-first selection or
 * every object in model space and hands each entity to EntityExport, which adds property,
 * position, light and mesh records to vimexpProject.m_current_scene. PropComponent builds the
 * property record for layers, entities, block references, lights, point clouds and named groups,
 * storing every key, group and value through the scene's shared string store. Layers.CreateList
 * must run before the entity loop, and Layers.IsHiding reads layers through the scene's current
 * transaction, which Start sets first. Drawing calls that emit geometry are wrapped in
 * TransformStack push/pop pairs.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;




#endregion

namespace Evvirel
{

    partial class PropComponent : vim.Vimexp2.vProp_Component
    {
      
      /// <summary>
      /// Defaults to empty and nothing here assigns it; Layers.CreateList copies it onto each
      /// layer's position component.
      /// </summary>
      public string authoring_tool_id = String.Empty;
      public vimexp.ObjectDesc.ObjectType m_ObjectType = vimexp.ObjectDesc.ObjectType.OT_MeshObject;
      /// <summary>
      /// Layer record: only the layer name is stored, with no group.
      /// </summary>
      public PropComponent(Autodesk.AutoCAD.DatabaseServices.LayerTableRecord layer)
      {
        AddProperty(vim.Constants.Name, layer.Name);
        CalculateGuid();
      }
      /// <summary>
      /// Named group node: it links to the parent first, so the parent's child list holds it, then
      /// stores the name under the given group.
      /// </summary>
      public PropComponent(string name, string group, PropComponent _parent)
      {
        SetParent(_parent);
        AddProperty(vim.Constants.Name, name, group);
        CalculateGuid();
      }

      /// <summary>
      /// Point cloud record: Name and Document both take the file name without extension, so
      /// "scans/site.rcp" gives "site". PointCloudSource is added only when it is non-empty.
      /// </summary>
      public PropComponent(string pc_filePath, string pointCloudSource)
      {
        string objName = System.IO.Path.GetFileNameWithoutExtension(pc_filePath); 

        AddProperty("Name", objName);
        AddProperty("Document", objName);

        if (!String.IsNullOrEmpty(pointCloudSource))
          AddProperty("PointCloudSource", pointCloudSource);

        string group = "Project Information";
        // Any exception from adding the source path is swallowed, so the component still gets its
        // Guid.
        try
        {
          AddProperty("Project source path", pc_filePath, group);
        }
        catch (Exception ) { }
        // CalculateGuid runs last in every constructor, after the properties are set.
        CalculateGuid();
      }

      /// <summary>
      /// If the parent is already set, the method returns early, so a child is never added twice to
      /// the same list. The child list is created on first use, and a null parent only clears the
      /// link.
      /// </summary>
      public void SetParent(PropComponent parent)
      {
        if (Parent == parent) return;
        Parent = parent;
        if (parent != null)
        {
          if (parent.Childs == null)
            parent.Childs = new List<vim.Vimexp2.vProp_Component>();
          parent.Childs.Add(this);
        }
      }
      

      /// <summary>
      /// Reads the AEC property sets on the entity in two passes inside its own transaction. The
      /// first pass collects every property definition of each set definition in use, with null
      /// values. The second pass fills in the values from the attached property sets. Properties
      /// are added only after the transaction ends. A property named CodeName replaces the Name
      /// property in the null group instead of joining its set's group. Any exception is logged and
      /// drops everything not yet added.
      /// </summary>
      void GatherAutoCADProprtySet(Entity ent)
      {
        try
        {
          Dictionary<string /*psDefName*/, Dictionary<string /*propDefName*/, string /*propValue*/>> psToPropVal = new Dictionary<string, Dictionary<string, string>>();
          using (Transaction tr = ent.Database.TransactionManager.StartTransaction())
          {
            // Create a dictonary of the PropertyDefinitions (key) and the PropertySetDefinitions (key)

            ObjectIdCollection psDefIds = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySetDefinitionsUsed(ent);
            foreach (ObjectId nId in psDefIds)
            {

              Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition psDef = tr.GetObject(nId, OpenMode.ForRead) as Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition;
              if (psDef != null)
              {
                Dictionary<string, string> propDefNameToPropVal = new Dictionary<string, string>();
                // A second definition with the same name makes Add throw, which the outer catch
                // logs before any property has been added.
                psToPropVal.Add(psDef.Name, propDefNameToPropVal);
                foreach (Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition propDef in psDef.Definitions)
                {
                  // Values start as null, so a defined property with no value in any set is still
                  // added.
                  propDefNameToPropVal.Add(propDef.Name, null);
                }
              }
            }

            psDefIds = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySets(ent);
            foreach (ObjectId nId in psDefIds)
            {
              Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset = tr.GetObject(nId, OpenMode.ForRead) as Autodesk.Aec.PropertyData.DatabaseServices.PropertySet;
              if (pset != null)
              {
                Dictionary<string, string> propDefNameToPropVal = null;
                // Only sets whose definition was collected in the first pass are read.
                if (psToPropVal.TryGetValue(pset.PropertySetDefinitionName, out propDefNameToPropVal))
                {
                  for (int n = 0; n < propDefNameToPropVal.Count; n++)
                  {
                    string propDefName = propDefNameToPropVal.Keys.ElementAt(n);
                    int propId = pset.PropertyNameToId(propDefName);

                    // If reading or converting one property fails, its value stays null and the
                    // loop moves on to the next property.
                    try
                    {
                      if (pset.GetAt(propId) != null)
                        propDefNameToPropVal[propDefName] = pset.GetAt(propId).ToString();
                    }
                    catch (Exception ) { }
                  }
                }
              }
            }
          }

          foreach (KeyValuePair<string, Dictionary<string, string>> propSetEntry in psToPropVal)
          {
            string psDefName = propSetEntry.Key;
            foreach (KeyValuePair<string, string> propDefNameToPropVal in propSetEntry.Value)
            {
              // CodeName overrides the name: AddPropertyForce removes any existing Name entry in
              // the null group before adding this value.
              if (propDefNameToPropVal.Key == "CodeName")
                AddPropertyForce("Name", propDefNameToPropVal.Value, null);
              else
                AddProperty(propDefNameToPropVal.Key, propDefNameToPropVal.Value, psDefName);
            }
          }
        }
        catch (System.Exception ex)
        {
          amazon.lib.Log.Write("Exception occured in GatherAutoCADProprtySet: {0}", ex.ToString());
        }
      }

      /// <summary>
      /// Gives Civil 3D objects their own Name and returns true only in that case, which tells the
      /// entity constructor to skip deriving a name. A non-Civil entity or an exception returns
      /// false.
      /// </summary>
      bool AddCivilProps(Entity ent)
      {
        try
        {
          Autodesk.Civil.DatabaseServices.Entity civilEnt = ent as Autodesk.Civil.DatabaseServices.Entity;
          if (civilEnt != null)
          {
            AddProperty(vim.Constants.Name, civilEnt.Name);
            return true;
          }
        }
        catch (System.Exception ex)
        {
          amazon.lib.Log.Write("During AddCivilProps Exception occured: {0}", ex.ToString());
        }
        return false;
      }


      /// <summary>
      /// Generic entity record. Fabrication properties come first, then the name: the Civil name
      /// when available, otherwise the short type name for model space entities or the block name
      /// elsewhere. The DXF class name, the handle and the layer follow; the layer is stored twice,
      /// as family name and as Layer.
      /// </summary>
      public PropComponent(Entity ent)
      {
        AddFabricationProperies(ent);
        bool bNeedParseName = true;

        string str = Autodesk.AutoCAD.ApplicationServices.Application.InfoCenter.SubAwareClientInfo;
        if (Utils.IsCivil3DApp())
        {
          bNeedParseName = !AddCivilProps(ent);
        }

        if (ent.BlockName == "*Model_Space" && bNeedParseName)
        {

          // Keeps the last segment of the full type name, so
          // Autodesk.AutoCAD.DatabaseServices.Line becomes Line.
          char[] delimiters = new char[] { '.' };
          string[] parts = ent.GetType().ToString().Split(delimiters);
          AddProperty(vim.Constants.Name, parts[parts.Length - 1]);
        }
        else if(bNeedParseName)
          AddProperty(vim.Constants.Name, ent.BlockName);

        AddProperty(vim.Constants.CategoryName, ent.ObjectId.ObjectClass.DxfName);
        AddProperty(vim.Constants.Id, ent.Id.Handle.ToString());
        AddProperty(vim.Constants.FamilyName, ent.Layer);
        AddProperty("Layer", ent.Layer);
        CalculateGuid();
      }
      public PropComponent(BlockReference br)
      {
        // Property set values are gathered first, then the block name and handle are added.
        GatherAutoCADProprtySet(br);
        AddProperty(vim.Constants.Name, br.Name);
        AddProperty(vim.Constants.Id, br.Id.Handle.ToString());
        CalculateGuid();
      }

      public PropComponent(Light aLight)
      {
        AddProperty(vim.Constants.Name, aLight.Name);
        
        // Invariant culture keeps the decimal separator the same whatever the user's locale.
        AddProperty(vim.Constants.FBXColorTemperature, aLight.LampColorTemp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        CalculateGuid();
      }

      /// <summary>
      /// Both overloads write through the current scene's shared string store; this two-argument
      /// form passes a null group.
      /// </summary>
      public bool AddProperty(string s_key, string s_value)
      {
        return AddProperty(vimexpProject.m_current_scene.m_StringsStore, s_key, s_value, null);
      }
      public bool AddProperty(string s_key, string s_value, string s_group)
      {
        return AddProperty(vimexpProject.m_current_scene.m_StringsStore, s_key, s_value, s_group);
      }
      /// <summary>
      /// Stores a property even when the key already exists. Group, key and value go into the
      /// string store, the group and key hashes are combined into the dictionary key, and any entry
      /// under that key is removed before the new one is added.
      /// </summary>
      public bool AddPropertyForce(string s_key, string s_value, string s_group)
      {
        uint i_groupKeyHash = uint.MaxValue;
        uint i_keyHash = uint.MaxValue;
        uint i_valueHash = uint.MaxValue;

        i_groupKeyHash = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_group, false);
        i_keyHash = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_key, false);
        i_valueHash = vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(s_value, true);
        uint new_i_keyHash = vim.Hash.incInt(i_groupKeyHash, (int)i_keyHash);

        if (Props.ContainsKey(new_i_keyHash))
          Props.Remove(new_i_keyHash);
        Props.Add(new_i_keyHash, new vim.Vimexp2.GroupKeyValue(i_groupKeyHash, i_keyHash, i_valueHash));
        return true;
      }
    }

    class Export
    {
      /// <summary>
      /// Exports the pick-first selection if there is one, otherwise every object in model space,
      /// inside one transaction that also becomes the scene's current transaction. The selection
      /// path stops at the first cancellation and returns true. The model space path returns false
      /// on cancellation, logs and skips entities that throw, and returns true when it finishes.
      /// </summary>
      public static bool Start(vim.ExportArgs export_args, VSHEETS vsheets, ProgressBar exportProgress)
      {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        Editor ed = doc.Editor;

        PromptSelectionResult acSSPrompt;
        acSSPrompt = ed.SelectImplied();

        // Layer records must exist before any entity is exported; CreateList opens its own
        // transaction for this.
        Layers.CreateList();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
          // Layers.IsHiding reads layers through this transaction, so it must be set before either
          // loop.
          vimexpProject.m_current_scene.current_transaction = tr;
          ViewTableRecord acView = doc.Editor.GetCurrentView();

          BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
          BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

          if (acSSPrompt.Status == PromptStatus.OK)
          {
            ObjectId[] acIdArray = acSSPrompt.Value.GetObjectIds();
            
            exportProgress.Maximum = acSSPrompt.Value.Count;
            exportProgress.Value = 0;
            

            foreach (ObjectId id in acIdArray)
            {
              if(EntityExport(id, tr, exportProgress))
                return true;
            }
          }
          else
          {
            // search only model space
            exportProgress.Maximum = 0;
            // Counts the model space entries first, so the progress bar has its maximum before the
            // export loop starts.
            foreach (ObjectId id in btr)
              exportProgress.Maximum++;
            foreach (ObjectId id in btr)
            {
              try
              {
                if (EntityExport(id, tr, exportProgress))
                  return false;
              }
              catch (System.Exception ex) { System.Diagnostics.Trace.TraceError(string.Format("Export entity exception: {0}, stack: {1}", ex.Message, ex.StackTrace)); }
            }
          }
        }
        return true;
      }

      /// <summary>
      /// Exports one entity and returns true when the user has cancelled. A light becomes a
      /// property record, a light component, a mesh descriptor and a position, linked by their ids;
      /// distant lights are skipped. Other entities are skipped when their layer is off or hidden
      /// and are otherwise exported by type. Only visible non-light entities advance the progress
      /// bar.
      /// </summary>
      public static bool EntityExport(ObjectId id, Transaction tr, ProgressBar exportProgress)
      {
        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;

        amazon.lib.Log.Write("Entity: {0}, id: {1}", ent.GetType().ToString(), ent.Handle.Value.ToString());

        Autodesk.AutoCAD.Colors.Color myColor = null;
        if (ent is Autodesk.AutoCAD.DatabaseServices.Light)
        {
          Autodesk.AutoCAD.DatabaseServices.Light aLight = ent as Autodesk.AutoCAD.DatabaseServices.Light;
          if (aLight.LightType == Autodesk.AutoCAD.GraphicsInterface.DrawableType.DistantLight) return false;

          PropComponent prop_lg = new PropComponent(aLight);
          vimexpProject.m_current_scene.Add(prop_lg);

          Component_position pos_lg = new Component_position(aLight);

          Light_Component comp_lg = new Light_Component(aLight);
          vimexpProject.m_current_scene.Add(comp_lg);

          // The light's mesh descriptor carries no geometry ids, only the property id and the
          // light component.
          MeshObjectDesc mod_desc_lg = new MeshObjectDesc(Guid.Empty, Guid.Empty, prop_lg.Id, null);
          mod_desc_lg.data.components.Add(comp_lg.Id);
          vimexpProject.m_current_scene.Add(mod_desc_lg);

          // Links the position to the mesh descriptor and the property record before the position
          // is added to the scene.
          pos_lg.data_model_id = mod_desc_lg.Id;
          pos_lg.data_prop_id = prop_lg.Id;
          vimexpProject.m_current_scene.Add(pos_lg);

          vimexpProject.m_current_scene.AddBBoxPoint(null, pos_lg);
        }
        else
        {
          // By-layer colour is looked up through the layer; other entities use their own colour.
          if (ent.EntityColor.IsByLayer)
            myColor = Utils.GetColorByLayer(ent, null);
          else
            myColor = ent.Color;

          if (Layers.IsHiding(ent)) return false;
            
          // Curves other than Geo objects, polylines, lines, arcs and circles are first drawn
          // through a viewport draw here, and they still reach the ExportCurve branch below.
          if (ent is Autodesk.AutoCAD.DatabaseServices.Curve
            && !(ent is Autodesk.Aec.DatabaseServices.Geo) && !(ent is Autodesk.AutoCAD.DatabaseServices.Polyline)
            && !(ent is Autodesk.AutoCAD.DatabaseServices.Line) && !(ent is Autodesk.AutoCAD.DatabaseServices.Arc) && !(ent is Autodesk.AutoCAD.DatabaseServices.Circle))
          {
            // The push is paired with a pop in finally, so the transform stack stays balanced even
            // when drawing throws.
            Component_position pos = TransformStack.PushTransform(Matrix3d.Identity, ent.LayerId);
            try
            {
              vimexpProject.m_current_scene.Add(pos);
              ent.ViewportDraw(new EvvirelViewportDraw(myColor, ent, null, tr, null));
            }
            finally
            {
              TransformStack.PopTransform();
            }
          }

          if (ent is Autodesk.AutoCAD.DatabaseServices.PointCloudEx)
          {
            Autodesk.AutoCAD.DatabaseServices.PointCloudEx pointcloudEx = ent as Autodesk.AutoCAD.DatabaseServices.PointCloudEx;
            // The point cloud is read together with its definition object and then meshed.
            Autodesk.AutoCAD.DatabaseServices.PointCloudDefEx pointcloudDefEx = tr.GetObject(pointcloudEx.PointCloudDefExId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.PointCloudDefEx;
            RPointCloud rpc = new RPointCloud(pointcloudEx, pointcloudDefEx);
            rpc.CreateMesh();
          }
          else if (ent is Autodesk.AutoCAD.DatabaseServices.Curve)
          {
            Utils.ExportCurve(ent as Autodesk.AutoCAD.DatabaseServices.Curve, myColor);
          }
          else if (ent is Autodesk.AutoCAD.DatabaseServices.BlockReference)
          {
            Autodesk.AutoCAD.DatabaseServices.BlockReference block = ent as Autodesk.AutoCAD.DatabaseServices.BlockReference;
            // Block references are drawn inside their own pushed transform, which is popped in
            // finally.
            Component_position transform_pos = TransformStack.PushTransform(Matrix3d.Identity, ent.LayerId);
            try
            {
              vimexpProject.m_current_scene.Add(transform_pos);
              int i_nb_meshes = vimexpProject.m_current_scene.m_meshes.Count;
              ent.WorldDraw(new EvvirelWorldDraw(myColor, ent, null, null));
            }
            finally
            {
              TransformStack.PopTransform();
            }
          }
          else if (ent is Autodesk.AutoCAD.DatabaseServices.Solid3d)
            Utils.ExportSolid(ent, myColor, null);
          else
          {
            Utils.ExportImpEntity(ent, myColor, tr);
          }

          // Advances the progress bar, labelled with the DXF class name, and reports whether the
          // user cancelled.
          exportProgress.PerformStep(ent.ObjectId.ObjectClass.DxfName);
          return exportProgress.isCanceled;
        }
        // Lights, skipped entities and hidden entities all reach a false return, so they never
        // cancel the export.
        return false;
      }
    }

    class Layers
    {
      /// <summary>
      /// Maps each layer id to its position component; CreateList fills it.
      /// </summary>
      static Dictionary<ObjectId, Component_position> m_layers = null;

      /// <summary>
      /// Creates one property record and one identity position component per layer, adds both to
      /// the scene, and indexes the position by layer id. Calling it again replaces the whole map.
      /// </summary>
      public static void CreateList()
      {
        m_layers = new Dictionary<ObjectId, Component_position>();

        // To use LayerTable needs to be in namespace - Autodesk.AutoCAD.DatabaseServices
        Autodesk.AutoCAD.DatabaseServices.LayerTableRecord item;
        Database db = Application.DocumentManager.MdiActiveDocument.Database;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
          LayerTable layerTbl = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
          foreach (ObjectId layerID in layerTbl)
          {
            item = tr.GetObject(layerID, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
            PropComponent prop = new PropComponent(item);
            vimexpProject.m_current_scene.Add(prop);

            Component_position pos = new Component_position(Matrix3d.Identity, null);
            pos.data_prop_id = prop.Id;
            pos.data_authoring_tool_id = prop.authoring_tool_id;
            vimexpProject.m_current_scene.Add(pos);
            m_layers.Add(item.Id, pos);
          }
        }
      }
      /// <summary>
      /// The dictionary indexer throws KeyNotFoundException for a layer that the last CreateList
      /// did not see.
      /// </summary>
      public static Component_position GetComponent_Position(ObjectId id)
      {
        return m_layers[id];
      }
      /// <summary>
      /// Returns true when the entity's layer is off or hidden. It needs the scene's current
      /// transaction, which Export.Start sets.
      /// </summary>
      public static bool IsHiding(Entity ent)
      {
        Autodesk.AutoCAD.DatabaseServices.LayerTableRecord layer = vimexpProject.m_current_scene.current_transaction.GetObject(ent.LayerId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
        if (layer.IsOff || layer.IsHidden)
          return true;
        else
          return false;
      }
    }

  }
