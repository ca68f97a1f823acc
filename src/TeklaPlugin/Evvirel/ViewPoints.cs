/*
 * Reads views from the host's view handler and turns them into camera transforms and clip-plane
 * sets in the export frame. These are added as viewpoints to a VSHEETS exporter. ExportViewPoints
 * chooses the views, and ExportView builds each viewpoint from toCamera and ExportSections.
 * ExportSections passes its planes to UpdatedSectionsToBox, which uses GetSuitablePlane to close
 * them into a box around the view's work area. The view search, name listing and export-all loops
 * only consider views whose display type is PerspectiveView. Lengths are divided by
 * SceneDesc.GetScale(), and axes are remapped so that model Z becomes the export Y axis.
 */
using System;
using System.Collections.Generic;
using amazon.lib; 
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model.UI;
using Point = Tekla.Structures.Geometry3d.Point;

namespace Evvirel
{
  internal class ViewPoints
  {
    /// <summary>
    /// Returns the first visible view with a perspective display. Failing that, it returns the
    /// first such view among all views and shows it. Returns null when none exists.
    /// </summary>
    public static View GetOpened_3DView()
    {
      View op_view = null;
      var views = ViewHandler.GetVisibleViews();
      while (views.MoveNext())
      {
        if (views.Current == null) continue;
        if (views.Current.DisplayType == View.DisplayOrientationType.PerspectiveView)
        {
          op_view = views.Current;
          break;
        }
      }

      // the view option doesn't found in visible, Will find in all ...
      if (op_view == null)
      {
        // Showing the found view changes the host UI, and the view stays open after this method
        // returns.
        views = ViewHandler.GetAllViews();
        while (views.MoveNext())
        {
          if (views.Current == null) continue;
          if (views.Current.DisplayType == View.DisplayOrientationType.PerspectiveView)
          {
            op_view = views.Current;
            ViewHandler.ShowView(op_view);
            break;
          }
        }
      }
      return op_view;
    }

    /// <summary>
    /// Returns the names of all perspective-display views in enumeration order, keeping duplicates.
    /// An exception stops the scan and returns the names gathered so far.
    /// </summary>
    public static List<string> GetViewListOfViewPoints()
    {
      var list = new List<string>();
      try
      {
        ModelViewEnumerator view_list = ViewHandler.GetAllViews();
        while (view_list.MoveNext())
        {
          if (view_list.Current == null) continue;
          if (view_list.Current.DisplayType == View.DisplayOrientationType.PerspectiveView)
          {
            list.Add(view_list.Current.Name);
          }
        }
      }
      catch (Exception e)
      {
        amazon.lib.Log.Write("Method GetViewListOfViewPoints have got exception: ", e);
      }
      return list;
    }

    /// <summary>
    /// Maps the view's visibility settings to the model object types to collect. Parts, the four
    /// bolt types, the four rebar types and reference models follow the settings, while grids
    /// depend only on bGrids. A null view gives an empty list.
    /// </summary>
    public static List<Type> GetListofVisibleTypes(View view, bool bGrids)
    {
      var vistypes = new List<Type>();
      if (view != null)
      {
        if (view.VisibilitySettings.PartsVisible)
          vistypes.Add(typeof (Tekla.Structures.Model.Part));
        if (view.VisibilitySettings.BoltsVisible)
        {
          vistypes.Add(typeof (Tekla.Structures.Model.BoltArray));
          vistypes.Add(typeof (Tekla.Structures.Model.BoltCircle));
          vistypes.Add(typeof (Tekla.Structures.Model.BoltGroup));
          vistypes.Add(typeof (Tekla.Structures.Model.BoltXYList));
        }
        if (view.VisibilitySettings.RebarsVisible)
        {
          vistypes.Add(typeof (Tekla.Structures.Model.RebarGroup));
          vistypes.Add(typeof (Tekla.Structures.Model.RebarMesh));
          vistypes.Add(typeof (Tekla.Structures.Model.SingleRebar));
          vistypes.Add(typeof (Tekla.Structures.Model.RebarStrand));
        }
        if (bGrids)
        {
          vistypes.Add(typeof (Tekla.Structures.Model.Grid));
          vistypes.Add(typeof (Tekla.Structures.Model.GridPlane));
        }
        if (view.VisibilitySettings.ReferenceObjectsVisible)
        {
          vistypes.Add(typeof (Tekla.Structures.Model.ReferenceModel));
        }
      }
      return vistypes;
    }

