using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using amazon.lib;
using vim.Vimexp2;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;
using DB = Autodesk.AutoCAD.DatabaseServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Exception = System.Exception;
using Graphics = System.Drawing.Graphics;
using Menu = System.Windows.Controls.Menu;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Thread = System.Threading.Thread;


namespace Evvirel
{
    // This custom class derives from base class of "ViewportDraw"
    class EvvirelViewportDraw : Autodesk.AutoCAD.GraphicsInterface.ViewportDraw
    {
        
        private EvvirelViewGeometry geometry;
        private EvvirelContextV context;
        private Autodesk.AutoCAD.GraphicsInterface.SubEntityTraits subEntityTraits;

        private Document doc;
        private Database db;
        private Editor ed;

        private Autodesk.AutoCAD.GraphicsInterface.Viewport viewport;

        private ObjectId viewportId;
        private ViewTableRecord acView;



        public EvvirelViewportDraw(Color br_color, Autodesk.AutoCAD.DatabaseServices.Entity ent,Autodesk.Aec.DatabaseServices.Geo geo, Transaction tr, Component_Mesh mesh = null)
        {

            // Get the current document and database
             doc = Application.DocumentManager.MdiActiveDocument;
             db = doc.Database;
             ed = doc.Editor;
             acView = doc.Editor.GetCurrentView();
             _ = (ViewportTable)tr.GetObject(db.ViewportTableId, OpenMode.ForRead);
            // The id of the live current viewport is reported, while the Viewport object itself is
            // the fixed identity viewport below.
            viewportId = ed.CurrentViewportObjectId;
            
            viewport = new EvvirelViewPort();

            geometry = new EvvirelViewGeometry(br_color, ent, geo, mesh);
            context = new EvvirelContextV();
            // The traits hold the geometry so that material changes reach it.
            subEntityTraits = new EvvirelSubVEntityTraits(geometry);
        }

