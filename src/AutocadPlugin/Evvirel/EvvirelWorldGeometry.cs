using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;

namespace Evvirel
{
    using amazon.lib;
    using Autodesk.Aec.Modeler;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using System;
    using System.Collections.Generic;
    using vim.Vimexp2;


    using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
    using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
    using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

    /// <summary>
    /// Defines the <see cref="EvvirelWorldGeometry" />.
    /// </summary>
    internal class EvvirelWorldGeometry : WorldGeometry
    {
        /// <summary>
        /// The m_blockRef color.
        /// </summary>
        private Color blockRef_color;

        /// <summary>
        /// The m_entity.
        /// </summary>
        private Entity m_entity;

        /// <summary>
        /// The m_acad_current_matId.
        /// </summary>
        public ObjectId m_acad_current_matId = ObjectId.Null;

        /// <summary>
        /// The m_mesh.
        /// </summary>
        private Component_Mesh m_mesh;
        private Geo m_geo;

        /// <summary>
        /// The m_bodies.
        /// key = body, value = material id
        /// </summary>
        public Dictionary<Body, ObjectId> m_bodies;

        private bool m_isBodyTriangulated;
        /// <summary>
        /// Initializes a new instance of the <see cref="EvvirelWorldGeometry"/> class.
        /// </summary>
        /// <param name="br_color">The br_color<see cref="Color"/>.</param>
        /// <param name="mesh">The mesh<see cref="Component_Mesh"/>.</param>
        /// <param name="ent">The ent<see cref="Entity"/>.</param>
        public EvvirelWorldGeometry(Color br_color, Entity ent, Geo geo, Component_Mesh mesh = null)
        {
            m_isBodyTriangulated = false;
            this.m_mesh = mesh;
            this.blockRef_color = br_color;
            this.m_entity = ent;
            // A Geo entity is its own source of AEC bodies. Any other entity uses the Geo passed
            // in by its caller, which may be null.
            this.m_geo = ent is Geo ? (Geo)ent : geo;
            // When a shared mesh already carries bodies, they are reused so that one block's faces
            // do not stream the Geo again. Otherwise, with a null Geo, m_bodies stays null.
            if (mesh != null && mesh.m_bodies.Count > 0) {
                m_bodies = mesh.m_bodies;
            } else {
                TryGetAecBodies(m_geo);
            }
        }

        /// <summary>
        /// Get Aec Body, Converts it from Doc coordinates to local coordinates of GEO, then provides material id for later OverrideMaterial
        /// </summary>
        /// <param name="geo"></param>
        public void TryGetAecBodies(Geo geo) {
            // With no Geo, m_bodies remains null. Mesh and Shell then pass null to TryAecMaterial,
            // and the shared-mesh branch skips copying bodies.
            if (geo == null) {
                return;
            }
            Log.Write("WD: OnGeo : {0}", geo.Handle.Value.ToString());
            m_bodies = new Dictionary<Body, ObjectId>();
            Database db = geo.Database;
            DisplayRepresentationManager drm = new DisplayRepresentationManager(db);
            // The scene holds one stream at a time. The previous one is disposed before it is
            // replaced, so only the latest Geo's bodies are retrievable.
            if (vimexpProject.m_current_scene.m_stream != null) {
                vimexpProject.m_current_scene.m_stream.Dispose();
            }

            vimexpProject.m_current_scene.m_stream = new StreamCollectMaterials(db);
            // CombineBodies is set so that GetBody returns one body per material id. The loop
            // below relies on that, since it keys each body once.
            vimexpProject.m_current_scene.m_stream.CombineBodies = true;
            // GeoEcs maps into the Geo's local system, so its inverse takes streamed bodies back
            // into world coordinates, matching the points that Mesh and Shell receive.
            Matrix3d bodyToWorld = geo.GeoEcs.Inverse();
            // Push and Pop must bracket Stream. The display configuration of the current viewport
            // decides which components are streamed.
            vimexpProject.m_current_scene.m_stream.PushDisplayParameters(drm.DisplayConfigurationIdForCurrentViewport, vimexpProject.m_current_scene.current_transaction);
            vimexpProject.m_current_scene.m_stream.Stream(geo);
            vimexpProject.m_current_scene.m_stream.PopDisplayParameters();
            int count = vimexpProject.m_current_scene.m_stream.MaterialIds.Count;
            // No materials means no bodies. m_bodies stays empty but not null.
            if (count == 0) {
                return;
            }
            foreach (ObjectId matId in vimexpProject.m_current_scene.m_stream.MaterialIds) {
                MaterialDefinition mat = (MaterialDefinition)vimexpProject.m_current_scene.current_transaction.GetObject(matId, OpenMode.ForRead);
                Body body = vimexpProject.m_current_scene.m_stream.GetBody(matId);
                // Transform returns a new body, so the result must be reassigned or the transform
                // is lost.
                body = body.Transform(bodyToWorld);
                ObjectId overrideId = Utils.GetOverrideMaterial(mat);
                // Keys are Body instances. Each material id contributes a distinct body, so Add
                // never sees a duplicate key here.
                m_bodies.Add(body, overrideId);
            }
        }