    /// <summary>
    /// Search the view by view_name
    /// </summary>
    /// <param name="view_name">View name</param>
    public static View GetView(string view_name)
    {
      try
      {
        var views = ViewHandler.GetAllViews();
        while (views.MoveNext())
        {
          // Uses ordinal string equality, so case matters and the first matching view wins.
          // Returns null when no view matches or enumeration throws.
          if (views.Current != null && view_name == views.Current.Name)
          {
            return views.Current;
          }
        }
      }
      catch (Exception e)
      {
        amazon.lib.Log.Write("Method GetViewListOfViewPoints have got exception: ", e);
      }
      return null;
    }

    /// <summary>
    /// Generate camera data from Tekla view
    /// </summary>
    /// <param name="view"></param>
    /// <returns>Camera matrix</returns>
    public static vim.CameraTransform toCamera(View view)
    {
      // b_restore records that the view was hidden. Such a view is shown only while its camera is
      // read and hidden again before the normal return.
      bool b_restore = false;
      vim.Vector3 forward, up, position;
      double orthoSize = 1;

      float scale = (float)SceneDesc.GetScale();

      if (!view.IsVisible())
      {
        b_restore = true;
        ViewHandler.ShowView(view);
      }

      var cam = new ViewCamera 
     {
       View = view,
     };
      // Select loads the view's current camera into cam before its vectors are read.
      cam.Select();

      // Directions and location map model (X, Y, Z) to (-X, Z, -Y), and only the location is
      // divided by the scale. Example: location (1000, 2000, 3000) with scale 1000 gives position
      // (-1, 3, -2).
      forward = new vim.Vector3() 
      { 
        x = -(float)cam.DirectionVector.X, 
        y = (float)cam.DirectionVector.Z, 
        z = -(float)cam.DirectionVector.Y
      };

      up = new vim.Vector3()
      {
        x = -(float)cam.UpVector.X,
        y = (float)cam.UpVector.Z,
        z = -(float)cam.UpVector.Y
      };

      position = new vim.Vector3()
      {
        x = -(float)cam.Location.X / scale,
        y = (float)cam.Location.Z / scale,
        z = -(float)cam.Location.Y / scale
      };
      
      // Orthographic views pass their zoom factor as the view-to-world scale, while perspective
      // views keep 1.
      if (!view.IsPerspectiveViewProjection())
      {
        orthoSize = cam.ZoomFactor;
      }

      if (b_restore)
      {
        ViewHandler.HideView(view);
      }
      
      return new vim.CameraTransform()
      {
        type = view.IsPerspectiveViewProjection() ?
            vim.CameraTransform.CameraType.Perspective : vim.CameraTransform.CameraType.Ortho,
        position = position,
        positionBind = position.ToVector3d(),
        forwardBind = forward,
        forward = forward,
        upBind = up,
        up = up,
        fov = 45,//there is no way to get FOV from teklastructure
        viewToWorldScale = (float)orthoSize
      };
    }

    /// <summary>
    /// Builds one viewpoint from the view's identifier, name, camera and clip planes. The viewpoint
    /// is bound to the given scene id, with the model folder name as its owning source. It is added
    /// to vsheets, and the same instance is returned. If several views are flagged as home, the
    /// last one added sets homeGuid.
    /// </summary>
    private static VSHEETS ExportView(VSHEETS vsheets,View view, bool is_HomeView, ulong evvirelSceneUniqueId)
    {
      var vib_vcam = new vim.SViewPoint()
        {
          guid = view.Identifier.ID.ToString(),
          name = view.Name,
          camera = toCamera(view),
          viewType = vim.SViewPoint.ViewType.CAD,
          owningSourceId = Utils.GetModelPath(),
          existBind = true,
          sceneBind = evvirelSceneUniqueId
        }; 

      vib_vcam.sections = new vim.SSections()
      {
        planes = ExportSections(view)        
      };
      
      if (is_HomeView)
        vsheets.Viewpoints.homeGuid = vib_vcam.guid;
        
      vsheets.Add(vib_vcam);

      return vsheets;
    }

