/*
 * Builds the 3D scene for the active Inventor document by walking its geometry and adding
 * property, mesh, material, model and position records to VimexpProject.m_current_scene. Start
 * sizes the shared progress bar from the count of referenced documents, adds a root property for
 * the document, and then picks an export method by document type. Assemblies recurse through
 * component occurrences and their sub-occurrences, and parts loop over their surface bodies. Both
 * paths end in ExportSurfaceBody, which turns one body into a mesh placed under a parent position.
 * The progress bar is stepped once per surface body, and a cancel seen during the assembly walk
 * stops the recursion.
 */
using System;
using Inventor;
using vim.Vimexp2;
using amazon.lib;

namespace Evvirel
{
    class Export3d
    {
        ApplicationAddInSite    m_appSite;
        /// <summary>
        /// Read only in Start, to check whether sheets are exported as well.
        /// </summary>
        vim.ExportArgs  m_export_args;
        /// <summary>
        /// Owned by the caller; Start sets its Maximum, and PerformStep advances it per body and
        /// returns true when a cancel is requested.
        /// </summary>
        ProgressBar             m_pb;

        ResultInfo ExportAssemblyDocument(AssemblyDocument assDoc, Property doc_Property)
        {
            ResultInfo res = ResultInfo.Ok;
            // project default coordinates
            Position root = new Position(null);
            // The root position carries Inventor's default coordinate system and is the parent
            // position passed to every occurrence, nested ones included.
            root.SetDefaultInventorCoordinateSystem(m_appSite);
            VimexpProject.m_current_scene.Add(root);
            foreach (object obj_def in assDoc.ComponentDefinitions)
            {
                foreach (ComponentOccurrence co in ((ComponentDefinition)obj_def).Occurrences)
                {
                    // A false result means a cancel was seen inside an occurrence; it ends the
                    // whole walk and the method returns Ok.
                    if (!ExportComponentOccurrence(co, doc_Property, root))
                    {
                        return ResultInfo.Ok;
                    }
                }
            }


            return res;
        }
        /// <summary>
        /// Records one occurrence as a Property under its parent, exports its surface bodies, then
        /// recurses into sub-occurrences with the new property as parent. It returns false as soon
        /// as a progress step reports a cancel, and every caller up the recursion then returns
        /// false in turn.
        /// </summary>
        private bool ExportComponentOccurrence(ComponentOccurrence co, Property parent, Position parent_pos, MaterialDesc mat_parent = null)
        {
            Property prop = new Property(co, parent);
            VimexpProject.m_current_scene.Add(prop);

            // The material chosen at the outermost occurrence is handed down to all
            // sub-occurrences, so nested bodies use that appearance; only a call with no
            // mat_parent reads co.Appearance.
            MaterialDesc mat = null != mat_parent ? mat_parent : new MaterialDesc(co.Appearance);

            foreach (SurfaceBody sbody in co.SurfaceBodies)
            {
                ExportSurfaceBody(sbody, prop, mat, parent_pos);
                // The step comes after the body is exported, so the current body is still added
                // when the cancel is reported.
                if (m_pb.PerformStep(String.Format("Export: {0}", co._DisplayName)))
                {
                    return false;
                }
            }

            foreach (ComponentOccurrence subo in co.SubOccurrences)
            {
                // parent_pos is passed unchanged, so bodies of nested occurrences hang directly
                // from the caller's position, not from a per-occurrence one.
                if (!ExportComponentOccurrence(subo, prop, parent_pos, mat))
                {
                    return false;
                }
            }

            return true;
        }

        ResultInfo ExportDrawingDocument(DrawingDocument drawDoc, Property doc_Property)
        {
            return ResultInfo.Ok;
        }


        public Export3d(ApplicationAddInSite appSite, vim.ExportArgs export_args, ProgressBar pb)
        {
            m_appSite = appSite;
            m_export_args = export_args;
            m_pb = pb;
        }

