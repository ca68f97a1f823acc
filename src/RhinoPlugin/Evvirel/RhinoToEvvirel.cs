using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using DorviLin;
using Rhino;
using vim;

namespace Evvirel
{
    /// <summary>
    /// The service callbacks that AppCadMasterClient hands to the plug-in (DorviLin.MarkersApp) and
    /// that 003's RhinoToEvvirel lacks. Rhino exports no sheets and shows no issues.
    /// </summary>
    public partial class RhinoToEvvirel : IMarkersApp
    {
        Dispatcher IMarkersApp.dispatcher => dispatcher;

        /// <summary>The model a merge of scenes names: the active document's file.</summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            var merge = new CadMergeData { models = new List<CadModelMergeData>() };
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                string path = !string.IsNullOrEmpty(doc.Path) ? doc.Path : vimexpProject.m_file_opened;
                if (!string.IsNullOrEmpty(path))
                    merge.models.Add(new CadModelMergeData { file_name = Path.GetFileName(path) });
            }
            answer(CadMergeData.SerializeToBytes(merge));
        }

        /// <summary>The sheet picker: a Rhino document has no sheets, so the choice ends as cancelled.</summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ExportSheetsDialog args = ExportSheetsDialog.Deserialize(data);
            answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = args.export_params, is_cancel = true }));
        }

        /// <summary>Issue requests: the Rhino plug-in shows no issues, so none is answered.</summary>
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            answer(null);
        }
    }
}
