using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using DorviLin;
using ralveto;
using vim;

namespace Evvirel
{
    /// <summary>The events skAddin raises to the SketchUp extension (its export starts or is cancelled).</summary>
    public delegate void EventDel(int code);

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UserEvents
    {
        void OnExportEvent(int code);
        void OnCancelEvent(int code);
    }

    /// <summary>The COM interface the SketchUp extension calls (skAddin's COM methods).</summary>
    [ComVisible(true)]
    public interface IskAddin
    {
        void OnStartUp();
        void OnOpen(string path);
        void OnButtonExport(int number_faces_in_model, long shadowinfo, double Latitude, double Longitude, double NorthAngle);
        void OnLinkSettings();
        void OnQuit();
        void dll_CreatePositionComponent(object obj_transform, object obj_name);
        void dll_PopTransform();
        bool dll_hasMaterial(string material_name);
        void dll_AddMaterial(object obj_material);
        void dll_AddCamera(object obj_pos, object obj_dir, object obj_up, long shadowinfo);
        void dll_AddFace(int polygon_count, object obj_face, string def_guid);
        void dll_Finish();
        void dll_CreateImage(string filename, object obj_img, object obj_transf);
        void dll_CreateLight(object obj_light, string s_guid);
        void dll_CreateViewpoints(object obj_viewpoints);
        void dll_CreatePreview(string jpg_preview);
        int ProgressBar(string message, int progress, int command);
    }

    /// <summary>The extension's progress commands (ProgressBar's command argument).</summary>
    enum PB_command
    {
        START, PROGRESS, STEP, END
    };

    /// <summary>The material types a scene material is given (012 marks a transparent one with 4).</summary>
    static class ObjectMaterial
    {
        public enum Type { Diffuse = 0, Transparent = 4 }
    }

    /// <summary>The sheets and viewpoints of the export (SketchUp has no sheets; its scenes are viewpoints).</summary>
    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS() : base(vimexpProject.m_vib_project) { }
        public override string SheetCategoryName => "Sheet";
        public override string SheetExt { get => ".png"; protected set { } }
    }

    /// <summary>The client as AppCadMasterClient reaches it (DorviLin.MarkersApp.Instance, set on start-up).</summary>
    public partial class SketchUPClient : IMarkersApp
    {
        Dispatcher IMarkersApp.dispatcher => dispatcher;

        /// <summary>The export exports the model as SketchUp shows it: that is the one view listed.</summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(ExportNightViewsAndWorksets.SerializeToBytes(new ExportNightViewsAndWorksets { views = new List<ExportWorkset> { new ExportWorkset { name = "Current View" } } }));
        }

        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(CadMergeData.SerializeToBytes(new CadMergeData { models = new List<CadModelMergeData> { new CadModelMergeData { file_name = m_scene_name } } }));
        }

        /// <summary>SketchUp has no sheets: the dialog's choice goes back as it came.</summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var args = ExportSheetsDialog.Deserialize(data);
            answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = args.export_params, is_cancel = false }));
        }

        /// <summary>The add-in has no issue commands: every issue request is answered with nothing.</summary>
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            answer(null);
        }
    }
}

namespace DorviLin
{
    /// <summary>The SketchUp add-in's app in the service: a CAD app of type Sketchup.</summary>
    public class AppSketchupMaster : AppCadMasterClient
    {
        public AppSketchupMaster() : base(new AppConfig { type = AppType.Sketchup, major_version = 1, minor_version = 0, custom_id = GetClientRegestryName() })
        {
        }
    }
}
