/*
 * Static helpers for an AutoCAD plugin that turns drawing entities into scene records and supports
 * the export around them. It checks which AutoCAD-based product is running by scanning loaded
 * assemblies, closes every open drawing, finds the Plant 3D project file and open sheet sets, and
 * places a camera for an orthographic view. The camera placement casts rays and tests them against
 * entity bounding boxes in BoundsToBrep. For export, the Export methods draw an entity through
 * EvvirelWorldDraw or EvvirelViewportDraw into a Component_Mesh, and when the mesh closes,
 * ExportRutine adds the mesh, properties, materials, descriptor and position to
 * vimexpProject.m_current_scene. Several methods open objects through that scene's
 * current_transaction, so it must be open when they are called.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using System.Collections.Generic;
using amazon.lib;
using vim.Vimexp2;
using System.Security.Cryptography;
using vimexp;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using Autodesk.AutoCAD.EditorInput;
using ACSMCOMPONENTS23Lib;
using Autodesk.AutoCAD.GraphicsSystem;

using Autodesk.ProcessPower.ProjectManager;
using System.Reflection;
using System.Linq;
using Color = Autodesk.AutoCAD.Colors.Color;
using static vim.SSheet;

namespace Evvirel
{
    /// <summary>
    /// All members are static; the only mutable state is the shared project name below.
    /// </summary>
    class Utils
    {
        public const float MinFov = 10;
        public const float MaxFov = 80;
        public const float DistanceToTargetThreshold = 0.1f;
        public const float DefaultViewDistance = 1000;

        /// <summary>
        /// Backing store for active_project_name, starting as an empty string and shared by every
        /// caller in the process.
        /// </summary>
        static string m_project_name = string.Empty;
        public static string active_project_name { get { return m_project_name; } set { m_project_name = value; } }


        /// <summary>
        /// Tests whether segment l hits the axis-aligned bounding box of ent. It builds the six box
        /// faces as closed 3D polylines, turns them into regions, and asks each region's Brep for
        /// line containment. Returns true when any face is hit, and moves closest to whichever hit
        /// lies nearest position; a closest value that is already nearer is kept. Returns false
        /// with closest untouched when ent or its bounds are null.
        /// </summary>
        static private bool BoundsToBrep(Entity ent, Point3d position, ref Point3d closest, Line3d l)
        {
            DBObjectCollection DBOC = new DBObjectCollection();
            bool temp = false;
            if (ent != null && ent.Bounds != null)
            {
                Extents3d box = (Extents3d)ent.Bounds;
                double value = 0.001;
                // Boxes thinner than 0.001 in any axis are treated as no hit; for example, a line
                // drawn in the XY plane has a Z extent of 0, so it is never reported as hit.
                if (Math.Abs(box.MaxPoint.X - box.MinPoint.X) < value || Math.Abs(box.MaxPoint.Y - box.MinPoint.Y) < value
                    || Math.Abs(box.MaxPoint.Z - box.MinPoint.Z) < value)
                    return false;

                // Each group of four corners below is one face: Y=min, Y=max, X=min, X=max, Z=min
                // and Z=max in that order.
                Point3dCollection myCollection = new Point3dCollection();
                myCollection.Add(box.MinPoint);
                myCollection.Add(new Point3d(box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.Z));
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MaxPoint.Z));
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MinPoint.Z));
                Polyline3d face = new Polyline3d(Poly3dType.SimplePoly, myCollection, true);
                DBOC.Add(face);

                myCollection = new Point3dCollection();
                myCollection.Add(new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MinPoint.Z));
                myCollection.Add(new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MaxPoint.Z));
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z));
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MaxPoint.Y, box.MinPoint.Z));
                face = new Polyline3d(Poly3dType.SimplePoly, myCollection, true);
                DBOC.Add(face);

                myCollection = new Point3dCollection();
                myCollection.Add(box.MinPoint);
                myCollection.Add(new Point3d(box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.Z));
                myCollection.Add(new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MaxPoint.Z));
                myCollection.Add(new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MinPoint.Z));
                face = new Polyline3d(Poly3dType.SimplePoly, myCollection, true);
                DBOC.Add(face);

                myCollection = new Point3dCollection();
                myCollection.Add(box.MaxPoint);
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MaxPoint.Y, box.MinPoint.Z));
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MinPoint.Z));
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MaxPoint.Z));
                face = new Polyline3d(Poly3dType.SimplePoly, myCollection, true);
                DBOC.Add(face);

                myCollection = new Point3dCollection();
                myCollection.Add(box.MinPoint);
                myCollection.Add(new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MinPoint.Z));
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MaxPoint.Y, box.MinPoint.Z));
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MinPoint.Z));
                face = new Polyline3d(Poly3dType.SimplePoly, myCollection, true);
                DBOC.Add(face);

                myCollection = new Point3dCollection();
                myCollection.Add(box.MaxPoint);
                myCollection.Add(new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MaxPoint.Z));
                myCollection.Add(new Point3d(box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.Z));
                myCollection.Add(new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MaxPoint.Z));
                face = new Polyline3d(Poly3dType.SimplePoly, myCollection, true);
                DBOC.Add(face);

                try
                {
                    // Failures while creating regions or testing containment are swallowed; temp
                    // and closest keep whatever was found before the failure.
                    DBObjectCollection myRegionCollection = Region.CreateFromCurves(DBOC);

                    foreach (Region myRegion in myRegionCollection)
                    {
                        using (Brep brepRegion = new Brep(myRegion))
                        {
                            // Check each region for containment of the test point
                            Hit[] pts = brepRegion.GetLineContainment(l, 2);
                            if (pts != null && pts.Length > 0)
                            {
                                temp = true;

                                foreach (Hit h in pts)
                                {
                                    // Keeps the running nearest point: each hit replaces closest
                                    // only if it is nearer to position.
                                    closest = (position - closest).Length < (position - h.Point).Length ? closest : h.Point;
                                }
                            }
                        }
                        // Remove the region from memory, as we're done with it
                        myRegion.Dispose();
                    }


                }
                catch (Exception)
                {
                }
                // The face polylines are disposed whether or not region creation succeeded.
                foreach (DBObject faceObj in DBOC)
                    faceObj.Dispose();
            }
            return temp;
        }

        static public bool IsCivil3DApp()
        {
            Assembly[] myArray = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly ab in myArray)
            {
                // The match is a substring test on the lowercased full assembly name, which
                // includes version and culture.
                if (ab.GetName().ToString().ToLower().Contains("aeccdbmgd")) return true;
            }

            return false;
        }

        static public bool IsPlant3DApp()
        {
            Assembly[] myArray = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly ab in myArray)
            {
                // Same substring test as IsCivil3DApp, here on the Plant 3D project manager
                // assembly.
                if (ab.GetName().ToString().ToLower().Contains("pnpprojectmanagermgd")) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the sheet set databases known to the sheet set manager and returns true on the
        /// first one whose file name appears inside sheet_set_path. Because the test is a substring
        /// match, any longer path that contains that file name also counts.
        /// </summary>
        static public bool IsSheetSetLoaded(string sheet_set_path)
        {
            AcSmSheetSetMgr sheetManager = new AcSmSheetSetMgr();
            IAcSmEnumDatabase enumer = sheetManager.GetDatabaseEnumerator();
            AcSmDatabase sheetset = enumer.Next();
            while (sheetset != null)
            {
                var name = sheetset.GetFileName();
                if (sheet_set_path.Contains(sheetset.GetFileName()))
                    return true;
                sheetset = enumer.Next();
            }
            return false;
        }

        /// <summary>
        /// Returns the full path of Project.xml in the current Plant 3D project folder. It returns
        /// an empty string when there is no current project or the lookup throws; the exception is
        /// logged.
        /// </summary>
        static public string GetPlant3DProjectPath()
        {
            string pnid = string.Empty;
            try
            {
                PlantProject project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
                if (project != null)
                    pnid = Path.Combine(project.ProjectFolderPath, "Project.xml");
            }
            catch (Exception ex)
            {
                Log.Write("During GetPlant3DProjectPath Exception occured: {0}", ex.ToString());
            }
            return pnid;
        }

        static public void SetShaded()
        {
        }

        /// <summary>
        /// Closes every open drawing. Read-only drawings are discarded, unmodified drawings are
        /// discarded, and modified drawings are saved under their current name.
        /// </summary>
        static public void CLoseAllDocuments()
        {
            var DocCol = Application.DocumentManager;
            {
                // Closing removes the drawing from DocCol, so a copy of the list is walked.
                foreach (Document doc in DocCol.Cast<Document>().ToList())
                {
                    // When any command other than CD is running, the control string is queued to
                    // that drawing first.
                    if (doc.CommandInProgress != "" && doc.CommandInProgress != "CD")
                    {
                        doc.SendStringToExecute("\x3\x3", true, false, false);
                    }
                    if (doc.IsReadOnly)
                    {
                        doc.CloseAndDiscard();
                        continue;
                    }

                    // Each drawing is made active before DBMOD is read, because
                    // Application.GetSystemVariable reads the active document's value.
                    if (DocCol.MdiActiveDocument != doc)
                    {
                        DocCol.MdiActiveDocument = doc;
                    }

                    // A DBMOD of 0 means the database has no unsaved changes.
                    int n = Convert.ToInt32(Application.GetSystemVariable("DBMOD"));
                    if (n == 0)
                    {
                        doc.CloseAndDiscard();
                    }
                    else
                    {
                        doc.CloseAndSave(doc.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Finds a camera position for the view in acView by sweeping rays parallel to the view
        /// direction over the view area until one hits an entity in model space. The camera is then
        /// placed one view height back from the nearest hit. The result is converted from drawing
        /// units to feet. If the sweep leaves the view area with no hit, the unconverted input
        /// position is returned. If there is no current viewport, the input position is returned
        /// scaled by the conversion factor.
        /// </summary>
        public static Point3d CalculateOrthoCameraPosition(Transaction tr,
                                                           ViewTableRecord acView,
                                                           Point3d position)
        {
            Point3d initialPosition = position;
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;
            Editor acDocEd = acDoc.Editor;
            // Factor that converts drawing units to feet; for an inch drawing it is 1/12.
            double conversion = UnitsConverter.GetConversionFactor(acCurDb.Insunits, UnitsValue.Feet);
            try
            {
                BlockTable acBlkTbl;
                acBlkTbl = tr.GetObject(acCurDb.BlockTableId,
                                        OpenMode.ForRead) as BlockTable;
                BlockTableRecord acBlkTblRec;
                acBlkTblRec = tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace],
                                        OpenMode.ForRead) as BlockTableRecord;
                if (!acCurDb.CurrentViewportTableRecordId.IsNull)
                {
                    ViewportTableRecord acVPTblRec;
                    acVPTblRec = tr.GetObject(acCurDb.CurrentViewportTableRecordId,
                                                 OpenMode.ForRead) as ViewportTableRecord;

                    //Orientation
                    Vector3d dir = acView.ViewDirection;
                    //Center
                    Point2d center = acView.CenterPoint;
                    //Target
                    Point3d target = acView.Target;
                    //Twist
                    double twist = acView.ViewTwist;
                    double height = acView.Height;
                    double width = acView.Width;

                    Matrix3d mx1;
                    // mx3 maps view-plane coordinates into world space: a plane built from the
                    // view direction, shifted to the target, then rotated by -twist about the view
                    // direction through the target.
                    mx1 = Matrix3d.PlaneToWorld(dir);
                    mx1 = mx1.PreMultiplyBy(Matrix3d.Displacement(target - Point3d.Origin));
                    var mx3 = mx1.PreMultiplyBy(Matrix3d.Rotation(-twist, dir, target));

                    Point3d pt1 = new Point3d(acView.CenterPoint.X, acView.CenterPoint.Y, 0);
                    Vector3d direction = acView.ViewDirection;
                    var dirUnit = direction.DivideBy(acView.ViewDirection.Length);
                    double tetta = 0.5;
                    double alfa = 0.1;
                    double teta = 0.0;
                    double alfaa = 0.0;
                    bool temp = false;
                    double cosT = 0.0;
                    double sinT = 0.0;
                    double step = 0.0;
                    Point3d cPos = new Point3d();

                    // The sample point moves along a spiral. Each pass uses the angle and radius
                    // from the previous pass, and then the angle grows by 0.5 rad and the radius
                    // by 0.1. The first pass tests the view center (radius 0). The second pass
                    // uses radius 0.1 at 0.5 rad, which gives an X offset of about
                    // 0.1*0.8776*Width/2 = 0.044*Width. Because temp is OR-accumulated, the loop
                    // ends on the first pass where any entity is hit.
                    while (!temp)
                    {
                        cPos = new Point3d(acView.CenterPoint.X + cosT * alfaa * acView.Width / 2,
                                           acView.CenterPoint.Y + sinT * alfaa * acView.Height / 2, 0);

                        // The spiral is abandoned once the sample leaves the rectangle of
                        // half-size Width by Height around the center. This happens after roughly
                        // twenty passes, when the radius exceeds 2.
                        if (cPos.X > acView.CenterPoint.X + acView.Width || cPos.X < acView.CenterPoint.X - acView.Width
                            || cPos.Y > acView.CenterPoint.Y + acView.Height || cPos.Y < acView.CenterPoint.Y - acView.Height)
                        {
                            return initialPosition;
                        }

                        step += tetta;
                        alfaa += alfa;
                        cosT = Math.Cos(step);
                        sinT = Math.Sin(step);

                        cPos = cPos.TransformBy(mx3);

                        // The test segment spans 5000 feet on each side of the sample point along
                        // the view direction. In an inch drawing, 5000/(1/12) = 60000 units each
                        // way.
                        Point3d minp = cPos.Subtract(dirUnit * 5000 / conversion);
                        position = cPos.Add(dirUnit * 5000 / conversion);

                        Line3d rt = new Line3d(position, minp);

                        Point3dCollection pts = new Point3dCollection();
                        // Every model-space entity is tested on every pass; block references are
                        // exploded and their parts tested one by one.
                        foreach (ObjectId id in acBlkTblRec)
                        {
                            var ent = (tr.GetObject(id, OpenMode.ForRead) as Entity);
                            DBObjectCollection sub = new DBObjectCollection();
                            if (ent is BlockReference)
                            {
                                ent.Explode(sub);
                                foreach (var pline in sub)
                                    temp |= BoundsToBrep(pline as Entity, position, ref minp, rt);
                                foreach (DBObject subObj in sub)
                                    subObj.Dispose();
                            }
                            else
                            {
                                temp |= BoundsToBrep(ent, position, ref minp, rt);
                            }
                        }
                        // The camera backs off one view height from the nearest hit along the view
                        // direction.
                        if (temp) position = minp + dirUnit.MultiplyBy(acView.Height);
                    }
                }
            }
            catch (Exception ex)
            {
                // After the exception is logged, position holds whatever value it had reached and
                // is still converted on return.
                Log.Write("During creating viewpoint exception occured {0}", ex.ToString());
            }
            return position.MultiplyBy(conversion);
        }

        /// <summary>
        /// Extrudes the region by 0.001 into a thin solid and draws it through EvvirelWorldDraw,
        /// with the region as the entity and no geometry. The temporary solid is disposed;
        /// exceptions are traced.
        /// </summary>
        public static void ExportRegion(Region region, Color br_color)
        {
            try
            {
                Solid3d solid = new Solid3d();
                solid.Extrude(region, 0.001f, 0);

                solid.WorldDraw(new EvvirelWorldDraw(br_color, region, null));
                solid.Dispose();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(
                    $"ExportRegion exception: {e.Message}, Stack: {e.StackTrace}");
            }
        }

        /// <summary>
        /// World-draws ent into a newly created Component_Mesh, so whatever mesh argument is passed
        /// is replaced. The mesh goes on to ExportRutine only when Close succeeds.
        /// </summary>
        public static void ExportSolid(Entity ent, Color br_color, Geo geo, Component_Mesh mesh = null)
        {
            mesh = new Component_Mesh();
            ent.WorldDraw(new EvvirelWorldDraw(br_color, ent, geo, mesh));
            if (mesh.Close())
                ExportRutine(mesh, ent, br_color);
        }

        /// <summary>
        /// Chooses a mesh builder by curve type, and each successful Close goes to ExportRutine.
        /// Lines with zero thickness are skipped. Circles and arcs are skipped when their collision
        /// type is None or their thickness is zero. Splines are skipped. Any other curve is
        /// viewport-drawn using the scene's current transaction.
        /// </summary>
        public static void ExportCurve(Curve curve, Color br_color)
        {
            if (curve is Polyline3d)
            {
                var polyLine3d = (curve as Polyline3d);
                Component_Mesh mesh = new Component_Mesh(polyLine3d);
                if (mesh.Close())
                    ExportRutine(mesh, curve, br_color);
            }
            else if (curve is Polyline)
            {
                Polyline polyLine = (curve as Polyline);
                Component_Mesh mesh = new Component_Mesh(polyLine);
                if (mesh.Close())
                    ExportRutine(mesh, curve, br_color);
            }
            else if (curve is Line)
            {
                Line line = (curve as Line);
                if (line.Thickness == 0) return;
                Component_Mesh mesh = new Component_Mesh(line);
                if (mesh.Close())
                    ExportRutine(mesh, curve, br_color);
            }
            else if (curve is Circle)
            {
                Circle circle = (curve as Circle);
                if (circle.CollisionType == Autodesk.AutoCAD.DatabaseServices.CollisionType.None || circle.Thickness == 0) return;
                Component_Mesh mesh = new Component_Mesh(circle);
                if (mesh.Close())
                    ExportRutine(mesh, curve, br_color);
            }
            else if (curve is Arc)
            {
                Arc arc = (curve as Arc);
                if (arc.CollisionType == Autodesk.AutoCAD.DatabaseServices.CollisionType.None || arc.Thickness == 0) return;
                Component_Mesh mesh = new Component_Mesh(arc);
                if (mesh.Close())
                    ExportRutine(mesh, curve, br_color);
            }
            else
            {
                try
                {
                    if (curve is Spline) return;
                    var geo = (curve as Geo);
                    curve.ViewportDraw(new EvvirelViewportDraw(br_color, ent: curve, geo: geo, tr: vimexpProject.m_current_scene.current_transaction));

                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(
                        $"ExportCurve export exception: {e.Message}, stacktrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Tries a viewport draw first. If the mesh does not close, it world-draws into the same
        /// mesh and tries Close again. Exceptions are logged.
        /// </summary>
        public static void ExportImpEntity(Entity ent, Color br_color, Transaction tr)
        {
            try
            {
                Component_Mesh mesh = new Component_Mesh();
                ent.ViewportDraw(new EvvirelViewportDraw(br_color, ent, null, tr, mesh));

                if (mesh.Close())
                    ExportRutine(mesh, ent, br_color);
                else
                {
                    ent.WorldDraw(new EvvirelWorldDraw(br_color, ent, null, mesh));
                    if (mesh.Close())
                        ExportRutine(mesh, ent, br_color);
                }
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("Exception occurred ExportImpEntity : {0} ", ex.ToString());
            }
        }

        /// <summary>
        /// Registers a finished mesh in the current scene, together with its property component,
        /// material linker, descriptor and position. Each id is read after its object has been
        /// added to the scene, and cpos is added last, once it carries the prop, authoring tool and
        /// model ids.
        /// </summary>
        public static void ExportRutine(Component_Mesh mesh, Entity ent, Color br_color)
        {

            Component_position cpos = TransformStack.GetCurrentPosition(ent.LayerId);
            // The bounding box point is recorded before cpos is shifted by the mesh offset.
            vimexpProject.m_current_scene.AddBBoxPoint(mesh, cpos);
            if (mesh.vOffset.LenghtSquared != 0)
                cpos.UpdateByOffset(mesh.vOffset);

            vimexpProject.m_current_scene.Add(mesh);

            PropComponent cprop = new PropComponent(ent);
            vimexpProject.m_current_scene.Add(cprop);
            cpos.data_prop_id = cprop.Id;
            cpos.data_authoring_tool_id = cprop.authoring_tool_id;

            MaterialLinker mlink = new MaterialLinker();
            // When the mesh has no materials of its own, one MaterialDesc built from the entity
            // and color is linked once per surface; three surfaces give three copies of the same
            // id.
            if (mesh.m_mats.Count > 0)
            {
                foreach (var mid in mesh.m_mats)
                    mlink.data.materials.Add(mid);
            }
            else
            {
                MaterialDesc mdesc = new MaterialDesc(ent, br_color, ObjectId.Null);
                vimexpProject.m_current_scene.Add(mdesc);
                for (int i = 0; i < mesh.data.surfaces.Count; i++)
                    mlink.data.materials.Add(mdesc.Id);
            }
            vimexpProject.m_current_scene.Add(mlink);

            MeshObjectDesc desc = new MeshObjectDesc(mesh.Id, mlink.Id, cprop.Id, ent as Geo);
            cpos.data_model_id = desc.Id;
            vimexpProject.m_current_scene.Add(desc);
            vimexpProject.m_current_scene.Add(cpos);
        }

        /// <summary>
        /// Entities on layer "0" take br_color when it is supplied; every other layer, and layer
        /// "0" with a null br_color, returns the layer's color. The layer is opened through the
        /// scene's current transaction.
        /// </summary>
        public static Color GetColorByLayer(Entity ent, Color br_color)
        {
            Autodesk.AutoCAD.DatabaseServices.ObjectId id = ent.LayerId;
            LayerTableRecord lyr = (LayerTableRecord)vimexpProject.m_current_scene.current_transaction.GetObject(id, OpenMode.ForRead);
            bool isZero = lyr.Name == "0";
            if (isZero && br_color != null)
            {
                return br_color;
            }
            return lyr.Color;
        }

        /// <summary>
        /// Builds a rotation whose columns are x, y and dir, a right-handed frame (a dir of +Z gives
        /// the identity). When dir points along X, the cross product with X would be zero, so -Y is
        /// used as the y axis instead.
        /// </summary>
        public static Matrix3d GetMatrixByNormal(Vector3d dir)
        {
            // dir is used as given while x and y are normalized, so a non-unit dir scales the
            // third column.
            Vector3d yVector = (Math.Abs(dir.X) < 1.0) ? dir.CrossProduct(Vector3d.XAxis).GetNormal() : Vector3d.YAxis.Negate();
            Vector3d xVector = yVector.CrossProduct(dir).GetNormal();
            // Matrix3d takes 16 values in row order; the last row and column leave the translation
            // at zero.
            double[] vd = new double[]
            {
                xVector.X, yVector.X, dir.X, 0,
                xVector.Y, yVector.Y, dir.Y, 0,
                xVector.Z, yVector.Z, dir.Z, 0,
                0,         0,         0,     1
            };
            return new Matrix3d(vd);
        }

        /// <summary>
        /// Returns the surface rendering material of the first override whose display property is a
        /// DisplayPropertiesMaterial with a non-null material. It returns ObjectId.Null when no
        /// override qualifies.
        /// </summary>
        public static ObjectId GetOverrideMaterial(MaterialDefinition matdef)
        {
            foreach (OverrideDisplayProperties overrideDisplayProperties in matdef.Overrides)
            {
                DisplayPropertiesMaterial dpmat = vimexpProject.m_current_scene.current_transaction.GetObject(overrideDisplayProperties.DisplayPropertyId, OpenMode.ForRead) as DisplayPropertiesMaterial;
                if (dpmat != null && dpmat.SurfaceRenderingMaterialId != ObjectId.Null)
                {
                    Material acMaterial = (Material)vimexpProject.m_current_scene.current_transaction.GetObject(dpmat.SurfaceRenderingMaterialId, OpenMode.ForRead);
                    return acMaterial.Id;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Get drawing scale depends on units (inches, feets, milimetcres, santimetres etc)
        /// </summary>
        /// <returns>Scale factor with 1 foot = 1 vim unit</returns>
        public static double GetScale()
        {
            // Uses the units of the active document's database, not of any database passed
            // elsewhere.
            switch (Application.DocumentManager.MdiActiveDocument.Database.Insunits)
            {
                case UnitsValue.Meters:
                    return 0.3048780487804878;
                case UnitsValue.Centimeters:
                    return 30.48;
                case UnitsValue.Millimeters:
                    return 304.8;
                case UnitsValue.Feet:
                    return 1;
                case UnitsValue.Inches:
                    return 12;
                // Units not listed above fall back to the same factor as inches.
                default:
                    return 12;
            }
        }

        /// <summary>
        /// Depth-first collection of sheets: a node's own sheets are appended before those of its
        /// child nodes, in child order. Everything is appended to the list passed in, which is also
        /// returned; a null node returns it unchanged.
        /// </summary>
        public static List<vim.SSheet> GetAllSheetsRecurse(vim.SSheets node, List<vim.SSheet> sheets)
        {
            if (node != null)
            {
                foreach (vim.SSheet sheet in node.sheets)
                {
                    sheets.Add(sheet);
                }
                foreach (var child in node.nodes)
                    sheets = GetAllSheetsRecurse(child, sheets);
            }
            return sheets;
        }
    }
}