    /// <summary>
    /// Each clip plane's up vector is remapped to (X, -Z, Y), and its distance is location·up
    /// divided by the scale. Example: up (0, 0, 1) at location Z 5000 with scale 1000 gives normal
    /// (0, -1, 0) and dist 5. The planes are then completed into a box from the view's work area.
    /// </summary>
    public static List<vim.SPlane> ExportSections(View view)
    {
      var outs = new List<vim.SPlane>();

      var mtx_scale = (float)SceneDesc.GetScale();
      if (view != null)
        foreach (ClipPlane plane in view.GetClipPlanes())
        {
          var vib_plane = new vim.SPlane();
          vib_plane.normalBind = new vim.Vector3()
            {
              x = (float)plane.UpVector.X,
              y = -(float)plane.UpVector.Z,
              z = (float)plane.UpVector.Y
            };
          vib_plane.normal = vib_plane.normalBind;
          vib_plane.distBind = ((plane.Location.X * plane.UpVector.X) + (plane.Location.Y * plane.UpVector.Y) + (plane.Location.Z * plane.UpVector.Z)) /  mtx_scale;
          vib_plane.dist = (float)vib_plane.distBind;
          outs.Add(vib_plane);
        }

      UpdatedSectionsToBox(outs, view.WorkArea);

      return outs;
    }

    /// <summary>
    /// Export Views From TS. In case export all views, we need to create VSHEETS.
    /// In case we only need to export active plan, we will create hidden VSHEETS:
    ///   the views or rather the backgrounds will be created but will not be visible 
    /// </summary>
    /// <param name="home_view_name"></param>
    /// <param name="evvirelSceneUniqueId"></param>
    /// <param name="exp_params"></param>
    /// <param name="current_view"></param>
    /// <returns></returns>
    public static VSHEETS ExportViewPoints(string home_view_name, ulong evvirelSceneUniqueId, 
      vim.ExportParams exp_params, View current_view)
    {
      // When exp_params.views is set, every perspective-display view is exported and the one named
      // home_view_name becomes home. Otherwise only current_view is exported, and it is always
      // marked home.
      var views = ViewHandler.GetAllViews();
      // Each call creates a new exporter on the project held in vimexpProject.m_vib_project.
      var vsheets = new VSHEETS(vimexpProject.m_vib_project);
      if (exp_params.views)
      {
        while (views.MoveNext())
        {
          if (views.Current == null) continue;
          if (views.Current.DisplayType == View.DisplayOrientationType.PerspectiveView)
          {
            vsheets = ExportView(vsheets, views.Current, (views.Current.Name == home_view_name), evvirelSceneUniqueId);  
          }
        }
      }
      else
      {
        vsheets = ExportView(vsheets, current_view, true, evvirelSceneUniqueId);
      }
      return vsheets;
    }