        public override Autodesk.AutoCAD.GraphicsInterface.ViewportGeometry Geometry
        {
            get { return this.geometry; }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Viewport Viewport
        {
            get { return this.viewport; }
        }

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId ViewportObjectId
        {
            get { return this.viewportId; }
        }

        /// <summary>
        /// Every id is accepted, so no drawable is skipped for failing an id check.
        /// </summary>
        public override bool IsValidId(nint id)
        {
            return true;
        }

        public override int SequenceNumber
        {
            get { return 0; }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Context Context
        {
            get { return this.context; }
        }

        /// <summary>
        /// A fixed tessellation tolerance of 0.5 drawing units for all deviation types, independent
        /// of the view.
        /// </summary>
        public override double Deviation(Autodesk.AutoCAD.GraphicsInterface.DeviationType deviationType, Autodesk.AutoCAD.Geometry.Point3d pointOnCurve)
        {
            return 0.5;
        }

        public override bool IsDragging
        {
            get { return false; }
        }

        public override int NumberOfIsolines
        {
            // Ten isolines are requested for every surface.
            get { return 10; }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Geometry RawGeometry
        {
            get { return this.geometry; }
        }

        public override bool RegenAbort
        {
            get { return false; }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.RegenType RegenType
        {
            // Reporting a render regen asks entities for shaded, triangulated output rather than
            // wireframe.
            get { return RegenType.RenderCommand; }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.SubEntityTraits SubEntityTraits
        {
            get { return subEntityTraits; }
        }
    }

    /// <summary>
    /// Fixed viewport. Identity transforms and identity perspective leave model coordinates
    /// unchanged, so the exported vertices keep model space.
    /// </summary>
    public class EvvirelViewPort : Autodesk.AutoCAD.GraphicsInterface.Viewport
    {

        // Implement the Viewport class
        public override Autodesk.AutoCAD.Geometry.Matrix3d EyeToModelTransform
        {
            get { return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;}
        }

        public override Autodesk.AutoCAD.Geometry.Matrix3d EyeToWorldTransform
        {
            get { return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;}
        }

        public override Autodesk.AutoCAD.Geometry.Matrix3d WorldToEyeTransform
        {
            get { return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;}
        }
        public override Autodesk.AutoCAD.Geometry.Matrix3d ModelToEyeTransform
        {
            get { return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;}
        }

        public override Autodesk.AutoCAD.GraphicsInterface.FrontAndBackClipping FrontAndBackClipping
        {
            // Both front and back clipping are off, so the 1000 and -1000 distances have no
            // effect.
            get { return new Autodesk.AutoCAD.GraphicsInterface.FrontAndBackClipping(false, false, 1000.0, -1000.0);
            }
        }

        public override Autodesk.AutoCAD.Geometry.Point2d GetNumPixelsInUnitSquare(Autodesk.AutoCAD.Geometry.Point3d givenWorldPoint)
        {
            // Reports one pixel per drawing unit, so any view-dependent level of detail uses that
            // scale.
            return new Autodesk.AutoCAD.Geometry.Point2d(1.0, 1.0);
        }

        public override bool IsPerspective
        {
            get { return true; }
        }

        public override int AcadWindowId
        {
            get { return 0; }
        }

        public override Autodesk.AutoCAD.Geometry.Point3d CameraLocation
        {
            get { return new Autodesk.AutoCAD.Geometry.Point3d(0.0, 0.0, 0.0);}
        }

        public override Autodesk.AutoCAD.Geometry.Point3d CameraTarget
        {
            get { return new Autodesk.AutoCAD.Geometry.Point3d(1.0, 1.0, 1.0);}
        }

        public override Autodesk.AutoCAD.Geometry.Vector3d CameraUpVector
        {
            get { return new Autodesk.AutoCAD.Geometry.Vector3d(0.0, 0.0, 1.0);} // Assuming Z-up
        }

        public override nint ViewportId
        {
            get { return IntPtr.Zero;}
        }

        public override double LinetypeGenerationCriteria
        {
            get { return 1.0;}
        }

        public override double LinetypeScaleMultiplier
        {
            get { return 1.0;}
        }

        public override Autodesk.AutoCAD.DatabaseServices.Extents2d DeviceContextViewportCorners 
        {
            get { return new Autodesk.AutoCAD.DatabaseServices.Extents2d();}
        }

        // Method to perform perspective transformation
        public override Autodesk.AutoCAD.Geometry.Point3d DoPerspective(Autodesk.AutoCAD.Geometry.Point3d value)
        {
            return value;
        }

        // Method to perform inverse perspective transformation
        public override Autodesk.AutoCAD.Geometry.Point3d DoInversePerspective(Autodesk.AutoCAD.Geometry.Point3d value)
        {
            return value;
        }

        public override Autodesk.AutoCAD.Geometry.Vector3d ViewDirection => base.ViewDirection;
    }

#if false // rival copies: 017 EvvirelViewGeometry.cs (fuller), EvvirelContextV.cs, EvvirelSubVEntityTraits.cs are built
    // Custom implemented geometry class derived from ViewportGeometry
    class EvvirelViewGeometry : Autodesk.AutoCAD.GraphicsInterface.ViewportGeometry
    {
        public ObjectId m_acad_current_matId = ObjectId.Null;
        private Color blockRef_color;
        private DB.Entity m_entity;
        private Component_Mesh m_mesh;
        private Geo m_geo;
        public Dictionary<Autodesk.Aec.Modeler.Body, DB.ObjectId> m_bodies;
        private bool m_isBodyTriangulated;

        public EvvirelViewGeometry(Color br_color, DB.Entity ent, Geo geo , Component_Mesh mesh = null)
        {
            m_isBodyTriangulated = false;
            m_mesh = mesh;
            this.blockRef_color = br_color;

            //to handle meshes and their correct lvl instance
            m_entity = ent;
            // When the entity is itself a Geo it takes precedence over the passed-in geo, so
            // meshes pick up the level of their own object rather than the caller's.
            m_geo = ent is Geo ? (Geo)ent : geo;
            // Bodies are inherited only from a supplied mesh that already holds some; otherwise
            // m_bodies stays null and TryAecMaterial receives null.
            if (mesh != null && mesh.m_bodies.Count > 0) this.m_bodies = mesh.m_bodies;
        }

        public override bool DeviceContextPolygon(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextPolyline(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Matrix2d pixel, DB.ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Vector3d unRotated, ImageOrg originalImage, Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight)
        {
            return true;
        }

        public override bool PolygonEye(Point3dCollection points)
        {
            return true;
        }

        public override bool PolylineEye(Point3dCollection points)
        {
            return true;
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
        /// Exports the contents of a block record by type, then merges any faces into one mesh at
        /// the current position.
        /// </summary>
        public override bool Draw(Drawable value)
        {
            
            

            // Once the body counts as triangulated, further Draw calls emit nothing and still
            // report success.
            if (m_isBodyTriangulated)
                return true;
            // Only block table records are walked here; any other drawable is ignored, and true is
            // returned so the caller keeps going.
            BlockTableRecord btRecord = value as BlockTableRecord;
            if (btRecord != null)
            {
                List<DB.Entity> faces = new List<DB.Entity>();
                foreach (ObjectId objectId in btRecord)
                {
                    // Children are opened in the scene's current transaction, so this must run
                    // while that transaction is still open.
                    var ent = vimexpProject.m_current_scene.current_transaction.GetObject(objectId, OpenMode.ForRead) as DB.Entity;
                    Log.Write("Entity vw: {0}, id: {1}", ent.GetType().ToString(), ent.Handle.Value.ToString());
                    if (ent is Solid3d)
                    {
                        Utils.ExportSolid(ent, blockRef_color, m_geo);
                    }
                    else if (ent is Curve)
                    {
                        Utils.ExportCurve((Curve)ent, blockRef_color);
                    }
                    else if (ent is DB.Region)
                    {
                        Utils.ExportRegion((DB.Region)ent, blockRef_color);
                    }
                    else if (ent is Face)
                    {
                        // Faces are not exported one by one; they are gathered and later merged
                        // into a single mesh for the whole block record.
                        faces.Add(ent);
                    }
                    else if (ent is BlockReference)
                    {
                        // Nested block references recurse through a world draw that shares this
                        // block's color and geo, so nested content inherits them.
                        ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, ent, m_geo));
                    }
                    else
                    {
                        // Anything not matched above goes to the generic exporter, which needs the
                        // current transaction to open related objects.
                        Utils.ExportImpEntity(ent, blockRef_color, vimexpProject.m_current_scene.current_transaction);
                    }
                }
                if (faces.Count > 0)
                {
                    // Each face draws into this shared mesh, so Mesh and Shell below append
                    // surfaces to it instead of emitting separate objects.
                    var mesh = new Component_Mesh();
                    var m_materiallinker = new MaterialLinker();
                    foreach (DB.Entity face in faces)
                    {
                        face.WorldDraw(new EvvirelWorldDraw(blockRef_color, face, m_geo, mesh));
                    }

                    // Every material gathered from the faces is linked, so one linker covers all
                    // surfaces of the merged mesh.
                    foreach (vimexp.Guid mat in mesh.m_mats)
                    {
                        m_materiallinker.data.materials.Add(mat);
                    }


                    // Close reports whether the mesh is usable; when it returns false, none of the
                    // related components are added to the scene.
                    if (mesh.Close())
                    {
                        vimexpProject.m_current_scene.Add(mesh);

                        PropComponent m_props = new PropComponent(m_entity);
                        vimexpProject.m_current_scene.Add(m_props);

                        // The position comes from whatever transform is on top of TransformStack,
                        // so push and pop calls must stay balanced around this.
                        Component_position m_position = TransformStack.GetCurrentPosition(this.m_entity.LayerId);
                        m_position.data_prop_id = m_props.Id;
                        m_position.data_authoring_tool_id = m_props.authoring_tool_id;

                        vimexpProject.m_current_scene.Add(m_materiallinker);
                        MeshObjectDesc m_mesh_desc = new MeshObjectDesc(mesh.Id, m_materiallinker.Id, m_props.Id, m_geo);
                        // The position needs the descriptor's id before it is added, so the
                        // descriptor is built first.
                        m_position.data_model_id = m_mesh_desc.Id;

                        // The bounding box uses the position before any offset; the offset is
                        // applied afterwards only when it is non-zero.
                        vimexpProject.m_current_scene.AddBBoxPoint(mesh, m_position);
                        if (mesh.vOffset.LenghtSquared != 0)
                            m_position.UpdateByOffset(mesh.vOffset);

                        vimexpProject.m_current_scene.Add(m_mesh_desc);
                        vimexpProject.m_current_scene.Add(m_position);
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
        /// With no mesh supplied, each call builds, closes and emits its own mesh. With a supplied
        /// mesh, the surface is appended and the owner closes it later.
        /// </summary>
        public override bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("VD WD: OnMesh");
            // The material id is whatever SubEntityTraits.Material last set on this geometry, so
            // traits must be applied before the mesh call.
            var materialDesc = new MaterialDesc(m_entity,blockRef_color,m_acad_current_matId);
            // AEC body materials may replace the default material; m_bodies can be null here.
            materialDesc.TryAecMaterial(m_bodies, points);
            // The material is added to the scene even if the mesh later fails to close.
            vimexpProject.m_current_scene.Add(materialDesc);
            if (this.m_mesh == null)
            {             

                m_mesh = new Component_Mesh(points, rows, columns, vertexData, m_entity , materialDesc.m_mapper);
                bool closed=m_mesh.Close();
                if (closed)
                {
                    vimexpProject.m_current_scene.Add(m_mesh);

                    PropComponent m_props = new PropComponent(m_entity);
                    vimexpProject.m_current_scene.Add(m_props);

                    Component_position m_position = TransformStack.GetCurrentPosition(this.m_entity.LayerId);
                    m_position.data_prop_id = m_props.Id;
                    m_position.data_authoring_tool_id = m_props.authoring_tool_id;

                    MaterialLinker m_materiallinker = new MaterialLinker();
                    m_materiallinker.data.materials.Add(materialDesc.Id);
                    vimexpProject.m_current_scene.Add(m_materiallinker);
                    MeshObjectDesc m_mesh_desc = new MeshObjectDesc(m_mesh.Id, m_materiallinker.Id, m_props.Id,m_geo);
                    m_position.data_model_id = m_mesh_desc.Id;

                    vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, m_position);
                    if (m_mesh.vOffset.LenghtSquared != 0)
                        m_position.UpdateByOffset(m_mesh.vOffset);

                    vimexpProject.m_current_scene.Add(m_mesh_desc);
                    vimexpProject.m_current_scene.Add(m_position);
                }
                // Resetting to null makes the next Mesh or Shell call start a new standalone mesh
                // rather than append to this one.
                this.m_mesh = null;
            }
            else
            { 
                // The material id is recorded per surface so the owner can build a linker listing
                // all of them.
                this.m_mesh.m_mats.Add(materialDesc.Id);
                this.m_mesh.AddSurface(points, rows, columns, vertexData, m_entity,materialDesc.m_mapper);
                // Only a non-null bodies map is copied onto the mesh, so an existing map on it is
                // never cleared here.
                if (m_bodies != null)
                    this.m_mesh.m_bodies = m_bodies;
            }
            return true;
        }

        /// <summary>
        /// Identity, matching the viewport, so points reach Mesh and Shell in model coordinates.
        /// </summary>
        public override Matrix3d ModelToWorldTransform
        {
            get { return Matrix3d.Identity;}
        }

        public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, Autodesk.AutoCAD.Colors.EntityColorCollection outlineColors, LinetypeCollection outlineTypes, Autodesk.AutoCAD.Colors.EntityColorCollection fillColors, Autodesk.AutoCAD.Colors.TransparencyCollection fillOpacities)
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

        public override bool Polyline(Point3dCollection points, Vector3d normal, nint subEntityMarker)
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

        public override void PopClipBoundary() { }

        /// <summary>
        /// Pops the entry pushed by PushModelTransform(Matrix3d); each matrix push needs exactly
        /// one pop.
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

        /// <summary>
        /// This overload pushes the plane-to-world transform of the normal onto TransformStack.
        /// </summary>
        public override bool PushModelTransform(Vector3d normal)
        {
            return PushModelTransform(Matrix3d.PlaneToWorld(normal));
        }

        public override bool PushModelTransform(Matrix3d matrix)
        {
            // Each pushed matrix becomes its own position component in the scene, tied to the
            // entity's layer, and later meshes take their position from the top of the stack.
            Component_position m_position = TransformStack.PushTransform(matrix, this.m_entity.LayerId);
            vimexpProject.m_current_scene.Add(m_position);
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
        /// Follows the same standalone-or-append rule as Mesh, but builds from a face list instead
        /// of a row and column grid.
        /// </summary>
        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("VD WD: OnShell");
            var materialDesc = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            materialDesc.TryAecMaterial(m_bodies, points);
            vimexpProject.m_current_scene.Add(materialDesc);
            if (this.m_mesh == null)
            {
                // Unlike the Mesh path, the standalone constructor here gets no material mapper; a
                // mapper is passed only when appending a surface.
                m_mesh = new Component_Mesh(points, faces, vertexData, m_entity);
                bool closed = m_mesh.Close();
                if (closed)
                {
                    vimexpProject.m_current_scene.Add(m_mesh);

                    PropComponent m_props = new PropComponent(m_entity);
                    vimexpProject.m_current_scene.Add(m_props);

                    Component_position m_position = TransformStack.GetCurrentPosition(this.m_entity.LayerId);
                    m_position.data_prop_id = m_props.Id;
                    m_position.data_authoring_tool_id = m_props.authoring_tool_id;

                    MaterialLinker m_materiallinker = new MaterialLinker();
                    m_materiallinker.data.materials.Add(materialDesc.Id);
                    vimexpProject.m_current_scene.Add(m_materiallinker);
                    MeshObjectDesc m_mesh_desc = new MeshObjectDesc(m_mesh.Id, m_materiallinker.Id, m_props.Id, m_geo);
                    m_position.data_model_id = m_mesh_desc.Id;

                    vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, m_position);
                    if (m_mesh.vOffset.LenghtSquared != 0)
                        m_position.UpdateByOffset(m_mesh.vOffset);

                    vimexpProject.m_current_scene.Add(m_mesh_desc);
                    vimexpProject.m_current_scene.Add(m_position);
                }
                // Reset so that each standalone shell becomes a separate mesh.
                this.m_mesh = null;
            }
            else
            {
                this.m_mesh.m_mats.Add(materialDesc.Id);
                this.m_mesh.AddSurface(points, faces, vertexData, m_entity, materialDesc.m_mapper);
                if (m_bodies != null)
                    this.m_mesh.m_bodies = m_bodies;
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
            get { return Matrix3d.Identity;}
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

    // Custom implemented context class derived from Context
    public class EvvirelContextV : Autodesk.AutoCAD.GraphicsInterface.Context
    {
        /// <summary>
        /// Always reports the working database, which may differ from the active document's
        /// database.
        /// </summary>
        public override Autodesk.AutoCAD.DatabaseServices.Database Database => Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

        public override bool IsBoundaryClipping => false;


        public override bool IsPlotGeneration => false;

        public override bool IsPostScriptOut => false;
    }

    //SubEntityTraits
    class EvvirelSubVEntityTraits : Autodesk.AutoCAD.GraphicsInterface.SubEntityTraits
    {
        private EvvirelViewGeometry m_geometry;
        private Autodesk.AutoCAD.DatabaseServices.ObjectId material;
        private IntPtr markerId;
        public EvvirelSubVEntityTraits(EvvirelViewGeometry geometry)
        {
            m_geometry = geometry;
        }
        public override short Color { get; set; }

        public override int DrawFlags { get; set; }

        public override Autodesk.AutoCAD.GraphicsInterface.Fill Fill { get; set; }

        public override Autodesk.AutoCAD.GraphicsInterface.FillType FillType { get; set; }

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId Layer { get; set; }

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId LineType { get; set; }

        public override double LineTypeScale { get; set; }

        public override Autodesk.AutoCAD.DatabaseServices.LineWeight LineWeight { get; set; }

        public override Autodesk.AutoCAD.GraphicsInterface.Mapper Mapper { get; set; }

        /// <summary>
        /// The setter copies the id into the geometry, because Mesh and Shell read the current
        /// material from there and not from these traits.
        /// </summary>
        public override Autodesk.AutoCAD.DatabaseServices.ObjectId Material {
            get {
                return material;
            }
            set
            {
                material = value;
                m_geometry.m_acad_current_matId = value;
            }
        }

        public override Autodesk.AutoCAD.DatabaseServices.PlotStyleDescriptor PlotStyleDescriptor { get; set; }

        public override bool Sectionable { get; set; }

        public override bool SelectionOnlyGeometry { get; set; }

        public override void SetSelectionMarker(nint mrkrId)
        {
            markerId = mrkrId;
        }

        public override Autodesk.AutoCAD.GraphicsInterface.ShadowFlags ShadowFlags { get; set; }

        public override double Thickness { get; set; }

        public override Autodesk.AutoCAD.Colors.Transparency Transparency { get; set; }

        public override Autodesk.AutoCAD.Colors.EntityColor TrueColor { get; set; }

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId VisualStyle { get; set; }
    }

#endif
}
