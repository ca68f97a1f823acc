/*
 * Exports drawing entities into the vimexp scene and provides helpers for the host application,
 * open documents and camera placement. Each export entry point turns an entity into a
 * Component_Mesh, either by replaying its draw calls through EvvirelWorldDraw or
 * EvvirelViewportDraw or by building it directly from curve geometry, and then hands the mesh to
 * ExportRutine. ExportRutine registers the mesh, properties, materials, a mesh descriptor and a
 * position in vimexpProject.m_current_scene, so the scene and its current transaction must be set
 * up before any export call. CalculateOrthoCameraPosition searches the current view for model
 * geometry, using BoundsToBrep for each hit test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using amazon.lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Interop;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using vimexp;
using System.IO;
using vim;
using Autodesk.ProcessPower.ProjectManager;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Evvirel
{
    class Utils
    {
        /// <summary>
        /// Process-wide static name; it starts as an empty string until some caller assigns it.
        /// </summary>
        public static string active_project_name
        {
            get 
            {
                return m_project_name;
            }
            set 
            {
                m_project_name = value;
            }
        }
        static string m_project_name = string.Empty;
        /// <summary>
        /// Walks the tree depth first, adding each node's own sheets before descending into its
        /// child nodes. It appends to the list passed in and returns that same list, so a null node
        /// leaves it unchanged.
        /// </summary>
        public static List<SSheet>GetAllSheetsRecurse(SSheets node, List<SSheet> sheets)
        {
            if (node != null)
            {
                foreach (var sheet in node.sheets)
                {
                    sheets.Add(sheet);
                }

                foreach (var sub_node in node.nodes)
                {
                    sheets = GetAllSheetsRecurse(sub_node, sheets);
                }
            }
            return sheets;
        }
		/// <summary>
		/// Does a case-insensitive substring match against the full names of assemblies already
		/// loaded into the current AppDomain. It returns true only once a matching assembly has
		/// been loaded.
		/// </summary>
		public static bool IsCivil3DApp()
		{
			Assembly[] assembly = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly asm in assembly)
			{
				if (asm.GetName().ToString().ToLower().Contains("aeccdbmgd"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the same loaded-assembly name scan as IsCivil3DApp, with a different name fragment.
		/// </summary>
		public static bool IsPlant3DApp()
		{
			Assembly[] assembly = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly asm in assembly)
			{
				if (asm.GetName().ToString().ToLower().Contains("pnpprojectmanagermgd"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tests line l against the axis-aligned bounding box of ent rather than its real shape.
		/// When the line hits the box, closest becomes whichever of its incoming value and the hit
		/// points lies nearest to position. It returns false for a null entity, missing bounds, or
		/// a box that is nearly flat in any axis.
		/// </summary>
		private static bool BoundsToBrep(Entity ent, Point3d position, ref Point3d closest, Line3d l)
		{
			DBObjectCollection curves = new DBObjectCollection();
			bool isIntersect = false;
			if (ent == null)
			{
				return isIntersect;
			}
			
			if (!ent.Bounds.HasValue)
			{
				return isIntersect;
			}
			else
			{
				Extents3d value = ent.Bounds.Value;

				// A box thinner than 0.001 on any axis would give degenerate faces, so it is
				// treated as a miss.
				double eps = 0.001;
				if (Math.Abs(value.MaxPoint.X - value.MinPoint.X) < eps
					|| Math.Abs(value.MaxPoint.Y - value.MinPoint.Y) < eps
					|| Math.Abs(value.MaxPoint.Z - value.MinPoint.Z) < eps)
				{
					return isIntersect;
				}
				// Six closed rectangles follow, one per box face, in this order: Y = min, Y = max,
				// X = min, X = max, Z = min and Z = max. Each rectangle becomes one region.
				Point3dCollection points = new Point3dCollection();
				points.Add(value.MinPoint);
				points.Add(new Point3d(value.MinPoint.X, value.MinPoint.Y, value.MaxPoint.Z));
				points.Add(new Point3d(value.MaxPoint.X, value.MinPoint.Y, value.MaxPoint.Z));
				points.Add(new Point3d(value.MaxPoint.X, value.MinPoint.Y, value.MinPoint.Z));
				Polyline3d new_poly = new Polyline3d(Poly3dType.SimplePoly, points, true);
				curves.Add(new_poly);

				points = new Point3dCollection();
				points.Add(new Point3d(value.MinPoint.X, value.MaxPoint.Y, value.MinPoint.Z));
				points.Add(new Point3d(value.MinPoint.X, value.MaxPoint.Y, value.MaxPoint.Z));
				points.Add(new Point3d(value.MaxPoint.X, value.MaxPoint.Y, value.MaxPoint.Z));
				points.Add(new Point3d(value.MaxPoint.X, value.MaxPoint.Y, value.MinPoint.Z));
				new_poly = new Polyline3d(Poly3dType.SimplePoly, points, true);
				curves.Add(new_poly);

				points = new Point3dCollection();
				points.Add(value.MinPoint);
				points.Add(new Point3d(value.MinPoint.X, value.MinPoint.Y, value.MaxPoint.Z));
				points.Add(new Point3d(value.MinPoint.X, value.MaxPoint.Y, value.MaxPoint.Z));
				points.Add(new Point3d(value.MinPoint.X, value.MaxPoint.Y, value.MinPoint.Z));
				new_poly = new Polyline3d(Poly3dType.SimplePoly, points, true);
				curves.Add(new_poly);

				points = new Point3dCollection();
				points.Add(value.MaxPoint);
				points.Add(new Point3d(value.MaxPoint.X, value.MaxPoint.Y, value.MinPoint.Z));
				points.Add(new Point3d(value.MaxPoint.X, value.MinPoint.Y, value.MinPoint.Z));
				points.Add(new Point3d(value.MaxPoint.X, value.MinPoint.Y, value.MaxPoint.Z));
				new_poly = new Polyline3d(Poly3dType.SimplePoly, points, true);
				curves.Add(new_poly);

				points = new Point3dCollection();
				points.Add(value.MinPoint);
				points.Add(new Point3d(value.MinPoint.X, value.MaxPoint.Y, value.MinPoint.Z));
				points.Add(new Point3d(value.MaxPoint.X, value.MaxPoint.Y, value.MinPoint.Z));
				points.Add(new Point3d(value.MaxPoint.X, value.MinPoint.Y, value.MinPoint.Z));
				new_poly = new Polyline3d(Poly3dType.SimplePoly, points, true);
				curves.Add(new_poly);

				points = new Point3dCollection();
				points.Add(value.MaxPoint);
				points.Add(new Point3d(value.MaxPoint.X, value.MinPoint.Y, value.MaxPoint.Z));
				points.Add(new Point3d(value.MinPoint.X, value.MinPoint.Y, value.MaxPoint.Z));
				points.Add(new Point3d(value.MinPoint.X, value.MaxPoint.Y, value.MaxPoint.Z));
				new_poly = new Polyline3d(Poly3dType.SimplePoly, points, true);
				curves.Add(new_poly);

				try
				{
					// Any failure while building regions or breps is swallowed, so that entity
					// simply counts as no hit.
					DBObjectCollection result = Region.CreateFromCurves(curves);
					foreach (Region reg in result)
					{
						Brep newBrep = new Brep(reg);
						Hit[] hits = newBrep.GetLineContainment(l, 2);
						if (hits != null && hits.Length > 0)
						{
							isIntersect = true;
							foreach (Hit htt in hits)
							{
								// Keeps the nearer point to position. Because the caller seeds
								// closest with the far end of the line, the first real hit always
								// replaces it.
								closest = (position - closest).Length < (position - htt.Point).Length ? closest : htt.Point;
							}
						}
						newBrep.Dispose();
						reg.Dispose();
					}
				}
				catch (System.Exception)
				{}
				// The temporary face polylines are never added to a database, so they are disposed
				// here.
				foreach (DBObject curve in curves)
					curve.Dispose();
			}
			return isIntersect;
		}
			
		public static bool IsSheetSetLoaded(string sheet_set_path)
		{
			ACSMCOMPONENTS24Lib.AcSmSheetSetMgr mgr = new ACSMCOMPONENTS24Lib.AcSmSheetSetMgr();
			ACSMCOMPONENTS24Lib.IAcSmEnumDatabase databases = mgr.GetDatabaseEnumerator();

			ACSMCOMPONENTS24Lib.AcSmDatabase database = databases.Next();

			while (database != null)
			{
				string db = database.GetFileName();
				// This is a substring test: the set counts as loaded when sheet_set_path contains
				// the file name of any open sheet set database, not only when the two are equal.
				if (sheet_set_path.Contains(database.GetFileName()))
				{
					return true;
				}
				database = databases.Next();
			}
			return false;
		}

		/// <summary>
		/// Returns the project's Project.xml path, or an empty string when there is no current
		/// project or the lookup throws.
		/// </summary>
		public static string GetPlant3DProjectPath()
		{
			string ret = string.Empty;
			try
			{
				PlantProject pr = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
				if (pr != null)
				{
					ret = System.IO.Path.Combine(pr.ProjectFolderPath, "Project.xml");
				}
			}
			catch (System.Exception ex)
			{
				Log.Write("During GetPlant3DProjectPath Exception occured: {0}", ex.ToString());
			}
			return ret;
		}

		public static void SetShaded()
		{
		}
		public static void CLoseAllDocuments()
		{
			DocumentCollection docs = Application.DocumentManager;
			List<Document> docList = new List<Document>();
			// Takes a snapshot first, because closing documents while enumerating the live
			// collection would change it during the loop.
			foreach (Document d in docs)
				docList.Add(d);
			foreach (Document doc in docList)
			{
				string CommandInProgress = doc.CommandInProgress;
				if ( CommandInProgress != "" && CommandInProgress != "CD" )
					doc.SendStringToExecute("\x03\x03", true, false, false);
				//如果该图纸为只读
				if (doc.IsReadOnly)
					doc.CloseAndDiscard();
				else
				{
					// The document is made active before DBMOD is read, because system variables
					// are read from the active document.
					if (docs.MdiActiveDocument != doc)
						docs.MdiActiveDocument = doc;
					// A DBMOD of 0 means there are no unsaved changes, so the document closes
					// without saving; otherwise it is saved under its current name.
					if (System.Convert.ToInt32(Application.GetSystemVariable("DBMOD")) == 0)
						doc.CloseAndDiscard();
					else
						doc.CloseAndSave(doc.Name);
				}
			}
		}

		public const float MinFov = 10f;
		public const float MaxFov = 80f;
		public const float DistanceToTargetThreshold = 0.1f;
		public const float DefaultViewDistance = 1000f;

		/// <summary>
		/// Finds a camera point for the given view by casting lines along the view direction
		/// through sample points on a widening spiral around the view centre. The first line that
		/// hits any model-space entity's bounding box sets the result. The return value is
		/// converted to feet.
		/// </summary>
		public static Point3d CalculateOrthoCameraPosition(Transaction tr, ViewTableRecord acView, Point3d position)
		{
			Point3d posInsideFrame = position;

			Document acDoc = Application.DocumentManager.MdiActiveDocument;
			Database acCurDb = acDoc.Database;
			Editor ed = acDoc.Editor;

			// This factor converts drawing units to feet. For drawings in inches it is 1/12, so
			// the 5000 / scale below becomes 60000 inches, which is 5000 feet.
			double scale = UnitsConverter.GetConversionFactor(acCurDb.Insunits, UnitsValue.Feet);

			try
			{
				BlockTable acBlkTbl = (BlockTable)tr.GetObject(acCurDb.BlockTableId, OpenMode.ForRead);
				BlockTableRecord acBlkTblRec = (BlockTableRecord)tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForRead);

				ObjectId viewportId = acCurDb.CurrentViewportTableRecordId;

				if (!viewportId.IsNull)
				{
					ViewportTableRecord currentViewport = (ViewportTableRecord)tr.GetObject(acCurDb.CurrentViewportTableRecordId, OpenMode.ForRead);

					Vector3d viewDir = acView.ViewDirection;
					Point2d center = acView.CenterPoint; ;
					Point3d centerTrans = acView.Target;
					double twist = acView.ViewTwist;
					double height = acView.Height;
					double width = acView.Width;

					// Calculates the transformation matrix
					Matrix3d worldToPlane = Matrix3d.PlaneToWorld(viewDir);
					worldToPlane = worldToPlane.PreMultiplyBy(Matrix3d.Displacement(centerTrans - Point3d.Origin));
					// Maps view-plane points to world points: the plane is oriented by the view
					// direction, moved to the view target and rotated by the negative view twist
					// about the target.
					Matrix3d planeToWorld = worldToPlane.PreMultiplyBy(Matrix3d.Rotation(-twist, viewDir, centerTrans));

					// Calculates the center point for twisted view
					Point3d twistedCenter = new Point3d(acView.CenterPoint.X, acView.CenterPoint.Y, 0);

					Vector3d dir = acView.ViewDirection / acView.ViewDirection.Length;

					double delta = 0.5;
					double factorDelta = 0.1;
					double angle = 0;
					double factor = 0;
					double sina = 0;
					double cosa = 0;

					bool isIntersect = false;
					// On each pass the sample point uses the angle and factor from the previous
					// pass, so the first sample is the view centre itself. After that, angle grows
					// by 0.5 rad and factor by 0.1 per pass. For example, the second sample sits
					// cos(0.5) × 0.1 × Width / 2 ≈ 0.044 × Width to the right of the centre.
					while (!isIntersect)
					{
						twistedCenter = new Point3d(acView.CenterPoint.X + cosa * factor * acView.Width / 2, acView.CenterPoint.Y + sina * factor * acView.Height / 2, 0);
						// Once the spiral leaves a frame of twice the view size around the centre
						// without any hit, the search stops and returns the caller's original
						// position.
						if (twistedCenter.X > acView.CenterPoint.X + acView.Width || twistedCenter.X < acView.CenterPoint.X - acView.Width
							|| twistedCenter.Y > acView.CenterPoint.Y + acView.Height || twistedCenter.Y < acView.CenterPoint.Y - acView.Height)
						{
							return posInsideFrame;
						}

						angle += delta;
						factor += factorDelta;
						cosa = Math.Cos(angle);
						sina = Math.Sin(angle);
						// converts this point to a twisted one
						twistedCenter = twistedCenter.TransformBy(planeToWorld);

						Point3d deltaMove = twistedCenter.Subtract(dir.MultiplyBy(5000).DivideBy(scale));
						position = twistedCenter.Add(dir.MultiplyBy(5000).DivideBy(scale));
						Line3d line = new Line3d(position, deltaMove);

						Point3dCollection resultingPoints = new Point3dCollection();

						foreach (ObjectId objId in acBlkTblRec)
						{
							Entity e = tr.GetObject(objId, OpenMode.ForRead) as Entity;

							DBObjectCollection explodedEntities = new DBObjectCollection();
							// Block references are exploded so that each piece's own bounds is
							// tested. The exploded copies are temporary and are disposed right
							// after.
							if (e is BlockReference)
							{
								e.Explode(explodedEntities);
								foreach (var ent in explodedEntities)
								{
									isIntersect |= BoundsToBrep(ent as Entity, position, ref deltaMove, line);
								}
								foreach (DBObject ent in explodedEntities)
									ent.Dispose();
							}
							else
							{
								isIntersect |= BoundsToBrep(e, position, ref deltaMove, line);
							}
						}
						// The camera is placed one view height back from the nearest hit, along
						// the view direction.
						if (isIntersect)
						{
							position = deltaMove + dir.MultiplyBy(acView.Height);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.Write("During creating viewpoint exception occured {0}", ex.ToString());
			}
			// If an exception occurs, the last computed position is still scaled and returned.
			return position.MultiplyBy(scale);

		}

		/// <summary>
		/// Captures the solid's world-draw output into a fresh mesh and exports it.
		/// </summary>
		public static void ExportSolid(Entity ent, Color br_color, Geo geo, Component_Mesh mesh = null)
		{
			mesh = new Component_Mesh();
			ent.WorldDraw(new EvvirelWorldDraw(br_color, ent, geo, mesh));

			// export entity only if there are vertices in it
			if (mesh.Close())
			{
				ExportRutine(mesh, ent, br_color);
			}
		}

		/// <summary>
		/// Dispatches on the concrete curve type. Each branch returns, so only one path runs per
		/// curve.
		/// </summary>
		public static void ExportCurve(Curve curve,  Color br_color)
		{
			if (curve is Polyline3d)
			{
				Component_Mesh mesh = new Component_Mesh(curve as Polyline3d);

				// export entity only if there are vertices in it
				if (mesh.Close())
				{
					ExportRutine(mesh, curve, br_color);
				}
				return;
			}

			if (curve is Polyline)
			{
				Component_Mesh mesh = new Component_Mesh(curve as Polyline);

				// export entity only if there are vertices in it
				if (mesh.Close())
				{
					ExportRutine(mesh, curve, br_color);
				}
				return;
			}

			// A line with zero thickness has no surface, so it is skipped.
			if (curve is Line)
			{
				Line line = curve as Line;
				if (line.Thickness == 0)
				{
					return;
				}
				Component_Mesh mesh = new Component_Mesh(line);
				if (mesh.Close())
				{
					ExportRutine(mesh, curve, br_color);
				}
				return;
			}

			// Circles and arcs are skipped when their thickness is zero or their CollisionType is
			// None.
			if (curve is Circle)
			{
				Circle circle = curve as Circle;
				if ( circle.CollisionType == CollisionType.None || circle.Thickness == 0)
				{
					return;
				}

				Component_Mesh mesh = new Component_Mesh(circle);
				if (mesh.Close())
				{
					ExportRutine(mesh, curve, br_color);
				}
				return;
			}

			if (curve is Arc)
			{
				Arc arc = curve as Arc;
				if (arc.CollisionType == CollisionType.None || arc.Thickness == 0)
				{
					return;
				}

				Component_Mesh mesh = new Component_Mesh(arc);
				if (mesh.Close())
				{
					ExportRutine(mesh, curve, br_color);
				}
				return;
			}

			if (curve is Spline)
			{
				return;
			}

			// Any other curve type is replayed through viewport drawing with the current scene
			// transaction. Errors are traced, not thrown.
			Geo geo = (object)curve as Geo;
			try
			{
				curve.ViewportDraw(new EvvirelViewportDraw(br_color, curve, geo, vimexpProject.m_current_scene.current_transaction));
			}
			catch (System.Exception ex)
			{
				Trace.TraceError(string.Format("ExportCurve export exception: {0}, stacktrace: {1}", ex.Message, ex.StackTrace));
			}
		}

		/// <summary>
		/// Tries viewport drawing first and falls back to world drawing into the same mesh when the
		/// first pass yields nothing. Exceptions are logged and the entity is skipped.
		/// </summary>
		public static void ExportImpEntity(Entity ent, Color br_color, Transaction tr)
		{
			try
			{
				Component_Mesh mesh = new Component_Mesh();
				ent.ViewportDraw(new EvvirelViewportDraw(br_color, ent, null, tr, mesh));

				// export entity only if there are vertices in it
				if (mesh.Close())
				{
					ExportRutine(mesh, ent, br_color);
				}
				else
				{
					ent.WorldDraw(new EvvirelWorldDraw(br_color, ent, null, mesh));
					if (mesh.Close())
					{
						ExportRutine(mesh, ent, br_color);
					}
				}
			}
			catch (System.Exception ex)
			{
				DorviLin.SLog.Write("Exception occurred ExportImpEntity : {0} ", ex.ToString());
			}
		}
		/// <summary>
		/// Adds mesh, properties, materials, descriptor and position to the current scene. The
		/// position is added last, after it has received the properties, authoring tool and model
		/// ids.
		/// </summary>
		public static void ExportRutine(Component_Mesh mesh, Entity ent, Color br_color)
		{
			// The starting position comes from the transform stack for the entity's layer.
			Component_position	pos = TransformStack.GetCurrentPosition(ent.LayerId);

			vimexpProject.m_current_scene.AddBBoxPoint(mesh, pos);

			// A non-zero mesh offset is moved onto the position, so the mesh and its placement
			// stay consistent.
			if (mesh.vOffset.LenghtSquared != 0)
			{
				pos.UpdateByOffset(mesh.vOffset);
			}

			vimexpProject.m_current_scene.Add(mesh);
			
			PropComponent props = new PropComponent(ent);
			vimexpProject.m_current_scene.Add(props);
			pos.data_prop_id = props.Id;
			pos.data_authoring_tool_id = props.authoring_tool_id;

			MaterialLinker matLink = new MaterialLinker();

			// проверка на то, есть ли материалы из расширения Geo
			if (mesh.m_mats.Count > 0)
			{
				foreach (vimexp.Guid mat in mesh.m_mats)
				{					
					matLink.data.materials.Add(mat);
				}
			}
			else
			{
				// если материалов из расширения Geo нет, то формируем их
				MaterialDesc m = new MaterialDesc(ent, br_color, ObjectId.Null);
				vimexpProject.m_current_scene.Add(m);
				// Without materials from the Geo extension, one material is made from the entity
				// and colour, and its id is repeated once per surface. This keeps one material
				// entry for each surface.
				for (int i = 0; i < mesh.data.surfaces.Count; i++)
				{
					matLink.data.materials.Add(m.Id);
				}
			}

			vimexpProject.m_current_scene.Add(matLink);

			MeshObjectDesc desc = new MeshObjectDesc(mesh.Id, matLink.Id, props.Id, (object)ent as Geo);
			pos.data_model_id = desc.Id;
			vimexpProject.m_current_scene.Add(desc);

			vimexpProject.m_current_scene.Add(pos);
		}

		/// <summary>
		/// On layer "0" a non-null caller-supplied colour takes priority. On any other layer, or
		/// when br_color is null, the layer's own colour is returned.
		/// </summary>
		public static Color GetColorByLayer(Entity ent, Color br_color)
		{
			ObjectId id = ent.LayerId;
			LayerTableRecord rec = (LayerTableRecord)vimexpProject.m_current_scene.current_transaction.GetObject(id, OpenMode.ForRead);
			if (rec.Name == "0" && br_color != null)
			{
				return br_color;
			}
			return rec.Color;
		}

		/// Get rotation matrix by normal. It assumes that Z is the main axis
		public static Matrix3d GetMatrixByNormal(Vector3d dir)
		{
			// When dir lies along X, the cross product with X would be zero, so -Y is used
			// instead. For dir = (1,0,0) the columns become (0,0,1), (0,-1,0) and (1,0,0). dir is
			// placed in the matrix without normalizing, so a unit vector is expected.
			Vector3d xAxis;
			if (Math.Abs(dir.X) < 1.0)
			{
				xAxis = dir.CrossProduct(Vector3d.XAxis);
				xAxis = xAxis.GetNormal();
			}
			else
			{
				xAxis = -Vector3d.YAxis;
			}

			Vector3d yAxis = xAxis.CrossProduct(dir);
			yAxis = yAxis.GetNormal();

			// Column-major layout: yAxis, xAxis and dir form the first three columns, a right-handed
			// frame (yAxis cross xAxis is dir; a dir of +Z gives the identity), with no translation.
			double[] val =
			{
				yAxis.X,
				xAxis.X,
				dir.X,
				0,

				yAxis.Y,
				xAxis.Y,
				dir.Y,
				0,

				yAxis.Z,
				xAxis.Z,
				dir.Z,
				0,

				0,
				0,
				0,
				1
			};

			return new Matrix3d(val);
		}

		/// <summary>
		/// Returns the surface rendering material of the first override whose display property is a
		/// DisplayPropertiesMaterial and has such a material set. It returns ObjectId.Null when no
		/// override qualifies.
		/// </summary>
		public static ObjectId GetOverrideMaterial(MaterialDefinition matdef)
		{
			foreach (OverrideDisplayProperties odp in matdef.Overrides)
			{
				DisplayPropertiesMaterial odpm = vimexpProject.m_current_scene.current_transaction.GetObject(odp.DisplayPropertyId, OpenMode.ForRead) as DisplayPropertiesMaterial;
				if (odpm != null)
				{
					if (odpm.SurfaceRenderingMaterialId != ObjectId.Null)
						return ((Material)vimexpProject.m_current_scene.current_transaction.GetObject(odpm.SurfaceRenderingMaterialId, OpenMode.ForRead)).Id;
				}
			}

			return ObjectId.Null;
		}

		/// <summary>
		/// Maps the active drawing's insertion units to a fixed factor; for example, millimetres
		/// give 304.8 and feet give 1.
		/// </summary>
		public static double GetScale()
		{
			switch (Application.DocumentManager.MdiActiveDocument.Database.Insunits)
			{
				case UnitsValue.Feet:
					return 1;
				case UnitsValue.Inches:
					return 12;
				case UnitsValue.Centimeters:
					return 30.48;
				case UnitsValue.Millimeters:
					return 304.8;
				case UnitsValue.Meters:
					return 0.3048780487804878;
			}
			// Unlisted units fall back to the same value as inches.
			return 12;
		}
	}
}
