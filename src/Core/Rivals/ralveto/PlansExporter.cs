/*
 * Base for exporters that collect a project's viewpoints and sheets and place their files in one
 * sheets folder under the project's current branch folder. The constructor fixes that folder path
 * once. PrepareSheetsFolders wipes the folder and recreates it with a .thumbnails subfolder. After
 * that, MakeSheetFilePath builds unique sheet paths inside it, and GetThumbPath builds matching
 * PNG thumbnail paths. The Add overloads gather items into the viewpoint and sheet containers,
 * which callers read through Viewpoints and Sheets.
 */
using System;
using System.IO;

namespace ralveto
{
public abstract class PlansExporter : IPlansExporter
{
    public Project project { get; private set; }
    private string imageOptionsFilePath;

    public abstract string SheetCategoryName { get; }
    public abstract string SheetExt { get; protected set; }

    protected vim.SViewPoints viewpoints = new vim.SViewPoints();
    protected vim.SSheets sheets = new vim.SSheets();

    public PlansExporter( Project prj )
    {
        project = prj;
        // The folder is the current branch folder combined with the project's Sheets path built
        // from an empty name.
        imageOptionsFilePath = Path.Combine( prj.Prj4_currentBranchFolderPath(), Project.MakePath( Project.FileType.Sheets, "" ) );
    }

    public void PrepareSheetsFolders()
    {
        // Deletes an existing folder with all its contents, or a plain file at the same path, so
        // the export starts from an empty folder.
        if ( Directory.Exists( ImageOptionsFilePath ) ) Directory.Delete( ImageOptionsFilePath, true );
        if ( File.Exists( ImageOptionsFilePath ) ) File.Delete( ImageOptionsFilePath );

        Directory.CreateDirectory( ImageOptionsFilePath );
        Directory.CreateDirectory( Path.Combine( ImageOptionsFilePath, ".thumbnails" ) );
    }

    public string GetThumbPath( string sNameOrPath )
    {
        // Any directory in the input is dropped; for example, 'plans/A101.pdf' becomes '<sheets
        // folder>/.thumbnails/A101.png'.
        string sThumbFileName = Path.ChangeExtension( Path.GetFileName( sNameOrPath ), ".png" );
        string sThumbOnlyFilePath = Path.Combine( ".thumbnails", sThumbFileName );
        string sThumbAbsFilePath = Path.Combine( ImageOptionsFilePath, sThumbOnlyFilePath );
        return sThumbAbsFilePath;
    }

    public string MakeSheetFilePath( vim.SSheet sheet )
    {
        // Format "n" gives 32 hex digits without hyphens, so each call yields a fresh name; the
        // file itself is not created here.
        string guid = Guid.NewGuid().ToString( "n" );
        string absPath = Path.Combine( ImageOptionsFilePath, guid + SheetExt );
        if ( sheet != null )
        {
            sheet.TempFilePath = absPath;
        }
        return absPath; // temp file name
    }

    public void Add( vim.SViewPoint svp )
    {
        if ( svp == null ) return;
        // The list is created on first use, since the container can start without one; null items
        // never reach it.
        if ( Viewpoints.viewpoints == null ) Viewpoints.viewpoints = new System.Collections.Generic.List<vim.SViewPoint>();
        Viewpoints.viewpoints.Add( svp );
    }

    public void Add( vim.SSheet sheet )
    {
        if ( sheet == null ) return;
        if ( Sheets.sheets == null ) Sheets.sheets = new System.Collections.Generic.List<vim.SSheet>();
        Sheets.sheets.Add( sheet );
    }

    public vim.SViewPoints Viewpoints { get  { return viewpoints; } }
    public vim.SSheets Sheets { get  { return sheets; } }
    public string ImageOptionsFilePath { get { return imageOptionsFilePath; } }
}
}
