/*
 * Finds and opens Revit models and gathers identifiers for them. Get360ModelProperties builds a
 * map from document path name to a [project GUID, model GUID] list for the active document and its
 * loaded cloud links, and OpenLinkedDocument reads one entry of such a map back into a cloud model
 * path to open it. GetWorksetsForLinkedDocuments collects the open user worksets of every document
 * in the session. GetA360_ProjectIdenties writes strings under the MODEL_ID and PROJECT_ID keys,
 * the same keys GetModelPath reads from its export settings, and OpenAndActivate opens the model
 * GetModelPath resolves. Most methods log exceptions and return what they built so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Selection;
using vimexp;
using Guid = System.Guid;
using amazon.lib;
using Autodesk.Revit.Attributes;

namespace Evvirel
{
    class SheetUtils
    {
        
       


        /// <summary>
        /// Looks docName up in a map shaped like the one Get360ModelProperties returns and opens
        /// that cloud model with default open options. The result is null when the name is absent
        /// or opening throws. With doActivate the model is opened in the UI and the document is
        /// read back from the active UI document; without it the file is opened through the
        /// application only.
        /// </summary>
        public static Document OpenLinkedDocument(Dictionary<string,List<Guid>> linked_model_guids, string docName, HashSet<Guid> linked_ws, bool doActivate)
        {
            Document doc = null;
            try
            {

                OpenOptions openOptions = new OpenOptions();
                List <Guid> guids = null;
                if (linked_model_guids.TryGetValue(docName, out guids))
                {
                    // Element 0 is taken as the project GUID and element 1 as the model GUID, the
                    // order Get360ModelProperties stores them in; a list with fewer than two
                    // entries throws here and the method returns null.
                    ModelPath modelPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(guids.ElementAt(0), guids.ElementAt(1));

                    if (doActivate)
                    {
                        Utils.UIApp.OpenAndActivateDocument(modelPath, openOptions, false);
                        doc = Utils.UIApp.ActiveUIDocument.Document;
                    }
                    else
                    {
                        doc = Utils.UIApp.Application.OpenDocumentFile(modelPath, openOptions);
                    }



                    Log.Write("shadow doc opened");
                }

                Log.Write("shadow doc was opened {0}", docName);
            }
            catch (Exception ex)
            {
                Log.Write("Exceprion occured during OpenLinkedDocuments: {0} ", ex.Message);
                Log.Write("shadow doc wasn't opened");
            }

            return doc; 
        }

        /// <summary>
        /// Keys are document path names. The active document goes in first through Add, then each
        /// loaded cloud link goes in through the indexer. Nothing is added when there is no active
        /// document or nothing is cloud-hosted, and an exception part-way keeps the entries
        /// gathered before it.
        /// </summary>
        public static Dictionary<string, List<Guid>> Get360ModelProperties()
        {
            Dictionary<string, List<Guid>> guids = new Dictionary<string, List<Guid>>();
            try
            {
                if (Utils.UIApp.ActiveUIDocument.Application.Application != null)
                    if (Utils.UIApp.ActiveUIDocument != null)
                        if (Utils.UIApp.ActiveUIDocument.Document != null)
                        {
                            Document doc = Utils.UIApp.ActiveUIDocument.Document;
                        if (doc.IsModelInCloud)
                        {
                            ModelPath cmp = doc.GetCloudModelPath();
                            guids.Add(doc.PathName, new List<Guid>() { cmp.GetProjectGUID(), cmp.GetModelGUID() });

                        }
                        // The link category also holds elements that are not link instances; the
                        // cast below turns those into null so they are skipped.
                        FilteredElementCollector l = new FilteredElementCollector(Utils.UIApp.ActiveUIDocument.Document).OfCategory(BuiltInCategory.OST_RvtLinks);
                            foreach (Element e in l)
                            {
                                RevitLinkInstance instance = e as RevitLinkInstance;
                                // Only instances whose link document is loaded pass the checks
                                // below.
                                if (instance != null)
                                    if (instance.GetLinkDocument() != null)
                                    {
                                        if (instance.GetLinkDocument().IsModelInCloud)
                                        {
                                            ModelPath cmp = instance.GetLinkDocument().GetCloudModelPath();
                                            // A repeated path, e.g. two instances of the same link,
                                            // keeps a single entry and the scan continues.
                                            guids[instance.GetLinkDocument().PathName] = new List<Guid>() { cmp.GetProjectGUID(), cmp.GetModelGUID() };
                                        }

                                    }
                            }
                        }
            }
            catch (Exception e)
            {
                Log.Write("Exceprion occured during Get360ModelProperties: {0} ", e.Message);
            }
            return guids;
        }

        /// <summary>
        /// Walks every document open in the application session, not only links, and keeps the
        /// unique ids of user worksets that are currently open. A document with no open user
        /// workset gets no entry, so callers see a missing key rather than an empty set.
        /// </summary>
        public static Dictionary<string,HashSet<Guid>> GetWorksetsForLinkedDocuments()
        {
            Dictionary<string, HashSet<Guid>> cloudWorksets = new Dictionary<string, HashSet<Guid>>();
            try
            {
                foreach (Document doc in Utils.UIApp.ActiveUIDocument.Application.Application.Documents)
                {
                    using (var stopWatch = new ralveto.Utils.LogStopwatch(string.Format("Getting worksets from document {0} ", doc.PathName))) //Logging linked model name and time of calculations
                    {
                        HashSet<Guid> cloud_worksets_guids = new HashSet<Guid>();
                        FilteredWorksetCollector docWorksets = new FilteredWorksetCollector(doc);
                        IEnumerable<Workset> userCreatedWorksets = docWorksets.OfKind(WorksetKind.UserWorkset);
                        foreach (Workset ws in userCreatedWorksets)
                        {
                            if (ws.IsOpen)
                            {
                                Log.Write("Workset for open added: {0}, kind: {1}", ws.Name, ws.Kind);
                                cloud_worksets_guids.Add(ws.UniqueId);
                            }
                        }
                        if (cloud_worksets_guids.Count > 0)
                        {
                            cloudWorksets.Add(doc.PathName, cloud_worksets_guids);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exceprion occured during getting linked worksets: {0} ", ex.Message);
            }


            return cloudWorksets;
        }

        /// <summary>
        /// Returns MODEL_ID and PROJECT_ID as GUID strings in the default hyphenated form, which
        /// Guid.TryParse in GetModelPath accepts. The dictionary stays empty when the central model
        /// path is null, is not a server path, or has an empty project GUID.
        /// </summary>
        public static Dictionary<string, string> GetA360_ProjectIdenties()
        {
            Dictionary<string, string> identities = new Dictionary<string, string>();
            try
            {
                ModelPath modelPath = Utils.UIApp.ActiveUIDocument.Document.GetWorksharingCentralModelPath();
                if (modelPath != null && modelPath.ServerPath)
                {
                    Guid projectGUID = modelPath.GetProjectGUID();
                    if (projectGUID != Guid.Empty)
                    {
                        ModelPath cloudModelPath = Utils.UIApp.ActiveUIDocument.Document.GetWorksharingCentralModelPath();
                        identities["MODEL_ID"] = cloudModelPath.GetModelGUID().ToString();
                        identities["PROJECT_ID"] = projectGUID.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("GetA360_ProjectIdenties except : " + e.Message);
            }

            return identities;
        }

        /// <summary>
        /// Opens in up to three guarded stages. The first opens the resolved model path with a
        /// workset configuration; a CentralModelException there ends the method with null. The
        /// second runs only if nothing is open yet and opens the plain user path. The third reloads
        /// latest changes when a model path was resolved and the active document is workshared.
        /// Other exceptions in a stage are logged and the next stage still runs.
        /// </summary>
        public static UIDocument OpenAndActivate(vim.ExportNightEnv exportNightEnv, UIApplication uiapp)
        {
            UIDocument document = null;
            ModelPath modelPath = null;
            try
            {
                modelPath = SheetUtils.GetModelPath(exportNightEnv);
                if (modelPath != null)
                {
                    WorksetConfiguration worksetConfiguration = new WorksetConfiguration();
                    IList<WorksetId> loadedWorksetIds = new List<WorksetId>();
                    // Workset ids arrive as strings and only those that parse as integers are
                    // used, e.g. ["12", "abc", "40"] opens worksets 12 and 40.
                    if (exportNightEnv.worksetUUIDs != null && exportNightEnv.worksetUUIDs.Count > 0)
                    {
                        foreach (string customId in exportNightEnv.worksetUUIDs)
                        {
                            int intId;
                            if (int.TryParse(customId, out intId))
                            {
                                loadedWorksetIds.Add(new WorksetId(intId));
                            }
                        }
                    }
                    // If nothing parsed, the model opens with all worksets closed instead of an
                    // empty open list.
                    if (loadedWorksetIds.Count > 0)
                    {
                        worksetConfiguration.Open(loadedWorksetIds);
                    }
                    else
                    {
                        worksetConfiguration = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                    }

                    OpenOptions openOptions = new OpenOptions();
                    openOptions.SetOpenWorksetsConfiguration(worksetConfiguration);

                    document = uiapp.OpenAndActivateDocument(modelPath, openOptions, false);
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception occurred during OpenAndActivate by ModelPath: {0}", e);
                if (e is Autodesk.Revit.Exceptions.CentralModelException)
                {
                    document = null;
                    return document;
                }
            }

            try
            {
                // Still null here when the model path was null or the first open failed.
                if (document == null)
                {
                    document = uiapp.OpenAndActivateDocument(exportNightEnv.path);
                }
                
            }
            catch (Exception e)
            {
                Log.Write("Exception occurred during OpenAndActivate by Path: {0}", e);
            }

            try
            {
                if (modelPath != null && uiapp.ActiveUIDocument != null && uiapp.ActiveUIDocument.Document != null && uiapp.ActiveUIDocument.Document.IsWorkshared)
                {
                    Utils.TryReloadLatest();
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception occurred during TryReloadLatest: {0}", e);
            }
            


            return document;
        }

        /// <summary>
        /// Prefers a cloud path built from the PROJECT_ID and MODEL_ID strings, both of which must
        /// parse as GUIDs. Any failure reading them is logged and the user-visible path is used
        /// instead.
        /// </summary>
        public static ModelPath GetModelPath(vim.ExportNightEnv exportNightEnv)
        {
            ModelPath modelPath = null;
            try
            {
                if (exportNightEnv.file_descrip != null)
                {
                    string ModelId = exportNightEnv.file_descrip["MODEL_ID"];
                    Guid PrjId;
                    Guid ModelId_;
                    if (Guid.TryParse(exportNightEnv.file_descrip["PROJECT_ID"], out PrjId) && Guid.TryParse(ModelId, out ModelId_))
                    {
                        modelPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(PrjId, ModelId_);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("GetModelPath : " + e.Message);
            }

            if (modelPath == null)
            {
                // This conversion sits outside the try, so its exceptions reach the caller;
                // OpenAndActivate catches them in its first stage and leaves its model path null.
                modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(exportNightEnv.path);
            }

            return modelPath;
        }
    }
}