    /// Set the view representation and search it by view_name
    /// According to API example we can't make active  view invisible
    /// So It required to set view visible before set representation.
    /// else it will not have any effect.
    /// <param name="view_name">View name</param>
    public static void SetRepresentation(string view_name)
    {
      // Only shows the named view when it is found; an unknown name does nothing.
      var cur_view = GetView(view_name);
      if (cur_view != null)
      {
        ViewHandler.ShowView(cur_view); 
      }
    }
    /// <summary>
    /// Update planes in vim.Sheets.Viewpoints.SViewPoints.sections.planes array 
    /// with missing planes from WorkAreas in Tekla View 
    /// (on the facts the viewpoints ZoomBox functions it's a bout to limit planes from zoom box  
    /// to see big model in work area)
    /// </summary>
    /// <param name="svp_sections">Refference to planes list in vib.vim.Sheets.Viewpoints.SViewPoints.sections.planes array</param>
    /// <param name="aabb">T.S. view.WorkArea</param>
    public static void UpdatedSectionsToBox(List<vim.SPlane> svp_sections, AABB aabb)
    {
        try
        {
            // With fewer than two planes, the list is left unchanged and no box planes are added.
            if (svp_sections.Count < 2)
                return;

            var scale = SceneDesc.GetScale();
            
            // Bounds are taken in the export frame: X and Y are negated and Z is kept, then all
            // are divided by the scale. Min and max are chosen after negation, so min ≤ max still
            // holds. Example: X from 1000 to 3000 at scale 1000 gives minX -3 and maxX -1.
            var maxX = (-aabb.MaxPoint.X > -aabb.MinPoint.X) ? -aabb.MaxPoint.X : -aabb.MinPoint.X;
            var maxZ = (aabb.MaxPoint.Z > aabb.MinPoint.Z) ? aabb.MaxPoint.Z : aabb.MinPoint.Z;
            var maxY = (-aabb.MaxPoint.Y > -aabb.MinPoint.Y) ? -aabb.MaxPoint.Y : -aabb.MinPoint.Y;

            var minX = (-aabb.MaxPoint.X < -aabb.MinPoint.X) ? -aabb.MaxPoint.X : -aabb.MinPoint.X;
            var minZ = (aabb.MaxPoint.Z < aabb.MinPoint.Z) ? aabb.MaxPoint.Z : aabb.MinPoint.Z;
            var minY = (-aabb.MaxPoint.Y < -aabb.MinPoint.Y) ? -aabb.MaxPoint.Y : -aabb.MinPoint.Y;

            maxX /= scale;
            maxZ /= scale;
            maxY /= scale;

            minX /= scale;
            minZ /= scale;
            minY /= scale;

            var horz_left_minZ = new List<vim.SPlane>();
            var horz_right_maxZ = new List<vim.SPlane>();

            var vrt_near_minX = new List<vim.SPlane>();
            var vrt_far_maxX = new List<vim.SPlane>();

            var vrt_top_maxY = new List<vim.SPlane>();

            foreach (var plane in svp_sections)
            {
                var norm = new Vector(plane.normalBind.x, plane.normalBind.y, plane.normalBind.z);
                var v_up = new Vector(0, 1, 0);

                // A plane counts as horizontal when |normal·(0,1,0)| is within 0.001 of 1. Every
                // other plane, tilted ones included, goes to the vertical list.
                if ((1 - Math.Abs(norm.Dot(v_up))) < 0.001)
                {
                    horz_left_minZ.Add(plane);
                }
                else
                {
                    vrt_near_minX.Add(plane);
                }
            }

            // With no horizontal plane, both floor and ceiling are added. Read as normal·p + dist
            // = 0, (0,1,0) with -minZ lies at y = minZ and (0,-1,0) with maxZ lies at y = maxZ.
            if (horz_left_minZ.Count == 0)
            {
                var plane = new vim.SPlane() { distBind = -minZ, normalBind = new vim.Vector3() { x = 0, y = 1, z = 0 } };
                plane.dist = (float)plane.distBind;
                plane.normal = plane.normalBind;
                var tr_plane = new vim.SPlane() { distBind = maxZ, normalBind = new vim.Vector3() { x = 0, y = -1, z = 0 } };
                tr_plane.dist = (float) tr_plane.distBind;
                tr_plane.normal = tr_plane.normalBind;
                horz_left_minZ.Add(plane);
                horz_left_minZ.Add(tr_plane);
            }
            else if (horz_left_minZ.Count == 1)
            {
              vim.SPlane plane;
              // With exactly one horizontal plane, only its opposite is added: a downward normal
              // gets the floor at minZ and any other gets the ceiling at maxZ. Two or more
              // horizontal planes are kept as they are.
              if (horz_left_minZ[0].normalBind.y < 0)
              {
                plane = new vim.SPlane()
                {
                  distBind = -minZ,
                  normalBind = new vim.Vector3() { x = 0, y = 1, z = 0 }
                };
              }
              else
              {
                plane = new vim.SPlane()
                {
                  distBind = maxZ,
                  normalBind = new vim.Vector3() { x = 0, y = -1, z = 0 }
                };
              }
              plane.dist = (float) plane.distBind;
              plane.normal = plane.normalBind;
              horz_left_minZ.Add(plane);
            }

            if (vrt_near_minX.Count == 0)
            {
              // With no vertical plane, the four side faces of the box are added. The X faces go
              // to vrt_far_maxX, and the faces along the third axis go to vrt_top_maxY, bounded by
              // the negated model Y range.
              var frPlane = new vim.SPlane()
              {
                distBind = maxX,
                normalBind = new vim.Vector3() {x = -1, y = 0, z = 0}
              };
              frPlane.dist = (float) frPlane.distBind;
              frPlane.normal = frPlane.normalBind;
              vrt_far_maxX.Add(frPlane);

            var crPlane = new vim.SPlane()
              {
                distBind = -minX,
                normalBind = new vim.Vector3() { x = 1, y = 0, z = 0 }
              };
              crPlane.dist = (float) crPlane.distBind;
              crPlane.normal = crPlane.normalBind;
              vrt_far_maxX.Add(crPlane);
            
            var bsPlane = new vim.SPlane()
              {
                distBind = maxY,
                normalBind = new vim.Vector3() { x = 0, y = 0, z = -1 }
              };
              bsPlane.dist = (float) bsPlane.distBind;
              bsPlane.normal = bsPlane.normalBind;
              vrt_top_maxY.Add(bsPlane);
            
            var tpPlane = new vim.SPlane()
              {
                distBind = -minY,
                normalBind = new vim.Vector3() { x = 0, y = 0, z = 1 }
              };
              tpPlane.dist = (float) tpPlane.distBind;
              tpPlane.normal = tpPlane.normalBind;
              vrt_top_maxY.Add(tpPlane);
            }
            else if (vrt_near_minX.Count >= 1)
            {
                // Otherwise the vertical planes are replaced by four: the plane most aligned with
                // the X or Z axis, its opposite, and the two planes perpendicular to it about the
                // vertical axis.
                var norm2 = new Vector(0.0, 0.0, 0.0);
                double ratio = 0;
                double dist2 = 0;

                // ratio starts at 0 and only grows, so the winner is the plane with the largest
                // |x| or |z| normal component, and its float dist is kept. Example: normals (0.6,
                // 0, 0.8) and (1, 0, 0) select the second, with ratio 1.
                foreach (var plane in vrt_near_minX)
                {
                    var norm = new Vector(plane.normalBind.x, plane.normalBind.y, plane.normalBind.z);
                    var col1 = new Vector(1, 0, 0);
                    var col2 = new Vector(0, 0, 1);
                    if (Math.Abs(norm.Dot(col1)) > ratio)
                    {
                        ratio = Math.Abs(norm.Dot(col1));
                        norm2 = norm;
                        dist2 = plane.dist;
                    }
                    if (Math.Abs(norm.Dot(col2)) > ratio)
                    {
                        ratio = Math.Abs(norm.Dot(col2));
                        norm2 = norm;
                        dist2 = plane.dist;
                    }
                }
                // Dropping the Y component and renormalizing makes the chosen normal horizontal,
                // so the plane is vertical, while its original dist is kept.
                norm2 = new Vector(norm2.X, 0, norm2.Z);
                norm2 = norm2.GetNormal();

                var normal = new vim.SPlane()
                {
                    distBind = dist2,
                    normalBind = new vim.Vector3 { x = (float)norm2.X, y = (float)norm2.Y, z = (float)norm2.Z }
                };
                normal.dist = (float)normal.distBind;
                normal.normal = normal.normalBind;
                vrt_far_maxX.Add(normal);
                
                norm2 *= -1;

                double d_normal;
                // The opposite direction reuses the distance of a matching existing plane if there
                // is one. Otherwise GetSuitablePlane supplies the box face. maxY and minY are
                // passed into its Z bounds.
                GetSuitablePlane(vrt_near_minX, norm2, maxX, minX, maxY, minY, out d_normal);
                normal = new vim.SPlane()
                {
                    distBind = d_normal,
                    normalBind = new vim.Vector3 { x = (float)norm2.X, y = (float)norm2.Y, z = (float)norm2.Z }
                };
                normal.dist = (float)normal.distBind;
                normal.normal = normal.normalBind;
                vrt_far_maxX.Add(normal);

                // Crossing with (0,1,0) turns the direction a quarter turn about the vertical
                // axis. For example, a chosen normal (1,0,0) is negated to (-1,0,0), crosses to
                // (0,0,-1), and is then flipped to (0,0,1) for the fourth plane.
                norm2 = norm2.Cross(new Vector(0, 1, 0));
                GetSuitablePlane(vrt_near_minX, norm2, maxX, minX, maxY, minY, out d_normal);
                normal = new vim.SPlane()
                {
                    distBind = d_normal,
                    normalBind = new vim.Vector3 { x = (float)norm2.X, y = (float)norm2.Y, z = (float)norm2.Z }
                };
                normal.dist = (float)normal.distBind;
                normal.normal = normal.normalBind;
                vrt_top_maxY.Add(normal);

                norm2 *= -1;
                GetSuitablePlane(vrt_near_minX, norm2, maxX, minX, maxY, minY, out d_normal);
                normal = new vim.SPlane()
                {
                    distBind = d_normal,
                    normalBind = new vim.Vector3 { x = (float)norm2.X, y = (float)norm2.Y, z = (float)norm2.Z }
                };
                normal.dist = (float)normal.distBind;
                normal.normal = normal.normalBind;
                vrt_top_maxY.Add(normal);
            }

            // The list is rebuilt in order: horizontal planes, then the X-side planes, then the
            // planes along the other horizontal axis.
            svp_sections.Clear();
            foreach (var plane in horz_left_minZ)
              svp_sections.Add(plane);
            foreach (var plane in vrt_far_maxX)
              svp_sections.Add(plane);
            foreach (var plane in vrt_top_maxY)
              svp_sections.Add(plane);
        }
        catch (Exception e) { Log.WriteError("Update section planes to box", e); }
    }

