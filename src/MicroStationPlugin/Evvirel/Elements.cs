/*
 * Turns a MicroStation element's graphics into one triangle mesh for export. The platform drives
 * ElementProcessor through its Announce and Process callbacks: display parameters and material
 * symbology settle m_mat, and a transform announcement sets m_pos and the transform applied to
 * every vertex. ProcessFacets then appends each facet set as a surface of m_mesh. Close must come
 * last: it finishes the mesh, registers it with the current scene's bounding box and reads m_pos,
 * so a transform must already have been announced whenever facets arrived. PropComponent collects
 * document-level properties for a model and links components into a parent/child tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim.Vimexp2;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using amazon.lib;
using Bentley.MstnPlatformNET;
using DorviLin;

namespace Evvirel
{
    class ElementProcessor : ElementGraphicsProcessor
    {
        double m_level_transparency;
        public Mesh m_mesh { get; private set; }
        public Position m_pos { get; private set; }
        public PropComponent m_prop { get; private set; }
        public MaterialDesc m_mat { get; private set; }
        private Element m_element;
        private DTransform3d m_transform;
        public int m_part;

        private int _surfaces_num;

        public ElementProcessor(Element element,
            PropComponent prop
            )
        {
            m_element = element;
            m_mesh = new Mesh();
            m_prop = prop;
            // The material starts from the element alone; AnnounceElementMatSymbology may replace
            // it later.
            m_mat = new MaterialDesc(element);
            m_part = 0;
        }

        public override void AnnounceElementDisplayParameters(ElementDisplayParameters displayParams)
        {
            base.AnnounceElementDisplayParameters(displayParams);

            // Looks up the level in the element's file by the level id in displayParams; when no
            // level is found the material is left unchanged.
            LevelHandle lh = ((LevelCache)(m_element.DgnModel as DgnModelRef).GetFileLevelCache()).GetLevel(displayParams.Level, false);
            if(lh !=null)
            {
                if (m_mat != null)
                {
                    // A transparency of exactly zero is taken as unset, so the level transparency
                    // fills it; a material that really is opaque also gets the level value.
                    // CalculateId is called again so the id is derived after the change.
                    if (m_mat.data.transparency == 0f) //For case when m_mat was not read from ElementMatSymbology, e.g. in AnnounceElementMatSymbology(ElementMatSymbology matSymb)
                    {
                        m_mat.data.transparency = (float)lh.Transparency;
                        m_mat.CalculateId();
                    }
                }
            }
        }

        public override void AnnounceIdentityTransform()
        {
            // Both transform callbacks create a fresh Position keyed by the component's Id; here
            // vertices keep their coordinates apart from the unit and axis conversion.
            m_pos = new Position(m_prop.Id);
            m_transform = DTransform3d.Identity;
        }

        public override FacetOptions GetFacetOptions()
        {
            FacetOptions facetOptions = new FacetOptions();
            facetOptions.SetDefaults();

            // Returns a new options object, not facetOptions. MaxPerFace and
            // CurvedSurfaceMaxPerFace of 3 request triangles, which AddPointsIntoMesh expects;
            // normals and UV parameters are not requested.
            return new FacetOptions()
            {
                VertexColorsRequired = true, //For mats->color const.
                    NormalsRequired = false,
                    MaxPerFace = 3,//1 - Set if we want to export each face with control point separately
                CurvedSurfaceMaxPerFace = 3,
                    ParamsRequired = false //For mat->UV_Map
        };
        }

        public override void AnnounceElementMatSymbology(ElementMatSymbology matSymb)
        {
            base.AnnounceElementMatSymbology(matSymb);
            m_mat = new MaterialDesc(matSymb, m_element);
        }

        public override void AnnounceTransform(DTransform3d trans)  
        {
            m_pos = new Position(m_prop.Id);
            m_transform = trans;
        }
        /// <summary>
        /// Accepting facets here and refusing bodies in ProcessAsBody routes geometry to
        /// ProcessFacets.
        /// </summary>
        public override bool ProcessAsFacets(bool isPolyface)
        {
            return true;
        }

        public override bool ProcessAsBody(bool isCurved)
        {
            return false;
        }

        public override bool ExpandPatterns()
        {
            return true; // default false
        }

        public override bool WantClipping()
        {
            return true;
        }

        public override BentleyStatus ProcessSurface(MSBsplineSurface surface)
        {
            // Surfaces are accepted without adding any mesh data.
            return BentleyStatus.Success;
        }

        public override BentleyStatus ProcessFacets(PolyfaceHeader meshData, bool filled)
        {
            try
            {
                // Factor from design units to storage units, read from the current scene; every
                // vertex is divided by it.
                double UOR_per_STOR = (vimexpProject.m_current_scene.SceneDesc as SceneDesc).m_UorPerStorage;

                List<DPoint3d> faces = new List<DPoint3d>();
                List<DPoint2d> uvs = new List<DPoint2d>();
                bool needUVs = false;

                // Guarantees InitSurface always receives a material.
                if (m_mat == null)
                {
                    m_mat = new MaterialDesc();
                }
                m_mesh.InitSurface(m_mat);//Suppose that we have one big mesh in a model, and set its mat here.

                meshData.PointIndex.Count();

                // PointIndex is one-based and signed: an entry i other than 0 refers to Point[|i|
                // - 1], and a 0 ends the current face and flushes its points. Example: 1, 2, 3, 0,
                // -2, 3, 4, 0 yields points 0,1,2 and then 1,2,3 as two triangles.
                foreach (int i in meshData.PointIndex)
                {
                    if(i > 0)
                    {
                        faces.Add(meshData.Point.ElementAt(i - 1));
                    }
                    else
                    {
                        if(i < 0)
                        {
                            faces.Add(meshData.Point.ElementAt((-i) - 1));
                        }
                    }                        

                    if (i == 0)
                    {
                        AddPointsIntoMesh(faces, UOR_per_STOR);
                    }
                }

                if (needUVs)
                {
                    foreach (int i in meshData.ParameterIndex)
                    {
                        if(i > 0)
                        {
                            uvs.Add(meshData.Parameter.ElementAt(i - 1)); 
                        }
                        else if(i < 0 && needUVs)
                        {
                            uvs.Add(meshData.Parameter.ElementAt((-i) - 1));
                        }                        

                        if (i == 0)
                        {
                            AddUVsIntoMesh(uvs);
                        }
                    }
                }
                // Flushes a last face when the index list does not end with 0; after a trailing 0,
                // faces is already empty and nothing is added.
                AddPointsIntoMesh(faces, UOR_per_STOR);
                AddUVsIntoMesh(uvs);

                // Each ProcessFacets call adds its own surface to m_mesh with the material given
                // to InitSurface.
                m_mesh.CloseAndAddSurface();
            }
            catch (Exception e)
            {
                SLog.Write("On ProcessFacets exception occurred: {0}", e.ToString());
            }
            return BentleyStatus.Success;
        }          

        /// <summary>
        /// Transforms each point, divides it by the unit factor and converts Z-up to Y-up as (x, z,
        /// -y). Example: (100, 200, 300) with factor 10 and an identity transform becomes (10, 30,
        /// -20). Each vertex gets the next sequential index, so triangles share no indexes. The
        /// multiple-of-3 check sits inside the loop, so it logs once per point.
        /// </summary>
        private void AddPointsIntoMesh(List<DPoint3d> faces, double uor_per_storage)
        {
            foreach (DPoint3d vecP in faces)
            {
                if (faces.Count % 3 > 0)
                {
                    SLog.Write("On ProcessFacets WARNING: face was not triangulated.");
                }
                DPoint3d vertex = m_transform.MultiplyPoint(vecP.X, vecP.Y, vecP.Z); 
                m_mesh.AddPoint(vertex.X / uor_per_storage, vertex.Z / uor_per_storage, -vertex.Y / uor_per_storage, needRound: true);
                m_mesh.Indexes.Add((uint)m_mesh.Indexes.Count);
            }
            faces.Clear();
        }
        /// <summary>
        /// Flattens each pair into UV0 as u followed by v.
        /// </summary>
        private void AddUVsIntoMesh(List<DPoint2d> uvs)
        {
            foreach (DPoint2d uv in uvs)
            {
                m_mesh.UV0.Add(uv.X);
                m_mesh.UV0.Add(uv.Y);
            }
            uvs.Clear();
        }

        /// <summary>
        /// Walks the faces and their vertices but stores nothing in the mesh, and always returns
        /// Success.
        /// </summary>
        public override BentleyStatus ProcessBody(SolidKernelEntity entity)
        {
            SubEntity[] faces;
            if(SolidUtil.GetBodyFaces(out faces, entity) > 0)
            {
                SubEntity[] vertexes;
                foreach (SubEntity f in faces)
                {
                    if (SolidUtil.GetFaceVertices(out vertexes, f) == BentleyStatus.Success)
                    {
                        vertexes.Count();
                    }
                }
            }          
            return BentleyStatus.Success;
        }
        /// <summary>
        /// Returns false, changing nothing, when no vertex was added. Otherwise it finishes the
        /// mesh, extends the scene bounding box and shifts m_pos by the mesh's vOffset when that
        /// offset is non-zero.
        /// </summary>
        public bool Close()
        {
            if (m_mesh.Positions.Count > 0)
            {
                m_mesh.End();

                vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, m_pos);
                if(m_mesh.vOffset.LenghtSquared != 0)
                {
                    m_pos.UpdateByOffset(m_mesh.vOffset);
                }
                return true;
            }
            return false;
        }
    }



    partial class PropComponent : vProp_Component
    {
        public string m_atID { get; private set; }

        /// <summary>
        /// Adds the model description, type and file path under the Document group, then calls
        /// CalculateGuid.
        /// </summary>
        public PropComponent(DgnModel model)
        {
            string docGroup = "Document";
            ModelInfo info = model.GetModelInfo();
            AddProperty("Model Description", info.Description, docGroup);
            AddProperty("Model Type", info.ModelType.ToString(), docGroup);
            AddProperty("File Path", model.GetDgnFile().GetFileName(), docGroup);

            var definitions = ParameterDefinitions.GetForModel(model);

            CalculateGuid();
        }

        /// <summary>
        /// Setting the same parent again returns early, so the component is not added to Childs
        /// twice; a null parent only clears Parent. The parent's Childs list is created on first
        /// use.
        /// </summary>
        public void SetParent(vProp_Component parent)
        {
            if (Parent == parent)
            {
                return;
            }
            Parent = parent;
            if (!(parent == null))
            {
                if (parent.Childs == null) 
                { 
                    parent.Childs = new List<vProp_Component>(); 
                }
                parent.Childs.Add(this);
            }
        }

        public bool AddProperty(string s_name, string s_value, string s_group)
        {
            // Forwards with the current scene's string store, so a scene must exist before any
            // property is added.
            return base.AddProperty(vimexpProject.m_current_scene.m_StringsStore, s_name, s_value, s_group);
        }
    }
}
