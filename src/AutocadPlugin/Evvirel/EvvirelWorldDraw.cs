/*
 * Exports AutoCAD entities to the vimexp scene by acting as the WorldDraw that an entity draws
 * itself into, so its geometry is collected instead of displayed. Of the geometry calls, only
 * Mesh, Shell, Draw of a block table record and the model-transform push/pop do work; all other
 * primitives return true and are dropped. Each Mesh or Shell call becomes a Component_Mesh plus
 * material, property, position, material linker and mesh-object descriptor added to
 * vimexpProject.m_current_scene, unless a shared Component_Mesh was passed in, in which case
 * surfaces are appended to it. Everything relies on vimexpProject.m_current_scene and its
 * current_transaction being usable while drawing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Aec.DatabaseServices;

using amazon.lib;
using vim.Vimexp2;
using vimexp;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;


namespace Evvirel
{
    /// <summary>
    /// Hands AutoCAD the geometry, context and traits objects built in the constructor, and answers
    /// the remaining queries with fixed values.
    /// </summary>
    class EvvirelWorldDraw : Autodesk.AutoCAD.GraphicsInterface.WorldDraw
    {
        /// <summary>
        /// Static, so it is shared by every instance, and each construction resets it to false,
        /// including the nested instances that Draw creates for child entities.
        /// </summary>
        static public  bool isSuccessExport;

        EvvirelWorldGeometry geometry;
        Context context;
        SubEntityTraits subEntityTraits;
        Document doc;
        Database db;
        Editor ed;

        /// <summary>
        /// Passing a mesh makes every Mesh and Shell primitive of ent append to that mesh instead
        /// of being exported on its own; the traits object is built around the same geometry
        /// instance.
        /// </summary>
        public EvvirelWorldDraw(Color br_color, Entity ent, Geo geo, Component_Mesh mesh = null)
            : base()
        {
            doc = Application.DocumentManager.MdiActiveDocument;
            db = doc.Database;
            ed = doc.Editor;

            geometry = new EvvirelWorldGeometry(br_color, ent, geo, mesh);
            context = new EvvirelContext(ent);
            subEntityTraits = new EvvirelSubEntityTraits(geometry);
            isSuccessExport = false;
        }

        public override WorldGeometry Geometry
        {
            get
            {
                return geometry;
            }
        }

        public override Context Context
        {
            get
            {
                return context;
            }
        }

        /// <summary>
        /// The same tolerance of 0.5 is returned for every deviation type and point, so curve and
        /// surface tessellation does not adapt to the entity.
        /// </summary>
        public override double Deviation(DeviationType deviationType, Point3d pointOnCurve)
        {
            return 0.5;
        }

        public override bool IsDragging
        {
            get
            {
                return false;
            }
        }

        public override int NumberOfIsolines
        {
            get
            {
                return 10;
            }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Geometry RawGeometry
        {
            get
            {
                return geometry;
            }
        }

        public override bool RegenAbort
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Reports a render-command regeneration rather than a viewport regeneration, so entities
        /// are asked for the geometry they would give a render.
        /// </summary>
        public override RegenType RegenType
        {
            get
            {
                return RegenType.RenderCommand;
            }
        }

        public override SubEntityTraits SubEntityTraits
        {
            get
            {
                return subEntityTraits;
            }
        }
    }




    /// <summary>
    /// Receives the primitives of one entity; m_mesh decides the mode: null means each primitive is
    /// exported alone, non-null means primitives are gathered into that shared mesh.
    /// </summary>
    class EvvirelWorldGeometry : Autodesk.AutoCAD.GraphicsInterface.WorldGeometry
    {
        bool m_isBodyTriangulated = false;

        Color blockRef_color = null;
        Entity m_entity = null;
        Component_Mesh m_mesh = null;
        Geo m_geo = null;
        /// <summary>
        /// Material id read by Mesh and Shell when building each MaterialDesc; it is public so the
        /// traits object can update it between primitives.
        /// </summary>
        public ObjectId m_acad_current_matId = ObjectId.Null;
        /// <summary>
        /// Maps each AEC modeler body to the override material of its source material;
        /// TryAecMaterial uses it to pick a material per surface from its points. It stays null
        /// when there is neither a mesh with bodies nor a Geo.
        /// </summary>
        public Dictionary<Autodesk.Aec.Modeler.Body, ObjectId> m_bodies = null;


        public EvvirelWorldGeometry(Color br_color, Entity ent, Geo geo, Component_Mesh mesh = null)
            : base()
        {
            m_mesh = mesh;
            blockRef_color = br_color;
            m_entity = ent;
            // The entity itself wins over the supplied geo when it is a Geo, so nested calls keep
            // the nearest Geo ancestor.
            m_geo = ent is Geo ? (Geo)ent : geo;
            // A shared mesh that already holds bodies gives them to every face drawn into it,
            // which avoids streaming the same Geo again for each face.
            if (mesh != null && mesh.m_bodies.Count > 0)
                m_bodies = mesh.m_bodies;
            else
            {
                // try to get aec bodies
                TryGetAecBodies(m_geo);
            }


        }


        /// <summary>
        /// Streams geo through a fresh StreamCollectMaterials with combined bodies under the
        /// current viewport's display configuration, then stores one body per collected material
        /// id. A null geo leaves m_bodies untouched; a Geo with no materials leaves an empty
        /// dictionary.
        /// </summary>
        public void TryGetAecBodies(Geo geo)
        {
            if (geo == null) return;

            Log.Write("WD: OnGeo : {0}", geo.Handle.Value.ToString());

            m_bodies = new Dictionary<Autodesk.Aec.Modeler.Body, ObjectId>();
            Database database = geo.Database;
            DisplayRepresentationManager drm = new DisplayRepresentationManager(database);
            // The scene keeps only one stream, so the previous one is disposed before it is
            // replaced.
            if (vimexpProject.m_current_scene.m_stream != null) vimexpProject.m_current_scene.m_stream.Dispose();

            vimexpProject.m_current_scene.m_stream = new StreamCollectMaterials(database);
            vimexpProject.m_current_scene.m_stream.CombineBodies = true;


            // Multiplying by the inverse of GeoEcs maps the streamed bodies from world coordinates
            // into the Geo's own coordinate system.
            Matrix3d mx = geo.GeoEcs.Inverse();
            // Push and Pop must bracket Stream so the display configuration applies only while
            // this Geo is streamed.
            vimexpProject.m_current_scene.m_stream.PushDisplayParameters(drm.DisplayConfigurationIdForCurrentViewport, vimexpProject.m_current_scene.current_transaction);
            vimexpProject.m_current_scene.m_stream.Stream(geo);
            vimexpProject.m_current_scene.m_stream.PopDisplayParameters();
            if (vimexpProject.m_current_scene.m_stream.MaterialIds.Count == 0)
            {
                return;
            }

            foreach (ObjectId matId in vimexpProject.m_current_scene.m_stream.MaterialIds)
            {
                MaterialDefinition mat = (MaterialDefinition)vimexpProject.m_current_scene.current_transaction.GetObject(matId, OpenMode.ForRead);
                Autodesk.Aec.Modeler.Body d = vimexpProject.m_current_scene.m_stream.GetBody(matId);
                d = d.Transform(mx);
                ObjectId mid = Utils.GetOverrideMaterial(mat);

                m_bodies.Add(d, mid);
            }
        }


        

        public override void SetExtents(Extents3d extents)
        {

        }

        public override void StartAttributesSegment()
        {
        }

        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
            return true;
        }

        public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
        {
            return true;
        }

        public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType)
        {
            return true;
        }

        public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType)
        {
            return true;
        }

        /// <summary>
        /// Only block table records are expanded; any other drawable is accepted and ignored. Each
        /// child entity is sent to an exporter by type, and nested solids and block references
        /// recurse through new EvvirelWorldDraw instances.
        /// </summary>
        public override bool Draw(Drawable value)
        {
            if (m_isBodyTriangulated)
                return true;

            BlockTableRecord blockRef = value as BlockTableRecord;
            if (blockRef != null)
            {
                List<Entity> facelist = new List<Entity>();

                foreach (ObjectId id in blockRef)
                {
                    {
                        Color color_insert = blockRef_color;

                        Entity ent = vimexpProject.m_current_scene.current_transaction.GetObject(id, OpenMode.ForRead) as Entity;

                        Log.Write("Entity WD: {0}, id: {1}", ent.GetType().ToString(), ent.Handle.Value.ToString());

                        // The layer-resolved color is used only for nested block references; every
                        // other branch passes the block's own color.
                        if (ent.EntityColor.IsByLayer) // BYLAYER
                            color_insert = Utils.GetColorByLayer(ent, blockRef_color);

                        // Tested first, and continue skips the type chain below, so a
                        // MultiViewBlockReference never reaches any later branch.
                        if (ent is MultiViewBlockReference)
                        {
                           Utils.ExportImpEntity(ent, blockRef_color, vimexpProject.m_current_scene.current_transaction);
                            continue;
                        }

                        if (ent is Solid3d)
                        {
                            ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, ent, m_geo));
                        }
                        else if (ent is Curve)
                        {
                            Utils.ExportCurve(ent as Curve, blockRef_color);
                        }
                        else if (ent is Region)
                        {
                            Utils.ExportRegion(ent as Region, blockRef_color);
                        }
                        else if(ent is Face || ent is PolyFaceMesh)
                        {
                            // collect faces in one group
                            facelist.Add(ent);
                        }
                        else if (ent is BlockReference)
                        {
                            // Invisible nested block references are skipped with all their
                            // contents.
                            if (ent.Visible)
                            {
                                ent.WorldDraw(new EvvirelWorldDraw(color_insert, ent, m_geo));
                            }
                        }
                        else
                        {
                            Utils.ExportImpEntity(ent, blockRef_color, vimexpProject.m_current_scene.current_transaction);
                        }
                    }
                }

                // All collected faces draw into the same Component_Mesh, so for example three Face
                // entities give one mesh, one property, one position and one linker listing the
                // materials of all three.
                if (facelist.Count > 0)
                {
                    Component_Mesh mesh = new Component_Mesh();
                    MaterialLinker mtlL = new MaterialLinker();
                    foreach (Entity ent in facelist)
                    {
                        ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, ent, m_geo, mesh));
                    }

                    foreach (vimexp.Guid guid in mesh.m_mats)
                        mtlL.data.materials.Add(guid);

                    if (mesh.Close())
                    {
                        vimexpProject.m_current_scene.Add(mesh);

                        PropComponent prop = new PropComponent(m_entity);
                        vimexpProject.m_current_scene.Add(prop);

                        // The position comes from the current transform stack for the block
                        // entity's layer and is then tied to the property and model ids.
                        Component_position pos = TransformStack.GetCurrentPosition((m_entity.LayerId));
                        pos.data_prop_id = prop.Id;
                        pos.data_authoring_tool_id = prop.authoring_tool_id;

                        vimexpProject.m_current_scene.Add(mtlL);

                        MeshObjectDesc mod = new MeshObjectDesc(mesh.Id, mtlL.Id, prop.Id, m_geo);
                        pos.data_model_id = mod.Id;
                        vimexpProject.m_current_scene.AddBBoxPoint(mesh, pos);

                        // The position is shifted only when the mesh reports a non-zero offset.
                        if(mesh.vOffset.LenghtSquared != 0) pos.UpdateByOffset(mesh.vOffset); 

                        vimexpProject.m_current_scene.Add(mod);
                        vimexpProject.m_current_scene.Add(pos);
                    }
                }
            }

            return true;
        }

        public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType)
        {
            return true;
        }

        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode)
        {
            return true;
        }

        /// <summary>
        /// Adds a MaterialDesc for every call, in both modes. Alone, the grid becomes a complete
        /// exported mesh object; in grouped mode the surface, its material id and the bodies are
        /// appended to the shared mesh, which the caller closes and exports.
        /// </summary>
        public override bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("WD: OnMesh");
            MaterialDesc mat = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            mat.TryAecMaterial(m_bodies, points);

            vimexpProject.m_current_scene.Add(mat);

            if (m_mesh == null)
            {
                m_mesh = new Component_Mesh(points, rows, columns, vertexData, m_entity, mat.m_mapper);
                if (m_mesh.Close())
                {
                    vimexpProject.m_current_scene.Add(m_mesh);

                    PropComponent prop = new PropComponent(m_entity);
                    vimexpProject.m_current_scene.Add(prop);

                    Component_position pos = TransformStack.GetCurrentPosition((m_entity.LayerId));
                    pos.data_prop_id = prop.Id;
                    pos.data_authoring_tool_id = prop.authoring_tool_id;

                    MaterialLinker mtlL = new MaterialLinker();
                    mtlL.data.materials.Add(mat.Id);
                    vimexpProject.m_current_scene.Add(mtlL);

                    MeshObjectDesc mod = new MeshObjectDesc(m_mesh.Id, mtlL.Id, prop.Id, m_geo);
                    pos.data_model_id = mod.Id;

                   vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, pos);
                   if(m_mesh.vOffset.LenghtSquared != 0) pos.UpdateByOffset(m_mesh.vOffset); 

                    vimexpProject.m_current_scene.Add(mod);
                    vimexpProject.m_current_scene.Add(pos);
                }

                // Resetting is required: PushModelTransform and PopModelTransform choose their
                // stack by m_mesh, and a leftover mesh would turn the next primitive into an
                // append to an already exported mesh.
                m_mesh = null;
            }
            else
            {
                m_mesh.m_mats.Add(mat.Id);
                m_mesh.AddSurface(points, rows, columns, vertexData, m_entity, mat.m_mapper);
                if (m_bodies != null)
                    m_mesh.m_bodies = m_bodies;
            }

            return true;
        }

        public override Matrix3d ModelToWorldTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }

        public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {

            return true;
        }

        public override bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities)
        {
            return true;
        }

        public override bool PolyPolyline(PolylineCollection polylineCollection)
        {
            return true;
        }

        public override bool Polygon(Point3dCollection points)
        {
            return true;
        }

        public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
        {
            return true;
        }

        public override bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers)
        {
            return true;
        }

        public override void PopClipBoundary()
        {
        }

        /// <summary>
        /// Pops the mesh's own stack while it holds entries and otherwise the global
        /// TransformStack, so a push and its pop must happen in the same mode to stay paired.
        /// </summary>
        public override bool PopModelTransform()
        {
            if (m_mesh != null && m_mesh.m_surfase_transform.Count > 0)
            {
                m_mesh.m_surfase_transform.Pop();
            }
            else 
               TransformStack.PopTransform();

            return true;
        }

        public override bool PushClipBoundary(Autodesk.AutoCAD.GraphicsInterface.ClipBoundary boundary)
        {
            return true;
        }

        /// <summary>
        /// The normal becomes the plane-to-world matrix of that normal and goes through the matrix
        /// overload.
        /// </summary>
        public override bool PushModelTransform(Vector3d normal)
        {
            return PushModelTransform(Matrix3d.PlaneToWorld(normal));
        }

        /// <summary>
        /// In grouped mode the matrix stays local to the mesh surfaces; alone, each push creates a
        /// position component that is added to the scene at once.
        /// </summary>
        public override bool PushModelTransform(Matrix3d matrix)
        {
            if (m_mesh != null)
            {
                m_mesh.m_surfase_transform.Push(matrix);
            }
            else
            {
                Component_position pos_comp = TransformStack.PushTransform(matrix, m_entity.LayerId);
                vimexpProject.m_current_scene.Add(pos_comp);
            }
            return true;
        }

        public override Matrix3d PushOrientationTransform(OrientationBehavior behavior)
        {
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset)
        {
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset)
        {
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents)
        {
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents)
        {
            return Matrix3d.Identity;
        }

        public override bool Ray(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool RowOfDots(int count, Point3d start, Vector3d step)
        {
            return true;
        }

        /// <summary>
        /// Follows the same two modes as Mesh, but builds from a point list with face index data
        /// instead of a rows-by-columns grid.
        /// </summary>
        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("WD: OnShell ");
            MaterialDesc mat = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            mat.TryAecMaterial(m_bodies, points);

            vimexpProject.m_current_scene.Add(mat);

            if (m_mesh == null)
            {
                m_mesh = new Component_Mesh(points, faces, vertexData, m_entity);
                if (m_mesh.Close())
                {
                    vimexpProject.m_current_scene.Add(m_mesh);

                    PropComponent prop = new PropComponent(m_entity);
                    vimexpProject.m_current_scene.Add(prop);

                    Component_position pos = TransformStack.GetCurrentPosition((m_entity.LayerId));
                    pos.data_prop_id = prop.Id;
                    pos.data_authoring_tool_id = prop.authoring_tool_id;

                    MaterialLinker mtlL = new MaterialLinker();
                    mtlL.data.materials.Add(mat.Id);
                    vimexpProject.m_current_scene.Add(mtlL);

                    MeshObjectDesc mod = new MeshObjectDesc(m_mesh.Id, mtlL.Id, prop.Id, m_geo);
                    pos.data_model_id = mod.Id;

                    vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, pos);
                    if (m_mesh.vOffset.LenghtSquared != 0) pos.UpdateByOffset(m_mesh.vOffset);

                    vimexpProject.m_current_scene.Add(mod);
                    vimexpProject.m_current_scene.Add(pos);
                }

                m_mesh = null;
            }
            else
            {
                m_mesh.m_mats.Add(mat.Id);
                m_mesh.AddSurface(points, faces, vertexData, m_entity, mat.m_mapper);
                if (m_bodies != null)
                    m_mesh.m_bodies = m_bodies;
            }
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, Autodesk.AutoCAD.GraphicsInterface.TextStyle textStyle)
        {
            return true;
        }

        public override bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            return true;
        }

        public override Matrix3d WorldToModelTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }

        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool Edge(Curve2dCollection e)
        {
            return true;
        }
    }


    /// <summary>
    /// Context used by EvvirelWorldDraw; it behaves the same way as WD_BodyExportContext.
    /// </summary>
    public class EvvirelContext : Context
    {
        private Entity m_ent;

        public EvvirelContext(Entity ent)
            : base()
        {
            m_ent = ent;
        }

        /// <summary>
        /// Returns the working database, which is not necessarily the database of the entity being
        /// drawn.
        /// </summary>
        public override Database Database
        {
            get
            {
                return HostApplicationServices.WorkingDatabase;
            }
        }

        public override bool IsBoundaryClipping
        {
            get
            {
                return false;
            }
        }

        public override bool IsPlotGeneration
        {
            get
            {
                return false;
            }
        }

        public override bool IsPostScriptOut
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Reports nesting, so nested drawables such as block contents are handed to the geometry's
        /// Draw.
        /// </summary>
        public override bool IsNesting
        {
            get
            {
                return true;
            }
        }
    }
}
