using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using DorviLin;
using vim;

namespace Evvirel
{
    /// <summary>
    /// The service callbacks that AppCadMasterClient hands to the plug-in (DorviLin.MarkersApp) and that
    /// 028's InventorPlugin lacks. The add-in shows no issues.
    /// </summary>
    public partial class InventorPlugin : IMarkersApp
    {
        Dispatcher IMarkersApp.dispatcher => dispatcher;

        /// <summary>The model a merge of scenes names: the active document's file.</summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            var merge = new CadMergeData { models = new List<CadModelMergeData>() };
            var doc = m_appSite.Application.ActiveDocument;
            if (doc != null)
                merge.models.Add(new CadModelMergeData { file_name = Path.GetFileName(string.IsNullOrEmpty(doc.FullFileName) ? doc.DisplayName : doc.FullFileName) });
            answer(CadMergeData.SerializeToBytes(merge));
        }

        /// <summary>Issue requests: the Inventor add-in shows no issues, so none is answered.</summary>
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            answer(null);
        }
    }
}
