/*
 * Describes one exported sheet together with its source document, whose name is read once at
 * construction and then used for ordering.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Selection;
using vim;
using vimexp;
using amazon.lib;

namespace Evvirel
{
    public class SheetInfo
    {
        string docNameCache;

        public ElementId id;
        public Document doc;
        public string FilePath;
        public bool makeThumbFromPng;

        public vim.SSheet sheet;
        public string Name;

        internal SheetInfo(Document doc)
        {
            this.doc = doc;
            docNameCache = Utils.GetDocName(doc);
        }

        /// <summary>
        /// Ordinal comparison of the cached document names, with a signature that fits List.Sort's
        /// Comparison delegate; sheets from the same document compare equal.
        /// </summary>
        internal static int Compare(SheetInfo a, SheetInfo b)
        {
            return string.CompareOrdinal(a.docNameCache, b.docNameCache);
        }

        public string DocPathName
        {
            get { return docNameCache; }
        }

        /// <summary>
        /// True only when the outline is taller than wide, e.g. 8 by 11 units gives true and a
        /// square gives false; sheet must be set before reading this.
        /// </summary>
        public bool PortraitLayout
        {
            get
            {
                double h = Math.Abs(sheet.outline.maxPt.y - sheet.outline.minPt.y);
                double w = Math.Abs(sheet.outline.maxPt.x - sheet.outline.minPt.x);
                return h > w;
            }
        }


    }

}
