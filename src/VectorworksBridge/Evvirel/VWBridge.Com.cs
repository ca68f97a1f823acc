/*
 * Declares the COM contract the native host calls through and the class that implements it, with
 * shared static state.
 */
using LocResources;
using System;
using System.Runtime.InteropServices;

namespace Evvirel
{
    /// <summary>
    /// checkBoxId is static, so one value is shared across the whole process no matter how many
    /// CheckBoxId values exist.
    /// </summary>
    public struct CheckBoxId
    {
        public static string checkBoxId;
    }

    /// <summary>
    /// The GUID and the method order below define the interface seen by native callers. Reordering,
    /// inserting or removing methods shifts the slots that already-built callers use.
    /// </summary>
    [ComVisible(true)]
    [Guid("1470E177-12D2-4909-A4B8-3573D2F26420")]
    public interface IVWBridge
    {
        void OnStartUp(string json_source);
        void OnDocumentChanged(string json_source);
        void OnGetListOfViews(string json_source);
        int OnMesh(string json_source);
        int OnSheetProgress(string json_source);
        void OnViewPoints(string json_source);
        void OnSheets(string json_source);
        void OnStories(string json_source);

        /// <summary>
        /// The three callbacks are marshalled from native function pointers. ShowExportDialog keeps
        /// them in static fields so later calls can reach the native side.
        /// </summary>
        void ShowExportDialog([MarshalAs(UnmanagedType.FunctionPtr)] ExportCallback del, [MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback issueCallback, [MarshalAs(UnmanagedType.FunctionPtr)] ProjectOriginCallback  projectOriginCallback, bool isSeleced);
        void OnProgressBarInit(int countObjects);
        void OnIssueTracker([MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback del);
        void OnNewIssue([MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback issueCallback, String json_source);
        void OnFinish(bool isCancel);
        void OnShutdown();
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IVWBridge))]
    [Guid("7790E147-F3D2-4909-A4B5-3533D2F26477")]
    public partial class VWBridge : IVWBridge, IProgressBarHolder
    {
        /// <summary>
        /// Makes the first OnStartUp call the only one that does initialization.
        /// </summary>
        private static bool isPluginActivated = false;
        /// <summary>
        /// Assigned in OnStartUp. Code reaches the active bridge through this field.
        /// </summary>
        public static VWBridge Instance = null;
        /// <summary>
        /// Holds only the document's file name, set by OnDocumentChanged. OnExport passes it to
        /// vimexpProject.InitProject as the scene name.
        /// </summary>
        private static String m_scene_name = String.Empty;
    }
}
