/*
 * Captures the graphics an AutoCAD entity emits during WorldDraw and turns its meshes and shells
 * into export components of vimexpProject.m_current_scene. WD_BodyExport wires together one
 * WD_BodyExportGeometry, serving as both geometry and raw geometry, a fixed context, and traits
 * whose Material setter writes the current material id back into that geometry. Mesh and Shell
 * either build and emit a complete set of mesh, material, property, linker, description and
 * position components, or append to a mesh the caller supplied. Model transform pushes and pops go
 * through TransformStack. Draw walks a block's entities and dispatches each by type, and the scene
 * and its transaction must already exist before any drawing call.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.GraphicsInterface;

using amazon;
using Log = amazon.lib.Log;

namespace Evvirel
{
    // *********** Body Export ***********
    class WD_BodyExport : WorldDraw
    {
        /// <summary>
        /// A single instance returned as both Geometry and RawGeometry.
        /// </summary>
        WD_BodyExportGeometry geometry = null;
        Context context = null;
        SubEntityTraits subEntityTraits = null;
        Document doc;
        Database db;
        Editor ed;

        /// <summary>
        /// Takes the active document's database and editor. The same geometry instance is handed to
        /// the traits, so material changes reach Mesh and Shell.
        /// </summary>
        public WD_BodyExport(Color br_color, Entity ent, Autodesk.Aec.DatabaseServices.Geo geo, Component_Mesh mesh = null)
        {
            doc = Application.DocumentManager.MdiActiveDocument;
            db = doc.Database;
            ed = doc.Editor;

            // Initialize the geometry draw calls
            geometry = new WD_BodyExportGeometry(br_color, ent, geo, mesh);

            // Initialize the context object
            context = new WD_BodyExportContext(ent);

            // Initialize the traits calls
            subEntityTraits = new WD_BodyExportSubEntityTraits(geometry);
        }

        // Get the geometry implementation for this object
        public override WorldGeometry Geometry { get { return geometry; } }

        // Get the context implementation for this object
        public override Context Context { get { return context; } }

        // Get the deviation implementation for this object
        public override double Deviation(DeviationType deviationType,
                                         Point3d pointOnCurve)
        {
            // Fixed tessellation deviation for every deviation type and point.
            return 0.5;
        }

        // Always returns false
        public override bool IsDragging { get { return false; } }

        // Get the number of isolines to display for surfaces in this object
        public override int NumberOfIsolines { get { return 10; } }

        // Get the raw unclipped geometry implementation for this object
        public override Geometry RawGeometry { get { return geometry; } }

        // Always returns false
        public override bool RegenAbort { get { return false; } }

        // Always returns RegenType.ShadedDisplay
        public override RegenType RegenType { get { return RegenType.ShadedDisplay; } }

        // Get the subentity traits implementation for this object
        public override SubEntityTraits SubEntityTraits { get { return subEntityTraits; } }
    }

    // ************* Geometry *************
    partial class WD_BodyExportGeometry : WorldGeometry
    {
        /// <summary>
        /// Color passed to every MaterialDesc and to the sub-entity exports in Draw.
        /// </summary>
        Autodesk.AutoCAD.Colors.Color blockRef_color;
        Entity m_entity;
        Component_Mesh m_mesh;
        Autodesk.Aec.DatabaseServices.Geo m_geo;
        /// <summary>
        /// Set through the traits' Material setter and read by each MaterialDesc built in Mesh and
        /// Shell, so it holds whichever material was set last before the primitive arrived.
        /// </summary>
        public ObjectId m_acad_current_matId = ObjectId.Null;
        /// <summary>
        /// Handed to TryAecMaterial and copied into an accumulating mesh. It comes from the
        /// supplied mesh or from TryGetAecBodies.
        /// </summary>
        public Dictionary<Autodesk.Aec.Modeler.Body, ObjectId> m_bodies;
        /// <summary>
        /// When true, Draw returns at once and does not walk block contents.
        /// </summary>
        bool m_isBodyTriangulated;

        public WD_BodyExportGeometry(Color br_color, Entity ent, Autodesk.Aec.DatabaseServices.Geo geo, Component_Mesh mesh = null)
        {
            m_isBodyTriangulated = false;
            m_mesh = mesh;
            blockRef_color = br_color;
            m_entity = ent;
            // An entity that is itself a Geo takes precedence over the geo argument.
            m_geo = ent is Autodesk.Aec.DatabaseServices.Geo ? (Autodesk.Aec.DatabaseServices.Geo)ent : geo;
            // A supplied mesh that already carries bodies reuses them and skips TryGetAecBodies,
            // which leaves m_isBodyTriangulated false so Draw still walks blocks.
            if (mesh != null && mesh.m_bodies.Count > 0)
            {
                m_bodies = mesh.m_bodies;
                return;
            }
            // The outcome of TryGetAecBodies decides whether Draw later walks block contents.
            m_isBodyTriangulated = TryGetAecBodies(m_geo);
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
        /// Only block table records are walked; any other drawable is ignored. The call returns
        /// true in every case.
        /// </summary>
        public override bool Draw(Drawable value)
        {
            if (m_isBodyTriangulated)
                return true;

            // Each entity in the record is opened and exported according to its type, and faces
            // are gathered for one combined mesh.
            BlockTableRecord examined = value as BlockTableRecord;
            if (examined != null)
            {
                List<Entity> faceEntity = new List<Entity>();
                foreach (ObjectId id in examined)
                {
                    // Color starts as the block reference color and becomes the layer color when
                    // the sub-entity is by layer. Only the BlockReference branch below draws with
                    // it.
                    Autodesk.AutoCAD.Colors.Color color = blockRef_color;
                    // Uses the current scene's open transaction; a read-only open is enough
                    // because entities are only exported.
                    Entity sub_entity = vimexpProject.m_current_scene.current_transaction.GetObject(id, OpenMode.ForRead) as Entity;
                    Log.Write(
                        "Entity WDB: {0}, id: {1}",
                        sub_entity.GetType().ToString(),
                        sub_entity.Handle.Value.ToString());

                    if (sub_entity.EntityColor.IsByLayer)
                        color = Utils.GetColorByLayer(sub_entity, blockRef_color);

                    // The first matching type wins. An entity matching no branch is logged and
                    // skipped.
                    if (sub_entity is Autodesk.Aec.DatabaseServices.MultiViewBlockReference)
                        Utils.ExportImpEntity(sub_entity, blockRef_color, vimexpProject.m_current_scene.current_transaction);

                    else if (sub_entity is Solid3d)
                        sub_entity.WorldDraw(new EvvirelWorldDraw(blockRef_color, sub_entity, m_geo));

                    else if (sub_entity is Curve)
                        Utils.ExportCurve((Autodesk.AutoCAD.DatabaseServices.Curve)sub_entity, blockRef_color);
                    else if (sub_entity is Region)
                        Utils.ExportRegion((Region)sub_entity, blockRef_color);

                    else if (sub_entity is Face || sub_entity is PolyFaceMesh)
                        faceEntity.Add(sub_entity);

                    else if (sub_entity is BlockReference)
                    {
                        // A false WorldDraw result falls back to ExportImpEntity for the same
                        // entity.
                        if (sub_entity.WorldDraw(new EvvirelWorldDraw(color, sub_entity, m_geo)) == false)
                        {
                            Utils.ExportImpEntity(sub_entity, blockRef_color, vimexpProject.m_current_scene.current_transaction);
                        }
                    }
                }

                // Faces and polyface meshes are deferred so they all land in one Component_Mesh,
                // giving one exported object per block instead of one per face.
                if (faceEntity.Count > 0)
                {
                    Component_Mesh faceComponent = new Component_Mesh();
                    MaterialLinker materialLinker = new MaterialLinker();

                    foreach (Entity face in faceEntity)
                    {
                        // Each face draws through EvvirelWorldDraw into the shared faceComponent
                        // rather than emitting its own mesh.
                        face.WorldDraw(new EvvirelWorldDraw(blockRef_color, face, m_geo, faceComponent));
                    }

                    // Every material id gathered while drawing the faces goes into the single
                    // linker for this mesh.
                    foreach (vimexp.Guid matId in faceComponent.m_mats)
                    {
                        materialLinker.data.materials.Add(matId);
                    }

                    // If Close fails nothing is added, so the faces produce no output.
                    if (faceComponent.Close())
                    {
                        // The mesh, prop and linker go in first; the description and position go
                        // in last, after the position has taken its final ids and offset.
                        vimexpProject.m_current_scene.Add(faceComponent);

                        PropComponent prop_component = new PropComponent(m_entity);
                        vimexpProject.m_current_scene.Add(prop_component);
                        // Position comes from the top of TransformStack for the owning entity's
                        // layer, so it reflects any transform that has been pushed and not yet
                        // popped.
                        Component_position position_component = TransformStack.GetCurrentPosition(m_entity.LayerId);


                        position_component.data_prop_id = prop_component.Id;
                        position_component.data_authoring_tool_id = prop_component.authoring_tool_id;

                        vimexpProject.m_current_scene.Add(materialLinker);

                        // The description needs the mesh, linker and prop ids, so it is built only
                        // after those exist.
                        MeshObjectDesc mes_obj_desc = new MeshObjectDesc(faceComponent.Id, materialLinker.Id, prop_component.Id, m_geo);
                        position_component.data_model_id = mes_obj_desc.Id;
                        // The bounding box point is recorded before the offset is applied to the
                        // position.
                        vimexpProject.m_current_scene.AddBBoxPoint(faceComponent, position_component);

                        // A non-zero offset vector is moved from the mesh into the position. A
                        // zero length leaves the position untouched.
                        if (faceComponent.vOffset.LenghtSquared != 0)
                        {
                            position_component.UpdateByOffset(faceComponent.vOffset);
                        }

                        vimexpProject.m_current_scene.Add(mes_obj_desc);
                        vimexpProject.m_current_scene.Add(position_component);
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
        /// Works in two modes. Without a supplied mesh, each call builds, closes and emits a
        /// complete object, then clears m_mesh so the next call starts fresh. With a supplied mesh,
        /// each call only appends a surface and its material, and emitting is left to the mesh's
        /// owner. EdgeData and FaceData are not read.
        /// </summary>
        public override bool Mesh(Int32 rows, Int32 columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("WD_body: OnMesh");
            // Built from the entity, the block color and the material id last set through the
            // traits. It is added to the scene in both modes, before any mesh exists.
            MaterialDesc materialName =
                    new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            materialName.TryAecMaterial(m_bodies, points);
            vimexpProject.m_current_scene.Add(materialName);

            if (m_mesh == null)
            {
                m_mesh = new Component_Mesh(points, rows, columns, vertexData, m_entity, materialName.m_mapper);
                if (m_mesh.Close())
                {
                    vimexpProject.m_current_scene.Add(m_mesh);
                    PropComponent prop_component = new PropComponent(m_entity);
                    vimexpProject.m_current_scene.Add(prop_component);
                    Component_position position_component = TransformStack.GetCurrentPosition(m_entity.LayerId);


                    // The position links back to the property component and its authoring tool id;
                    // data_model_id follows once the description exists.
                    position_component.data_prop_id = prop_component.Id;
                    position_component.data_authoring_tool_id = prop_component.authoring_tool_id;

                    // Each standalone mesh gets its own linker holding exactly the one material
                    // built above.
                    var mat_link = new MaterialLinker();
                    mat_link.data.materials.Add(materialName.Id);
                    vimexpProject.m_current_scene.Add(mat_link);

                    MeshObjectDesc mes_obj_desc = new MeshObjectDesc(m_mesh.Id, mat_link.Id, prop_component.Id, m_geo);

                    position_component.data_model_id = mes_obj_desc.Id;
                    vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, position_component);

                    if (m_mesh.vOffset.LenghtSquared != 0)
                    {
                        position_component.UpdateByOffset(m_mesh.vOffset);
                    }

                    vimexpProject.m_current_scene.Add(mes_obj_desc);
                    vimexpProject.m_current_scene.Add(position_component);
                }
                // Cleared even when Close fails, so a failed mesh is dropped and not reused by the
                // next call.
                m_mesh = null;
            }
            else
            {
                // In append mode each surface contributes its own material id, so a mesh drawn
                // from several primitives can list several materials.
                m_mesh.m_mats.Add(materialName.Id);
                m_mesh.AddSurface(points, rows, columns, vertexData, m_entity, materialName.m_mapper);
                // Bodies are copied into the shared mesh on every append, so that mesh carries
                // this geometry's bodies.
                if (m_bodies != null)
                    m_mesh.m_bodies = m_bodies;
            }
            return true;
        }

        public override Matrix3d ModelToWorldTransform { get { return Matrix3d.Identity; } }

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
        /// Each pop must match a push of a matrix; the push that takes a normal pushes the matrix
        /// of its plane, so the stack stays balanced.
        /// </summary>
        public override bool PopModelTransform()
        {
            TransformStack.PopTransform();
            return true;
        }
        public override bool PushClipBoundary(ClipBoundary boundary)
        {
            return true;
        }

        public override bool PushModelTransform(Vector3d normal)
        {
            // The plane-to-world matrix of the normal goes through the matrix overload, so both
            // pushes add exactly one TransformStack entry.
            return PushModelTransform(Matrix3d.PlaneToWorld(normal));
        }
        public override bool PushModelTransform(Matrix3d matrix)
        {
            // Every push produces a position component that is added to the scene at once, whether
            // or not any mesh is drawn under it.
            Component_position cur_info = TransformStack.PushTransform(matrix, m_entity.LayerId);
            vimexpProject.m_current_scene.Add(cur_info);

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
        /// Same two modes as Mesh, but it uses a face list instead of a row-by-column grid.
        /// </summary>
        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("WD_body: OnShell");

            MaterialDesc materialName =
                    new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            materialName.TryAecMaterial(m_bodies, points);
            vimexpProject.m_current_scene.Add(materialName);

            if (m_mesh == null)
            {
                // A new mesh here is built without the material's mapper. Only surfaces appended
                // in the other branch receive it.
                m_mesh = new Component_Mesh(points, faces, vertexData, m_entity);
                if (m_mesh.Close())
                {
                    vimexpProject.m_current_scene.Add(m_mesh);
                    PropComponent prop_component = new PropComponent(m_entity);
                    vimexpProject.m_current_scene.Add(prop_component);

                    Component_position position_component = TransformStack.GetCurrentPosition(m_entity.LayerId);


                    position_component.data_prop_id = prop_component.Id;
                    position_component.data_authoring_tool_id = prop_component.authoring_tool_id;

                    var mat_link = new MaterialLinker();
                    mat_link.data.materials.Add(materialName.Id);
                    vimexpProject.m_current_scene.Add(mat_link);

                    MeshObjectDesc mes_obj_desc = new MeshObjectDesc(m_mesh.Id, mat_link.Id, prop_component.Id, m_geo);

                    position_component.data_model_id = mes_obj_desc.Id;
                    vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, position_component);

                    if (m_mesh.vOffset.LenghtSquared != 0)
                    {
                        position_component.UpdateByOffset(m_mesh.vOffset);
                    }

                    vimexpProject.m_current_scene.Add(mes_obj_desc);
                    vimexpProject.m_current_scene.Add(position_component);
                }
                m_mesh = null;
            }
            else
            {
                m_mesh.m_mats.Add(materialName.Id);
                m_mesh.AddSurface(points, faces, vertexData, m_entity, materialName.m_mapper);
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

        public override Matrix3d WorldToModelTransform { get { return Matrix3d.Identity; } }

        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool Edge(Curve2dCollection e)
        {
            return true;
        }
    }
    // ************* /Geometry *************

    // ************* Context *************
    public class WD_BodyExportContext : Context
    {
        Entity m_ent;
        /// <summary>
        /// The entity is stored, but the context answers from the working database.
        /// </summary>
        public WD_BodyExportContext(Entity ent)
        {
            m_ent = ent;
        }

        // Get the database associated with this context
        public override Database Database { get { return HostApplicationServices.WorkingDatabase; } }

        // Get whether this context is for drag rubber band clipping verification
        public override bool IsBoundaryClipping { get { return false; } }

        // Get whether this context is for a plot image
        public override bool IsPlotGeneration { get { return false; } }

        // Get whether this context is for a DwgToPostScript
        public override bool IsPostScriptOut { get { return false; } }

        // Get whether this context is for geometry that owns nested geometry
        public override bool IsNesting { get { return true; } }
    }
    // ************* /Context *************

    // ************* SubEntityTraits *************
    class WD_BodyExportSubEntityTraits : SubEntityTraits
    {
        /// <summary>
        /// Geometry that receives material changes. The other traits are only stored and returned.
        /// </summary>
        WD_BodyExportGeometry m_geometry;
        short color = 0;
        Int32 drawFlags = 0;
        Fill fill;
        FillType fillType;
        ObjectId layer = ObjectId.Null;
        ObjectId lineType = ObjectId.Null;
        double lineTypeScale = 0.0;
        LineWeight lineWeight;
        Mapper mapper = null;
        ObjectId material = ObjectId.Null;
        PlotStyleDescriptor plotStyleDescriptor = null;
        bool sectionable;
        bool selectionOnlyGeometry = false;

        IntPtr markerId = IntPtr.Zero;
        ShadowFlags shadowFlags;
        double thickness = 0.0;
        Transparency transparency = new Transparency();
        EntityColor trueColor = new EntityColor();
        ObjectId visualStyle = ObjectId.Null;

        public WD_BodyExportSubEntityTraits(WD_BodyExportGeometry geometry) : base()
        {
            m_geometry = geometry;
        }

        public override short Color
        {
            get { return color; }
            set { color = value; }
        }
        public override Int32 DrawFlags
        {
            get { return drawFlags; }
            set { drawFlags = value; }
        }
        public override Fill Fill
        {
            get { return fill; }
            set { fill = value; }
        }
        public override FillType FillType
        {
            get { return fillType; }
            set { fillType = value; }
        }
        public override ObjectId Layer
        {
            get { return layer; }
            set { layer = value; }
        }
        public override ObjectId LineType
        {
            get { return lineType; }
            set { lineType = value; }
        }
        public override double LineTypeScale
        {
            get { return lineTypeScale; }
            set { lineTypeScale = value; }
        }
        public override LineWeight LineWeight
        {
            get { return lineWeight; }
            set { lineWeight = value; }
        }
        public override Mapper Mapper
        {
            get { return mapper; }
            set { mapper = value; }
        }
        public override ObjectId Material
        {
            get { return material; }
            // Also writes into the geometry, so the next Mesh or Shell call builds its
            // MaterialDesc with this id.
            set { material = value; m_geometry.m_acad_current_matId = value; }
        }

        public override PlotStyleDescriptor PlotStyleDescriptor
        {
            get { return plotStyleDescriptor; }
            set { plotStyleDescriptor = value; }
        }
        public override bool Sectionable
        {
            get { return sectionable; }
            set { sectionable = value; }
        }
        public override bool SelectionOnlyGeometry
        {
            get { return selectionOnlyGeometry; }
            set { selectionOnlyGeometry = value; }
        }
        public override void SetSelectionMarker(IntPtr mrkrId)
        {
            markerId = mrkrId;
        }
        public override ShadowFlags ShadowFlags
        {
            // Reports cast-and-receive regardless of the value last set.
            get { return ShadowFlags.ShadowsCastAndReceive; }
            set { shadowFlags = value; }
        }
        public override double Thickness
        {
            get { return thickness; }
            set { thickness = value; }
        }
        public override Transparency Transparency
        {
            get { return transparency; }
            set { transparency = value; }
        }
        public override EntityColor TrueColor
        {
            get { return trueColor; }
            set { trueColor = value; }
        }
        public override ObjectId VisualStyle
        {
            get { return visualStyle; }
            set { visualStyle = value; }
        }
    }
}
