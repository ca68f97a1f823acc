/*
 * Defines a sheet preview record and the sheet exporter, a PlansExporter that names its category
 * "Sheet" and writes PDF sheets.
 */
using System;
using ralveto;
using vimexp;
using vim;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Evvirel
{
    public class PREV_SHEET
    {
        /// <summary>
        /// Starts with an empty thumbnail and unchecked; Name, Id and Guid stay null until
        /// assigned.
        /// </summary>
        public PREV_SHEET()
        {
            ThumbnailStr = string.Empty;
            IsChecked = false;
        }

        public string ThumbnailStr { get; set; }
        public bool IsChecked { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public string Guid { get; set; }
    }

    /// <summary>
    /// Main class for exporting sheets.
    /// </summary>
    public class VSHEETS : PlansExporter
    {
        public VSHEETS(vimexp.Project vibProject)
            : base(vibProject)
        {
        }


        public override string SheetCategoryName => "Sheet";

        /// <summary>
        /// The setter is empty, so the extension reads ".pdf" whatever is assigned to it.
        /// </summary>
        public override string SheetExt { get => ".pdf"; protected set { } }
    }
}
