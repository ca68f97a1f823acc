/*
 * Exports sheets as single-sheet PDF files, taking them from open AutoCAD sheet sets, the current
 * Plant 3D project and the active drawing's layouts. It also maps the active drawing and layout
 * back to a sheet marker, or opens the sheet a marker names. GetSheetsLit drives the export: it
 * walks each sheet set recursively, matches sheets against a request list, opens each matched DWG,
 * publishes one layout through DWF_Export and closes the DWG. Without a request list the same walk
 * only builds an SSheets tree. The progress bar and the sheet-set path that OpentSheetSets records
 * are static and shared across calls.
 */
namespace Evvirel
{
    using Autodesk.AutoCAD;

    using System;
    using System.Collections.Generic;

    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.ProcessPower.ProjectManager;
    using Autodesk.ProcessPower.PlantInstance;
    using Autodesk.Aec.Project;
    using ProjectFile = Autodesk.Aec.Project.ProjectFile;
    using ACSMCOMPONENTS23Lib;
    using System.Runtime.InteropServices;
    using System.Reflection;
    using System.Windows.Interop;
    using Autodesk.AutoCAD.PlottingServices;
    using System.IO;
    using System.Linq;
    using System.Windows.Media;
    using vim;
    using ralveto;
    using amazon.lib;

    using System.Drawing.Imaging;
    using System.Drawing;
    using Autodesk.AutoCAD.Publishing;

