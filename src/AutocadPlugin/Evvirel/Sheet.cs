using System;

using System.Windows.Forms;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;

using vim;
using vimexp;



using System.Drawing.Imaging;

namespace Evvirel
{
    /// <summary>
    /// One sheet preview entry. It starts with an empty thumbnail and unchecked; Name, Id and Guid
    /// stay null until set.
    /// </summary>
    public class PREV_SHEET
    {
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

    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS( vimexp.Project vibProject ) : base( vibProject ) { }

        public override string SheetCategoryName
        {
            get { return "Sheet"; }
        }

        /// <summary>
        /// The setter ignores its value, so the extension is always ".pdf".
        /// </summary>
        public override string SheetExt
        {
            get { return ".pdf"; }
            protected set { }
        }
    }

}
