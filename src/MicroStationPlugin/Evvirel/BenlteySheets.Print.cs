using System.Collections.Generic;
using System.IO;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET.Print;
using DorviLin;
using vim;

namespace Evvirel
{
    /// <summary>The other half of 028's BenlteySheets: a sheet model printed to PDF as a sheet of the project.</summary>
    partial class BenlteySheets
    {
        /// <summary>
        /// Prints the sheet model the index names (of the model's file) on the PDF printer's form of its size, asks
        /// the ShareGUI for its thumbnail and adds it to the sheets with its attachments as viewports.
        /// </summary>
        private void PrintSheet(DgnModel model, VSHEETS vsheets, ModelIndex mi, ulong sceneId, string docName)
        {
            StatusInt status;
            DgnFile df = model.GetDgnFile();
            DgnModel sheet_model = df.LoadRootModelById(out status, mi.Id);
            if (sheet_model == null)
                return;
            if (m_progressBar != null)
                m_progressBar.PerformStep(string.Format("Export sheet: {0}", mi.Name));

            IPrinter printer = PrinterDriver.Load("pdf.pltcfg");
            IPrinterForm form = FindIFormBySize(printer, sheet_model.GetModelInfo().GetSheetDefinition(), sheet_model.GetModelInfo());
            string file = df.GetFileName();
            SSheet sheet = new SSheet(mi.Name, (int)Hash.Int(mi.Name + file))
            {
                number = docName,
                guid = file + "|" + mi.Name,
                filePath = file,
                sendToViewer = true,
                existBind = true,
                owningSourceId = file,
                desc = new ObjectDescripData { descriptions = new List<EntryStringString> { new EntryStringString { key = "filePath", value = file } } },
                viewPorts = new List<SViewPort>(),
            };
            string path = vsheets.MakeSheetFilePath(sheet);
            printer.Print(sheet_model, form, path);
            if (!File.Exists(path))
                return;
            InsertViewportsToSheet(sheet, form, sheet_model);
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(path, vsheets.GetThumbPath(path));
            vsheets.Add(sheet);
            SLog.Write("PrintSheet: {0} of {1}, {2} viewports", mi.Name, file, sheet.viewPorts.Count);
        }
    }
}