        /// <summary>
        /// The SetExtents.
        /// </summary>
        /// <param name="extents">The extents<see cref="Extents3d"/>.</param>
        public override void SetExtents(Extents3d extents)
        {

        }

        /// <summary>
        /// The StartAttributesSegment.
        /// </summary>
        public override void StartAttributesSegment()
        {

        }

        /// <summary>
        /// The Circle.
        /// </summary>
        /// <param name="center">The center<see cref="Point3d"/>.</param>
        /// <param name="radius">The radius<see cref="double"/>.</param>
        /// <param name="normal">The normal<see cref="Vector3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
            return true;
        }

        /// <summary>
        /// The Circle.
        /// </summary>
        /// <param name="firstPoint">The firstPoint<see cref="Point3d"/>.</param>
        /// <param name="secondPoint">The secondPoint<see cref="Point3d"/>.</param>
        /// <param name="thirdPoint">The thirdPoint<see cref="Point3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
        {
            return true;
        }

        /// <summary>
        /// The CircularArc.
        /// </summary>
        /// <param name="center">The center<see cref="Point3d"/>.</param>
        /// <param name="radius">The radius<see cref="double"/>.</param>
        /// <param name="normal">The normal<see cref="Vector3d"/>.</param>
        /// <param name="startVector">The startVector<see cref="Vector3d"/>.</param>
        /// <param name="sweepAngle">The sweepAngle<see cref="double"/>.</param>
        /// <param name="arcType">The arcType<see cref="ArcType"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType)
        {
            return true;
        }

