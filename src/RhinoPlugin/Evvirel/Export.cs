/*
 * Walks the active Rhino document and writes each visible or selected object into the shared
 * vimexpProject.m_scene as property, material, material linker, mesh and position components,
 * followed by the document's lights. StartExport first sizes the progress bar with
 * GetCountOfObjects and then calls ExportHierarchyObject for each top-level object.
 * ExportHierarchyObject recurses into block instances, hanging their contents under a position
 * made from the instance transform. The scene must already exist when StartExport runs, and the
 * progress bar is shared with the caller, which checks its cancel flag afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using vimexp;
using vim;
using vim.Vimexp2;
using amazon.lib;
using DorviLin;

namespace Evvirel
{
    class Export
    {
        /// <summary>
        /// Counts objects first, including those nested in blocks, so the progress maximum matches
        /// the steps. A cancel returns Ok, and exceptions are logged, not returned, so the result
        /// stays Ok.
        /// </summary>
        public static ResultInfo StartExport(ExportArgs exportArgs,ProgressBar pb, VSHEETS vsheets)
        {
            var res = ResultInfo.Ok;
            try
            {
                List<RhinoObject> objToExport = null;
                // The render-appearance option is stored in a static field, so it applies to the
                // whole run and is replaced on each call.
                b_useRenderAppearence = exportArgs.export_params.render_appearance;


                // With hidden objects off and the visibility filter on, only objects shown in the
                // document are enumerated.
                ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
                settings.HiddenObjects = false;
                settings.VisibleFilter = true;

                ObjectTable to = RhinoDoc.ActiveDoc.Objects;
                // Selected objects are used only if the option is set and something is selected.
                // Otherwise all visible objects are exported.
                if (to.GetSelectedObjects(false, false).Any() && exportArgs.only_selected)
                {
                    objToExport = to.GetSelectedObjects(false, false).ToList();
                }
                else
                {
                    objToExport = to.GetObjectList(settings).ToList();
                }

                // The count is passed through every call and returned. Example: block A holding
                // plain x and block B, with B holding y and z, counts A=1, x=2, B=3, y=4, z=5,
                // giving 5.
                var count = 0;

                foreach (RhinoObject robj in objToExport)
                {
                    count = GetCountOfObjects(count, robj);
                }
               

                // The bar is reset before Begin so that a previous export's value does not carry
                // over.
                pb.Value = 0;
                pb.Maximum = count;
                pb.Begin("Start export");

                foreach (RhinoObject robj in objToExport)
                {
                    // Top-level objects have no parent and no fallback name, so an unnamed one is
                    // labelled "NoName" by PropComponent.
                    var tmp_res = ExportHierarchyObject(robj, null, null,pb);
                    if (tmp_res == RetFlags.Cancelled)
                    {
                        // Ok is returned even on cancel, and lights are skipped. The caller sees
                        // the cancel through the progress bar's isCanceled flag.
                        Log.Write("Export of the scene was aborted.");
                        return ResultInfo.Ok;
                    }
                }

                foreach (LightObject l in RhinoDoc.ActiveDoc.Lights)
                {
                    Lights.ExportLightObject(l);
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, so res is still Ok when it is returned.
                Log.Write(string.Format("Exception occurred during Rhino export: {0}", ex.ToString()));
            }
            return res;
        }

        /// <summary>
        /// Each call takes one progress step, matching GetCountOfObjects. A definition already in
        /// m_definitions is not walked again, so those steps are skipped and the bar can stop short
        /// of its maximum.
        /// </summary>
        private static RetFlags ExportHierarchyObject(RhinoObject robj, PosComponent parent, String def_name, ProgressBar pb)
        {
            if (pb.isCanceled == true)
                return RetFlags.Cancelled;

            // The step label uses the object name, or the object type when the name is empty.
            pb.PerformStep(string.Format("Export of {0}", string.IsNullOrEmpty(robj.Name) ? robj.ObjectType.ToString() : robj.Name));
            if (robj is InstanceObject)
            {
                vimexp.Guid id = vimexp.Guid.NewGuid();
                InstanceObject iobj = robj as InstanceObject;
                InstanceDefinition idef = iobj.InstanceDefinition;
                // The block's name becomes the fallback name for every object inside it, nested
                // blocks replacing it with their own.
                def_name = idef.Name;                

                // The instance position is created and added before its contents, so that their
                // SetParent calls attach them to it.
                var un_pos = new PosComponent(iobj.InstanceXform, parent, robj.Id.ToString());
                vimexpProject.m_scene.Add(un_pos);

                // When the definition Id is found, its stored position's children are moved under
                // this instance and nothing is walked again.
                if (vimexpProject.m_scene.m_definitions.TryGetValue(idef.Id, out id))
                {
                    vPos_component pos = vimexpProject.m_scene.GetPos(id);
                    var ppos = pos as PosComponent;
                    if (pos.Childs != null)
                    {
                        foreach (PosComponent p in pos.Childs)
                        { 
                            p.Parent = un_pos; 
                        }
                    }
                    un_pos.Childs = pos.Childs;

                    return RetFlags.Ok;
                }

                foreach (var obj in idef.GetObjects())
                {
                    // The return value is ignored, so a cancel inside a block only stops its
                    // remaining children one by one.
                    ExportHierarchyObject(obj, un_pos, def_name, pb);
                }                
            }
            else
            {
                // Every non-block object gets a property component, even if no mesh is produced
                // for it later.
                var prop = new PropComponent(robj, def_name);
                vimexpProject.m_scene.Add(prop);

                // The position is the origin with an identity rotation, and it is linked to the
                // properties by their Id.
                var pos = new PosComponent(new Point3d(), parent, robj.Id.ToString());
                pos.data_prop_id = prop.Id;

                MaterialDesc mtl = null;
                // In Rendered mode the render material is preferred, with the object material used
                // when no diffuse is found, then the layer. Otherwise the material source chooses
                // between layer and object.
                if ((ViewPoints.m_display_mode != null) && (ViewPoints.m_display_mode.EnglishName == "Rendered"))
                {
                    if (robj.RenderMaterial != null)
                    {
                        mtl = new MaterialDesc(robj.RenderMaterial);
                        if (!mtl.b_diffuse_found)
                            mtl = new MaterialDesc(robj.GetMaterial(true));
                    }
                    else if (robj.GetMaterial(true) != null)
                    {
                        mtl = new MaterialDesc(robj.GetMaterial(true));
                    }
                    else
                    {
                        // The layer is looked up by the object's layer index.
                        Layer layer = RhinoDoc.ActiveDoc.Layers[robj.Attributes.LayerIndex];
                        if (layer.RenderMaterial != null)
                            mtl = new MaterialDesc(layer.RenderMaterial);
                        else mtl = new MaterialDesc(layer);
                    }
                }
                else
                {
                    Layer layer = RhinoDoc.ActiveDoc.Layers[robj.Attributes.LayerIndex];
                    if (robj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer && layer != null)
                    {
                        if (layer.RenderMaterial != null)
                            mtl = new MaterialDesc(layer.RenderMaterial);
                        else
                            mtl = new MaterialDesc(layer);
                    }
                    else
                    {
                        mtl = new MaterialDesc(robj.GetMaterial(true));
                    }
                }

                // The material goes into the scene first, then a linker that lists only this
                // material's Id.
                vimexpProject.m_scene.Add(mtl);
                MaterialLinker mtll = new MaterialLinker();
                mtll.data.materials.Add(mtl.Id);
                mtll.CalculateGuid();

                vimexpProject.m_scene.Add(mtll);

                var rmesh = new MeshComponent();

                // Create returns false for null or unsupported geometry, for example a curve. Such
                // an object keeps its property and position but gets no data_model_id and no
                // bounding box point.
                if(rmesh.Create(robj.Geometry))
                {
                    vimexpProject.m_scene.Add(rmesh);

                    MeshObjectDesc mod = new MeshObjectDesc(rmesh.Id, mtll.Id, prop.Id);
                    vimexpProject.m_scene.Add(mod);
                    pos.data_model_id = mod.Id;

                    // The bounding box point is added only for a mesh that was created.
                    vimexpProject.m_scene.AddBBoxPoint(rmesh, pos);
                }

                // The position is added last, after its model id has been set when there is one.
                vimexpProject.m_scene.Add(pos);
            }
            return RetFlags.Ok;
        }

        /// <summary>
        /// Counts the object itself plus everything inside it, recursively through nested block
        /// definitions.
        /// </summary>
        private static int GetCountOfObjects(int count, RhinoObject robj)
        {
            // The object counts one step for itself, and its block contents are added after it.
            count++;
            if (robj is InstanceObject)
            {
                foreach (var obj in (robj as InstanceObject).InstanceDefinition.GetObjects())
                {
                    count = GetCountOfObjects(count, obj);
                }
            }
            return count;
        }

        /// <summary>
        /// Defaults to true until StartExport overwrites it from the export parameters.
        /// </summary>
        public static bool b_useRenderAppearence = true;
    }
}