    /// <summary>
    /// Search direction of normal in exising the sections planes .
    /// The search result is saved to dist2.
    /// In case of search failure, method will create the plane, 
    /// based on it's normal and Work Area Box
    /// </summary>
    /// <param name="verticals">Vertical planes saved in section planes</param>
    /// <param name="norm2">Plane normal</param>
    /// <param name="maxX">BoundBox maximum facet in X direction</param>
    /// <param name="minX">BoundBox minimum facet in X direction</param>
    /// <param name="maxZ">BoundBox maximum facet in Z direction</param>
    /// <param name="minZ">BoundBox minimum facet in Z direction</param>
    /// <param name="dist2">Out - Direction distance like in Plane equation. 
    ///      Vimexp share planes as face normal and distance from origin. 
    ///      And also float space normal by the way. 
    ///      While SimplyWall requires to subtract float space from normal and  
    ///      then to work with it as with usual double space normal.
    ///      that's why -minX for instance neccessary operation for Z axis.
    /// </param>
    public static void GetSuitablePlane(List<vim.SPlane> verticals, Vector norm2, double maxX, double minX,
            double maxZ, double minZ, out double dist2)
    {
        // An existing plane matches when the dot product of its normal with norm2 is greater than
        // 0.99. The first match's dist is returned.
        dist2 = 0;
        var norm = new Vector();

        foreach (var plane in verticals)
        {
            norm = new Vector(plane.normal.x, plane.normal.y, plane.normal.z);
            if (norm.Dot(norm2) > 0 && (1 - norm.Dot(norm2)) < 0.01)
            {
                dist2 = plane.dist;
                return;
            }
        }

        // Otherwise the box face whose outward axis best matches norm2 is used: +X gives -minX, -X
        // gives maxX, +Z gives -minZ and -Z gives maxZ. Because ratio starts at 0, a norm2 with no
        // positive component on any of these axes leaves dist2 at 0. Example: norm2 (0.3, 0,
        // -0.95) selects -Z and returns maxZ.
        var ratio = 0.0;
        var sw_dist = 0.0;
        norm = new Vector(1, 0, 0);
        if (norm.Dot(norm2) > ratio)
        {
            ratio = norm.Dot(norm2);
            sw_dist = -minX;
        }

        norm = new Vector(-1, 0, 0);
        if (norm.Dot(norm2) > ratio)
        {
            ratio = norm.Dot(norm2);
            sw_dist = maxX;
        }

        norm = new Vector(0, 0, 1);
        if (norm.Dot(norm2) > ratio)
        {
            ratio = norm.Dot(norm2);
            sw_dist = -minZ;
        }

        norm = new Vector(0, 0, -1);
        if (norm.Dot(norm2) > ratio)
        {
            ratio = norm.Dot(norm2);
            sw_dist = maxZ;
        }
        dist2 = sw_dist;
    }
  }
}