        /// <summary>
        /// The CircularArc.
        /// </summary>
        /// <param name="start">The start<see cref="Point3d"/>.</param>
        /// <param name="point">The point<see cref="Point3d"/>.</param>
        /// <param name="endingPoint">The endingPoint<see cref="Point3d"/>.</param>
        /// <param name="arcType">The arcType<see cref="ArcType"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType)
        {
            return true;
        }
        /// <summary>
        /// The Draw.
        /// </summary>
        /// <param name="value">The value<see cref="Drawable"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Draw(Drawable value)
        {
            // When this flag is true, all drawing is skipped. It is set false in the constructor
            // and never set true in the code shown.
            if (this.m_isBodyTriangulated) {
                return true;
            }
            // Only block table records are walked. Any other drawable falls through and is
            // reported as drawn.
            BlockTableRecord btr = value as BlockTableRecord;
            if (btr != null) {
                List<Entity> surfases = new List<Entity>();
                foreach (ObjectId oid in btr) {
                    // The colour is reset for each entity, so a ByLayer lookup for one child does
                    // not leak into the next.
                    Autodesk.AutoCAD.Colors.Color curr_brcolor = this.blockRef_color;
                    // This assumes a transaction is open on the current scene and that every
                    // record member is an Entity. A non-entity would make ent null and throw at
                    // the Log call.
                    Entity ent = vimexpProject.m_current_scene.current_transaction.GetObject(oid, OpenMode.ForRead) as Entity;
                    Log.Write("Entity WD: {0}, id: {1}", ent.GetType().ToString(), ent.Handle.Value.ToString());
                    // Only nested block references use curr_brcolor. Every other branch passes the
                    // inherited block colour unchanged.
                    if (ent.EntityColor.IsByLayer) {
                        curr_brcolor = Utils.GetColorByLayer(ent, this.blockRef_color);
                    }
                    // MultiViewBlockReference derives from BlockReference, so this test must stay
                    // before the BlockReference branch or it would be recursed into instead of
                    // exported.
                    if (ent is MultiViewBlockReference) {
                        Utils.ExportImpEntity(ent, this.blockRef_color, vimexpProject.m_current_scene.current_transaction);
                    } else if (ent is Solid3d) {
                        // Each solid gets its own draw session and mesh. The shared Geo is passed
                        // on so AEC materials can still be matched.
                        ent.WorldDraw(new EvvirelWorldDraw(this.blockRef_color, ent, m_geo));
                    } else if (ent is Curve) {
                        Utils.ExportCurve(ent as Curve, this.blockRef_color);
                    } else if (ent is Region) {
                        Utils.ExportRegion(ent as Region, this.blockRef_color);
                    } else if (ent is Face || ent is PolyFaceMesh) {
                        surfases.Add(ent);
                    } else if (ent is BlockReference) {
                        // Invisible nested references are skipped entirely, geometry included.
                        if (ent.Visible) {
                            ent.WorldDraw(new EvvirelWorldDraw(curr_brcolor, ent, m_geo));
                        }
                    } else {
                        Utils.ExportImpEntity(ent, this.blockRef_color, vimexpProject.m_current_scene.current_transaction);
                    }
                }
                if (surfases.Count > 0) {
                    // One mesh and one material linker serve every collected surface. Each
                    // surface's draw appends to this mesh through the shared-mesh branch of Mesh
                    // or Shell.
                    Component_Mesh mesh = new Component_Mesh();
                    MaterialLinker material_linker = new MaterialLinker();
                    foreach (Entity surf in surfases) {
                        surf.WorldDraw(new EvvirelWorldDraw(this.blockRef_color, surf, m_geo, mesh));
                    }
                    // The material list is filled from m_mats after every surface has been drawn,
                    // so the linker holds one material per surface call in draw order.
                    foreach (vimexp.Guid guid in mesh.m_mats) {
                        material_linker.data.materials.Add(guid);
                    }
                    // Nothing from this block is added to the scene when Close fails. The material
                    // descriptions added during the surface draws stay in the scene.
                    if (mesh.Close()) {
                        vimexpProject.m_current_scene.Add(mesh);
                        PropComponent prop_component = new PropComponent(m_entity);
                        vimexpProject.m_current_scene.Add(prop_component);
                        // The placement is taken from the transform stack as it stands now, inside
                        // this block's pushed transform.
                        Component_position placement = TransformStack.GetCurrentPosition(this.m_entity.LayerId);
                        placement.data_prop_id = prop_component.Id;
                        // The placement must point at the property component before the mesh
                        // descriptor is made, because the descriptor id is only known afterwards.
                        placement.data_authoring_tool_id = prop_component.authoring_tool_id;
                        vimexpProject.m_current_scene.Add(material_linker);
                        MeshObjectDesc mesh_obj_desc = new MeshObjectDesc(mesh.Id, material_linker.Id, prop_component.Id, m_geo);
                        placement.data_model_id = mesh_obj_desc.Id;
                        // The bounding box is accumulated with the placement before any offset is
                        // applied, so the offset update must stay after this call.
                        vimexpProject.m_current_scene.AddBBoxPoint(mesh, placement);
                        // A nonzero vOffset means Close shifted the vertices. The placement is
                        // moved by the same vector to keep the world position.
                        if (mesh.vOffset.LenghtSquared != 0) {
                            placement.UpdateByOffset(mesh.vOffset);
                        }
                        // Descriptor and placement are added last, after every id they reference
                        // is already in the scene.
                        vimexpProject.m_current_scene.Add(mesh_obj_desc);
                        vimexpProject.m_current_scene.Add(placement);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The EllipticalArc.
        /// </summary>
        /// <param name="center">The center<see cref="Point3d"/>.</param>
        /// <param name="normal">The normal<see cref="Vector3d"/>.</param>
        /// <param name="majorAxisLength">The majorAxisLength<see cref="double"/>.</param>
        /// <param name="minorAxisLength">The minorAxisLength<see cref="double"/>.</param>
        /// <param name="startDegreeInRads">The startDegreeInRads<see cref="double"/>.</param>
        /// <param name="endDegreeInRads">The endDegreeInRads<see cref="double"/>.</param>
        /// <param name="tiltDegreeInRads">The tiltDegreeInRads<see cref="double"/>.</param>
        /// <param name="arcType">The arcType<see cref="ArcType"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType)
        {
            return true;
        }

        /// <summary>
        /// The Image.
        /// </summary>
        /// <param name="imageSource">The imageSource<see cref="ImageBGRA32"/>.</param>
        /// <param name="position">The position<see cref="Point3d"/>.</param>
        /// <param name="u">The u<see cref="Vector3d"/>.</param>
        /// <param name="v">The v<see cref="Vector3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        /// <summary>
        /// The Image.
        /// </summary>
        /// <param name="imageSource">The imageSource<see cref="ImageBGRA32"/>.</param>
        /// <param name="position">The position<see cref="Point3d"/>.</param>
        /// <param name="u">The u<see cref="Vector3d"/>.</param>
        /// <param name="v">The v<see cref="Vector3d"/>.</param>
        /// <param name="transparencyMode">The transparencyMode<see cref="TransparencyMode"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode)
        {
            return true;
        }

        /// <summary>
        /// The Mesh.
        /// </summary>
        /// <param name="rows">The rows<see cref="int"/>.</param>
        /// <param name="columns">The columns<see cref="int"/>.</param>
        /// <param name="points">The points<see cref="Point3dCollection"/>.</param>
        /// <param name="edgeData">The edgeData<see cref="EdgeData"/>.</param>
        /// <param name="faceData">The faceData<see cref="FaceData"/>.</param>
        /// <param name="vertexData">The vertexData<see cref="VertexData"/>.</param>
        /// <param name="bAutoGenerateNormals">The bAutoGenerateNormals<see cref="bool"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("WD: OnMesh");
            // The material is resolved for each Mesh call, using the most recent material set
            // through SubEntityTraits.
            MaterialDesc material_desc = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            // This matches the points against the AEC bodies to pick an override material.
            // m_bodies may be null when there is no Geo.
            material_desc.TryAecMaterial(m_bodies, points);
            // The material description is always added to the scene, even when the mesh later
            // fails to close.
            vimexpProject.m_current_scene.Add(material_desc);
            // With no shared mesh, each Mesh call becomes its own standalone scene object. With a
            // shared mesh, the surface is appended and the caller finishes it.
            if (this.m_mesh == null) {
                this.m_mesh = new Component_Mesh(points, rows, columns, vertexData, this.m_entity, material_desc.m_mapper);
                if (this.m_mesh.Close()) {
                    vimexpProject.m_current_scene.Add(this.m_mesh);
                    PropComponent prop_component = new PropComponent(this.m_entity);
                    vimexpProject.m_current_scene.Add(prop_component);
                    Component_position placement = TransformStack.GetCurrentPosition(this.m_entity.LayerId);
                    placement.data_prop_id = prop_component.Id;
                    placement.data_authoring_tool_id = prop_component.authoring_tool_id;
                    MaterialLinker material_linker = new MaterialLinker();
                    material_linker.data.materials.Add(material_desc.Id);
                    vimexpProject.m_current_scene.Add(material_linker);
                    MeshObjectDesc mesh_obj_desc = new MeshObjectDesc(this.m_mesh.Id, material_linker.Id, prop_component.Id, m_geo);
                    placement.data_model_id = mesh_obj_desc.Id;
                    vimexpProject.m_current_scene.AddBBoxPoint(this.m_mesh, placement);
                    if (this.m_mesh.vOffset.LenghtSquared != 0) {
                        placement.UpdateByOffset(this.m_mesh.vOffset);
                    }
                    vimexpProject.m_current_scene.Add(mesh_obj_desc);
                    vimexpProject.m_current_scene.Add(placement);
                }
                // The field is cleared so the next call on this geometry builds a new standalone
                // mesh and does not append to this one.
                this.m_mesh = null;
            } else {
                // The material id is recorded in the same order as the surface, so the caller's
                // linker lines up materials with surfaces.
                this.m_mesh.m_mats.Add(material_desc.Id);
                this.m_mesh.AddSurface(points, rows, columns, vertexData, this.m_entity, material_desc.m_mapper);
                // This carries the bodies over to the shared mesh, so later draws into it can
                // reuse them without streaming the Geo again.
                if (m_bodies != null) {
                    m_mesh.m_bodies = this.m_bodies;
                }
            }
            return true;
        }

        /// <summary>
        /// The ModelToWorldTransform.
        /// </summary>
        public override Matrix3d ModelToWorldTransform => Matrix3d.Identity;

        /// <summary>
        /// The OwnerDraw.
        /// </summary>
        /// <param name="gdiDrawObject">The gdiDrawObject<see cref="GdiDrawObject"/>.</param>
        /// <param name="position">The position<see cref="Point3d"/>.</param>
        /// <param name="u">The u<see cref="Vector3d"/>.</param>
        /// <param name="v">The v<see cref="Vector3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        /// <summary>
        /// The PolyPolygon.
        /// </summary>
        /// <param name="numPolygonPositions">The numPolygonPositions<see cref="UInt32Collection"/>.</param>
        /// <param name="polygonPositions">The polygonPositions<see cref="Point3dCollection"/>.</param>
        /// <param name="numPolygonPoints">The numPolygonPoints<see cref="UInt32Collection"/>.</param>
        /// <param name="polygonPoints">The polygonPoints<see cref="Point3dCollection"/>.</param>
        /// <param name="outlineColors">The outlineColors<see cref="EntityColorCollection"/>.</param>
        /// <param name="outlineTypes">The outlineTypes<see cref="LinetypeCollection"/>.</param>
        /// <param name="fillColors">The fillColors<see cref="EntityColorCollection"/>.</param>
        /// <param name="fillOpacities">The fillOpacities<see cref="TransparencyCollection"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities)
        {
            return true;
        }

        /// <summary>
        /// The PolyPolyline.
        /// </summary>
        /// <param name="polylineCollection">The polylineCollection<see cref="PolylineCollection"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool PolyPolyline(PolylineCollection polylineCollection)
        {
            return true;
        }

        /// <summary>
        /// The Polygon.
        /// </summary>
        /// <param name="points">The points<see cref="Point3dCollection"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Polygon(Point3dCollection points)
        {
            return true;
        }

        /// <summary>
        /// The Polyline.
        /// </summary>
        /// <param name="points">The points<see cref="Point3dCollection"/>.</param>
        /// <param name="normal">The normal<see cref="Vector3d"/>.</param>
        /// <param name="subEntityMarker">The subEntityMarker<see cref="IntPtr"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            return true;
        }

        /// <summary>
        /// The Polyline.
        /// </summary>
        /// <param name="polylineObj">The polylineObj<see cref="Autodesk.AutoCAD.GraphicsInterface.Polyline"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj)
        {
            return true;
        }

        /// <summary>
        /// The Polyline.
        /// </summary>
        /// <param name="value">The value<see cref="Autodesk.AutoCAD.DatabaseServices.Polyline"/>.</param>
        /// <param name="fromIndex">The fromIndex<see cref="int"/>.</param>
        /// <param name="segments">The segments<see cref="int"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Polyline(Polyline value, int fromIndex, int segments)
        {
            return true;
        }

        /// <summary>
        /// The Polypoint.
        /// </summary>
        /// <param name="points">The points<see cref="Point3dCollection"/>.</param>
        /// <param name="normals">The normals<see cref="Vector3dCollection"/>.</param>
        /// <param name="subentityMarkers">The subentityMarkers<see cref="IntPtrCollection"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers)
        {
            return true;
        }

        /// <summary>
        /// The PopClipBoundary.
        /// </summary>
        public override void PopClipBoundary()
        {

        }

        /// <summary>
        /// The PopModelTransform.
        /// </summary>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool PopModelTransform()
        {
            // With a shared mesh, pops go to its own surface stack first. Only when that stack is
            // empty does the pop reach the global TransformStack, which keeps push and pop
            // balanced for transforms pushed before the mesh existed.
            if ((this.m_mesh != null) && (this.m_mesh.m_surfase_transform.Count > 0)) {
                this.m_mesh.m_surfase_transform.Pop();
            } else {
                TransformStack.PopTransform();
            }
            return true;
        }

        /// <summary>
        /// The PushClipBoundary.
        /// </summary>
        /// <param name="boundary">The boundary<see cref="ClipBoundary"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool PushClipBoundary(ClipBoundary boundary)
        {
            return true;
        }

        /// <summary>
        /// The PushModelTransform.
        /// </summary>
        /// <param name="normal">The normal<see cref="Vector3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool PushModelTransform(Vector3d normal)
        {
            return PushModelTransform(Matrix3d.PlaneToWorld(normal));
        }

        /// <summary>
        /// The PushModelTransform.
        /// </summary>
        /// <param name="matrix">The matrix<see cref="Matrix3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool PushModelTransform(Matrix3d matrix)
        {
            // Inside a shared mesh, transforms stay local to the mesh's surfaces. Otherwise a
            // placement is pushed to the global stack and added to the scene right away.
            if (this.m_mesh != null) {
                this.m_mesh.m_surfase_transform.Push(matrix);
            } else {
                Component_position placement = TransformStack.PushTransform(matrix, this.m_entity.LayerId);
                vimexpProject.m_current_scene.Add(placement);
            }
            return true;
        }

        /// <summary>
        /// The PushOrientationTransform.
        /// </summary>
        /// <param name="behavior">The behavior<see cref="OrientationBehavior"/>.</param>
        /// <returns>The <see cref="Matrix3d"/>.</returns>
        public override Matrix3d PushOrientationTransform(OrientationBehavior behavior)
        {
            return Matrix3d.Identity;
        }

        /// <summary>
        /// The PushPositionTransform.
        /// </summary>
        /// <param name="behavior">The behavior<see cref="PositionBehavior"/>.</param>
        /// <param name="offset">The offset<see cref="Point3d"/>.</param>
        /// <returns>The <see cref="Matrix3d"/>.</returns>
        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset)
        {
            return Matrix3d.Identity;
        }

        /// <summary>
        /// The PushPositionTransform.
        /// </summary>
        /// <param name="behavior">The behavior<see cref="PositionBehavior"/>.</param>
        /// <param name="offset">The offset<see cref="Point2d"/>.</param>
        /// <returns>The <see cref="Matrix3d"/>.</returns>
        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset)
        {
            return Matrix3d.Identity;
        }

