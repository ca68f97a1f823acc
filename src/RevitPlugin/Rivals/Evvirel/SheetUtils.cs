/*
 * Helpers for opening and inspecting Revit documents. OpenAndActivate opens a model from an
 * ExportNightEnv: first as a ModelPath with chosen worksets, then by plain path if that gave no
 * document, and finally it reloads latest for workshared models. GetWorksetsForLinkedDocuments
 * maps each open document's path name to the unique ids of its open user worksets. Both methods
 * log failures instead of throwing, so callers must handle empty or null results.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using static ralveto.Utils;
using amazon.lib;
using vim;

namespace Evvirel
{
    class SheetUtils
    {
        public static Document OpenLinkedDocument(Dictionary<String, List<Guid>> linked_model_guids, String docName, HashSet<Guid> linked_ws, bool doActivate)
        {
            return null;
        }

        public static Dictionary<String, List<Guid>> Get360ModelProperties()
        {
            Dictionary <String, List<Guid>> ret = new Dictionary<String, List<Guid>>();
            return ret;
        }
        public static Dictionary<String, HashSet<Guid>> GetWorksetsForLinkedDocuments()
        {
            Dictionary<String, HashSet<Guid>> guids = new Dictionary<String, HashSet<Guid>>();

            try
            {
                // Walks every document open in the application, not only linked ones. Documents
                // with no open user worksets are left out.
                foreach (Document d in Utils.UIApp.ActiveUIDocument.Application.Application.Documents)
                {
                    using (var l = new ralveto.Utils.LogStopwatch(String.Format("Getting worksets from document {0} ", d.PathName)))
                    {
                        HashSet<Guid> ws_ids = new HashSet<Guid>();

                        foreach (Workset w in (new FilteredWorksetCollector(d)).OfKind(WorksetKind.UserWorkset))
                        {
                            if (w.IsOpen)
                            {
                                Log.Write("Workset for open added: {0}, kind: {1}", w.Name, w.Kind);
                                ws_ids.Add(w.UniqueId);
                            }
                        }
                        if (ws_ids.Count > 0)
                        {
                            // Add throws on a repeated path name. That exception, like any other,
                            // is caught below, ends the scan and returns what was gathered so far.
                            guids.Add(d.PathName, ws_ids);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Exceprion occured during getting linked worksets: {0} ", e.Message);
            }

            return guids;
        }

        public static Dictionary<String, String> GetA360_ProjectIdenties()
        {
            Dictionary<String, String> ret = new Dictionary<String, String>();
            return ret;
        }


        public static UIDocument OpenAndActivate(ExportNightEnv exportNightEnv, UIApplication uiapp)
        {
            UIDocument hostDoc = null;
            ModelPath mp = null;
            try
            {
                mp = SheetUtils.GetModelPath(exportNightEnv);
                if (mp != null)
                {
                    WorksetConfiguration wsConfig = new WorksetConfiguration();
                    //open by specified worksets
                    IList<WorksetId> ids = new List<WorksetId>();
                    // Entries that are not integers are skipped; for example, {"12", "abc"} opens
                    // only workset 12.
                    if (exportNightEnv.worksetUUIDs != null && exportNightEnv.worksetUUIDs.Count > 0)
                    {
                        foreach (var uuid in exportNightEnv.worksetUUIDs)
                        {
                            int iid;
                            if (int.TryParse(uuid, out iid))
                            {
                                ids.Add(new WorksetId(iid));
                            }
                        }
                    }
                    if (ids.Count > 0)
                    {
                        wsConfig.Open(ids);
                    }
                    else
                    {
                        // With no usable ids, every workset is closed rather than using the
                        // default configuration.
                        wsConfig = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                    }
                    OpenOptions opt = new OpenOptions();
                    opt.SetOpenWorksetsConfiguration(wsConfig);
                    hostDoc = uiapp.OpenAndActivateDocument(mp, opt, false);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during OpenAndActivate by ModelPath: {0}", ex);

                // A central model error returns null at once and skips the open-by-path fallback.
                if (ex is Autodesk.Revit.Exceptions.CentralModelException)
                {
                    hostDoc = null;

                    return hostDoc;
                }
            }
            try
            {
                // Fallback for when the ModelPath route produced no document. It opens with
                // default options and without the workset selection.
                if (hostDoc == null)
                {
                    hostDoc = uiapp.OpenAndActivateDocument(exportNightEnv.path);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during OpenAndActivate by Path: {0}", ex);
            }

            try
            {
                // Runs only when a ModelPath was obtained and the now-active document is
                // workshared. A reload failure is logged, and the opened document is still
                // returned.
                if (mp != null && uiapp.ActiveUIDocument != null && uiapp.ActiveUIDocument.Document != null && uiapp.ActiveUIDocument.Document.IsWorkshared)
                {
                    Utils.TryReloadLatest();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during TryReloadLatest: {0}", ex);
            }
            return hostDoc;
        }
        /// <summary>
        /// Called inside OpenAndActivate's first try block, so any exception here is logged there.
        /// </summary>
        public static ModelPath GetModelPath(ExportNightEnv exportNightEnv)
        {
            return ModelPathUtils.ConvertUserVisiblePathToModelPath(exportNightEnv.path);
        }

    }
}
