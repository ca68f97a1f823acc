using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows;

using vim;
using ralveto;

namespace Evvirel
{
	/// <summary>
	/// This Guid is the COM identity that native callers bind to, so it must not change.
	/// </summary>
	[ComVisible(true)]
	[Guid("0490E147-F2D2-4909-A4B8-3533D2F26420")]
	public interface IBridgeVIM
	{
		void OnStartUp();
		void OnDocumentOpen(string fileName);
		/// <summary>
		/// Native code passes the callbacks as function pointers, so they must match the StdCall
		/// delegates declared below.
		/// </summary>
		void ShowExportDialog([MarshalAs(UnmanagedType.FunctionPtr)] ExportCallback del,
							  [MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback del2,
							  [MarshalAs(UnmanagedType.FunctionPtr)] GetProjectLocationCallback del3,
							  [MarshalAs(UnmanagedType.FunctionPtr)] OpenSheetCallback del4,
							  [MarshalAs(UnmanagedType.FunctionPtr)] IsSheetOpenCallback del5,
							  string scene_name);
		void BR_IssueTrackerStart([MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback del,
								  [MarshalAs(UnmanagedType.FunctionPtr)] GetProjectLocationCallback del2
								  );
		void OnButtonNewIssue(string jstring,
						  [MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback del,
						  [MarshalAs(UnmanagedType.FunctionPtr)] GetProjectLocationCallback del2
						  );
		void ShowSheetSelectorDialog(object array);
		void CreateSheetsArray(object ob_array);
		void Finish();
		void OnShutdown();
		void ExportCamera(object array);
		void ExportPhaseFilters(string jstring);
		void ExportTexture(string texture_path, int index);
		/// <summary>
		/// The names and elevations arrays are presumably parallel, in the same order and of the
		/// same length.
		/// </summary>
		void ExportLevels(object obj_names, object obj_elevations);
		void ExportMaterial(string name, object obj_array, int index);
		void CreateMeshPos(object obj_transform);
		/// <summary>
		/// COM hands these over as object, and the typed arrays must be unpacked from them.
		/// </summary>
		void CreateMesh(object obj_pos, object obj_uv, object obj_surf, object obj_prop, object v_objType, object v_ahash);
		void CreateLight(object obj_light);
		void CreateViewPoints(object obj_viewpoints, object obj_names);
		void CreateSheet(string jstring);
		void CreateRoom(object obj_transform, object obj_prop);

		/// <summary>
		/// The int return goes back to the native caller.
		/// </summary>
		int ProgressBar(string message, int progress, int command);
	}

	/// <summary>
	/// StdCall must match the native side, or the stack is unbalanced on return.
	/// </summary>
	[UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
	public delegate void ExportCallback([MarshalAs(UnmanagedType.BStr)] string value);

	[UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
	public delegate void ITOnMarkerViewCallback([MarshalAs(UnmanagedType.BStr)] string value, 
											  bool useSections);

	/// <summary>
	/// The four values are passed by reference, so the native side fills in the location in place.
	/// </summary>
	[UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
	public delegate void GetProjectLocationCallback([In, Out]ref double x,
												[In, Out]ref double y,
												[In, Out]ref double z,
												[In, Out]ref double Angle);

	[UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
	public delegate int OpenSheetCallback([MarshalAs(UnmanagedType.BStr)]string value);

	[UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
	public delegate int IsSheetOpenCallback([MarshalAs(UnmanagedType.BStr)]string value);

	[UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
	public delegate void GetSheetCallback();

    public struct CheckBoxId
    {
        /// <summary>
        /// A static field, so it holds one value shared across the whole process.
        /// </summary>
        public static string checkBoxId;
    }

#if false // shared client copy: Core builds Evvirel.IProgressBarHolder
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }
        void ExitApp(bool isOk);
    }
#endif

    /// <summary>
    /// The order sets the numeric values, which may be passed as the command argument of
    /// ProgressBar, so do not reorder.
    /// </summary>
    enum PB_command
    {
        START, PROGRESS, STEP, END, NOMESHES
    };

}
