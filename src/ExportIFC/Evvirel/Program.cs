/*
 * A console entry point that exports a project to IFC, either once from command-line arguments or
 * on request over a service connection. doExport resolves the project path, prepares the output
 * file and a folder beside it, and picks the scenes through ParseVisibility. It then runs one
 * export handler per scene on tasks, in batches of eight. In service mode, loopEvvirelClient pumps
 * WorkersQueue until isRunning is cleared, which happens after one OnExport call, on a failed
 * connection, or when startGuard fires.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using vim;
using vimed;
using ralveto;
using amazon.lib;
using DorviLin;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading.Tasks;
namespace Evvirel
{
    class Program
    {
        /// <summary>
        /// Cleared by the connection callback, by startGuard or by OnExport; loopEvvirelClient
        /// checks it every 10 ms.
        /// </summary>
        static bool isRunning = true;

        [DllImport("user32.dll")] 
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Set only after a successful connection; OnExport removes it so that the timeout does not
        /// end the loop.
        /// </summary>
        static Action startGuard;


        /// <summary>
        /// With arguments, this is a one-shot IFC2x3 export of args[0]; args[1] is the output path,
        /// defaulting to "D:\evvirel.ifc". Without arguments, it runs as a service worker until
        /// isRunning is cleared.
        /// </summary>
        static void Main(string[] args)
        {
            // Hides the process's main window if it has one; an nCmdShow of 0 is SW_HIDE.
            IntPtr ptr = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            if (ptr != IntPtr.Zero)
                ShowWindow(ptr, 0);

            startRuntime(args);

            if (args.Length > 0)
                doExport(args[0], args.Length > 1 ? args[1] : "D:\\evvirel.ifc", null, null, ArgsExportIFC.IFCType.IFC2x3);
            else
                loopEvvirelClient();

            stopRuntime();
        }

        ///////////////////////////////////////////////////////////
        static void doExport(string project_path, string ifc_path, VisGroup visibilityRoot, ProgressAsyncInterface progress, ArgsExportIFC.IFCType ifc_type)
        {
            // A .vimproj path is reduced to the same path without its extension, e.g.
            // dir\house.vimproj becomes dir\house. The comparison is case-sensitive, so other
            // spellings pass through unchanged.
            if(Path.GetExtension(project_path) == ".vimproj")
                project_path = Path.Combine(Path.GetDirectoryName(project_path), Path.GetFileNameWithoutExtension(project_path));

            string ifc_path_selected = ifc_path;
            
            string tempIfcPath = ifc_path;
            // An existing output file is deleted first; if the delete fails, the error is ignored
            // and the export continues.
            tempIfcPath = Path.Combine(Path.GetDirectoryName(ifc_path), Path.GetFileName(ifc_path));
            if(File.Exists(tempIfcPath))
            {
                try
                {
                    File.Delete(tempIfcPath);
                }
                catch(Exception e)
                {
                }
            }
            // A folder named after the output file without its extension is created beside it,
            // e.g. out\model.ifc gives out\model, and this folder is passed to every handler.
            tempIfcPath = Path.Combine(Path.GetDirectoryName(ifc_path), Path.GetFileNameWithoutExtension(ifc_path));
            if (!Directory.Exists(tempIfcPath))
                Directory.CreateDirectory(tempIfcPath);

            if (string.IsNullOrEmpty(ifc_path_selected))
                return;

            var cancellationTokenSource = new CancellationTokenSource();
            var localToken = cancellationTokenSource.Token;

            bool isCancel = false;
            // Cancelling stops new handlers from starting at the next pass of the loop; tasks
            // already started are left to the localToken they were given.
            if (progress != null)
                progress.AddCancelRequestListener(() => { cancellationTokenSource.Cancel(); isCancel = true; });

            string ifcVersionString = ifc_type.ToString();
            Log.Write("Initialising the IFC Project as {0}, IFC vesrion: {1}", ifc_path_selected, ifcVersionString);

            var scenes = vimed.Reader.GetScenesList(project_path);
            // Scene names to export, with duplicates removed; an empty list exports nothing.
            List<string> ids_list = ParseVisibility(visibilityRoot, scenes);

            bool splitByLayers = true;
            using (var ifc_model = Utils.CreateandInitModel(ifc_path_selected, splitByLayers, ifc_type))
            {
                if (ifc_model != null)
                {
                    try
                    {
                        List<Task> thList = new List<Task>();

                        int batchCount = 8;
                        int currCountInBatch = 0;
                        // Each scene gets its own handler with a 1.0 / count share of progress,
                        // e.g. 0.25 with 4 scenes. After every 8 started tasks the loop waits for
                        // them, so 20 scenes run as 8, then 8, then a final 4 that is awaited
                        // after the loop. exportHandler is declared inside the loop, so each
                        // task's lambda captures its own handler.
                        for (int i = 0; i < ids_list.Count; i++)
                        {
                            if (isCancel) break;
                            IExporHandler exportHandler = null;
                            if (ifc_type == ArgsExportIFC.IFCType.IFC4 || ifc_type == ArgsExportIFC.IFCType.IFC4_xml)
                                exportHandler = new ExportHandler4(null, ifc_type, tempIfcPath, splitByLayers, new List<string> { ids_list[i] }, 1.0 / ids_list.Count, progress, localToken);
                            else
                                exportHandler = new ExportHandler2x3(null, ifc_type, tempIfcPath, splitByLayers, new List<string> { ids_list[i] }, 1.0 / ids_list.Count, progress, localToken);
                            var task = Task.Factory.StartNew(() => ExportCad(exportHandler, project_path));
                            thList.Add(task);

                            ++currCountInBatch;
                            if (currCountInBatch == batchCount)
                            {
                                Task.WaitAll(thList.ToArray());
                                thList.Clear();
                                currCountInBatch = 0;
                            }
                        }

                        Task.WaitAll(thList.ToArray());
                    }
                    catch (Exception e)
                    {
                        // A task failure surfaces from Task.WaitAll as an AggregateException; it
                        // is logged here and rethrown, so OnExport reports it as res = -3.
                        Log.Write("Failed to create new threads for models: {0}", e.ToString());
                        throw;
                    }
                }
                else
                    Log.Write("Failed to initialise the model: {0}", ifc_path_selected);
            }
        }

        static void ExportCad(IExporHandler eHandler, string project_path)
        {
            // Clear runs only if Parse returns normally.
            vimed.Reader.Parse(project_path, eHandler);
            eHandler.Clear();
        }

        static List<string> ParseVisibility(vim.VisGroup visibilityRoot, Dictionary<ulong, string> all_scenes)
        {
            List<string> layers_to_export = new List<string>();

            HashSet<string> result = new HashSet<string>();
            // Only top-level groups of type VISIBILITY_INVISIBLE_PROPETIES count. An empty group
            // selects all scenes, but the loop continues. A non-empty group ends the loop, and its
            // first child's flags decide whether the children's unique ids form a white list or a
            // black list. If there is no such group, the result is empty.
            if (visibilityRoot != null)
            {
                foreach (var element in visibilityRoot.childs)
                {
                    if (element.type == VisGroup.GroupType.VISIBILITY_INVISIBLE_PROPETIES && element.childs.Count == 0)
                    {
                        layers_to_export = all_scenes.Values.ToList();
                    }

                    if (element.type == VisGroup.GroupType.VISIBILITY_INVISIBLE_PROPETIES && element.childs.Count != 0)
                    {
                        if (element.childs.FirstOrDefault().flags == VisGroup.Flags.WhiteList) //include_list
                        {
                            string scene_name = null;
                            foreach (var subelement in element.childs)
                            {
                                if (all_scenes.TryGetValue(subelement.unique, out scene_name))
                                    layers_to_export.Add(scene_name);
                            }
                            break;
                        }
                        else //blacklist
                        {
                            // Removing entries from all_scenes changes the caller's dictionary.
                            foreach (var subelement in element.childs)
                                all_scenes.Remove(subelement.unique);

                            layers_to_export = all_scenes.Values.ToList();
                            break;
                        }
                    }
                }
            }
            else
                layers_to_export = all_scenes.Values.ToList();

            // The HashSet drops names added twice, for example when an empty group and a later
            // white list both add the same scene.
            foreach (var th in layers_to_export) result.Add(th);
            return result.ToList();
        }
        ///////////////////////////////////////////////////////////


        static void startRuntime(string[] args)
        {
            ralveto.Utils.LogHelper.InitializeLog("ExportToIfc");
            SLog.Write(@"Export to IFC, plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            HostApp.set(HostApp.Runtime.PC, HostApp.Id.VectorWorks, false);
        }

        static void stopRuntime()
        {
            ralveto.Utils.LogHelper.CloseLog();
        }

        static void loopEvvirelClient()
        {
            ServiceClient.Singleton.Init(new AppExportIFCMaster());
            // The connection callback queues its work on MainThreadActions. On success it
            // schedules startGuard with a delay of 10.0, and startGuard ends the loop unless
            // OnExport removes it first. On failure the loop ends at once.
            ServiceClient.Singleton.Begin(30, true, (bool isConnected) =>
            {
                MainThreadActions.Add(() =>
                {
                    if (isConnected)
                    {
                        startGuard = () => { SLog.Write("Export not inited"); isRunning = false; };
                        MainThreadActions.Add(10.0, startGuard);
                    }
                    else
                    {
                        SLog.Write("Evvirel Service not connected");
                        isRunning = false;
                    }
                });
            });

            while (isRunning)
            {
                WorkersQueue.update();
                Thread.Sleep(10);
            }
        }

        public static void OnExport(byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            try
            {
                // Drops the start timeout now that a request has arrived.
                MainThreadActions.Rem(startGuard);
                ArgsExportIFC args = ArgsExportIFC.Deserialize(data);

                doExport(args.project_path, args.ifc_path, args.visibilityRoot, progress, (ArgsExportIFC.IFCType)args.ifc_type);

                // Success answers res = 0, while any exception, including a failed deserialize or
                // export, answers res = -3 with the exception's message.
                answer.Invoke(ArgsExportIFC.SerializeToBytes(new ArgsExportIFC { res = 0 }));
            }
            catch (Exception e)
            {
                answer.Invoke(ArgsExportIFC.SerializeToBytes(new ArgsExportIFC { res = -3, error_message = e.Message }));
            }

            // Runs after either answer, so the service worker stops after a single export.
            isRunning = false;
        }
    }
}
