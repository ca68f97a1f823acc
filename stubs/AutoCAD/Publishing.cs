// Stand-in for AutoCAD's publishing and plotting (Autodesk.AutoCAD.Publishing, PlottingServices): a DSD
// (drawing set description) lists the layouts to publish, and the publisher writes them to the
// destination file as PDF pages. Nothing is drawn: each page carries its drawing and layout name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.PlottingServices;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum SheetType { SingleDwf = 0, MultiDwf = 1, OriginalDevice = 2, SingleDwfx = 3, MultiDwfx = 4, SinglePdf = 5, MultiPdf = 6 }

    public class PlotConfig
    {
        public string DeviceName { get; }
        internal PlotConfig(string deviceName) { DeviceName = deviceName; }
    }

    public static class PlotConfigManager
    {
        public static PlotConfig CurrentConfig { get; private set; }

        /// <summary>Makes a plotter configuration (.pc3 name or path) current.</summary>
        public static PlotConfig SetCurrentConfig(string deviceName)
        {
            return CurrentConfig = new PlotConfig(Path.GetFileName(deviceName));
        }
    }

    public class DsdEntry
    {
        public string DwgName { get; set; }
        public string Layout { get; set; }
        public string Title { get; set; }
        public string NpsSourceDwg { get; set; }
        public string Nps { get; set; }
    }

    public class DsdEntryCollection : List<DsdEntry> { }

    /// <summary>A drawing set description; WriteDsd/ReadDsd keep it in the DSD file's INI layout.</summary>
    public class DsdData
    {
        DsdEntryCollection entries = new DsdEntryCollection();

        public SheetType SheetType { get; set; }
        public string ProjectPath { get; set; } = "";
        public string DestinationName { get; set; } = "";
        public bool PromptForDwfName { get; set; } = true;

        public void SetDsdEntryCollection(DsdEntryCollection collection) { entries = collection; }
        public DsdEntryCollection GetDsdEntryCollection() { return entries; }

        public void WriteDsd(string fileName)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                sb.Append("[DWF6Sheet:").Append(e.Title).Append("]\r\n")
                  .Append("DWG=").Append(e.DwgName).Append("\r\nLayout=").Append(e.Layout)
                  .Append("\r\nSetup=").Append(e.Nps).Append("\r\nOriginalSheetPath=").Append(e.NpsSourceDwg).Append("\r\n");
            }
            sb.Append("[Target]\r\nType=").Append((int)SheetType).Append("\r\nDWF=").Append(DestinationName)
              .Append("\r\nOUT=").Append(ProjectPath).Append("\r\nPromptForDwfName=").Append(PromptForDwfName ? "TRUE" : "FALSE").Append("\r\n");
            File.WriteAllText(fileName, sb.ToString());
        }

        public void ReadDsd(string fileName)
        {
            var read = new DsdEntryCollection();
            DsdEntry cur = null;
            bool target = false;
            foreach (var raw in File.ReadAllLines(fileName))
            {
                string line = raw.Trim();
                if (line.StartsWith("[DWF6Sheet:")) { cur = new DsdEntry { Title = line.Substring(11, line.Length - 12) }; read.Add(cur); target = false; continue; }
                if (line == "[Target]") { cur = null; target = true; continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (cur != null)
                {
                    if (key == "DWG") cur.DwgName = value;
                    else if (key == "Layout") cur.Layout = value;
                    else if (key == "Setup") cur.Nps = value;
                    else if (key == "OriginalSheetPath") cur.NpsSourceDwg = value;
                }
                else if (target)
                {
                    if (key == "Type") SheetType = (SheetType)int.Parse(value);
                    else if (key == "DWF") DestinationName = value;
                    else if (key == "OUT") ProjectPath = value;
                    else if (key == "PromptForDwfName") PromptForDwfName = value == "TRUE";
                }
            }
            entries = read;
        }
    }
}

namespace Autodesk.AutoCAD.Publishing
{
    public class Publisher
    {
        /// <summary>The file the last publish wrote.</summary>
        public string CurrentPublishedSheetSetPath { get; private set; }

        /// <summary>
        /// Publishes the set's layouts to DestinationName: one PDF holding a page per entry (a
        /// single-sheet PDF gets ".pdf" added when the name lacks it).
        /// </summary>
        public void PublishExecute(DsdData dsdData, PlotConfig plotConfig)
        {
            // Only the PDF sheet types are published here and the others throw, whereas AutoCAD's
            // publisher also writes DWF and DWFx sets. The plotConfig argument is never read,
            // whereas AutoCAD plots through the given device.
            if (dsdData.SheetType != SheetType.SinglePdf && dsdData.SheetType != SheetType.MultiPdf)
                throw new NotSupportedException("only PDF output is published here");
            string dest = dsdData.DestinationName;
            if (!dest.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) dest += ".pdf";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
            var titles = dsdData.GetDsdEntryCollection().Select(e => Path.GetFileName(e.DwgName) + " - " + e.Layout).ToList();
            // Each page carries only the drawing's file name and the layout name as a line of
            // text, whereas AutoCAD plots the layout's drawing onto the page.
            File.WriteAllBytes(dest, Pdf(titles));
            CurrentPublishedSheetSetPath = dest;
        }

        /// <summary>A minimal PDF: one A4 landscape page per title, with the title as its only text.</summary>
        static byte[] Pdf(IList<string> titles)
        {
            var objects = new List<string>();
            int pages = titles.Count;
            var kids = string.Join(" ", Enumerable.Range(0, pages).Select(i => (4 + 2 * i) + " 0 R"));
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            foreach (var title in titles)
            {
                string text = title.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                string stream = "BT /F1 14 Tf 40 550 Td (" + text + ") Tj ET";
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                objects.Add("<< /Length " + stream.Length + " >>\nstream\n" + stream + "\nendstream");
            }
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
