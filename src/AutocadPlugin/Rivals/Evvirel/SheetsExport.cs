/*
 * Collects sheets from the open sheet set databases and the current Plant 3D project into a tree
 * of vim.SSheets nodes. When a list of requested sheets is passed, it also opens each matching
 * drawing, publishes one of its layouts to a single-sheet PDF with a preview thumbnail, and
 * registers the sheet with VSHEETS. GetSheetsLit drives the walk. Plant 3D drawings are gathered
 * first, then ProcessSheetEnumerator recurses through each sheet set's subsets, and OpenSheet
 * exports the matches through DWF_Export. The static ProgressBar, set by GetSheetsLit, is shared
 * by every walker for step reporting and cancellation. Other helpers find which sheet the active
 * document is, or reopen a sheet from a marker's name and number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using Autodesk.Aec.Project;
using System.Windows.Forms;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.ProjectManager;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Publishing;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.ProcessPower.PlantInstance;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Evvirel
{
    partial class SheetsExport
    {
        /// <summary>
        /// Progress bar shared by all the static walkers. GetSheetsLit replaces it on each call,
        /// and it keeps that value afterwards. When it is null, steps are not reported and
        /// cancellation is never checked.
        /// </summary>
        static ProgressBar m_progressBar;

        #region DWG_Sheet_Property
        /// <summary>
        /// DWG Sheets Accessor
        /// </summary>
        /// <param name="comps"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static vim.SSheet SearchIdInsideSSheets(vim.SSheets comps, Int32 id)
        {
            // Depth-first search. This node's own sheets are checked before any child, then each
            // child component is searched recursively in list order. The first sheet with a
            // matching id is returned, so when ids collide, the one found first in that order
            // wins. Returns null when no node at any depth holds the id.
            var ret = comps.m_sheets.Find(sh => sh.id == id);
            if (ret != null)
                return ret;
            foreach (var n in comps.m_components)
            {
                ret = SearchIdInsideSSheets(n, id);
                if (ret != null)
                    return ret;
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Get SheetSetBasePath
        /// </summary>
        /// <returns></returns>
        #region SheetSetBasePath
        public static Dictionary<string, string> GetSheetSetBasePath()
        {
            // Keys are "SHEETSET_0", "SHEETSET_1" and so on in enumeration order, each mapped to
            // that database's file path; pathn is post-incremented, so the first database gets
            // index 0. OpentSheetSets later picks these entries back up by looking for keys that
            // contain "SHEETSET". If an exception occurs, it is logged and the entries gathered so
            // far are returned.
            var t = new Dictionary<string, string>();
            try
            {
                // Creates the sheet set manager COM object from its class ID. The other sheet set
                // routines repeat these same three steps to get their own instance.
                Guid acSmSheetSetMgr = new Guid("1C3AEBB1-823D-4831-980F-C1481311B3A0");
                Type acSmSheetSetMgrType = Type.GetTypeFromCLSID(acSmSheetSetMgr);
                ACSMCOMPONENTS24Lib.AcSmSheetSetMgr SheetSetMgr = (ACSMCOMPONENTS24Lib.AcSmSheetSetMgr)Activator.CreateInstance(acSmSheetSetMgrType);

                ACSMCOMPONENTS24Lib.IAcSmEnumDatabase DatabaseEnumerator = SheetSetMgr.GetDatabaseEnumerator();
                ACSMCOMPONENTS24Lib.AcSmDatabase pDb = DatabaseEnumerator.Next();
                int pathn = 0;
                while (pDb != null)
                {
                    t.Add("SHEETSET_" + (pathn++).ToString(), pDb.GetFileName());
                    pDb = DatabaseEnumerator.Next();
                }
            }
            catch (System.Exception es)
            {
                amazon.lib.Log.Write("During {0} Exception occured: {1}", "GetSheetSetBasePath", es.ToString());
            }
            return t;
        }
        #endregion

        /// <summary>
        /// Open SheetSets
        /// </summary>
        #region OpentSheetSets
        static string sheet_set_night_path;
        /// <summary>
        /// Reopens what GetSheetSetBasePath recorded. Each entry whose key contains "SHEETSET" and
        /// whose path exists is opened in the sheet set manager, unless Utils.IsSheetSetLoaded
        /// reports it as loaded already. When running in Plant 3D, an existing
        /// "PLAN3D_PROJECT_PATH" entry activates that project instead. A null argument does
        /// nothing. An exception stops the remaining entries and is logged.
        /// </summary>
        public static void OpentSheetSets(vim.ObjectDescripData vdescrip)
        {
            if (vdescrip == null)
                return;
            try
            {
                var filenames = vdescrip.descriptions;
                foreach (var fname_key in filenames)
                {
                    // A "SHEETSET" entry whose file is missing falls through to the else-if, which
                    // only accepts the Plant 3D key, so that entry is skipped.
                    if (fname_key.key.Contains("SHEETSET") && File.Exists(fname_key.value))
                    {
                        if (!Utils.IsSheetSetLoaded(fname_key.value))
                        {
                            Guid acSmSheetSetMgr = new Guid("1C3AEBB1-823D-4831-980F-C1481311B3A0");
                            Type acSmSheetSetMgrType = Type.GetTypeFromCLSID(acSmSheetSetMgr);
                            ACSMCOMPONENTS24Lib.AcSmSheetSetMgr SheetSetMgr = (ACSMCOMPONENTS24Lib.AcSmSheetSetMgr)Activator.CreateInstance(acSmSheetSetMgrType);
                            SheetSetMgr.OpenDatabase(fname_key.value, true);
                            // Only the most recently opened path is kept. GetSheetsLit reopens it
                            // when the manager enumerates no database at all.
                            sheet_set_night_path = fname_key.value;
                            amazon.lib.Log.Write("SheetSet opened: {0}", fname_key.value);
                        }
                    }
                    else if (Utils.IsPlant3DApp() && fname_key.key.Contains("PLAN3D_PROJECT_PATH"))
                    {
                        if (File.Exists(fname_key.value))
                        {
                            ActivatePlantšDproject(fname_key);
                        }
                    }
                }
            }
            catch (System.Exception eo)
            {
                amazon.lib.Log.Write("During {0} Exception occured: {1}", "OpentSheetSets", eo.ToString());
            }

        }


        /// <summary>
        /// Does nothing when PlantProject.DefaultProject already equals the stored path. Otherwise
        /// the project is loaded and made current. If LoadProject returns null, the current project
        /// is left as it was.
        /// </summary>
        private static void ActivatePlantšDproject(vim.EntryStringString vss)
        {
            if (PlantProject.DefaultProject != vss.value)
            {
                PlantProject project = PlantProject.LoadProject(vss.value, true, "", "");
                if (project != null)
                {
                    amazon.lib.Log.Write("Plant3d project opened: {0}", vss.value);
                    PlantApplication.SetCurrentProject(project, true);
                }
            }
        }
        #endregion

        #region GetSheetsLit
        /// <summary>
        /// Builds the tree handed back to the caller: a "Root" node holding an optional Plant 3D
        /// node followed by one node per sheet set database. When sheets is null, the method only
        /// lists names and ids and opens no drawing. A non-null list switches to export mode, where
        /// each matching sheet is opened, published and added to vsheets. Any exception is logged
        /// and yields null.
        /// </summary>
        public static vim.SSheets GetSheetsLit(VSHEETS vsheets, bool is_all_sheets, List<vim.SSheet> sheets, ProgressBar _exportProgress)
        {
            // Stored before any walk starts so that every nested helper reports to, and checks
            // cancellation on, the same progress bar.
            m_progressBar = _exportProgress;
            vsheets?.PrepareSheetsFolders();

            try
            {
                DocumentCollection acDocMgr = Application.DocumentManager;
                Document acDoc = acDocMgr.MdiActiveDocument;
                Database acCurDb = acDoc.Database;
                Autodesk.AutoCAD.DatabaseServices.LayoutManager acLayoutMgr = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
                // Export mode opens and closes drawings, which can change the current layout. The
                // layout name is saved here and restored after all the walks.
                string current_layout = acLayoutMgr.CurrentLayout;


                var root_components = new vim.SSheets("Root");

                // Plant3d prokect check
                vim.SSheets plant3d_prjSheets = null;
                if (Utils.IsPlant3DApp())
                    plant3d_prjSheets = TryOpenPlant3DProject(vsheets, sheets, is_all_sheets);

                if (plant3d_prjSheets != null)
                    root_components.m_components.Add(plant3d_prjSheets);


                // Create a new instance of the object
                Guid acSmSheetSetMgr = new Guid("1C3AEBB1-823D-4831-980F-C1481311B3A0");
                Type acSmSheetSetMgrType = Type.GetTypeFromCLSID(acSmSheetSetMgr);
                ACSMCOMPONENTS24Lib.AcSmSheetSetMgr SheetSetMgr = (ACSMCOMPONENTS24Lib.AcSmSheetSetMgr)Activator.CreateInstance(acSmSheetSetMgrType);

                // Iterate through the sheet set database
                ACSMCOMPONENTS24Lib.IAcSmEnumDatabase DatabaseEnumerator = SheetSetMgr.GetDatabaseEnumerator();

                DatabaseEnumerator.Reset();
                ACSMCOMPONENTS24Lib.AcSmDatabase pDb = DatabaseEnumerator.Next();
                // When the manager lists no database, it falls back to the path OpentSheetSets
                // last opened, provided that file still exists. Otherwise pDb stays null and the
                // loop below is skipped.
                if (pDb == null)
                {
                    amazon.lib.Log.Write("Opened SheetSet wasn't found");
                    if (sheet_set_night_path != null && File.Exists(sheet_set_night_path))
                    {
                        SheetSetMgr.OpenDatabase(sheet_set_night_path, true);
                        DatabaseEnumerator = SheetSetMgr.GetDatabaseEnumerator();
                        DatabaseEnumerator.Reset();
                        pDb = DatabaseEnumerator.Next();
                        amazon.lib.Log.Write("ReOpened SheetSet: {0}", sheet_set_night_path);
                    }
                }
                else
                {
                    amazon.lib.Log.Write("Opened SheetSet was found: {0}", string.IsNullOrEmpty(pDb.GetName())? pDb.GetFileName() : pDb.GetName());
                }
                var sheetSetsComp = new vim.SSheets("SheetSets");

                while (pDb != null)
                {
                    // Iterate through the tree of subsets and print a description of each item in the tree
                    ACSMCOMPONENTS24Lib.AcSmSheetSet pSheetSet = pDb.GetSheetSet();

                    amazon.lib.Log.Write("Sheets == null2 :{0}", sheets == null);
                    // Each sheet set becomes a direct child of Root, named after the sheet set.
                    // The same name is passed as folder_name, so it becomes the owningSourceId of
                    // sheets that sit at the top level of that set.
                    var sheetComp = new vim.SSheets(pSheetSet.GetName());
                    root_components.m_components.Add(sheetComp);

                    ProcessSheetEnumerator(pSheetSet.GetSheetEnumerator(), sheetComp, vsheets, sheets, pSheetSet.GetName());

                    pDb = DatabaseEnumerator.Next();
                }

                if (sheetSetsComp.m_components.Count > 0)
                    root_components.m_components.Add(sheetSetsComp);


                // Restores the layout that was current before any drawing was opened.
                acLayoutMgr.CurrentLayout = current_layout;

                // In listing mode the tree is passed through ReckonCurrentDocumentAsSheet, and its
                // result replaces the tree. In export mode ExportCurrentViewAsSheet runs as well,
                // and this method returns the tree it built unchanged.
                if (sheets == null)
                    root_components = ReckonCurrentDocumentAsSheet(root_components);
                else
                    ExportCurrentViewAsSheet(acDoc, vsheets, sheets);

                return root_components;
            }
            catch (System.Exception es)
            {
                amazon.lib.Log.Write("During {0} Exception occured: {1}", "GetSheetsList", es.ToString());
            }
            return null;
        }

        /// <summary>
        /// Walks one enumerator level. A subset with a non-empty name becomes a child node and is
        /// descended, with its own name as folder_name. A subset with an empty name is skipped,
        /// together with every sheet inside it. A sheet becomes a leaf and is handed to OpenSheet.
        /// Other component types are ignored. Cancellation is checked after each component, and
        /// because every level checks again after a nested call returns, a cancel stops the whole
        /// walk.
        /// </summary>
        private static void ProcessSheetEnumerator(ACSMCOMPONENTS24Lib.IAcSmEnumComponent iter, vim.SSheets sheetComp, VSHEETS vsheets, List<vim.SSheet> sheets, string folder_name)
        {
            for (ACSMCOMPONENTS24Lib.IAcSmComponent pcomponent = iter.Next(); pcomponent != null; pcomponent = iter.Next())
            {
                string typeName = pcomponent.GetTypeName();

                switch (typeName)
                {
                    case "AcSmSubset":
                        ACSMCOMPONENTS24Lib.AcSmSubset asSubet = (ACSMCOMPONENTS24Lib.AcSmSubset)pcomponent;
                        string name = asSubet.GetName();
                        if (string.IsNullOrEmpty(name))
                            break;
                        var subsetComp = new vim.SSheets(name);
                        sheetComp.m_components.Add(subsetComp);

                        ProcessSheetEnumerator(asSubet.GetSheetEnumerator(), subsetComp, vsheets, sheets, name);
                        break;

                    case "AcSmSheet":  // Get the sheet in the tree
                        ACSMCOMPONENTS24Lib.AcSmSheet asheet = (ACSMCOMPONENTS24Lib.AcSmSheet)pcomponent;
                        // The id is the hash of the sheet's object handle string, cast to int.
                        // OpenSheet and TryGetSheetAs_AcSmSheet derive it the same way, so ids
                        // agree across listing, export and identification.
                        int local_id = (int)vim.Hash.Int(asheet.GetObjectId().GetHandle());
                        var sheetx = new vim.SSheet(asheet.GetName(), local_id);

                        sheetComp.m_sheets.Add(sheetx);
                        OpenSheet(asheet, vsheets, sheets, folder_name);
                        break;
                }
                if (m_progressBar != null && m_progressBar.isCanceled)
                    break;
            }
        }

        /// <summary>
        /// Export step for one sheet set sheet. It returns at once in listing mode (sheets null).
        /// Otherwise the sheet is compared with each requested entry in turn. The first match whose
        /// layout file exists is opened read-only, described, published through DWF_Export, added
        /// to vsheets, and closed without saving.
        /// </summary>
        private static void OpenSheet(ACSMCOMPONENTS24Lib.AcSmSheet asheet, VSHEETS vsheets, List<vim.SSheet> sheets, string folder_name)
        {

            if (sheets == null)
                return;

            string sheetName = asheet.GetName();
            string sheetGuid = asheet.GetObjectId().GetHandle();
            string layout_name = asheet.GetLayout().GetName();
            amazon.lib.Log.Write("OpenSheet: {0}, guid: {1}, layout Name: {2}", sheetName, sheetGuid, layout_name);

            foreach (var sh in sheets)
            {
                if (m_progressBar != null && m_progressBar.isCanceled)
                    break;
                // A match needs either an equal name or an equal hashed handle. A requested entry
                // with a common name can therefore match several sheets of the same name in
                // different subsets.
                if (sh.name == sheetName ||
                    sh.id == (int)vim.Hash.Int(sheetGuid))
                {
                    if (m_progressBar != null)
                        m_progressBar.PerformStep(sh.name);

                    FileInfo expath = new FileInfo(asheet.GetLayout().GetFileName());
                    string layout2 = layout_name;
                    // When the layout file is missing, the loop moves on to the next requested
                    // entry instead of stopping, and the sheet is never exported.
                    if (File.Exists(expath.FullName))
                    {
                        Document doc = Application.DocumentManager.Open(expath.FullName, true);

                        // owningSourceId falls back to the file name of Utils.active_project_name
                        // when no subset or sheet set name was passed.
                        vim.SSheet sheet = new vim.SSheet()
                        {
                            number = "",
                            name = sheetName,
                            id = (int)vim.Hash.Int(sheetGuid),
                            sendToViewer = true,
                            guid = sheetGuid,
                            desc = new vim.ObjectDescripData()
                            {
                                descriptions = new List<vim.EntryStringString>() { }
                            },
                            viewPorts = new List<vim.SViewPort>(1),
                            owningSourceId = string.IsNullOrEmpty(folder_name) ? Path.GetFileName(Utils.active_project_name) : folder_name
                        };

                        // The "Revision Number" description is added only when the drawing's
                        // summary info holds a non-empty revision.
                        if (!string.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
                            sheet.desc.descriptions.Add(new vim.EntryStringString() { key = "Revision Number", value = doc.Database.SummaryInfo.RevisionNumber });



                        if (vsheets != null)
                        {
                            // vsheets decides the output path. DWF_Export writes the PDF there,
                            // using the matching thumbnail path for the preview, and the sheet is
                            // registered only afterwards.
                            string rel_path = vsheets.MakeSheetFilePath(sheet);
                            DWF_Export(doc, rel_path, vsheets.GetThumbPath(rel_path), layout2);
                            vsheets.Add(sheet);
                        }

                        try
                        {
                            string _path = doc.Name;
                            // The drawing is closed discarding changes. A failure to close is
                            // logged, and the loop still ends through the break below.
                            doc.CloseAndDiscard();
                            amazon.lib.Log.Write("DWG was close: {0}", _path);
                        }
                        catch (System.Exception es)
                        {
                            amazon.lib.Log.WriteError("{0}: {1}", "Exception: Can't close opened DWG", es);
                        }
                        // Stops after the first successful export, so one sheet is exported at
                        // most once per call.
                        break;
                    }
                }
            }

        }
        #endregion

        #region Plant3D

        /// <summary>
        /// Reads every drawing file of every part of the current Plant 3D project. In listing mode
        /// each drawing becomes a leaf carrying its own Name and Id. In export mode every drawing
        /// that matches a requested entry by name or id is opened read-only, published, and closed.
        /// Returns null when there is no current project. On cancellation or a logged exception, it
        /// returns whatever node was built so far.
        /// </summary>
        static vim.SSheets TryOpenPlant3DProject(VSHEETS vsheets, List<vim.SSheet> sheets, Boolean is_all_sheets)
        {
            vim.SSheets plant3d_prjSheets = null;

            try
            {
                Autodesk.ProcessPower.ProjectManager.PlantProject plantPrj = PlantApplication.CurrentProject;  //Plant3d project
                if (plantPrj != null)
                {
                    plant3d_prjSheets = new vim.SSheets(plantPrj.Name);

                    foreach (var PnPfiles in plantPrj.ProjectParts)
                    {
                        var items = PnPfiles.GetPnPDrawingFiles();

                        if (sheets != null)
                        {

                            foreach (var pnPitem in items)
                            {
                                // There is no break after a match here, unlike OpenSheet. A
                                // drawing that matches several requested entries is opened and
                                // exported once for each match.
                                foreach (var sh in sheets)
                                {
                                    if (m_progressBar != null && m_progressBar.isCanceled)
                                        return plant3d_prjSheets;


                                    if (sh.name == pnPitem.Name ||
                                        sh.id == pnPitem.Id)
                                    {
                                        if (m_progressBar != null)
                                            m_progressBar.PerformStep(sh.name);

                                        vim.SSheet sheet = new vim.SSheet()
                                        {
                                            number = "",
                                            name = pnPitem.Name,
                                            id = pnPitem.Id,
                                            sendToViewer = true,
                                            guid = pnPitem.Guid,
                                            desc = new vim.ObjectDescripData()
                                            {
                                                descriptions = new List<vim.EntryStringString>() { }
                                            },
                                            viewPorts = new List<vim.SViewPort>(1),
                                            owningSourceId = string.IsNullOrEmpty(plantPrj.Name) ? Path.GetFileName(Utils.active_project_name) : plantPrj.Name
                                        };

                                        var localpath = plantPrj.ProjectFolderPath;
                                        var locfile = pnPitem.RelativeFileName;

                                        // The full path is the project folder combined with the
                                        // drawing's relative file name, and the drawing is opened
                                        // read-only.
                                        Autodesk.AutoCAD.ApplicationServices.Document opdoc = Application.DocumentManager.Open(Path.Combine(localpath, locfile), true);

                                        if (!string.IsNullOrEmpty(opdoc.Database.SummaryInfo.RevisionNumber))
                                            sheet.desc.descriptions.Add(new vim.EntryStringString() { key = "Revision Number", value = opdoc.Database.SummaryInfo.RevisionNumber });

                                        if (vsheets != null)
                                        {
                                            string rel_path = vsheets.MakeSheetFilePath(sheet);
                                            // The drawing name is passed as the layout name. When
                                            // no layout carries that name, DWF_Export falls back
                                            // to the first layout other than "Model".
                                            DWF_Export(opdoc, rel_path, vsheets.GetThumbPath(rel_path), pnPitem.Name);
                                            vsheets.Add(sheet);
                                        }

                                        try
                                        {
                                            opdoc.CloseAndDiscard();
                                        }
                                        catch (System.Exception es)
                                        {
                                            amazon.lib.Log.WriteError("{0}: {1}", "Exception: Can't close opened DWG", es);
                                        }
                                    }
                                }
                            }
                            continue;
                        }
                        else
                        {
                            foreach (var pnPitem in items)
                            {
                                var sheetx = new vim.SSheet(pnPitem.Name, pnPitem.Id);
                                plant3d_prjSheets.sheets.Add(sheetx);
                            }
                        }
                    }
                }
            }
            catch (System.Exception es)
            {
                amazon.lib.Log.Write("During {0} Exception occured: {1}", "TryOpenPlant3DProject", es.ToString());
            }

            return plant3d_prjSheets;
        }
        #endregion

        #region AEC
        /// <summary>
        /// Opens the current AEC project for reading and fills a node named "AEC Project" from its
        /// sheet files. Returns null when there is no current project, and also after logging any
        /// exception.
        /// </summary>
        static vim.SSheets TryOpenAECProject(VSHEETS vsheets, List<vim.SSheet> sheets, Boolean is_all_sheets)
        {
            vim.SSheets prjSheets = null;
            try
            {
                ProjectBaseManager projManager = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
                if (projManager.HasCurrentProject)
                {
                    Autodesk.Aec.Project.Project prj = projManager.OpenProject(OpenMode.ForRead, projManager.CurrentProjectFileName.Path);
                    prjSheets = new vim.SSheets("AEC Project");
                    ProjectFile[] files = prj.GetSheets();

                    GetAecSheetsContaner(prjSheets, vsheets, sheets, files, is_all_sheets);
                    return prjSheets;
                }
            }
            catch (System.Exception es)
            {
                prjSheets = null;
                amazon.lib.Log.Write("During {0} Exception occured: {1}", "TryOpenAECProject", es.ToString());
            }

            return prjSheets;
        }

        /// <summary>
        /// Only project files that have a drawing and are not categories take part. In listing mode
        /// each file becomes a leaf under the node returned by GetComponentByPath for its Category,
        /// with an id from the hash of its logical path. In export mode the requested list is
        /// scanned, and the file is exported on the first entry that matches by name or id. When
        /// si_all_sheets is true, the first entry counts as a match. Cancellation is checked once
        /// per file.
        /// </summary>
        static void GetAecSheetsContaner(vim.SSheets sheetsComponents, VSHEETS vsheets, List<vim.SSheet> sheets, ProjectFile[] pfiles, bool si_all_sheets)
        {
            foreach (ProjectFile pfile in pfiles)
            {
                if (m_progressBar != null && m_progressBar.isCanceled)
                    break;

                if (pfile.DwgExists && !pfile.IsCategory)
                {
                    if (sheets != null)
                    {
                        foreach (var sh in sheets)
                        {
                            // The step is performed for every requested entry examined, before the
                            // match test. With 3 requested entries and a match on the second, the
                            // bar therefore advances twice for this file.
                            if (m_progressBar != null)
                                m_progressBar.PerformStep(sh.name);

                            if (si_all_sheets || sh.name == pfile.Name || sh.id == (int)vim.Hash.Int(pfile.FileLogicalPath.ToString()))
                            {
                                Document doc = Application.DocumentManager.Open(pfile.DrawingFullPath, true);

                                // For AEC sheets, guid holds the file's Name, and the id is the
                                // same logical-path hash used in listing mode and by
                                // IdentifyWith_AecSheet.
                                vim.SSheet sheet = new vim.SSheet()
                                {
                                    number = "",
                                    name = pfile.Name,
                                    id = (int)vim.Hash.Int(pfile.FileLogicalPath.ToString()),
                                    sendToViewer = true,
                                    guid = pfile.Name,
                                    desc = new vim.ObjectDescripData()
                                    {
                                        descriptions = new List<vim.EntryStringString>() { }
                                    },
                                    viewPorts = new List<vim.SViewPort>(1),
                                    owningSourceId = sheetsComponents.m_name
                                };

                                if (!string.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
                                    sheet.desc.descriptions.Add(new vim.EntryStringString() { key = "Revision Number", value = doc.Database.SummaryInfo.RevisionNumber });

                                if (vsheets != null)
                                {
                                    string rel_path = vsheets.MakeSheetFilePath(sheet);
                                    DWF_Export(doc, rel_path, vsheets.GetThumbPath(rel_path), pfile.Name);
                                    vsheets.Add(sheet);
                                }


                                try
                                {
                                    doc.CloseAndDiscard();
                                }
                                catch (System.Exception)
                                {

                                }
                                // Each project file is exported at most once, on its first
                                // matching entry.
                                break;
                            }
                        }
                    }
                    else
                    {
                        vim.SSheets container = sheetsComponents.GetComponentByPath(pfile.Category);
                        var ssheet = new vim.SSheet(pfile.Name, (int)vim.Hash.Int(pfile.FileLogicalPath.ToString()));
                        container.sheets.Add(ssheet);
                    }
                }
            }
        }

        #endregion

        #region Utils
        /// <summary>
        /// Returns the first codec whose FormatID equals the format's Guid, or null if there is
        /// none.
        /// </summary>
        static private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            var codecs = ImageCodecInfo.GetImageDecoders();
            foreach (var codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }

            return null;
        }

        /// <summary>
        /// Publishes one layout of acDoc to a single PDF at file_path, then requests a preview into
        /// path_thumb. Layout choice: the first layout named layout_name, or simply the first
        /// layout when layout_name is empty. Failing a name match, the first layout other than
        /// "Model" is used. If there is none, nothing is published.
        /// </summary>
        static void DWF_Export(Autodesk.AutoCAD.ApplicationServices.Document acDoc, string file_path, string path_thumb, string layout_name)
        {
            // Splits the target path, for example "out\A101" into fname "A101" and directory
            // "out". The directory becomes the publish project path, and fname becomes both the
            // sheet title and the output name.
            var fname = Path.GetFileName(file_path);
            file_path = Path.GetDirectoryName(file_path);

            DsdEntry dsdEntry = null;

            // The current value is read, then BACKGROUNDPLOT is set to 0 so that PublishExecute
            // plots in the foreground. The file checks after publishing depend on the output being
            // written by then.
            short BACKGROUNDPLOT = (short)Application.GetSystemVariable("BACKGROUNDPLOT");
            Application.SetSystemVariable("BACKGROUNDPLOT", 0);


            List<ObjectId> layoutIds = GetLayoutIds(acDoc.Database);

            string acDocFileName = Path.GetFileName(acDoc.Name);
            string acDocFilePath = Path.GetDirectoryName(acDoc.Name);

            using (Transaction tr = acDoc.Database.TransactionManager.StartTransaction())
            {
                DsdEntryCollection dsdEntries = new DsdEntryCollection();

                bool check = false;
                foreach (ObjectId lId in layoutIds)
                {

                    Layout Lay = tr.GetObject(lId, OpenMode.ForRead) as Layout;

                    // && binds tighter than ||, so the condition reads: (layout non-null, a name
                    // given, and names equal) or (layout non-null and no name given).
                    if (Lay != null && !string.IsNullOrEmpty(layout_name) && Lay.LayoutName == layout_name || Lay != null && string.IsNullOrEmpty(layout_name))
                    {

                        dsdEntry = new DsdEntry();

                        dsdEntry.DwgName = acDoc.Name;
                        dsdEntry.Layout = Lay.LayoutName;
                        dsdEntry.Title = fname;

                        dsdEntry.NpsSourceDwg = dsdEntry.DwgName;
                        // The "Setup1" page setup is taken from the same source drawing as the
                        // layout.
                        dsdEntry.Nps = "Setup1";

                        dsdEntries.Add(dsdEntry);
                        check = true;
                        break;
                    }
                }

                if (!check)
                {
                    // Found layouts
                    foreach (ObjectId lId in layoutIds)
                    {
                        Layout Lay = tr.GetObject(lId, OpenMode.ForRead) as Layout;
                        if (Lay.LayoutName != "Model")
                        {
                            check = true;
                            dsdEntry = new DsdEntry();

                            dsdEntry.DwgName = acDoc.Name;
                            dsdEntry.Layout = Lay.LayoutName;
                            dsdEntry.Title = fname;

                            dsdEntry.NpsSourceDwg = dsdEntry.DwgName;
                            dsdEntry.Nps = "Setup1";

                            dsdEntries.Add(dsdEntry);
                            check = true;
                            break;
                        }
                    }
                }

                if (check)
                {

                    // The extension is dropped so that the temporary DSD is named after the
                    // drawing, for example "A101.dwg" becomes "A101.dsd".
                    acDocFileName = Path.GetFileNameWithoutExtension(acDocFileName);

                    // Now to set the source for the DSD
                    DsdData dsdData = new DsdData();

                    dsdData.SheetType = SheetType.SinglePdf;
                    dsdData.ProjectPath = file_path + "\\";
                    dsdData.DestinationName = Path.Combine(file_path, fname);

                    amazon.lib.Log.Write("Print pdf: ProjectPath {0}", file_path);
                    amazon.lib.Log.Write("Print pdf: DestinationName {0}", fname);

                    // Any existing output is deleted first, so that an old file is not mistaken
                    // for fresh output by the checks after publishing.
                    if (File.Exists(dsdData.DestinationName))
                    {
                        File.Delete(dsdData.DestinationName);
                    }

                    dsdData.SetDsdEntryCollection(dsdEntries);
                    dsdData.PromptForDwfName = false;


                    // Just so this works, write a DSD file and then import it to a DsdData object.
                    // We want to do this to get the PublishToWeb background retrieval function to work.
                    string dsdTestPath = Path.Combine(dsdData.ProjectPath, acDocFileName + ".dsd");
                    // The temporary DSD is written to the output folder and deleted once it has
                    // been read back.
                    dsdData.WriteDsd(dsdTestPath);

                    dsdData.ReadDsd(dsdTestPath);
                    File.Delete(dsdTestPath);

                    // Resolves the PDF plotter configuration. The PrinterConfigPath preference is
                    // read through late-bound reflection on the COM application. Each
                    // ';'-separated folder is searched, and the full path is used from the first
                    // folder that contains the file. If nothing is found, or reading the
                    // preference fails, the bare file name is kept and the failure is logged.
                    string pcPcFileName = "DWG To PDF.pc3";
                    try
                    {
                        object acadApplication = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                        var preferences = acadApplication.GetType().InvokeMember("Preferences", BindingFlags.GetProperty, null, acadApplication, null);
                        var files = preferences.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, preferences, null);
                        var printerConfigPath = (string)files.GetType().InvokeMember("PrinterConfigPath", BindingFlags.GetProperty, null, files, null);
                        if (!String.IsNullOrEmpty(printerConfigPath))
                        {
                            foreach (string CfgPath in printerConfigPath.Split(';'))
                            {
                                if (File.Exists(Path.Combine(CfgPath, pcPcFileName)))
                                {
                                    pcPcFileName = Path.Combine(CfgPath, pcPcFileName);
                                    break;
                                }
                            }
                        }
                    }
                    catch (System.Exception es)
                    {
                        amazon.lib.Log.Write("By getting PrinterConfigPath Exception occured: {0}", es.ToString());
                    }

                    Autodesk.AutoCAD.PlottingServices.PlotConfig plotConfig = PlotConfigManager.SetCurrentConfig(pcPcFileName);
                    PlotConfig plotConfig2 = PlotConfigManager.SetCurrentConfig("DWG To PDF.pc3");
                    Publisher pub = Autodesk.AutoCAD.ApplicationServices.Core.Application.Publisher;
                    pub.PublishExecute(dsdData, plotConfig);

                    var extra_ext_file = Path.Combine(file_path, fname);
                    amazon.lib.Log.Write("Print pdf: extra_ext_file {0}", extra_ext_file);
                    amazon.lib.Log.Write("Print pdf: file {0}, exist : {1}", extra_ext_file, File.Exists(extra_ext_file));
                    amazon.lib.Log.Write("Print pdf: file {0}, exist : {1}", extra_ext_file + ".pdf", File.Exists(extra_ext_file + ".pdf"));


                    // When the publisher adds ".pdf" to the requested name (for example "out\A101"
                    // becomes "out\A101.pdf"), the file is moved back to the exact requested path.
                    // Callers and the preview request then find it where they asked.
                    if (File.Exists(extra_ext_file + ".pdf"))
                    {
                        File.Move(extra_ext_file + ".pdf", extra_ext_file);
                        amazon.lib.Log.Write("Print pdf: move {0} to {1}", extra_ext_file + ".pdf", extra_ext_file);
                    }
                    amazon.lib.Log.Write("Print pdf: extra file {0}, exist : {1}", extra_ext_file, File.Exists(extra_ext_file));

                    // The preview is requested from the final PDF path, whether or not the rename
                    // happened.
                    MarkersApp.Instance.Previews_Request(extra_ext_file, path_thumb);
                }
            }
        }


        /// <summary>
        /// Captures the document's preview twice. The main image is taken at twice the
        /// device-independent display size (a 1000×600 display gives 2000×1200), the thumbnail at a
        /// fixed 248×176. Each is saved to its given path with ".png" appended.
        /// </summary>
        static public void PNG_export(Document acDoc, string file_path, string thumb_path)
        {
            // Capture Bitmap at Size 2X for Plot.
            System.Drawing.Bitmap bitmap = Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CapturePreviewImage(acDoc, ((System.UInt32)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Width) * 2, ((System.UInt32)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Height) * 2);
            // Capture Bitmap at Nominal Size for Thumbnail.
            System.Drawing.Bitmap thumbnail = Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CapturePreviewImage(acDoc, (uint)248, (uint)176);

            System.Drawing.Imaging.ImageCodecInfo myImageCodecInfo;
            myImageCodecInfo = GetEncoder(ImageFormat.Png);

            bitmap.Save(file_path + ".png");
            thumbnail.Save(thumb_path + ".png");
        }
        #endregion

        #region sheets_identification
        /// <summary>
        /// Finds which sheet set sheet the active document shows. Databases are searched in
        /// enumeration order and each one depth-first. The first sheet whose layout file name,
        /// without directory or extension, equals the document's and whose layout name equals the
        /// current layout is returned. Returns null when nothing matches.
        /// </summary>
        static public vim.SMarker.Sheet IdentifyWith_AcSmSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            vim.SMarker.Sheet ret = null;

            string current_layout = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;

            Guid acSmSheetSetMgr = new Guid("1C3AEBB1-823D-4831-980F-C1481311B3A0");
            Type acSmSheetSetMgrType = Type.GetTypeFromCLSID(acSmSheetSetMgr);
            ACSMCOMPONENTS24Lib.AcSmSheetSetMgr SheetSetMgr = (ACSMCOMPONENTS24Lib.AcSmSheetSetMgr)Activator.CreateInstance(acSmSheetSetMgrType);

            // Iterate through the sheet set database
            ACSMCOMPONENTS24Lib.IAcSmEnumDatabase DatabaseEnumerator = SheetSetMgr.GetDatabaseEnumerator();

            ACSMCOMPONENTS24Lib.AcSmDatabase pDb = DatabaseEnumerator.Next();

            while (pDb != null)
            {
                // Iterate through the tree of subsets and print a description of each item in the tree
                ret = TryGetSheetAs_AcSmSheet(pDb.GetSheetSet().GetSheetEnumerator(), Path.GetFileNameWithoutExtension(active_doc.Name), current_layout);

                if (ret != null)
                    break;

                pDb = DatabaseEnumerator.Next();
            }

            return ret;
        }

        /// <summary>
        /// Search AcSmSheet is identical to parameters fname and current_layout
        /// </summary>
        /// <param name="iter"></param>
        /// <param name="fname"></param>
        /// <param name="current_layout"></param>
        /// <returns></returns>
        static vim.SMarker.Sheet TryGetSheetAs_AcSmSheet(ACSMCOMPONENTS24Lib.IAcSmEnumComponent iter, string fname, string current_layout)
        {
            for (ACSMCOMPONENTS24Lib.IAcSmComponent pcomponent = iter.Next(); pcomponent != null; pcomponent = iter.Next())
            {
                switch (pcomponent.GetTypeName())
                {
                    case "AcSmSubset":
                        var asSubet = (ACSMCOMPONENTS24Lib.AcSmSubset)pcomponent;

                        if (!string.IsNullOrEmpty(asSubet.GetName()))
                        {
                            var nx = TryGetSheetAs_AcSmSheet(asSubet.GetSheetEnumerator(), fname, current_layout);
                            if (nx != null) return nx;
                        }
                        break;

                    case "AcSmSheet":
                        var asheet = (ACSMCOMPONENTS24Lib.AcSmSheet)pcomponent;
                        FileInfo fi = new FileInfo(asheet.GetLayout().GetFileName());

                        if (fi != null)
                        {
                            // The file name is compared with plain, case-sensitive equality, and
                            // directories are ignored, so equally named drawings in different
                            // folders all match here.
                            if (Path.GetFileNameWithoutExtension(fi.FullName) == fname &&
                                asheet.GetLayout().GetName() == current_layout)
                            {
                                // id and guid are derived from the handle exactly as in
                                // ProcessSheetEnumerator, so a marker matches the sheet that was
                                // exported.
                                return new vim.SMarker.Sheet()
                                {
                                    name = asheet.GetName(),
                                    number = asheet.GetNumber(),
                                    id = (int)vim.Hash.Int(asheet.GetObjectId().GetHandle()),
                                    guid = asheet.GetObjectId().GetHandle()
                                };
                            }
                        }
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first AEC project sheet that has a drawing, is not a category, and whose
        /// file name without extension equals the active document's. number holds pf.Id as a
        /// string, which OpenSheet_AecSheet later compares. Returns null when there is no current
        /// project or no match.
        /// </summary>
        static public vim.SMarker.Sheet IdentifyWith_AecSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            string fn = Path.GetFileNameWithoutExtension(active_doc.Name);

            ProjectBaseManager projManager = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
            if (projManager.HasCurrentProject)
            {
                Autodesk.Aec.Project.Project prj = projManager.OpenProject(OpenMode.ForRead, projManager.CurrentProjectFileName.Path);
                ProjectFile[] pfiles = prj.GetSheets();

                foreach (ProjectFile pf in pfiles)
                {
                    if (pf.DwgExists && !pf.IsCategory)
                    {
                        if (Path.GetFileNameWithoutExtension(pf.FileFullPath) == fn)
                        {
                            return new vim.SMarker.Sheet()
                            {
                                name = pf.Name,
                                number = pf.Id.ToString(),
                                id = (int)vim.Hash.Int(pf.FileLogicalPath.ToString()),
                                guid = pf.Name
                            };
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Always returns a sheet. name is the document's file name without extension, or "unnamed"
        /// when the document has no name. id is the hash of the current layout name (an empty name
        /// when there is no LayoutManager). number is "0".
        /// </summary>
        static public vim.SMarker.Sheet IdentifyWith_OpenedSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            string current_layout = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current == null ? "" : Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;
            string name = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(active_doc.Name) ? "unnamed" : active_doc.Name);
            vim.SMarker.Sheet ret = new vim.SMarker.Sheet()
            {
                name = name,
                number = "0",
                id = (int)vim.Hash.Int(current_layout),
                guid = name
            };
            return ret;
        }
        #endregion

        /// <summary>
        /// Reopens an AEC sheet from a marker: the match needs both the same name and a pf.Id
        /// string equal to mar.number. The drawing is opened read-only unless its full path equals
        /// the active document's name. Returns true once matched, even if nothing had to be opened.
        /// Returns false on an exception or when nothing matches.
        /// </summary>
        static public bool OpenSheet_AecSheet(vim.SMarker.Sheet mar)
        {
            ProjectBaseManager projManager = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
            if (projManager.HasCurrentProject)
            {
                Autodesk.Aec.Project.Project prj = projManager.OpenProject(OpenMode.ForRead, projManager.CurrentProjectFileName.Path);
                ProjectFile[] pfiles = prj.GetSheets();

                foreach (ProjectFile pfile in pfiles)
                {
                    if (pfile.DwgExists && !pfile.IsCategory)
                    {
                        if (pfile.Name == mar.name)
                        {
                            if (pfile.Id.ToString() == mar.number)
                            {
                                try
                                {
                                    if (pfile.DrawingFullPath != Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name)
                                    {
                                        Document doc = Application.DocumentManager.Open(pfile.DrawingFullPath, true);
                                    }
                                    return true;
                                }
                                catch (System.Exception)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        static public bool OpenSheet_AcSmSheet(vim.SMarker.Sheet mar)
        {
            string current_layout = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;


            Guid acSmSheetSetMgr = new Guid("1C3AEBB1-823D-4831-980F-C1481311B3A0");
            Type acSmSheetSetMgrType = Type.GetTypeFromCLSID(acSmSheetSetMgr);
            ACSMCOMPONENTS24Lib.AcSmSheetSetMgr SheetSetMgr = (ACSMCOMPONENTS24Lib.AcSmSheetSetMgr)Activator.CreateInstance(acSmSheetSetMgrType);

            // Iterate through the sheet set database
            ACSMCOMPONENTS24Lib.IAcSmEnumDatabase DatabaseEnumerator = SheetSetMgr.GetDatabaseEnumerator();
            ACSMCOMPONENTS24Lib.AcSmDatabase pDb = DatabaseEnumerator.Next();

            while (pDb != null)
            {
                // Stops at the first database whose tree yields a match. Databases are tried in
                // enumeration order.
                if (TryFind_AcSmSheet(pDb.GetSheetSet().GetSheetEnumerator(), mar))
                {
                    return true;
                }

                pDb = DatabaseEnumerator.Next();
            }

            return false;
        }

        /// <summary>
        /// Search AcSmSheet with the marker's name and number and open its layout
        /// </summary>
        /// <param name="iter"></param>
        /// <param name="mar"></param>
        /// <returns></returns>
        static bool TryFind_AcSmSheet(ACSMCOMPONENTS24Lib.IAcSmEnumComponent iter, vim.SMarker.Sheet mar)
        {
            // Depth-first search for a sheet whose name and number both equal the marker's.
            // Subsets with empty names are skipped. On a match, the layout file is opened
            // read-only unless it is already the active document, and the current layout is then
            // switched to the sheet's layout. Returns false if that switch throws. A match always
            // ends the search, whether the switch succeeds or not.
            for (ACSMCOMPONENTS24Lib.IAcSmComponent pcomponent = iter.Next(); pcomponent != null; pcomponent = iter.Next())
            {
                switch (pcomponent.GetTypeName())
                {
                    case "AcSmSubset":
                        var asSubet = (ACSMCOMPONENTS24Lib.AcSmSubset)pcomponent;

                        if (!string.IsNullOrEmpty(asSubet.GetName()) && TryFind_AcSmSheet(asSubet.GetSheetEnumerator(), mar))
                        {
                            return true;
                        }
                        break;

                    case "AcSmSheet":
                        var asheet = (ACSMCOMPONENTS24Lib.AcSmSheet)pcomponent;
                        FileInfo fi = new FileInfo(asheet.GetLayout().GetFileName());
                        if (asheet.GetName() == mar.name &&
                            asheet.GetNumber() == mar.number)
                        {
                            if (fi.FullName != Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name)
                            {
                                Document doc = Application.DocumentManager.Open(fi.FullName, true);
                            }
                            // Changing the current layout modifies the document, so the active
                            // document is locked while the switch runs.
                            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                            {

                                Autodesk.AutoCAD.DatabaseServices.LayoutManager acLayoutMgr = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
                                try
                                {
                                    acLayoutMgr.CurrentLayout = asheet.GetLayout().GetName();
                                }
                                catch (System.Exception)
                                {

                                    return false;
                                }
                            }
                            return true;
                        }
                        break;
                }
            }

            return false;
        }

    }
}
