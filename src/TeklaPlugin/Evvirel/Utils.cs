/*
 * Provides helpers for exporting a host model: reading the model folder name, small numeric
 * helpers, triangulating planar loops into a flat vertex list, building a reference model's
 * placement matrix, finding the install folder in the registry, and writing a resized preview
 * image. The model, registry and file helpers catch every exception and return a fallback instead
 * of throwing: an empty string, null, or an identity or partly filled matrix. Positions sent to
 * the export side are divided by SceneDesc.GetScale() and remapped from (X, Y, Z) to (X, Z, -Y),
 * so model Z becomes the vertical Y axis. VSHEETS is the sheet exporter that the viewpoint code
 * fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Poly2Tri;
using Tekla.Structures.Geometry3d;
using amazon.lib;

namespace Evvirel
{
  internal class Utils
  {
    /// <summary>
    /// Returns only the last segment of the open model's folder path, which is the folder name.
    /// Returns an empty string when reading the model info throws. The viewpoint export stores this
    /// name as the owning source of each viewpoint.
    /// </summary>
    public static string GetModelPath()
    {
      var path = string.Empty;
      try
      {
        var model = new Tekla.Structures.Model.Model();
        if (model != null)
        {
          path = System.IO.Path.GetFileName(model.GetInfo().ModelPath);
        }
      }
      catch (Exception)
      {
      }
      return path;
    }

    public static double Max(double d1, double d2)
    {
      return d1 > d2 ? d1 : d2;
    }

    /// <summary>
    /// The lower bound is tested first, so when min is greater than max the result is min. For
    /// example, Clamp(5, 0, 3) gives 3 and Clamp(-1, 0, 3) gives 0.
    /// </summary>
    public static double Clamp(double value, double min, double max)
    {
      return value<min? min: (value > max? max: value);
    }

    /// <summary>
    /// Projects the outer loop (loops[0]) and any hole loops onto the plane of the outer loop,
    /// triangulates them in 2D and maps the result back to 3D. Needs at least three outer points.
    /// Returns null on any failure, and then contour may already be cleared.
    /// </summary>
    static public int[] Triangulate(List<List<Vector>> loops, ref List<Vector> contour)
    {
      // With fewer than two outer points, indexing basePoints[1] throws. That exception, like any
      // Poly2Tri failure, ends in the empty catch and gives null.
      try
      {
        var basePoints = loops[0];

        Vector ex, ez, ey;
        // The frame comes from the first edge v and the outer point that makes the largest
        // parallelogram area with it, which is the point farthest from that edge's line. This
        // keeps a nearly collinear point from producing a degenerate normal. If every point is on
        // the line, vectorIndex stays 0.
        var v = new Vector(basePoints[1] - basePoints[0]);
        var vectorIndex = 0;
        double refArea = 0;
        for (int i = 2; i < basePoints.Count; i++)
        {
          var area = v.Cross(new Vector(basePoints[i] - basePoints[0])).GetLength();
          if (refArea < area)
          {
            refArea = area;
            vectorIndex = i;
          }
        }
        ez = new Vector(basePoints[vectorIndex] - basePoints[0]);
        // ey is the plane normal. ex = ey × v completes an orthonormal pair with v inside the
        // plane, so ez is used only to obtain the normal.
        ey = v.Cross(ez);
        ey.Normalize();
        v.Normalize();
        ex = ey.Cross(v);
        ex.Normalize();

        // The rows hold ey, v and ex. Because they are orthonormal, the transpose taken below is
        // the inverse: minv takes model points into the frame and m takes frame coordinates back
        // out.
        var m = new Matrix();
        m[0, 0] = ey.X;
        m[0, 1] = ey.Y;
        m[0, 2] = ey.Z;

        m[1, 0] = v.X;
        m[1, 1] = v.Y;
        m[1, 2] = v.Z;

        m[2, 0] = ex.X;
        m[2, 1] = ex.Y;
        m[2, 2] = ex.Z;

        var minv = m.GetTranspose();

        // For a planar outer loop, every point shares the same first frame component. The value
        // from the last outer point is kept and reused as that component for every output vertex.
        double x_val = 0;
        var bnd = new List<PolygonPoint>();
        for (int i = 0; i < basePoints.Count; i++)
        {
          var pt = new Vector(minv * basePoints[i]);
          x_val = pt.X;
          // Only the second and third frame components go to Poly2Tri, in (Z, Y) order. The
          // mapping back swaps them again.
          bnd.Add(new PolygonPoint(pt.Z, pt.Y));
        }

        var p = new Poly2Tri.Polygon(bnd);

        // Loops after the first are holes. They are projected with the same minv, so they share
        // the outer loop's 2D coordinates.
        for (int j = 1; j < loops.Count; j++)
        {
          var hole_loops = loops[j];
          var hole_bnd = new List<PolygonPoint>();
          foreach (var hole_pt in hole_loops)
          {
            var pt = new Vector(minv * hole_pt);
            hole_bnd.Add(new PolygonPoint(pt.Z, pt.Y));
          }
          var p_hole = new Poly2Tri.Polygon(hole_bnd);
          p.AddHole(p_hole);
        }
        P2T.Triangulate(p);

        var indices = new List<int>();
        // The list is cleared only after Poly2Tri has succeeded, so an exception thrown before
        // this point leaves contour as it was.
        contour.Clear();

        // Vertices are not shared between triangles. Each triangle appends its three corners and
        // the indices simply count up, so two triangles give six contour points and indices 0 to
        // 5.
        foreach (var t in p.Triangles)
        {
          foreach (var pt in t.Points)
          {
            var pt_out = new Vector(m * new Vector(x_val, pt.Y, pt.X));
            contour.Add(pt_out);
            indices.Add(indices.Count);
          }
        }

        return indices.ToArray();
      }
      catch (Exception)
      {
      }
      return null;
    }

    /// <summary>
    /// Builds a 4x4 row-layout placement for a reference model in the export frame, starting from
    /// identity. The model scale goes in m33, the position (X, Z, -Y)/scale goes in the last row,
    /// and a nonzero Rotation in degrees becomes a rotation about the vertical Y axis. When a
    /// project base point exists, that placement is multiplied with the base point's frame. A null
    /// model returns the identity. If anything throws, whatever was already written is returned.
    /// </summary>
    public static vim.SceneReferenceLocation GenerateReferenceModelMatrix(Tekla.Structures.Model.ReferenceModel model)
    {
      var rm = new vim.SceneReferenceLocation()
        {
          m00 = 1, m01 = 0, m02 = 0, m03 = 0,
          m10 = 0, m11 = 1, m12 = 0, m13 = 0,
          m20 = 0, m21 = 0, m22 = 1, m23 = 0,
          m30 = 0, m31 = 0, m32 = 0, m33 = 1
        };
      try
      {
        var base_point = Tekla.Structures.Model.ProjectInfo.GetProjectBasePoint();
        var scale = SceneDesc.GetScale();
        var pos = new Point();
        Matrix bp_matrix = null;
        if (base_point != null)
        {
          // Each base point axis is found by converting the origin and a unit point out of base
          // point coordinates, subtracting the converted origin, and dividing by the length.
          pos = base_point.ConvertFromBasePoint(new Point(0, 0, 0));
          var origin = new Vector(pos);
          var ex = new Vector(base_point.ConvertFromBasePoint(new Point(1, 0, 0)) - origin);
          ex = new Vector(ex.X / ex.GetLength(), ex.Y / ex.GetLength(), ex.Z / ex.GetLength());
          var ey = new Vector(base_point.ConvertFromBasePoint(new Point(0, 1, 0)) - origin);
          ey = new Vector(ey.X / ey.GetLength(), ey.Y / ey.GetLength(), ey.Z / ey.GetLength());
          var ez = new Vector(base_point.ConvertFromBasePoint(new Point(0, 0, 1)) - origin);
          ez = new Vector(ez.X / ez.GetLength(), ez.Y / ez.GetLength(), ez.Z / ez.GetLength());
          bp_matrix = new Matrix();
          // Each axis is remapped to (X, Z, -Y), like positions. ez fills the second row and the
          // negated remapped ey fills the third, so model Z becomes the export frame's vertical
          // axis.
          bp_matrix[0, 0] = ex.X;
          bp_matrix[0, 1] = ex.Z;
          bp_matrix[0, 2] = -ex.Y;

          bp_matrix[1, 0] = ez.X;
          bp_matrix[1, 1] = ez.Z;
          bp_matrix[1, 2] = -ez.Y;

          bp_matrix[2, 0] = -ey.X;
          bp_matrix[2, 1] = -ey.Z;
          bp_matrix[2, 2] = ey.Y;

          // The translation row uses (X, Z, -Y)/scale. The reference model rows below use (X, Z,
          // -Y)/scale.
          bp_matrix[3, 0] = pos.X / scale;
          bp_matrix[3, 1] = pos.Z / scale;
          bp_matrix[3, 2] = -(pos.Y / scale);
        }

        if (model != null)
        {
          rm.m33 = model.Scale;
          rm.m30 = model.Position.X / scale;
          rm.m31 = model.Position.Z / scale;
          rm.m32 = -model.Position.Y / scale;
          // Nonzero rotations build the Y-axis rotation. A zero angle keeps the identity
          // rotation.
          if (model.Rotation != 0)
          {
            // Example: a Rotation of 90 gives grd = π/2, so the first row becomes about (0, 0, -1)
            // and the third about (1, 0, 0).
            double grd = model.Rotation * Math.PI / 180;
            var rm_ex = new vim.Vector3d() { x = Math.Cos(grd), y = 0, z = -Math.Sin(grd) };
            var rm_ey = new vim.Vector3d() { x = 0, y = 1, z = 0 };
            var rm_ez = new vim.Vector3d() { x = Math.Sin(grd), y = 0, z = Math.Cos(grd) };

            rm.m00 = rm_ex.x;
            rm.m01 = rm_ex.y;
            rm.m02 = rm_ex.z;

            rm.m10 = rm_ey.x;
            rm.m11 = rm_ey.y;
            rm.m12 = rm_ey.z;

            rm.m20 = rm_ez.x;
            rm.m21 = rm_ez.y;
            rm.m22 = rm_ez.z;
          }

          if (bp_matrix != null)
          {
            // The rotation and translation already in rm are copied into a Matrix so they can be
            // multiplied with the base point matrix. m33, which holds the model scale, is not part
            // of the product and keeps its value.
            var orig_tr = new Matrix();
            orig_tr[0, 0] = rm.m00;
            orig_tr[0, 1] = rm.m01;
            orig_tr[0, 2] = rm.m02;
            orig_tr[1, 0] = rm.m10;
            orig_tr[1, 1] = rm.m11;
            orig_tr[1, 2] = rm.m12;
            orig_tr[2, 0] = rm.m20;
            orig_tr[2, 1] = rm.m21;
            orig_tr[2, 2] = rm.m22;
            orig_tr[3, 0] = rm.m30;
            orig_tr[3, 1] = rm.m31;
            orig_tr[3, 2] = rm.m32;
            var res = bp_matrix * orig_tr;
            rm.m00 = res[0, 0];
            rm.m01 = res[0, 1];
            rm.m02 = res[0, 2];
            rm.m10 = res[1, 0];
            rm.m11 = res[1, 1];
            rm.m12 = res[1, 2];
            rm.m20 = res[2, 0];
            rm.m21 = res[2, 1];
            rm.m22 = res[2, 2];
            rm.m30 = res[3, 0];
            rm.m31 = res[3, 1];
            rm.m32 = res[3, 2];
           
          }
        }
      }
      catch (Exception)
      {
      }
      return rm;
    }

    /// <summary>
    /// Get TalbeRex launch path from registry. The plugin is installed together with the Evvirel application. 
    /// The plugin is being lunched from installation folder.
    /// </summary>
    /// <returns></returns>
    public static string GetEvvirelLocation()
    {
      string path = string.Empty;
      try
      {
        // Both hives are opened in the 64-bit view. The current-user key is tried first, and the
        // local-machine key is used only when that key or its Location value is missing.
        RegistryKey keycu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        RegistryKey keylm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        RegistryKey Key = keycu.OpenSubKey("SOFTWARE\\Daltalia LLC\\Evvirel4");
        if (Key == null || Key.GetValue("Location") == null)
          Key = keylm.OpenSubKey("SOFTWARE\\Daltalia LLC\\Evvirel4");
      if (Key != null)
        {
        // A missing or non-string Location value gives null. An exception is logged and leaves the
        // empty initial path.
        path = Key.GetValue("Location") as string;
      }
    }
      catch (Exception e)
      {
        DorviLin.SLog.Write("On GetEvvirelLocation: {0}", e.ToString());
      }
      return path;
    }

    /// <summary>
    /// Looks for thumbnail.png in the model folder. If it exists, scales it to 694 by 461 pixels,
    /// encodes it as JPEG into memory and passes the stream to the initial project's preview
    /// writer. A null model or a missing file does nothing, and exceptions are logged.
    /// </summary>
    public static void MakePreview(Tekla.Structures.Model.Model model)
    {
      try
      {
      if (model != null)
      {
          string filePath = Path.Combine(model.GetInfo().ModelPath, "thumbnail.png");
          if (File.Exists(filePath))
          {
            var bm = new System.Drawing.Bitmap(System.Drawing.Image.FromFile(filePath), 694, 461);
            using (var stream = new MemoryStream())
            {
              bm.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
              vim.Vimexp2.InitialProject.WritePreview(stream);
            }
          }
        }
      }
      catch (Exception e)
      {
        DorviLin.SLog.Write("On MakePreview exception: {0}", e.ToString());
      }
    }
  }

  /// <summary>
  /// Sheet exporter whose sheets use the category name Sheet and the .pdf extension. The
  /// constructor prepares the sheet folders before any viewpoint is added.
  /// </summary>
  public class VSHEETS : ralveto.PlansExporter
  {
    public VSHEETS(vimexp.Project prj) : base(prj)
    {
      this.PrepareSheetsFolders();
    }

    public override string SheetCategoryName { get { return "Sheet"; } }
    /// <summary>
    /// The setter discards any value, so the extension always reads .pdf.
    /// </summary>
    public override string SheetExt { get { return ".pdf"; } protected set { } }
  }
}
