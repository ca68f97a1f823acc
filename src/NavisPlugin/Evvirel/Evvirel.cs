/*
 * Helpers that connect a Navisworks document to the vimexp export model. They convert transforms,
 * matrices and points from Navisworks Z-up axes to vimexp axes and back. They also read category
 * and family names from item properties, collect authoring-tool ids for selected items, load
 * export settings from a JSON file in the working folder, and map document units. Several
 * conversions check vimexpProject.currentModelMatrix and give different results depending on
 * whether it is set, so that matrix must be in place before exporting.
 * GetProjectLocationFromTransform depends on the scale that UnitInfo derives from the active
 * document.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Plugins;
using System.IO;
using System.Text;
using amazon.lib;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using vimexp;

using dt = Autodesk.Navisworks.Api.DataTools;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.ComApi;
using API = Autodesk.Navisworks.Api;
using Document = Autodesk.Navisworks.Api.Document;
using System.Reflection.Emit;
using System.ComponentModel;


namespace Evvirel
{
  internal static class Utils
  {

    /// <summary>
    /// Returns three non-breaking spaces (U+00A0), which stay intact where ordinary spaces might be
    /// collapsed or trimmed.
    /// </summary>
    public static String GetSeparator()
    {
      return "\u00A0\u00A0\u00A0";
    }

	internal static double GetScale ()
	{
		// Takes the scale from the nested UnitInfo below, whose SetUnits maps the active
		// document's units.
		return UnitInfo.Get ().scale;
	}

    public static bool hasOverrideColor( ModelItem mi )
    {
      // Checks only the first geometry found under the item. An item with no geometry reports
      // false.
      ModelGeometry mg = mi.FindFirstGeometry();
      if(mg != null && mg.ActiveColor != mg.OriginalColor)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Builds the COM path as each index followed by a slash, so a path of [1, 4, 2] becomes
    /// "1/4/2/". A null item gives an empty string.
    /// </summary>
    public static String GetComPathAsString( ModelItem mi )
    {
      String s = "";
      if(mi != null)
      {
        InwOaPath iw = ComApiBridge.ToInwOaPath(mi);
        Array posInst = (Array)iw.ArrayData;
        foreach(int i in posInst)
        {
          s += i + "/";
        }
      }
      return s;
    }

    /// <summary>
    /// Same format as the ModelItem overload, but starts from a COM path the caller already has, so
    /// no ComApiBridge conversion is needed.
    /// </summary>
    public static String GetComPathAsString( InwOaPath comPath )
    {
      String s = "";
      foreach(int i in (Array)comPath.ArrayData)
      {
        s += i + "/";
      }
      return s;
    }

    /// <summary>
    /// Recursively collects authoring-tool ids into one list, creating the list if null and
    /// returning it so recursive calls can chain it. A hidden item is skipped together with its
    /// whole subtree. For geometry, composite or insert items, the code walks up through the
    /// parents looking for an id. If none is found anywhere up the chain, it recurses into the
    /// original item's children instead. Any other item just recurses into its children.
    /// </summary>
    public static List<vim.SMarker.Selection> GatheringSelectedModelItems( List<vim.SMarker.Selection> selection, ModelItem mi )
    {
      selection = selection ?? new List<vim.SMarker.Selection>();
      string atid = null;
      if(mi.IsHidden)
      {
        return selection;
      }

      SceneType root_node_filetype = ClashUtils.GetModelType(mi, string.Empty, SceneType.REVIT, true, SceneType.REVIT);
      if(root_node_filetype == SceneType.NONE && !string.IsNullOrEmpty(atid))
      {
        return selection;
      }

      if(mi.HasGeometry || mi.IsComposite || mi.IsInsert)
      {
        // Keeps the starting item, because the loop below moves mi up the parent chain and the
        // child fallback must start from the original item.
        ModelItem root = mi;
        while(mi != null)
        {
          string found_atid = ClashUtils.TryFindAT_ID(root_node_filetype, mi, true);
          // An id found lower down is kept when an ancestor has none, so the walk can move past
          // ancestors without losing it.
          atid = string.IsNullOrEmpty(found_atid) ? atid : found_atid;

          // The walk stops only when an id is known and the current item has at most one instance.
          // An instanced (shared) item with an id does not stop it, and the search continues
          // upward.
          if(!string.IsNullOrEmpty(atid) && !mi.Instances.Skip(1).Any())
          {
            break;
          }

          // At the root, Parent is null, which ends the loop.
          mi = mi.Parent;
        }

        if(!string.IsNullOrEmpty(atid))
        {
          // Adds one selection per starting item, however many levels were climbed to find the id.
          selection.Add(new vim.SMarker.Selection() { authoring_tool_id = atid });
        }
        else
        {
          foreach(ModelItem temp in root.Children)
          {
            selection = GatheringSelectedModelItems(selection, temp);
          }
        }
      }
      else if(mi.Children != null)
      {
        foreach(ModelItem temp in mi.Children)
        {
          selection = GatheringSelectedModelItems(selection, temp);
        }
      }

      return selection;
    }

    /// <summary>
    /// Returns fixed values (latitude 45, longitude 0, angle 0, empty place name); nothing is read
    /// from the document.
    /// </summary>
    public static vim.SiteLocation GetSiteLocation()
    {
      return new vim.SiteLocation()
      {
        Latitude = 45,
        Longitude = 0,
        PlaceName = "",
        Angle = 0
      };
    }


    /// <summary>
    /// Tries the Revit type parameter first, then the element family property, and returns an empty
    /// string if neither exists.
    /// </summary>
    public static string GetRevitFamilyName( ModelItem mi )
    {
      DataProperty dp = null;
      dp = mi.PropertyCategories.FindPropertyByName("LcRevitData_Type", "lcldrevit_parameter_-1002002");
      if(dp != null)
      {
        return dp.Value.ToDisplayString();
      }
      dp = mi.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementFamily");
      if(dp != null)
      {
        return dp.Value.ToDisplayString();
      }
      return string.Empty;
    }


    /// <summary>
    /// Looks for a category in this order: the generic Category/Name property, then
    /// scene-type-specific properties, then the parent's generic and Revit properties. Returns an
    /// empty string if all of them miss.
    /// </summary>
    public static string GetItemCategory( ModelItem mi, SceneType st )
    {
      DataProperty dp = null;
      dp = mi.PropertyCategories.FindPropertyByName("Category", "Name");
      if(dp != null)
      {
        return dp.Value.ToDisplayString();
      }
      if(st == SceneType.REVIT)
      {
        dp = mi.PropertyCategories.FindPropertyByName("LcRevitData_Type", "LcRevitPropertyElementCategory");
        if(dp != null)
        {
          return dp.Value.ToDisplayString();
        }
        dp = mi.PropertyCategories.FindPropertyByName("LcRevitData_Element", "LcRevitPropertyElementCategory");
        if(dp != null)
        {
          return dp.Value.ToDisplayString();
        }
        dp = mi.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementCategory");
        if(dp != null)
        {
          return dp.Value.ToDisplayString();
        }
      }
      else if(st == SceneType.AUTOCAD)
      {
        dp = mi.PropertyCategories.FindPropertyByName("LcOpDwgBlockAttrib", "LcOpDwgAttribTag");
        // The AutoCAD block attribute is used only when its display name is exactly "Category".
        if(dp != null && dp.DisplayName == "Category")
        {
          if(dp != null)
          {
            return dp.Value.ToDisplayString();
          }
        }
      }
      else if(st == SceneType.NWC)
      {
        dp = mi.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaSceneBaseClassUserName");
        if(dp != null)
        {
          return dp.Value.ToDisplayString();
        }
      }

      // Goes only one level up. The parent is checked for the generic and all three Revit category
      // properties whatever the scene type, so an AutoCAD or NWC item can still get a Revit
      // category from its parent.
      if(mi.Parent != null)
      {

        dp = mi.Parent.PropertyCategories.FindPropertyByName("Category", "Name");
        if(dp != null)
        {
          return dp.Value.ToDisplayString();
        }
        dp = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData_Type", "LcRevitPropertyElementCategory");
        if(dp != null)
        {
          return dp.Value.ToDisplayString();
        }
        dp = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData_Element", "LcRevitPropertyElementCategory");
        if(dp != null)
        {
          return dp.Value.ToDisplayString();
        }
        dp = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementCategory");
        if(dp != null)
        {
          return dp.Value.ToDisplayString();
        }
      }

      return string.Empty;
    }


    /// <summary>
    /// Copies each row of the linear part into a basis vector and the translation into Orig without
    /// remapping axes. BasisX is row 0, so it holds Get(0,0), Get(0,1) and Get(0,2).
    /// </summary>
    public static vim.Transform_d GetTransform(ModelItem modelitem)
    {
      vim.Transform_d tr = new vim.Transform_d();
      tr.BasisX = new vim.Vector3d()
      {
        x = modelitem.Transform.Linear.Get(0, 0),
        y = modelitem.Transform.Linear.Get(0, 1),
        z = modelitem.Transform.Linear.Get(0, 2)
      };

      tr.BasisY = new vim.Vector3d()
      {
        x = modelitem.Transform.Linear.Get(1, 0),
        y = modelitem.Transform.Linear.Get(1, 1),
        z = modelitem.Transform.Linear.Get(1, 2)
      };

      tr.BasisZ = new vim.Vector3d()
      {
        x = modelitem.Transform.Linear.Get(2, 0),
        y = modelitem.Transform.Linear.Get(2, 1),
        z = modelitem.Transform.Linear.Get(2, 2)
      };

      tr.Orig = new vim.Vector3d()
      {
        x = modelitem.Transform.Translation.X,
        y = modelitem.Transform.Translation.Y,
        z = modelitem.Transform.Translation.Z
      };
      return tr;
    }

    /// <summary>
    /// This transform is remapped from Navisworks axes (Z up) to vimexp axes, where the new y takes
    /// the old z and the new z takes the old -y, matching ToEvvirel. Unlike GetTransform, the
    /// basis rows are reordered as well as their components. For example, a translation of (1, 2,
    /// 3) becomes Orig (1, 3, -2).
    /// </summary>
    public static vim.Transform_d GetVimTransform(ModelItem modelitem)
    {
      vim.Transform_d tr = new vim.Transform_d();
      tr.BasisX = new vim.Vector3d() {
        x = modelitem.Transform.Linear.Get(0, 0),
        y = modelitem.Transform.Linear.Get(0, 2),
        z = -modelitem.Transform.Linear.Get(0, 1)
      };

      tr.BasisY = new vim.Vector3d() {
        x = modelitem.Transform.Linear.Get(2, 0),
        y = modelitem.Transform.Linear.Get(2, 2),
        z = -modelitem.Transform.Linear.Get(2, 1)
      };

      // BasisZ is the old Y row, negated and remapped the same way, that is -(r.x, r.z, -r.y).
      // This keeps the basis right-handed after the swap.
      tr.BasisZ = new vim.Vector3d() {
        x = -modelitem.Transform.Linear.Get(1, 0),
        y = -modelitem.Transform.Linear.Get(1, 2),
        z = modelitem.Transform.Linear.Get(1, 1)
      };

      tr.Orig = new vim.Vector3d() {
        x = modelitem.Transform.Translation.X,
        y = modelitem.Transform.Translation.Z,
        z = -modelitem.Transform.Translation.Y
      };
      return tr;
    }

    /// <summary>
    /// The location comes from a copy of the vector divided by GetScale(). needFixFar instead
    /// compares the squared length of the undivided input with
    /// ralveto.Utils.maxFarSceneDistScaledSquared. For example, with scale 10 and input (300, 400,
    /// 0), EastWest is 30 and NorthSouth is 40, while the value compared is 250000.
    /// </summary>
    public static vim.SProjectLocation GetProjectLocationFromTransform(vim.Vector3d tr, out bool needFixFar)
    {
		vim.Vector3d v = new vim.Vector3d(tr);
		v /= GetScale();
		needFixFar = tr.LenghtSq() >= ralveto.Utils.maxFarSceneDistScaledSquared;
		return new vim.SProjectLocation ()
		{
			EastWest = v.x,
			NorthSouth = v.y,
			Elevation = v.z,
			Angle = 0
		};
    }


    /// <summary>
    /// Formats with three decimals and appends the suffix only when it is non-empty. For example,
    /// 2.5 with "m" gives "2.500m"; the decimal separator follows the current culture.
    /// </summary>
    private static string printDouble(double val, string suf)
    {
      if(!String.IsNullOrEmpty(suf))
      {
        return val.ToString("f3") + suf;
      }
      return val.ToString("f3");
    }


    public static string DataTypeToString(VariantData dt, bool printUnits = true)
    {
      
      // Delegates entirely to UnitConverter.PDataTypeToString.
      return UnitConverter.PDataTypeToString(dt, printUnits);
    }

    /// <summary>
    /// Concatenates the path indices with no separator and returns that string's hash. When a
    /// builder is passed in, it is cleared and reused rather than allocating a new one on each
    /// call.
    /// </summary>
    public static int PathToHash( InwOaPath path, StringBuilder s = null )
    {
      Array ps = (Array)path.ArrayData;
      if(s == null)
        s = new StringBuilder();
      else
        s.Clear();
      foreach(int i in ps)
      {
        s.Append(i);
      }
      return s.ToString().GetHashCode();
    }

    /// <summary>
    /// Row-major layout: the rows of the linear part fill _11.._33 and the translation fills
    /// _41.._43. _44 and the fourth column are not assigned here.
    /// </summary>
    public static Matrix4 Transform3D_To_Matrix4( Autodesk.Navisworks.Api.Transform3D t )
    {
      Autodesk.Navisworks.Api.Matrix3 m = t.Linear;
      Autodesk.Navisworks.Api.Vector3D v = t.Translation;

      return new Matrix4
      {
        _41 = v.X,
        _42 = v.Y,
        _43 = v.Z,

        _11 = m.Get(0, 0),
        _12 = m.Get(0, 1),
        _13 = m.Get(0, 2),

        _21 = m.Get(1, 0),
        _22 = m.Get(1, 1),
        _23 = m.Get(1, 2),

        _31 = m.Get(2, 0),
        _32 = m.Get(2, 1),
        _33 = m.Get(2, 2),
      };
    }

   
	public static Matrix4 PosComp_To_Matrix4(vim.Vimexp2.vPos_component t)
	{
		// Without a model matrix, the position maps from vimexp axes back to Navisworks axes as
		// (x, -z, y), the inverse of ToEvvirel's (x, z, -y). For example, a vimexp position (1, 3,
		// -2) gives (1, 2, 3). The rotation entries are remapped the same way.
		var result = new Matrix4()
		{
			// Position
			_41 = t.data_position.x,
			_42 = -t.data_position.z,
			_43 = t.data_position.y,

			// Rotation
			_11 = t.data_rotation.m00,
			_12 = -t.data_rotation.m20,
			_13 = t.data_rotation.m10,

			_21 = -t.data_rotation.m02,
			_22 = t.data_rotation.m22,
			_23 = -t.data_rotation.m12,

			_31 = t.data_rotation.m01,
			_32 = -t.data_rotation.m21,
			_33 = t.data_rotation.m11,
		};

		if (vimexpProject.currentModelMatrix == null)
			return result;
		else
		{
			// With a model matrix, no axis swap is applied. The rotation is written transposed
			// (m10 goes into _12, and so on) and the position unchanged.
			Matrix4 res = new Matrix4()
			{
				// Position
				_41 = t.data_position.x,
				_42 = t.data_position.y,
				_43 = t.data_position.z,

				// Rotation
				_11 = t.data_rotation.m00,
				_12 = t.data_rotation.m10,
				_13 = t.data_rotation.m20,

				_21 = t.data_rotation.m01,
				_22 = t.data_rotation.m11,
				_23 = t.data_rotation.m21,

				_31 = t.data_rotation.m02,
				_32 = t.data_rotation.m12,
				_33 = t.data_rotation.m22
			};
			Matrix4 mat = (Matrix4)vimexpProject.currentModelMatrix;
			Matrix4 imat = (Matrix4)vimexpProject.currentModelMatrix.InverseOrthonormaized();
			// The result is wrapped as model matrix times res times its InverseOrthonormaized
			// inverse. Matrix products do not commute, so swapping these two steps gives a
			// different matrix.
			res = mat * res;
			res = res * imat;
			return res;
		}
	}

    public static Matrix4 Transform3f_To_Matrix4(InwLTransform3f t)
    {
      var result = new Matrix4();
      // The COM matrix is read as 16 doubles in row order. Indices 3, 7 and 11 are skipped, so
      // _14, _24 and _34 are left unassigned, while _44 takes element 15.
      Array stt = t.Matrix;
      double[] db = new double[16];
      stt.CopyTo(db, 0);
      result._11 = db[0];
      result._12 = db[1];
      result._13 = db[2];
      result._21 = db[4];
      result._22 = db[5];
      result._23 = db[6];
      result._31 = db[8];
      result._32 = db[9];
      result._33 = db[10];
      result._41 = db[12];
      result._42 = db[13];
      result._43 = db[14];
      result._44 = db[15];
      return result;
    }

    // note z|y are inversed
    internal static Matrix3x3d ToEvvirel( Matrix3 Linear, Matrix3x3d tr)
    {
      // Used when tr is null: the linear part is remapped with the same y/z swap and sign changes
      // as the point overload below.
      Matrix3x3d ret = new Matrix3x3d() {
        m00 = Linear.Get(0, 0),
        m01 = Linear.Get(2, 0),
        m02 = -Linear.Get(1, 0),
        m10 = Linear.Get(0, 2),
        m11 = Linear.Get(2, 2),
        m12 = -Linear.Get(1, 2),
        m20 = -Linear.Get(0, 1),
        m21 = -Linear.Get(2, 1),
        m22 = Linear.Get(1, 1)
      };
		if (tr == null)
			return ret;
	  // When tr is given, the remapped ret is not used. Linear is transposed instead (m01 takes
	  // Get(1,0)) and then conjugated by tr as inverse(tr) times mat times tr.
	  Matrix3x3d mat = new Matrix3x3d() {
		  m00 = Linear.Get(0, 0),
		  m01 = Linear.Get(1, 0),
		  m02 = Linear.Get(2, 0),
		  m10 = Linear.Get(0, 1),
		  m11 = Linear.Get(1, 1),
		  m12 = Linear.Get(2, 1),
		  m20 = Linear.Get(0, 2),
		  m21 = Linear.Get(1, 2),
		  m22 = Linear.Get(2, 2)
	  };
	  Matrix3x3d imat = tr;
	  mat = imat.InverseOrthonormaized() * mat * imat;
	  return mat;
    }

    // navisworks coord space -> vimexp coord space
    // note z|y are inversed
    internal static void ToEvvirel(double x, double y, double z, out Vector3d v)
    {
		// A current model matrix replaces the fixed axis swap entirely. Without it, Navisworks (1,
		// 2, 3) becomes vimexp (1, 3, -2).
		if (vimexpProject.currentModelMatrix != null)
			v = vimexpProject.currentModelMatrix.transformVector(x, y, z);
		else
			v = new Vector3d(x, z, -y);
    }

    /// <summary>
    /// Hamilton product r2 times r1, with A, B, C as the vector part and D as the scalar. The
    /// product is normalized to remove the drift that builds up over repeated multiplications.
    /// Order matters: GetCameraVectors uses it to rotate a vector as oRot times v times the inverse
    /// of oRot.
    /// </summary>
    public static Autodesk.Navisworks.Api.Rotation3D MultiplyRotation3D( Autodesk.Navisworks.Api.Rotation3D r2, Autodesk.Navisworks.Api.Rotation3D r1 )
    {
      Autodesk.Navisworks.Api.Rotation3D r0 = new Autodesk.Navisworks.Api.Rotation3D(r2.D * r1.A + r2.A * r1.D + r2.B * r1.C - r2.C * r1.B,
        r2.D * r1.B + r2.B * r1.D + r2.C * r1.A - r2.A * r1.C,

        r2.D * r1.C + r2.C * r1.D + r2.A * r1.B - r2.B * r1.A,

        r2.D * r1.D - r2.A * r1.A - r2.B * r1.B - r2.C * r1.C
        );
      r0.Normalize();
      return r0;
    }


    /// <summary>
    /// Depth-first check that returns true as soon as the item itself or any descendant is hidden.
    /// </summary>
    public static bool hasHiddenChild( ModelItem modelItem )
    {
      if(modelItem.IsHidden)
      {
        return true;
      }

      if(modelItem.Children != null)
      {
        foreach(ModelItem mc in modelItem.Children)
        {
          if(hasHiddenChild(mc))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Walks from pos up through its parents and returns the property id of the first component
    /// whose node type matches, updating objType to match. If none matches, both the id and objType
    /// come from pos itself.
    /// </summary>
    public static vimexp.Guid GetPropertyForNodeType( NodeType ntype, PosComponent pos, out ObjectDesc.ObjectType objType)
    {
      vimexp.Guid property_id = pos.data_prop_id;
      objType = pos.m_ObjectType;
      PosComponent pc = pos;
      while(pc != null)
      {
        if(ntype == pc.m_node_type)
        {
          objType = pc.m_ObjectType;
          return pc.data_prop_id;
        }
        pc = (PosComponent)pc.Parent;
      }
      return property_id;
    }


    public static string ReplaceInvalidChars(string filename)
    {
      // Replaces each character that Path.GetInvalidFileNameChars reports with an underscore. On
      // Windows, "a:b?.txt" becomes "a_b_.txt".
      string res = filename;
      foreach(char ch in Path.GetInvalidFileNameChars())
      {
        res = res.Replace(ch, '_');
      }
      return res;
    }

    public static void CreatePreview()
    {
      try
      {
        // Renders the active document's scene at 694 by 461 and passes it as a JPEG stream to
        // WritePreview. Any failure is logged and swallowed, so an export continues without a
        // preview.
        System.Drawing.Bitmap bmp = Autodesk.Navisworks.Api.Application.ActiveDocument.GenerateImage(ImageGenerationStyle.Scene, 694, 461, 0);
        using(MemoryStream m = new MemoryStream())
        {
          bmp.Save(m, System.Drawing.Imaging.ImageFormat.Jpeg);
          vim.Vimexp2.InitialProject.WritePreview(m);
        }
      }
      catch(Exception ex)
      {
        Log.WriteError("CreatePreview", ex);
      }
    }


    public static bool IsDocumentUnsaved()
    {
      try
      {
        // Treats a missing document or an empty file name as unsaved and shows a warning. An
        // exception also returns true, but without the message box.
        if(Autodesk.Navisworks.Api.Application.ActiveDocument == null
          || string.IsNullOrEmpty(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName))
        {
          MessageBox.Show(String.Format(LocResources.Resources.Warning_UntitledProject, "navis"), "Evvirel Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return true;
        }

      }
      catch(Exception)
      {
        return true;
      }
      return false;
    }


    private static void GetCameraVectors( Autodesk.Navisworks.Api.Rotation3D oRot, out Autodesk.Navisworks.Api.Vector3D Forward, out Autodesk.Navisworks.Api.Vector3D Up )
    {
      // Forward is the vector part of oRot times the pure quaternion (0, 0, -1) times the inverse
      // of oRot, which rotates the camera's local -Z into world space.
      Autodesk.Navisworks.Api.Rotation3D fwd = MultiplyRotation3D(new Autodesk.Navisworks.Api.Rotation3D(0, 0, -1, 0), oRot.Invert());
      Autodesk.Navisworks.Api.Rotation3D top = MultiplyRotation3D(oRot, fwd);
      Forward = new Autodesk.Navisworks.Api.Vector3D(top.A, top.B, top.C);
      // Up is built from Forward's horizontal projection turned by -90 degrees about Z ((x, y)
      // becomes (y, -x)) and crossed with Forward. The result is perpendicular to Forward and on
      // the upward side.
      Up = new Autodesk.Navisworks.Api.Vector3D(Forward.X, Forward.Y, 0);
      Up = Up.Normalize();
      Up = new Autodesk.Navisworks.Api.Vector3D(Up.Y, -Up.X, 0);
      Up = Up.Cross(Forward);
      Up = Up.Normalize();
    }

    /// <summary>
    /// Returns a camera position derived from the scene point under the view. It first tries the
    /// view centre, then a 5 by 5 grid of screen cells. Returns null when nothing is hit.
    /// </summary>
    public static Autodesk.Navisworks.Api.Vector3D CalculateOrthoCameraPos( Autodesk.Navisworks.Api.View view, Autodesk.Navisworks.Api.Viewpoint viewpoint )
    {
      // UP and Forward Vector of Scene as Geometric Problem
      Autodesk.Navisworks.Api.Vector3D Forward;
      Autodesk.Navisworks.Api.Vector3D Up;
      GetCameraVectors(viewpoint.Rotation, out Forward, out Up);

      // Position of camera lies in the middle of the zooming bounding box
      PickItemResult iorc = view.PickItemFromPoint(view.Width / 2, view.Height / 2);
      if(iorc == null)
      {
        List<Autodesk.Navisworks.Api.Vector3D> X = new List<Autodesk.Navisworks.Api.Vector3D>();
        List<Autodesk.Navisworks.Api.Vector3D> Y = new List<Autodesk.Navisworks.Api.Vector3D>();
        // Try other positions
        int[] zIndices = new int[] { 2, 2, 3, 2, 3, 3, 2, 3, 1, 3, 1, 2, 1, 1, 2, 1, 3, 1, 4, 1, 4, 2, 4, 3, 4, 4, 3, 4, 2, 4, 1, 4, 0, 4, 0, 3, 0, 2, 0, 1, 0, 0, 1, 0, 2, 0, 3, 0, 4, 0 };
        // Each entry stores a cell's start pixel in X and its end in Y. For a width of 1000, the
        // cells are 200 wide, so column 2 spans 400 to 600.
        int boxWidth = (view.Width / 5);
        for(int i = 0; i < 5; i++)
          X.Add(new Autodesk.Navisworks.Api.Vector3D(i * boxWidth, ((i + 1) * boxWidth), 0));
        boxWidth = (view.Height / 5);
        for(int i = 0; i < 5; i++)
          Y.Add(new Autodesk.Navisworks.Api.Vector3D(i * boxWidth, ((i + 1) * boxWidth), 0));

        // zIndices is read as (column, row) pairs tried in the listed order, starting with (2, 2),
        // and the loop stops at the first cell that hits an item.
        for(int i = 0; i < zIndices.Length / 2; i++)
        {
          int x = zIndices[i * 2], y = zIndices[i * 2 + 1];
          iorc = view.PickItemFromRectangle((int)X[x].X, (int)Y[y].X, (int)X[x].Y - (int)X[x].X, (int)Y[y].Y - (int)Y[y].X);
          if(iorc != null)
            break;
        }
      }

      if(iorc != null)
      {
        // Projects the picked point's offset onto Forward, moves the viewpoint that far along
        // Forward, then backs off by HeightField. For example, a camera at the origin with Forward
        // (0, 1, 0), a hit at (5, 20, 0) and HeightField 8 gives (0, 12, 0).
        double distance = ((iorc.Point.ToVector3D() - viewpoint.Position.ToVector3D()).Dot(Forward));
        Autodesk.Navisworks.Api.Vector3D normal = (Forward * distance);
        return (viewpoint.Position.ToVector3D() + normal) - (Forward * viewpoint.HeightField);
      }
      else
      {
        return null;
      }
    }

    public static vim.CadModelMergeData GetModelMergeData( ModelItem modelItem )
    {
      // The id is the source GUID text followed directly by the model GUID text. The display name
      // reads like "Item [file.nwc]".
      string cadModelId = modelItem.Model.SourceGuid.ToString() + modelItem.Model.Guid.ToString();
      string fileName = modelItem.Model.SourceFileName;
      string displayName = String.Format("{0} [{1}]", modelItem.DisplayName, fileName);
      return new vim.CadModelMergeData()
      {
        file_name = fileName,
        cad_model_id = cadModelId,
        display_name = displayName
      };
    }


    /// <summary>
    /// Export options loaded from navis_export_settings.txt as JSON. The private int constructor
    /// sets the real defaults. The public parameterless one leaves every property at false or 0; it
    /// is the one used when mapping from JSON, which is why Create fills missing keys before
    /// mapping.
    /// </summary>
    internal class ExportSettings
    {
      private const int Version = 0;
      public bool SplitNWDToScenes { get; private set; }
      public int MaxDepth { get; private set; }
      public bool NoProps { get; private set; }
      public bool SceneTransform { get; private set; }
      // duplicate properties to SFL_Props
      public bool SFL_props { get; private set; }
      // do not export parts with no geometry. may cause problems if revit or any other has no geom in composite objects or inserts(blocks) !!!
      public bool CheckGeomExist { get; private set; }
      public bool LogAllModelItem { get; private set; }
      public int FileVersion { get; private set; }
      public bool CheckCylinder { get; private set; }
      public bool UseDefaultModelMatrix { get; private set; }

      public bool AddNodeForMultiplyRoots { get; private set; }

      public int LimitedMeshPrecision { get; private set; }
      public bool SkipTextObjects { get; private set; }
      public bool ApplyTransformToModelMatrix { get; private set; }
      public bool DWFCompositeProps { get; private set; }

      /// <summary>
      /// The argument is ignored; it only separates this defaults constructor from the public one.
      /// LogAllModelItem, FileVersion, CheckCylinder and SkipTextObjects are not set, so they stay
      /// false or 0.
      /// </summary>
      private ExportSettings(int dummy)
      {
        MaxDepth = GlobalConfig.GetNavisMaxHierarchyDepth(50);
        // Splitting is on unless the KeepInputScenesStructure log flag is set.
        SplitNWDToScenes = !GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.KeepInputScenesStructure);
        NoProps = GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.NoNWDProperties);
        SceneTransform = false;
        SFL_props = true;
        CheckGeomExist = true;
        UseDefaultModelMatrix = false;
        AddNodeForMultiplyRoots = true;
        LimitedMeshPrecision = 1000;
        ApplyTransformToModelMatrix = false;
        DWFCompositeProps = true;
      }

      public ExportSettings()
      {
      }

      /// <summary>
      /// Logs each property name padded to the longest name, then its value from the file or else
      /// its default. When the value differs from the default, the default is appended in brackets.
      /// </summary>
      private static void printSettings(string text)
      {
        Log.Write("Export settings: {");
        var obj = LitJson.JsonMapper.ToObject(text);
        var defaults = LitJson.JsonMapper.ToObject(LitJson.JsonMapper.ToJson(new ExportSettings(1)));
        int maxKeyLen = 0;
        foreach(var pi in typeof(ExportSettings).GetProperties())
        {
          if(maxKeyLen < pi.Name.Length)
            maxKeyLen = pi.Name.Length;
        }
        StringBuilder keyLine = new StringBuilder();
        foreach(var pi in typeof(ExportSettings).GetProperties())
        {
          LitJson.JsonData def;
          defaults.TryGetValue(pi.Name, out def);
          LitJson.JsonData val;
          if(!obj.TryGetValue(pi.Name, out val))
            val = def;
          keyLine.Clear();
          keyLine.Append("  \"" + pi.Name + "\"");
          keyLine.Append(' ', maxKeyLen - pi.Name.Length);
          keyLine.Append(" : ");
          keyLine.Append(val.ToString());
          // The reference check skips the same JsonData object, and Equals then compares values.
          if(val != def && !val.Equals(def))
          {
            keyLine.Append(" (default : " + def.ToString() + ")");
          }
          Log.Write(keyLine.ToString());
        }
        Log.Write("}");
      }

      public static ExportSettings Create()
      {
        // Runs before the defaults are built, because the private constructor reads the log flags.
        GlobalConfig.ResetLogFlags();
        var _default = new ExportSettings(1);
        var res = new ExportSettings(1);
        string filename = Path.Combine(GlobalConfig.WorkingFolder, "navis_export_settings.txt");
        string text = "n/a";
        try
        {
          if(File.Exists(filename))
          {
            text = File.ReadAllText(filename);
            var fromJson = LitJson.JsonMapper.ToObject<ExportSettings>(text);
            // FileVersion defaults to 0 like Version, so a file without a FileVersion key passes.
            // A mismatch keeps the defaults and only logs.
            if(fromJson.FileVersion != Version)
            {
              Log.Write("settings.FileVersion != Version");
            }
            else
            {
              LitJson.JsonData curr = LitJson.JsonMapper.ToObject(text);
              LitJson.JsonData diff = LitJson.JsonMapper.ToObject(LitJson.JsonMapper.ToJson(_default));
              foreach(var pi in typeof(ExportSettings).GetProperties())
              {
                LitJson.JsonData jd;
                if(!curr.TryGetValue(pi.Name, out jd))
                {
                  // Missing keys are copied from the defaults JSON before mapping. Otherwise the
                  // parameterless constructor would leave them at false or 0; a missing SFL_props,
                  // for example, would become false instead of true.
                  curr[pi.Name] = diff[pi.Name];
                }
              }
              res = LitJson.JsonMapper.ToObject<ExportSettings>(curr.ToJson());
            }
          }

		  double log = Math.Log10(res.LimitedMeshPrecision);
          // LimitedMeshPrecision must be a power of ten: 1000 gives log 3 and is kept, while 500
          // gives about 2.7 and is reset to 1000.
          if(log != Math.Truncate(log))
          {
            Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", res.LimitedMeshPrecision);
		    res.LimitedMeshPrecision = 1000;
          }

		  var writer = new LitJson.JsonWriter() { PrettyPrint = true };
		  LitJson.JsonMapper.ToJson(res, writer);
		  text = writer.ToString();
		  printSettings(text);
        
        }
        catch(Exception ex)
        {
          // On any error, the raw text is logged ("n/a" if the file was never read), and whatever
          // res holds at that point is returned.
          Log.Write("Error at export settings file : {0}", ex.ToString());
          Log.Write("Export settings:");
          Log.Write(text);
        }
        return res;
      }
    }


    internal class UnitInfo : vimexp.Utils.UnitInfo
    {
      public override void SetUnits ()
      {
        // Each Navisworks unit maps to the vimexp unit of the same name. Any unit not listed falls
        // back to feet.
        switch (API.Application.ActiveDocument.Units)
        {
          case Autodesk.Navisworks.Api.Units.Centimeters: units = vimexp.Units.CENTIMETERS; break;
          case Autodesk.Navisworks.Api.Units.Feet: units = vimexp.Units.FEET; break;
          case Autodesk.Navisworks.Api.Units.Inches: units = vimexp.Units.INCHES; break;
          case Autodesk.Navisworks.Api.Units.Kilometers: units = vimexp.Units.KILOMETERS; break;
          case Autodesk.Navisworks.Api.Units.Meters: units = vimexp.Units.METERS; break;
          case Autodesk.Navisworks.Api.Units.Micrometers: units = vimexp.Units.MICROMETERS; break;
          case Autodesk.Navisworks.Api.Units.Millimeters: units = vimexp.Units.MILLIMETERS; break;
          case Autodesk.Navisworks.Api.Units.Miles: units = vimexp.Units.MILES; break;
          case Autodesk.Navisworks.Api.Units.Microinches: units = vimexp.Units.MICROINCHES; break;
          case Autodesk.Navisworks.Api.Units.Yards: units = vimexp.Units.YARDS; break;
          case Autodesk.Navisworks.Api.Units.Mils: units = vimexp.Units.MILS; break;
          default: units = vimexp.Units.FEET; break;
        }
      }
    }
  }

  public struct Vector3
  {
    public double X;
    public double Y;
    public double Z;

    public Vector3(double _X, double _Y, double _Z) { X = _X; Y = _Y; Z = _Z; }

    /// <summary>
    /// Divides each component by the length in place, so a zero vector produces NaN components.
    /// </summary>
    public void normalize()
    {
      double l = Length();
      X /= l;
      Y /= l;
      Z /= l;
    }
    public double Length()
    {
      return Math.Sqrt((X * X) + (Y * Y) + (Z * Z));
    }

    public double LengthSquared()
    {
      return (X * X) + (Y * Y) + (Z * Z);
    }

    public static Vector3 operator -(Vector3 v1, Vector3 v2)
    {
      return new Vector3(v1.X - v2.X, v1.Y - v2.Y, v1.Z - v2.Z);
    }
    public static Vector3 operator +(Vector3 v1, Vector3 v2)
    {
      return new Vector3(v1.X + v2.X, v1.Y + v2.Y, v1.Z + v2.Z);
    }
    public static Vector3 operator *(Vector3 v1, double s)
    {
      return new Vector3(v1.X * s, v1.Y * s, v1.Z * s);
    }
    public static Vector3 operator *(double A, Vector3 v2)
    {
      return new Vector3(A * v2.X, A * v2.Y, A * v2.Z);
    }

    public static Vector3 Cross(Vector3 u, Vector3 v)
    {
      return new Vector3(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
    }
    public static double Dot(Vector3 u, Vector3 v)
    {
      return u.X * v.X + u.Y * v.Y + u.Z * v.Z;
    }

    // OPERATORS
    public static bool operator ==(Vector3 v1, Vector3 v2)
    {
      // Equal when every component differs by less than 0.001, so (1, 2, 3) equals (1.0005, 2, 3).
      // This makes equality not transitive across a chain of close vectors.
      return (Math.Abs(v1.X - v2.X) < 0.001f &&
        Math.Abs(v1.Y - v2.Y) < 0.001f &&
        Math.Abs(v1.Z - v2.Z) < 0.001f);
    }

    // OPERATORS
    public static bool operator !=(Vector3 v1, Vector3 v2)
    {
      return !(v1 == v2);
    }

    public override string ToString()
    {
      return string.Format("{0}, {1}, {2}", this.X, this.Y, this.Z);
    }
  }
}