        public ResultInfo Start()
        {
            ResultInfo     res = ResultInfo.Ok;
            try 
            {
                m_pb.Value = 0;
                m_pb.Begin("Defining 3d elements count in the model");
                // Maximum is the number of documents the active one references, e.g. 10; if
                // counting throws it is 0, and PerformStep then reports fraction 0.
                m_pb.Maximum = Get3d_elements_count(m_appSite.Application.ActiveDocument);
                if (m_export_args.export_params.sheets) 
                {
                    // With sheets also exported the maximum grows by 30 percent, truncated: 10
                    // becomes 13, so the 3D steps alone fill about 10/13, roughly 0.77, of the
                    // bar.
                    m_pb.Maximum = (int)(m_pb.Maximum * 1.3);
                }
                m_pb.SetInfo("Start Export");
                // The document-level property goes into the scene first and is the parent property
                // of every occurrence or body exported below.
                Property doc_prop = new Property((Document)m_appSite.Application.ActiveDocument);
                VimexpProject.m_current_scene.Add(doc_prop);
                // Any other document type falls through with res still Ok and only the document
                // property exported.
                if(m_appSite.Application.ActiveDocument is PartDocument)
                {
                    res = ExportPartDocument(m_appSite.Application.ActiveDocument as PartDocument, doc_prop);
                }
                else if (m_appSite.Application.ActiveDocument is AssemblyDocument)
                {
                    res = ExportAssemblyDocument(m_appSite.Application.ActiveDocument as AssemblyDocument, doc_prop);
                }
                else if (m_appSite.Application.ActiveDocument is Inventor.DrawingDocument)
                {
                    res = ExportDrawingDocument(m_appSite.Application.ActiveDocument as DrawingDocument, doc_prop);
                }
            }
            catch (Exception ex)
            {
                // An exception fails the export, so the caller deletes the partial file.
                Log.Write("During Export3d exception ocurred: ", ex.ToString());
                res = new ResultInfo(Result.Error, "Export 3D: exception: " + ex.Message, ex);
            }
            return res;
        }

        int Get3d_elements_count(Document doc)
        {
            int count = 0;
            try 
            {
                // Only referenced documents are counted, not bodies, so the maximum need not match
                // the number of PerformStep calls; on an exception the count stays 0 and the error
                // is only logged.
                count += doc.AllReferencedDocuments.Count;
            }
            catch (Exception ex)
            {
                Log.Write("During Get3d_elements_count exception ocurred: ", ex.ToString());
            }
            return count;
        }

        ResultInfo ExportPartDocument(PartDocument partDoc, Property doc_Property)
        {
            ResultInfo     res = ResultInfo.Ok;
            // project default coordinates
            Position   sc_lcs = new Position(null);
            sc_lcs.SetDefaultInventorCoordinateSystem(m_appSite);
            VimexpProject.m_current_scene.Add(sc_lcs);
            foreach (object obj_def in partDoc.ComponentDefinitions)
            {
                foreach (SurfaceBody sbody in ((ComponentDefinition)obj_def).SurfaceBodies)
                {
                    m_pb.PerformStep(String.Format("Export: {0}", partDoc.DisplayName));
                    // A null material makes ExportSurfaceBody take the body's own appearance.
                    ExportSurfaceBody(sbody, doc_Property, null, sc_lcs);
                }
            }

            return res;
        }

        /// <summary>
        /// Turns one surface body into a mesh object placed under parent_pos and linked to
        /// parent_prop. If the mesh is not valid, nothing reaches the scene and the body is skipped
        /// without any error.
        /// </summary>
        void ExportSurfaceBody(SurfaceBody sbody, Property parent_prop, MaterialDesc mat, Position parent_pos)
        {
            if (null == mat)
            {
                mat = new MaterialDesc(sbody.Appearance);
            }


            Position pos_sb = new Position(parent_pos);
            Mesh mesh = new Mesh(sbody, mat.Id);
            if (mesh.isValid)
            {

                // The mesh and its new position extend the scene bounding box before the records
                // are added.
                VimexpProject.m_current_scene.AddBBoxPoint(mesh, pos_sb);
                MeshObjectDesc model = new MeshObjectDesc(mesh.Id, mesh.m_mat_linker_Id, parent_prop.Id);
                // The position links the placed body to its model record and to the owning
                // property by id.
                pos_sb.data_model_id = model.Id;
                pos_sb.data_prop_id = parent_prop.Id;

                VimexpProject.m_current_scene.Add(mesh);
                VimexpProject.m_current_scene.Add(mat);
                VimexpProject.m_current_scene.Add(model);
                VimexpProject.m_current_scene.Add(pos_sb);
            }
        }


    }
}
