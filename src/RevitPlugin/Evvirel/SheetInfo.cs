/*
 * Holds one sheet's document, element id, file path and sheet data. The document's name is cached
 * once at construction and then used for ordering and as DocPathName.
 */
using System;
using amazon.lib;
using Autodesk.Revit.DB;
using vim;
using Document = Autodesk.Revit.DB.Document;

namespace Evvirel
{
    public class SheetInfo
    {
        string docNameCache = null;
        public ElementId id;
        public Document doc;
        public String FilePath;
        public bool makeThumbFromPng = false;
        public SSheet sheet;

        public string Name = null;

        internal SheetInfo(Autodesk.Revit.DB.Document doc)
        {
            this.doc = doc;
            docNameCache = Utils.GetDocName(doc);
        }


        /// <summary>
        /// Ordinal, case-sensitive ordering by the cached document name, usable as a Comparison for
        /// List.Sort.
        /// </summary>
        internal static int Compare(SheetInfo a, SheetInfo b)
        {
            return String.CompareOrdinal(a.docNameCache, b.docNameCache);
        }


        public string DocPathName { get { return docNameCache; } }

        /// <summary>
        /// True only when the outline is taller than it is wide, so a square sheet counts as
        /// landscape. Requires sheet to be set.
        /// </summary>
        public bool PortraitLayout
        {
            get
            {
                Double dy = Math.Abs(sheet.outline.maxPt.y - sheet.outline.minPt.y);
                Double dx = Math.Abs(sheet.outline.maxPt.x - sheet.outline.minPt.x);
                return dy > dx;
            }
        }
    }
}