    class SheetsExport
    {
        /// <summary>
        /// Searches depth-first. It checks this node's own sheets first, then recurses into each
        /// child component in list order, and returns the first sheet whose id matches. It returns
        /// null when no node in the tree holds the id. When ids are duplicated, the first hit in
        /// this pre-order wins.
        /// </summary>
        public static SSheet SearchIdInsideSSheets(SSheets comps, int id)
        {
            SSheet s = comps.m_sheets.Find(sheet => (sheet.id == id));
            if (s != null)
                return s;
            foreach (SSheets ss in comps.m_components)
                if ((s = SearchIdInsideSSheets(ss, id)) != null)
                    return s;
            return null;
        }
        /// <summary>
        /// Collects the file name of every sheet-set database the manager has open, keyed
        /// SHEETSET_0, SHEETSET_1 and so on in enumeration order. OpentSheetSets later finds these
        /// keys with Contains("SHEETSET"). On a failure the error is logged and the entries
        /// gathered so far are returned, so the dictionary can be partial.
        /// </summary>
        public static Dictionary<string, string> GetSheetSetBasePath()
        {
            Dictionary<string, string> paths = new Dictionary<string, string>();
            try
            {
                AcSmSheetSetMgr dbMgr = new AcSmSheetSetMgr();
                IAcSmEnumDatabase ienumDb = dbMgr.GetDatabaseEnumerator();
                AcSmDatabase acsmDb = ienumDb.Next();
                // Post-increment in the key means the first database gets SHEETSET_0.
                int index = 0;
                while (acsmDb != null)
                {
                    paths.Add("SHEETSET_" + index++, acsmDb.GetFileName());
                    acsmDb = ienumDb.Next();
                }
            }
            catch (System.Exception ex)
            {
                Log.Write("During GetSheetSetBasePath Exception occured: {0}", ex.ToString());
            }
            return paths;
        }
        /// <summary>
        /// Loads the Plant 3D project at the path in pass.value and makes it current. The load is
        /// skipped when that path already equals PlantProject.DefaultProject. A null result from
        /// LoadProject is ignored without a log entry.
        /// </summary>
        private static void ActivatePlant3DProject(EntryStringString pass)
        {
            if (PlantProject.DefaultProject != pass.value)
            {
                PlantProject plantProject = PlantProject.LoadProject(pass.value, true, "", "");
                if (plantProject != null)
                {
                    Log.Write("Plant3d project opened: {0}", pass.value);
                    PlantApplication.SetCurrentProject(plantProject, true);
                }
            }
        }
        /// <summary>
        /// Replays a saved description list. An entry whose key contains SHEETSET and whose value
        /// is an existing file is opened as a sheet set, unless that sheet set is already loaded.
        /// Inside Plant 3D, a PLAN3D_PROJECT_PATH entry pointing to an existing file activates that
        /// project. Null input does nothing. The first exception ends the whole loop and is only
        /// logged.
        /// </summary>
        public static void OpentSheetSets(ObjectDescripData vdescrip)
        {
            if (vdescrip != null)
                try
                {
                    foreach (var pass in vdescrip.descriptions)
                        if (pass.key.Contains("SHEETSET") && File.Exists(pass.value)) // for example: SHEETSET_0
                        {
                            // First check it the same sheet has been already loaded
                            if (!Utils.IsSheetSetLoaded(pass.value))
                            {
                                AcSmSheetSetMgr dbMgr = new AcSmSheetSetMgr();
                                dbMgr.OpenDatabase(pass.value, true);
                                // Only the last sheet set opened here is remembered; with several
                                // SHEETSET entries each later path overwrites the earlier one.
                                // GetSheetsLit reads this value to reopen the set.
                                sheet_set_night_path = pass.value;
                                Log.Write("SheetSet opened: {0}", pass.value);
                            }
                        }
                        else if (Utils.IsPlant3DApp() && pass.key.Contains("PLAN3D_PROJECT_PATH") && File.Exists(pass.value))
                        {
                            ActivatePlant3DProject(pass);
                        }
                }
                catch (System.Exception ex)
                {
                    Log.Write("During OpentSheetSets Exception occured: {0}", ex.ToString());
                }
        }
        /// <summary>
        /// The sheets argument selects one of two modes. With null, the method only builds the
        /// tree: Plant 3D drawings, then sheet-set subsets and sheets, then the active document's
        /// paper-space layouts added to the root. With a list, each requested sheet met during the
        /// walk is exported through vsheets. Active-document layouts whose hashed name is requested
        /// are exported too. Returns the root, or null if anything throws.
        /// </summary>
        public static SSheets GetSheetsLit(VSHEETS vsheets, bool is_all_sheets, List<SSheet> sheets, ProgressBar _exportProgress)
        {
            // Stored statically so the recursive helpers below can report steps and poll
            // cancellation without it being passed down.
            m_progressBar = _exportProgress;
            if (vsheets != null)
                vsheets.PrepareSheetsFolders();
            List<string> sheets_already_updated = new List<string>();
            try
            {
                Document m_doc = Application.DocumentManager.MdiActiveDocument;
                Database m_database = m_doc.Database;
                LayoutManager m_layoutManager = LayoutManager.Current;
                // Saved here and assigned back after the walk, which opens and closes other
                // drawings along the way.
                string current_layout = m_layoutManager.CurrentLayout;

                SSheets sheetsComponents = new SSheets("Root");
                SSheets plant3d_prj = null;
                // Plant 3D drawings are placed in the root ahead of every sheet-set node.
                if (Utils.IsPlant3DApp())
                    plant3d_prj = TryOpenPlant3DProject(vsheets, sheets, is_all_sheets);

                if (plant3d_prj != null)
                    sheetsComponents.m_components.Add(plant3d_prj);
                AcSmSheetSetMgr dbMgr = new AcSmSheetSetMgr();
                IAcSmEnumDatabase ienumDb = dbMgr.GetDatabaseEnumerator();
                // Reset makes the enumeration start at the first open database.
                ienumDb.Reset();
                AcSmDatabase acsmDb = ienumDb.Next();

                // When no sheet set is open, the code falls back to the path OpentSheetSets
                // recorded, reopens it and restarts the enumeration. If that path is unset or the
                // file is gone, the loop below is skipped. Only Plant 3D and the active document
                // then contribute.
                if (acsmDb == null)
                {
                    Log.Write("Opened SheetSet wasn't found");
                    if (sheet_set_night_path != null && File.Exists(sheet_set_night_path))
                    {
                        dbMgr.OpenDatabase(sheet_set_night_path, true);
                        ienumDb = dbMgr.GetDatabaseEnumerator();
                        ienumDb.Reset();
                        acsmDb = ienumDb.Next();
                        Log.Write("ReOpened SheetSet: {0}", sheet_set_night_path);
                    }
                }
                else
                    Log.Write("Opened SheetSet was found: {0}", !string.IsNullOrEmpty(acsmDb.GetName()) ? acsmDb.GetName() : acsmDb.GetFileName());

                SSheets sheetSets = new SSheets("SheetSets");
                while (acsmDb != null)
                {
                    AcSmSheetSet sheetSet = acsmDb.GetSheetSet();
                    Log.Write("Sheets == null2 :{0}", sheets == null);
                    // Each sheet set gets one node, named after the set and added directly under
                    // the root. The set name is also passed as folder_name, which becomes
                    // owningSourceId for the set's top-level sheets.
                    SSheets comp = new SSheets(sheetSet.GetName());
                    sheetsComponents.m_components.Add(comp);
                    ProcessSheetEnumerator(sheetSet.GetSheetEnumerator(), comp, vsheets, sheets, sheetSet.GetName());
                    acsmDb = ienumDb.Next();
                }

                if (sheetSets.m_components.Count > 0)
                    sheetsComponents.m_components.Add(sheetSets);


                m_layoutManager.CurrentLayout = current_layout;

                // Without a request list, the active drawing's layouts are added to the root as
                // sheets. With a list, each of those layouts whose hashed name was requested is
                // exported.
                if (sheets == null)
                    sheetsComponents = ReckonCurrentDocumentAsSheet(sheetsComponents);
                else
                    ExportCurrentViewAsSheet(Application.DocumentManager.MdiActiveDocument, vsheets, sheets);

                return sheetsComponents;
            }
            catch (System.Exception ex)
            {
                Log.Write("During GetSheetsList Exception occured: {0}", ex.ToString());
            }

            return null;
        }
        /// <summary>
        /// Adds one SSheet per paper-space layout of the working database, using the hash of the
        /// layout name as the id. For example, a layout called A1 gets id (int)vim.Hash.Int("A1").
        /// The Model layout is skipped. A null root is replaced by a new Project node once the
        /// first paper-space layout is found.
        /// </summary>
        private static SSheets ReckonCurrentDocumentAsSheet(SSheets sheetsComponents)
        {
            Document m_doc = Application.DocumentManager.MdiActiveDocument;

            using (Transaction trans = m_doc.Database.TransactionManager.StartTransaction())
            {
                Database database = HostApplicationServices.WorkingDatabase;
                DBDictionary layoutDictionary = (DBDictionary)trans.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layoutDictionary)
                {
                    if (entry.Key != "Model")
                    {
                        if (sheetsComponents == null)
                            sheetsComponents = new SSheets("Project");
                        int hash = (int)vim.Hash.Int(entry.Key);
                        SSheet vsheet = new SSheet(entry.Key, hash);
                        sheetsComponents.m_sheets.Add(vsheet);
                    }
                }
            }
            return sheetsComponents;
        }
        /// <summary>
        /// Walks one sheet-set level recursively. A named subset becomes a child SSheets node and
        /// is walked with its own name as folder_name. Unnamed subsets and everything inside them
        /// are skipped, and other component types are ignored. A sheet becomes an SSheet leaf and
        /// is handed to OpenSheet for export. Cancellation is checked after each component; a
        /// cancel returns from this level only. Each outer level then checks again after its
        /// current component.
        /// </summary>
        private static void ProcessSheetEnumerator(IAcSmEnumComponent iter, SSheets sheetComp, VSHEETS vsheets, List<SSheet> sheets, string folder_name)
        {
            IAcSmComponent comp = iter.Next();
            while (comp != null)
            {
                switch (comp.GetTypeName())
                {
                    case "AcSmSubset":
                        AcSmSubset subset = (AcSmSubset)comp;
                        string subsetName = subset.GetName();

                        if (!string.IsNullOrEmpty(subsetName))
                        {
                            SSheets subsetSheets = new SSheets(subsetName);
                            sheetComp.m_components.Add(subsetSheets);                            
                            IAcSmEnumComponent subiter = subset.GetSheetEnumerator();
                            ProcessSheetEnumerator(subiter, subsetSheets, vsheets, sheets, subsetName);
                        }
                        break;

                    case "AcSmSheet":
                        AcSmSheet asheet = (AcSmSheet)comp;
                        // The id is hashed from the sheet's object handle. OpenSheet and
                        // TryGetSheetAs_AcSmSheet derive it from the same handle, so tree ids,
                        // exported ids and marker ids agree.
                        int _id = (int)vim.Hash.Int(asheet.GetObjectId().GetHandle());
                        SSheet sheet = new SSheet(asheet.GetName(),_id);
                        sheetComp.m_sheets.Add(sheet);
                        
                        OpenSheet(asheet, vsheets, sheets, folder_name);

                        break;
                }
                if (m_progressBar != null && m_progressBar.isCanceled)
                    return;
                comp = iter.Next();
            }
        }
        /// <summary>
        /// Exports this sheet-set sheet if it is in the request list. Returns immediately when
        /// there is no list. On the first matching entry, the sheet's layout DWG is opened
        /// read-only and described as a new SSheet, then published as PDF into vsheets. The DWG is
        /// closed without saving and the method returns, so each sheet is exported at most once per
        /// call. A match whose DWG file is missing is skipped, and later entries are still tried.
        /// </summary>
        private static void OpenSheet(AcSmSheet asheet, VSHEETS vsheets, List<SSheet> sheets, string folder_name)
        {
            if (sheets == null)
                return;

            string name = asheet.GetName();
            string guid_handle = asheet.GetObjectId().GetHandle();
            string layout_name = asheet.GetLayout().GetName();

            Log.Write("OpenSheet: {0}, guid: {1}, layout Name: {2}", name, guid_handle, layout_name);
            foreach (var sheet in sheets)
            {
                if (m_progressBar != null && m_progressBar.isCanceled)
                    return;

                // Matches on either field. An entry with a different name still matches when its
                // id equals the hash of this sheet's handle.
                if (sheet.name == name || sheet.id == (int)vim.Hash.Int(guid_handle))
                {
                    // The step is counted before the file check, so a match with a missing DWG
                    // still advances the bar.
                    if (m_progressBar != null)
                        m_progressBar.PerformStep(sheet.name);

                    FileInfo m_file = new FileInfo(asheet.GetLayout().GetFileName());
                    string sheet_layout = layout_name;

                    // Check if file exist
                    if (!File.Exists(m_file.FullName))
                    {
                        continue;
                    }

                    bool close_doc_after_usage = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase == null;

                    // Open file
                    Document doc = Application.DocumentManager.Open(m_file.FullName, true);

                    // A fresh SSheet is built rather than reusing the requested entry, so only the
                    // fields set here reach vsheets.
                    SSheet export_sheet = new SSheet(null, 0);

                    export_sheet.name = name;
                    export_sheet.number = "";
                    export_sheet.id = (int)vim.Hash.Int(guid_handle);
                    export_sheet.sendToViewer = true;
                    export_sheet.guid = guid_handle;
                    export_sheet.desc = new ObjectDescripData();
                    export_sheet.desc.descriptions = new List<EntryStringString>(0);
                    export_sheet.viewPorts = new List<SViewPort>(1);
                    // owningSourceId is the subset or sheet-set name the sheet sits in. When that
                    // name is empty, it falls back to the active project's file name.
                    export_sheet.owningSourceId = string.IsNullOrEmpty(folder_name) ? Path.GetFileName(Utils.active_project_name) : folder_name;

                    // The revision number is copied from the drawing summary only when it is set.
                    if (!string.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
                        export_sheet.desc.descriptions.Add(new EntryStringString() { key = "Revision Number", value = doc.Database.SummaryInfo.RevisionNumber });

                    if (vsheets != null)
                    {
                        string file_path = vsheets.MakeSheetFilePath(export_sheet);
                        // The layout name stored in the sheet set selects which layout of the
                        // opened drawing DWF_Export publishes.
                        DWF_Export(doc, file_path, vsheets.GetThumbPath(file_path), sheet_layout);
                        vsheets.Add(export_sheet);
                    }

                    // Closing discards any changes. A failure to close is logged and the method
                    // still returns.
                    try
                    {
                        string doc_name = doc.Name;
                        doc.CloseAndDiscard();
                        Log.Write("DWG was close: {0}", doc_name);
                    }
                    catch (System.Exception ex)
                    {
                        Log.WriteError("Exception: Can't close opened DWG: {0}", ex);
                    }
                    return;
                }
            }
        }
        #region SM apps
        /// <summary>
        /// Builds a node named after the current Plant 3D project. Without a request list, it adds
        /// each drawing of each project part as an SSheet with the drawing's name and Plant 3D id.
        /// With a list, each drawing matching an entry by name or id is opened read-only from the
        /// project folder, exported and closed; that node then holds no sheets. A drawing matching
        /// several entries is exported once per match. Returns null without a current project. On
        /// cancellation or an exception it returns whatever was built so far.
        /// </summary>
        private static SSheets TryOpenPlant3DProject(VSHEETS vsheets, List<SSheet> sheets, bool is_all_sheets)
        {
            SSheets model = null;
            try
            {
                PlantProject prj = PlantApplication.CurrentProject;

                if (prj != null)
                {
                    model = new SSheets(prj.Name);
                    // Each part of the project contributes its own drawing files, all gathered
                    // into the same node.
                    foreach (Autodesk.ProcessPower.ProjectManager.Project item in prj.ProjectParts)
                    {
                        List<PnPProjectDrawing> draws = item.GetPnPDrawingFiles();

                        if (sheets != null)
                        {
                            foreach (PnPProjectDrawing d in draws)
                            {
                                foreach (SSheet vsheet in sheets)
                                {
                                    if (m_progressBar != null && m_progressBar.isCanceled)
                                        return model;

                                    if (vsheet.name == d.Name || vsheet.id == d.Id)
                                    {
                                        if (m_progressBar != null)
                                            m_progressBar.PerformStep(vsheet.name);

                                        SSheet sheet = new SSheet(null, 0); ;

                                        sheet.name = d.Name;
                                        sheet.number = "";
                                        sheet.id = d.Id;
                                        sheet.sendToViewer = true;
                                        sheet.guid = d.Guid;
                                        sheet.desc = new ObjectDescripData();
                                        sheet.desc.descriptions = new List<EntryStringString>(0);
                                        sheet.viewPorts = new List<SViewPort>(1);
                                        sheet.owningSourceId = string.IsNullOrEmpty(prj.Name) ? Path.GetFileName(Utils.active_project_name) : prj.Name;
                                        
                                        string file_path = Path.Combine(prj.ProjectFolderPath, d.RelativeFileName);

                                        Document doc = Application.DocumentManager.Open(Path.Combine(prj.ProjectFolderPath, d.RelativeFileName), true);

                                        if (!string.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
                                            sheet.desc.descriptions.Add(new EntryStringString() { key = "Revision Number", value = doc.Database.SummaryInfo.RevisionNumber });

                                        if (vsheets != null)
                                        {
                                            string sheet_file_path = vsheets.MakeSheetFilePath(sheet);
                                            // The drawing name is passed as the layout name.
                                            // DWF_Export publishes a layout with that name if the
                                            // drawing has one, and otherwise its first non-Model
                                            // layout.
                                            DWF_Export(doc, sheet_file_path, vsheets.GetThumbPath(sheet_file_path), d.Name);
                                            vsheets.Add(sheet);
                                        }
                                        try
                                        {
                                            doc.CloseAndDiscard();
                                        }
                                        catch (System.Exception ex)
                                        {
                                            Log.WriteError("Exception: Can't close opened DWG: {0}", ex);
                                        }
                                    }
                                }
                            }
                        }
                        else
                            foreach (PnPProjectDrawing d in draws)
                            {
                                // In list mode only the Plant 3D id is used, with no hashing, so
                                // these ids line up with the d.Id comparison above.
                                SSheet sheet = new SSheet(d.Name, d.Id);
                                model.sheets.Add(sheet);
                            }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Write("During TryOpenPlant3DProject Exception occured: {0}", ex.ToString());
            }
            return model;
        }
        /// <summary>
        /// Opens the current AEC project file read-only and fills a node named AEC Project from its
        /// sheets through GetAecSheetsContaner. Returns null when there is no current project or
        /// anything throws.
        /// </summary>
        private static SSheets TryOpenAECProject(VSHEETS vsheets, List<SSheet> sheets, bool is_all_sheets)
        {
            SSheets model = null;
            try
            {
                ProjectBaseManager mgr = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
                if (mgr.HasCurrentProject)
                {
                    Autodesk.Aec.Project.Project sourceProj = mgr.OpenProject(OpenMode.ForRead, mgr.CurrentProjectFileName.Path);

                    model = new SSheets("AEC Project");

                    // 1. from saved project
                    ProjectFile[] pf = sourceProj.GetSheets();
                    GetAecSheetsContaner(model, vsheets, sheets, pf, is_all_sheets);
                    return model;
                }
            }
            catch (System.Exception ex)
            {
                model = null;
                Log.Write("During TryOpenAECProject Exception occured: {0}", ex.ToString());
            }
            return model;
        }
        /// <summary>
        /// Handles each sheet file that has a drawing and is not a category. With a request list,
        /// it finds the first entry matching by name or by the hash of the logical path, exports
        /// the drawing with its name as the layout, and stops scanning entries for that file.
        /// Without a list, it adds an SSheet to the component GetComponentByPath returns for the
        /// file's category. Cancellation is checked before each file. The bar advances once per
        /// entry examined, not once per export.
        /// </summary>
        private static void GetAecSheetsContaner(SSheets sheetsComponents, VSHEETS vsheets, List<SSheet> sheets, ProjectFile[] pfiles, bool si_all_sheets)
        {
            foreach (ProjectFile pfile in pfiles)
            {
                if (m_progressBar != null && m_progressBar.isCanceled)
                    return;

                // Categories and files whose drawing is missing are skipped in both modes.
                if (pfile.DwgExists && !pfile.IsCategory)
                {
                    if (sheets != null)
                    {
                        foreach (SSheet sheet in sheets)
                        {
                            if (m_progressBar != null)
                                m_progressBar.PerformStep(sheet.name);

                            // With si_all_sheets set, the first entry of sheets matches every
                            // file. Because of the break below, each file is then exported once.
                            if (si_all_sheets || sheet.name == pfile.Name || sheet.id == (int)vim.Hash.Int(pfile.FileLogicalPath.ToString()))
                            {
                                Document doc = Application.DocumentManager.Open(pfile.DrawingFullPath, true);
                                string name = " - {0} - {1} - {2}{3}";
                                string typename = string.Format(name, "Sheet", pfile.Id.ToString(), ralveto.Utils.GetValidFileName(pfile.Name), "");

                                SSheet _sheet = new SSheet(null, 0); ;

                                _sheet.name = pfile.Name;
                                _sheet.number = "";
                                // The id is the hash of the logical path, the same value
                                // IdentifyWith_AecSheet produces, so markers and exported sheets
                                // line up.
                                _sheet.id = (int)vim.Hash.Int(pfile.FileLogicalPath.ToString());
                                _sheet.sendToViewer = true;
                                _sheet.guid = pfile.Name;
                                _sheet.desc = new ObjectDescripData();
                                _sheet.desc.descriptions = new List<EntryStringString>(0);
                                _sheet.viewPorts = new List<SViewPort>(1);
                                // The owner is the name of the node being filled, for example AEC
                                // Project when called from TryOpenAECProject.
                                _sheet.owningSourceId = sheetsComponents.m_name;

                                if (!string.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
                                    _sheet.desc.descriptions.Add(new EntryStringString() { key = "Revision Number", value = doc.Database.SummaryInfo.RevisionNumber });

                                if (vsheets != null)
                                {
                                    string sheet_file_path = vsheets.MakeSheetFilePath(_sheet);
                                    DWF_Export(doc, sheet_file_path, vsheets.GetThumbPath(sheet_file_path), pfile.Name);
                                    vsheets.Add(_sheet);
                                }

                                try
                                {
                                    // Close failures are ignored here without logging.
                                    doc.CloseAndDiscard();
                                }
                                catch (System.Exception)
                                {
                                }
                                break;

                            }
                        }
                    }
                    else
                    {
                        SSheets categorySheets = sheetsComponents.GetComponentByPath(pfile.Category);
                        SSheet sheet = new SSheet(pfile.Name, (int)vim.Hash.Int(pfile.FileLogicalPath.ToString()));
                        categorySheets.sheets.Add(sheet);
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Exports the paper-space layouts of the working database whose hashed layout name appears
        /// in the request list. The requested entry only serves as a filter; a new SSheet is built.
        /// For example, drawing Plan.dwg with layout A1 gives the name "Plan - A1" and the guid
        /// "PlanA1". An unsaved drawing with an empty name uses unnamed. A null sheets list throws
        /// at the first paper-space layout.
        /// </summary>
        public static void ExportCurrentViewAsSheet(Document doc, VSHEETS vsheets, List<SSheet> sheets)
        {
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                Database database = HostApplicationServices.WorkingDatabase;
                DBDictionary layoutDictionary = (DBDictionary)trans.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layoutDictionary)
                {
                    if (entry.Key != "Model")
                    {
                        // the Key is a layout name
                        int _id = (int)vim.Hash.Int(entry.Key);
                        SSheet sheet = sheets.Find(sh => { return sh.id == _id; });
                        if (sheet != null)
                        {
                            sheet = new SSheet(null,0);
                            string fname = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(doc.Name) ? "unnamed" : doc.Name);
                            sheet.name = fname + " - " + entry.Key;
                            sheet.number = "0";
                            sheet.id = _id;
                            sheet.sendToViewer = true;
                            sheet.guid = fname + entry.Key;
                            sheet.desc = new ObjectDescripData();
                            sheet.desc.descriptions = new List<EntryStringString>(0);
                            sheet.viewPorts = new List<SViewPort>(1);
                            sheet.owningSourceId = Path.GetFileName(Utils.active_project_name);

                            if (vsheets != null)
                            {
                                string file_path = vsheets.MakeSheetFilePath(sheet);
                                DWF_Export(doc, file_path, vsheets.GetThumbPath(file_path), entry.Key);
                                vsheets.Add(sheet);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear search over the codecs that GetImageDecoders reports, comparing FormatID with the
        /// format's Guid. Returns null when nothing matches.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {

            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
        /// <summary>
        /// Publishes one layout of acDoc as a single-sheet PDF at file_path. It picks the layout
        /// named layout_name, or the first one enumerated when layout_name is empty. If that name
        /// is absent it falls back to the first non-Model layout; with no layout left, nothing is
        /// published. Publishing runs through a temporary DSD file using the DWG To PDF plotter
        /// configuration. Afterwards a preview is requested for the output path and the thumbnail
        /// path.
        /// </summary>
        private static void DWF_Export(Document acDoc, string file_path, string path_thumb, string layout_name)
        {
            string fname = Path.GetFileName(file_path);
            // From here on file_path holds only the folder. For example, C:\out\S1 splits into
            // fname S1 and folder C:\out.
            file_path = Path.GetDirectoryName(file_path);

            DsdEntry dsdEntry = null;
            short savedBackgroundPlot = (short)Application.GetSystemVariable("BACKGROUNDPLOT");
            // BACKGROUNDPLOT 0 makes publishing run in the foreground, so PublishExecute has
            // finished writing before the rename and preview request below.
            Application.SetSystemVariable("BACKGROUNDPLOT", 0);
            List<ObjectId> layoutIds = GetLayoutIds(acDoc.Database);

            string path_dwg = Path.GetFileName(acDoc.Name);
            string path_root = Path.GetDirectoryName(acDoc.Name);

            using (Transaction trans = acDoc.Database.TransactionManager.StartTransaction())
            {
                DsdEntryCollection dsdEntryCollection = new DsdEntryCollection();

                // Despite its name, this flag is true once an entry has been added, meaning a
                // layout was found.
                bool not_found_empty = false;
                foreach (var item in layoutIds)
                {
                    Layout pageToPlot = trans.GetObject(item, OpenMode.ForRead) as Layout;
                    // An empty layout_name accepts the first layout enumerated, which can be
                    // Model.
                    if (pageToPlot != null && (string.IsNullOrEmpty(layout_name) || pageToPlot.LayoutName == layout_name))
                    {
                        dsdEntry = new DsdEntry();
                        dsdEntry.DwgName = acDoc.Name;
                        dsdEntry.Layout = pageToPlot.LayoutName;
                        dsdEntry.Title = fname;
                        dsdEntry.NpsSourceDwg = dsdEntry.DwgName;
                        // The named page setup Setup1 is taken from the drawing itself, since
                        // NpsSourceDwg is the same file as DwgName.
                        dsdEntry.Nps = "Setup1";
                        dsdEntryCollection.Add(dsdEntry);
                        not_found_empty = true;
                        break;

                    }
                }
                // Second pass, used only when no layout matched. It takes the first layout not
                // named Model, in the order GetLayoutIds returned them.
                if (!not_found_empty)
                    foreach (var item in layoutIds)
                    {
                        Layout pageToPlot = trans.GetObject(item, OpenMode.ForRead) as Layout;
                        if (pageToPlot.LayoutName != "Model")
                        {
                            not_found_empty = true;
                            dsdEntry = new DsdEntry();
                            dsdEntry.DwgName = acDoc.Name;
                            dsdEntry.Layout = pageToPlot.LayoutName;
                            dsdEntry.Title = fname;
                            dsdEntry.NpsSourceDwg = dsdEntry.DwgName;
                            dsdEntry.Nps = "Setup1";
                            dsdEntryCollection.Add(dsdEntry);
                            not_found_empty = true;
                            break;
                        }
                    }
                if (not_found_empty)
                {
                    path_dwg = Path.GetFileNameWithoutExtension(path_dwg);
                    DsdData dsdData = new DsdData();
                    dsdData.SheetType = SheetType.SinglePdf;
                    // ProjectPath gets a trailing backslash, so C:\out becomes C:\out\.
                    dsdData.ProjectPath = file_path + "\\";
                    dsdData.DestinationName = Path.Combine(file_path, fname);

                    Log.Write("Print pdf: ProjectPath {0}", file_path);
                    Log.Write("Print pdf: DestinationName {0}", fname);

                    // Any earlier file at the destination is deleted first, so neither the publish
                    // nor the later move runs into it.
                    if (File.Exists(dsdData.DestinationName))
                        File.Delete(dsdData.DestinationName);
                    dsdData.SetDsdEntryCollection(dsdEntryCollection);
                    dsdData.PromptForDwfName = false;

                    string dsdPath = Path.Combine(dsdData.ProjectPath, path_dwg + ".dsd");

                    // The DSD data goes through disk and back: it is written to the output folder
                    // as the drawing name plus .dsd, read back into dsdData, and deleted. For
                    // example, drawing Plan.dwg with folder C:\out gives C:\out\Plan.dsd.
                    dsdData.WriteDsd(dsdPath);
                    dsdData.ReadDsd(dsdPath);
                    File.Delete(dsdPath);

                    // Starts as the bare file name. If a folder in the PrinterConfigPath
                    // preference holds this file, the full path replaces it.
                    string defaultDevice = "DWG To PDF.pc3";

                    try
                    {
                        // Preferences.Files.PrinterConfigPath is read by late-bound reflection on
                        // the COM application object. It can list several folders separated by
                        // semicolons, which are tried in order. On failure the error is logged and
                        // the bare name is kept.
                        object acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                        object acadPreferences = acadApp.GetType().InvokeMember("Preferences", BindingFlags.GetProperty, null, acadApp, null);
                        object acadPrefFiles = acadPreferences.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, acadPreferences, null);
                        string PrinterConfigPath = (string)acadPrefFiles.GetType().InvokeMember("PrinterConfigPath", BindingFlags.GetProperty, null, acadPrefFiles, null);
                        if (!string.IsNullOrEmpty(PrinterConfigPath))
                        {
                            var paths_pc3 = PrinterConfigPath.Split(';');
                            foreach (string pc3path in paths_pc3)
                            {
                                if (File.Exists(Path.Combine(pc3path, defaultDevice)))
                                {
                                    defaultDevice = Path.Combine(pc3path, defaultDevice);
                                    break;
                                }
                            }


                        }
                    }
                    catch (System.Exception ex)
                    {
                        Log.Write("By getting PrinterConfigPath Exception occured: {0}", ex.ToString());
                    }
                    // config comes from the resolved device. The second call makes the bare-named
                    // configuration current again, and PublishExecute receives config.
                    PlotConfig config = PlotConfigManager.SetCurrentConfig(defaultDevice);
                    PlotConfigManager.SetCurrentConfig("DWG To PDF.pc3");

                    Publisher publisher = Autodesk.AutoCAD.ApplicationServices.Core.Application.Publisher;
                    publisher.PublishExecute(dsdData, config);


                    // After publish get filename
                    string pdf_path = publisher.CurrentPublishedSheetSetPath;

                    string extra_ext_file = Path.Combine(file_path, fname);

                    Log.Write("Print pdf: extra_ext_file {0}", extra_ext_file);
                    Log.Write("Print pdf: file {0}, exist : {1}", extra_ext_file, File.Exists(extra_ext_file));
                    Log.Write("Print pdf: file {0}, exist : {1}", extra_ext_file + ".pdf", File.Exists(extra_ext_file + ".pdf"));

                    // If the publisher wrote the output with .pdf appended, it is moved back to
                    // the exact requested name. For example, C:\out\S1.pdf is moved to C:\out\S1.
                    if (File.Exists(extra_ext_file + ".pdf"))
                    {
                        File.Move(extra_ext_file + ".pdf", extra_ext_file);
                        Log.Write("Print pdf: move {0} to {1}", extra_ext_file + ".pdf", extra_ext_file);
                    }
                    Log.Write("Print pdf: extra file {0}, exist : {1}", extra_ext_file, File.Exists(extra_ext_file));
                    // The final output path and the thumbnail path from GetThumbPath are handed to
                    // MarkersApp for preview generation.
                    MarkersApp.Instance.Previews_Request(extra_ext_file, path_thumb);
                }
            }
        }
        /// <summary>
        /// Returns the ObjectId of every entry in the layout dictionary, Model included, in
        /// enumeration order. ObjectIds stay usable after this read-only transaction ends, so
        /// DWF_Export opens them in its own transaction.
        /// </summary>
        private static List<ObjectId> GetLayoutIds(Database db)
        {
            List<ObjectId> lst = new List<ObjectId>();

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                DBDictionary dict = trans.GetObject(db.LayoutDictionaryId, OpenMode.ForRead, false) as DBDictionary;
                foreach (DBDictionaryEntry entry in dict)
                {
                    lst.Add(entry.Value);
                }
            }
            return lst;
        }
        /// <summary>
        /// Captures the document view twice. The full image is double the device-independent
        /// display size, so a 1200x800 view gives 2400x1600. The thumbnail is a fixed 248x176. Each
        /// image is saved to its given path with .png appended.
        /// </summary>
        public static void PNG_export(Document acDoc, string file_path, string thumb_path)
        {
            System.Drawing.Bitmap newImage = acDoc.CapturePreviewImage(
               (uint)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Width * 2,
               (uint)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Height * 2
            );
            System.Drawing.Bitmap thumb_img = acDoc.CapturePreviewImage(
               248,
               176
            );


            ImageCodecInfo pngCodec = GetEncoder(System.Drawing.Imaging.ImageFormat.Png);
            newImage.Save(file_path + ".png");
            thumb_img.Save(thumb_path + ".png");
        }

        #region Last sheet fixation
        /// <summary>
        /// Finds the sheet-set sheet that corresponds to the active drawing and its current layout.
        /// Open sheet sets are tried in enumeration order, stopping at the first that yields a
        /// match. Returns null when none does. Exceptions propagate to the caller. The id and guid
        /// come from the sheet's handle, as in the export, so a marker can be tied to an exported
        /// sheet.
        /// </summary>
        public static SMarker.Sheet IdentifyWith_AcSmSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            SMarker.Sheet last_opened_sheet = null;

            LayoutManager m_layoutManager = LayoutManager.Current;
            string current_layout = m_layoutManager.CurrentLayout;

            AcSmSheetSetMgr dbMgr = new AcSmSheetSetMgr();
            IAcSmEnumDatabase ienumDb = dbMgr.GetDatabaseEnumerator();
            AcSmDatabase acsmDb = ienumDb.Next();

            while (acsmDb != null)
            {
                AcSmSheetSet sheetSet = acsmDb.GetSheetSet();

                {
                    last_opened_sheet = TryGetSheetAs_AcSmSheet(
                        sheetSet.GetSheetEnumerator(),
                        Path.GetFileNameWithoutExtension(active_doc.Name), // active_doc.Database.Filename -> don't work with unsaved DWGs
                        current_layout);
                }
                if (last_opened_sheet != null)
                {
                    break;
                }
                acsmDb = ienumDb.Next();
            }
            return last_opened_sheet;
        }
        /// <summary>
        /// Searches recursively with the same traversal as ProcessSheetEnumerator. Named subsets
        /// are searched depth-first and the first hit is returned; unnamed subsets are skipped. A
        /// sheet matches when its layout file name, without folder or extension, equals fname and
        /// its layout name equals current_layout.
        /// </summary>
        private static SMarker.Sheet TryGetSheetAs_AcSmSheet(IAcSmEnumComponent iter, string fname, string current_layout)
        {
            IAcSmComponent comp = iter.Next();
            while (comp != null)
            {
                switch (comp.GetTypeName())
                {
                    case "AcSmSubset":
                        AcSmSubset subset = (AcSmSubset)comp;
                        string subsetName = subset.GetName();

                        if (!string.IsNullOrEmpty(subsetName))
                        {
                            IAcSmEnumComponent subiter = subset.GetSheetEnumerator();
                            SMarker.Sheet res = TryGetSheetAs_AcSmSheet(subiter, fname, current_layout);
                            if (res != null)
                                return res;
                        }
                        break;

                    case "AcSmSheet":
                        AcSmSheet asheet = (AcSmSheet)comp;

                        FileInfo db = new FileInfo(asheet.GetLayout().GetFileName());
                        // For example, an active Plan.dwg on layout A1 matches a sheet whose
                        // layout file is some folder's Plan.dwg and whose layout is A1.
                        if (db != null && Path.GetFileNameWithoutExtension(db.FullName) == fname && asheet.GetLayout().GetName() == current_layout)
                        {
                            return new SMarker.Sheet()
                            {
                                name = asheet.GetName(),
                                number = asheet.GetNumber(),
                                id = (int)vim.Hash.Int(asheet.GetObjectId().GetHandle()),
                                guid = asheet.GetObjectId().GetHandle()
                            };
                        }

                        break;
                }
                comp = iter.Next();
            }
            return null;
        }

        /// <summary>
        /// Matches the active drawing to an AEC project sheet by comparing file names without
        /// extension. On a match it returns a marker whose number is the project Id as text and
        /// whose id is hashed from the logical path, the same id GetAecSheetsContaner assigns.
        /// Returns null without a current project or a match. Exceptions propagate.
        /// </summary>
        public static SMarker.Sheet IdentifyWith_AecSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            string fname = Path.GetFileNameWithoutExtension(active_doc.Name);
            // get number for matching
            ProjectBaseManager mgr = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
            if (mgr.HasCurrentProject)
            {
                Autodesk.Aec.Project.Project sourceProj = mgr.OpenProject(OpenMode.ForRead, mgr.CurrentProjectFileName.Path);
                ProjectFile[] pf = sourceProj.GetSheets();
                foreach (ProjectFile pfile in pf)
                {
                    if (pfile.DwgExists && !pfile.IsCategory)
                    {
                        if (Path.GetFileNameWithoutExtension(pfile.FileFullPath) == fname)
                        {
                            return new SMarker.Sheet()
                            {
                                name = pfile.Name,
                                number = pfile.Id.ToString(),
                                id = (int)vim.Hash.Int(pfile.FileLogicalPath.ToString()),
                                guid = pfile.Name
                            };
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Builds a fallback marker for a drawing tied to no project. It is named after the file,
        /// or unnamed when the name is empty, with number "0" and an id hashed from the current
        /// layout name. That id matches what ReckonCurrentDocumentAsSheet and
        /// ExportCurrentViewAsSheet give the same layout. With no LayoutManager, the empty string
        /// is hashed.
        /// </summary>
        public static SMarker.Sheet IdentifyWith_OpenedSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            string current_layout = LayoutManager.Current == null ? "" : LayoutManager.Current.CurrentLayout;
            string fname = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(active_doc.Name) ? "unnamed" : active_doc.Name);
            return new SMarker.Sheet()
            {
                name = fname,
                number = "0",
                id = (int)vim.Hash.Int(current_layout),
                guid = fname
            };
        }
        /// <summary>
        /// Opens the AEC sheet whose name and project Id text both equal the marker's name and
        /// number. The drawing is opened only if it is not already the active document. Returns
        /// true once the sheet is found, even when nothing needed opening. Returns false when the
        /// open throws or nothing matches.
        /// </summary>
        public static bool OpenSheet_AecSheet(SMarker.Sheet mar)
        {
            // get number for matching
            ProjectBaseManager mgr = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
            if (mgr.HasCurrentProject)
            {
                Autodesk.Aec.Project.Project sourceProj = mgr.OpenProject(OpenMode.ForRead, mgr.CurrentProjectFileName.Path);
                ProjectFile[] pf = sourceProj.GetSheets();
                foreach (ProjectFile pfile in pf)
                {
                    if (pfile.DwgExists && !pfile.IsCategory)
                    {
                        if (pfile.Name == mar.name && pfile.Id.ToString() == mar.number)
                        {
                            try
                            {
                                if (pfile.DrawingFullPath != Application.DocumentManager.MdiActiveDocument.Name)
                                    Application.DocumentManager.Open(pfile.DrawingFullPath, true);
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
            return false;
        }
        /// <summary>
        /// Tries each open sheet set in order until TryFind_AcSmSheet locates and shows the
        /// marker's sheet. Returns false when no set contains it.
        /// </summary>
        public static bool OpenSheet_AcSmSheet(SMarker.Sheet mar)
        {
            LayoutManager m_layoutManager = LayoutManager.Current;
            string current_layout = m_layoutManager.CurrentLayout;

            AcSmSheetSetMgr dbMgr = new AcSmSheetSetMgr();
            IAcSmEnumDatabase ienumDb = dbMgr.GetDatabaseEnumerator();
            AcSmDatabase acsmDb = ienumDb.Next();

            while (acsmDb != null)
            {
                AcSmSheetSet sheetSet = acsmDb.GetSheetSet();

                if (TryFind_AcSmSheet(sheetSet.GetSheetEnumerator(), mar))
                    return true;

                acsmDb = ienumDb.Next();
            }
            return false;
        }
        /// <summary>
        /// Recursive search that skips unnamed subsets. On a match by name and number, the drawing
        /// is opened if it is not the active document. The then-active document is then locked
        /// while its current layout is set, because changing the layout from outside a command
        /// needs the document lock. Returns false when the layout switch throws.
        /// </summary>
        private static bool TryFind_AcSmSheet(IAcSmEnumComponent iter, SMarker.Sheet mar)
        {
            IAcSmComponent comp = iter.Next();
            while (comp != null)
            {
                switch (comp.GetTypeName())
                {
                    case "AcSmSubset":
                        AcSmSubset subset = (AcSmSubset)comp;
                        string subsetName = subset.GetName();

                        if (!string.IsNullOrEmpty(subsetName))
                        {
                            IAcSmEnumComponent subiter = subset.GetSheetEnumerator();
                            if (TryFind_AcSmSheet(subiter, mar))
                                return true;
                        }
                        break;

                    case "AcSmSheet":
                        AcSmSheet asheet = (AcSmSheet)comp;
                        System.IO.FileInfo db = new System.IO.FileInfo(asheet.GetLayout().GetFileName());

                        // The number is compared as the sheet-set number string, the same value
                        // IdentifyWith_AcSmSheet puts into the marker.
                        if (asheet.GetName() == mar.name && asheet.GetNumber() == mar.number)
                        {
                            // The full path is compared with Document.Name, which holds the full
                            // path for a saved drawing.
                            if (db.FullName != Application.DocumentManager.MdiActiveDocument.Name)
                                Application.DocumentManager.Open(db.FullName, true);

                            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
                            {
                                LayoutManager m_layoutManager = LayoutManager.Current;
                                try
                                {
                                    m_layoutManager.CurrentLayout = asheet.GetLayout().GetName();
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
                comp = iter.Next();
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Set by each GetSheetsLit call and read by the export and walk helpers. Null means no
        /// progress reporting and no cancellation checks.
        /// </summary>
        static ProgressBar m_progressBar = null;
        /// <summary>
        /// Path of the last sheet set opened by OpentSheetSets. GetSheetsLit reopens it when the
        /// manager reports no open sheet set. It stays null until OpentSheetSets opens one.
        /// </summary>
        static string sheet_set_night_path = null;
    }
}
