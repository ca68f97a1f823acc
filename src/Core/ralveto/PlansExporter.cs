/*
 * Base for exporters that write sheet files and thumbnails into one folder and collect viewpoints
 * and sheets in memory. The folder path is fixed at construction from the project's current branch
 * folder. PrepareSheetsFolders wipes and recreates that folder and its thumbnail subfolder, which
 * the path helpers then point into.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ralveto
{
    public abstract class PlansExporter : IPlansExporter
    {
        private string imageOptionsFilePath;

        #region IPlanesExporter interface implementation members

        public abstract string SheetCategoryName { get; }

        public abstract string SheetExt { get; protected set; }

        protected vim.SViewPoints viewpoints = new vim.SViewPoints();
        protected vim.SSheets sheets = new vim.SSheets();

        #endregion IPlanesExporter interface implementation members

        public PlansExporter(vimexp.Project prj)
        {
            project = prj;
            imageOptionsFilePath = Path.Combine(prj.CurrentBranchFolderPath(), Project.MakePath(Project.FileType.Sheets, ""));
        }

        public void PrepareSheetsFolders()
        {
            // A file with the folder's name is also removed, since CreateDirectory cannot create
            // over it; any earlier sheets are lost.
            if (Directory.Exists(ImageOptionsFilePath))
                Directory.Delete(ImageOptionsFilePath, true);
            if (File.Exists(ImageOptionsFilePath))
                File.Delete(ImageOptionsFilePath);
            Directory.CreateDirectory(ImageOptionsFilePath);
            Directory.CreateDirectory(Path.Combine(ImageOptionsFilePath, ".thumbnails"));
        }

        public string GetThumbPath(string sNameOrPath)
        {
            // Only the file name is kept and its extension swapped, e.g. a/b/plan.pdf becomes
            // <folder>/.thumbnails/plan.png, so sources with the same name share one thumbnail.
            var fName = Path.ChangeExtension(Path.GetFileName(sNameOrPath), ".png");
            var pathcomponent = Path.Combine(".thumbnails", fName);
            return Path.Combine(ImageOptionsFilePath, pathcomponent);
        }

        public string MakeSheetFilePath(vim.SSheet sheet)
        {
            // A new GUID in 32-digit form keeps names unique; the path is also stored on the sheet
            // when one is given.
            var filename = Guid.NewGuid().ToString("n");
            var fullpath = Path.Combine(ImageOptionsFilePath, filename + SheetExt);
            if (sheet != null)
                sheet.TempFilePath = fullpath;
            return fullpath;
        }

        public void Add(vim.SViewPoint svp)
        {
            if (svp == null)
                return;
            // The list is created on first use; null items are ignored and duplicates are kept.
            if (Viewpoints.viewpoints == null)
                Viewpoints.viewpoints = new System.Collections.Generic.List<vim.SViewPoint>();
            Viewpoints.viewpoints.Add(svp);
        }

        public void Add(vim.SSheet sheet)
        {
            if (sheet == null)
                return;
            if (Sheets.sheets == null)
                Sheets.sheets = new System.Collections.Generic.List<vim.SSheet>();
            Sheets.sheets.Add(sheet);
        }

        public vim.SViewPoints Viewpoints { get => viewpoints; }
        public vim.SSheets Sheets { get => sheets; }
        public string ImageOptionsFilePath { get => imageOptionsFilePath; }

        public bool IsSheetBindingOnly { get; protected set; }

        public vimexp.Project project { get; private set; }
    }
}