        /// <summary>
        /// The PushScaleTransform.
        /// </summary>
        /// <param name="behavior">The behavior<see cref="ScaleBehavior"/>.</param>
        /// <param name="extents">The extents<see cref="Point3d"/>.</param>
        /// <returns>The <see cref="Matrix3d"/>.</returns>
        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents)
        {
            return Matrix3d.Identity;
        }

        /// <summary>
        /// The PushScaleTransform.
        /// </summary>
        /// <param name="behavior">The behavior<see cref="ScaleBehavior"/>.</param>
        /// <param name="extents">The extents<see cref="Point2d"/>.</param>
        /// <returns>The <see cref="Matrix3d"/>.</returns>
        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents)
        {
            return Matrix3d.Identity;
        }

        /// <summary>
        /// The Ray.
        /// </summary>
        /// <param name="point1">The point1<see cref="Point3d"/>.</param>
        /// <param name="point2">The point2<see cref="Point3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Ray(Point3d point1, Point3d point2)
        {
            return true;
        }

        /// <summary>
        /// The RowOfDots.
        /// </summary>
        /// <param name="count">The count<see cref="int"/>.</param>
        /// <param name="start">The start<see cref="Point3d"/>.</param>
        /// <param name="step">The step<see cref="Vector3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool RowOfDots(int count, Point3d start, Vector3d step)
        {
            return true;
        }

        /// <summary>
        /// The Shell.
        /// </summary>
        /// <param name="points">The points<see cref="Point3dCollection"/>.</param>
        /// <param name="faces">The faces<see cref="IntegerCollection"/>.</param>
        /// <param name="edgeData">The edgeData<see cref="EdgeData"/>.</param>
        /// <param name="faceData">The faceData<see cref="FaceData"/>.</param>
        /// <param name="vertexData">The vertexData<see cref="VertexData"/>.</param>
        /// <param name="bAutoGenerateNormals">The bAutoGenerateNormals<see cref="bool"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("WD: OnShell ");
            // Same material resolution as Mesh. Every shell adds a material description whether or
            // not it closes.
            MaterialDesc material_desc = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            material_desc.TryAecMaterial(m_bodies, points);
            vimexpProject.m_current_scene.Add(material_desc);

            if (this.m_mesh == null) {
                // Unlike the grid form in Mesh, a standalone shell mesh is built without the
                // material mapper. The mapper is only passed when the shell is appended to a
                // shared mesh.
                this.m_mesh = new Component_Mesh(points, faces, vertexData, this.m_entity);
                if (this.m_mesh.Close()) {
                    vimexpProject.m_current_scene.Add(this.m_mesh);
                    PropComponent prop_component = new PropComponent(this.m_entity);
                    vimexpProject.m_current_scene.Add(prop_component);
                    Component_position placement = TransformStack.GetCurrentPosition(this.m_entity.LayerId);
                    placement.data_prop_id = prop_component.Id;
                    placement.data_authoring_tool_id = prop_component.authoring_tool_id;
                    MaterialLinker material_linker = new MaterialLinker();
                    material_linker.data.materials.Add(material_desc.Id);
                    vimexpProject.m_current_scene.Add(material_linker);
                    MeshObjectDesc mesh_obj_desc = new MeshObjectDesc(this.m_mesh.Id, material_linker.Id, prop_component.Id, m_geo);
                    placement.data_model_id = mesh_obj_desc.Id;
                    vimexpProject.m_current_scene.AddBBoxPoint(this.m_mesh, placement);
                    if (this.m_mesh.vOffset.LenghtSquared != 0) {
                        placement.UpdateByOffset(this.m_mesh.vOffset);
                    }
                    vimexpProject.m_current_scene.Add(mesh_obj_desc);
                    vimexpProject.m_current_scene.Add(placement);
                }
                // Cleared so the next Shell or Mesh call on this geometry starts a new standalone
                // mesh.
                this.m_mesh = null;
            } else {
                // Appending must keep m_mats and the surfaces in the same order, because the
                // caller builds one linker entry per m_mats element.
                this.m_mesh.m_mats.Add(material_desc.Id);
                this.m_mesh.AddSurface(points, faces, vertexData, this.m_entity, material_desc.m_mapper);
                if (m_bodies != null) {
                    m_mesh.m_bodies = this.m_bodies;
                }
            }
            return true;
        }

        /// <summary>
        /// The Text.
        /// </summary>
        /// <param name="position">The position<see cref="Point3d"/>.</param>
        /// <param name="normal">The normal<see cref="Vector3d"/>.</param>
        /// <param name="direction">The direction<see cref="Vector3d"/>.</param>
        /// <param name="height">The height<see cref="double"/>.</param>
        /// <param name="width">The width<see cref="double"/>.</param>
        /// <param name="oblique">The oblique<see cref="double"/>.</param>
        /// <param name="message">The message<see cref="string"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            return true;
        }

        /// <summary>
        /// The Text.
        /// </summary>
        /// <param name="position">The position<see cref="Point3d"/>.</param>
        /// <param name="normal">The normal<see cref="Vector3d"/>.</param>
        /// <param name="direction">The direction<see cref="Vector3d"/>.</param>
        /// <param name="message">The message<see cref="string"/>.</param>
        /// <param name="raw">The raw<see cref="bool"/>.</param>
        /// <param name="textStyle">The textStyle<see cref="TextStyle"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle)
        {
            return true;
        }

        /// <summary>
        /// The WorldLine.
        /// </summary>
        /// <param name="startPoint">The startPoint<see cref="Point3d"/>.</param>
        /// <param name="endPoint">The endPoint<see cref="Point3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            return true;
        }

        /// <summary>
        /// The WorldToModelTransform.
        /// </summary>
        public override Matrix3d WorldToModelTransform => Matrix3d.Identity;

        /// <summary>
        /// The Xline.
        /// </summary>
        /// <param name="point1">The point1<see cref="Point3d"/>.</param>
        /// <param name="point2">The point2<see cref="Point3d"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        /// <summary>
        /// The Edge.
        /// </summary>
        /// <param name="e">The e<see cref="Curve2dCollection"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Edge(Curve2dCollection e)
        {
            return true;
        }
    }
}
