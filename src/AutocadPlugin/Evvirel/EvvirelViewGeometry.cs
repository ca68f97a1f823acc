/*
 * Converts what a drawable emits into components of vimexpProject.m_current_scene: Mesh and Shell
 * build mesh components with material descriptors, Draw walks a block table record and routes each
 * entity to an export helper, and TryGetAecBodies streams an AEC Geo to split it into per-material
 * bodies. Each finished mesh is joined in the scene by a property component, a material linker, a
 * mesh object descriptor and a position taken from TransformStack. The field m_mesh is shared
 * state: when null, each Mesh or Shell call exports its own mesh; when set, surfaces accumulate
 * into it. Model-transform pushes and pops are mirrored on TransformStack, other transform pushes
 * are only counted, and the remaining primitives produce nothing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Aec.DatabaseServices;
using amazon.lib;

using System;
using System.Collections.Generic;

namespace Evvirel
{
    class EvvirelViewGeometry : ViewportGeometry
    {
        bool m_isBodyTriangulated = false;
        /// <summary>
        /// Block reference colour passed to every MaterialDesc and Utils export call made here.
        /// </summary>
        Autodesk.AutoCAD.Colors.Color blockRef_color = null;
        /// <summary>
        /// Source for PropComponent and MaterialDesc; its LayerId is read whenever a position is
        /// taken, so it must be non-null for any export.
        /// </summary>
        Autodesk.AutoCAD.DatabaseServices.Entity m_entity = null;
        /// <summary>
        /// Either supplied by the constructor or created in TryGetAecBodies; Mesh and Shell set it
        /// back to null after exporting a mesh they created themselves.
        /// </summary>
        Component_Mesh m_mesh = null;
        Autodesk.Aec.DatabaseServices.Geo m_geo = null;
        /// <summary>
        /// Written by EvvirelSubVEntityTraits.Material and read by Mesh and Shell for each new
        /// MaterialDesc; stays ObjectId.Null until the traits assign a material.
        /// </summary>
        public ObjectId m_acad_current_matId = ObjectId.Null;
        /// <summary>
        /// Bodies keyed to the material id picked for each; null unless the constructor's mesh
        /// already had bodies or TryGetAecBodies ran.
        /// </summary>
        public Dictionary<Autodesk.Aec.Modeler.Body, ObjectId> m_bodies = null;
        /// <summary>
        /// One entry per transform push: true when a matrix went onto TransformStack, false for
        /// pushes that only returned identity.
        /// </summary>
        Stack<bool> m_pushedTransforms = new Stack<bool>();

        /// <summary>
        /// Adopts the caller's mesh so later surfaces accumulate into it rather than being exported
        /// one by one.
        /// </summary>
        public EvvirelViewGeometry(Autodesk.AutoCAD.Colors.Color br_color, Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.Aec.DatabaseServices.Geo geo, Component_Mesh mesh = null)
        {
            m_mesh = mesh;
            blockRef_color = br_color;
            m_entity = ent;
            // An entity that is itself a Geo takes precedence over the geo argument.
            m_geo = ent is Autodesk.Aec.DatabaseServices.Geo ? ent as Autodesk.Aec.DatabaseServices.Geo : geo;
            // Dictionary is a reference type, so this shares the mesh's map rather than copying
            // it; an empty map leaves m_bodies null.
            if (mesh != null && mesh.m_bodies.Count > 0)
                m_bodies = mesh.m_bodies;
        }
        //---------------------------------------------------------------------------------------------
        public bool TryGetAecBodies(Autodesk.Aec.DatabaseServices.Geo geo)
        {
            if (geo == null)
                return false;

            Log.Write("vd: OnGeo : {0}", geo.Handle.Value.ToString());
            // Replaces any map taken from the constructor; only the per-material pass below fills
            // it.
            m_bodies = new Dictionary<Autodesk.Aec.Modeler.Body, ObjectId>();

            Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            DisplayRepresentationManager drm = new DisplayRepresentationManager(db);
            ObjectIdCollection dpcol = DisplayRepresentationManager.GetActiveDisplayRepresentationSets(db);

            List<vimexp.Guid> lMats = new List<vimexp.Guid>();

            // The scene keeps a single material-collecting stream; the previous one is disposed
            // before replacement, so only this Geo's results are read afterward.
            if (vimexpProject.m_current_scene.m_stream != null)
                vimexpProject.m_current_scene.m_stream.Dispose();

            vimexpProject.m_current_scene.m_stream = new StreamCollectMaterials(db);
            // With bodies combined, the loop below fetches one body per material id through
            // GetBody(matId).
            vimexpProject.m_current_scene.m_stream.CombineBodies = true;
            Autodesk.AutoCAD.Geometry.Matrix3d geo_mat = geo.GeoEcs.Inverse();
            // Display parameters for the current viewport's configuration bracket the Stream call:
            // pushed before, popped right after.
            vimexpProject.m_current_scene.m_stream.PushDisplayParameters(drm.DisplayConfigurationIdForCurrentViewport, vimexpProject.m_current_scene.current_transaction);
            vimexpProject.m_current_scene.m_stream.Stream(geo);
            vimexpProject.m_current_scene.m_stream.PopDisplayParameters();

            // Fallback when the stream found no materials: the drawable is streamed again for a
            // single combined body, described with ObjectId.Null as its material.
            if (vimexpProject.m_current_scene.m_stream.MaterialIds.Count == 0)
            {
                // no materials on vertices
                StreamCollectBodies stream = new StreamCollectBodies(db);
                stream.PushDisplayParameters(drm.DisplayConfigurationIdForCurrentViewport, vimexpProject.m_current_scene.current_transaction);
                stream.StreamDrawable(geo);
                stream.PopDisplayParameters();
                Autodesk.Aec.Modeler.Body bb = stream.GetBody();
                if (bb != null && bb.Vertices.Count == 0)
                {
                    DBObject obj = vimexpProject.m_current_scene.current_transaction.GetObject(drm.DisplayConfigurationIdForCurrentViewport, OpenMode.ForRead);
                }
                // A null body, or one with no vertices, ends the method before anything is added
                // to the scene.
                if (bb != null && bb.Vertices.Count > 0)
                {
                    MaterialDesc desc_ = new MaterialDesc(m_entity, blockRef_color, ObjectId.Null);
                    vimexpProject.m_current_scene.Add(desc_);
                    if (m_mesh == null)
                        m_mesh = new Component_Mesh();

                    m_mesh.AddBody(bb, desc_.Id);
                    lMats.Add(desc_.Id);
                }
                else { return false; } // error
            }
            // metarial extractor
            foreach (ObjectId matId in vimexpProject.m_current_scene.m_stream.MaterialIds)
            {
                // Each material id gets its body, an override material id from
                // Utils.GetOverrideMaterial, a descriptor and a surface in the shared mesh; lMats
                // records descriptor ids in the same order.
                MaterialDefinition material = (MaterialDefinition)vimexpProject.m_current_scene.current_transaction.GetObject(matId, OpenMode.ForRead);
                Autodesk.Aec.Modeler.Body body = vimexpProject.m_current_scene.m_stream.GetBody(matId);
                ObjectId matid_ = Utils.GetOverrideMaterial(material);
                // Dictionary.Add throws if the same body instance arrives under a second material.
                m_bodies.Add(body, matid_);
                MaterialDesc mdesc_ = new MaterialDesc(m_entity, blockRef_color, matid_);
                vimexpProject.m_current_scene.Add(mdesc_);
                if (m_mesh == null)
                    m_mesh = new Component_Mesh();

                m_mesh.AddBody(body, mdesc_.Id);
                lMats.Add(mdesc_.Id);
            }

            // make mesh properties
            if (lMats.Count > 0 && m_mesh != null && m_mesh.Close())
            {
                // Reached only when at least one descriptor was recorded and the mesh closes; the
                // linker lists every descriptor id so one mesh object can refer to all its
                // materials.
                MaterialLinker link = new MaterialLinker();
                foreach (vimexp.Guid gid in lMats)
                    link.data.materials.Add(gid);
                vimexpProject.m_current_scene.Add(link);
                vimexpProject.m_current_scene.Add(m_mesh);
                PropComponent prop_ = new PropComponent(m_entity);
                vimexpProject.m_current_scene.Add(prop_);
                // Position comes from the transform currently on TransformStack for the entity's
                // layer and is then linked to the property component and its authoring tool.
                Component_position pos = TransformStack.GetCurrentPosition(m_entity.LayerId);
                pos.data_prop_id = prop_.Id;
                pos.data_authoring_tool_id = prop_.authoring_tool_id;
                // Joins mesh, linker and properties; its id becomes the position's model id.
                MeshObjectDesc m_desc_ = new MeshObjectDesc(m_mesh.Id, link.Id, prop_.Id, m_geo);
                pos.data_model_id = m_desc_.Id;
                // The bounding box point is recorded before any offset is applied to the position.
                vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, pos);
                // LenghtSquared is zero only for a zero vector, e.g. (0,0,0); any other offset,
                // such as (2,0,0) with length squared 4, shifts the position by that vector.
                if (m_mesh.vOffset.LenghtSquared != 0)
                    pos.UpdateByOffset(m_mesh.vOffset);
                // Descriptor and position go in last, after every id they point to has been
                // assigned.
                vimexpProject.m_current_scene.Add(m_desc_);
                vimexpProject.m_current_scene.Add(pos);
                return true;
            }
            else { return false; } // error or no bodies
        }
        //---------------------------------------------------------------------------------------------
        public override bool DeviceContextPolygon(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            // Device-context, eye-space and curve primitives are accepted and produce no output;
            // only meshes, shells and block table records are exported.
            return true;
        }

        public override bool DeviceContextPolyline(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextRasterImage(Autodesk.AutoCAD.Geometry.Point3d origin, Autodesk.AutoCAD.Geometry.Vector3d u, Autodesk.AutoCAD.Geometry.Vector3d v, Autodesk.AutoCAD.Geometry.Matrix2d pixel, ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Autodesk.AutoCAD.Geometry.Vector3d unRotated, ImageOrg originalImage, Autodesk.AutoCAD.Geometry.Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight)
        {
            return true;
        }

        public override bool PolygonEye(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        public override bool PolylineEye(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        public override bool Circle(Autodesk.AutoCAD.Geometry.Point3d center, double radius, Autodesk.AutoCAD.Geometry.Vector3d normal)
        {
            return true;
        }

        public override bool Circle(Autodesk.AutoCAD.Geometry.Point3d firstPoint, Autodesk.AutoCAD.Geometry.Point3d secondPoint, Autodesk.AutoCAD.Geometry.Point3d thirdPoint)
        {
            return true;
        }

        public override bool CircularArc(Autodesk.AutoCAD.Geometry.Point3d center, double radius, Autodesk.AutoCAD.Geometry.Vector3d normal, Autodesk.AutoCAD.Geometry.Vector3d startVector, double sweepAngle, ArcType arcType)
        {
            return true;
        }

        public override bool CircularArc(Autodesk.AutoCAD.Geometry.Point3d start, Autodesk.AutoCAD.Geometry.Point3d point, Autodesk.AutoCAD.Geometry.Point3d endingPoint, ArcType arcType)
        {
            return true;
        }

        /// <summary>
        /// Only BlockTableRecord drawables are processed; any other drawable is accepted and
        /// produces nothing.
        /// </summary>
        public override bool Draw(Drawable value)
        {
            if (m_isBodyTriangulated)
                return true;

            // GENERAL

            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord bb = value as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
            if (bb != null)
            {
                List<Autodesk.AutoCAD.DatabaseServices.Entity> lFaces = new List<Autodesk.AutoCAD.DatabaseServices.Entity>();

                // The type tests run in order, so a Solid3d is routed before the Curve, Region and
                // Face checks are reached.
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in bb)
                {
                    // Opened read-only in the scene's current transaction; the result is
                    // dereferenced straight away, so each id must resolve to an Entity.
                    Autodesk.AutoCAD.DatabaseServices.Entity e = vimexpProject.m_current_scene.current_transaction.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    Log.Write("Entity vw: {0}, id: {1}", e.GetType().ToString(), e.Handle.Value.ToString());

                    if (e is Autodesk.AutoCAD.DatabaseServices.Solid3d)
                    {
                        Utils.ExportSolid(e, blockRef_color, m_geo);
                    }
                    else if (e is Autodesk.AutoCAD.DatabaseServices.Curve)
                    {
                        Utils.ExportCurve((Autodesk.AutoCAD.DatabaseServices.Curve)e, blockRef_color);
                    }
                    else if (e is Autodesk.AutoCAD.DatabaseServices.Region)
                    {
                        Utils.ExportRegion((Autodesk.AutoCAD.DatabaseServices.Region)e, blockRef_color);
                    }
                    else if (e is Autodesk.AutoCAD.DatabaseServices.Face)
                    {
                        // Faces are held back so they can be merged into a single mesh after the
                        // loop rather than exported one at a time.
                        lFaces.Add(e);
                    }
                    else if (e is Autodesk.AutoCAD.DatabaseServices.BlockReference)
                    {
                        // Nested block references are drawn through a fresh EvvirelWorldDraw
                        // carrying this block's colour and Geo.
                        e.WorldDraw(new EvvirelWorldDraw(blockRef_color, e, m_geo));
                    }
                    else
                    {
                        // Entity types not matched above go to the generic exporter, which also
                        // receives the transaction.
                        Utils.ExportImpEntity(e, blockRef_color, vimexpProject.m_current_scene.current_transaction);
                    }
                }

                // faces
                if (lFaces.Count > 0)
                {
                    // Every face draws into mesh_ through its own EvvirelWorldDraw, so all faces
                    // of the record end up in one mesh.
                    Component_Mesh mesh_ = new Component_Mesh();
                    MaterialLinker link = new MaterialLinker();
                    foreach (Autodesk.AutoCAD.DatabaseServices.Entity e in lFaces)
                    {
                        e.WorldDraw(new EvvirelWorldDraw(blockRef_color, e, m_geo, mesh_));
                    }

                    // Materials gathered during the face draws become the linker's list.
                    foreach (vimexp.Guid gid in mesh_.m_mats)
                        link.data.materials.Add(gid);

                    // If the face mesh fails to close, none of its components, the linker
                    // included, reach the scene.
                    if (mesh_.Close())
                    {
                        vimexpProject.m_current_scene.Add(mesh_);
                        PropComponent prop_ = new PropComponent(m_entity);
                        vimexpProject.m_current_scene.Add(prop_);
                        Component_position pos = TransformStack.GetCurrentPosition(m_entity.LayerId);
                        pos.data_prop_id = prop_.Id;
                        pos.data_authoring_tool_id = prop_.authoring_tool_id;
                        vimexpProject.m_current_scene.Add(link); // link add here <--------------------
                        MeshObjectDesc m_desc_ = new MeshObjectDesc(mesh_.Id, link.Id, prop_.Id, m_geo);
                        pos.data_model_id = m_desc_.Id;
                        // Same order as in TryGetAecBodies: bounding box with the unadjusted
                        // position, then the offset, then descriptor and position.
                        vimexpProject.m_current_scene.AddBBoxPoint(mesh_, pos);
                        if (mesh_.vOffset.LenghtSquared != 0)
                            pos.UpdateByOffset(mesh_.vOffset);
                        vimexpProject.m_current_scene.Add(m_desc_);
                        vimexpProject.m_current_scene.Add(pos);
                    }
                }
            }

            return true;
        }

        public override bool EllipticalArc(Autodesk.AutoCAD.Geometry.Point3d center, Autodesk.AutoCAD.Geometry.Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType)
        {
            return true;
        }

        public override bool Image(Autodesk.AutoCAD.GraphicsInterface.ImageBGRA32 imageSource, Autodesk.AutoCAD.Geometry.Point3d position, Autodesk.AutoCAD.Geometry.Vector3d u, Autodesk.AutoCAD.Geometry.Vector3d v)
        {
            return true;
        }

        public override bool Image(Autodesk.AutoCAD.GraphicsInterface.ImageBGRA32 imageSource, Autodesk.AutoCAD.Geometry.Point3d position, Autodesk.AutoCAD.Geometry.Vector3d u, Autodesk.AutoCAD.Geometry.Vector3d v, TransparencyMode transparencyMode)
        {
            return true;
        }

        /// <summary>
        /// Handles one emitted grid: builds a MaterialDesc from the material last set through the
        /// traits, then either exports a standalone mesh or appends the grid to the accumulating
        /// m_mesh.
        /// </summary>
        public override bool Mesh(int rows, int columns, Autodesk.AutoCAD.Geometry.Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {

            Log.Write("VD WD: OnMesh");

            MaterialDesc desc_ = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            // m_bodies may be null here when no bodies were collected for this geometry.
            desc_.TryAecMaterial(m_bodies, points);
            // The descriptor is added in both branches, and also when the standalone mesh later
            // fails to close.
            vimexpProject.m_current_scene.Add(desc_);
            if (m_mesh == null)
            {
                // The grid holds rows × columns points, e.g. 3 rows by 4 columns gives 12 points.
                m_mesh = new Component_Mesh(points, rows, columns, vertexData, m_entity, desc_.m_mapper);
                if( m_mesh.Close()) {
                vimexpProject.m_current_scene.Add(m_mesh);
                PropComponent prop_ = new PropComponent(m_entity);
                vimexpProject.m_current_scene.Add(prop_);
                Component_position pos = TransformStack.GetCurrentPosition(m_entity.LayerId);
                pos.data_prop_id = prop_.Id;
                pos.data_authoring_tool_id = prop_.authoring_tool_id;
                MaterialLinker link = new MaterialLinker();
                link.data.materials.Add(desc_.Id);
                vimexpProject.m_current_scene.Add(link);
                MeshObjectDesc m_desc_ = new MeshObjectDesc(m_mesh.Id, link.Id, prop_.Id, m_geo);
                pos.data_model_id = m_desc_.Id;
                vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, pos);
                if (m_mesh.vOffset.LenghtSquared != 0)
                    pos.UpdateByOffset(m_mesh.vOffset);
                vimexpProject.m_current_scene.Add(m_desc_);
                vimexpProject.m_current_scene.Add(pos);
                }
                // Reset so the next Mesh or Shell call also builds a standalone mesh; m_mesh
                // persists only when it was already non-null on entry.
                m_mesh = null;
            }
            else
            {
                // Accumulating branch: the descriptor id and surface are added to the mesh, but no
                // scene components are created for it here.
                m_mesh.m_mats.Add(desc_.Id);
                m_mesh.AddSurface(points, rows, columns, vertexData, m_entity, desc_.m_mapper);
                // Points the mesh's body map at the current one whenever one is set.
                if (m_bodies != null)
                    m_mesh.m_bodies = m_bodies;
            }
            return true;
        }

        /// <summary>
        /// Identity regardless of pushes; matrix pushes are kept on TransformStack instead of
        /// changing this value.
        /// </summary>
        public override Autodesk.AutoCAD.Geometry.Matrix3d ModelToWorldTransform
        {
            get { return Autodesk.AutoCAD.Geometry.Matrix3d.Identity; }
        }

        public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Autodesk.AutoCAD.Geometry.Point3d position, Autodesk.AutoCAD.Geometry.Vector3d u, Autodesk.AutoCAD.Geometry.Vector3d v)
        {
            return true;
        }

        public override bool PolyPolygon(Autodesk.AutoCAD.Geometry.UInt32Collection numPolygonPositions, Autodesk.AutoCAD.Geometry.Point3dCollection polygonPositions, Autodesk.AutoCAD.Geometry.UInt32Collection numPolygonPoints, Autodesk.AutoCAD.Geometry.Point3dCollection polygonPoints, Autodesk.AutoCAD.Colors.EntityColorCollection outlineColors, LinetypeCollection outlineTypes, Autodesk.AutoCAD.Colors.EntityColorCollection fillColors, Autodesk.AutoCAD.Colors.TransparencyCollection fillOpacities)
        {
            return true;
        }

        public override bool PolyPolyline(PolylineCollection polylineCollection)
        {
            return true;
        }

        public override bool Polygon(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.Geometry.Point3dCollection points, Autodesk.AutoCAD.Geometry.Vector3d normal, IntPtr subEntityMarker)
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

        public override bool Polypoint(Autodesk.AutoCAD.Geometry.Point3dCollection points, Autodesk.AutoCAD.Geometry.Vector3dCollection normals, Autodesk.AutoCAD.Geometry.IntPtrCollection subentityMarkers)
        {
            return true;
        }

        /// <summary>
        /// Clip boundaries are ignored, so pushes and pops of them need no matching.
        /// </summary>
        public override void PopClipBoundary()
        {
            return;
        }

        /// <summary>
        /// With nothing tracked TransformStack is still popped, e.g. push(matrix), pop, pop pops
        /// TransformStack twice.
        /// </summary>
        public override bool PopModelTransform()
        {
            // Each pop must match a matrix push. Pushes that put nothing on the stack are tracked
            // so their pops leave the stack's previous entry in place.
            if (m_pushedTransforms.Count == 0 || m_pushedTransforms.Pop())
                TransformStack.PopTransform();
            return true;
        }

        public override bool PushClipBoundary(ClipBoundary boundary)
        {
            return true;
        }

        public override bool PushModelTransform(Autodesk.AutoCAD.Geometry.Vector3d normal)
        {
            // A normal becomes its plane-to-world matrix and goes through the matrix push, so it
            // is tracked and popped the same way.
            return PushModelTransform(Autodesk.AutoCAD.Geometry.Matrix3d.PlaneToWorld(normal));
        }

        public override bool PushModelTransform(Autodesk.AutoCAD.Geometry.Matrix3d matrix)
        {
            // The new position for the entity's layer is added to the scene at once; the true
            // entry tells PopModelTransform to pop it later.
            Component_position pos = TransformStack.PushTransform(matrix, m_entity.LayerId);
            m_pushedTransforms.Push(true);
            vimexpProject.m_current_scene.Add(pos);
            return true;
        }

        public override Autodesk.AutoCAD.Geometry.Matrix3d PushOrientationTransform(OrientationBehavior behavior)
        {
            // Changes nothing on TransformStack; the false entry keeps its pop from removing an
            // earlier matrix. E.g. push(matrix), push(orientation), pop, pop: the first pop reads
            // false and keeps the matrix, the second reads true and pops it.
            m_pushedTransforms.Push(false);
            return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;
        }

        public override Autodesk.AutoCAD.Geometry.Matrix3d PushPositionTransform(PositionBehavior behavior, Autodesk.AutoCAD.Geometry.Point3d offset)
        {
            // Tracked as false and answered with identity, like the orientation push; the same
            // holds for both scale overloads below.
            m_pushedTransforms.Push(false);
            return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;
        }

        public override Autodesk.AutoCAD.Geometry.Matrix3d PushPositionTransform(PositionBehavior behavior, Autodesk.AutoCAD.Geometry.Point2d offset)
        {
            m_pushedTransforms.Push(false);
            return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;
        }

        public override Autodesk.AutoCAD.Geometry.Matrix3d PushScaleTransform(ScaleBehavior behavior, Autodesk.AutoCAD.Geometry.Point3d extents)
        {
            m_pushedTransforms.Push(false);
            return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;
        }

        public override Autodesk.AutoCAD.Geometry.Matrix3d PushScaleTransform(ScaleBehavior behavior, Autodesk.AutoCAD.Geometry.Point2d extents)
        {
            m_pushedTransforms.Push(false);
            return Autodesk.AutoCAD.Geometry.Matrix3d.Identity;
        }

        public override bool Ray(Autodesk.AutoCAD.Geometry.Point3d point1, Autodesk.AutoCAD.Geometry.Point3d point2)
        {
            return true;
        }

        public override bool RowOfDots(int count, Autodesk.AutoCAD.Geometry.Point3d start, Autodesk.AutoCAD.Geometry.Vector3d step)
        {
            return true;
        }

        /// <summary>
        /// Same flow as Mesh, for a shell given as points plus a face list; the standalone
        /// constructor receives no mapper, while AddSurface does.
        /// </summary>
        public override bool Shell(Autodesk.AutoCAD.Geometry.Point3dCollection points, Autodesk.AutoCAD.Geometry.IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            Log.Write("VD WD: OnShell");

            MaterialDesc desc_ = new MaterialDesc(m_entity, blockRef_color, m_acad_current_matId);
            desc_.TryAecMaterial(m_bodies, points);
            vimexpProject.m_current_scene.Add(desc_);
            if (m_mesh == null)
            {
                // The face list uses the shell format of a vertex count followed by that many
                // indices, e.g. 3,0,1,2 for one triangle.
                m_mesh = new Component_Mesh(points, faces, vertexData, m_entity);
                if ( m_mesh.Close()) {
                vimexpProject.m_current_scene.Add(m_mesh);
                PropComponent prop_ = new PropComponent(m_entity);
                vimexpProject.m_current_scene.Add(prop_);
                Component_position pos = TransformStack.GetCurrentPosition(m_entity.LayerId);
                pos.data_prop_id = prop_.Id;
                pos.data_authoring_tool_id = prop_.authoring_tool_id;
                MaterialLinker link = new MaterialLinker();
                link.data.materials.Add(desc_.Id);
                vimexpProject.m_current_scene.Add(link);
                MeshObjectDesc m_desc_ = new MeshObjectDesc(m_mesh.Id, link.Id, prop_.Id, m_geo);
                pos.data_model_id = m_desc_.Id;
                vimexpProject.m_current_scene.AddBBoxPoint(m_mesh, pos);
                if (m_mesh.vOffset.LenghtSquared != 0)
                    pos.UpdateByOffset(m_mesh.vOffset);
                vimexpProject.m_current_scene.Add(m_desc_);
                vimexpProject.m_current_scene.Add(pos);
                }
                // Reset as in Mesh, so each standalone shell is exported on its own.
                m_mesh = null;
            }
            else
            {
                m_mesh.m_mats.Add(desc_.Id);
                // Appended to the shared mesh; no scene components are created in this branch.
                m_mesh.AddSurface(points, faces, vertexData, m_entity, desc_.m_mapper);
                if (m_bodies != null)
                    m_mesh.m_bodies = m_bodies;
            }
            return true;
        }

        /// <summary>
        /// Text produces nothing in either overload.
        /// </summary>
        public override bool Text(Autodesk.AutoCAD.Geometry.Point3d position, Autodesk.AutoCAD.Geometry.Vector3d normal, Autodesk.AutoCAD.Geometry.Vector3d direction, double height, double width, double oblique, string message)
        {
            return true;
        }

        public override bool Text(Autodesk.AutoCAD.Geometry.Point3d position, Autodesk.AutoCAD.Geometry.Vector3d normal, Autodesk.AutoCAD.Geometry.Vector3d direction, string message, bool raw, TextStyle textStyle)
        {
            return true;
        }
        
        /// <summary>
        /// World lines, rays and xlines are accepted without output.
        /// </summary>
        public override bool WorldLine(Autodesk.AutoCAD.Geometry.Point3d startPoint, Autodesk.AutoCAD.Geometry.Point3d endPoint)
        {
            return true;
        }

        /// <summary>
        /// Identity, mirroring ModelToWorldTransform.
        /// </summary>
        public override Autodesk.AutoCAD.Geometry.Matrix3d WorldToModelTransform
        {
            get { return Autodesk.AutoCAD.Geometry.Matrix3d.Identity; }
        }

        public override bool Xline(Autodesk.AutoCAD.Geometry.Point3d point1, Autodesk.AutoCAD.Geometry.Point3d point2)
        {
            return true;
        }

        /// <summary>
        /// Curve edges are ignored like the other non-surface primitives.
        /// </summary>
        public override bool Edge(Autodesk.AutoCAD.Geometry.Curve2dCollection e)
        {
            return true;
        }
    }
}
