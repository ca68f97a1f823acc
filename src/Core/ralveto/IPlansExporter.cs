/*
 * Gives the viewpoints, sheets, image folder and sheet-naming settings that SaveToProject reads
 * when storing exported plans.
 */
namespace ralveto
{
    public interface IPlansExporter
    {
        vim.SViewPoints Viewpoints { get; }

        vim.SSheets Sheets { get; }

        string SheetCategoryName { get; }

        string ImageOptionsFilePath { get; }

        string SheetExt { get; }

        bool IsSheetBindingOnly { get; }
    }
}
