/*
 * Holds a viewpoint list and a sheet list plus fixed settings read through IPlansExporter:
 * category "Sheet", extension ".png", no binding-only mode. The constructor creates both lists
 * empty; ViewPoints.CreateViewPoint fills only the viewpoints.
 */
using System.Collections.Generic;
using System.IO;

using vim;
using amazon.lib;
using ralveto;

namespace ImportIFC
{
    public class VSHEETS : IPlansExporter
    {
        public SViewPoints viewpoints;
        public SSheets sheets;

        public string thumbDir;
        public string m_tempPath;

        public VSHEETS()
        {
            viewpoints = new SViewPoints();
            viewpoints.viewpoints = new List<SViewPoint>();
            sheets = new SSheets();
            sheets.sheets = new List<SSheet>();

            // GetTempPath ends in a separator, so plain concatenation is enough; the thumbnails
            // folder sits inside it, and neither folder is created here.
            m_tempPath = System.IO.Path.GetTempPath() + "EvvirelPlans\\";
            thumbDir = Path.Combine(m_tempPath, ".thumbnails");
        }

        public SViewPoints Viewpoints
        {
            get { return viewpoints; }
        }
        public SSheets Sheets
        {
            get { return sheets; }
        }
        public string SheetCategoryName
        {
            get { return "Sheet"; }
        }
        public string ImageOptionsFilePath
        {
            get { return m_tempPath; }
        }
        public string SheetExt
        {
            get { return ".png"; }
        }
        public bool IsSheetBindingOnly
        {
            get { return false; }
        }
    }
}
