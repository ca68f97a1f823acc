/*
 * Builds a single perspective viewpoint from a camera node's world matrix and publishes it as the
 * initial project's plans exporter. The position is the matrix translation divided by scale, and
 * forward and up come from the first two rows with X negated. VSHEETS holds viewpoints and an
 * empty sheet list, and answers the exporter's fixed settings.
 */
using System.Collections.Generic;

using amazon;
using amazon.lib;
using vbr = ralveto.Utils;




using vim;

using FbxWrapper;
using System.IO;

namespace ImportFBX {
internal static class ViewPoints {
	/// <summary>
	/// Each call sets planesExp to a new VSHEETS, so only the viewpoint from the last call remains.
	/// </summary>
	public static void AddViewPoint(SceneNode node, float scale) {
		  
		var matrix = node.World3D;

		var planes = new VSHEETS();
		 
		var cameraTransform = new vim.CameraTransform {
			position	= new vim.Vector3 {x = (float)(-matrix.m30)/scale,y = (float)(matrix.m31)/scale, z = (float)(matrix.m32)/scale},
			forward		= new vim.Vector3 {x = -(float)matrix.m00,		y = (float)(matrix.m01),	z = (float)(matrix.m02)},
			up			= new vim.Vector3 {x = -(float)matrix.m10,		y = (float)(matrix.m11),	z = (float)(matrix.m12)},
			fov = 45f, type = vim.CameraTransform.CameraType.Perspective, viewToWorldScale = 1
		};
 
					
		var vp = new vim.SViewPoint {
			guid = node.Name, name = node.Name,
			camera = cameraTransform, viewType = SViewPoint.ViewType.view3d
		};
		vp.sections = new SSections{
			planes = new List<SPlane>()
		};
		// The viewpoint's guid is the node name, so it is also the home view.
		planes.viewpoints.homeGuid = vp.guid;
		planes.viewpoints.viewpoints.Add(vp);

		vim.Vimexp2.InitialProject.planesExp = planes;
 
	}
}
public class VSHEETS :ralveto.IPlansExporter {
	public vim.SViewPoints viewpoints;
	public vim.SSheets sheets;
	public string m_tempPath;

	public string thumbDir;

	public VSHEETS() {
		viewpoints = new vim.SViewPoints();
		viewpoints.viewpoints = new List<SViewPoint>();
		sheets = new vim.SSheets();
		sheets.sheets = new List<SSheet>();
		// Plans and thumbnails go under a fixed subfolder of the system temp folder.
		m_tempPath = Path.GetTempPath() + "EvvirelPlans\\";
		thumbDir = Path.Combine(m_tempPath, ".thumbnails");
	}

	#region IPlansExporter interface

	public vim.SViewPoints Viewpoints {
		get {
			return viewpoints;
		}
	}

	public vim.SSheets Sheets {
		get {
			return sheets;
		}
	}

	public string SheetCategoryName {
		get {
			return "Sheet";
		}
	}

	public string ImageOptionsFilePath {
		get {
			return m_tempPath;
		}
	}

	public string SheetExt {
		get {
			return ".png";
		}
	}

	public bool IsSheetBindingOnly {
		get {
			return false;
		}
	}
	#endregion
}

}
