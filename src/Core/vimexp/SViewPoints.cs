/*
 * Stores an export's viewpoints and sheets into a project and works out the image file names that
 * sheets are saved under. SaveToProject first keeps only CAD viewpoints and adds them under a path
 * built from the source id, folder path and name, then sets the home viewpoint. It then adds each
 * sheet with its image and thumbnail from the image folder, and skips a sheet whose files are
 * missing unless it is linked or the export is binding-only. getSheetImageFileName supplies the
 * default image name when a sheet has no temp file path. DeleteTempFiles removes the whole image
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ralveto;
using vim;
using vim.Vimexp2;
using System.Linq;
using amazon.lib;
using vimexp;

namespace vimexp
{
    public class SViewPoints
    {
        /// <summary>
        /// Joins category, number and name, each after " - ", with the assembly name first when the
        /// sheet's descriptions carry one. For example, category "Sheets", number "A1", name "Plan"
        /// and extension ".png" give " - Sheets - A1 - Plan.png", and with assembly "Asm" the
        /// result is " - Asm - Sheets - A1 - Plan.png".
        /// </summary>
        public static string getSheetImageFileName(SSheet s, String SheetCategoryName, String sheetExt)
        {
            String assemblyName = null;
            if (s.desc != null && s.desc.descriptions != null )
            {
                // The key must match exactly, including its two non-breaking spaces (U+00A0).
                string key = "IDENTITY DATA\u00A0\u00A0\u00A0Assembly: Name";
                var assyNameDesc = s.desc.descriptions.Find((it) => it.key == key);
                if (assyNameDesc != null)
                {
                    assemblyName = assyNameDesc.value;
                }
            }

            // Null selects the default sheet image extension, and any other value is used as
            // given.
            if (sheetExt == null)
            {
                sheetExt = SSheet.IMAGE_EXT;
            }

            String fmt = " - {0} - {1} - {2}{3}";
            if ( !String.IsNullOrEmpty(assemblyName) )
            {
                fmt = " - " + assemblyName + fmt;
            }

            return String.Format(fmt,
                    SheetCategoryName,
                    ralveto.Utils.GetValidFileName(s.number),
                    ralveto.Utils.GetValidFileName(s.name),
                    sheetExt);
        }

        /*
         *  Add data to project Cad space (Revit model).
         *  
         *  sourceId - optional for sheet and viewpoint naming.
         */

        public static void SaveToProject( ralveto.Project prj, IPlansExporter planeExp, String sourceId, bool overwrite )
        {
            // save viewpoints
            if ( planeExp.Viewpoints != null && prj != null )
            {
                List<SViewPoint> l = planeExp.Viewpoints.viewpoints;
                if ( l != null )
                {
                    // Exclude Plan views from import to project: only CAD views are kept
                    l.RemoveAll((vp) => vp.viewType != SViewPoint.ViewType.CAD );

                    string sourceIdTmp = sourceId; // in lambda

                    Project.PathGeneratorFunc vpNameFormatter = (vp) =>
                    {
                        // The viewpoint's own source takes precedence, reduced to a file name
                        // without extension, so "dir/part.vimx" gives "part"; otherwise the
                        // caller's sourceId is used, which may be null.
                        string sID = !String.IsNullOrEmpty(vp.owningSourceId) 
                            ? Path.GetFileNameWithoutExtension(vp.owningSourceId)
                            : sourceIdTmp;

                        // The path is the source, then the viewpoint's folder path if it has one,
                        // then its name, for example ["part", "Level 1", "View A"].
                        List<String> path = new List<string>();
                        path.Add(sID);
                        if( vp.path != null )
                            path.AddRange(vp.path);
                        path.Add(vp.name);

                        return path;
                    };

                    prj.AddCadViewPoints(l, vpNameFormatter);
                }

                // This runs even when the list is null; if the home guid matches no project
                // viewpoint, null is passed as the home.
                Project.ViewPoint vpi = prj.GetViewPoint(planeExp.Viewpoints.homeGuid);
                string uuid = vpi != null ? vpi.UUID : null;
                prj.HomeViewPointSet(uuid);
            }

            // save sheets

            if (planeExp.Sheets != null && planeExp.Sheets.sheets != null
                && !string.IsNullOrEmpty(planeExp.ImageOptionsFilePath))
            {
                // Gives sheets without an owning source a non-empty first path element.
                if (string.IsNullOrEmpty(sourceId))
                    sourceId = "Cad sheets";

                using (var lpfix = new ralveto.Utils.LogStopwatch("Saving sheets to project"))
                {
                    Log.Write("from path: '{0}'", planeExp.ImageOptionsFilePath);
                    foreach (SSheet s in planeExp.Sheets.sheets)
                    {
                        // A sheet rendered to a temp file keeps that file's name; otherwise the
                        // default name is rebuilt from its category, number and name.
                        string imageFileName = String.IsNullOrEmpty(s.TempFilePath) ?
                            getSheetImageFileName(s, planeExp.SheetCategoryName, planeExp.SheetExt) :
                            System.IO.Path.GetFileName(s.TempFilePath);

                        // sheets pathname/place
                        // use the owning .vimx file name where the sheet has one
                        string sID = String.IsNullOrEmpty(s.owningSourceId) ? sourceId : Path.GetFileNameWithoutExtension(s.owningSourceId);

                        // An existing project sheet with the same guid keeps its stored path, and
                        // a new sheet gets source and number.
                        Project.Sheet psheet = prj.GetSheet(s.guid);
                        List<String> path = ( psheet != null && psheet.path != null ) ? psheet.path
                            : new List<String>(new String[] { sID, s.number } ); // name will be set later
                        
                        // A matched sheet whose UUID differs from the sheet guid is placed under
                        // source and number instead of its stored path.
                        if( psheet != null && psheet.UUID != s.guid ) // link to vue cadsheet
                        {
                            path = new List<string>(new[] { sID, s.number });
                        }

                        // file name omits archive extension 

                        bool isZENROVEXLink = false;
                        // Only an existing sheet can be ZENROVEX-linked, so a new sheet always
                        // needs its image files unless the export is binding-only.
                        if( psheet != null )
                        {
                            isZENROVEXLink = psheet.Body.IsZENROVEXLink(Project.ContentSubtype.Sheet);
                        }

                        string imagePath = null, thumbImagePath = null;
                        // A ZENROVEX-linked tile or binding-only export adds the sheet with null image
                        // paths. Otherwise the image and its thumbnail must both exist, or the
                        // sheet is skipped.
                        if (!isZENROVEXLink && !planeExp.IsSheetBindingOnly)
                        {
                            imagePath = Path.Combine(planeExp.ImageOptionsFilePath, imageFileName);
                            
                            if (!File.Exists(imagePath))
                            {
                                Log.Write("file not found : '{0}'", imagePath);
                                Log.Warning("Sheet '" + imageFileName + "' not exported.");
                                continue;
                            }

                            // thumb path

                            thumbImagePath = Path.Combine(planeExp.ImageOptionsFilePath, Project.ToThumbnailName(imageFileName));
                            // The extension is forced to the default sheet image extension, so the
                            // thumbnail is looked up as that type even when the sheet image uses
                            // another.
                            thumbImagePath = System.IO.Path.ChangeExtension(thumbImagePath, SSheet.IMAGE_EXT);
                            
                            if (!File.Exists(thumbImagePath))
                            {
                                Log.Write("thumb file not found : '{0}'",thumbImagePath);
                                Log.Warning("Sheet '" + imageFileName + "' not exported.");
                                continue;
                            }
                        }

                        if( psheet != null ) // if escrow - update
                        {
                            // Records where the existing sheet's tile is stored; when no location
                            // is returned, srcTileDescPath keeps its previous value.
                            int tileIndex = psheet.Body.GetIndexBySubtype(Project.ContentSubtype.Sheet);
                            var tileLoc = psheet.Body.GetLocation(tileIndex);
                            if (tileLoc != null)
                                s.srcTileDescPath = tileLoc.file_name;
                        }

                        // Every viewport on the sheet object is marked as created by export before
                        // the sheet is added.
                        s.viewPorts.ForEach((svp) =>
                        {
                            svp.creationType = SViewPort.CreationType.Export;// Revit
                        });

                        // imagePath and thumbImagePath are null here for ZENROVEX-linked or
                        // binding-only sheets.
                        prj.AddSheet(s, path, imagePath, thumbImagePath);                        
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the image folder recursively with everything in it. It does nothing for a null
        /// exporter or an empty path, and a failure only produces a trace warning.
        /// </summary>
        static void DeleteTempFiles(IPlansExporter planesExp)
        {
            if (planesExp == null || string.IsNullOrEmpty(planesExp.ImageOptionsFilePath))
                return;

            try
            {
                DirectoryInfo tempDir = new DirectoryInfo(planesExp.ImageOptionsFilePath);
                if (tempDir.Exists)
                    tempDir.Delete(true);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("DeleteTempFiles : " + e.Message);
            }
        }

    } // SViewPoints
}
